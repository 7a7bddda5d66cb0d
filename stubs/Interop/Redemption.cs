// Stand-in for Redemption (namespace Redemption): RDO session, folders, messages, attachments, user
// properties and address entries over the same store records as the Outlook object model, and SafeExplorer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Interop;
using Microsoft.Office.Interop.Outlook;
using static Interop.Profile;

namespace Redemption
{
    /// <summary>
    /// Redemption's RDO objects over the shared store records: each call locks and reads or edits a
    /// Msg or FolderRec, and changes reach disk only through Save, Move, Delete, CopyTo into a
    /// folder, or a folder Add.
    /// </summary>
    public enum rdoUserPropertyType { olText = 1, olNumber = 3, olDateTime = 5, olYesNo = 6 }
    public enum rdoAttachmentType { olByValue = 1, olByReference = 4, olEmbeddeditem = 5, olOLE = 6 }

    public static class RedemptionLoader
    {
        public static string DllLocation64Bit { get; set; }
        /// <summary>
        /// DllLocation64Bit is never read here; Redemption's own loader uses it to load its
        /// library, while this just returns an in-process session.
        /// </summary>
        public static RDOSession new_RDOSession() => new Session();
    }

    public interface RDOSession
    {
        object MAPIOBJECT { get; set; }
        bool LoggedOn { get; }
        void Logon();
        RDOAddressEntry CurrentUser { get; }
        RDOFolder GetFolderFromID(string EntryIDFolder);
        RDOMail GetMessageFromID(string EntryIDMsg);
        string CreateOneOffEntryID(string Name, string AddressType, string Address);
        RDOAddressEntry GetAddressEntryFromID(string EntryID);
    }
    public interface RDOFolder { string Name { get; } string EntryID { get; } RDOFolders Folders { get; } RDOItems Items { get; } }
    public interface RDOFolders : IEnumerable { int Count { get; } RDOFolder this[object Index] { get; } RDOFolder Add(string Name, object FolderType = null); }
    public interface RDOItems : IEnumerable { int Count { get; } RDOMail Add(object Type = null); }
    public interface RDOMail
    {
        string EntryID { get; }
        string Subject { get; set; }
        string HTMLBody { get; set; }
        RDOAddressEntry Sender { get; set; }
        RDOAddressEntry SentOnBehalfOf { get; set; }
        bool Sent { get; set; }
        DateTime SentOn { get; set; }
        DateTime ReceivedTime { get; set; }
        bool UnRead { get; set; }
        int Sensitivity { get; set; }
        RDOUserProperties UserProperties { get; }
        RDORecipients Recipients { get; }
        RDOAttachments Attachments { get; }
        object CopyTo(object DestObj);
        RDOMail Move(RDOFolder DestFolder);
        void Delete(object DeleteFlags = null);
        void MarkRead(bool SuppressReceipt);
        void Save();
    }
    public interface RDORecipients { int Count { get; } void AddEx(string Name, string Address, string AddressType, int Type); }
    public interface RDOAttachments : IEnumerable { int Count { get; } RDOAttachment Add(object Source, object Type = null, object Position = null, object DisplayName = null); }
    public interface RDOAttachment { string FileName { get; set; } string DisplayName { get; set; } string ContentID { get; set; } }
    public interface RDOAddressEntry { string Name { get; } string SMTPAddress { get; } string FirstName { get; } string LastName { get; } }
    public interface RDOUserProperties { int Count { get; } RDOUserProperty Add(string Name, rdoUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null); RDOUserProperty Find(string Name, object Custom = null); }
    public interface RDOUserProperty { string Name { get; } object Value { get; set; } }

    /// <summary>Outlook-window helper: Item is the explorer whose inline response is discarded.</summary>
    public class SafeExplorer
    {
        public object Item { get; set; }
        public void ActiveInlineResponseDiscard() => (Item as ExplorerClass ?? throw Fail("Item is not an explorer.", 0x80070057)).CloseInlineResponse();
    }

