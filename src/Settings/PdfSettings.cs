/*
 * Holds the LaTeX command, the report timeout as text, and a base URL.
 */
namespace ExtensionsCore.Settings
{
    public class PdfSettings
    {
        public string LatexCommand { get; set; }
        public string ReportCreationTimeoutSeconds { get; set; }
        public string BaseUrl { get; set; }
    }
}
