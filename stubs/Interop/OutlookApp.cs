// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): the running application,
// its session, explorer and inspector windows, mail items, folders and collections, over Interop.Profile.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Interop;
using static Interop.Profile;

namespace Microsoft.Office.Interop.Outlook
{
    public class ApplicationClass : Application
    {
        internal readonly Profile C;
        /// <summary>Attaches to the running instance, as Outlook does.</summary>
        public ApplicationClass() { C = Profile.Running ?? throw Fail("Operation unavailable (Outlook is not running).", 0x800401E3); }
        internal ApplicationClass(Profile c) { C = c; }

        /// <summary>Loads (or creates) the profile's store and makes it the running instance.</summary>
        public static ApplicationClass Start(string profileFolder, string smtpAddress, string displayName, string mailDropFolder)
        {
            var c = new Profile(profileFolder, smtpAddress, displayName, mailDropFolder);
            Profile.Running = c;
            return c.App;
        }
        public static ApplicationClass Running => Profile.Running?.App;

        public event ItemSendHandler ItemSend { add => C.ItemSend += value; remove => C.ItemSend -= value; }
        public event Action<string> NewMailEx { add => C.NewMailEx += value; remove => C.NewMailEx -= value; }
        /// <summary>Raised by ((_Application)app).Quit(): C# allows no method named like the event.</summary>
        public event Action Quit { add => C.Quit += value; remove => C.Quit -= value; }
        public event Action<Explorer> ExplorerActivate { add => C.ExplorerActivate += value; remove => C.ExplorerActivate -= value; }
        public event Action<Explorer> ExplorerFolderSwitch { add => C.ExplorerFolderSwitch += value; remove => C.ExplorerFolderSwitch -= value; }
        public event Action<Explorer> ExplorerSelectionChange { add => C.ExplorerSelectionChange += value; remove => C.ExplorerSelectionChange -= value; }
        public event Action<Explorer> ExplorerInlineResponseClose { add => C.ExplorerInlineResponseClose += value; remove => C.ExplorerInlineResponseClose -= value; }
        public event Action<Explorer, object> ExplorerInlineResponse { add => C.ExplorerInlineResponse += value; remove => C.ExplorerInlineResponse -= value; }
        public event Action<Explorer> NewExplorer { add => C.NewExplorer += value; remove => C.NewExplorer -= value; }
        public event Action<Inspector> NewInspector { add => C.NewInspector += value; remove => C.NewInspector -= value; }
        public event Action<Inspector> InspectorActivate { add => C.InspectorActivate += value; remove => C.InspectorActivate -= value; }
        public event Action<Inspector> InspectorClose { add => C.InspectorClose += value; remove => C.InspectorClose -= value; }

        public Application Application => C.App;
        public NameSpace Session => C.Ns;
        /// <summary>
        /// The version is a fixed string, unlike Outlook, which reports the build that is
        /// installed.
        /// </summary>
        public string Version => "16.0.0.0";
        public Office.Core.COMAddIns COMAddIns => new AddIns(() => R(() => C.AddIns.Select(d => (Office.Core.COMAddIn)new AddIn(d)).ToList()));
        public Explorer ActiveExplorer() => C.Explorer;
        public Inspector ActiveInspector() => R(() => C.Open.LastOrDefault());
        /// <summary>
        /// Only olMailItem is created here; any other item type throws, unlike Outlook, which also
        /// creates appointments, contacts, tasks and the other item kinds.
        /// </summary>
        public object CreateItem(OlItemType ItemType) => ItemType == OlItemType.olMailItem ? C.Mail(new Msg()) : throw Fail("Unsupported item type.", 0x80070057);
        void _Application.Quit() => C.Quit?.Invoke();

        /// <summary>The explorer window's object (current folder Inbox); raises NewExplorer.</summary>
        public ExplorerClass OpenExplorer()
        {
            var e = new ExplorerClass(C);
            C.Explorer = e;
            C.NewExplorer?.Invoke(e);
            return e;
        }
        /// <summary>Imports the mail drop into the Inbox and raises NewMailEx with the new EntryIDs.</summary>
        public void SendAndReceive()
        {
            var ids = C.Import();
            if (ids.Count > 0) C.NewMailEx?.Invoke(string.Join(",", ids));
        }
        /// <summary>Lists a loaded add-in in COMAddIns.</summary>
        public void RegisterAddIn(string description) => U(() => C.AddIns.Add(description));
    }

