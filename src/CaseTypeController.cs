/*
 * Lists the case types at api/case-types for organization and staff users, subject to
 * AccessMiddleware's permission check. The repository result's own status code becomes the HTTP
 * status.
 */
using DataLayer.Repository.CaseTypes;
using EzPrms.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers
{
    [Authorize(Roles = "organization,staff")]
    [EzPrms.MiddleWares.ApplyAccessMiddleware]
    [ApiController]
    [Route("api/case-types")]
    public class CaseTypeController : ControllerBase
    {
        private readonly ICaseTypeRepo _caseTypeRepo;

        public CaseTypeController(ICaseTypeRepo caseTypeRepo)
        {
            _caseTypeRepo = caseTypeRepo;
        }

        [HttpGet]
        public async Task<object> GetAllCaseTypes()
        {
            try
            {
                var result = await _caseTypeRepo.GetAllCaseTypes();
                return StatusCode(result.StatusCode, result);
            }
            catch (Exception ex)
            {
                // An exception becomes a 500 with an anonymous body holding statusCode and
                // message, which is a different shape from the repository's result.
                return StatusCode(500, new {
                    statusCode = 500,
                    message = ex.Message
                });
            }
        }
    }
}
