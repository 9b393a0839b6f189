/*
 * Answers GET on the root path with a small JSON object holding a fixed name and version plus the
 * request's own scheme and host.
 */
using Microsoft.AspNetCore.Mvc;

namespace EzPrms.Controllers;

// This controller handles the route for the base URL of the API
[Route("/")]
[ApiController]
public class HomeController:Controller
{
    [HttpGet("/")]
    public IActionResult Index()
    {
        return Ok(new
        {
            Name = "ez-prms-api",
            Version = "2.0.0",
            Scheme = this.Request.Scheme,
            Host = this.Request.Host
        });
    }
}
