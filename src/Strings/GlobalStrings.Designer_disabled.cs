/*
 * Exposes strings from an embedded resource set through static properties, following the standard
 * strongly typed resource pattern. Each property asks one shared ResourceManager for a fixed key,
 * using the culture held in the class-wide Culture setting.
 */
namespace Vellevio.Strings {
    /// <summary>
    /// Resource accessor bound to the "Vellevio.Strings.GlobalStrings.disabled" manifest name. Its
    /// lookups return null if that resource is not embedded.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class GlobalStrings_disabled {
        
        /// <summary>
        /// Null until the ResourceManager getter first runs. After that it is cached and reused for
        /// every lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Null by default. ResourceManager.GetString then falls back to the current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal GlobalStrings_disabled() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The manager is built only on first access, bound to the given manifest base name
                // in this class's assembly. Later calls return the cached instance.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Vellevio.Strings.GlobalStrings.disabled", typeof(GlobalStrings_disabled).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        /// Setting Culture changes the lookup culture for every property in this class at once. No
        /// per-call culture is passed.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        /// Each property reads the key that matches its own name. GetString returns null when that
        /// key is absent from the resources for the chosen culture and from its fallbacks.
        /// </summary>
        internal static string ButtonSendEncryptedText {
            get {
                return ResourceManager.GetString("ButtonSendEncryptedText", resourceCulture);
            }
        }
        
        internal static string ButtonSendUnencryptedText {
            get {
                return ResourceManager.GetString("ButtonSendUnencryptedText", resourceCulture);
            }
        }
        
        internal static string DoubleEncryption {
            get {
                return ResourceManager.GetString("DoubleEncryption", resourceCulture);
            }
        }
        
        internal static string EncryptedMailApiIsDown {
            get {
                return ResourceManager.GetString("EncryptedMailApiIsDown", resourceCulture);
            }
        }
        
        internal static string EncryptionAndSigned {
            get {
                return ResourceManager.GetString("EncryptionAndSigned", resourceCulture);
            }
        }
        
        internal static string ErrorResponseText {
            get {
                return ResourceManager.GetString("ErrorResponseText", resourceCulture);
            }
        }
        
        internal static string FolderEncryptedMail {
            get {
                return ResourceManager.GetString("FolderEncryptedMail", resourceCulture);
            }
        }
        
        internal static string FolderFailedEncryptedMail {
            get {
                return ResourceManager.GetString("FolderFailedEncryptedMail", resourceCulture);
            }
        }
        
        internal static string InvalidCredentialsPleaseLogin {
            get {
                return ResourceManager.GetString("InvalidCredentialsPleaseLogin", resourceCulture);
            }
        }
        
        internal static string SentEncryptedText {
            get {
                return ResourceManager.GetString("SentEncryptedText", resourceCulture);
            }
        }
        
        internal static string SentUnencryptedText {
            get {
                return ResourceManager.GetString("SentUnencryptedText", resourceCulture);
            }
        }
        
        internal static string UnsentMailsInOutboxText {
            get {
                return ResourceManager.GetString("UnsentMailsInOutboxText", resourceCulture);
            }
        }
        
        internal static string UnsentMailsInOutboxTextPleaseLogon {
            get {
                return ResourceManager.GetString("UnsentMailsInOutboxTextPleaseLogon", resourceCulture);
            }
        }
    }
}
