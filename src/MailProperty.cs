/*
 * Reads and writes the add-in's named user properties on Outlook MailItem and Redemption RDOMail
 * objects, and reads MAPI flag bits through PropertyAccessor. Most public readers are thin
 * wrappers that pass a MailPropertyType to one of three private helpers. Each helper looks the
 * property up by the name from GetDescription, casts its value, and releases the COM wrappers it
 * fetched in a finally block. Setters add the property with a fixed Outlook type and log the
 * outcome through EventLogger. Failures are swallowed, so a missing or unreadable property reads
 * as false or null instead of throwing, and callers cannot tell an absent property from a false
 * one.
 */
namespace Vellevio
{
    using System;
    using System.Runtime.InteropServices;

    using Microsoft.Office.Interop.Outlook;

    using Vellevio.Dalmetia;

    public static class MailProperty
    {
        /// <summary>
        /// MAPI property addressed through the proptag schema and read as a 32-bit integer;
        /// IsEncryptedWithACertificate tests bit 0 of it and IsSignedWithACertificate tests bit 1.
        /// </summary>
        private const string PR_SECURITY_FLAGS = "http://schemas.microsoft.com/mapi/proptag/0x6E010003";

        /// <summary>
        /// Is Vellevio status property on mail item
        /// </summary>
        public static bool HasVellevioProperty(this MailItem mailItem)
        {
            // Items count if either description holds true. The second lookup runs only when the
            // first returns false, which includes the case where the first property is absent.
            return mailItem.GetUserProperty(MailPropertyType.EncryptedMail)
                || mailItem.GetUserProperty(MailPropertyType.EncryptedMailOld);
        }

        /// <summary>
        /// Is Vellevio eneabled mail item
        /// </summary>
        public static bool vellevioEncryptionEnabled(this MailItem mailItem)
        {
            // Same test as HasVellevioProperty: either property name being true counts as enabled.
            return mailItem.GetUserProperty(MailPropertyType.EncryptedMail)
                || mailItem.GetUserProperty(MailPropertyType.EncryptedMailOld);
        }

        /// <summary>
        /// Is Vellevio queued store property on mail item
        /// </summary>
        public static bool IsQueued(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.Queued);
        }

