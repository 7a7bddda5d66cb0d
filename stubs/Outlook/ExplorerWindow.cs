// Stands in for Outlook's main (explorer) window: the add-in's ribbon tab, the folders, the mail list of the
// current folder, the reading pane, the add-in's explorer regions, inline replies, New mail, Send/Receive, Options.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    class ExplorerWindow : HostWindow
    {
        /// <summary>
        /// The folder tree holds only these five default folders and their subfolders, while
        /// Outlook's folder pane also lists others such as Junk Email.
        /// </summary>
        static readonly OlDefaultFolders[] Roots = { OlDefaultFolders.olFolderInbox, OlDefaultFolders.olFolderDrafts,
            OlDefaultFolders.olFolderOutbox, OlDefaultFolders.olFolderSentMail, OlDefaultFolders.olFolderDeletedItems };

        readonly ApplicationClass app;
        readonly ExplorerClass explorer;
        readonly TreeView folders = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        readonly Panel reading = new Panel { Dock = DockStyle.Fill };
        readonly TextBox readView = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window };
        readonly Panel inline = new Panel { Dock = DockStyle.Fill, Visible = false };
        readonly TextBox inlineTo = new TextBox { Dock = DockStyle.Fill }, inlineSubject = new TextBox { Dock = DockStyle.Fill };
        readonly TextBox inlineBody = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// The folder tree and mail list follow the store by being re-read every second, whereas
        /// Outlook updates its views as the store changes.
        /// </summary>
        readonly Timer poll = new Timer { Interval = 1000 };
        readonly SplitContainer main = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        int navigationWidth = 190;  // the folder column: as wide as the widest region placed in it
        string treeState = "", listState = "", selectedIds = "";
        bool filling, inlineBodyEdited, selectionPending;

        public ExplorerWindow(ApplicationClass app, ExplorerClass explorer, ADXAddinModule module) : base(module, explorer)
        {
            this.app = app;
            this.explorer = explorer;
            Text = "Inbox - Outlook stand-in";
            Size = new Size(1150, 720);

            var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            tools.Items.Add("New mail", null, (s, e) => NewMail());
            tools.Items.Add("Reply inline", null, (s, e) => ReplyInline());
            tools.Items.Add("Send/Receive", null, (s, e) => { app.SendAndReceive(); RefreshView(); });
            tools.Items.Add("Options", null, (s, e) => ShowOptions());

            // Only three columns are shown, fewer than Outlook's default mail view has.
            list.Columns.Add("From / To", 190);
            list.Columns.Add("Subject", 260);
            list.Columns.Add("Date", 120);
            list.SelectedIndexChanged += (s, e) => ListSelectionChanged();
            list.DoubleClick += (s, e) => { if (list.SelectedItems.Count == 1) OpenMail((MailItem)list.SelectedItems[0].Tag); };
            folders.AfterSelect += (s, e) => { if (!filling && e.Node.Tag is MAPIFolder f) SwitchFolder(f); };

            var inlineSend = new Button { Text = "Send", AutoSize = true };
            var inlineDiscard = new Button { Text = "Discard", AutoSize = true };
            inlineSend.Click += (s, e) => SendInline();
            inlineDiscard.Click += (s, e) => explorer.CloseInlineResponse();
            inlineBody.TextChanged += (s, e) => inlineBodyEdited = true;
            var head = new TableLayoutPanel { Dock = DockStyle.Top, Height = 62, ColumnCount = 2 };
            head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            head.Controls.Add(Caption("To"), 0, 0); head.Controls.Add(inlineTo, 1, 0);
            head.Controls.Add(Caption("Subject"), 0, 1); head.Controls.Add(inlineSubject, 1, 1);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            buttons.Controls.AddRange(new Control[] { inlineSend, inlineDiscard });
            inline.Controls.Add(inlineBody); inline.Controls.Add(head); inline.Controls.Add(buttons);

            reading.Controls.Add(readView);
            reading.Controls.Add(inline);
            var right = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            right.Panel1.Controls.Add(list);
            right.Panel2.Controls.Add(reading);
            main.Panel1.Controls.Add(folders);
            main.Panel2.Controls.Add(right);
            Controls.Add(main);
            Controls.Add(MakeRibbon(ADXRibbons.msrOutlookExplorer));
            Controls.Add(tools);

            Shown += (s, e) => Activate(this);  // as a window manager activates a new window
            app.ExplorerInlineResponse += OnInlineResponse;
            app.ExplorerInlineResponseClose += OnInlineResponseClose;
            FormClosed += (s, e) => { app.ExplorerInlineResponse -= OnInlineResponse; app.ExplorerInlineResponseClose -= OnInlineResponseClose; };
            poll.Tick += (s, e) => RefreshView();
            Load += (s, e) => { main.SplitterDistance = navigationWidth; right.SplitterDistance = 200; RefreshView(); poll.Start(); };
            PlaceExistingRegions();
        }

        // Compose region (top navigation pane) at the top of the folder column, status region (bottom) below the reading pane.
        protected override void Embed(ADXOlFormsCollectionItem item, ADXOlForm form)
        {
            // A BottomNavigationPane region is docked below the reading pane rather than at the
            // foot of the navigation pane, and every other layout, including the reading-pane and
            // subpane layouts Add-in Express offers, goes to the top of the folder column.
            if (item.ExplorerLayout == ADXOlExplorerLayout.BottomNavigationPane) { DockRegion(reading, form, DockStyle.Bottom, inline.Visible ? (Control)inline : readView); return; }
            navigationWidth = Math.Max(navigationWidth, form.Width);
            DockRegion(main.Panel1, form, DockStyle.Top, folders);
        }

        protected override void ActivateModel() => explorer.Activate();

        void NewMail() => ((MailItem)app.CreateItem(OlItemType.olMailItem)).Display();

        void OpenMail(MailItem mail)
        {
            var window = HostWindow.Of(mail.GetInspector);
            if (window != null) { window.Activate(); window.BringToFront(); Activate(window); } else mail.Display();
        }

        void SwitchFolder(MAPIFolder folder)
        {
            filling = true;
            list.Items.Clear();
            filling = false;
            selectedIds = "";
            ShowMail(null);
            explorer.SwitchFolder(folder);
            Text = folder.Name + " - Outlook stand-in";
            listState = "";
            RefreshView();
        }

        // The list's events are coalesced: a click on a selected row clears and sets the selection in one go.
        void ListSelectionChanged()
        {
            if (filling || selectionPending) return;
            selectionPending = true;
            BeginInvoke((MethodInvoker)(() => { selectionPending = false; SelectionChanged(); }));
        }

        void SelectionChanged()
        {
            if (filling) return;
            var mails = list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag).ToArray();
            var ids = string.Join(",", mails.Select(m => ((MailItem)m).EntryID));
            if (ids == selectedIds) return;  // Outlook raises SelectionChange only when the selection changes
            selectedIds = ids;
            explorer.Select(mails);
            ShowMail(mails.Length == 1 ? (MailItem)mails[0] : null);
        }

        void ShowMail(MailItem m)
        {
            // The reading pane shows the headers and the body as plain text, with HTML tags
            // stripped by BodyText, where Outlook renders the HTML body.
            readView.Text = m == null ? "" : string.Join("\r\n", new[] {
                "From: " + m.SenderName + " <" + m.SenderEmailAddress + ">", "To: " + m.To,
                string.IsNullOrEmpty(m.CC) ? null : "Cc: " + m.CC, "Subject: " + m.Subject,
                "Date: " + Date(When(m)), "", BodyText(m) }.Where(l => l != null));
        }

        // The folder tree and the mail list follow the store (polled: the add-in and Send/Receive change it).
        void RefreshView()
        {
            try { RefreshTree(); RefreshList(); }
            catch (System.Exception ex) { Console.Error.WriteLine("Explorer refresh: " + ex.Message); }
        }

        void RefreshTree()
        {
            var roots = Roots.Select(r => app.Session.GetDefaultFolder(r)).Where(f => f != null).ToList();
            string state = string.Join("|", roots.Select(Describe));
            if (state == treeState) return;
            treeState = state;
            filling = true;
            folders.BeginUpdate();
            folders.Nodes.Clear();
            foreach (var f in roots) folders.Nodes.Add(Node(f));
            folders.ExpandAll();
            var current = explorer.CurrentFolder as MAPIFolder;
            folders.SelectedNode = AllNodes(folders.Nodes).FirstOrDefault(n => ((MAPIFolder)n.Tag).EntryID == current?.EntryID);
            folders.EndUpdate();
            filling = false;
        }

        static string Describe(MAPIFolder f) => f.EntryID + ":" + f.Name + "(" + string.Join(",", Subfolders(f).Select(Describe)) + ")";
        static IEnumerable<MAPIFolder> Subfolders(MAPIFolder f) => f.Folders.Cast<MAPIFolder>();
        static TreeNode Node(MAPIFolder f) { var n = new TreeNode(f.Name) { Tag = f }; foreach (var s in Subfolders(f)) n.Nodes.Add(Node(s)); return n; }
        static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(AllNodes(n.Nodes)));

        void RefreshList()
        {
            var folder = explorer.CurrentFolder as MAPIFolder;
            var mails = new List<MailItem>();
            if (folder != null) { var items = folder.Items; for (int i = 1; i <= items.Count; i++) if (items[i] is MailItem m) mails.Add(m); }
            string state = string.Join("|", mails.Select(m => m.EntryID + m.UnRead + m.Subject + m.Sent));
            if (state == listState) return;
            listState = state;
            var selected = list.SelectedItems.Cast<ListViewItem>().Select(i => ((MailItem)i.Tag).EntryID).ToList();
            filling = true;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var m in mails)
            {
                var who = m.Sent && folder.EntryID != app.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).EntryID ? m.SenderName : m.To;
                var row = new ListViewItem(new[] { who ?? "", m.Subject ?? "", Date(When(m)) }) { Tag = m };
                if (m.UnRead) row.Font = new Font(list.Font, FontStyle.Bold);
                row.Selected = selected.Contains(m.EntryID);
                list.Items.Add(row);
            }
            list.EndUpdate();
            filling = false;
            // A selected mail that left the folder leaves the selection, as in Outlook.
            if (list.SelectedItems.Count != selected.Count) SelectionChanged();
            else if (list.SelectedItems.Count == 1) ShowMail((MailItem)list.SelectedItems[0].Tag);
        }

        void ReplyInline()
        {
            if (list.SelectedItems.Count != 1) { MessageBox.Show(this, "Select one mail to reply to.", "Reply"); return; }
            explorer.ReplyInline((MailItem)list.SelectedItems[0].Tag);
        }

        void OnInlineResponse(Explorer e, object item) => Host.Ui(() =>
        {
            if (!Equals(e, explorer) || !(item is MailItem m)) return;
            // The inline response edits only To, Subject and a plain-text body, while Outlook's
            // inline reply also offers Cc and formatted text.
            inlineTo.Text = m.To;
            inlineSubject.Text = m.Subject;
            inlineBody.Text = BodyText(m);
            inlineBodyEdited = false;
            readView.Visible = false;
            inline.Visible = true;
            inline.BringToFront();
        });

        void OnInlineResponseClose(Explorer e) => Host.Ui(() =>
        {
            if (!Equals(e, explorer)) return;
            inline.Visible = false;
            readView.Visible = true;
            readView.BringToFront();
        });

        void SendInline()
        {
            if (!(explorer.ActiveInlineResponse is MailItem m)) return;
            try
            {
                if (m.To != inlineTo.Text) m.To = inlineTo.Text;
                if (m.Subject != inlineSubject.Text) m.Subject = inlineSubject.Text;
                if (inlineBodyEdited) { m.Body = inlineBody.Text; m.HTMLBody = Html(inlineBody.Text); }
                m.Send();
            }
            catch (System.Exception ex) { MessageBox.Show(this, ex.Message, "Send"); }
            RefreshView();
        }

        // Tools > Options > Add-ins: the add-in's PageType page, found by name in its assembly.
        void ShowOptions()
        {
            var type = string.IsNullOrEmpty(Module.PageType) ? null : Module.GetType().Assembly.GetType(Module.PageType);
            if (type == null) { MessageBox.Show(this, "The add-in has no options page.", "Options"); return; }
            ADXOlPropertyPage page;
            try { page = (ADXOlPropertyPage)Activator.CreateInstance(type); }
            catch (System.Exception ex) { Console.Error.WriteLine("Options page " + Module.PageType + " threw: " + ex); return; }
            using (var dialog = new Form { Text = "Options", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
                bar.Controls.AddRange(new Control[] { cancel, ok });
                page.Dock = DockStyle.Fill;
                dialog.ClientSize = new Size(Math.Max(page.Width, 360), page.Height + bar.Height);
                dialog.Controls.Add(page);
                dialog.Controls.Add(bar);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) == DialogResult.OK) page.PerformApply();
            }
        }
    }
}
