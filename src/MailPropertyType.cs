namespace Vellevio
{
    using Vellevio.Dalmetia;

    /// <summary>
    /// The service's flags and values on a mail. Each is stored as a user property under the name
    /// its Description holds; MailProperty reads and writes them.
    /// </summary>
    public enum MailPropertyType
    {
        [Description("VellevioMail")]
        EncryptedMail,

        [Description("KrypteretMail")]
        EncryptedMailOld,

        [Description("VellevioQueued")]
        Queued,

        [Description("VellevioSent")]
        Sent,

        [Description("VellevioUploaded")]
        Uploaded,

        [Description("VellevioQueues")]
        VellevioQueues,

        [Description("VellevioTitle")]
        VellevioTitle,

        [Description("VellevioToken")]
        VellevioToken,

        [Description("VellevioStatus")]
        VellevioStatus,

        [Description("VellevioChecked")]
        VellevioChecked,

        [Description("VellevioIgnoreDelivery")]
        VellevioIgnoreDelivery
    }

    public static class MailPropertyTypeExtensions
    {
        /// <summary>
        /// The user-property name of the flag, through Description's explicit operator.
        /// </summary>
        public static string GetDescription(this MailPropertyType type)
        {
            return ((Description)type).Text;
        }
    }
}
