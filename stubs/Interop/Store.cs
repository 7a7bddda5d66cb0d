// Stand-in for the MAPI message store behind Outlook and Redemption: one profile's folders and
// messages (kept as JSON in the profile folder), the account, the open windows' state and the
// mail-drop folder that stands in for mail transport. Both object models read and write these records.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using Redemption;

namespace Interop
{
    /// <summary>
    /// Plain records for folders, messages, recipients, attachments and user properties, held by
    /// Profile in one Data object under the static lock L and rewritten as a whole JSON file by
    /// Persist; Outlook and Redemption wrappers are cached on each record, so both models edit the
    /// same objects, and sending writes a mail-drop file that Import later reads into the Inbox of
    /// a profile it is addressed to.
    /// </summary>
    internal class FolderRec { public string Id, Name, Parent; public int Kind; internal object Ol, Rdo; }
    internal class Rcp { public string Name, Address; public int Type; }
    internal class Att { public string FileName, DisplayName, ContentId, Data; }
    internal class Prop { public string Name; public int Type; public object Value; }
    internal class Msg
    {
        public string Id = Profile.NewId(), Folder, Subject, Html, Body, SenderName, SenderAddress, OnBehalfName, OnBehalfAddress, Headers;
        public bool Sent, UnRead;
        public int Sensitivity;
        public int? Security;
        public DateTime SentOn = Profile.NoDate, ReceivedTime = DateTime.Now;
        public List<Rcp> Recipients = new List<Rcp>();
        public List<Att> Attachments = new List<Att>();
        public List<Prop> Props = new List<Prop>();
        internal bool Saved;
        internal object Ol, Rdo;
        internal InspectorClass Insp;
    }
    internal class Data
    {
        public List<FolderRec> Folders = new List<FolderRec>();
        public List<Msg> Messages = new List<Msg>();
        public List<string> Imported = new List<string>();
    }
    // One mail-drop file (see stubs/CONTRACT.md).
    internal class DropAddr { public string name, address; }
    internal class DropAtt { public string fileName, contentId, data; }
    internal class DropMail
    {
        public string from, fromName, subject, htmlBody, body, sentOn, headers;
        public List<DropAddr> to = new List<DropAddr>(), cc = new List<DropAddr>(), bcc = new List<DropAddr>();
        public List<DropAtt> attachments = new List<DropAtt>();
    }

    internal class Profile
    {
        internal static readonly object L = new object();   // guards every record of every store
        internal static readonly DateTime NoDate = new DateTime(4501, 1, 1);
        internal static Profile Running;
        static readonly JsonSerializerSettings JS = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, ObjectCreationHandling = ObjectCreationHandling.Replace };

        internal readonly string FilePath, Drop, Address, Name;
        internal readonly Data D;
        internal readonly ApplicationClass App;
        internal readonly NameSpaceImpl Ns;
        internal ExplorerClass Explorer;
        internal readonly List<InspectorClass> Open = new List<InspectorClass>();   // open inspectors, last activated last
        internal readonly List<string> AddIns = new List<string>();
        internal ItemSendHandler ItemSend;
        internal Action<string> NewMailEx;
        internal Action Quit;
        internal Action<Explorer> ExplorerActivate, ExplorerFolderSwitch, ExplorerSelectionChange, ExplorerInlineResponseClose, NewExplorer;
        internal Action<Explorer, object> ExplorerInlineResponse;
        internal Action<Inspector> NewInspector, InspectorActivate, InspectorClose;

