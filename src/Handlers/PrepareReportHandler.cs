/*
 * Turns a report request into a deferred job. Handle stamps the request with a fresh
 * underscore-prefixed GUID base name and the "merge.tex" template, then writes it as JSON to
 * "{guid}.Request" in the template folder. It returns a DoRequest URL that carries the same GUID.
 * The constructor sets the report timeout from PdfSettings, and CreateManager builds a
 * StorageManager from the request's settings, keys and client code plus the shared file settings
 * and Slack logger. DoOneReport renders the first listed report through a StorageManager and
 * returns its download URL.
 */
using ExtensionsCore.Request;
using ExtensionsCore.Settings;
using MediatR;
using Microsoft.Extensions.Options;
using System.Threading;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.Entity;

namespace ExtensionsCore.Handlers
{
    public class PrepareReportHandler : IRequestHandler<PrepareReportRequest, string>
    {
        public FileSettings FileSettingsFull { get; }
        PdfSettings PdfSetting { get; }
        SlackService Log { get; }
        StorageManager Manager { get; set; }
        string TempFolder => FileSettingsFull.TemplateFolder;
        int ReportCreationTimeout = 120000;
        const string _emptyTexDocument = @"\documentclass[12pt]{article}\begin{document}<\#DATA>\end{document}";
        public PrepareReportHandler(IOptions<PdfSettings> settings, IOptions<FileSettings> fileSettings, SlackService slack)
        {
            PdfSetting = settings.Value;
            FileSettingsFull = fileSettings.Value;
            Log = slack;
            var defaultSeconds = 120;
            if (!string.IsNullOrEmpty(PdfSetting.ReportCreationTimeoutSeconds))
            {
                // A non-numeric setting makes Convert.ToInt32 throw, so the handler cannot be
                // constructed; a setting of "30" gives a 30000 ms timeout.
                defaultSeconds = System.Convert.ToInt32(PdfSetting.ReportCreationTimeoutSeconds);
            }
            ReportCreationTimeout = defaultSeconds * 1000;
        }
        public async Task<string> Handle(PrepareReportRequest request, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            StorageManager manager = CreateManager(request, cancellationToken);

            // The same underscore-prefixed string is used as the request file's name stem and as
            // the key in the returned URL.
            string guid = $"_{System.Guid.NewGuid().ToString()}";
            request.FileNameBase = guid;
            request.TemplateName = "merge.tex";

            string file = System.IO.Path.Combine(TempFolder, $"{guid}.Request");

            JSON.DumpToFile(file, request);
            return $"{PdfSetting.BaseUrl}/Report/DoRequest/{guid}".Replace("//Report", "/Report");
        }

        StorageManager CreateManager(PrepareReportRequest request, CancellationToken cancellationToken)
        {

            StorageSetup setup = new StorageSetup
            {
                ReportingConfigSettings = request.Settings,
                ENCKEYS = request.Keys,
                ClientCode = request.ClientCode,
                CreationSettings = FileSettingsFull,
                Log = Log,
                CancellationToken = cancellationToken
            };
            StorageManager storage = new StorageManager(setup);
            return storage;
        }

        async Task<string> DoOneReport(PrepareReportRequest request, string fileNameBase, CancellationToken cancellationToken, StorageManager manager)
        {
            ReportInfo report = request.Reports[0];
            string name = System.IO.Path.GetFileNameWithoutExtension(report.Name);
            // "!" joins the base name and the report name; GetFileNameWithoutExtension then strips
            // only ".pdf", so the download key becomes "{base}!{name}".
            string destination = $"{fileNameBase}!{name}.pdf";

            await manager.GetReport(report, destination, cancellationToken);

            string trimmedName = System.IO.Path.GetFileNameWithoutExtension(destination);

            return $"{PdfSetting.BaseUrl}/pdf/download/{trimmedName}".Replace("//pdf", "/pdf");
        }

    }
}
