using ALDANIX.Business.Request;
using MediatR;

namespace ExtensionsCore.Request
{

    /// <summary>
    /// This class called by Business for Creating Reports
    /// </summary>
    public class PrepareReportRequest : ReportDownloadRequest, IRequest<string>
    {

        /// <summary>
        /// Gets or sets the template name.
        /// </summary>
        /// <value>
        /// The template name.
        /// </value>
        public string TemplateName { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public PrepareReportRequest()
        {



        }
    }
}
