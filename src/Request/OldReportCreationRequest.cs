using MediatR;

namespace ExtensionsCore.Request
{

    /// <summary>
    /// This class called by Business for Creating Reports
    /// </summary>
    public class OldReportCreationRequest : IRequest<byte[]>
    {

        /// <summary>
        /// Gets or sets the template name.
        /// </summary>
        /// <value>
        /// The template name.
        /// </value>
        public string Template { get; set; }

        /// <summary>
        /// Gets or sets the data object.
        /// </summary>
        /// <value>
        /// The data object.
        /// </value>
        public object DataObject { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public OldReportCreationRequest()
        {

        }
    }
}
