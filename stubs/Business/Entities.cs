// Stand-in for the outside business library (not available from any registry): the report
// entity, settings, exception, grid column and e-mail request types, with the members the
// service uses.
namespace ALDANIX.Business.Entity
{
    public class ReportInfo
    {
        public string Name { get; set; }
        public string StorageLocation { get; set; }
        public byte[] AttachmentFileBytes { get; set; }
        public string AttachedToKey { get; set; }
        public string TypeOfReport { get; set; }
    }
}

namespace ALDANIX.Business.Settings
{
    public class ReportingSettings
    {
        /// <summary>"local", "aws" or "azure".</summary>
        public string ServiceToUse { get; set; }
        public string ReportStorageLocation { get; set; }
        public Dictionary<string, string> ReportingServiceSettings { get; set; } = new Dictionary<string, string>();
    }
}

namespace ALDANIX.Business.Exceptions
{
    public class ReportCreationException : Exception
    {
        public ReportCreationException(string message) : base(message)
        {
        }
    }
}

namespace ALDANIX.Business.DataRequest
{
    public class GridColumnInfo
    {
        public string ColumnName { get; set; }
        public string FieldName { get; set; }
        public string DataType { get; set; }
    }

    public class ReportDataRequest
    {
        public List<string> GroupBy { get; set; } = new List<string>();
    }
}

namespace ALDANIX.Business.Request
{
    public class EmailSendRequest
    {
        public string Subject { get; set; }
        public string ToFull { get; set; }
        public string ToEmail { get; set; }
        public string Template { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
    }
}
