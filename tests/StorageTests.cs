/*
 * Tests StorageManager directly: reports are stored encrypted in a local folder, read back, and
 * rejected when the key or the stored bytes change. The same round trip also runs against S3 and
 * Azure Blob servers started as local processes. CloudHosts launches the s3.js script and azurite
 * on free ports once for the CloudStorageTests class. Each cloud test also points at an
 * unreachable endpoint to show that the manager then keeps the report in the local folder.
 */
using System.Security.Cryptography;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Settings;
using ExtensionsCore.Settings;
using Xunit;

namespace ExtensionsCore.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// The folder serves as both storage location and template folder, so GetReport's output
        /// lands beside the stored report; only the crypt key varies, which lets a test read with a
        /// different key.
        /// </summary>
        private static StorageManager Manager(string folder, string service, string cryptKey = "crypt", Dictionary<string, string> serviceSettings = null)
        {
            return new StorageManager(new StorageSetup
            {
                ReportingConfigSettings = new ReportingSettings { ServiceToUse = service, ReportStorageLocation = folder, ReportingServiceSettings = serviceSettings ?? new() },
                CreationSettings = new FileSettings { TemplateFolder = folder },
                ENCKEYS = new Dictionary<string, string> { ["cryptKey"] = cryptKey, ["authKey"] = "auth" },
                ClientCode = "C1",
                Log = new SlackService(new SlackSettings { Hook = "http://127.0.0.1:9/" })
            });
        }

        [Fact]
        public async Task LocalReportIsStoredEncryptedAndFailsWhenChangedOrWrongKey()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var pdf = System.Text.Encoding.ASCII.GetBytes("%PDF-1.4 report body");
            var info = new ReportInfo { Name = "report.pdf", AttachmentFileBytes = pdf };

            // StoreReport moves the bytes out of the info and fills StorageLocation with a path
            // relative to the folder.
            await Manager(folder, "local").StoreReport(info, default);

            Assert.Null(info.AttachmentFileBytes);
            var stored = Path.ChangeExtension(Path.Combine(folder, info.StorageLocation), ".encrypted");
            Assert.DoesNotContain("report body", File.ReadAllText(stored));

            // A new manager reads the same file, so nothing held in memory links the store and the
            // fetch.
            await Manager(folder, "local").GetReport(info, "copy.pdf");
            Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(folder, "copy.pdf")));

            // A different crypt key with the same auth key must throw a CryptographicException
            // instead of returning bytes.
            await Assert.ThrowsAnyAsync<CryptographicException>(() => Manager(folder, "local", "other").GetReport(info, "wrong.pdf"));
            var bytes = File.ReadAllBytes(stored);
            // One bit flipped at byte 20 of the stored file must also throw, so the content is
            // checked and not only encrypted.
            bytes[20] ^= 1;
            File.WriteAllBytes(stored, bytes);
            await Assert.ThrowsAnyAsync<CryptographicException>(() => Manager(folder, "local").GetReport(info, "changed.pdf"));
        }
    }
}

namespace ExtensionsCore.Tests
{
    /// <summary>
    /// The S3 and Azure Blob stand-ins of stubs/ (s3rver, azurite) started on free loopback ports.
    /// </summary>
    public sealed class CloudHosts : IDisposable
    {
        private readonly List<System.Diagnostics.Process> _processes = new();

        public CloudHosts()
        {
            S3Folder = Directory.CreateTempSubdirectory("s3-").FullName;
            var stubs = Path.Combine(ServiceHost.SourceFolder, "..", "stubs");
            S3Url = Start("node", Path.Combine(stubs, "s3.js"), S3Folder, "{0}");
            // Each argument list takes the port through its '{0}' placeholder: s3.js gets its data
            // folder and port, and azurite gets a blob host, port and location folder.
            var blobUrl = Start(Path.Combine(stubs, "node_modules", ".bin", "azurite-blob"), "--blobHost", "127.0.0.1", "--blobPort", "{0}", "-l", Directory.CreateTempSubdirectory("azure-").FullName, "--skipApiVersionCheck", "--silent");
            AzureConnection = AzureAt(blobUrl);
        }

        public string S3Folder { get; }
        public string S3Url { get; }
        public string AzureConnection { get; }

        /// <summary>
        /// The blob endpoint ends in the account name, the path-style address the emulator serves.
        /// </summary>
        public static string AzureAt(string url) => "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=" + url + "/devstoreaccount1;";

        private string Start(string program, params string[] args)
        {
            var port = ServiceHost.FreePort();
            var start = new System.Diagnostics.ProcessStartInfo(program);
            // string.Format puts the port where an argument is '{0}', and other arguments pass
            // through unchanged.
            foreach (var arg in args) start.ArgumentList.Add(string.Format(arg, port));
            _processes.Add(System.Diagnostics.Process.Start(start));
            // Polls every 100 ms for at most 300 tries, 30 seconds, until the port accepts a
            // connection; the URL is returned either way.
            for (var i = 0; i < 300; i++)
            {
                try { new System.Net.Sockets.TcpClient("127.0.0.1", port).Dispose(); break; } catch { Thread.Sleep(100); }
            }
            return $"http://127.0.0.1:{port}";
        }

