using System.Collections.Generic;
using MediatR;

namespace ExtensionsCore.Request
{

    /// <summary>
    /// This class called by Business for Creating Reports
    /// </summary>
    public class OldDownloadReportsRequest : IRequest<byte[]>
    {

        /// <summary>
        /// Gets or sets the template name.
        /// </summary>
        /// <value>
        /// The template name.
        /// </value>
        public string Template { get; set; }

        /// <summary>
        /// Gets or sets the data objects.
        /// </summary>
        /// <value>
        /// The data objects.
        /// </value>
        public List<object> DataObjects { get; set; }

        /// <summary>
        /// Gets or sets the attached-to keys.
        /// </summary>
        /// <value>
        /// The attached-to keys.
        /// </value>
        public List<string> AttachedToKeys { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public string Type { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        public OldDownloadReportsRequest()
        {
            // The lists start empty so callers can add to them without checking for null.
            DataObjects = new List<object>();
            AttachedToKeys = new List<string>();

        }
    }
}
