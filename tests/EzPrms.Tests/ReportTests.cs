/*
 * Drives the report and case endpoints end to end: uploading a PDF report, listing and filtering
 * it, avoiding and cancelling, fetching the PDF, editing cases and passengers, qualifying,
 * verifying, converting, finalizing with templates and searching. Case is the shared setup: a new
 * organisation uploads a blank PDF and adds one manual case with one passenger, and most tests
 * continue from the report id and case JSON it returns. Data unwraps the "data" property of any
 * response, whatever its status code.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.Pdf;

namespace EzPrms.Tests
{
    [Collection("api")]
    public class ReportTests
    {
        private readonly ApiFixture _api;

        public ReportTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// A blank one-page PDF that serves both as the upload body and as the template file in
        /// FinalizeFillsTemplates.
        /// </summary>
        private static byte[] Pdf()
        {
            var document = new PdfDocument();
            document.Pages.Add();
            using var stream = new MemoryStream();
            document.Save(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Awaits the request, parses the body and returns its data node. GetAsync and PostAsync do
        /// not throw on error codes, so error replies are parsed too.
        /// </summary>
        private static async Task<JsonNode> Data(Task<HttpResponseMessage> request) => JsonNode.Parse(await (await request).Content.ReadAsStringAsync())["data"];

        /// <summary>
        /// Posts the bytes as the multipart part "Report" under the given file name, and sends a
        /// fresh blank PDF when no content is passed.
        /// </summary>
        private static Task<HttpResponseMessage> Upload(HttpClient client, string name, HttpContent content = null) =>
            client.PostAsync("/api/report", new MultipartFormDataContent { { content ?? new ByteArrayContent(Pdf()), "Report", name } });

        // An organisation, its report, and a case with one passenger.
        private async Task<(HttpClient client, string report, JsonNode item)> Case(string clientName = "Jane Roe")
        {
            var (_, client) = _api.AddUser("organization");
            var report = (string)(await Data(Upload(client, "r.pdf")))["id"];
            // The case joins the uploaded report with case number C-7, accident date 2024-03-05
            // and one passenger, which SearchFiltersCases later filters on.
            var item = await Data(client.PostAsJsonAsync("/api/file/add-mannual-case",
                new { reportId = report, caseNo = "C-7", clientName, accidentDate = "2024-03-05", passengers = new[] { new { name = "Pat" } } }));
            return (client, report, item);
        }

        [Fact]
        public async Task UploadIsListedForItsOrganizationOnly()
        {
            var (user, client) = _api.AddUser("organization");
            // A non-PDF upload is refused with 409.
            Assert.Equal(409, (int)(await Upload(client, "a.txt", new StringContent("x"))).StatusCode);
            Assert.Equal(200, (int)(await Upload(client, "b.pdf")).StatusCode);
            // The second argument creates the staff user under this organisation, so it sees the
            // organisation's uploads.
            var (_, staff) = _api.AddUser("staff", user.Id);
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // query B.P matches b.pdf regardless of case, and the upload falls within today's from
            // and to dates.
            Assert.Equal(1, (int)(await Data(staff.GetAsync($"/api/file?query=B.P&uploadedFrom={today}&uploadedTo={today}")))["totalCount"]);
            // A new organisation sees none of these uploads.
            Assert.Equal(0, (int)(await Data(_api.AddUser("organization").client.GetAsync("/api/file")))["totalCount"]);
        }

        [Fact]
        public async Task AvoidAndCancel()
        {
            var (client, report, _) = await Case();
            // Avoiding stores the reason shown in the list, and Cancel, with ReportId taken from
            // the query, sets isAvoided back to false.
            await client.PutAsJsonAsync("/api/report/avoid", new { reportId = report, avoidReason = "duplicate" });
            Assert.Equal("duplicate", (string)(await Data(client.GetAsync("/api/file")))["items"][0]["avoidReason"]);
            await client.PutAsync($"/api/report/Cancel?ReportId={report}", null);
            Assert.False((bool)(await Data(client.GetAsync("/api/file")))["items"][0]["isAvoided"]);
        }

        [Fact]
        public async Task GetPdfAnswersPdfOrNotFound()
        {
            var (client, report, _) = await Case();
            var pdf = (await client.GetAsync($"/api/report/GetPdf/{report}")).Content;
            Assert.Equal("application/pdf", pdf.Headers.ContentType.MediaType);
            // Latin-1 maps each byte to one character, so PDF keywords can be searched as text.
            Assert.DoesNotContain("/Font", System.Text.Encoding.Latin1.GetString(await pdf.ReadAsByteArrayAsync()));
            // Another organisation asking for this report and any unknown id both get 404.
            Assert.Equal(404, (int)(await _api.AddUser("organization").client.GetAsync($"/api/report/GetPdf/{report}")).StatusCode);
            Assert.Equal(404, (int)(await client.GetAsync($"/api/report/GetPdf/{Guid.NewGuid()}")).StatusCode);
        }

        [Fact]
        public async Task CaseIsEditedAndViewed()
        {
            var (client, report, item) = await Case();
            var id = (string)item["id"];
            var type = (string)(await Data(client.GetAsync("/api/case-types")))[0]["id"];
            await client.PutAsJsonAsync($"/api/file/update-case-type/{id}", new { caseTypeId = type });
            await client.PutAsJsonAsync($"/api/file/update-case-details/{id}", new { clientName = "Janet", policy = "X9" });
            await client.PostAsJsonAsync("/api/file/add-new-passengers", new { caseId = id, name = "Sam" });
            var passenger = (string)item["passengers"][0]["id"];
            await client.PutAsJsonAsync($"/api/file/update-passengers/{id}", new { passengerId = passenger, name = "Pat B" });
            var viewed = await Data(client.GetAsync($"/api/file/{id}"));
            // One string compares the client name, the policy inside the details object and the
            // case type id at once.
            Assert.Equal($"Janet X9 {type}", $"{viewed["clientName"]} {viewed["details"]["policy"]} {viewed["caseTypeId"]}");
            Assert.Contains("Pat B", viewed["passengers"].ToJsonString());
            // Removing the original passenger leaves only Sam, so the returned list has one entry.
            Assert.Single((await Data(client.PutAsJsonAsync($"/api/file/remove-passengers/{id}", new { passengerId = passenger })))["passengers"].AsArray());
            // The report holds just the one manual case.
            Assert.Equal(1, (int)(await Data(client.GetAsync($"/api/file/view-report-by-id?reportId={report}")))["totalCount"]);
            Assert.StartsWith("http", (string)(await Data(client.GetAsync($"/api/file/view-report-for-new-case/{report}")))["url"]);
        }

        [Fact]
        public async Task QualifyVerifyAndConvert()
        {
            var (client, _, item) = await Case();
            var id = (string)item["id"];
            // The case's only passenger is marked qualified before the status changes.
            await client.PutAsJsonAsync($"/api/file/update-qualification/{id}", new { qualifiedPassengerIds = new[] { item["passengers"][0]["id"] } });
            await client.PutAsync($"/api/file/qualify-case/{id}?status=Qualified&message=ok", null);
            await client.PutAsync($"/api/file/verify-case/{id}", null);
            var done = await Data(client.PutAsync($"/api/file/convert-case/{id}", null));
            // Qualification and verification statuses come back as numbers, both 1 after these
            // calls.
            Assert.Equal("1 ok 1 true true", $"{done["qualificationStatus"]} {done["qualificationMessage"]} {done["verificationStatus"]} {done["isConverted"]} {done["passengers"][0]["isQualified"]}");
        }

        [Fact]
        public async Task FinalizeFillsTemplates()
        {
            var (client, report, item) = await Case();
            // A unique key keeps this template file apart from other tests' objects.
            var key = $"templates/{Guid.NewGuid()}.pdf";
            await _api.Use(s => s.GetRequiredService<IObjectStorageService>().CreateObject(key, Pdf(), "application/pdf"));
            var holder = new PlaceHolder { Name = "ClientName" };
            // The police template fills ClientName at (20, 20) on page 1, and both templates point
            // at the same blank PDF.
            var police = new PoliceTemplate { Name = "Police", FilePath = key, Coordinates = { new() { PlaceHolder = holder, PageNo = 1, X = 20, Y = 20 } } };
            var cover = new CoverTemplate { Name = "Cover", FilePath = key };
            var db = _api.Db();
            db.AddRange(police, cover);
            db.SaveChanges();
            var job = new { caseId = item["id"], policeTemplateId = police.Id, coverTemplateId = cover.Id };
            // Using the police template's id as cover template id finds no cover template and
            // answers 404.
            Assert.Equal(404, (int)(await client.PostAsJsonAsync("/api/file/finalize-case", new[] { job with { coverTemplateId = police.Id } })).StatusCode);
            await client.PostAsJsonAsync("/api/file/finalize-case", new[] { job });
            await client.PutAsync($"/api/file/qualify-case/{item["id"]}?status=Qualified&message=ok", null);
            // After the single finalize and the qualification, finalizing the report in bulk adds
            // a second document for the same case, so 2 are counted.
            await client.PostAsJsonAsync("/api/file/finalize-bulk-cases", new[] { new { reportId = report, policeTemplateId = police.Id, coverTemplateId = cover.Id } });
            Assert.Equal(2, _api.Db().FinalizedDocuments.Count(x => x.CaseId == Guid.Parse((string)item["id"]) && x.Case.IsFinalized));
        }

        [Fact]
        public async Task SearchFiltersCases()
        {
            var (client, _, _) = await Case("Unique Searchname");
            // clientName matches part of the name regardless of case, and qualificationStatus is
            // appended last by each call below.
            var query = "/api/searchcase?clientName=searchname&accidentdDateFrom=2024-03-05&accidentDateTo=2024-03-05&verificationStatus=Unverified&filenName=r.pdf&caseNo=C-7&qualificationStatus=";
            // A new manual case is Pending, so it matches Pending and not Qualified.
            Assert.Equal(1, (int)(await Data(client.GetAsync(query + "Pending")))["totalCount"]);
            Assert.Equal(0, (int)(await Data(client.GetAsync(query + "Qualified")))["totalCount"]);
        }

        [Fact]
        public async Task CaseTypesAreListed()
        {
            // A staff token is enough to read the seeded case types.
            var types = (await Data(_api.AddUser("staff").client.GetAsync("/api/case-types"))).AsArray();
            Assert.Contains(types, x => (string)x["name"] == "Car Accident");
        }
    }
}
