// Stands in for Outlook's inspector windows: a compose window for a mail not sent (To, Cc, Subject, body, Attach,
// S/MIME encrypt and sign, Send; the add-in's compose regions on the right, its ribbon tab on top) and a read window
// for a sent or received mail (the add-in's read regions on the left).
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    /// <summary>
    /// Builds a WinForms window over one inspector's mail item. Unsent mails get editable To, Cc,
    /// Subject and body fields, plus Send, Attach and the encrypt and sign check boxes. Sent mails
    /// are shown read-only. Edits stay in the text boxes until WriteFields copies the changed ones
    /// to the mail, on Send or when an edited window is closed. The closing flag keeps UserClosing
    /// and CloseFromModel from closing the window twice.
    /// </summary>
    class InspectorWindow : HostWindow
    {
        const string SecurityFlags = "http://schemas.microsoft.com/mapi/proptag/0x6E010003";  // PR_SECURITY_FLAGS: 1 encrypt, 2 sign

        readonly InspectorClass inspector;
        readonly MailItem mail;
        readonly bool compose;
        readonly Panel main = new Panel { Dock = DockStyle.Fill };
        readonly TextBox to = Field(), cc = Field(), subject = Field();
        readonly TextBox body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
        readonly CheckBox encrypt = new CheckBox { Text = "Encrypt (S/MIME)", AutoSize = true };
        readonly CheckBox sign = new CheckBox { Text = "Sign (S/MIME)", AutoSize = true };
        readonly ListBox attachments = new ListBox { Dock = DockStyle.Bottom, Height = 60 };
        bool closing, bodyEdited;
        string shownTo, shownCc, shownSubject;

        public InspectorWindow(ApplicationClass app, InspectorClass inspector, ADXAddinModule module) : base(module, inspector)
        {
            this.inspector = inspector;
            mail = (MailItem)inspector.CurrentItem;
            compose = !mail.Sent;
            Size = new Size(compose ? 1000 : 900, 620);
            Text = (string.IsNullOrEmpty(mail.Subject) ? "Untitled" : mail.Subject) + (compose ? " - Message" : " - Read");

            var head = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true };
            head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            if (!compose) head.Controls.Add(Caption("From")); if (!compose) head.Controls.Add(Field(mail.SenderName + " <" + mail.SenderEmailAddress + ">"));
            head.Controls.Add(Caption("To")); head.Controls.Add(to);
            head.Controls.Add(Caption("Cc")); head.Controls.Add(cc);
            head.Controls.Add(Caption("Subject")); head.Controls.Add(subject);
            if (!compose) { head.Controls.Add(Caption("Date")); head.Controls.Add(Field(Date(When(mail)))); }
            to.Text = shownTo = mail.To ?? "";
            cc.Text = shownCc = mail.CC ?? "";
            subject.Text = shownSubject = mail.Subject ?? "";
            body.Text = BodyText(mail);
            body.TextChanged += (s, e) => bodyEdited = true;
            ListAttachments();

            main.Controls.Add(body);
            main.Controls.Add(attachments);
            main.Controls.Add(head);
            if (compose)
            {
                var send = new Button { Text = "Send", AutoSize = true };
                var attach = new Button { Text = "Attach file", AutoSize = true };
                send.Click += (s, e) => Send();
                attach.Click += (s, e) => Attach();
                int flags = Flags();
                encrypt.Checked = (flags & 1) != 0;
                sign.Checked = (flags & 2) != 0;
                encrypt.CheckedChanged += (s, e) => SetFlags();
                sign.CheckedChanged += (s, e) => SetFlags();
                var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
                bar.Controls.AddRange(new Control[] { send, attach, encrypt, sign });
                main.Controls.Add(bar);
            }
            else foreach (var t in new[] { to, cc, subject, body }) { t.ReadOnly = true; t.BackColor = SystemColors.Window; }

            Controls.Add(main);
            if (compose) Controls.Add(MakeRibbon(ADXRibbons.msrOutlookMailCompose));
            Shown += (s, e) => Activate(this, false);  // Display() has raised InspectorActivate
            FormClosing += (s, e) => UserClosing();
            PlaceExistingRegions();
        }

        protected override void ActivateModel() { if (inspector.IsOpen) inspector.Activate(); }

        static TextBox Field(string text = "") => new TextBox { Text = text, Dock = DockStyle.Fill, ReadOnly = text != "", BackColor = SystemColors.Window };

        // Compose regions (RightSubpane) on the right, read regions (LeftSubpane) on the left.
        protected override void Embed(ADXOlFormsCollectionItem item, ADXOlForm form)
        {
            DockRegion(main, form, item.InspectorLayout == ADXOlInspectorLayout.LeftSubpane ? DockStyle.Left : DockStyle.Right, body);
        }

        void ListAttachments()
        {
            attachments.Items.Clear();
            var list = mail.Attachments;
            for (int i = 1; i <= list.Count; i++) attachments.Items.Add(list[i].FileName);
            attachments.Visible = list.Count > 0;
        }

        int Flags()
        {
            try { return Convert.ToInt32(mail.PropertyAccessor.GetProperty(SecurityFlags)); }
            catch (System.Exception) { return 0; }  // the mail has no PR_SECURITY_FLAGS
        }

        void SetFlags() => mail.PropertyAccessor.SetProperty(SecurityFlags, (encrypt.Checked ? 1 : 0) | (sign.Checked ? 2 : 0));

        void Attach()
        {
            using (var dialog = new OpenFileDialog { Title = "Attach file" })
                if (dialog.ShowDialog(this) == DialogResult.OK) { mail.Attachments.Add(dialog.FileName); ListAttachments(); }
        }

        bool Edited => to.Text != shownTo || cc.Text != shownCc || subject.Text != shownSubject || bodyEdited;

        void WriteFields()
        {
            if (to.Text != shownTo) mail.To = shownTo = to.Text;
            if (cc.Text != shownCc) mail.CC = shownCc = cc.Text;
            if (subject.Text != shownSubject) mail.Subject = shownSubject = subject.Text;
            if (bodyEdited) { mail.Body = body.Text; mail.HTMLBody = Html(body.Text); bodyEdited = false; }
        }

        // Send raises ItemSend; when the add-in does not cancel it, the mail is sent and its inspector closes.
        void Send()
        {
            try { WriteFields(); mail.Send(); }
            catch (System.Exception ex) { MessageBox.Show(this, ex.Message, "Send"); }
        }

        // The user closes the window: an edited compose mail is saved (to Drafts), anything else discarded.
        void UserClosing()
        {
            if (closing) return;
            closing = true;
            if (!inspector.IsOpen) return;
            // Unlike Outlook, which asks whether to save changes to an edited draft, this stub
            // saves it without a prompt and discards an unedited one; a read window is always
            // discarded.
            if (compose && Edited) { WriteFields(); inspector.Close(OlInspectorClose.olSave); }
            else inspector.Close(OlInspectorClose.olDiscard);
        }

        /// <summary>The inspector was closed by the model (sent, or closed by the add-in): the window goes.</summary>
        public void CloseFromModel()
        {
            if (closing) return;
            closing = true;
            Close();
        }
    }
}
