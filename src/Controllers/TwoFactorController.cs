/*
 * Issues and checks emailed one-time codes. A POST without a key mails a code derived from the
 * given address, and a POST with a key checks that key against the same address. Codes come from a
 * TotpAuthenticationService seeded with a static random secret that is created once per process,
 * so codes issued before a restart no longer validate. The request body is flattened into string
 * pairs. The mail is sent through an EmailController that this class builds itself from the
 * injected settings and Slack service.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Net.Mail;
using ALDANIX.Business.Request;
using ExtensionsCore.Settings;
using ExtensionsCore.Services;

namespace ExtensionsCore.Controllers
{
    [Route("api/[controller]")]
    public class TwoFactorController : Controller
    {
        /// <summary>
        /// This stays wrapped in IOptions because EmailController's constructor takes it in that
        /// form.
        /// </summary>
        private IOptions<EmailSettings> EmailSetting { get; }
        private PdfSettings PdfSetting { get; }
        private IOptions<FileSettings> FileSetting { get; }
        private IServiceProvider Services { get; }

        /// <summary>
        /// This is shown to the user as TIMEOUT in the mail and, doubled, passed to ValidateCode.
        /// </summary>
        private const int OTP_EXPIRATION_MINUTES = 30;

        /// <summary>
        /// A new instance exists per controller, but every instance uses the same static secret, so
        /// a code mailed in one request validates in a later one.
        /// </summary>
        private TotpAuthenticationService _totp = new TotpAuthenticationService(8, 30);

        // The codes' secret: made at start, so a code is known only from its mail.
        private static readonly byte[] _secret = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);

        private SlackService _slackService;
        private string _emptyHtmlDocument = "<html><body><\\#DATA></body></html>";

        /// <summary>
        /// Only the PDF settings are unwrapped here; the email and file options are kept as-is to
        /// pass on to EmailController.
        /// </summary>
        public TwoFactorController(IOptions<PdfSettings> pdfSettings, IOptions<EmailSettings> emailSettings, IOptions<FileSettings> fileSettings, SlackService slackService)
        {
            PdfSetting = pdfSettings.Value;
            EmailSetting = emailSettings;
            FileSetting = fileSettings;
            _slackService = slackService;
        }

        // GET: api/twofactor
        [HttpGet]
        public IEnumerable<string> Get()
        {
            // This returns a usage hint naming the emailTo field.
            return new string[] { "send in object", "with this field", "emailTo" };
        }

        // POST api/twofactor
        [HttpPost]
        public IEnumerable<string> Post([FromBody]object dataObject)
        {
            string emailTo = string.Empty;
            string challengeKey = string.Empty;
            string template = "challengeDefault.html";

            Dictionary<string, string> dict = Utilities.FlattenJson(dataObject);

            // Keys are matched case-insensitively. A later duplicate overwrites an earlier one,
            // and any missing field keeps its default: an empty string, or challengeDefault.html
            // for the template.
            foreach (string key in dict.Keys) {
                if (key.ToLower() == "emailto") {
                    emailTo = dict[key];
                } else if (key.ToLower() == "key") {
                    challengeKey = dict[key];
                } else if (key.ToLower() == "template") {
                    template = dict[key];
                }
            }

            // An absent or empty key selects send mode; any non-empty key selects check mode.
            if (challengeKey.Length == 0) {
                //send email
                EmailController emailController = new EmailController(EmailSetting, FileSetting, _slackService);

                EmailSendRequest emailSendReq = new();
                emailSendReq.Subject = EmailSetting.Value.TwoFactorSubject;
                emailSendReq.ToFull = emailTo;
                emailSendReq.ToEmail = emailTo;
                emailSendReq.Template = template;  //will override the default
                emailSendReq.Parameters = new Dictionary<string, object>();
                // The code is generated from the recipient address, so checking it later needs the
                // same emailTo.
                emailSendReq.Parameters["CHALLENGEKEY"] = GetChallenge(emailTo);
                emailSendReq.Parameters["TIMEOUT"] = OTP_EXPIRATION_MINUTES;

                emailController.SendEmail(emailSendReq);

                // The reply never contains the code itself, only this marker.
                return new[] { "challengeAccepted" };
            } else {
                //check challengeKey
                return new[] { "challengeResult", ChallengeAccepted(emailTo, challengeKey).ToString() };
            }
        }

        private string GetChallenge(string emailTo)
        {
            return _totp.GenerateCode(_secret, emailTo).ToString();
        }

        /// <summary>
        /// int.TryParse writes 0 when parsing fails, so a key such as "abc" or an out-of-range
        /// number reaches ValidateCode as 0. Only a parsed negative value, for example "-5", is
        /// rejected here.
        /// </summary>
        private bool ChallengeAccepted(string emailTo, string key)
        {
            int keyInt = -1;
            int.TryParse(key, out keyInt);
            if (keyInt < 0) {
                return false;
            }
            // The window passed is 60, twice the expiration constant.
            return _totp.ValidateCode(_secret, keyInt, OTP_EXPIRATION_MINUTES * 2, emailTo);
        }


    }

}
