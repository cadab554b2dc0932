/*
 * Carries SMTP mail settings. The password is kept exactly as given and decoded on read whenever
 * it carries the encoded marker, so readers of SMTPPassword get the plain value while the field
 * keeps the stored form. Load builds a separate copy of a settings object.
 */
using ExtensionsCore.Encryption;
using System;
using System.Linq;

namespace ExtensionsCore.Settings
{
    public class EmailSettings
    {
        public string EmailFrom { get; set; }
        public string SMTPAddress { get; set; }
        public string SMTPSSL { get; set; }
        public string SMTPStartTLS { get; set; }
        public string SMTPPort { get; set; }
        public string SMTPUserName { get; set; }
        /// <summary>
        /// Backing field holds the password as configured, encoded or not.
        /// </summary>
        string _smtpPassword = string.Empty;
        public string SMTPPassword 
        {
            // A value counts as encoded only when it holds more than three '!' characters; any
            // other value is returned unchanged.
            get => _smtpPassword.Count(p => p == '!') > 3 ? TK5Cryptography.DecodeString(_smtpPassword) : _smtpPassword; 
            set => _smtpPassword = value; 
        }
        public string SMTPLoginDomain { get; set; }
        public string SMTPAuth { get; set; }
        public string TwoFactorSubject { get; set; }
        public static EmailSettings Load(EmailSettings settings)
        {
            EmailSettings es = new EmailSettings();
            es.EmailFrom = settings.EmailFrom;
            es.SMTPAddress = settings.SMTPAddress;
            es.SMTPSSL = settings.SMTPSSL;
            es.SMTPStartTLS = settings.SMTPStartTLS;
            es.SMTPPort = settings.SMTPPort;
            es.SMTPUserName = settings.SMTPUserName;
            // Reads the raw field rather than the property, so the copy starts from the stored
            // form before any decoding.
            es.SMTPPassword = settings._smtpPassword;
            es.SMTPLoginDomain = settings.SMTPLoginDomain;
            es.SMTPAuth = settings.SMTPAuth;
            es.TwoFactorSubject = settings.TwoFactorSubject;

            if(es.SMTPPassword.Count(p => p == '!') > 3)
            {
                es.SMTPPassword = TK5Cryptography.DecodeString(es.SMTPPassword);
            }
            return es;
        }
    }
}