    internal class Session : RDOSession
    {
        Profile c;
        Profile C => c ?? throw Fail("Not logged on.", 0x80040605);
        /// <summary>Takes Outlook's NameSpace.MAPIOBJECT (the store) and so shares its logon.</summary>
        public object MAPIOBJECT { get => c; set => c = value as Profile ?? throw Fail("Invalid MAPI object.", 0x80070057); }
        public bool LoggedOn => c != null;
        public void Logon() => c = Profile.Running ?? throw Fail("No profile is running.", 0x80040111);
        public RDOAddressEntry CurrentUser => new Addr(C.Name, C.Address);
        public RDOFolder GetFolderFromID(string EntryIDFolder) => C.RFolder(C.FindFolder(EntryIDFolder));
        public RDOMail GetMessageFromID(string EntryIDMsg) => C.RMail(C.Find(EntryIDMsg));
        public string CreateOneOffEntryID(string Name, string AddressType, string Address) => OneOff(Name, AddressType, Address);
        public RDOAddressEntry GetAddressEntryFromID(string EntryID) => FromOneOff(EntryID);
    }

    internal class RFolder : RDOFolder
    {
        readonly Profile C; readonly FolderRec F;
        internal RFolder(Profile c, FolderRec f) { C = c; F = f; }
        internal FolderRec Rec => F;
        public string Name => R(() => F.Name);
        public string EntryID => F.Id;
        public RDOFolders Folders => new RFolders(C, F);
        public RDOItems Items => new RItems(C, F);
    }
    internal class RFolders : Coll<RDOFolder>, RDOFolders
    {
        readonly Profile C; readonly FolderRec F;
        internal RFolders(Profile c, FolderRec f) : base(() => c.Children(f).Select(c.RFolder).ToList(), x => x.Name) { C = c; F = f; }
        /// <summary>
        /// FolderType is ignored, so every new folder is a plain child record, and a name already
        /// used by a sibling fails in any letter case.
        /// </summary>
        public RDOFolder Add(string Name, object FolderType = null) => C.RFolder(C.AddFolder(F, Name));
    }
    internal class RItems : Coll<RDOMail>, RDOItems
    {
        readonly Profile C; readonly FolderRec F;
        internal RItems(Profile c, FolderRec f) : base(() => c.In(f).Select(c.RMail).ToList()) { C = c; F = f; }
        /// <summary>A new message of this folder, stored on Save.</summary>
        public RDOMail Add(object Type = null) => C.RMail(new Msg { Folder = F.Id });
    }

