/*
 * Builds an HTML mail body, fills its <\#NAME> placeholders with HTML-encoded parameter values,
 * and sends it through SmtpClient using the host, port, SSL and login settings read once in the
 * constructor. The body comes from the template file when one exists, or else from a generated
 * page listing the parameters. A failed send is posted to Slack and then rethrown to the caller.
 */
using System.Net;
using System.Net.Mail;
using ALDANIX.Business.Request;
using ExtensionsCore.Settings;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace ExtensionsCore.Controllers
{
    /// <summary>
    /// Sends a templated HTML mail over SMTP; TwoFactorController creates it, so it is not a route.
    /// </summary>
    [NonController]
    public class EmailController
    {
        private const string _emptyHtmlDocument = "<html><body><\\#DATA></body></html>";

        private EmailSettings EmailSetting { get; }
        private FileSettings FileSetting { get; }
        private SlackService Slack { get; }

        public EmailController(IOptions<EmailSettings> emailSettings, IOptions<FileSettings> fileSettings, SlackService slack)
        {
            EmailSetting = EmailSettings.Load(emailSettings.Value);
            FileSetting = fileSettings.Value;
            Slack = slack;
        }

        /// <summary>
        /// The template file in the template folder has each &lt;\#NAME&gt; replaced by parameter
        /// NAME; without the file, an empty page lists the parameters.
        /// </summary>
        public void SendEmail(EmailSendRequest request)
        {
            // A null Template leaves only the folder path, which File.Exists rejects, so the
            // generated page is used.
            var templatePath = Path.Combine(FileSetting.TemplateFolder ?? "", request.Template ?? "");
            // This page is built even when the file exists, so Parameters must not be null. Keys
            // Code and Name give "Code: <\#Code><br/>Name: <\#Name>", which the loop below fills
            // like any template.
            var body = _emptyHtmlDocument.Replace("<\\#DATA>", string.Join("<br/>", request.Parameters.Keys.Select(k => $"{k}: <\\#{k}>")));
            if (File.Exists(templatePath))
            {
                body = File.ReadAllText(templatePath);
            }
            foreach (var parameter in request.Parameters)
            {
                // Matching ignores case and a null value becomes an empty string. A placeholder
                // with no matching parameter stays in the body as written.
                body = body.Replace("<\\#" + parameter.Key + ">", WebUtility.HtmlEncode(Convert.ToString(parameter.Value)), StringComparison.InvariantCultureIgnoreCase);
            }

            // An address that MailMessage cannot parse throws here, before the try, so that error
            // is not posted to Slack.
            using var message = new MailMessage(EmailSetting.EmailFrom, request.ToEmail, request.Subject, body) { IsBodyHtml = true };
            using var client = new SmtpClient(EmailSetting.SMTPAddress, Convert.ToInt32(EmailSetting.SMTPPort))
            {
                EnableSsl = IsTrue(EmailSetting.SMTPSSL) || IsTrue(EmailSetting.SMTPStartTLS)
            };
            if (IsTrue(EmailSetting.SMTPAuth))
            {
                client.Credentials = new NetworkCredential(EmailSetting.SMTPUserName, EmailSetting.SMTPPassword, EmailSetting.SMTPLoginDomain);
            }
            try
            {
                client.Send(message);
            }
            catch (Exception ex)
            {
                Slack.PostMessage($"Error sending e-mail \"{request.Subject}\" to {request.ToEmail}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// bool.TryParse ignores case, so "True" and "true" turn a setting on, while null, "yes" or
        /// "1" leave it off.
        /// </summary>
        private static bool IsTrue(string value)
        {
            return bool.TryParse(value, out var result) && result;
        }
    }
}
