/*
 * Exercises the billing and admin HTTP endpoints against a shared test API: each test creates its
 * own user through ApiFixture, sends requests with that user's client, and checks both the JSON
 * "data" payload and the database or sent mails. Data is the common helper that checks the status
 * code and unwraps the response. PackageId reads package ids straight from the database, so the
 * packages named here must already exist.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EzPrms.Models;

namespace EzPrms.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share one ApiFixture instance and do not run in parallel
    /// with each other.
    /// </summary>
    [Collection("api")]
    public class BillingTests
    {
        private readonly ApiFixture _api;

        public BillingTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Awaits the request, asserts the status (200 unless given), then parses the body and
        /// returns its "data" node; a body that is not JSON makes Parse throw.
        /// </summary>
        private static async Task<JsonNode> Data(Task<HttpResponseMessage> request, int status = 200)
        {
            var response = await request;
            Assert.Equal(status, (int)response.StatusCode);
            return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["data"];
        }

        /// <summary>
        /// Single throws unless exactly one package has this name.
        /// </summary>
        private Guid PackageId(string name) => _api.Db().Packages.Single(x => x.Name == name).Id;

        [Fact]
        public async Task PlanIsSetOnlyWhenThePaymentIsPaid()
        {
            var (user, client) = _api.AddUser("organization");
            var plan = new { packageId = PackageId("Monthly"), creditCard = new { name = "A B", cardNumber = "4242424242424242", expirationYear = "2030", expirationMonth = "12", cvc = "123" } };
            // Before any payment the plan choice is refused with 400 and the user keeps a null
            // PackageId.
            await Data(client.PostAsJsonAsync("/api/billing/choose-plan", plan), 400);
            Assert.Null(_api.Db().Users.Single(x => x.Id == user.Id).PackageId);
            // The response is not checked; the test relies on this local call so that the
            // identical request below succeeds.
            await new HttpClient().PostAsync($"http://127.0.0.1:5005/stand-in/paid?email={user.Email}", null);
            await Data(client.PostAsJsonAsync("/api/billing/choose-plan", plan));
            // Once paid, the plan shows as current, as the active package, as one history entry
            // and in a confirmation mail.
            var packages = (await Data(client.GetAsync("/api/billing"))).AsArray();
            Assert.True((bool)packages.Single(x => (string)x["name"] == "Monthly")["isCurrent"]);
            Assert.Equal("Monthly", (string)(await Data(client.GetAsync("/api/billing/active")))["package"]["name"]);
            Assert.Equal(1, (int)(await Data(client.GetAsync("/api/billing/histories")))["totalCount"]);
            Assert.Contains("Payment successful", (string)(await ApiFixture.Mails(user.Email))[0]["html"]);
        }

        [Fact]
        public async Task AdminUpdatesPackagesAndStripeSettings()
        {
            var (_, admin) = _api.AddUser("admin");
            var update = new[] { new { id = PackageId("Yearly"), price = 499, days = 365, description = "Twelve months", isActive = true } };
            await Data(admin.PutAsJsonAsync("/api/admin/membership", update));
            Assert.Contains((await Data(admin.GetAsync("/api/admin/membership"))).AsArray(), x => (string)x["description"] == "Twelve months");
            // An id that matches no package makes the whole update answer 404.
            await Data(admin.PutAsJsonAsync("/api/admin/membership", new[] { new { id = Guid.NewGuid() } }), 404);
            await Data(admin.PostAsJsonAsync("/api/admin/stripe", new { publishableKey = "pk_test_local", secretKey = "sk_test_local" }));
            Assert.Equal("pk_test_local", (string)(await Data(admin.GetAsync("/api/admin/stripe")))["publishableKey"]);
        }

        [Fact]
        public async Task AdminFiltersPayments()
        {
            var (_, admin) = _api.AddUser("admin");
            var (user, _) = _api.AddUser("organization");
            var db = _api.Db();
            // Written directly to the database, bypassing the payment flow, so the filter is
            // tested on a known row.
            db.Payments.Add(new Payment { UserId = user.Id, PackageId = PackageId("Yearly"), Amount = 499, IsPaid = true });
            db.SaveChanges();
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // The lower-case "yearly" still has to match the "Yearly" package for the first count
            // to be 1.
            var url = $"/api/admin/payments?email={user.Email}&package=yearly&startDate={today}&endDate=";
            Assert.Equal(1, (int)(await Data(admin.GetAsync(url + today)))["totalCount"]);
            // An end date of 2020-01-01 falls before today's start date, so nothing matches.
            Assert.Equal(0, (int)(await Data(admin.GetAsync(url + "2020-01-01")))["totalCount"]);
        }

        [Fact]
        public async Task AdminManagesSubscribers()
        {
            var (_, admin) = _api.AddUser("admin");
            // The "N" format gives 32 hex digits without hyphens, keeping each run's address
            // unique.
            var email = $"sub.{Guid.NewGuid():N}@mail.example";
            var id = (string)(await Data(admin.PostAsJsonAsync("/api/admin/subscriber", new { firstName = "Sub", lastName = "Scriber", email })))["id"];
            Assert.Contains("/set-new-profile?token=", (string)(await ApiFixture.Mails(email))[0]["html"]);
            await Data(admin.PutAsJsonAsync($"/api/admin/subscriber?userId={id}", new { firstName = "New", lastName = "Name", phone = "555" }));
            // Pending is refused with 409, while Inactive below is accepted.
            await Data(admin.PutAsync($"/api/admin/subscriber/update-subscriber-status?userStatus=Pending&userId={id}", null), 409);
            await Data(admin.PutAsync($"/api/admin/subscriber/update-subscriber-status?userStatus=Inactive&userId={id}", null));
            await Data(admin.PutAsync($"/api/admin/subscriber/update-subscriber-package?type=Monthly&days=10&userId={id}", null));
            // The lower-case "new" must match the first name "New" set by the update above.
            var item = (await Data(admin.GetAsync($"/api/admin/subscriber?firstName=new&email={email}&status=Inactive")))["items"][0];
            Assert.Equal("Monthly", (string)item["package"]);
            // With "wrong" as the extra argument the delete answers 401, and the user still exists
            // for the next call.
            await Data(ApiFixture.Delete(admin, $"/api/admin/subscriber?subscriberId={id}", "wrong"), 401);
            await Data(ApiFixture.Delete(admin, $"/api/admin/subscriber?subscriberId={id}"));
            Assert.False(_api.Db().Users.Any(x => x.Email == email));
        }
    }
}
