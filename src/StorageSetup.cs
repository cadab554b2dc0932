/*
 * Groups reporting and file settings, a SlackService, a string-to-string dictionary, a client code
 * and a cancellation token into one object.
 */
using System.Collections.Generic;
using System.Threading;
using ExtensionsCore.Settings;
using ALDANIX.Business.Settings;

namespace ExtensionsCore
{
    internal class StorageSetup
    {
        public ALDANIX.Business.Settings.ReportingSettings ReportingConfigSettings { get; set; }
        public FileSettings CreationSettings { get; set; }
        public SlackService Log { get; set; }

        /// <summary>
        /// A public field rather than a property, and null until assigned.
        /// </summary>
        public Dictionary<string, string> ENCKEYS;
        public string ClientCode { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}
