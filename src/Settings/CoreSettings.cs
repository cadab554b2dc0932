/*
 * Holds the core API address, its login user and password, and a proxy switch.
 */
namespace ExtensionsCore.Settings
{
    public class CoreSettings
    {
        public string CoreAPILocation { get; set; }
        public string CoreUser { get; set; }
        public string CorePass { get; set; }
        public bool UseProxy { get; set; }
    }
}
