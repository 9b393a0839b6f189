/*
 * Bodies for uploading a report file and for marking a report as avoided with a reason.
 */
namespace DataLayer.Dtos.ReportDto
{
    public class UploadReportDto
    {
        public IFormFile Report { get; set; }
    }

    public class AvoidReportDto
    {
        public Guid ReportId { get; set; }
        public string AvoidReason { get; set; }
    }
}
