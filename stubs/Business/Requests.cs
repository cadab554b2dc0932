// Stand-in for the outside business library (not available from any registry): the report
// requests that the service's MediatR handlers take.
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Settings;
using MediatR;

namespace ALDANIX.Business.Request
{
    public class DownloadReportsRequest : IRequest<string>
    {
        public string Template { get; set; }
        public List<object> DataObjects { get; set; } = new List<object>();
    }

    public class ReportCreationRequest : IRequest<ReportInfo>
    {
        public string Template { get; set; }
        public string ClientCode { get; set; }
        public ReportInfo Info { get; set; }
        public ReportingSettings Settings { get; set; }
        public Dictionary<string, string> Keys { get; set; }
        public object DataObject { get; set; }
    }

    public class DownloadSummaryReportRequest : IRequest<byte[]>
    {
        public string Template { get; set; }
        public string ClientCode { get; set; }
        public List<object> DataObjects { get; set; } = new List<object>();
    }

    public class DownloadManifestReportRequest : IRequest<byte[]>
    {
        public string Template { get; set; }
        public string ClientCode { get; set; }
        public List<object> DataObjects { get; set; } = new List<object>();
        public ReportDataRequest DataRequest { get; set; } = new ReportDataRequest();
        public bool SetPageNumbers { get; set; }
    }

    public class ReportDownloadRequest : IRequest<string>
    {
        public string FileNameBase { get; set; }
        public ReportingSettings Settings { get; set; }
        public Dictionary<string, string> Keys { get; set; }
        public string ClientCode { get; set; }
        public List<ReportInfo> Reports { get; set; } = new List<ReportInfo>();
    }
}
