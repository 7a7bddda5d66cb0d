/*
 * Keeps one boolean setting and stores it as a named value under a fixed subkey of the
 * machine-wide registry hive. Save writes the value, Load reads it back, and Clear removes only
 * the value and leaves the subkey in place.
 */
using Microsoft.Win32;

namespace Vellevio.Dalmetia
{
    internal class Settings
    {
        private bool globalSetting;
        public bool GlobalSetting
        {
            get { return globalSetting; }
            set { globalSetting = value; }
        }

        /// <summary>
        /// Gem indstillinger.
        /// </summary>
        public void Save()
        {
            // CreateSubKey opens the subkey if it already exists and creates it otherwise, so Save
            // works on first use.
            RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\KrypteretMail");
            key.SetValue("GlobalSetting", GlobalSetting);
            key.Close();
        }

        /// <summary>
        /// Slet indstillingerne
        /// </summary>
        public void Clear()
        {      
            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\KrypteretMail",true);
            if (key != null)
            {
                // Passing false means a value that is already absent is ignored instead of
                // throwing.
                key.DeleteValue("GlobalSetting", false);
                key.Close();
            }
        }

        /// <summary>
        /// Indlæs indstillingerne
        /// </summary>
        public void Load()
        {
            // Any failure, such as denied access, is swallowed, and GlobalSetting keeps its
            // current value.
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\KrypteretMail");
                if (key != null)
                {
                    bool value;
                    // SetValue stores a bool as the string "True" or "False", so it is read back
                    // as text and parsed; a missing or unparsable value leaves GlobalSetting
                    // unchanged.
                    if (bool.TryParse(System.Convert.ToString(key.GetValue("GlobalSetting")), out value))
                        GlobalSetting  = value;
                    key.Close();
                }    
            }
            catch
            {
            }
        }

        public override string ToString()
        {
            return "{GlobalSetting=" + GlobalSetting + "}";
        }
    }
}
