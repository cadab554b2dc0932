/*
 * Describes log levels per category and whether scopes are included; every level defaults to
 * "Information".
 */
namespace ExtensionsCore.Settings
{
    public class LogSettings
    {
        public LogLevelInfo LogLevel { get; set; } = new LogLevelInfo();
        public bool IncludeScopes { get; set; }
    }

    public class LogLevelInfo
    {
        public string Default { get; set; } = "Information";
        public string System { get; set; } = "Information";
        public string Microsoft { get; set; } = "Information";
    }
}
