/*
 * Runs the service in memory for tests and offers helpers around it. ServiceHost copies the
 * shipped templates and appsettings.json into a temporary root and points the template folder
 * setting at the copy. It lets the caller edit the settings before they are written, then starts
 * Startup with that root as content root, so every host works on its own files. PdfText extracts
 * text with the pdftotext tool, FreePort asks the OS for a loopback port, and SmtpSink is a small
 * SMTP server that records message bodies.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Newtonsoft.Json.Linq;

namespace ExtensionsCore.Tests
{
    /// <summary>
    /// The service's Startup on a test server, with the shipped appsettings.json and templates
    /// copied into a folder of its own.
    /// </summary>
    internal sealed class ServiceHost : IDisposable
    {
        /// <summary>
        /// Computed once per run; ServiceHost and CloudHosts both build paths from it.
        /// </summary>
        public static readonly string SourceFolder = FindSourceFolder();

        public ServiceHost(Action<JObject> configure = null)
        {
            Root = Directory.CreateTempSubdirectory("extensions-core-").FullName;
            TemplateFolder = Path.Combine(Root, "Templates");
            Directory.CreateDirectory(TemplateFolder);
            foreach (var file in Directory.GetFiles(Path.Combine(SourceFolder, "Templates")))
            {
                File.Copy(file, Path.Combine(TemplateFolder, Path.GetFileName(file)));
            }
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(SourceFolder, "appsettings.json")));
            settings["FileSettings"]["TemplateFolder"] = TemplateFolder;
            // Runs after TemplateFolder is set and before the file is written, so a caller can
            // read the folder path or override any section, and files it creates exist before
            // Startup runs.
            configure?.Invoke(settings);
            File.WriteAllText(Path.Combine(Root, "appsettings.json"), settings.ToString());
            // The content root is the temp folder, so the service reads the appsettings.json just
            // written there.
            Server = new TestServer(new WebHostBuilder().UseContentRoot(Root).UseStartup<Startup>());
            Client = Server.CreateClient();
            // A request that never ends fails its test instead of holding up the run.
            Client.Timeout = TimeSpan.FromMinutes(2);
        }

        public string Root { get; }
        public string TemplateFolder { get; }
        public TestServer Server { get; }
        public HttpClient Client { get; }

        public Task<HttpResponseMessage> PostJson(string url, object body)
        {
            // The body is serialized with Newtonsoft.Json, so a plain string arrives as a JSON
            // string literal.
            return Client.PostAsync(url, new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port; the listener stops at once, so the port is only
            // known to be free at the time of the call.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void WriteTemplate(string name, string text)
        {
            File.WriteAllText(Path.Combine(TemplateFolder, name), text);
        }

        /// <summary>The text of a PDF, by poppler's pdftotext in layout mode.</summary>
        public static string PdfText(byte[] pdf)
        {
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, pdf);
            // '-' as the output file sends the text to standard output; -layout keeps the page's
            // columns, which the callers collapse to single spaces.
            var start = new System.Diagnostics.ProcessStartInfo("pdftotext", $"-layout \"{file}\" -") { RedirectStandardOutput = true };
            using var process = System.Diagnostics.Process.Start(start);
            // Standard output is read to the end before waiting, so a large text cannot fill the
            // pipe and stall the process.
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            File.Delete(file);
            return text;
        }

        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
            // Deletion errors are ignored, so a file still in use does not fail the test.
            try { Directory.Delete(Root, true); } catch { }
        }

        private static string FindSourceFolder()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output until a folder holds src/appsettings.json; that src
            // folder is the source folder.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "appsettings.json")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "src");
        }
    }

    /// <summary>
    /// A loopback SMTP sink that keeps the DATA of each mail it is sent.
    /// </summary>
    internal sealed class SmtpSink : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public SmtpSink()
        {
            _listener.Start();
            // Serve runs in the background on the thread pool for the sink's lifetime.
            _ = Task.Run(Serve);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public List<string> Mails { get; } = new List<string>();

        private async Task Serve()
        {
            while (true)
            {
                // Clients are served one at a time; the next is accepted after the current one
                // quits or disconnects.
                using var client = await _listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII);
                using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                await writer.WriteLineAsync("220 localhost");
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // Commands are matched in upper case, so 'data' and 'DATA' act alike.
                    var command = line.ToUpperInvariant();
                    if (command.StartsWith("DATA"))
                    {
                        await writer.WriteLineAsync("354 go on");
                        var data = new StringBuilder();
                        // Lines are kept until the lone '.' that ends DATA; that terminating line
                        // itself is not stored.
                        while ((line = await reader.ReadLineAsync()) != ".")
                        {
                            data.AppendLine(line);
                        }
                        // Locked because Serve runs on a different thread from the test that reads
                        // Mails.
                        lock (Mails) Mails.Add(data.ToString());
                    }
                    // Every command gets 250 except QUIT, which gets 221 and ends this connection;
                    // after DATA, this is the reply to the message body.
                    await writer.WriteLineAsync(command.StartsWith("QUIT") ? "221 bye" : "250 ok");
                    if (command.StartsWith("QUIT")) break;
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