        public void Dispose()
        {
            // Kill(true) ends each started process together with its child processes.
            foreach (var process in _processes) process.Kill(true);
        }
    }

    /// <summary>
    /// IClassFixture shares one CloudHosts, and so one pair of server processes, among all tests of
    /// this class.
    /// </summary>
    public class CloudStorageTests : IClassFixture<CloudHosts>
    {
        private readonly CloudHosts _hosts;
        private readonly string _local = Directory.CreateTempSubdirectory().FullName;
        private readonly byte[] _pdf = System.Text.Encoding.ASCII.GetBytes("%PDF-1.4 cloud report");

        public CloudStorageTests(CloudHosts hosts) => _hosts = hosts;

        /// <summary>
        /// Same layout as StorageTests.Manager, with _local as both storage location and template
        /// folder.
        /// </summary>
        private StorageManager Manager(string service, Dictionary<string, string> settings) => new StorageManager(new StorageSetup
        {
            ReportingConfigSettings = new ReportingSettings { ServiceToUse = service, ReportStorageLocation = _local, ReportingServiceSettings = settings },
            CreationSettings = new FileSettings { TemplateFolder = _local },
            ENCKEYS = new Dictionary<string, string> { ["cryptKey"] = "crypt", ["authKey"] = "auth" },
            ClientCode = "C1",
            Log = new SlackService(new SlackSettings { Hook = "http://127.0.0.1:9/" })
        });

        /// <summary>
        /// Stores the PDF and reads it back through two separate managers. It asserts that the
        /// bytes leave the info and that the fetched file equals them, then returns the info so
        /// callers can check where it went.
        /// </summary>
        private async Task<ReportInfo> StoreAndFetch(string service, Dictionary<string, string> settings)
        {
            var info = new ReportInfo { Name = "cloud.pdf", AttachedToKey = "K1", AttachmentFileBytes = _pdf };
            await Manager(service, settings).StoreReport(info, default);
            Assert.Null(info.AttachmentFileBytes);
            await Manager(service, settings).GetReport(info, "fetched.pdf");
            Assert.Equal(_pdf, File.ReadAllBytes(Path.Combine(_local, "fetched.pdf")));
            return info;
        }

        private bool StoredLocally(ReportInfo info) => File.Exists(Path.ChangeExtension(Path.Combine(_local, info.StorageLocation), ".encrypted"));

        private static Dictionary<string, string> Aws(string endpoint)
        {
            // The endpoint goes through the AWS_ENDPOINT_URL_S3 variable and Common.AWS is cleared
            // on each call, since the S3 test switches between the live server and an unreachable
            // one.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", endpoint);
            Common.AWS = null;
            return new() { ["RegionEndpoint"] = "useast1", ["KeyId"] = "S3RVER", ["Secret"] = "S3RVER", ["BucketName"] = "reports" };
        }

        private static Dictionary<string, string> Azure(string connection) => new() { ["ConnectionString"] = connection, ["ContainerName"] = "reports" };

        [Fact]
        public async Task ReportsAreStoredInS3AndLocallyWhenS3IsUnreachable()
        {
            var stored = await StoreAndFetch("aws", Aws(_hosts.S3Url));
            Assert.False(StoredLocally(stored));
            // The object sits in S3Folder under the bucket and client code, with StorageLocation's
            // backslashes turned into '/', and its bytes are the PDF as given.
            Assert.Equal(_pdf, File.ReadAllBytes(Path.Combine(_hosts.S3Folder, "reports", "C1", stored.StorageLocation.Replace('\\', '/') + "._S3rver_object")));

            // Loopback port 9 serves as the unreachable endpoint; the round trip still succeeds
            // and the report lands in the local folder.
            var fallback = await StoreAndFetch("aws", Aws("http://127.0.0.1:9"));
            Assert.True(StoredLocally(fallback));
        }

        [Fact]
        public async Task ReportsAreStoredInAzureAndLocallyWhenAzureIsUnreachable()
        {
            var stored = await StoreAndFetch("azure", Azure(_hosts.AzureConnection));
            // The blob name starts with the AttachedToKey value K1.
            Assert.StartsWith("K1/", stored.StorageLocation);
            Assert.True((await new Azure.Storage.Blobs.BlobContainerClient(_hosts.AzureConnection, "reports").GetBlobClient(stored.StorageLocation).ExistsAsync()).Value);

            // The unreachable blob endpoint gives the same local fallback as with S3.
            var fallback = await StoreAndFetch("azure", Azure(CloudHosts.AzureAt("http://127.0.0.1:9")));
            Assert.True(StoredLocally(fallback));
        }
    }
}
