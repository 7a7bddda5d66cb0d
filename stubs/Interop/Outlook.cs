// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook) and Office's COMAddIn
// (Microsoft.Office.Core): the enums and interfaces src/ uses, with only the members it calls.
using System;
using System.Collections;

namespace Microsoft.Office.Core
{
    public interface COMAddIn { string Description { get; } }
    public interface COMAddIns : IEnumerable { int Count { get; } }
}

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderDrafts = 16 }
    public enum OlItemType { olMailItem = 0 }
    public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }
    public enum OlUserPropertyType { olText = 1, olNumber = 3, olDateTime = 5, olYesNo = 6 }
    public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }
    public enum OlPane { olOutlookBar = 1, olFolderList = 2, olPreview = 3, olNavigationPane = 4 }
    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }
    public enum OlAddressEntryUserType
    {
        olExchangeUserAddressEntry = 0, olExchangeDistributionListAddressEntry = 1, olExchangePublicFolderAddressEntry = 2,
        olExchangeAgentAddressEntry = 3, olExchangeOrganizationAddressEntry = 4, olExchangeRemoteUserAddressEntry = 5,
        olOutlookContactAddressEntry = 10, olOutlookDistributionListAddressEntry = 11, olLdapAddressEntry = 20,
        olSmtpAddressEntry = 30, olOtherAddressEntry = 40
    }

    public delegate void ItemSendHandler(object item, ref bool cancel);

    public interface _Application
    {
        Application Application { get; } NameSpace Session { get; } string Version { get; }
        Microsoft.Office.Core.COMAddIns COMAddIns { get; } Explorer ActiveExplorer(); Inspector ActiveInspector();
        object CreateItem(OlItemType ItemType); void Quit();
    }
    /// <summary>
    /// Unlike the interop assembly, where Application also carries the ApplicationEvents_11 events,
    /// this interface declares no events, so handlers can be attached only through
    /// ApplicationClass.
    /// </summary>
    public interface Application : _Application { }

    public interface _NameSpace
    {
        object MAPIOBJECT { get; } Accounts Accounts { get; } MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        MAPIFolder GetFolderFromID(string EntryIDFolder); object GetItemFromID(string EntryIDItem);
    }
    public interface NameSpace : _NameSpace { }

    public interface _Explorer
    {
        Application Application { get; } MAPIFolder CurrentFolder { get; } Selection Selection { get; }
        bool IsPaneVisible(OlPane Pane);
    }
    public interface Explorer : _Explorer { }

    public interface _Inspector { Application Application { get; } object CurrentItem { get; } void Close(OlInspectorClose SaveMode); }
    public interface Inspector : _Inspector { }

    public interface _MailItem
    {
        Application Application { get; } string EntryID { get; } object Parent { get; } string Subject { get; set; }
        string To { get; set; } string CC { get; set; } string BCC { get; set; } string Body { get; set; }
        string HTMLBody { get; set; } string SenderName { get; } string SenderEmailAddress { get; } bool Sent { get; }
        DateTime SentOn { get; } DateTime ReceivedTime { get; } bool UnRead { get; set; } Recipients Recipients { get; }
        Attachments Attachments { get; } UserProperties UserProperties { get; } PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; } void Display(bool Modal = false); void Close(OlInspectorClose SaveMode);
        object Move(MAPIFolder DestFldr); void Save(); void Send();
    }
    /// <summary>
    /// Unlike the interop assembly, where MailItem also carries the ItemEvents_10 events (and
    /// Explorer and Inspector carry their own event interfaces), these interfaces expose no events.
    /// </summary>
    public interface MailItem : _MailItem { }

    public interface MAPIFolder { string Name { get; } string EntryID { get; } Folders Folders { get; } Items Items { get; } }
    public interface Folder : MAPIFolder { }
    public interface Folders : IEnumerable
    {
        int Count { get; } MAPIFolder this[object Index] { get; } MAPIFolder Add(string Name, object Type = null);
    }
    public interface Items : IEnumerable { int Count { get; } object this[object Index] { get; } Items Restrict(string Filter); }
    public interface Selection : IEnumerable { int Count { get; } object this[object Index] { get; } }
    public interface Recipients : IEnumerable { int Count { get; } Recipient this[object Index] { get; } bool ResolveAll(); }
    public interface Recipient
    {
        string Name { get; } string Address { get; } int Type { get; } AddressEntry AddressEntry { get; }
        PropertyAccessor PropertyAccessor { get; }
    }
    public interface Attachments : IEnumerable
    {
        int Count { get; } Attachment this[object Index] { get; }
        Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null);
    }
    public interface Attachment
    {
        string FileName { get; } string DisplayName { get; } PropertyAccessor PropertyAccessor { get; }
        void SaveAsFile(string Path);
    }
    public interface UserProperties : IEnumerable
    {
        int Count { get; } UserProperty this[object Index] { get; }
        UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null);
        UserProperty Find(string Name, object Custom = null);
    }
    public interface UserProperty { string Name { get; } OlUserPropertyType Type { get; } object Value { get; set; } void Delete(); }
    public interface PropertyAccessor { object GetProperty(string SchemaName); void SetProperty(string SchemaName, object Value); }
    public interface Accounts : IEnumerable { int Count { get; } Account this[object Index] { get; } }
    public interface Account
    {
        string SmtpAddress { get; } string UserName { get; } string DisplayName { get; } Recipient CurrentUser { get; }
        Store DeliveryStore { get; }
    }
    public interface Store { MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType); }
    public interface AddressEntry
    {
        string Name { get; } string Address { get; } string Type { get; } string ID { get; }
        OlAddressEntryUserType AddressEntryUserType { get; } AddressEntries Members { get; } ExchangeUser GetExchangeUser();
        ExchangeDistributionList GetExchangeDistributionList();
    }
    public interface AddressEntries : IEnumerable { int Count { get; } }
    public interface ExchangeUser { string Name { get; } string PrimarySmtpAddress { get; } }
    public interface ExchangeDistributionList { string Name { get; } string PrimarySmtpAddress { get; } }
}
