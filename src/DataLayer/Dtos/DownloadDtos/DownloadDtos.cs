/*
 * Request bodies for downloading a police report or a cover letter. Each names a template and a
 * case, and PassengerId is nullable, so a request may name no passenger.
 */
namespace DataLayer.Dtos.DownloadDtos
{
    public class DownloadPoliceReportDto
    {
        public Guid PoliceTemplateId { get; set; }
        public Guid CaseId { get; set; }
        public Guid? PassengerId { get; set; }
    }

    public class DownloadCoverLetterDto
    {
        public Guid CoverTemplateId { get; set; }
        public Guid CaseId { get; set; }
        public Guid? PassengerId { get; set; }
    }
}
