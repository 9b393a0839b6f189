/*
 * Covers roles and staff on both the organisation and admin side: building roles from app
 * services, inviting staff by mail, completing the invited profile with the mailed token, listing,
 * updating and deleting staff and roles, and refusing paths a staff role lacks. Invite is the
 * shared setup: it looks up app service ids by name, creates a role with them and adds a staff
 * member. It returns the role id, the new user's id and the random address used to fetch the
 * invitation. ApiFixture.Delete with "wrong" as its last argument answers 401.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DataLayer.Utils.TokenClaims;
using EzPrms.Configurations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EzPrms.Tests
{
    [Collection("api")]
    public class StaffRoleTests
    {
        private readonly ApiFixture _api;

        public StaffRoleTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Awaits the call and parses the whole body, so callers index into data themselves.
        /// </summary>
        private static async Task<JsonNode> Json(Task<HttpResponseMessage> call) => JsonNode.Parse(await (await call).Content.ReadAsStringAsync());

        // Creates a role with the named app services of the side ("" or "admin/") and invites a member with it.
        private static async Task<(string roleId, Guid staffId, string email)> Invite(HttpClient client, string side, params string[] services)
        {
            var all = (await Json(client.GetAsync($"/api/{side}role/get-app-services")))["data"].AsArray();
            // Names not found among the side's app services are dropped without error, leaving the
            // role with fewer services.
            var ids = all.Where(x => services.Contains((string)x["name"])).Select(x => (string)x["id"]).ToList();
            var roleId = (string)(await Json(client.PostAsJsonAsync($"/api/{side}role", new { name = $"Role {Guid.NewGuid()}", appServiceIds = ids })))["data"]["id"];
            // A random address keeps each invitation's mailbox apart from other tests.
            var email = $"staff.{Guid.NewGuid():N}@mail.example";
            var added = await Json(client.PostAsJsonAsync($"/api/{side}staff", new { firstName = "Sam", lastName = "Clerk", email, phone = "5550199", roleId }));
            return (roleId, Guid.Parse((string)added["data"]["id"]), email);
        }

        [Fact]
        public async Task OrganizationInvitesListsUpdatesAndDeletesStaff()
        {
            var (org, client) = _api.AddUser("organization");
            var (roleId, staffId, email) = await Invite(client, "", "Staff");
            var staff = await _api.Db().Users.Include(x => x.userRole).SingleAsync(x => x.Id == staffId);
            // The user is pending, flagged for a new profile, owned by the inviting organisation,
            // and gets the staff user role whatever custom role was chosen.
            Assert.True(staff.CreatedBy == org.Id && staff.IsNewProfile && staff.Status == UserStatuses.Pending && staff.userRole.Name == "staff");
            // The invitation links to set-new-profile with the token as query value, which is cut
            // out up to the next double quote.
            var token = ((string)(await ApiFixture.Mails(email))[0]["html"]).Split("set-new-profile?token=")[1].Split('"')[0];
            Assert.Contains(new JwtSecurityTokenHandler().ReadJwtToken(token).Claims, c => c.Value == staffId.ToString());
            Assert.Equal(200, (int)(await client.PostAsync($"/api/staff/resend-email?userId={staffId}", null)).StatusCode);
            // Resending adds a second mail to the same address.
            Assert.Equal(2, (await ApiFixture.Mails(email)).Count);
            var invited = _api.CreateClient();
            invited.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The mailed token alone allows setting the profile and password, after which logging
            // in with them returns a token.
            Assert.Equal(200, (int)(await invited.PutAsJsonAsync("/api/profile/set-new-profile", new { firstName = "Sam", lastName = "Clerk", phone = "5550199", password = "New#Pass1" })).StatusCode);
            Assert.NotNull((string)(await Json(invited.PostAsJsonAsync("/api/auth/login", new { email, password = "New#Pass1" })))["data"]["token"]);

            Assert.Equal(1, (int)(await Json(client.GetAsync($"/api/staff?email={email}&role=role&status=1")))["data"]["totalCount"]);
            // Another organisation filtering by the same address gets zero.
            Assert.Equal(0, (int)(await Json(_api.AddUser("organization").client.GetAsync($"/api/staff?email={email}")))["data"]["totalCount"]);
            // The update replaces names, phone, role and status, though only the first name is
            // checked.
            await client.PutAsJsonAsync("/api/staff", new { id = staffId, firstName = "Samuel", lastName = "Clerk", phone = "1", roleId, status = 1 });
            Assert.Equal("Samuel", (await _api.Db().Users.SingleAsync(x => x.Id == staffId)).FirstName);
            // With "wrong" the delete is refused with 401. The proper delete that follows succeeds
            // and removes the user row.
            Assert.Equal(401, (int)(await ApiFixture.Delete(client, $"/api/staff/{staffId}", "wrong")).StatusCode);
            Assert.Equal(200, (int)(await ApiFixture.Delete(client, $"/api/staff/{staffId}")).StatusCode);
            Assert.False(await _api.Db().Users.AnyAsync(x => x.Id == staffId));
        }

        [Fact]
        public async Task AdminInvitesAdminStaffOfAdminAppServices()
        {
            var (admin, client) = _api.AddUser("admin");
            // The admin side offers its own app services: Subscriber is among them, Police
            // Templates is not.
            var names = (await Json(client.GetAsync("/api/admin/role/get-app-services")))["data"].AsArray().Select(x => (string)x["name"]).ToList();
            Assert.Contains("Subscriber", names);
            Assert.DoesNotContain("Police Templates", names);
            var (roleId, staffId, email) = await Invite(client, "admin/", "Staff");
            var staff = await _api.Db().Users.Include(x => x.userRole).SingleAsync(x => x.Id == staffId);
            // Staff created by an admin gets the adminstaff user role.
            Assert.True(staff.CreatedBy == admin.Id && staff.userRole.Name == "adminstaff");
            Assert.Single(await ApiFixture.Mails(email));
            // name matches first and last name together, regardless of case.
            Assert.Equal(1, (int)(await Json(client.GetAsync($"/api/admin/staff?name=sam%20clerk&email={email}")))["data"]["totalCount"]);
            // Admin deletes take ids as query parameters rather than path segments.
            Assert.Equal(200, (int)(await ApiFixture.Delete(client, $"/api/admin/staff?staffId={staffId}")).StatusCode);
            Assert.Equal(200, (int)(await ApiFixture.Delete(client, $"/api/admin/role?roleId={roleId}")).StatusCode);
        }

        [Fact]
        public async Task RolesAreRenamedListedAndDeletedByTheirOwnerOnly()
        {
            var (_, client) = _api.AddUser("organization");
            var (_, other) = _api.AddUser("organization");
            var roleId = (string)(await Json(client.PostAsJsonAsync("/api/role", new { name = "Clerk", appServiceIds = new string[0] })))["data"]["id"];
            // Another organisation cannot rename the role and gets 404.
            Assert.Equal(404, (int)(await other.PutAsJsonAsync("/api/role", new { id = roleId, name = "Taken" })).StatusCode);
            await client.PutAsJsonAsync("/api/role", new { id = roleId, name = "Senior Clerk" });
            Assert.Equal("Senior Clerk", (string)(await Json(client.GetAsync("/api/role?roleName=senior")))["data"]["items"][0]["name"]);
            // The dropdown lists only the caller's roles: one for the owner, none for the other
            // organisation.
            Assert.Single((await Json(client.GetAsync("/api/role/get-roles-for-ddl")))["data"].AsArray());
            Assert.Empty((await Json(other.GetAsync("/api/role/get-roles-for-ddl")))["data"].AsArray());
            Assert.Equal(401, (int)(await ApiFixture.Delete(client, $"/api/role/{roleId}", "wrong")).StatusCode);
            Assert.Equal(200, (int)(await ApiFixture.Delete(client, $"/api/role/{roleId}")).StatusCode);
        }

        [Fact]
        public async Task StaffReachesOnlyPathsOfItsRole()
        {
            var (_, client) = _api.AddUser("organization");
            // The role grants only the Role app service.
            var (roleId, staffId, _) = await Invite(client, "", "Role");
            var staff = _api.CreateClient();
            // The token is made directly with the app's IJwtToken for the stored user, without
            // going through the invitation.
            staff.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _api.Use(s => s.GetRequiredService<IJwtToken>())
                .GenerateToken(await _api.Db().Users.Include(x => x.userRole).SingleAsync(x => x.Id == staffId)));
            var refused = await staff.GetAsync("/api/staff");
            Assert.Equal(403, (int)refused.StatusCode);
            // Refusals answer 403 with a plain text message.
            Assert.Equal("Access to this path is restricted.", await refused.Content.ReadAsStringAsync());
            // The placeholders path is refused even though its last segment is role.
            Assert.Equal(403, (int)(await staff.GetAsync("/api/placeholders/role")).StatusCode);
            var ids = (await Json(client.GetAsync("/api/role/get-app-services")))["data"].AsArray().Where(x => (string)x["name"] is "Role" or "Staff").Select(x => (string)x["id"]);
            // Holding Role, the staff member grants its own role the Staff service. The next
            // /api/staff call with the same token then succeeds.
            Assert.Equal(200, (int)(await staff.PutAsJsonAsync("/api/role/update-permissions", new[] { new { roleId, appServiceIds = ids } })).StatusCode);
            Assert.Equal(200, (int)(await staff.GetAsync("/api/staff")).StatusCode);
        }
    }
}
