using System.Security.Cryptography;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Settings;
using ExtensionsCore.Settings;
using Xunit;

namespace ExtensionsCore.Tests
{
    public class StorageTests
    {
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

            await Manager(folder, "local").StoreReport(info, default);

            Assert.Null(info.AttachmentFileBytes);
            var stored = Path.ChangeExtension(Path.Combine(folder, info.StorageLocation), ".encrypted");
            Assert.DoesNotContain("report body", File.ReadAllText(stored));

            await Manager(folder, "local").GetReport(info, "copy.pdf");
            Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(folder, "copy.pdf")));

            await Assert.ThrowsAnyAsync<CryptographicException>(() => Manager(folder, "local", "other").GetReport(info, "wrong.pdf"));
            var bytes = File.ReadAllBytes(stored);
            bytes[20] ^= 1;
            File.WriteAllBytes(stored, bytes);
            await Assert.ThrowsAnyAsync<CryptographicException>(() => Manager(folder, "local").GetReport(info, "changed.pdf"));
        }
    }
}
