/*
 * Report endpoints under api/report. Each action passes its JSON body and the request's
 * cancellation token to MediatR, and the handlers do the work. DoRequest instead replays a
 * download request saved as a JSON file in the template folder, named by the guid in the URL.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Request;
using ExtensionsCore.Request;
using ExtensionsCore.Settings;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace ExtensionsCore.Controllers
{
    [Route("api/[controller]")]
    public class ReportController : Controller
    {
        public ReportController(IOptions<FileSettings> fileSettings, IMediator mediator)
        {
            FileSettingsFull = fileSettings.Value;
            Mediator = mediator;
        }
        public FileSettings FileSettingsFull { get; }
        private IMediator Mediator { get; }
        /// <summary>
        /// Removes the request body size limit for this action only. Summary, manifest and merge
        /// carry the same attribute.
        /// </summary>
        [DisableRequestSizeLimit]
        [HttpPost]
        public Task<ReportInfo> CreateReport([FromBody] ReportCreationRequest request, CancellationToken cancellationToken)
        {
            // The task is returned without being awaited, and the handler's ReportInfo is
            // serialized as the response.
            return Mediator.Send(request, cancellationToken);
        }
        [HttpPost("download")]
        public Task<string> Download([FromBody] ReportDownloadRequest request, CancellationToken cancellationToken)
        {
            return Mediator.Send(request, cancellationToken);
        }
        [HttpPost("prepare")]
        public Task<string> Prepare([FromBody] PrepareReportRequest request, CancellationToken cancellationToken)
        {
            return Mediator.Send(request, cancellationToken);
        }
        [HttpGet("DoRequest/{guid}")]
        public async Task<IActionResult> DoRequest(string guid, CancellationToken cancellationToken)
        {
            // Reads "{guid}.Request" from the template folder. When this gives null, no handler is
            // called.
            var request = FileCache.LoadFromFile<ReportDownloadRequest>(Path.Combine(FileSettingsFull.TemplateFolder, guid + ".Request"));
            var link = request == null ? null : await Mediator.Send(request, cancellationToken);
            // A null or empty link answers 204 No Content; any other link gets a 302 redirect to
            // it.
            if (string.IsNullOrEmpty(link))
            {
                return new NoContentResult();
            }
            return Redirect(link);
        }
        [DisableRequestSizeLimit]
        [HttpPost("summary")]
        public async Task<IActionResult> Summary([FromBody] DownloadSummaryReportRequest request, CancellationToken cancellationToken)
        {
            // The handler's byte array becomes the response body with the PDF media type and no
            // download file name.
            return new FileContentResult(await Mediator.Send(request, cancellationToken), "application/pdf");
        }
        [DisableRequestSizeLimit]
        [HttpPost("manifest")]
        public async Task<IActionResult> Manifest([FromBody] DownloadManifestReportRequest request, CancellationToken cancellationToken)
        {
            return new FileContentResult(await Mediator.Send(request, cancellationToken), "application/pdf");
        }
        [DisableRequestSizeLimit]
        [HttpPost("merge")]
        public Task<string> Merge([FromBody] DownloadReportsRequest request, CancellationToken cancellationToken)
        {
            return Mediator.Send(request, cancellationToken);
        }
    }
}
