/*
 * Checks the finalized-document endpoints: filtered and owner-scoped lists, single and merged bulk
 * downloads, a CSV export, filling police and cover templates, and printer preferences. Seed
 * writes a report, a case and a passenger straight to the database, then adds a FinalizedDocument
 * whose police report and cover letter paths are keys of one-page PDFs that Store uploads through
 * the app's object storage service. Every test creates its own organisation, so counts can be
 * asserted exactly.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;

namespace EzPrms.Tests
{
    [Collection("api")]
    public class FinalizedDocumentsTests
    {
        private readonly ApiFixture _api;

        public FinalizedDocumentsTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Builds a one-page PDF, uploads it under a random key below test/ and returns the key for
        /// use as a stored path. Wait blocks until the upload finishes, so callers can save the
        /// path at once.
        /// </summary>
        private string Store()
        {
            var document = new PdfDocument();
            document.Pages.Add().Graphics.DrawString("page", new PdfStandardFont(PdfFontFamily.Helvetica, 12), PdfBrushes.Black, new Syncfusion.Drawing.PointF(20, 20));
            // The bytes are copied out with ToArray inside the method, before the stream is
            // disposed when it returns.
            using var stream = new MemoryStream();
            document.Save(stream);
            var key = $"test/{Guid.NewGuid():N}.pdf";
            _api.Use(s => s.GetRequiredService<IObjectStorageService>().CreateObject(key, stream.ToArray(), "application/pdf")).Wait();
            return key;
        }

        private (Report report, Case caseItem) Seed(Guid organizationId)
        {
            var db = _api.Db();
            var passenger = new Passenger { Name = "Pat Rider" };
            var caseItem = new Case { CaseNo = $"C{Guid.NewGuid():N}", ClientName = "Jo Client", Passengers = { passenger } };
            var report = new Report { UserId = organizationId, UploadedBy = organizationId, FileName = $"r{Guid.NewGuid():N}.pdf", Cases = { caseItem } };
            db.Reports.Add(report);
            // Saving first gives the case, report and passenger the ids that the finalized
            // document refers to.
            db.SaveChanges();
            // Store runs twice, so the police report and the cover letter each get their own
            // object. The template name Standard is what the filter 'stand' below matches.
            db.FinalizedDocuments.Add(new FinalizedDocument { CaseId = caseItem.Id, ReportId = report.Id, PassengerId = passenger.Id, PoliceReportPath = Store(), CoverLetterPath = Store(), TemplateName = "Standard" });
            db.SaveChanges();
            return (report, caseItem);
        }

        private static async Task<JsonNode> Get(HttpClient client, string url) => JsonNode.Parse(await client.GetStringAsync(url))!;

        [Fact]
        public async Task FinalizedListsAreFilteredAndScoped()
        {
            var (organization, client) = _api.AddUser("organization");
            var (report, _) = Seed(organization.Id);
            // All three filters must match: the unique file name, part of the template name
            // regardless of case, and today's UTC date as finalized date.
            Assert.Equal(1, (int)(await Get(client, $"/api/finalized-documents?fileName={report.FileName}&templateName=stand&finalizedDate={DateTime.UtcNow:yyyy-MM-dd}"))["data"]["totalCount"]);
            Assert.Equal(0, (int)(await Get(client, "/api/finalized-documents?finalizedDate=2001-01-01"))["data"]["totalCount"]);
            Assert.Equal("Jo Client", (string)(await Get(client, $"/api/finalized-documents/individual-documents?fileName={report.FileName}"))["data"]["items"][0]["clientName"]);
            var (_, other) = _api.AddUser("organization");
            // Another organisation searching the same file name gets nothing back.
            Assert.Equal(0, (int)(await Get(other, $"/api/finalized-documents/individual-documents?fileName={report.FileName}"))["data"]["totalCount"]);
        }

        [Fact]
        public async Task DownloadsAnswerUrlsAndMergedPdf()
        {
            var (organization, client) = _api.AddUser("organization");
            var (report, caseItem) = Seed(organization.Id);
            // type=police returns only the police report entry out of the document's two files.
            Assert.Equal("police", (string)Assert.Single((await Get(client, $"/api/finalized-documents/download/{caseItem.Id}?type=police"))["data"].AsArray())["type"]);
            var bulk = await Get(client, $"/api/finalized-documents/download-bulk/{report.Id}");
            // The bulk download merges both one-page PDFs of the report into one file of 2 pages.
            Assert.Equal(2, new PdfLoadedDocument(await new HttpClient().GetByteArrayAsync((string)bulk["data"]["url"])).Pages.Count);
            Assert.Equal(404, (int)(await client.GetAsync($"/api/finalized-documents/download-bulk/{Guid.NewGuid()}?type=police")).StatusCode);
        }

        [Fact]
        public async Task ExportAnswersCsvOfCasesAndPassengers()
        {
            var (organization, client) = _api.AddUser("organization");
            var (report, caseItem) = Seed(organization.Id);
            var csv = await client.GetStringAsync($"/api/finalized-documents/export-excell-data/{report.Id}");
            // Fields are quoted, with case number and client name in adjacent columns.
            Assert.Contains($"\"{caseItem.CaseNo}\",\"Jo Client\"", csv);
            Assert.Contains("Pat Rider", csv);
        }

        [Fact]
        public async Task PoliceReportIsFilledAndUnknownTemplateIs404()
        {
            var (organization, client) = _api.AddUser("organization");
            var (_, caseItem) = Seed(organization.Id);
            var db = _api.Db();
            // The template and its placeholder belong to the organisation, and the coordinate
            // places the PassengerName value on page 1 at (50, 80).
            var template = new PoliceTemplate { UserId = organization.Id, FilePath = Store() };
            template.Coordinates.Add(new TemplateCoordinate { PageNo = 1, X = 50, Y = 80, PlaceHolder = new PlaceHolder { UserId = organization.Id, Name = "PassengerName" } });
            db.PoliceTemplates.Add(template);
            db.SaveChanges();
            // passengerId lets the placeholder be filled from that passenger, and data.url points
            // at the filled PDF.
            var body = await (await client.PostAsJsonAsync("/api/downloads/police-reports", new { policeTemplateId = template.Id, caseId = caseItem.Id, passengerId = caseItem.Passengers[0].Id })).Content.ReadFromJsonAsync<JsonNode>();
            Assert.StartsWith("%PDF", await new HttpClient().GetStringAsync((string)body["data"]["url"]));
            // The template now points at a key that was never stored, and a new cover template
            // uses the same missing key.
            template.FilePath = "gone.pdf";
            var cover = db.CoverTemplates.Add(new CoverTemplate { UserId = organization.Id, FilePath = "gone.pdf" }).Entity;
            db.SaveChanges();
            // Without a stored source file, both police reports and cover letters answer HTTP 500.
            Assert.Equal(500, (int)(await client.PostAsJsonAsync("/api/downloads/police-reports", new { policeTemplateId = template.Id, caseId = caseItem.Id })).StatusCode);
            Assert.Equal(500, (int)(await client.PostAsJsonAsync("/api/downloads/cover-letters", new { coverTemplateId = cover.Id, caseId = caseItem.Id })).StatusCode);
            var missing = await client.PostAsJsonAsync("/api/downloads/cover-letters", new { coverTemplateId = Guid.NewGuid(), caseId = caseItem.Id });
            // For an unknown cover template the 404 is read from the body's statusCode; the HTTP
            // status is not checked.
            Assert.Equal(404, (int)(await missing.Content.ReadFromJsonAsync<JsonNode>())["statusCode"]);
        }

        [Fact]
        public async Task PrinterPreferencesAreCreatedThenUpdated()
        {
            var (_, client) = _api.AddUser("organization");
            await client.PostAsJsonAsync("/api/printer-preferences", new { printerName = "Front", copies = 1 });
            // The second post replaces the first preference rather than adding one, so the
            // read-back shows Back with 2 copies.
            await client.PostAsJsonAsync("/api/printer-preferences", new { printerName = "Back", copies = 2 });
            var data = (await Get(client, "/api/printer-preferences"))["data"];
            Assert.Equal("Back", (string)data["printerName"]);
            Assert.Equal(2, (int)data["copies"]);
        }
    }
}
