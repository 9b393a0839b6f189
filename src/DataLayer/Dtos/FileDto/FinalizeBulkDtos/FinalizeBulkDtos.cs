/*
 * Request body for finalising a whole report with a police template, a cover template and an
 * optional marketing library.
 */
namespace DataLayer.Dtos.FileDto.FinalizeBulkDtos
{
    public class FinalizeBulkDto2
    {
        public Guid ReportId { get; set; }
        public Guid PoliceTemplateId { get; set; }
        public Guid CoverTemplateId { get; set; }
        public Guid? MarketingLibraryId { get; set; }
    }
}
