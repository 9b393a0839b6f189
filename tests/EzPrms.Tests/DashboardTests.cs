/*
 * Exercises the organisation and admin dashboard endpoints: each test seeds reports, cases or
 * payments straight into the database through _api.Db(), then reads counts, CSV rows or generated
 * report files back over HTTP and checks exact numbers. AddReport is the common seed, so every
 * expected figure follows from its two cases per report. Each test creates its own users with
 * AddUser and only asserts on data scoped to them, because rows written by other tests in the
 * "api" collection stay in the same database.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EzPrms.Configurations;
using EzPrms.Models;

namespace EzPrms.Tests
{
    [Collection("api")]
    public class DashboardTests
    {
        private readonly ApiFixture _api;

        public DashboardTests(ApiFixture api)
        {
            _api = api;
        }

        // A report of the organisation with one case qualified and verified, one pending.
        private void AddReport(Guid organization, DateTime at, bool avoided = false)
        {
            // The rows are saved before the method returns, so the HTTP request that follows
            // already sees them.
            var db = _api.Db();
            // Case 1 is qualified, verified and finalized, and case 2 keeps its defaults, which
            // the expected figures treat as none of these. One report therefore adds 1 report, 2
            // cases, 1 qualified, 1 verified, 0 converted and 1 finalized.
            db.Reports.Add(new Report
            {
                UserId = organization, UploadedBy = organization, FileName = "r.pdf", IsAvoided = avoided, CreatedAt = at,
                Cases =
                {
                    new Case { CaseNo = "1", CreatedAt = at, QualificationStatus = QualificationStatuses.Qualified, VerificationStatus = VerificationStatuses.Verified, IsFinalized = true },
                    new Case { CaseNo = "2", CreatedAt = at }
                }
            });
            db.SaveChanges();
        }

        /// <summary>
        /// Parses the whole body as JSON; callers index its "data" property. GetStringAsync throws
        /// on a non-success status, so a failing endpoint fails the test here.
        /// </summary>
        private static async Task<JsonNode> Get(HttpClient client, string url) => JsonNode.Parse(await client.GetStringAsync(url))!;

        [Fact]
        public async Task OrganizationStatsCountOwnDataOfThePeriod()
        {
            var (org, client) = _api.AddUser("organization");
            // The second organisation's report must not show up in the first organisation's
            // figures.
            var (other, _) = _api.AddUser("organization");
            AddReport(org.Id, DateTime.UtcNow);
            AddReport(org.Id, DateTime.UtcNow.AddDays(-1), true);
            AddReport(other.Id, DateTime.UtcNow);
            var all = (await Get(client, "/api/dashboard"))["data"]!;
            // Without a type the whole history counts: 2 reports (1 avoided), 2 × 2 = 4 cases, 2
            // qualified and 2 finalized, with the other organisation's report left out.
            Assert.Equal((2, 1, 4, 2, 2), ((int)all["reports"], (int)all["avoidedReports"], (int)all["cases"], (int)all["qualifiedCases"], (int)all["finalizedCases"]));
            // type=yesterday keeps only the report dated one day back, which is the avoided one,
            // hence (1, 1).
            var yesterday = (await Get(client, "/api/dashboard?type=yesterday"))["data"]!;
            Assert.Equal((1, 1), ((int)yesterday["reports"], (int)yesterday["avoidedReports"]));
        }

        [Fact]
        public async Task CountsCsvHasOneLineADay()
        {
            var (org, client) = _api.AddUser("organization");
            AddReport(org.Id, new DateTime(2021, 3, 2, 10, 0, 0));
            var response = await client.GetAsync("/api/dashboard/download-file-counts-csv?from=2021-03-01&to=2021-03-03");
            // The download name joins from and to with an underscore and appends -Analytics.csv.
            Assert.Equal("2021-03-01_2021-03-03-Analytics.csv", response.Content.Headers.ContentDisposition!.FileName);
            // Trim drops the trailing newline, so Split yields exactly the header plus one line
            // per day.
            var lines = (await response.Content.ReadAsStringAsync()).Trim().Split('\n');
            // Days without data still get a row of zeros, and 2 March shows the AddReport figures
            // 1,0,2,1,1,0,1.
            Assert.Equal(new[] { "Date,Reports,AvoidedReports,Cases,QualifiedCases,VerifiedCases,ConvertedCases,FinalizedCases", "2021-03-01,0,0,0,0,0,0,0", "2021-03-02,1,0,2,1,1,0,1", "2021-03-03,0,0,0,0,0,0,0" }, lines);
        }

        [Fact]
        public async Task AdminStatsOfOneOrganizationCountSubscribersAndPayments()
        {
            var (org, _) = _api.AddUser("organization");
            var (_, admin) = _api.AddUser("admin");
            AddReport(org.Id, DateTime.UtcNow);
            var db = _api.Db();
            // One paid payment of 49 for the first seeded package makes the organisation count as
            // one subscriber with one payment totalling 49.
            db.Payments.Add(new Payment { UserId = org.Id, PackageId = db.Packages.First().Id, Amount = 49, IsPaid = true });
            db.SaveChanges();
            // type=daily with organization= narrows the admin stats to today's data of that one
            // organisation.
            var stats = (await Get(admin, $"/api/admin/dashboard?type=daily&organization={org.Id}"))["data"]!;
            Assert.Equal((1, 2, 1, 1, 49m), ((int)stats["reports"], (int)stats["cases"], (int)stats["subscribers"], (int)stats["payments"], (decimal)stats["paymentsAmount"]));
            // The CSV endpoint takes the id as organizationId, not as organization like the stats
            // endpoint.
            var csv = await admin.GetStringAsync($"/api/admin/dashboard/download-file-counts-csv?type=daily&organizationId={org.Id}");
            // The admin row appends subscribers, payments and amount (1,1,49) to the eight per-day
            // columns.
            Assert.EndsWith($"{DateTime.UtcNow:yyyy-MM-dd},1,0,2,1,1,0,1,1,1,49\n", csv);
        }

        [Fact]
        public async Task GeneratedReportsAreStoredRecordedAndMailed()
        {
            var (org, client) = _api.AddUser("organization");
            AddReport(org.Id, new DateTime(2022, 5, 4));
            // format lists two outputs separated by a comma, and the reply's data holds one entry
            // per format, csv first and pdf second, each with a link.
            var response = await client.PostAsJsonAsync("/api/dashboard/GenerateReport", new { from = "2022-05-01", to = "2022-05-31", format = "csv,pdf", reportTypes = new[] { "Cases" } });
            var body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
            Assert.True((bool)body["dashboardDataSaved"]);
            // The link is an absolute URL, so a plain HttpClient fetches it rather than the test
            // server client.
            var csv = await new HttpClient().GetStringAsync((string)body["data"]![0]!["link"]);
            // Asking only for the Cases report type keeps the avoided-report figures out of the
            // CSV.
            Assert.Contains("\"Cases\",\"Qualified cases\",\"1\"", csv);
            Assert.DoesNotContain("Avoided", csv);
            Assert.StartsWith("%PDF", await new HttpClient().GetStringAsync((string)body["data"]![1]!["link"]));
            // The mail to the organisation names the PDF after the range, with dates written as
            // MM-dd-yyyy.
            Assert.Contains("PRMS_Report_05-01-2022_05-31-2022.pdf", (string)(await ApiFixture.Mails(org.Email))[0]["html"]);
            // Null reportTypes and no dates make the endpoint answer 500.
            Assert.Equal(500, (int)(await client.PostAsJsonAsync("/api/dashboard/GenerateReport", new { format = "pdf", reportTypes = (object)null })).StatusCode);
            var (_, admin) = _api.AddUser("admin");
            // The admin variant takes report types as numbers plus a list of organisation ids, and
            // returns files[].downloadUrl instead of data[].link.
            response = await admin.PostAsJsonAsync("/api/admin/dashboard/GenerateReport", new { from = "2022-05-01", to = "2022-05-31", format = "csv", reportTypes = new[] { 0 }, organizations = new[] { org.Id } });
            body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
            Assert.Contains("\"Test organization\",", await new HttpClient().GetStringAsync((string)body["files"]![0]!["downloadUrl"]));
            // The admin is new, so its report list holds exactly the one generation recorded just
            // now.
            Assert.Equal(1, (int)(await Get(admin, "/api/admin/dashboard/GetReports"))["data"]!["totalCount"]);
            Assert.Equal(500, (int)(await admin.PostAsJsonAsync("/api/admin/dashboard/GenerateReport", new { format = "csv", reportTypes = (object)null, organizations = new[] { org.Id } })).StatusCode);
        }

        [Fact]
        public async Task ReportRecordsAreTheCallersOwn()
        {
            var (org, client) = _api.AddUser("organization");
            var (other, _) = _api.AddUser("organization");
            var db = _api.Db();
            // Two records belong to the caller and one to another organisation, and all three
            // differ in name.
            var mine = new DashboardReport { UserId = org.Id, Name = "March figures" };
            var theirs = new DashboardReport { UserId = other.Id, Name = "March totals" };
            db.DashboardReports.AddRange(mine, theirs, new DashboardReport { UserId = org.Id, Name = "April figures" });
            db.SaveChanges();
            // searchTerm matches regardless of case ('march' finds 'March figures'), while the
            // other organisation's 'March totals' stays out because it is not the caller's.
            var page = (await Get(client, "/api/dashboard/GetReports?searchTerm=march&filterBy=2"))["data"]!;
            Assert.Equal((1, "March figures"), ((int)page["totalCount"], (string)page["items"]![0]!["name"]));
            var renamed = await client.PutAsJsonAsync("/api/dashboard/UpdateReportName", new { id = mine.Id, name = "Spring" });
            Assert.Equal(200, (int)renamed.StatusCode);
            // Deleting another organisation's record answers 404.
            Assert.Equal(404, (int)(await client.DeleteAsync($"/api/dashboard/DeleteReport/{theirs.Id}")).StatusCode);
            Assert.Equal(200, (int)(await client.DeleteAsync($"/api/dashboard/DeleteReport/{mine.Id}")).StatusCode);
            // With 'March figures' deleted, the caller's unfiltered list starts with 'April
            // figures'.
            Assert.Equal("April figures", (string)(await Get(client, "/api/dashboard/GetReports"))["data"]!["items"]![0]!["name"]);
        }
    }
}
