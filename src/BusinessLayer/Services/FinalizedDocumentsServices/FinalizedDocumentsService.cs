/*
 * Lists, downloads and exports the finalized documents that case finalizing produced. Listing goes
 * through Documents, which scopes FinalizedDocument rows to the caller's organisation by their
 * report and filters them by file name. Downloading goes through Keys, which turns matching rows
 * into (kind, storage key) pairs for police reports, cover letters and linked marketing files. A
 * single download answers one URL per key, and a bulk download merges every key's PDF into one
 * newly stored file. The export builds a quoted CSV of a report's cases and passengers.
 */
using System.Text;
using BusinessLayer.ApiResponses;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;

namespace BusinessLayer.Services.FinalizedDocumentsServices
{
    public interface IFinalizedDocumentsService
    {
        Task<ResponseType> GetAllFinalizedDocuments(Guid userId, int pageNo, int pageSize, string fileName, DateTime? finalizedDate, string templateName);
        Task<ResponseType> GetAllFinalizedIndividualDocuments(Guid userId, int pageNo, int pageSize, string fileName);
        Task<ResponseType> DownlaodSingleFile(Guid caseId, string type);
        Task<ResponseType> DownloadBulkDocuments(Guid reportId, string type);
        Task<ResponseType> ExportExcellData(Guid reportId);
    }

    public class FinalizedDocumentsService : IFinalizedDocumentsService
    {
        private readonly PrmsDbContext _context;
        private readonly IObjectStorageService _storage;

        public FinalizedDocumentsService(PrmsDbContext context, IObjectStorageService storage)
        {
            _context = context;
            _storage = storage;
        }

        // The organisation's finalized reports: one item a report, newest finalizing first.
        public async Task<ResponseType> GetAllFinalizedDocuments(Guid userId, int pageNo, int pageSize, string fileName, DateTime? finalizedDate, string templateName)
        {
            var documents = await Documents(userId, fileName);
            if (finalizedDate.HasValue)
            {
                // The day filter keeps rows from midnight of the given date up to, but not
                // including, the next midnight; any time on finalizedDate is dropped.
                documents = documents.Where(x => x.CreatedAt >= finalizedDate.Value.Date && x.CreatedAt < finalizedDate.Value.Date.AddDays(1));
            }
            if (!string.IsNullOrEmpty(templateName))
            {
                // A case-insensitive substring match on the template name recorded with each
                // document.
                documents = documents.Where(x => x.TemplateName.ToLower().Contains(templateName.ToLower()));
            }
            // Rows group into one item per report. DocumentCount is the number of documents the
            // report has and FinalizedAt is the newest CreatedAt. When a report's documents used
            // different templates, TemplateName is the greatest name in the database's ordering.
            var reports = documents.GroupBy(x => new { x.ReportId, x.Report.FileName })
                .Select(g => new { g.Key.ReportId, g.Key.FileName, TemplateName = g.Max(x => x.TemplateName), DocumentCount = g.Count(), FinalizedAt = g.Max(x => x.CreatedAt) });
            // Zero-based paging is applied after grouping, so pageSize counts reports, not
            // documents.
            var items = await reports.OrderByDescending(x => x.FinalizedAt).Skip(pageNo * pageSize).Take(pageSize).ToListAsync();
            return new ApiResponse().response("Finalized documents", new { TotalCount = await reports.CountAsync(), Items = items });
        }

        public async Task<ResponseType> GetAllFinalizedIndividualDocuments(Guid userId, int pageNo, int pageSize, string fileName)
        {
            var documents = await Documents(userId, fileName);
            // Zero-based paging with one item per document, newest first, carrying the case,
            // passenger and report it belongs to.
            var items = await documents.OrderByDescending(x => x.CreatedAt).Skip(pageNo * pageSize).Take(pageSize)
                .Select(x => new { x.Id, x.CaseId, x.Case.CaseNo, x.Case.ClientName, x.PassengerId, x.ReportId, x.Report.FileName, x.TemplateName, x.CreatedAt })
                .ToListAsync();
            return new ApiResponse().response("Finalized documents", new { TotalCount = await documents.CountAsync(), Items = items });
        }

        public async Task<ResponseType> DownlaodSingleFile(Guid caseId, string type)
        {
            // With no type, each document gives up to three keys; for example, a case with two
            // documents and no marketing item gives four URLs.
            var keys = await Keys(x => x.CaseId == caseId, type);
            if (keys.Count == 0)
            {
                return new ResponseType { StatusCode = 404, Title = "No finalized documents found" };
            }
            var urls = new List<object>();
            foreach (var (kind, key) in keys)
            {
                // The file name is the last segment of the storage key.
                urls.Add(new { Type = kind, FileName = Path.GetFileName(key), Url = await _storage.GetObject(key, 60) });
            }
            return new ApiResponse().response("Documents", urls);
        }