        internal Profile(string profile, string address, string name, string drop)
        {
            Directory.CreateDirectory(profile);
            Directory.CreateDirectory(drop);
            FilePath = System.IO.Path.Combine(profile, "store.json");
            Drop = drop; Address = address; Name = name;
            lock (L)
            {
                D = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Data>(File.ReadAllText(FilePath), JS) : new Data();
                foreach (var m in D.Messages) m.Saved = true;
                foreach (var k in new[] { (6, "Inbox"), (16, "Drafts"), (4, "Outbox"), (5, "Sent Items"), (3, "Deleted Items") })
                    if (!D.Folders.Any(f => f.Kind == k.Item1)) D.Folders.Add(new FolderRec { Id = NewId(), Name = k.Item2, Kind = k.Item1 });
                Persist();
            }
            App = new ApplicationClass(this);
            Ns = new NameSpaceImpl(this);
        }

        internal static T R<T>(Func<T> f) { lock (L) return f(); }
        internal static void U(System.Action a) { lock (L) a(); }
        internal static string NewId() => Guid.NewGuid().ToString("N").ToUpperInvariant();
        internal static COMException Fail(string text, uint hr = 0x80004005) => new COMException(text, unchecked((int)hr));
        internal static COMException NotFound() => Fail("The operation failed. An object could not be found.", 0x8004010F);

        // Writes the whole store: temp file, then replace.
        internal void Persist()
        {
            lock (L)
            {
                var t = FilePath + ".tmp";
                File.WriteAllText(t, JsonConvert.SerializeObject(D, JS));
                if (File.Exists(FilePath)) File.Replace(t, FilePath, null); else File.Move(t, FilePath);
            }
        }

        /// <summary>
        /// Only five default folders are ever created, so any other OlDefaultFolders value, such as
        /// the calendar, makes First throw InvalidOperationException, unlike Outlook's
        /// GetDefaultFolder.
        /// </summary>
        internal FolderRec Default(OlDefaultFolders k) => R(() => D.Folders.First(f => f.Kind == (int)k));
        internal FolderRec FindFolder(string id) => R(() => D.Folders.FirstOrDefault(f => f.Id == id)) ?? throw NotFound();
        internal Msg Find(string id) => R(() => D.Messages.FirstOrDefault(m => m.Id == id)) ?? throw NotFound();
        internal List<Msg> In(FolderRec f) => R(() => D.Messages.Where(m => m.Folder == f.Id).ToList());
        internal List<FolderRec> Children(FolderRec f) => R(() => D.Folders.Where(x => x.Parent == f.Id).ToList());
        internal FolderRec AddFolder(FolderRec parent, string name) => R(() =>
        {
            if (Children(parent).Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) throw Fail("Cannot create the folder.");
            var f = new FolderRec { Id = NewId(), Name = name, Parent = parent.Id };
            D.Folders.Add(f);
            Persist();
            return f;
        });
        internal FolderRec FolderOf(Msg m) => R(() => m.Folder == null ? Default(OlDefaultFolders.olFolderDrafts) : FindFolder(m.Folder));

        // One wrapper object per record and object model.
        internal MailItem Mail(Msg m) => R(() => (MailItem)(m.Ol ?? (m.Ol = new OlMail(this, m))));
        internal MAPIFolder Folder(FolderRec f) => R(() => (MAPIFolder)(f.Ol ?? (f.Ol = new OlFolder(this, f))));
        internal RDOMail RMail(Msg m) => R(() => (RDOMail)(m.Rdo ?? (m.Rdo = new RMail(this, m))));
        internal RDOFolder RFolder(FolderRec f) => R(() => (RDOFolder)(f.Rdo ?? (f.Rdo = new RFolder(this, f))));
        internal InspectorClass InspectorOf(Msg m) => R(() => m.Insp ?? (m.Insp = new InspectorClass(this, m)));

        // A new message exists in the store only once saved (into its folder, Drafts when none).
        internal void Save(Msg m) => U(() =>
        {
            if (!m.Saved) { m.Folder = m.Folder ?? Default(OlDefaultFolders.olFolderDrafts).Id; D.Messages.Add(m); m.Saved = true; }
            Persist();
        });
        internal void Move(Msg m, FolderRec f) => U(() => { m.Folder = f.Id; Save(m); });
        internal void Delete(Msg m) => U(() => { D.Messages.Remove(m); m.Saved = false; Persist(); });

