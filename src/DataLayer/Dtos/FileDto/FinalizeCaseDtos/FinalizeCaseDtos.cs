/*
 * Request body for finalising one case with a police template and a cover template, plus an
 * optional marketing library.
 */
namespace DataLayer.Dtos.FileDto.FinalizeCaseDtos
{
    public class FinalizeCaseDto2
    {
        public Guid CaseId { get; set; }
        public Guid PoliceTemplateId { get; set; }
        public Guid CoverTemplateId { get; set; }
        public Guid? MarketingLibraryId { get; set; }
    }
}
