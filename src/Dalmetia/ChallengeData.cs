/*
 * Holds four strings given to the constructor, plus code and entryIDValidation, which start empty
 * and are filled in later by whatever code sets them.
 */
namespace Vellevio.Dalmetia
{
    public class ChallengeData
    {
        public string challenge                = "";

        public string code                     = "";

        public string entryID                  = "";

        public string entryIDValidation        = "";

        public string messageToken             = "";

        public string encryptionKey            = "";

        public ChallengeData(string challenge, string entryID, string messageToken, string encryptionKey)
        {
            this.challenge          = challenge;
            this.entryID            = entryID;
            this.messageToken       = messageToken;
            this.encryptionKey      = encryptionKey;
        }
    }
}