        // Closes the mail's inspector; olSave saves, olDiscard of a never-saved mail leaves it out of the store.
        internal void Close(Msg m, OlInspectorClose mode)
        {
            InspectorClass i = null;
            lock (L)
            {
                if (mode != OlInspectorClose.olDiscard) Save(m);
                if (m.Insp != null && m.Insp.IsOpen) { i = m.Insp; i.IsOpen = false; Open.Remove(i); }
                m.Insp = null;
            }
            if (i != null) InspectorClose?.Invoke(i);
        }

        /// <summary>
        /// Unlike Outlook, nothing waits in the Outbox: once ItemSend lets it pass, the mail is
        /// stamped with the profile's sender, moved straight to Sent Items and written to the drop
        /// folder as a .tmp file then renamed, so Import's *.json scan never picks up a
        /// half-written file.
        /// </summary>
        internal void Send(OlMail mail)
        {
            var m = mail.M;
            lock (L)
            {
                if (m.Sent) throw Fail("This message has already been sent.");
                if (m.Recipients.Count == 0) throw Fail("There must be at least one name or contact group in the To, Cc, or Bcc box.");
            }
            bool cancel = false;
            ItemSend?.Invoke(mail, ref cancel);
            if (cancel) return;
            DropMail d;
            lock (L)
            {
                m.Sent = true; m.SentOn = m.ReceivedTime = DateTime.Now; m.UnRead = false;
                m.SenderName = Name; m.SenderAddress = Address;
                Move(m, Default(OlDefaultFolders.olFolderSentMail));
                d = new DropMail
                {
                    from = Address, fromName = Name, subject = m.Subject ?? "", htmlBody = HtmlOf(m), body = BodyOf(m), headers = "",
                    sentOn = m.SentOn.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    to = Addrs(m, 1), cc = Addrs(m, 2), bcc = Addrs(m, 3),
                    attachments = m.Attachments.Select(a => new DropAtt { fileName = a.FileName, contentId = a.ContentId ?? "", data = a.Data }).ToList()
                };
            }
            var p = System.IO.Path.Combine(Drop, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(p + ".tmp", JsonConvert.SerializeObject(d, Formatting.Indented));
            File.Move(p + ".tmp", p);
            Close(m, OlInspectorClose.olDiscard);
            if (Explorer != null && Explorer.ActiveInlineResponse == mail) Explorer.CloseInlineResponse();
        }
        static List<DropAddr> Addrs(Msg m, int type) => m.Recipients.Where(r => r.Type == type).Select(r => new DropAddr { name = r.Name, address = r.Address }).ToList();

        // Imports the mail-drop files addressed to the account (each once) into the Inbox; returns the new EntryIDs.
        internal List<string> Import()
        {
            var ids = new List<string>();
            lock (L)
            {
                foreach (var file in Directory.GetFiles(Drop, "*.json").OrderBy(x => x, StringComparer.Ordinal))
                {
                    var n = System.IO.Path.GetFileName(file);
                    if (D.Imported.Contains(n)) continue;
                    DropMail d;
                    try { d = JsonConvert.DeserializeObject<DropMail>(File.ReadAllText(file), JS); } catch (Exception) { continue; }
                    if (d == null) continue;
                    var rc = new[] { d.to, d.cc, d.bcc }.SelectMany((l, i) => (l ?? new List<DropAddr>()).Select(a =>
                        new Rcp { Name = string.IsNullOrEmpty(a.name) ? a.address : a.name, Address = a.address, Type = i + 1 })).ToList();
                    if (!rc.Any(r => string.Equals(r.Address, Address, StringComparison.OrdinalIgnoreCase))) continue;
                    var sent = DateTime.TryParse(d.sentOn, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var s) ? s.ToLocalTime() : DateTime.Now;
                    var m = new Msg
                    {
                        Folder = Default(OlDefaultFolders.olFolderInbox).Id, Subject = d.subject,
                        Html = string.IsNullOrEmpty(d.htmlBody) ? null : d.htmlBody, Body = string.IsNullOrEmpty(d.body) ? null : d.body,
                        SenderName = string.IsNullOrEmpty(d.fromName) ? d.from : d.fromName, SenderAddress = d.from,
                        Sent = true, SentOn = sent, ReceivedTime = DateTime.Now, UnRead = true, Recipients = rc, Saved = true,
                        Attachments = (d.attachments ?? new List<DropAtt>()).Select(a => new Att { FileName = a.fileName, DisplayName = a.fileName, ContentId = a.contentId, Data = a.data }).ToList(),
                        Headers = "From: " + Fmt(d.fromName, d.from) + "\r\nTo: " + string.Join(", ", (d.to ?? new List<DropAddr>()).Select(a => Fmt(a.name, a.address)))
                            + "\r\nSubject: " + d.subject + "\r\nDate: " + sent.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture) + "\r\n" + (d.headers ?? "")
                    };
                    D.Messages.Add(m); D.Imported.Add(n); ids.Add(m.Id);
                }
                if (ids.Count > 0) Persist();
            }
            return ids;
        }
        static string Fmt(string n, string a) => string.IsNullOrEmpty(n) || n == a ? a : "\"" + n + "\" <" + a + ">";

