/*
 * Smoke-tests the API's basic endpoints through the shared fixture: the root info document, the
 * greeting and test-mail endpoints, storing a test file, the organisation-token guard on that
 * upload, and the customer and payment endpoints. Mail is read back by recipient through
 * ApiFixture.Mails, and stored objects through the app's own IObjectStorageService resolved with
 * _api.Use.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DataLayer.Utils.ObjectStorage;
using Microsoft.Extensions.DependencyInjection;

namespace EzPrms.Tests
{
    [Collection("api")]
    public class FoundationTests
    {
        private readonly ApiFixture _api;

        public FoundationTests(ApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public async Task HomeAnswersApiInfo()
        {
            // The root needs no token, so a client without one is enough.
            var body = JsonNode.Parse(await _api.CreateClient().GetStringAsync("/"))!;
            Assert.Equal("ez-prms-api", (string)body["name"]);
            Assert.Equal("2.0.0", (string)body["version"]);
            Assert.Equal("http", (string)body["scheme"]);
        }

        [Fact]
        public async Task TestEndpointsAnswerAndSendMail()
        {
            var client = _api.CreateClient();
            Assert.Equal("Hello, PRMS", await client.GetStringAsync("/api/test"));
            // Mail to this fixed address builds up across tests, so the count is compared with the
            // one taken before the call.
            var before = (await ApiFixture.Mails("test.user@mail.example")).Count;
            await client.GetStringAsync("/api/sendEmail");
            var mails = await ApiFixture.Mails("test.user@mail.example");
            Assert.Equal(before + 1, mails.Count);
            Assert.Contains("Payment successful", (string)mails[0]["html"]);
        }

        [Fact]
        public async Task TestFileIsStoredAndReadBack()
        {
            var (_, client) = _api.AddUser("organization");
            var name = $"test-{Guid.NewGuid():N}.txt";
            // The random name makes the storage key unique, and the same name is used to read the
            // object back below.
            var form = new MultipartFormDataContent { { new StringContent(name), "FileName" }, { new ByteArrayContent("stored bytes"u8.ToArray()), "File", name } };
            var response = await client.PostAsync("/test-files", form);
            Assert.Equal(200, (int)response.StatusCode);
            // GetObject returns a URL for the key, which a plain HttpClient fetches to compare the
            // stored text.
            var url = await _api.Use(s => s.GetRequiredService<IObjectStorageService>().GetObject(name, 5));
            Assert.Equal("stored bytes", await new HttpClient().GetStringAsync(url));
        }

        [Fact]
        public async Task TestFileNeedsOrganizationToken()
        {
            // A client without a token gets 401 even for an empty form.
            var response = await _api.CreateClient().PostAsync("/test-files", new MultipartFormDataContent());
            Assert.Equal(401, (int)response.StatusCode);
        }

        [Fact]
        public async Task StripeCustomerAndPaymentReachTheStandIn()
        {
            var (_, client) = _api.AddUser("organization");
            var customer = await client.PostAsJsonAsync("/api/create-customer", new
            {
                email = "payer@mail.example", name = "Pay Er",
                creditCard = new { name = "Pay Er", cardNumber = "4242424242424242", expirationYear = "2030", expirationMonth = "12", cvc = "123" }
            });
            var created = JsonNode.Parse(await customer.Content.ReadAsStringAsync())!;
            Assert.Equal("payer@mail.example", (string)created["email"]);
            var customerId = (string)created["customerId"];
            // The returned customer id carries the cus_ prefix.
            Assert.StartsWith("cus_", customerId);
            var payment = await client.PostAsJsonAsync("/api/payment/add", new { customerId, receiptEmail = "payer@mail.example", description = "Plan", currency = "usd", amount = 4900 });
            var paid = JsonNode.Parse(await payment.Content.ReadAsStringAsync())!;
            // The amount comes back unchanged as 4900, and the new payment is not yet marked paid.
            Assert.Equal(4900, (long)paid["amount"]);
            Assert.False((bool)paid["isPaid"]);
        }
    }
}