    internal class AddIn : Office.Core.COMAddIn { internal AddIn(string d) { Description = d; } public string Description { get; } }
    internal class AddIns : Coll<Office.Core.COMAddIn>, Office.Core.COMAddIns { internal AddIns(Func<List<Office.Core.COMAddIn>> l) : base(l) { } }

    // The session is also the account's delivery store (there is one store).
    internal class NameSpaceImpl : NameSpace, Store
    {
        readonly Profile C;
        internal NameSpaceImpl(Profile c) { C = c; }
        /// <summary>
        /// This returns the Profile object itself, unlike Outlook, which returns the IUnknown of
        /// its MAPI session.
        /// </summary>
        public object MAPIOBJECT => C;   // what RDOSession.MAPIOBJECT accepts
        public Accounts Accounts => new AccountsImpl(() => new List<Account> { new AccountImpl(C) });
        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => C.Folder(C.Default(FolderType));
        public MAPIFolder GetFolderFromID(string EntryIDFolder) => C.Folder(C.FindFolder(EntryIDFolder));
        public object GetItemFromID(string EntryIDItem) => C.Mail(C.Find(EntryIDItem));
    }
    internal class AccountsImpl : Coll<Account>, Accounts { internal AccountsImpl(Func<List<Account>> l) : base(l, a => a.DisplayName) { } }
    internal class AccountImpl : Account
    {
        readonly Profile C;
        internal AccountImpl(Profile c) { C = c; }
        public string SmtpAddress => C.Address;
        public string UserName => C.Name;
        public string DisplayName => C.Address;
        public Recipient CurrentUser => new RecipientImpl(new Rcp { Name = C.Name, Address = C.Address });
        public Store DeliveryStore => C.Ns;
    }

    public class ExplorerClass : Explorer
    {
        readonly Profile C;
        MAPIFolder current;
        object[] selection = new object[0];
        MailItem inline;
        internal ExplorerClass(Profile c) { C = c; current = c.Folder(c.Default(OlDefaultFolders.olFolderInbox)); }

        public Application Application => C.App;
        public MAPIFolder CurrentFolder => current;
        /// <summary>The selected items still in the current folder.</summary>
        public Selection Selection
        {
            get
            {
                var s = selection; var f = current.EntryID;
                return new SelectionImpl(() => s.Where(o => !(o is OlMail m) || (m.M.Saved && m.M.Folder == f)).ToList());
            }
        }
        /// <summary>
        /// This always answers true whatever pane is asked for, unlike Outlook, which reports
        /// whether that pane is actually shown in the window.
        /// </summary>
        public bool IsPaneVisible(OlPane Pane) => true;
        /// <summary>The inline reply being written, or null (src reads it by reflection).</summary>
        public object ActiveInlineResponse => inline;

        /// <summary>Raises ExplorerFolderSwitch, then ExplorerSelectionChange with an empty selection.</summary>
        public void SwitchFolder(MAPIFolder f)
        {
            current = f; selection = new object[0];
            C.ExplorerFolderSwitch?.Invoke(this);
            C.ExplorerSelectionChange?.Invoke(this);
        }
        public void Select(params object[] items) { selection = items ?? new object[0]; C.ExplorerSelectionChange?.Invoke(this); }
        public void Activate() => C.ExplorerActivate?.Invoke(this);

        /// <summary>Starts an inline reply to the mail: a saved draft to the sender; raises ExplorerInlineResponse.</summary>
        public MailItem ReplyInline(MailItem original)
        {
            var o = ((OlMail)original).M;
            var r = R(() => new Msg
            {
                Subject = "RE: " + o.Subject,
                Html = "<html><body><p></p><hr>" + Regex.Replace(HtmlOf(o), @"</?(html|body)\b[^>]*>", "", RegexOptions.IgnoreCase) + "</body></html>",
                Recipients = string.IsNullOrEmpty(o.SenderAddress) ? new List<Rcp>() : new List<Rcp> { new Rcp { Name = o.SenderName ?? o.SenderAddress, Address = o.SenderAddress, Type = 1 } }
            });
            C.Save(r);
            inline = C.Mail(r);
            C.ExplorerInlineResponse?.Invoke(this, inline);
            return inline;
        }
        /// <summary>Closes the inline reply (raises ExplorerInlineResponseClose); an unsent draft still in Drafts is discarded.</summary>
        public void CloseInlineResponse()
        {
            var x = inline as OlMail;
            if (x == null) return;
            inline = null;
            U(() => { if (x.M.Saved && !x.M.Sent && x.M.Folder == C.Default(OlDefaultFolders.olFolderDrafts).Id) C.Delete(x.M); });
            C.ExplorerInlineResponseClose?.Invoke(this);
        }
    }
    internal class SelectionImpl : Coll<object>, Selection { internal SelectionImpl(Func<List<object>> l) : base(l) { } }