        // Merges the report's documents of the type into one stored PDF.
        public async Task<ResponseType> DownloadBulkDocuments(Guid reportId, string type)
        {
            // Keys come in document creation order, with police, cover and marketing inside each
            // document, and the merged PDF keeps that page order.
            var keys = await Keys(x => x.ReportId == reportId, type);
            if (keys.Count == 0)
            {
                return new ResponseType { StatusCode = 404, Title = "No finalized documents found" };
            }
            var merged = new PdfDocument();
            foreach (var (_, key) in keys)
            {
                var loaded = new PdfLoadedDocument(await _storage.ReadObject(key));
                // Imports pages 0 through Count-1, which is every page of each source document.
                merged.ImportPageRange(loaded, 0, loaded.Pages.Count - 1);
            }
            using var stream = new MemoryStream();
            merged.Save(stream);
            // The path sits under the report id. A null type is written as "all", and a fresh GUID
            // keeps every merge in its own file.
            var path = $"finalized-documents/{reportId}/{type ?? "all"}_{Guid.NewGuid():N}.pdf";
            await _storage.CreateObject(path, stream.ToArray(), "application/pdf");
            return new ApiResponse().response("Documents merged", new { Url = await _storage.GetObject(path, 60) });
        }

        public async Task<ResponseType> ExportExcellData(Guid reportId)
        {
            // Cases are loaded with their passengers and case type, so every row can be built
            // without further queries.
            var report = await _context.Reports.Include(x => x.Cases).ThenInclude(x => x.Passengers).Include(x => x.Cases).ThenInclude(x => x.CaseType)
                .FirstOrDefaultAsync(x => x.Id == reportId);
            if (report == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Report not found" };
            }
            var csv = new StringBuilder("File Name,Case No,Client Name,Accident Date,Case Type,Qualification,Verification,Finalized,Passenger Name,Passenger Address,Passenger Phone,Passenger Qualified\n");
            foreach (var caseItem in report.Cases.OrderBy(x => x.CreatedAt))
            {
                // A case without passengers still gets one row. The empty Passenger used for it
                // has Guid.Empty as its id, which leaves the qualified column blank.
                foreach (var passenger in caseItem.Passengers.DefaultIfEmpty(new Passenger()))
                {
                    // AccidentDate is written as yyyy-MM-dd; status and flag values use their
                    // ToString text.
                    var values = new object[] { report.FileName, caseItem.CaseNo, caseItem.ClientName, caseItem.AccidentDate?.ToString("yyyy-MM-dd"), caseItem.CaseType?.Name,
                        caseItem.QualificationStatus, caseItem.VerificationStatus, caseItem.IsFinalized, passenger.Name, passenger.Address, passenger.Phone,
                        passenger.Id == Guid.Empty ? null : passenger.IsQualified };
                    // Every field is quoted and inner quotes are doubled, so He said "hi" becomes
                    // "He said ""hi"""; a null becomes "". Data rows end with AppendLine's
                    // newline, while the header ends with \n.
                    csv.AppendLine(string.Join(",", values.Select(x => "\"" + x?.ToString().Replace("\"", "\"\"") + "\"")));
                }
            }
            // The CSV goes back as text in the response and is not stored.
            return new ApiResponse().response("Exported", csv.ToString());
        }

        private async Task<IQueryable<FinalizedDocument>> Documents(Guid userId, string fileName)
        {
            var organizationId = await _context.GetOrganizationId(userId);
            // Documents are scoped through their report's owner, which must equal the organisation
            // id resolved for the caller.
            var documents = _context.FinalizedDocuments.Where(x => x.Report.UserId == organizationId);
            // The file name filter is a case-insensitive substring match on the report's file
            // name; an empty or null name skips it.
            return string.IsNullOrEmpty(fileName) ? documents : documents.Where(x => x.Report.FileName.ToLower().Contains(fileName.ToLower()));
        }

        // The storage keys of the matching documents; type "police", "cover" or "marketing" picks one kind, none picks all.
        private async Task<List<(string, string)>> Keys(System.Linq.Expressions.Expression<Func<FinalizedDocument, bool>> filter, string type)
        {
            // The marketing file path is looked up by MarketingLibraryId in the same query, and is
            // null when no item is linked.
            var documents = await _context.FinalizedDocuments.Where(filter).OrderBy(x => x.CreatedAt)
                .Select(x => new { x.PoliceReportPath, x.CoverLetterPath, Marketing = _context.MarketingLibraries.Where(m => m.Id == x.MarketingLibraryId).Select(m => m.FilePath).FirstOrDefault() })
                .ToListAsync();
            // Null paths are dropped. A kind matches when the type starts with it, ignoring case:
            // Police or police-report picks police, cover-letter picks cover, and an empty or null
            // type keeps all kinds.
            return documents.SelectMany(x => new[] { ("police", x.PoliceReportPath), ("cover", x.CoverLetterPath), ("marketing", x.Marketing) })
                .Where(x => x.Item2 != null && (string.IsNullOrEmpty(type) || type.StartsWith(x.Item1, StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }
}