    internal class RMail : RDOMail
    {
        readonly Profile C; readonly Msg M;
        internal RMail(Profile c, Msg m) { C = c; M = m; }
        public string EntryID => R(() => M.Saved ? M.Id : "");
        public string Subject { get => R(() => M.Subject ?? ""); set => U(() => M.Subject = value); }
        public string HTMLBody { get => R(() => HtmlOf(M)); set => U(() => { M.Html = value; M.Body = null; }); }
        public RDOAddressEntry Sender
        {
            get => R(() => M.SenderAddress == null ? null : new Addr(M.SenderName, M.SenderAddress));
            set => U(() => { M.SenderName = value?.Name; M.SenderAddress = value?.SMTPAddress; });
        }
        public RDOAddressEntry SentOnBehalfOf
        {
            get => R(() => M.OnBehalfAddress == null ? null : new Addr(M.OnBehalfName, M.OnBehalfAddress));
            set => U(() => { M.OnBehalfName = value?.Name; M.OnBehalfAddress = value?.SMTPAddress; });
        }
        public bool Sent { get => R(() => M.Sent); set => U(() => M.Sent = value); }
        public DateTime SentOn { get => R(() => M.SentOn); set => U(() => M.SentOn = value); }
        public DateTime ReceivedTime { get => R(() => M.ReceivedTime); set => U(() => M.ReceivedTime = value); }
        public bool UnRead { get => R(() => M.UnRead); set => U(() => M.UnRead = value); }
        public int Sensitivity { get => R(() => M.Sensitivity); set => U(() => M.Sensitivity = value); }
        public RDOUserProperties UserProperties => new RProps(M);
        public RDORecipients Recipients => new RRecipients(M);
        public RDOAttachments Attachments => new RAttachments(M);
        /// <summary>Copies every property (recipients, attachments, user properties...) onto a message, or into a folder as a new message.</summary>
        public object CopyTo(object DestObj)
        {
            if (DestObj is RFolder f) { var n = new Msg { Folder = f.Rec.Id }; Copy(M, n); C.Save(n); return C.RMail(n); }
            var d = (DestObj as RMail ?? throw Fail("Invalid destination.", 0x80070057)).M;
            Copy(M, d);
            return DestObj;
        }
        static void Copy(Msg s, Msg d) => U(() =>
        {
            var clone = Newtonsoft.Json.JsonConvert.DeserializeObject<Msg>(Newtonsoft.Json.JsonConvert.SerializeObject(s));
            foreach (var fld in typeof(Msg).GetFields())
                if (fld.Name != nameof(Msg.Id) && fld.Name != nameof(Msg.Folder)) fld.SetValue(d, fld.GetValue(clone));
        });
        public RDOMail Move(RDOFolder DestFolder) { C.Move(M, ((RFolder)DestFolder).Rec); return this; }
        /// <summary>1 (dfMoveToDeletedItems) moves it to Deleted Items; otherwise it is removed.</summary>
        public void Delete(object DeleteFlags = null)
        {
            if (DeleteFlags != null && Convert.ToInt32(DeleteFlags) == 1) C.Move(M, C.Default(OlDefaultFolders.olFolderDeletedItems));
            else C.Delete(M);
        }
        /// <summary>
        /// SuppressReceipt is ignored and no read receipt is ever sent in this stub, and the change
        /// reaches disk only on a later Save.
        /// </summary>
        public void MarkRead(bool SuppressReceipt) => U(() => M.UnRead = false);
        public void Save() => C.Save(M);
    }

    internal class RRecipients : RDORecipients
    {
        readonly Msg m;
        internal RRecipients(Msg m) { this.m = m; }
        public int Count => R(() => m.Recipients.Count);
        /// <summary>
        /// AddressType is dropped, so a recipient keeps only its name, address and Type number,
        /// which Send reads as 1 To, 2 Cc, 3 Bcc.
        /// </summary>
        public void AddEx(string Name, string Address, string AddressType, int Type) =>
            U(() => m.Recipients.Add(new Rcp { Name = string.IsNullOrEmpty(Name) ? Address : Name, Address = Address, Type = Type }));
    }
    internal class RAttachments : Coll<RDOAttachment>, RDOAttachments
    {
        readonly Msg m;
        internal RAttachments(Msg m) : base(() => m.Attachments.Select(a => (RDOAttachment)new AttW(a)).ToList()) { this.m = m; }
        /// <summary>
        /// Only a file path is accepted, and Type and Position are ignored, unlike Redemption,
        /// which also takes messages and other objects as the source.
        /// </summary>
        public RDOAttachment Add(object Source, object Type = null, object Position = null, object DisplayName = null) => new AttW(AddAttachment(m, Source, DisplayName));
    }
    internal class RProps : RDOUserProperties
    {
        readonly Msg m;
        internal RProps(Msg m) { this.m = m; }
        public int Count => R(() => m.Props.Count);
        public RDOUserProperty Add(string Name, rdoUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null) => new UProp(m, AddProp(m, Name, (int)Type));
        public RDOUserProperty Find(string Name, object Custom = null) { var p = FindProp(m, Name); return p == null ? null : new UProp(m, p); }
    }
}
