using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EzPrms.Models;

namespace EzPrms.Tests
{
    [Collection("api")]
    public class AccountTests
    {
        private readonly ApiFixture _api;

        public AccountTests(ApiFixture api)
        {
            _api = api;
        }

        private static async Task<(int status, JsonNode body)> Call(HttpClient client, string method, string url, object body = null)
        {
            var response = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url) { Content = body == null ? null : JsonContent.Create(body) });
            var text = await response.Content.ReadAsStringAsync();
            return ((int)response.StatusCode, text == "" ? null : JsonNode.Parse(text));
        }

        private static async Task<string> MailMatch(string email, string pattern) => Regex.Match((string)(await ApiFixture.Mails(email))[0]["html"], pattern).Groups[1].Value;

        private static Task<string> MailedCode(string email) => MailMatch(email, @"<b>(\d{6})</b>");

        private void Change(Guid id, Action<User> change)
        {
            var db = _api.Db();
            change(db.Users.Find(id));
            db.SaveChanges();
        }

        private async Task<(int status, JsonNode body)> Login(string email, string password, string otp = null, string side = "auth") =>
            await Call(_api.CreateClient(), "POST", $"/api/{side}/login", new { email, password, otp });

        [Fact]
        public async Task RegisterVerifyThenLogin()
        {
            var client = _api.CreateClient();
            var email = $"reg.{Guid.NewGuid():N}@mail.example";
            var dto = new { firstName = "Ann", lastName = "Org", email, phone = "1", password = "Pass#1" };
            Assert.Equal(200, (await Call(client, "POST", "/api/auth/register-user", dto)).status);
            Assert.Equal(409, (await Call(client, "POST", "/api/auth/register-user", dto)).status);
            Assert.Equal(403, (await Login(email, "Pass#1")).status);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await MailMatch(email, "token=([^\"<]+)"));
            Assert.Equal(200, (await Call(client, "POST", "/api/auth/VerifyAccount")).status);
            var (status, body) = await Login(email, "Pass#1");
            Assert.Equal(200, status);
            Assert.NotNull((string)body["data"]["token"]);
        }

        [Fact]
        public async Task LoginRefusesWrongPasswordOtherSideAndInactive()
        {
            var (user, _) = _api.AddUser("organization");
            Assert.Equal(401, (await Login(user.Email, "wrong")).status);
            Assert.Equal(401, (await Login(user.Email, ApiFixture.Password, side: "admin/auth")).status);
            Change(user.Id, x => x.Status = Configurations.UserStatuses.Inactive);
            Assert.Equal(403, (await Login(user.Email, ApiFixture.Password)).status);
        }

        [Fact]
        public async Task TwoFactorLoginNeedsMailedCode()
        {
            var (user, _) = _api.AddUser("staff");
            Change(user.Id, x => x.TwoFactorEmail = true);
            Assert.Null((await Login(user.Email, ApiFixture.Password)).body["data"]["token"]);
            Assert.Equal(401, (await Login(user.Email, ApiFixture.Password, "1")).status);
            var (status, body) = await Login(user.Email, ApiFixture.Password, await MailedCode(user.Email));
            Assert.Equal(200, status);
            Assert.NotNull((string)body["data"]["token"]);
        }

        [Fact]
        public async Task LogoutRevokesToken()
        {
            var (user, client) = _api.AddUser("admin");
            Assert.Equal(user.Email, (string)(await Call(client, "GET", "/api/admin/auth/me")).body["data"]["email"]);
            await Call(client, "POST", "/api/admin/auth/logout");
            Assert.Equal(401, (await Call(client, "GET", "/api/admin/auth/me")).status);
        }

        [Fact]
        public async Task PasswordResetByMailedCode()
        {
            var (user, client) = _api.AddUser("organization");
            await Call(client, "POST", "/api/auth/send-otp-email", new { user.Email });
            Assert.Equal(400, (await Call(client, "POST", "/api/auth/verify-and-reset-password", new { user.Email, otp = "1", newPassword = "New#1" })).status);
            var otp = await MailedCode(user.Email);
            Assert.Equal(200, (await Call(client, "POST", "/api/auth/verify-and-reset-password", new { user.Email, otp, newPassword = "New#1" })).status);
            Assert.Equal(200, (await Login(user.Email, "New#1")).status);
        }

        [Fact]
        public async Task ProfileUpdateAndChangePassword()
        {
            var (user, client) = _api.AddUser("organization");
            var (_, body) = await Call(client, "PUT", "/api/profile", new { firstName = "New", lastName = "Name", phone = "42" });
            Assert.Equal("New", (string)body["data"]["firstName"]);
            Assert.Equal(401, (await Call(client, "PUT", "/api/profile/change-password", new { oldPassword = "bad", newPassword = "N#1" })).status);
            await Call(client, "PUT", "/api/profile/change-password", new { oldPassword = ApiFixture.Password, newPassword = "N#1" });
            Assert.Equal(200, (await Login(user.Email, "N#1")).status);
        }

        [Fact]
        public async Task PhoneTwoFactorByTextedCode()
        {
            var (_, client) = _api.AddUser("organization");
            var phone = Guid.NewGuid().ToString("N");
            await Call(client, "PUT", "/api/profile", new { firstName = "A", lastName = "B", phone });
            await Call(client, "POST", "/api/profile/generate-two-factor-phone-otp");
            Assert.Equal(400, (await Call(client, "POST", "/api/profile/verify-two-factor-phone-otp?otp=1")).status);
            var sms = JsonNode.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:5005/sms")).AsArray().Last(x => (string)x["to"] == phone);
            await Call(client, "POST", "/api/profile/verify-two-factor-phone-otp?otp=" + Regex.Match((string)sms["message"], @"\d{6}").Value);
            Assert.True((bool)(await Call(client, "GET", "/api/profile")).body["data"]["twoFactorPhone"]);
        }

        [Fact]
        public async Task CodePassesOnlyForWhatItWasSentFor()
        {
            var (user, client) = _api.AddUser("organization");
            await Call(client, "POST", "/api/profile/generate-two-factor-email-otp");
            Assert.Equal(400, (await Call(client, "POST", "/api/profile/verify-two-factor-phone-otp?otp=" + await MailedCode(user.Email))).status);
            Assert.False((bool)(await Call(client, "GET", "/api/profile")).body["data"]["twoFactorPhone"]);
            Change(user.Id, x => x.TwoFactorPhone = true);
            await Call(client, "POST", "/api/auth/send-otp-email", new { user.Email });
            Assert.Equal(401, (await Login(user.Email, ApiFixture.Password, await MailedCode(user.Email))).status);
            var (admin, adminClient) = _api.AddUser("admin");
            await Call(adminClient, "POST", "/api/admin/profile/generate-two-factor-otp?type=email");
            var otp = await MailedCode(admin.Email);
            Assert.Equal(400, (await Call(adminClient, "POST", $"/api/admin/profile/verify-two-factor-otp?otpCode={otp}&type=phone")).status);
            Assert.Equal(200, (await Call(adminClient, "POST", $"/api/admin/profile/verify-two-factor-otp?otpCode={otp}&type=email")).status);
        }

        [Fact]
        public async Task LogoutEndsOnlyItsOwnLogin()
        {
            var (user, _) = _api.AddUser("admin");
            var clients = new List<HttpClient>();
            for (var i = 0; i < 2; i++)
            {
                clients.Add(_api.CreateClient());
                clients[i].DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)(await Login(user.Email, ApiFixture.Password, side: "admin/auth")).body["data"]["token"]);
            }
            await Call(clients[0], "POST", "/api/admin/auth/logout");
            Assert.Equal(401, (await Call(clients[0], "GET", "/api/admin/auth/me")).status);
            Assert.Equal(200, (await Call(clients[1], "GET", "/api/admin/auth/me")).status);
        }

        [Fact]
        public async Task InvitedAccountSetsProfile()
        {
            var (user, client) = _api.AddUser("staff");
            Change(user.Id, x => x.IsNewProfile = true);
            Assert.Equal(200, (await Call(client, "GET", "/api/profile/set-new-profile")).status);
            await Call(client, "PUT", "/api/profile/set-new-profile", new { firstName = "In", lastName = "Vited", phone = "2", password = "Inv#1" });
            Assert.Equal(200, (await Login(user.Email, "Inv#1")).status);
            Assert.Equal(400, (await Call(client, "GET", "/api/profile/set-new-profile")).status);
        }
    }
}
