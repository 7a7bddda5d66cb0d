/*
 * Static helpers that read and write registry strings under HKLM and HKCU. They also build a
 * Windows version label from registry values, and combine that label with the add-in and Outlook
 * versions into a user-agent string.
 */
namespace Vellevio
{
    using System;

    public static class Utilities
    {
        public static string GetWindowsVersion()
        {
            // Missing keys or values come back as "" or null from HKLM_GetString, so the checks
            // below treat both as absent.
            string version = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string release = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");
            string build = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId");

            if (!string.IsNullOrEmpty(version))
            {
                // "Microsoft " is prefixed only when the product name lacks it. For example,
                // "Windows 10 Pro" with empty CSDVersion and ReleaseId becomes "Microsoft Windows
                // 10 Pro".
                return (version.StartsWith("Microsoft") ? "" : "Microsoft ") + version + (!string.IsNullOrEmpty(release) ? " " + release : "") + (!string.IsNullOrEmpty(build) ? "Build " + build : "");
            }

            return "Windows";
        }

        public static string HKLM_GetString(string path, string key)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                {
                    // A missing key path yields "". A missing value yields null from GetValue. A
                    // non-string value makes the cast throw, which the catch also turns into "".
                    if (rk == null) return "";
                    return (string)rk.GetValue(key);
                }
            }
            catch { return ""; }
        }

        public static string HKCU_GetString(string path, string key)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    return (string)rk.GetValue(key);
                }
            }
            catch { return ""; }
        }

        public static void HKCU_SetRegistry(string path, string key, string value)
        {
            // CreateSubKey opens the path or creates it. Unlike the readers, this method has no
            // catch, so registry errors reach the caller.
            using (Microsoft.Win32.RegistryKey pathKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path))
            {
                pathKey.CreateSubKey(key).Close();
                pathKey.SetValue(key, value);
            }
        }

        public static string UserAgent()
        {
            // Read at call time through AddinModule.CurrentInstance, so the add-in instance and
            // its OutlookApp must already be set up.
            return "VellevioOutlookClient/" + AddinModule.CurrentInstance.PluginVersion + "(" + Vellevio.Utilities.GetWindowsVersion() + "; Outlook Version " + AddinModule.CurrentInstance.OutlookApp.Version + ")";
        }
    }
}
