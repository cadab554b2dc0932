/*
 * Holds the SMS account SID, auth token and sending number.
 */
namespace ExtensionsCore.Settings
{
    public class SmsSettings
    {
        public string AccountSid { get; set; }
        public string AuthToken { get; set; }
        public string FromNumber { get; set; }
    }
}
