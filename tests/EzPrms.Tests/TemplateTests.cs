/*
 * Integration tests drive the API over HTTP with clients from a shared fixture. They check that
 * placeholders, police and cover templates and the marketing library are scoped to one
 * organisation, can be searched and edited, and can be deleted only when the password is sent.
 * Each test creates its own users through AddUser, so no test relies on another's records. The
 * helpers below read every reply as a JSON envelope and pick out statusCode, data or data.id.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EzPrms.Models;

namespace EzPrms.Tests
{
    /// <summary>
    /// xUnit gives every class in the "api" collection one shared ApiFixture and runs those classes
    /// one after another.
    /// </summary>
    [Collection("api")]
    public class TemplateTests
    {
        private readonly ApiFixture _api;

        public TemplateTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// A body that is already HttpContent, such as a multipart upload, is sent as it is, any
        /// other object is sent as JSON, and null sends no body. The reply is parsed whatever its
        /// HTTP status, so callers check the envelope's statusCode field.
        /// </summary>
        private static async Task<JsonNode> Send(HttpClient client, HttpMethod method, string url, object body = null)
        {
            var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = body as HttpContent ?? (body == null ? null : JsonContent.Create(body)) });
            return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        }

        private static async Task<JsonNode> Get(HttpClient client, string url) => (await Send(client, HttpMethod.Get, url))["data"];

        private static async Task<int> Status(HttpClient client, HttpMethod method, string url, object body = null) => (int)(await Send(client, method, url, body))["statusCode"];

        private static async Task<string> Post(HttpClient client, string url, object body) => (string)(await Send(client, HttpMethod.Post, url, body))["data"]["id"];

        /// <summary>
        /// The file holds only a PDF header, and TemplatesCarryPlacedPlaceHolders expects these
        /// same bytes back from the stored URL.
        /// </summary>
        private static MultipartFormDataContent Pdf(string field, string name, string fileName = "t.pdf") =>
            new() { { new StringContent(name), "Name" }, { new ByteArrayContent("%PDF-1.4"u8.ToArray()), field, fileName } };

        [Fact]
        public async Task PlaceHoldersBelongToTheOrganisation()
        {
            // The staff user joins the owner's organisation, while other belongs to a separate
            // organisation.
            var (org, client) = _api.AddUser("organization");
            var (_, staff) = _api.AddUser("staff", org.Id);
            var (_, other) = _api.AddUser("organization");
            var id = await Post(staff, "/api/placeholders", new { name = "ClientName" });
            await Post(client, "/api/placeholders", new { name = "CaseNo" });
            // The search term "client" matches only ClientName, which staff created, so the owner
            // sees staff records and matching ignores case.
            Assert.Equal(1, (int)(await Get(client, "/api/placeholders?placeholderName=client"))["totalCount"]);
            // A record from another organisation comes back as 404, not 403.
            Assert.Equal(404, await Status(other, HttpMethod.Get, $"/api/placeholders/{id}"));
            await Send(client, HttpMethod.Put, $"/api/placeholders/{id}", new { id, name = "Client" });
            Assert.Equal("Client", (string)(await Get(client, $"/api/placeholders/{id}"))["name"]);
            // The string is serialised as a JSON body, and a wrong password gives 401.
            Assert.Equal(401, await Status(client, HttpMethod.Delete, $"/api/placeholders/{id}", "x"));
            Assert.Equal(200, await Status(client, HttpMethod.Delete, $"/api/placeholders/{id}", ApiFixture.Password));
        }

        [Theory]
        [InlineData("/api/police-templates", "PoliceTemplate")]
        [InlineData("/api/cover-templates", "CoverTemplate")]
        public async Task TemplatesCarryPlacedPlaceHolders(string route, string field)
        {
            var (_, client) = _api.AddUser("organization");
            var (_, other) = _api.AddUser("organization");
            // The same form with a .txt file name is refused with 409.
            Assert.Equal(409, await Status(client, HttpMethod.Post, route, Pdf(field, "x", "t.txt")));
            var id = await Post(client, route, Pdf(field, "Alpha"));
            await Post(client, route, Pdf(field, "Beta"));
            var placeHolderId = await Post(client, "/api/placeholders", new { name = "CaseNo" });
            // This PUT renames the template and places one coordinate on page 1.
            await Send(client, HttpMethod.Put, $"{route}/{id}", new { id, name = "Alpha 2", coordinates = new[] { new { placeHolderId, pageNo = 1, x = 10, y = 20 } } });
            var template = await Get(client, $"{route}/{id}");
            Assert.Equal("Alpha 2", (string)template["name"]);
            // A new HttpClient without fixture credentials downloads the stored file byte for
            // byte.
            Assert.Equal("%PDF-1.4", await new HttpClient().GetStringAsync((string)template["url"]));
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // Both date bounds are today, so Alpha passes them and the query "alpha" leaves out
            // Beta.
            Assert.Equal(1, (int)(await Get(client, $"{route}?query=alpha&fromCreate={today}&toUpdate={today}"))["totalCount"]);
            // With filterBy=3 the test expects Beta, the later upload, first.
            Assert.Equal("Beta", (string)(await Get(client, $"{route}?filterBy=3"))["items"][0]["name"]);
            Assert.Equal(404, await Status(other, HttpMethod.Get, $"{route}/{id}"));
            // The coordinate id comes from the template fetched before removal.
            await Send(client, HttpMethod.Delete, $"{route}/remove-coordinates/{template["coordinates"][0]["id"]}");
            Assert.Empty((await Get(client, $"{route}/{id}"))["coordinates"].AsArray());
            Assert.Equal(401, await Status(client, HttpMethod.Delete, $"{route}/{id}", "x"));
            Assert.Equal(200, await Status(client, HttpMethod.Delete, $"{route}/{id}", ApiFixture.Password));
        }

        [Fact]
        public async Task CoverPreviewFillsValuesFromTheCase()
        {
            var (_, client) = _api.AddUser("organization");
            var id = await Post(client, "/api/cover-templates", Pdf("CoverTemplate", "Cover"));
            var coordinates = new List<object>();
            foreach (var name in new[] { "Insurer", "PassengerName" })
            {
                // Setting y to Count × 10 gives Insurer y=0 and PassengerName y=10, so sorting by
                // y restores this order.
                coordinates.Add(new { placeHolderId = await Post(client, "/api/placeholders", new { name }), pageNo = 1, x = 5, y = coordinates.Count * 10 });
            }
            await Send(client, HttpMethod.Put, $"/api/cover-templates/{id}", new { id, coordinates });
            var passenger = new Passenger { Name = "Bob" };
            // Insurer is filled from the case's Details JSON and PassengerName from the
            // passenger's Name.
            var caseItem = new Case { Details = "{\"Insurer\":\"Acme\"}", Passengers = { passenger } };
            using var db = _api.Db();
            // The report, case and passenger are stored straight through the database. SaveChanges
            // assigns the ids sent in the preview request.
            db.Add(new Report { Cases = { caseItem } });
            db.SaveChanges();
            var preview = await Send(client, HttpMethod.Post, "/api/cover-templates/cover-template-with-case-details", new { coverTemplateId = id, caseId = caseItem.Id, passengerId = passenger.Id });
            // The values sorted by y must read "Acme Bob".
            Assert.Equal("Acme Bob", string.Join(" ", preview["data"]["coordinates"].AsArray().OrderBy(x => (float)x["y"]).Select(x => (string)x["value"])));
        }

        [Fact]
        public async Task MarketingLibraryStoresPdfs()
        {
            var (org, client) = _api.AddUser("organization");
            var (_, staff) = _api.AddUser("staff", org.Id);
            const string route = "/api/marketing-library";
            var id = await Post(staff, route, Pdf("MarketingLibraryTemplate", "Brochure"));
            await Post(client, route, Pdf("MarketingLibraryTemplate", "Flyer"));
            // The query "fly" with filterBy=1 puts the owner's Flyer first.
            Assert.Equal("Flyer", (string)(await Get(client, $"{route}?query=fly&filterBy=1&fromCreate={DateTime.UtcNow:yyyy-MM-dd}"))["items"][0]["name"]);
            // Staff see both entries, including the owner's Flyer.
            Assert.Equal(2, (await Get(staff, $"{route}/marketing-libraries-list")).AsArray().Count);
            Assert.Contains("/marketing-templates/", (string)(await Get(client, $"{route}/get-marketing-library-by-id/{id}"))["url"]);
            Assert.Equal(401, await Status(client, HttpMethod.Delete, $"{route}/{id}", "x"));
            await Send(client, HttpMethod.Delete, $"{route}/{id}", ApiFixture.Password);
            // Only Flyer remains after the password-confirmed delete.
            Assert.Single((await Get(client, $"{route}/marketing-libraries-list")).AsArray());
        }
    }
}
