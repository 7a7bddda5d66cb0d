/*
 * Counts and checks mail attachments for both Outlook and Redemption collections. An Outlook
 * attachment counts as embedded when its MAPI content-ID property is non-empty. The count methods
 * subtract the embedded attachments from the collection's Count. HasImageExtension decides by file
 * extension alone, not by content.
 */
namespace Vellevio.Dalmetia
{
    using System;
    using System.IO;
    using System.Linq;
    using Microsoft.Office.Interop.Outlook;
    using System.Windows.Forms;
    using Microsoft.Win32;

    public static class ExtendedAttachment
    {
        /// <summary>
        /// Example: three attachments, one of them an inline image with a content ID, returns 2. An
        /// empty collection skips the loop and returns 0.
        /// </summary>
        public static int NumberOfEncryptedMailAttachments(this Attachments attachments)
        {
            int skip = 0;
            if (attachments.Count > 0)
            {
                foreach (Attachment att in attachments)
                {
                    if (att.IsEmbeddedAttachment())
                    {
                        skip++;
                    }
                }
            }

            return attachments.Count - skip;
        }

        public static bool IsEmbeddedAttachment(this Attachment attachment)
        {
            //
            // CID contains embedded attachments, forwarded messages etc.
            //
            return (string)attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E") != String.Empty;
        }

        /// <summary>
        /// Reads the same content-ID property that IsEmbeddedAttachment tests, as a raw string.
        /// </summary>
        public static string getCid(this Attachment attachment)
        {
            return (string)attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E");
        }

        /// <summary>
        /// Uses the same subtraction as the Outlook overload, but decides each attachment with the
        /// RDOAttachment test below.
        /// </summary>
        public static int NumberOfEncryptedMailAttachments(this Redemption.RDOAttachments attachments)
        {
            int skip = 0;
            if (attachments.Count > 0)
            {
                foreach (Redemption.RDOAttachment att in attachments)
                {
                    if (att.IsEmbeddedAttachment())
                    {
                        skip++;
                    }
                }
            }

            return attachments.Count - skip;
        }

        public static bool IsEmbeddedAttachment(this Redemption.RDOAttachment attachment)
        {
            return false;
        }

        public static bool HasImageExtension(this Attachment attachment)
        {
            string[] imageExtensions = new string[]{ ".jpg", ".jpeg", ".jpe", ".jfif", ".bmp", ".dib", ".rle", ".gif", ".png", ".tif", ".tiff" };
            // Lower-casing the name first makes the match case-insensitive, so photo.JPG counts as
            // an image. A name with no extension yields an empty string, which matches nothing in
            // the list.
            string extension = Path.GetExtension(attachment.FileName.ToLower());

            return imageExtensions.Contains(extension);
        }
    }
}
