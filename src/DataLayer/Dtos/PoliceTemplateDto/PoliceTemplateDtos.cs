/*
 * Multipart upload body carrying a police report template file and its name.
 */
namespace DataLayer.Dtos.PoliceTemplateDto
{
    public class CreatePoliceTemplateDto
    {
        public IFormFile PoliceTemplate { get; set; }
        public string Name { get; set; }
    }
}