    public class InspectorClass : Inspector
    {
        readonly Profile C;
        internal readonly Msg M;
        internal InspectorClass(Profile c, Msg m) { C = c; M = m; }
        public Application Application => C.App;
        public object CurrentItem => C.Mail(M);
        public bool IsOpen { get; internal set; }
        /// <summary>Shows the window: the first time raises NewInspector, then InspectorActivate. Never blocks.</summary>
        public void Display()
        {
            bool first = R(() => { if (IsOpen) return false; IsOpen = true; C.Open.Add(this); return true; });
            if (first) C.NewInspector?.Invoke(this);
            Activate();
        }
        public void Activate()
        {
            U(() => { if (C.Open.Remove(this)) C.Open.Add(this); });
            C.InspectorActivate?.Invoke(this);
        }
        public void Close(OlInspectorClose SaveMode) => C.Close(M, SaveMode);
    }

    internal class OlMail : MailItem
    {
        readonly Profile C;
        internal readonly Msg M;
        internal OlMail(Profile c, Msg m) { C = c; M = m; }
        public Application Application => C.App;
        public string EntryID => R(() => M.Saved ? M.Id : "");
        public object Parent => C.Folder(C.FolderOf(M));
        public string Subject { get => R(() => M.Subject ?? ""); set => U(() => M.Subject = value); }
        public string To { get => Names(M, 1); set => SetRecipients(M, 1, value); }
        public string CC { get => Names(M, 2); set => SetRecipients(M, 2, value); }
        public string BCC { get => Names(M, 3); set => SetRecipients(M, 3, value); }
        public string Body { get => R(() => BodyOf(M)); set => U(() => { M.Body = value; M.Html = null; }); }
        public string HTMLBody { get => R(() => HtmlOf(M)); set => U(() => { M.Html = value; M.Body = null; }); }
        public string SenderName => R(() => M.SenderName ?? "");
        public string SenderEmailAddress => R(() => M.SenderAddress ?? "");
        public bool Sent => R(() => M.Sent);
        public DateTime SentOn => R(() => M.SentOn);
        public DateTime ReceivedTime => R(() => M.ReceivedTime);
        public bool UnRead { get => R(() => M.UnRead); set => U(() => M.UnRead = value); }
        public Recipients Recipients => new RecipientsImpl(() => M.Recipients.Select(r => (Recipient)new RecipientImpl(r)).ToList());
        public Attachments Attachments => new AttachmentsImpl(M);
        public UserProperties UserProperties => new UserPropertiesImpl(M);
        public PropertyAccessor PropertyAccessor => new PA(t => MailProp(M, t), (t, v) => SetMailProp(M, t, v));
        public Inspector GetInspector => C.InspectorOf(M);
        /// <summary>
        /// Modal is ignored and the call never blocks, unlike Outlook, where Display(true) waits
        /// until the window is closed.
        /// </summary>
        public void Display(bool Modal = false) => C.InspectorOf(M).Display();
        public void Close(OlInspectorClose SaveMode) => C.Close(M, SaveMode);
        public object Move(MAPIFolder DestFldr) { C.Move(M, ((OlFolder)DestFldr).F); return this; }
        public void Save() => C.Save(M);
        /// <summary>Raises ItemSend; unless cancelled: sent, into Sent Items and the mail drop, its windows closed.</summary>
        public void Send() => C.Send(this);
    }

