// Stands in for Add-in Express's Outlook regions (AddinExpress.OL): the forms manager, its collection items,
// the region form ADXOlForm, and their enums. A collection item makes its FormClassName form for each explorer
// and each matching inspector of the Outlook stand-in; the host places it (ADXAddinModule.PlaceRegion).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.OL
{
    public enum ADXRegionState { rsNormal, rsHided, rsExpanded, rsMinimized }
    public enum ADXOlCachingStrategy { None, OneInstanceForAllFolders }
    [Flags] public enum ADXOlExplorerAllowedDropRegions { None = 0, TopNavigationPane = 1, BottomNavigationPane = 2 }
    [Flags] public enum ADXOlExplorerItemTypes { None = 0, olMailItem = 1 }
    public enum ADXOlExplorerLayout { Unknown, TopNavigationPane, BottomNavigationPane }
    [Flags] public enum ADXOlInspectorAllowedDropRegions { None = 0, RightSubpane = 1, LeftSubpane = 2 }
    [Flags] public enum ADXOlInspectorItemTypes { None = 0, olMail = 1 }
    public enum ADXOlInspectorLayout { Unknown, RightSubpane, LeftSubpane }
    [Flags] public enum ADXOlInspectorMode { Read = 1, Compose = 2, Both = 3 }
    public enum ADXRegionBorderStyle { None, Single }
    public enum ADXOlSplitterBehavior { None, Standard }

    /// <summary>A region: a form shown inside an explorer (ExplorerObj) or inspector (InspectorObj) window.</summary>
    public class ADXOlForm : Form
    {
        public delegate void BeforeFormShow_EventHandler();
        public delegate void AfterFormShow_EventHandler();
        public delegate void SelectionChange_EventHandler();

        ADXRegionState state = ADXRegionState.rsNormal;
        bool placed, embedded = true;

        public ADXOlForm()
        {
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
        }

        public ADXAddinModule AddinModule { get; internal set; }
        public object ExplorerObj { get; internal set; }
        public object InspectorObj { get; internal set; }

        public event BeforeFormShow_EventHandler ADXBeforeFormShow;
        public event AfterFormShow_EventHandler ADXAfterFormShow;
        public event SelectionChange_EventHandler ADXSelectionChange;

        /// <summary>How the region is drawn: rsHided and rsMinimized leave it out of sight, rsNormal and rsExpanded show it,
        /// but only while the form is Visible (embedded in its pane). A state never shows a form its add-in made invisible.</summary>
        public ADXRegionState RegionState
        {
            get => state;
            set { state = value; if (placed) ApplyVisibility(); }
        }

        /// <summary>Set: false keeps the form out of its pane whatever its RegionState. Read: whether the form is seen.</summary>
        public new bool Visible
        {
            get => base.Visible;
            set { embedded = value; if (placed) ApplyVisibility(); }
        }

        void ApplyVisibility()
        {
            bool show = embedded && (state == ADXRegionState.rsNormal || state == ADXRegionState.rsExpanded);
            if (InvokeRequired) BeginInvoke((MethodInvoker)(() => base.Visible = show)); else base.Visible = show;
        }

        internal void ShowRegion(ADXOlFormsCollectionItem item)
        {
            ADXAddinModule.Call("PlaceRegion (host)", () => AddinModule.PlaceRegion?.Invoke(item, this));
            placed = true;
            ApplyVisibility();
            ADXAddinModule.Call(GetType().Name + ".ADXBeforeFormShow", () => ADXBeforeFormShow?.Invoke());
            ADXAddinModule.Call(GetType().Name + ".ADXAfterFormShow", () => ADXAfterFormShow?.Invoke());
        }

        internal void RaiseSelectionChange() => ADXAddinModule.Call(GetType().Name + ".ADXSelectionChange", () => ADXSelectionChange?.Invoke());
    }

    public class ADXOlFormsCollection : Collection<ADXOlFormsCollectionItem>
    {
        readonly ADXOlFormsManager manager;
        internal ADXOlFormsCollection(ADXOlFormsManager manager) { this.manager = manager; }
        protected override void InsertItem(int index, ADXOlFormsCollectionItem item) { item.FormsManager = manager; base.InsertItem(index, item); }
    }

    public class ADXOlFormsManager : Component
    {
        public delegate void OnComponentInitialize_EventHandler();

        ApplicationClass app;
        internal object Active;  // the explorer or inspector last activated

        public ADXOlFormsManager(IContainer container) { container.Add(this); Items = new ADXOlFormsCollection(this); }

        public ADXOlFormsCollection Items { get; }
        public event OnComponentInitialize_EventHandler OnInitialize;
        public void SetOwner(ADXAddinModule owner) { Module = owner; }
        internal ADXAddinModule Module { get; private set; }
        internal ApplicationClass App => app;

        internal void Connect(ADXAddinModule owner, ApplicationClass application, bool late)
        {
            Module = Module ?? owner;
            app = application;
            if (!late)
            {
                app.NewExplorer += OnNewWindow;
                app.NewInspector += OnNewWindow;
                app.ExplorerActivate += OnActivate;
                app.InspectorActivate += OnActivate;
                app.ExplorerInlineResponse += OnInlineResponse;
            }
            else
            {
                app.InspectorClose += OnInspectorClose;
                app.ExplorerSelectionChange += OnSelectionChange;
            }
        }

        internal void RaiseInitialize()
        {
            ADXAddinModule.Call("OnInitialize", () => OnInitialize?.Invoke());
            var explorer = app.ActiveExplorer();  // an explorer opened before the add-in was loaded
            if (explorer != null) OnNewWindow(explorer);
        }

        void OnNewWindow(object window) => Module.OnUi(() => { foreach (var item in Items) item.Attach(window); });
        void OnActivate(object window) => Active = window;
        void OnInlineResponse(Explorer explorer, object item) => Active = explorer;
        void OnSelectionChange(Explorer explorer) => Module.OnUi(() => { foreach (var item in Items) foreach (var f in item.FormsOf(explorer)) f.RaiseSelectionChange(); });
        void OnInspectorClose(Inspector inspector) => Module.OnUi(() =>
        {
            if (Equals(Active, inspector)) Active = null;
            foreach (var item in Items) item.Detach(inspector);
        });

        protected override void Dispose(bool disposing)
        {
            if (app != null)
            {
                app.NewExplorer -= OnNewWindow; app.NewInspector -= OnNewWindow;
                app.ExplorerActivate -= OnActivate; app.InspectorActivate -= OnActivate;
                app.ExplorerInlineResponse -= OnInlineResponse;
                app.InspectorClose -= OnInspectorClose; app.ExplorerSelectionChange -= OnSelectionChange;
            }
            base.Dispose(disposing);
        }
    }

    public class ADXOlFormsCollectionItem : Component
    {
        readonly List<ADXOlForm> forms = new List<ADXOlForm>();

        public ADXOlFormsCollectionItem(IContainer container) { container.Add(this); }

        public ADXOlFormsManager FormsManager { get; internal set; }
        /// <summary>
        /// Of these settings, Matches reads only the two layouts, InspectorItemTypes and
        /// InspectorMode. Cached, both drop-region sets, ExplorerItemTypes, RegionBorder and
        /// Splitter are only stored in this stub. Add-in Express uses them to decide where a region
        /// may go, for which folders it is shown, how it is drawn and whether its form is reused.
        /// </summary>
        public ADXOlCachingStrategy Cached { get; set; }
        public ADXOlExplorerAllowedDropRegions ExplorerAllowedDropRegions { get; set; }
        public ADXOlExplorerItemTypes ExplorerItemTypes { get; set; }
        public ADXOlExplorerLayout ExplorerLayout { get; set; }
        public string FormClassName { get; set; }
        public ADXOlInspectorAllowedDropRegions InspectorAllowedDropRegions { get; set; }
        public ADXOlInspectorItemTypes InspectorItemTypes { get; set; }
        public ADXOlInspectorLayout InspectorLayout { get; set; }
        public ADXOlInspectorMode InspectorMode { get; set; }
        public ADXRegionBorderStyle RegionBorder { get; set; }
        public ADXOlSplitterBehavior Splitter { get; set; }

        public int FormInstanceCount => forms.Count;
        public ADXOlForm FormInstances(int index) => forms[index];
        public ADXOlForm GetForm(object explorerOrInspector) => FormsOf(explorerOrInspector).FirstOrDefault();

        /// <summary>The form of the explorer or inspector window activated last (else of the explorer).</summary>
        public ADXOlForm GetCurrentForm()
        {
            var window = FormsManager?.Active ?? FormsManager?.App?.ActiveExplorer();
            return window == null ? null : GetForm(window);
        }

        /// <summary>Shows this item's form in the inspector (if the inspector's item and mode match and it has none yet).</summary>
        public void ApplyTo(object inspector) => FormsManager.Module.OnUi(() => Attach(inspector));

        internal IEnumerable<ADXOlForm> FormsOf(object window) =>
            window == null ? Enumerable.Empty<ADXOlForm>() : forms.Where(f => Equals(f.ExplorerObj ?? f.InspectorObj, window)).ToList();

        bool Matches(object window)
        {
            if (window is Explorer) return ExplorerLayout != ADXOlExplorerLayout.Unknown;
            if (!(window is Inspector inspector) || InspectorLayout == ADXOlInspectorLayout.Unknown) return false;
            if (!(inspector.CurrentItem is MailItem mail) || (InspectorItemTypes & ADXOlInspectorItemTypes.olMail) == 0) return false;
            return (InspectorMode & (mail.Sent ? ADXOlInspectorMode.Read : ADXOlInspectorMode.Compose)) != 0;
        }

        internal void Attach(object window)
        {
            if (GetForm(window) != null || !Matches(window)) return;
            var module = FormsManager.Module;
            var type = module.GetType().Assembly.GetType(FormClassName);
            if (type == null) { Console.Error.WriteLine("Add-in Express: form class " + FormClassName + " not found in " + module.GetType().Assembly.FullName); return; }
            ADXOlForm form = null;
            ADXAddinModule.Call(FormClassName + " constructor", () => form = (ADXOlForm)Activator.CreateInstance(type));
            if (form == null) return;
            form.AddinModule = module;
            if (window is Explorer) form.ExplorerObj = window; else form.InspectorObj = window;
            forms.Add(form);
            form.ShowRegion(this);
        }

        internal void Detach(object inspector)
        {
            foreach (var form in FormsOf(inspector))
            {
                forms.Remove(form);
                ADXAddinModule.Call(FormClassName + " close", () => { form.Close(); form.Dispose(); });
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) foreach (var form in forms.ToList()) { forms.Remove(form); ADXAddinModule.Call(FormClassName + " dispose", form.Dispose); }
            base.Dispose(disposing);
        }
    }
}
