/*
 * Each level method adds a severity or audit label to the message and passes it to Write. Write
 * stores the text in the in-memory MLog buffer, and nothing is filtered by level.
 */
namespace Vellevio.Dalmetia
{
    class EventLogger
    {
        public static void Information(string message)
        {
            Write("Information: " + message);
        }

        public static void Warning(string message)
        {
            Write("Warning: " + message);
        }

        public static void Error(string message)
        {
            Write("Error: " + message);
        }

        public static void SuccessAudit(string message)
        {
            Write("SuccessAudit: " + message);
        }

        public static void FailureAudit(string message)
        {
            Write("FailureAudit: " + message);
        }

        /// <summary>
        /// Write adds no label, so a caller using it directly logs the raw text.
        /// </summary>
        public static void Write(string message)
        {
            // Log to our MLog.
            MLog.log(message);
        }
    }
}