    internal class RecipientsImpl : Coll<Recipient>, Recipients
    {
        internal RecipientsImpl(Func<List<Recipient>> l) : base(l, r => r.Name) { }
        /// <summary>
        /// A recipient counts as resolved when its address contains "@", with no address-book
        /// lookup, unlike Outlook, which resolves names against the address lists and fills in each
        /// resolved entry.
        /// </summary>
        public bool ResolveAll() => this.Cast<Recipient>().All(r => r.Address != null && r.Address.Contains("@"));
    }
    internal class RecipientImpl : Recipient
    {
        readonly Rcp r;
        internal RecipientImpl(Rcp r) { this.r = r; }
        public string Name => R(() => r.Name);
        public string Address => R(() => r.Address);
        public int Type => R(() => r.Type);
        public AddressEntry AddressEntry => R(() => new Addr(r.Name, r.Address));
        public PropertyAccessor PropertyAccessor => new PA(t => t == 0x39FE001E ? r.Address : null);   // PR_SMTP_ADDRESS
    }
    internal class AttachmentsImpl : Coll<Attachment>, Attachments
    {
        readonly Msg m;
        internal AttachmentsImpl(Msg m) : base(() => m.Attachments.Select(a => (Attachment)new AttW(a)).ToList()) { this.m = m; }
        /// <summary>
        /// Type, Position and DisplayName's placement options are not honoured beyond the
        /// DisplayName passed on; Type and Position are ignored, unlike Outlook, which uses them
        /// for the attachment kind and its place in the body.
        /// </summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null) => new AttW(AddAttachment(m, Source, DisplayName));
    }
    internal class UserPropertiesImpl : Coll<UserProperty>, UserProperties
    {
        readonly Msg m;
        internal UserPropertiesImpl(Msg m) : base(() => m.Props.Select(p => (UserProperty)new UProp(m, p)).ToList(), p => p.Name, true) { this.m = m; }
        /// <summary>
        /// AddToFolderFields and DisplayFormat are ignored, unlike Outlook, which can add the
        /// property to the folder's fields and applies the display format.
        /// </summary>
        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null) => new UProp(m, AddProp(m, Name, (int)Type));
        public UserProperty Find(string Name, object Custom = null) { var p = FindProp(m, Name); return p == null ? null : new UProp(m, p); }
    }

    internal class OlFolder : Folder
    {
        readonly Profile C;
        internal readonly FolderRec F;
        internal OlFolder(Profile c, FolderRec f) { C = c; F = f; }
        public string Name => R(() => F.Name);
        public string EntryID => F.Id;
        public Folders Folders => new FoldersImpl(C, F);
        public Items Items => new ItemsImpl(C, () => C.In(F));
    }
    internal class FoldersImpl : Coll<MAPIFolder>, Folders
    {
        readonly Profile C; readonly FolderRec F;
        internal FoldersImpl(Profile c, FolderRec f) : base(() => c.Children(f).Select(c.Folder).ToList(), x => x.Name) { C = c; F = f; }
        /// <summary>
        /// Type is ignored and every new folder is a plain folder, unlike Outlook, which uses it to
        /// pick the folder's default item type.
        /// </summary>
        public MAPIFolder Add(string Name, object Type = null) => C.Folder(C.AddFolder(F, Name));
    }
    internal class ItemsImpl : Coll<object>, Items
    {
        readonly Profile C; readonly Func<List<Msg>> msgs;
        internal ItemsImpl(Profile c, Func<List<Msg>> msgs) : base(() => msgs().Select(m => (object)c.Mail(m)).ToList()) { C = c; this.msgs = msgs; }
        /// <summary>Knows "[Unread]=true|false"; gives the matching items at the time of the call.</summary>
        public Items Restrict(string Filter)
        {
            // Only an [Unread] equality filter is understood; any other Jet or DASL filter that
            // Outlook would accept throws here.
            var f = Regex.Match(Filter ?? "", @"^\s*\[Unread\]\s*=\s*(true|false)\s*$", RegexOptions.IgnoreCase);
            if (!f.Success) throw Fail("Cannot parse condition. Error at \"" + Filter + "\".", 0x80020009);
            bool unread = f.Groups[1].Value.ToLowerInvariant() == "true";
            var l = R(() => msgs().Where(m => m.UnRead == unread).ToList());
            return new ItemsImpl(C, () => l);
        }
    }
}
