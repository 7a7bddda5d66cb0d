namespace Vellevio.Dalmetia
{
    using System;
    using System.Reflection;
    using Microsoft.Office.Interop.Outlook;
    using System.Windows.Forms;
    using Microsoft.Win32;

    public static class ExtendedExplorer
    {
        /// <summary>
        /// The <c>ActiveInlineResponse</c> is undocumented.
        /// This article (http://www.add-in-express.com/creating-addins-blog/2010/03/30/outlook-2007-inspector-activeinlineresponse/) explains how to access this undocumented property
        /// </summary>
        /// <param name="explorer">Outlook Explorer</param>
        /// <returns><c>true</c> if the ActiveInlineResponse is a mail; otherwise, <c>false</c></returns>
        public static Boolean IsInlineResponseMail(this Explorer explorer)
        {
            // Any exception from the late-bound call, including the property not existing, is
            // reported as false.
            try
            {
                // An absent or non-mail response fails the 'is' test and also returns false.
                return (explorer.GetType().InvokeMember("ActiveInlineResponse", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, explorer, null)) is MailItem;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The <c>ActiveInlineResponse</c> is undocumented.
        /// This article (http://www.add-in-express.com/creating-addins-blog/2010/03/30/outlook-2007-inspector-activeinlineresponse/) explains how to access this undocumented property
        /// </summary>
        /// <param name="explorer">Outlook Explorer</param>
        /// <returns>ActiveInlineResponse if any; otherwise, <c>null</c></returns>
        public static MailItem GetInlineResponse(this Explorer explorer)
        {
            // Unlike IsInlineResponseMail, exceptions here reach the caller; a missing or non-mail
            // response yields null through 'as'.
            return explorer.GetType().InvokeMember("ActiveInlineResponse", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, explorer, null) as MailItem;
        }
    }
}
