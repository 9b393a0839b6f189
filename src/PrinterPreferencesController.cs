/*
 * Stores and reads a printer preference over HTTP, saving with POST and reading with GET. Both
 * actions call IPrinterPreferencesRepository directly, with no service layer in between. Neither
 * action reads the caller's identity, so any scoping is left to the repository, and each reply
 * carries the status code from the repository's response.
 */
using DataLayer.Dtos.PrinterPreferencesDtos;
using DataLayer.Repository.PrinterPreferencesRepo;
using DataLayer.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers
{
    [Authorize(Roles = "organization,staff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/printer-preferences")]

    public class PrinterPreferencesController : ControllerBase
    {
        private readonly IPrinterPreferencesRepository _printerPreferencesRepository;
        public PrinterPreferencesController(IPrinterPreferencesRepository printerPreferencesRepository)
        {
            _printerPreferencesRepository = printerPreferencesRepository;
        }
        /// <summary>
        /// A single POST covers both creating and updating, and the repository decides which one
        /// happens.
        /// </summary>
        [HttpPost]
        public async Task<object> CreateOrUpdatePreference(CreatePrinterPreferencesDto dto)
        {
            var oResponse = await _printerPreferencesRepository.CreateOrUpdatePreference(dto);
            return StatusCode(oResponse.StatusCode, oResponse);
        }
        [HttpGet]
        public async Task<object> GetPreference()
        {
            var response = await _printerPreferencesRepository.GetPreference();
            return StatusCode(response.StatusCode, response);
        }
    }
}
