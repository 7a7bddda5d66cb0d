// Stands in for Add-in Express's add-in module (AddinExpress.MSO.ADXAddinModule), its delegates and enums,
// and the Outlook options page base (ADXOlPropertyPage). The host-facing part (ConnectHost, StartupComplete,
// BeginShutdown, PlaceRegion) is what the real product does inside its COM add-in plumbing.
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXSendMessage_EventHandler(object sender, ADXSendMessageEventArgs e);

    public class ADXSendMessageEventArgs : EventArgs { }

    [Flags] public enum ADXOfficeHostApp { ohaOutlook = 0x10 }

    public class ADXAddinModule : Component
    {
        SynchronizationContext ui;
        int uiThread = -1;

        public ADXAddinModule() { CurrentInstance = this; }

        public static ADXAddinModule CurrentInstance { get; private set; }
        public object HostApplication { get; private set; }
        public string PageType { get; set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }

        public event ADXEvents_EventHandler AddinStartupComplete;
        public event ADXEvents_EventHandler AddinBeginShutdown;
#pragma warning disable CS0067  // OnSendMessage: raised by no one here, nothing sends the add-in window messages
        public event ADXSendMessage_EventHandler OnSendMessage;
#pragma warning restore CS0067

        public virtual IContainer GetContainer() => null;
        public virtual void UninstallControls() { }

        // There is no registry of COM add-ins here: the host loads the add-in by path, so (un)registering does nothing.
        public static void ADXRegister(Type t) { }
        public static void ADXUnregister(Type t) { }

        /// <summary>Host: set by the host to embed a region form into its explorer or inspector window
        /// (form.ExplorerObj / form.InspectorObj say which; item.ExplorerLayout / InspectorLayout say where).
        /// Called on the UI thread, after the form is made and before ADXBeforeFormShow.</summary>
        public Action<AddinExpress.OL.ADXOlFormsCollectionItem, AddinExpress.OL.ADXOlForm> PlaceRegion { get; set; }

        /// <summary>Host: the add-in is loaded into hostApplication (an ApplicationClass). Hooks every forms manager and
        /// ADXOutlookAppEvents of GetContainer() to its events and raises the forms managers' OnInitialize.
        /// Call it on the UI thread: events raised on other threads reach the forms on this one.</summary>
        public void ConnectHost(object hostApplication)
        {
            HostApplication = hostApplication;
            ui = SynchronizationContext.Current;
            uiThread = Thread.CurrentThread.ManagedThreadId;
            var app = (ApplicationClass)hostApplication;
            var parts = GetContainer()?.Components.Cast<IComponent>().ToList() ?? new System.Collections.Generic.List<IComponent>();
            var managers = parts.OfType<AddinExpress.OL.ADXOlFormsManager>().ToList();
            // Forms managers first, so the forms of a new window exist when the add-in's NewInspector runs;
            // their InspectorClose and SelectionChange last, so the add-in still finds the forms of a closing window.
            foreach (var m in managers) m.Connect(this, app, false);
            foreach (var e in parts.OfType<ADXOutlookAppEvents>()) e.Connect(app);
            foreach (var m in managers) m.Connect(this, app, true);
            foreach (var m in managers) m.RaiseInitialize();
        }

        /// <summary>Host: Outlook has finished starting (raises AddinStartupComplete).</summary>
        public void StartupComplete() => Call("AddinStartupComplete", () => AddinStartupComplete?.Invoke(this, EventArgs.Empty));

        /// <summary>Host: Outlook is closing (raises AddinBeginShutdown).</summary>
        public void BeginShutdown() => Call("AddinBeginShutdown", () => AddinBeginShutdown?.Invoke(this, EventArgs.Empty));

        /// <summary>Runs a on the UI thread (waiting for it) when called from another thread.</summary>
        internal void OnUi(Action a)
        {
            if (ui == null || Thread.CurrentThread.ManagedThreadId == uiThread) a();
            else ui.Send(_ => a(), null);
        }

        /// <summary>Calls an add-in handler as a host does: an exception is written to Console.Error and goes no further.</summary>
        internal static void Call(string what, Action handler)
        {
            try { handler(); }
            catch (System.Exception ex) { Console.Error.WriteLine("Add-in handler for " + what + " threw: " + ex); }
        }

        protected override void Dispose(bool disposing)
        {
            if (CurrentInstance == this) CurrentInstance = null;
            base.Dispose(disposing);
        }
    }

    /// <summary>Outlook's Tools/Options page of an add-in. The host's Options dialog shows it and calls PerformApply on OK.</summary>
    public class ADXOlPropertyPage : UserControl
    {
        public event EventHandler Apply;
        public void PerformApply() => ADXAddinModule.Call("Apply", () => Apply?.Invoke(this, EventArgs.Empty));
    }
}
