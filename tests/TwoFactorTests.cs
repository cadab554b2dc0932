/*
 * Exercises the two-factor endpoint end to end: each test starts an SmtpSink, then a ServiceHost
 * whose EmailSettings SMTPPort is set to the sink's port so that outgoing mail is captured.
 * Posting only emailTo makes the service mail a numeric code. Posting emailTo together with key
 * returns a JSON array whose second element says whether the code matched. The second test checks
 * that a named template is filled in, and that an absent one gives a fallback body listing the
 * parameters.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExtensionsCore.Tests
{
    public class TwoFactorTests
    {
        [Fact]
        public async Task MailedCodeIsAcceptedAndOthersAreNot()
        {
            using var smtp = new SmtpSink();
            using var host = new ServiceHost(s => s["EmailSettings"]["SMTPPort"] = smtp.Port.ToString());

            var sent = await host.PostJson("api/twofactor", new { emailTo = "ann@example.com" });
            Assert.Equal(new[] { "challengeAccepted" }, JArray.Parse(await sent.Content.ReadAsStringAsync()).ToObject<string[]>());
            var mail = Assert.Single(smtp.Mails);
            Assert.Contains("ann@example.com", mail);
            Assert.Contains("30 minutes", mail);
            // The code is taken from the first bold run of digits in the mail body.
            var code = Regex.Match(mail, @"<b>(\d+)</b>").Groups[1].Value;

            async Task<string> Check(string email, string key)
            {
                var response = await host.PostJson("api/twofactor", new { emailTo = email, key });
                return JArray.Parse(await response.Content.ReadAsStringAsync())[1].ToString();
            }

            Assert.Equal("True", await Check("ann@example.com", code));
            Assert.Equal("False", await Check("bob@example.com", code));
            // Adding one modulo 100000000 keeps the wrong code within eight digits, so 99999999
            // becomes 0.
            Assert.Equal("False", await Check("ann@example.com", ((int.Parse(code) + 1) % 100000000).ToString()));
            Assert.Equal("False", await Check("ann@example.com", "not-a-number"));
            // A code computed from the address alone is not accepted.
            var fromAddress = new ExtensionsCore.Services.TotpAuthenticationService(8, 30).GenerateCode(System.Text.Encoding.ASCII.GetBytes("ann@example.com"));
            Assert.Equal("False", await Check("ann@example.com", fromAddress.ToString()));
        }

        [Fact]
        public async Task TemplateIsChosenAndFilledOrTheParametersAreListed()
        {
            using var smtp = new SmtpSink();
            using var host = new ServiceHost(s => s["EmailSettings"]["SMTPPort"] = smtp.Port.ToString());
            host.WriteTemplate("short.html", @"<p>Code <\#challengekey>, <\#TIMEOUT> min</p>");

            await host.PostJson("api/twofactor", new { emailTo = "ann@example.com", template = "short.html" });
            // The posts run in order, so Mails[0] comes from the short template and Mails[1] from
            // the fallback.
            await host.PostJson("api/twofactor", new { template = "absent.html", emailTo = "ann@example.com" });

            Assert.Matches(@"<p>Code \d+, 30 min</p>", smtp.Mails[0]);
            Assert.Matches(@"<html><body>CHALLENGEKEY: \d+<br/>TIMEOUT: 30</body></html>", smtp.Mails[1]);
        }
    }
}
