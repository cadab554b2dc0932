/*
 * Starts the built service as its own dotnet process on a free loopback port, using a copy of the
 * source appsettings.json with the log level and template folder changed. The tests check its
 * version answer, its logging at two levels, and the SafeConnector client against it. Two more
 * tests check the connector alone: the cookie it sends, seen through a one-shot TCP listener, and
 * its retries when nothing listens.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ExtensionsCore.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExtensionsCore.Tests
{
    /// <summary>
    /// The built program started as its own process (Program.Main, Kestrel, Serilog) in a folder
    /// with its settings and templates.
    /// </summary>
    internal sealed class StartedProgram : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _console = new StringBuilder();

        public StartedProgram(string defaultLevel)
        {
            // Each run gets its own temporary root. That root is the working directory, where the
            // program reads the settings written below and where LogFile expects the Logs folder.
            Root = Directory.CreateTempSubdirectory("extensions-core-run-").FullName;
            var templates = Path.Combine(Root, "Templates");
            Directory.CreateDirectory(templates);
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(ServiceHost.SourceFolder, "appsettings.json")));
            settings["Logging"]["LogLevel"]["Default"] = defaultLevel;
            settings["FileSettings"]["TemplateFolder"] = templates;
            File.WriteAllText(Path.Combine(Root, "appsettings.json"), settings.ToString());
            BaseUrl = $"http://127.0.0.1:{ServiceHost.FreePort()}/";
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(typeof(Startup).Assembly.Location);
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add(BaseUrl);
            _process = Process.Start(start);
            // Output events arrive on other threads, so both streams append to one buffer under
            // the lock that Console also takes.
            _process.OutputDataReceived += (s, e) => { lock (_console) _console.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_console) _console.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            using var client = new HttpClient();
            // Polls api/values up to 300 times with 100 ms pauses (about 30 s) and stops early if
            // the process exits. The first success returns from the constructor.
            for (var i = 0; i < 300 && !_process.HasExited; i++)
            {
                try { client.GetAsync(BaseUrl + "api/values").Result.EnsureSuccessStatusCode(); return; } catch { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("The program did not start: " + Console);
        }

        public string Root { get; }
        public string BaseUrl { get; }
        public string Console { get { lock (_console) return _console.ToString(); } }

        public string LogFile()
        {
            // Single requires exactly one file in Logs and throws when there are none or several.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(Root, "Logs")).Single());
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. The folder is deleted after exit, and a
            // failed delete is ignored.
            _process.Kill(true);
            _process.WaitForExit();
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    public class ProgramTests
    {
        [Fact]
        public async Task StartedProgramAnswersItsVersionAndLogsAtTheConfiguredLevel()
        {
            using (var program = new StartedProgram("Debug"))
            {
                var values = JArray.Parse(await new HttpClient().GetStringAsync(program.BaseUrl + "api/values"));
                Assert.Equal("LWPv8.Core.Extensions webAPI Version", (string)values[0]);
                Assert.StartsWith("1.0.0", (string)values[1]);
                Assert.Contains("[INF] Starting LWP Core.Ext Host", program.LogFile());
                Assert.Contains("INF] Starting LWP Core.Ext Host", program.Console);
            }
            using (var program = new StartedProgram("Warning"))
            {
                // A request that fails is logged with its exception.
                await new HttpClient().PostAsync(program.BaseUrl + "api/pdf/AppendCsv", new StringContent("{\"fileGuid\": \"not-a-guid\"}", Encoding.UTF8, "application/json"));
                // Waits up to 5 s (50 × 100 ms) for the logged exception to reach the file.
                for (var i = 0; i < 50 && !program.LogFile().Contains("FormatException"); i++) Thread.Sleep(100);
                Assert.Contains("[ERR] Unhandled error in POST /api/pdf/AppendCsv", program.LogFile());
                Assert.Contains("FormatException", program.LogFile());
                // At Warning, no information line may appear in either output.
                Assert.DoesNotContain("[INF]", program.LogFile());
                Assert.DoesNotContain("INF]", program.Console);
            }
        }

        [Fact]
        public async Task SafeConnectorTalksToTheRunningService()
        {
            using var program = new StartedProgram("Warning");
            // The session argument is a cookie name and value split at '|', as the cookie test
            // below shows.
            using var connector = new SafeConnector("session|abc123", program.BaseUrl);

            Assert.Equal(new List<string> { "send in object", "with this field", "emailTo" }, await connector.GetAsync<List<string>>("api/twofactor"));
            Assert.Equal(new List<string> { "challengeResult", "False" }, await connector.PostAsync<List<string>>("api/twofactor", new { emailTo = "ann@example.com", key = "1" }));
            var png = await connector.GetAsyncReturnByteArray("api/qrcode?value=hello&size=2");
            // The first four bytes of every PNG file are 0x89 followed by "PNG".
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            // The POST form returns the image as a JSON list of bytes, which must start the same
            // way.
            Assert.Equal(png.Take(4), (await connector.PostAsync<List<byte>>("api/qrcode", "hello")).Take(4));
            Assert.Equal("", await connector.PutAsync("api/values/5", "text"));
            Assert.Equal("", await connector.DeleteAsync("api/values/5"));
        }

        [Fact]
        public async Task SafeConnectorSendsTheSessionCookie()
        {
            // Port 0 lets the system choose a free port. The task accepts one connection, answers
            // a fixed 200 response with the body "ok", and returns the raw request text it read.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var head = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var buffer = new byte[4096];
                var read = await client.GetStream().ReadAsync(buffer);
                await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"));
                return Encoding.ASCII.GetString(buffer, 0, read);
            });
            using var connector = new SafeConnector("session|abc123", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

            Assert.Equal("ok", await connector.GetAsync("anything"));
            Assert.Contains("Cookie: session=abc123", await head);
            listener.Stop();
        }

        [Fact]
        public async Task SafeConnectorRetriesThenGivesTheBaseExceptionWhenNothingListens()
        {
            using var connector = new SafeConnector(null, "http://127.0.0.1:9");
            var watch = Stopwatch.StartNew();

            // The innermost SocketException is expected, not the HttpRequestException that
            // HttpClient wraps around it.
            var error = await Assert.ThrowsAsync<SocketException>(() => connector.GetAsync("api/values"));

            Assert.Equal(SocketError.ConnectionRefused, error.SocketErrorCode);
            // At least 15 s must pass, so the connector waits between retries before it gives up.
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(15));
        }
    }
}