        // Body and HTMLBody: the one last set is stored, the other is derived from it.
        internal static string BodyOf(Msg m) => m.Body ?? (m.Html == null ? "" : WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(Regex.Replace(m.Html,
            @"<(head|style|script)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase),
            @"<(br|/p|/div|/tr|/h\d)\b[^>]*>", "\r\n", RegexOptions.IgnoreCase), "<[^>]*>", "")).Trim());
        internal static string HtmlOf(Msg m) => m.Html ?? (m.Body == null ? "" : "<html><body><pre>" + WebUtility.HtmlEncode(m.Body) + "</pre></body></html>");

        // "A; B <b@x>" -> recipients of one type; the To/CC/BCC strings list their names.
        internal static void SetRecipients(Msg m, int type, string s) => U(() =>
        {
            m.Recipients.RemoveAll(r => r.Type == type);
            foreach (var x in Regex.Split(s ?? "", "[;,]").Select(x => x.Trim()).Where(x => x != ""))
            {
                var a = Regex.Match(x, @"^(.*?)\s*<([^>]*)>$");
                string addr = a.Success ? a.Groups[2].Value.Trim() : x, name = a.Success ? a.Groups[1].Value.Trim('"', ' ') : "";
                m.Recipients.Add(new Rcp { Name = name == "" ? addr : name, Address = addr, Type = type });
            }
        });
        internal static string Names(Msg m, int type) => R(() => string.Join("; ", m.Recipients.Where(r => r.Type == type).Select(r => r.Name)));

        // MAPI properties read through PropertyAccessor (null = the message has none).
        internal static object MailProp(Msg m, uint tag)
        {
            switch (tag)
            {
                case 0x6E010003: return m.Security;                                            // PR_SECURITY_FLAGS
                // Only the read (1), unsent (8) and has-attachment (0x10) bits are built here,
                // while Outlook's value can carry other MSGFLAG bits.
                case 0x0E070003: return (m.UnRead ? 0 : 1) | (m.Sent ? 0 : 8) | (m.Attachments.Count > 0 ? 0x10 : 0); // PR_MESSAGE_FLAGS
                case 0x007D001E: return m.Headers;                                             // PR_TRANSPORT_MESSAGE_HEADERS
                case 0x0037001E: return m.Subject ?? "";                                       // PR_SUBJECT
                // Any other tag gives null, which PA.GetProperty turns into a not-found error even
                // where Outlook would return a value.
                default: return null;
            }
        }
        internal static void SetMailProp(Msg m, uint tag, object v)
        {
            // Only PR_SECURITY_FLAGS can be written; every other tag fails with access denied
            // here.
            if (tag != 0x6E010003) throw Fail("The property cannot be set.", 0x80070005);
            m.Security = Convert.ToInt32(v);
        }

        // User properties: Add returns the existing property of that name, or a new one holding its type's empty value.
        internal static Prop FindProp(Msg m, string name) => R(() => m.Props.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)));
        internal static Prop AddProp(Msg m, string name, int type) => R(() =>
        {
            var p = FindProp(m, name);
            if (p == null) m.Props.Add(p = new Prop { Name = name, Type = type, Value = Coerce(type, null) });
            return p;
        });
        internal static object Coerce(int type, object v)
        {
            switch (type)
            {
                case 6: return v != null && Convert.ToBoolean(v);
                case 3: return Convert.ToDouble(v ?? 0.0);
                case 5: return v == null ? NoDate : Convert.ToDateTime(v);
                default: return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
            }
        }

        internal static Att AddAttachment(Msg m, object source, object displayName)
        {
            // Shared by both object models: only a path string is taken, so attaching an Outlook
            // item or an RDO message fails, unlike either real library.
            var path = source as string ?? throw Fail("Only files can be attached.", 0x80070057);
            var a = new Att { FileName = System.IO.Path.GetFileName(path), Data = Convert.ToBase64String(File.ReadAllBytes(path)), ContentId = "" };
            a.DisplayName = displayName as string ?? a.FileName;
            U(() => m.Attachments.Add(a));
            return a;
        }

        // One-off address-book entry IDs: MAPI's one-off UID, then "name\0type\0address\0" as UTF-16 hex.
        const string OneOffUid = "00000000812B1FA4BEA310199D6E00DD010F540200000190";
        internal static string OneOff(string name, string type, string address) =>
            OneOffUid + string.Concat(Encoding.Unicode.GetBytes((name ?? "") + "\0" + type + "\0" + address + "\0").Select(b => b.ToString("X2")));
        internal static Addr FromOneOff(string id)
        {
            if (id == null || !id.StartsWith(OneOffUid, StringComparison.OrdinalIgnoreCase) || id.Length % 2 != 0) throw Fail("Invalid entry ID.", 0x80040107);
            var hex = id.Substring(OneOffUid.Length);
            var p = Encoding.Unicode.GetString(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray()).Split('\0');
            if (p.Length < 3) throw Fail("Invalid entry ID.", 0x80040107);
            return new Addr(p[0], p[2], p[1]);
        }
    }

    // A 1-based COM-style collection over a list taken (under the lock) at each call; by name when named.
    internal class Coll<T> : IEnumerable
    {
        readonly Func<List<T>> list; readonly Func<T, string> key; readonly bool nullIfMissing;
        internal Coll(Func<List<T>> list, Func<T, string> key = null, bool nullIfMissing = false) { this.list = list; this.key = key; this.nullIfMissing = nullIfMissing; }
        List<T> Items() => Profile.R(list);
        public int Count => Items().Count;
        public T this[object Index]
        {
            get
            {
                var l = Items();
                if (Index is string s && key != null)
                {
                    var x = l.FirstOrDefault(i => string.Equals(key(i), s, StringComparison.OrdinalIgnoreCase));
                    return x != null || nullIfMissing ? x : throw Profile.NotFound();
                }
                int n = Convert.ToInt32(Index);
                return n >= 1 && n <= l.Count ? l[n - 1] : throw Profile.Fail("Array index out of bounds.", 0x8002000B);
            }
        }
        public IEnumerator GetEnumerator() => Items().GetEnumerator();
    }

    internal class PA : Microsoft.Office.Interop.Outlook.PropertyAccessor
    {
        readonly Func<uint, object> get; readonly Action<uint, object> set;
        internal PA(Func<uint, object> get, Action<uint, object> set = null) { this.get = get; this.set = set; }
        /// <summary>
        /// Only the proptag schema form is understood; Outlook's PropertyAccessor also accepts the
        /// mapi/id and mapi/string named-property forms, which fail here as unparsable.
        /// </summary>
        static uint Tag(string n)
        {
            const string pre = "http://schemas.microsoft.com/mapi/proptag/0x";
            if (n == null || !n.StartsWith(pre, StringComparison.OrdinalIgnoreCase) || !uint.TryParse(n.Substring(pre.Length), NumberStyles.HexNumber, null, out var t))
                throw Profile.Fail("The property \"" + n + "\" cannot be parsed or is not a valid property name.", 0x80070057);
            return t;
        }
        public object GetProperty(string SchemaName)
        {
            var t = Tag(SchemaName);
            return Profile.R(() => get(t)) ?? throw Profile.Fail("The property \"" + SchemaName + "\" is unknown or cannot be found.", 0x8004010F);
        }
        public void SetProperty(string SchemaName, object Value)
        {
            var t = Tag(SchemaName);
            Profile.U(() => (set ?? ((x, y) => throw Profile.Fail("The property cannot be set.", 0x80070005)))(t, Value));
        }
    }

    // An SMTP address entry, for Outlook (AddressEntry) and Redemption (RDOAddressEntry).
    internal class Addr : AddressEntry, RDOAddressEntry
    {
        internal Addr(string name, string address, string type = "SMTP") { Name = string.IsNullOrEmpty(name) ? address : name; Address = address; Type = type; }
        public string Name { get; }
        public string Address { get; }
        public string Type { get; }
        public string SMTPAddress => Address;
        public string FirstName => "";   // one-off entries carry no given name or surname
        public string LastName => "";
        public string ID => Profile.OneOff(Name, Type, Address);
        public OlAddressEntryUserType AddressEntryUserType => OlAddressEntryUserType.olSmtpAddressEntry;
        public AddressEntries Members => null;
        public ExchangeUser GetExchangeUser() => null;
        public ExchangeDistributionList GetExchangeDistributionList() => null;
    }

    // A user property, for Outlook (UserProperty) and Redemption (RDOUserProperty).
    internal class UProp : UserProperty, RDOUserProperty
    {
        readonly Msg m; readonly Prop p;
        internal UProp(Msg m, Prop p) { this.m = m; this.p = p; }
        public string Name => p.Name;
        public OlUserPropertyType Type => (OlUserPropertyType)p.Type;
        public object Value { get => Profile.R(() => Profile.Coerce(p.Type, p.Value)); set => Profile.U(() => p.Value = Profile.Coerce(p.Type, value)); }
        public void Delete() => Profile.U(() => m.Props.Remove(p));
    }

    // An attachment, for Outlook (Attachment) and Redemption (RDOAttachment).
    internal class AttW : Microsoft.Office.Interop.Outlook.Attachment, RDOAttachment
    {
        readonly Att a;
        internal AttW(Att a) { this.a = a; }
        public string FileName { get => Profile.R(() => a.FileName); set => Profile.U(() => a.FileName = value); }
        public string DisplayName { get => Profile.R(() => a.DisplayName); set => Profile.U(() => a.DisplayName = value); }
        public string ContentID { get => Profile.R(() => a.ContentId ?? ""); set => Profile.U(() => a.ContentId = value); }
        /// <summary>
        /// Only PR_ATTACH_CONTENT_ID can be read through this accessor; any other attachment tag
        /// gives the not-found error.
        /// </summary>
        public Microsoft.Office.Interop.Outlook.PropertyAccessor PropertyAccessor => new PA(t => t == 0x3712001E ? a.ContentId ?? "" : null); // PR_ATTACH_CONTENT_ID
        public void SaveAsFile(string Path) => File.WriteAllBytes(Path, Convert.FromBase64String(Profile.R(() => a.Data)));
    }
}
