namespace Vellevio.EncryptedMail
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Office.Interop.Outlook;

    public static class MailItemHeaders
    {
        private const string PR_TRANSPORT_MESSAGE_HEADERS = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";

        /// <summary>
        /// The value of every header of that name (any case) in the mail's transport headers. A
        /// folded value keeps its continuation lines as they are, "\r\n" and leading blanks
        /// included. A mail without transport headers gives an empty array.
        /// </summary>
        public static string[] Headers(MailItem mailItem, string name)
        {
            string headers;
            try
            {
                headers = (string)mailItem.PropertyAccessor.GetProperty(PR_TRANSPORT_MESSAGE_HEADERS);
            }
            catch (System.Exception)
            {
                return new string[0];
            }

            List<string> values = new List<string>();
            bool inValue = false;
            foreach (string line in (headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                if (line.StartsWith(" ") || line.StartsWith("\t"))
                {
                    if (inValue)
                    {
                        values[values.Count - 1] += "\r\n" + line;
                    }
                    continue;
                }

                int colon = line.IndexOf(':');
                inValue = colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase);
                if (inValue)
                {
                    values.Add(line.Substring(colon + 1).TrimStart());
                }
            }

            return values.ToArray();
        }
    }
}