        /// <summary>
        /// Is Vellevio is sent status property on mail item
        /// </summary>
        public static bool IsSent(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.Sent);
        }
        /// <summary>
        /// Is Vellevio uploaded property on mail item
        /// </summary>
        public static bool IsUploaded(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.Uploaded);
        }

        /// <summary>
        /// The Has methods test presence only: a property stored with an empty string still counts.
        /// The Get and Is readers look at the stored value instead.
        /// </summary>
        public static bool HasVellevioQueues(this MailItem mailItem)
        {
            return mailItem.HasUserProperty(MailPropertyType.VellevioQueues);
        }

        /// <summary>
        /// Returns null when the property is absent, or when its value cannot be cast to string,
        /// because GetUserPropertyString catches the cast failure.
        /// </summary>
        public static string GetVellevioQueues(this MailItem mailItem)
        {
            return mailItem.GetUserPropertyString(MailPropertyType.VellevioQueues);
        }

        public static bool HasVellevioTitle(this MailItem mailItem)
        {
            return mailItem.HasUserProperty(MailPropertyType.VellevioTitle);
        }

        public static string GetVellevioTitle(this MailItem mailItem)
        {
            return mailItem.GetUserPropertyString(MailPropertyType.VellevioTitle);
        }

        public static string GetVellevioToken(this MailItem mailItem)
        {
            return mailItem.GetUserPropertyString(MailPropertyType.VellevioToken);
        }

        public static string GetVellevioStatus(this MailItem mailItem)
        {
            return mailItem.GetUserPropertyString(MailPropertyType.VellevioStatus);
        }
        public static bool IsChecked(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.VellevioChecked);
        }
        /// <summary>
        /// Ignore delivery
        /// </summary>
        public static bool ignoreDelivery(this MailItem mailItem)
        {
            return mailItem.GetUserProperty(MailPropertyType.VellevioIgnoreDelivery);
        }

        // PidTagSecureFlags
        /// <summary>
        /// Is Vellevio is encrypted with a certificate
        /// </summary>
        public static bool IsEncryptedWithACertificate(this MailItem mailItem)
        {
            try
            {
                // Bit 0 of the flags. For example, flags 3 gives 3 & 1 = 1, so the item is
                // reported as encrypted, while flags 2 gives 0 and it is not.
                int encrypted = 1;

                PropertyAccessor pAccessor = null;
                try
                {
                    pAccessor = mailItem.PropertyAccessor;
                }
                catch (System.Exception)
                {
                    // If the accessor itself cannot be obtained, the item is reported as
                    // encrypted. Any later failure, such as a missing property or a bad cast,
                    // reaches the outer catch and reports false. IsSignedWithACertificate returns
                    // false in both cases.
                    return true;
                }

                // GetProperty returns a boxed value. The (int) unboxing throws if the property is
                // missing or is not a 32-bit integer.
                int flags = (int)pAccessor.GetProperty(PR_SECURITY_FLAGS);
                return (flags & encrypted) == encrypted;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Is Vellevio is signed with a certificate
        /// </summary>
        public static bool IsSignedWithACertificate(this MailItem mailItem)
        {
            try
            {
                // Bit 1 of the same flags: values 2 and 3 report signed, and 1 does not.
                int signed = 2;

                PropertyAccessor pAccessor = null;
                try
                {
                    pAccessor = mailItem.PropertyAccessor;
                }
                catch (System.Exception)
                {
                    return false;
                }

                int flags = (int)pAccessor.GetProperty(PR_SECURITY_FLAGS);
                return (flags & signed) == signed;
            }
            catch
            {
            }
            // Reached only after the outer catch swallows a failure from GetProperty or from the
            // cast.
            return false;
        }

        /// <summary>
        /// Is Vellevio compose item mode property on mail item
        /// </summary>
        public static bool IsComposeMode(this MailItem mailItem)
        {
            try
            {
                // Bit 3 of a second MAPI integer property. For example, flags 9 gives 9 & 8 = 8,
                // so compose mode is true, while flags 7 gives 0.
                int isComposeMode = 8;

                PropertyAccessor pAccessor = mailItem.PropertyAccessor;
                int flags = (int)pAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E070003");
                return (flags & isComposeMode) == isComposeMode;
            }
            catch
            {
                return false;
            }
        }

        // Office interop mail

        /// <summary>
        /// Set Vellevio boolean property on Outlook MailItem
        /// </summary>
        public static void SetUserProperty(this MailItem mail, MailPropertyType type, bool b)
        {
            UserProperties userProperties = null;
            UserProperty prop = null;
            try
            {
                userProperties = mail.UserProperties;
                // AddToFolderFields is false, so the property is added to this item alone. The
                // olYesNo type matches the bool cast in GetUserProperty.
                prop = userProperties.Add(type.GetDescription(), OlUserPropertyType.olYesNo, false, 1);
                prop.Value = b;

                EventLogger.Information("Vellevio: MailProperty, SetUserProperty: " + type.GetDescription() + ", value: " + b);
            }
            catch (System.Exception ex)
            {
                // Errors are logged and not rethrown, so a caller gets no signal that the write
                // failed. The log tag (1) marks the Outlook MailItem setters and (2) marks the
                // Redemption ones.
                EventLogger.Warning("Vellevio: MailProperty, SetUserProperty(1). Message=" + ex.Message);
            }
            finally
            {
                // The property is released before the collection it came from. The null checks
                // cover a failure that happens before either object was fetched.
                if (prop != null)
                {
                    if (Marshal.IsComObject(prop)) Marshal.ReleaseComObject(prop);
                }

                if (userProperties != null)
                {
                    if (Marshal.IsComObject(userProperties)) Marshal.ReleaseComObject(userProperties);
                }
            }
        }

        /// <summary>
        /// Set Vellevio text property on Outlook MailItem
        /// </summary>
        public static void SetUserProperty(this MailItem mail, MailPropertyType type, string text)
        {
            UserProperties userProperties = null;
            UserProperty prop = null;
            try
            {
                userProperties = mail.UserProperties;
                // Stored as olText so that GetUserPropertyString can cast the value back to
                // string.
                prop = userProperties.Add(type.GetDescription(), OlUserPropertyType.olText, false, 1);
                prop.Value = text;

                EventLogger.Information("Vellevio: MailProperty, SetUserProperty: " + type.GetDescription() + ", value: " + text);
            }
            catch (System.Exception ex)
            {
                EventLogger.Warning("Vellevio: MailProperty, SetUserProperty(1). Message=" + ex.Message);
            }
            finally
            {
                if (prop != null)
                {
                    if (Marshal.IsComObject(prop)) Marshal.ReleaseComObject(prop);
                }

                if (userProperties != null)
                {
                    if (Marshal.IsComObject(userProperties)) Marshal.ReleaseComObject(userProperties);
                }
            }
        }

        public static void DeleteUserProperty(this MailItem mail, MailPropertyType type)
        {
            try
            {
                // The indexer yields null for an absent name, so Delete runs only when the
                // property exists. Any other failure is logged as a warning.
                if (mail.UserProperties[type.GetDescription()] != null)
                {
                    mail.UserProperties[type.GetDescription()].Delete();
                }
            }
            catch (System.Exception ex)
            {
                EventLogger.Warning("Vellevio: MailProperty, DeleteUserProperty(1). Message=" + ex.Message);
            }
        }

        private static bool HasUserProperty(this MailItem mail, MailPropertyType type)
        {
            UserProperties userProperties = null;
            UserProperty prop = null;
            try
            {
                userProperties = mail.UserProperties;
                if (userProperties != null)
                {
                    // Type.Missing leaves the optional second argument of Find at its default, so
                    // only the name decides the match.
                    prop = userProperties.Find(type.GetDescription(), System.Type.Missing);
                    if (prop != null)
                    {
                        // Returning inside the try still runs the finally block, so the found
                        // property is released before the caller sees true.
                        return true;
                    }
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                if (prop != null)
                {
                    if (Marshal.IsComObject(prop)) Marshal.ReleaseComObject(prop);
                }

                if (userProperties != null)
                {
                    if (Marshal.IsComObject(userProperties)) Marshal.ReleaseComObject(userProperties);
                }
            }

            return false;
        }

        private static bool GetUserProperty(this MailItem mail, MailPropertyType type)
        {
            UserProperties userProperties = null;
            UserProperty prop = null;
            try
            {
                userProperties = mail.UserProperties;
                if (userProperties != null)
                {
                    prop = userProperties.Find(type.GetDescription(), System.Type.Missing);
                    
                    if (prop != null)
                    {
                        // The cast throws when the stored value is not a bool. The empty catch
                        // then turns that into false, the same result as an absent property.
                        return (bool)prop.Value;
                    }
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                if (prop != null)
                {
                    if (Marshal.IsComObject(prop)) Marshal.ReleaseComObject(prop);
                }

                if (userProperties != null)
                {
                    if (Marshal.IsComObject(userProperties)) Marshal.ReleaseComObject(userProperties);
                }
            }

            return false;
        }

        private static string GetUserPropertyString(this MailItem mail, MailPropertyType type)
        {
            UserProperties userProperties = null;
            UserProperty prop = null;
            try
            {
                userProperties = mail.UserProperties;
                if (userProperties != null)
                {
                    prop = userProperties.Find(type.GetDescription(), System.Type.Missing);

                    if (prop != null)
                    {
                        // A value that is not a string makes the cast throw, so the method falls
                        // through to return null.
                        return (string)prop.Value;
                    }
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                if (prop != null)
                {
                    if (Marshal.IsComObject(prop)) Marshal.ReleaseComObject(prop);
                }

                if (userProperties != null)
                {
                    if (Marshal.IsComObject(userProperties)) Marshal.ReleaseComObject(userProperties);
                }
            }

            return null;
        }

        // Redemption Interop
        
        /// <summary>
        /// Set Vellevio boolean property on Redemption RDOMail
        /// </summary>
        public static void SetUserProperty(this Redemption.RDOMail mail, MailPropertyType type, bool b)
        {
            Redemption.RDOUserProperties userProperties = null;
            Redemption.RDOUserProperty prop = null;
            try
            {
                userProperties = mail.UserProperties;
                // Mirrors the Outlook overload, using Redemption's olYesNo type and the same Add
                // arguments.
                prop = userProperties.Add(type.GetDescription(), Redemption.rdoUserPropertyType.olYesNo, false, 1);
                prop.Value = b;
            }
            catch (System.Exception ex)
            {
                EventLogger.Warning("Vellevio: MailProperty, SetUserProperty(2). Message=" + ex.Message);
            }
            finally
            {
                if (prop != null)
                {
                    if (Marshal.IsComObject(prop)) Marshal.ReleaseComObject(prop);
                }

                if (userProperties != null)
                {
                    if (Marshal.IsComObject(userProperties)) Marshal.ReleaseComObject(userProperties);
                }
            }
        }
        /// <summary>
        /// Set Vellevio text property on Redemption RDOMail
        /// </summary>
        public static void SetUserProperty(this Redemption.RDOMail mail, MailPropertyType type, string text)
        {

            Redemption.RDOUserProperties userProperties = null;
            Redemption.RDOUserProperty prop = null;
            try
            {
                userProperties = mail.UserProperties;
                prop = userProperties.Add(type.GetDescription(), Redemption.rdoUserPropertyType.olText, false, 1);
                prop.Value = text;
            }
            catch (System.Exception ex)
            {
                EventLogger.Warning("Vellevio: MailProperty, SetUserProperty(2). Message=" + ex.Message);
            }
            finally
            {
                if (prop != null)
                {
                    if (Marshal.IsComObject(prop)) Marshal.ReleaseComObject(prop);
                }

                if (userProperties != null)
                {
                    if (Marshal.IsComObject(userProperties)) Marshal.ReleaseComObject(userProperties);
                }
            }
        }

        private static bool GetUserProperty(this Redemption.RDOMail mail, MailPropertyType type)
        {
            Redemption.RDOUserProperties userProperties = null;
            Redemption.RDOUserProperty prop = null;
            try
            {
                userProperties = mail.UserProperties;
                if (userProperties != null)
                {
                    prop = userProperties.Find(type.GetDescription(), System.Type.Missing);
                    if (prop != null)
                    {
                        object val = prop.Value;
                        // Here the value's type is checked before the cast, so a non-bool value
                        // returns false without throwing.
                        if (val is bool)
                        {
                            return (bool)val;
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                if (prop != null)
                {
                    if (Marshal.IsComObject(prop)) Marshal.ReleaseComObject(prop);
                }

                if (userProperties != null)
                {
                    if (Marshal.IsComObject(userProperties)) Marshal.ReleaseComObject(userProperties);
                }
            }

            return false;
        }
    }
}
