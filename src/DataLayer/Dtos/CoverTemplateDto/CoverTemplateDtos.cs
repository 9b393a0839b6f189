/*
 * An upload form for a cover template with its name, and a request naming a template, a case and
 * an optional passenger to fill it for.
 */
namespace DataLayer.Dtos.CoverTemplateDto
{
    public class CreateCoverTemplateDto
    {
        public IFormFile CoverTemplate { get; set; }
        public string Name { get; set; }
    }

    public class CoverLetterViewDto
    {
        public Guid CoverTemplateId { get; set; }
        public Guid CaseId { get; set; }
        public Guid? PassengerId { get; set; }
    }
}
