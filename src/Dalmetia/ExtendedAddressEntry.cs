/*
 * Builds a VellevioMailRecipient from an Outlook address entry by opening the same entry by ID
 * through the add-in's Redemption session. The display name is the first name plus the last name,
 * or the SMTP address if both are empty.
 */
namespace Vellevio.Dalmetia
{
    using System;
    using Microsoft.Office.Interop.Outlook;

    public static class ExtendedAddressEntry
    {
        public static VellevioMailRecipient GetEncryptedMailRecipient(this AddressEntry addressEntry)
        {
            Redemption.RDOAddressEntry rdoAddressEntry = AddinModule.CurrentInstance.RdoSession().GetAddressEntryFromID(addressEntry.ID);

            string displayname = rdoAddressEntry.FirstName;
            if (!String.IsNullOrEmpty(rdoAddressEntry.LastName))
            {
                // The last name is added after a space even when the first name is empty, which
                // gives a leading space, for example " Smith".
                displayname += " " + rdoAddressEntry.LastName;
            }
            // The fallback applies only when both names are missing.
            if (String.IsNullOrEmpty(displayname))
            {
                displayname = rdoAddressEntry.SMTPAddress;
            }
            return new VellevioMailRecipient(rdoAddressEntry.SMTPAddress, displayname);
        }
    }
}
