// Stands in for Add-in Express's Outlook application events component (AddinExpress.MSO.ADXOutlookAppEvents):
// it forwards the events of the Outlook stand-in's ApplicationClass to the add-in's handlers.
using System;
using System.ComponentModel;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    /// <summary>
    /// Relays the Outlook ApplicationClass events to this component's own events. Connect first
    /// detaches from any earlier application, then subscribes every relay; Disconnect, which
    /// Dispose also runs, removes them again. Each relay raises its event inside
    /// ADXAddinModule.Call, passing the event's name. The inspector events also pass the name of
    /// the folder that holds the inspector's mail item. ItemSend copies the handlers' Cancel back
    /// into the ref cancel flag.
    /// </summary>
    public delegate void ADXOlItemSend_EventHandler(object sender, ADXOlItemSendEventArgs e);
    public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);
    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);
    public delegate void ADXOlNewMailEx_EventHandler(object sender, string entryIDCollection);
    public delegate void ADXOlExplorerInlineResponse_EventHandler(object sender, object itemObject);
    public delegate void ADXOlExplorerInlineResponseCloseEx_EventHandler(object sender, object sourceObject);

    public class ADXOlItemSendEventArgs : EventArgs
    {
        public ADXOlItemSendEventArgs(object item, bool cancel) { Item = item; Cancel = cancel; }
        public object Item { get; }
        public bool Cancel { get; set; }
    }

    public class ADXOutlookAppEvents : Component
    {
        ApplicationClass app;

        public ADXOutlookAppEvents(IContainer container) { container.Add(this); }

        public event ADXOlItemSend_EventHandler ItemSend;
        public event EventHandler Quit;
        public event ADXOlInspector_EventHandler NewInspector, InspectorActivate, InspectorClose;
        public event ADXOlExplorer_EventHandler ExplorerActivate, ExplorerFolderSwitch, ExplorerSelectionChange;
        public event ADXOlNewMailEx_EventHandler NewMailEx;
        public event ADXOlExplorerInlineResponse_EventHandler ExplorerInlineResponse;
        public event ADXOlExplorerInlineResponseCloseEx_EventHandler ExplorerInlineResponseCloseEx;

        internal void Connect(ApplicationClass application)
        {
            Disconnect();
            app = application;
            app.ItemSend += OnItemSend;
            app.Quit += OnQuit;
            app.NewInspector += OnNewInspector;
            app.InspectorActivate += OnInspectorActivate;
            app.InspectorClose += OnInspectorClose;
            app.ExplorerActivate += OnExplorerActivate;
            app.ExplorerFolderSwitch += OnExplorerFolderSwitch;
            app.ExplorerSelectionChange += OnExplorerSelectionChange;
            app.NewMailEx += OnNewMailEx;
            app.ExplorerInlineResponse += OnExplorerInlineResponse;
            app.ExplorerInlineResponseClose += OnExplorerInlineResponseClose;
        }

        void Disconnect()
        {
            if (app == null) return;
            app.ItemSend -= OnItemSend;
            app.Quit -= OnQuit;
            app.NewInspector -= OnNewInspector;
            app.InspectorActivate -= OnInspectorActivate;
            app.InspectorClose -= OnInspectorClose;
            app.ExplorerActivate -= OnExplorerActivate;
            app.ExplorerFolderSwitch -= OnExplorerFolderSwitch;
            app.ExplorerSelectionChange -= OnExplorerSelectionChange;
            app.NewMailEx -= OnNewMailEx;
            app.ExplorerInlineResponse -= OnExplorerInlineResponse;
            app.ExplorerInlineResponseClose -= OnExplorerInlineResponseClose;
            app = null;
        }

        void OnItemSend(object item, ref bool cancel)
        {
            var e = new ADXOlItemSendEventArgs(item, cancel);
            ADXAddinModule.Call("ItemSend", () => ItemSend?.Invoke(this, e));
            cancel = e.Cancel;
        }

        void OnQuit() => ADXAddinModule.Call("Quit", () => Quit?.Invoke(this, EventArgs.Empty));
        void OnNewInspector(Inspector i) => ADXAddinModule.Call("NewInspector", () => NewInspector?.Invoke(this, i, FolderName(i)));
        void OnInspectorActivate(Inspector i) => ADXAddinModule.Call("InspectorActivate", () => InspectorActivate?.Invoke(this, i, FolderName(i)));
        void OnInspectorClose(Inspector i) => ADXAddinModule.Call("InspectorClose", () => InspectorClose?.Invoke(this, i, FolderName(i)));
        void OnExplorerActivate(Explorer e) => ADXAddinModule.Call("ExplorerActivate", () => ExplorerActivate?.Invoke(this, e));
        void OnExplorerFolderSwitch(Explorer e) => ADXAddinModule.Call("ExplorerFolderSwitch", () => ExplorerFolderSwitch?.Invoke(this, e));
        void OnExplorerSelectionChange(Explorer e) => ADXAddinModule.Call("ExplorerSelectionChange", () => ExplorerSelectionChange?.Invoke(this, e));
        void OnNewMailEx(string ids) => ADXAddinModule.Call("NewMailEx", () => NewMailEx?.Invoke(this, ids));
        void OnExplorerInlineResponse(Explorer e, object item) => ADXAddinModule.Call("ExplorerInlineResponse", () => ExplorerInlineResponse?.Invoke(this, item));
        void OnExplorerInlineResponseClose(Explorer e) => ADXAddinModule.Call("ExplorerInlineResponseCloseEx", () => ExplorerInlineResponseCloseEx?.Invoke(this, e));

        // The name of the folder that holds the inspector's item ("" for a new mail that is in no folder yet).
        static string FolderName(Inspector i)
        {
            try { return ((i.CurrentItem as MailItem)?.Parent as MAPIFolder)?.Name ?? ""; }
            catch (System.Exception) { return ""; }
        }

        protected override void Dispose(bool disposing)
        {
            Disconnect();
            base.Dispose(disposing);
        }
    }
}
