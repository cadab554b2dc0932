/*
 * Checks behaviour that spans the whole host: QR images decoded back to text, settings bound from
 * configuration, error reports sent to a webhook, and cleanup of the template folder's temporary
 * files. QR images are decoded with the zbarimg tool, and the webhook is a local HttpListener that
 * collects request bodies. CleanupTests belongs to a collection that runs without parallelism,
 * because the cleanup works on a static folder.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExtensionsCore.Tests
{
    /// <summary>
    /// Test classes in this collection run with parallelization disabled.
    /// </summary>
    [CollectionDefinition("Alone", DisableParallelization = true)]
    public class AloneCollection
    {
    }

    public class ServiceTests
    {
        private static string DecodeQr(byte[] png, out int width)
        {
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, png);
            // A PNG starts with an 8-byte signature followed by the IHDR chunk's length and type,
            // so the big-endian width sits at byte 16.
            width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
            // -q silences status output and --raw prints only the decoded text.
            var start = new System.Diagnostics.ProcessStartInfo("zbarimg", $"-q --raw \"{file}\"") { RedirectStandardOutput = true };
            using var process = System.Diagnostics.Process.Start(start);
            return process.StandardOutput.ReadToEnd().Trim();
        }

        [Fact]
        public async Task QrCodesDecodeToTheirTexts()
        {
            using var host = new ServiceHost();

            var small = DecodeQr(await host.Client.GetByteArrayAsync("api/qrcode?value=hello%20world&size=4"), out var smallWidth);
            var large = DecodeQr(await host.Client.GetByteArrayAsync("api/qrcode?value=hello%20world&size=8"), out var largeWidth);
            // The body is the JSON string "second text", as PostJson encodes a plain string.
            var posted = DecodeQr(await (await host.PostJson("api/qrcode", "second text")).Content.ReadAsByteArrayAsync(), out _);
            var huge = DecodeQr(await host.Client.GetByteArrayAsync("api/qrcode?value=hello%20world&size=100000"), out var hugeWidth);

            Assert.Equal("hello world", small);
            Assert.Equal("hello world", large);
            // Size scales the image linearly: doubling it from 4 to 8 doubles the width.
            Assert.Equal(2 * smallWidth, largeWidth);
            Assert.Equal("second text", posted);
            Assert.Equal("hello world", huge);
            // A size of 100000 still gives a decodable image at most 4000 pixels wide and at least
            // as wide as size 8.
            Assert.InRange(hugeWidth, 2 * smallWidth, 4000);
        }

        [Fact]
        public void SettingsTakenDirectlyHoldTheConfiguredValuesAndTheAppPathIsAFolder()
        {
            // The phone number is added to the settings before start; the test checks that the
            // bound SmsSettings service returns it.
            using var host = new ServiceHost(s => s["SmsSettings"] = new JObject { ["FromNumber"] = "+4712345678" });

            // This test does not set the LaTeX command, so its value comes from the copied
            // appsettings.json.
            Assert.Equal("/usr/local/bin/pdflatex.exe", host.Server.Services.GetService(typeof(Settings.PdfSettings)) is Settings.PdfSettings pdf ? pdf.LatexCommand : null);
            Assert.Equal("+4712345678", host.Server.Services.GetService(typeof(Settings.SmsSettings)) is Settings.SmsSettings sms ? sms.FromNumber : null);
            Assert.True(Directory.Exists(Utilities.AppPath));
        }

        [Fact]
        public async Task FailuresAndMissingTemplatesReachTheWebhook()
        {
            // The webhook listens on a port chosen at run time, and its URL replaces the Slack
            // hook in the settings.
            var port = ServiceHost.FreePort();
            using var hook = new HttpListener();
            hook.Prefixes.Add($"http://127.0.0.1:{port}/");
            hook.Start();
            var payloads = new List<string>();
            _ = Task.Run(async () =>
            {
                while (hook.IsListening)
                {
                    var context = await hook.GetContextAsync();
                    // Bodies are URL-decoded before storing, so the assertions can search the
                    // plain message text.
                    lock (payloads) payloads.Add(WebUtility.UrlDecode(new StreamReader(context.Request.InputStream).ReadToEnd()));
                    // Closing the response with no body answers each webhook call.
                    context.Response.Close();
                }
            });
            using var host = new ServiceHost(s => s["SlackSettings"]["Hook"] = $"http://127.0.0.1:{port}/");
            host.WriteTemplate("broken.tex", "\\documentclass{article}\n\\begin{document}\n\\undefinedmacro\n\\end{documen}\n");

            await host.PostJson("api/report/summary", new { template = "broken", dataObjects = new[] { new { key = "K1" } } });
            // The template folder holds no absent.tex.
            await host.PostJson("api/report/summary", new { template = "absent", dataObjects = new[] { new { key = "K1" } } });

            // The payloads are checked right after the two responses with no wait, so the test
            // expects each message to have been sent by then.
            Assert.Contains(payloads, p => p.Contains("Error: pdf file did NOT get created!") && p.Contains("Template: broken") && p.Contains("Undefined control sequence"));
            Assert.Contains(payloads, p => p.Contains("Cound NOT find an alternative to \\\"absent.tex\\\""));
        }

    }

    /// <summary>The timer's folder is static, so no other service host may start meanwhile.</summary>
    [Collection("Alone")]
    public class CleanupTests
    {
        [Fact]
        public void TempFolderIsCleanedAtStartAndOldFilesByTheTimer()
        {
            string folder = null;
            // The callback runs before the host starts, so the leftovers exist when Startup runs;
            // the assertions after construction show that startup removed them.
            using var host = new ServiceHost(s =>
            {
                folder = (string)s["FileSettings"]["TemplateFolder"];
                Directory.CreateDirectory(Path.Combine(folder, "pdf"));
                File.WriteAllText(Path.Combine(folder, "_left.tex"), "");
                File.WriteAllText(Path.Combine(folder, "pdf", "left.pdf"), "");
            });
            Assert.False(File.Exists(Path.Combine(folder, "_left.tex")));
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "pdf")));

            File.WriteAllText(Path.Combine(folder, "_old.tex"), "");
            // This file is sixteen minutes old while _new.tex is fresh, and only the old one is
            // expected to go.
            File.SetLastWriteTime(Path.Combine(folder, "_old.tex"), DateTime.Now.AddMinutes(-16));
            File.WriteAllText(Path.Combine(folder, "_new.tex"), "");
            Directory.Delete(Path.Combine(folder, "pdf"));
            // The timer callback is private and static, so it is called through reflection with a
            // null state argument.
            typeof(StorageManager).GetMethod("CleanUpTempFolder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { null });

            Assert.False(File.Exists(Path.Combine(folder, "_old.tex")));
            Assert.True(File.Exists(Path.Combine(folder, "_new.tex")));
            // merge.tex is one of the copied templates; its name has no leading underscore and it
            // survives.
            Assert.True(File.Exists(Path.Combine(folder, "merge.tex")));
        }
    }
}
