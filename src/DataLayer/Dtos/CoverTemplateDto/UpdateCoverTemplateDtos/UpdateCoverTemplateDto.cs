/*
 * Request body for updating a cover template; it adds nothing to UpdateTemplateDto.
 */
using DataLayer.Dtos.TemplateDto;

namespace DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos
{
    public class UpdateCoverTemplateDto : UpdateTemplateDto
    {
    }
}
