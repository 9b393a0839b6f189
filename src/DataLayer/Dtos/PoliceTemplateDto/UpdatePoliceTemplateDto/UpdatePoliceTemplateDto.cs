// PoliceTemplateController names the type as UpdatePoliceTemplateDto.UpdatePoliceTemplateDto.
global using UpdatePoliceTemplateDto = DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto;
using DataLayer.Dtos.TemplateDto;

namespace DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto
{
    /// <summary>
    /// Adds no members of its own, so its fields all come from UpdateTemplateDto, the same base the
    /// cover-template update uses.
    /// </summary>
    public class UpdatePoliceTemplateDto : UpdateTemplateDto
    {
    }
}
