/*
 * Holds the template folder path; Load hands back the same instance unchanged.
 */
namespace ExtensionsCore.Settings
{
    public class FileSettings
    {
        public string TemplateFolder { get; set; }
        internal static FileSettings Load(FileSettings fileSettings)
        {
            return fileSettings;
        }
    }
}
