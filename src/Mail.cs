using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using Vellevio.Dalmetia;

namespace Vellevio {
	/// <summary>
	/// Wrapper class for outlook item
	/// </summary>
	public class Mail {
		public string Subject {
			set;
			get;
		}
		public int Attachments {
			set;
			get;
		}
		public List<VellevioMailRecipient> Recipients {
			set;
			get;
		}

		public Mail(MailItem mailItem) {
			Subject = mailItem.Subject;
			// The count is whatever the helper reports for the item's attachments.
			Attachments = ExtendedAttachment.NumberOfEncryptedMailAttachments(mailItem.Attachments);
			// A non-empty HTML body adds one, so a mail with only a body reports 1.
			if(!string.IsNullOrEmpty(mailItem.HTMLBody)) {
				// this is the body of the email so it counts like an attachemnt
				Attachments++;
			}
			Recipients = ExtendedMailItem.GetRecipientsAsList(mailItem);
		}
	}
}
