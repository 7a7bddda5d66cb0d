/*
 * Keeps the last 1000 messages in a fixed in-memory ring, each stamped with local time. readLog
 * returns them newest first.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Web;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Microsoft.IdentityModel.Tokens;

namespace Vellevio.Dalmetia
{
    class MLog
    {
        private static string[] userLog = new string[1000];
        private static int userLogIndex = 0;

        public static void log(string message)
        {
            // The index is pre-incremented, so the first message goes to slot 1, the 1000th to
            // slot 0, and the 1001st overwrites slot 1.
            userLog[++userLogIndex % userLog.Length] = DateTime.Now.ToString() + " - " + message;
        }

        public static string readLog()
        {
            StringBuilder sb = new StringBuilder();
            int i = userLogIndex;
            int count = 0;

            // Walks down from the latest index and stops at 0 or after 1000 lines. With 5 messages
            // it returns entries 5 down to 1.
            while (i > 0 && count++ < userLog.Length)
            {
                sb.AppendLine(userLog[i-- % userLog.Length]);
            }

            return sb.ToString();
        }
    }
}
