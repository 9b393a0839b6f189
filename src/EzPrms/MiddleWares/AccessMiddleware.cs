/*
 * Restricts staff and adminstaff users to the API paths their role permissions name, on
 * controllers marked with ApplyAccessMiddlewareAttribute. For a marked endpoint, the middleware
 * authenticates the bearer token and loads the user with its role, permissions and app services.
 * It then compares the request path with a path built from each permission's service name. A match
 * passes the request on; no match ends it with 403. Every other case continues down the pipeline.
 */
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text.RegularExpressions;

namespace EzPrms.MiddleWares
{
    public class AccessMiddleware
    {
        private readonly RequestDelegate _next;
        public AccessMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// PrmsDbContext is taken as an InvokeAsync parameter, not in the constructor, because
        /// middleware is built once and method parameters are resolved from each request's
        /// services.
        /// </summary>
        public async Task InvokeAsync(HttpContext context, PrmsDbContext _context)
        {
            var endpoint = context.GetEndpoint();
            // Endpoints without the marker attribute skip every check below.
            if (endpoint?.Metadata.GetMetadata<ApplyAccessMiddlewareAttribute>() == null)
            {
                await _next(context);
                return;
            }
            string requestedPath = context.Request.Path;
            if (context.Request.Headers.ContainsKey("Authorization"))
            {
                // Authenticate the bearer token from the Authorization header
                var authResult = await context.AuthenticateAsync();
                if (authResult.Succeeded && authResult.Principal != null)
                {
                    // Retrieve the user ID from the claims
                    var userIdClaim = authResult.Principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                    // A missing claim, or a claim that is not a Guid, ends the checks and the
                    // request continues unrestricted.
                    if (!String.IsNullOrEmpty(userIdClaim) && Guid.TryParse(userIdClaim, out Guid userId))
                    {
                        var user = await _context.Users
                                .Include(user => user.userRole)
                                .Include(user => user.Role)
                                .ThenInclude(role => role.Permissions)
                                .ThenInclude(perm => perm.AppService)
                                .Where(x => x.Id == userId)
                                .FirstOrDefaultAsync();

                        if (user != null)
                        {
                            // Only adminstaff and staff users are path-checked. Other roles,
                            // unknown users, failed authentication and requests without an
                            // Authorization header all reach the final call to _next.
                            if (user.userRole.Name == "adminstaff" || user.userRole.Name == "staff")
                            {
                                var allowPaths = user.Role.Permissions.Select(x => x.AppService.Name).ToList();
                                foreach (var path in allowPaths)
                                {
                                    // For example, a service named Case Types becomes /case-types.
                                    // That matches /api/case-types and /api/admin/case-types/5, in
                                    // any letter case, but not /api/case-typesx, because the name
                                    // must be followed by a slash or the end of the path.
                                    var toCheck = "/" + path.Replace(" ", "-").ToLower();
                                    if (Regex.IsMatch(requestedPath, "^/api(/admin)?" + Regex.Escape(toCheck) + "(/|$)", RegexOptions.IgnoreCase))
                                    {
                                        await _next(context);
                                        return;
                                    }
                                }
                                // No permission matched, so the request stops here with 403 and a
                                // plain-text message.
                                context.Response.StatusCode = (int)System.Net.HttpStatusCode.Forbidden;
                                await context.Response.WriteAsync("Access to this path is restricted.");
                                return;
                            }
                        }
                    }
                }
            }

            await _next(context);

        }
    }
    /// <summary>
    /// Allowed on classes only, so the marker applies to a whole controller and all its actions.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplyAccessMiddlewareAttribute : Attribute
    {
    }
}
