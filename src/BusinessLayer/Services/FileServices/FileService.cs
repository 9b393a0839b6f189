/*
 * Manages the case workflow of uploaded reports. It lists reports, shows and edits cases and their
 * passengers, records qualification, verification and conversion, and finalizes cases into filled
 * PDFs. Nearly every case change goes through UpdateCase, which loads the case with its type and
 * passengers, runs a caller-supplied Action, saves, and answers the CaseView projection. Each edit
 * method therefore supplies only its mutation and any lookup that must succeed first. Finalizing
 * checks every requested case and template before storing anything, then fills both templates per
 * qualified passenger through TemplateFiller and records the storage keys as FinalizedDocument
 * rows.
 */
using System.Reflection;
using BusinessLayer.ApiResponses;
using BusinessLayer.Services.TemplateServices;
using DataLayer.Dtos.CaseDtos;
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BusinessLayer.Services.FileServices
{
    public interface IFileService
    {
        Task<ResponseType> GetAllFiles(Guid userId, int currentPage, int pageSize, string query, int filterBy, string uploadedFrom, string uploadedTo);
        Task<ResponseType> UpdateQualification(Guid caseId, UpdateQualificationDto updateQualificationDto, Guid userId);
        Task<ResponseType> ViewReportById(Guid reportId, int pageNo, int pageSize);
        Task<ResponseType> VerifyCase(Guid caseId, Guid userId);
        Task<ResponseType> ConvertCase(Guid caseId);
        Task<ResponseType> QualifyCase(Guid caseId, QualificationStatuses status, Guid userId, string message);
        Task<ResponseType> UpdateCaseType(Guid caseId, UpdateCaseTypeDto updateCaseTypeDto);
        Task<ResponseType> UpdatePassenger(Guid caseId, UpdatePassengerDto passengerDto);
        Task<ResponseType> AddNewPassenger(AddNewPassengerDto addNewPassengerDto);
        Task<ResponseType> RemovePassenger(Guid caseId, RemovePassengerDto passengerDto);
        Task<ResponseType> ViewCaseById(Guid caseId);
        Task<ResponseType> ViewReportForNewCaseById(Guid reportId);
        Task<ResponseType> FinalizeCase(List<FinalizeCaseDto2> finalizedCaseDto);
        Task<ResponseType> FinalizeBulkCases(List<FinalizeBulkDto2> finalizeBulkDto);
        Task<ResponseType> UpdateCaseDetails(Guid caseId, JObject caseData);
        Task<ResponseType> AddManualCase(AddMannualCaseDto dto);
    }

    public class FileService : IFileService
    {
        // Case columns that update-case-details writes besides the Details JSON.
        private static readonly string[] DetailColumns = { nameof(Case.CaseNo), nameof(Case.ClientName), nameof(Case.AccidentDate) };
        private readonly PrmsDbContext _context;
        private readonly IObjectStorageService _objectStorageService;

        public FileService(PrmsDbContext context, IObjectStorageService objectStorageService)
        {
            _context = context;
            _objectStorageService = objectStorageService;
        }

        public async Task<ResponseType> GetAllFiles(Guid userId, int currentPage, int pageSize, string query, int filterBy, string uploadedFrom, string uploadedTo)
        {
            var organizationId = await _context.GetOrganizationId(userId);
            // Only reports owned by the caller's organisation id are listed.
            var reports = _context.Reports.Where(x => x.UserId == organizationId);
            if (!string.IsNullOrEmpty(query))
            {
                // The search is a case-insensitive substring match on the file name; an empty or
                // null query skips it.
                reports = reports.Where(x => x.FileName.ToLower().Contains(query.ToLower()));
            }
            // A date string that is empty or can't be parsed is ignored rather than rejected.
            if (DateTime.TryParse(uploadedFrom, out var from))
            {
                reports = reports.Where(x => x.CreatedAt >= from.Date);
            }
            if (DateTime.TryParse(uploadedTo, out var to))
            {
                // Both bounds drop any time of day. The upper bound is exclusive at the following
                // midnight, so a to-date of day D keeps everything uploaded during D.
                reports = reports.Where(x => x.CreatedAt < to.Date.AddDays(1));
            }
            // filterBy 1 sorts oldest first, 2 by file name A to Z, 3 by file name Z to A. Any
            // other value, including 0, sorts newest first.
            reports = filterBy switch
            {
                1 => reports.OrderBy(x => x.CreatedAt),
                2 => reports.OrderBy(x => x.FileName),
                3 => reports.OrderByDescending(x => x.FileName),
                _ => reports.OrderByDescending(x => x.CreatedAt)
            };
            // Pages are zero-based: currentPage 3 with pageSize 25 skips 75 reports. CaseCount is
            // computed inside the query.
            var items = await reports.Skip(currentPage * pageSize).Take(pageSize).Select(x => new
            {
                x.Id, x.FileName, x.IsAvoided, x.AvoidReason, x.UploadedBy, x.CreatedAt, CaseCount = x.Cases.Count
            }).ToListAsync();
            // TotalCount counts the filtered reports across all pages, not just this page.
            return new ApiResponse().response("Reports", new { TotalCount = await reports.CountAsync(), Items = items });
        }

        public async Task<ResponseType> ViewReportById(Guid reportId, int pageNo, int pageSize)
        {
            var report = await _context.Reports.FindAsync(reportId);
            if (report == null)
            {
                return NotFound("Report");
            }
            // The report's cases come oldest first, with type and passengers loaded for CaseView.
            var cases = _context.Cases.Include(x => x.CaseType).Include(x => x.Passengers).Where(x => x.ReportId == reportId).OrderBy(x => x.CreatedAt);
            // CaseView runs in memory after the page is fetched, because it parses the Details
            // JSON.
            var items = (await cases.Skip(pageNo * pageSize).Take(pageSize).ToListAsync()).Select(CaseView).ToList();
            return new ApiResponse().response("Report", new
            {
                report.Id, report.FileName, report.IsAvoided, report.AvoidReason, report.CreatedAt, TotalCount = await cases.CountAsync(), Items = items
            });
        }

        public async Task<ResponseType> ViewReportForNewCaseById(Guid reportId)
        {
            var report = await _context.Reports.FindAsync(reportId);
            if (report == null)
            {
                return NotFound("Report");
            }
            // Only this view returns a link to the uploaded report file. GetObject gets 30 here,
            // where the other views pass 60.
            var url = await _objectStorageService.GetObject(report.FilePath, 30);
            return new ApiResponse().response("Report", new { report.Id, report.FileName, report.IsAvoided, Url = url });
        }

        public async Task<ResponseType> ViewCaseById(Guid caseId)
        {
            // A no-op change reuses UpdateCase for the load, the 404 and the projection; the save
            // has nothing to write.
            return await UpdateCase(caseId, _ => { }, "Case");
        }

        public async Task<ResponseType> AddManualCase(AddMannualCaseDto dto)
        {
            // Only the report's existence is checked; CaseTypeId is stored as given.
            if (!await _context.Reports.AnyAsync(x => x.Id == dto.ReportId))
            {
                return NotFound("Report");
            }
            var caseItem = new Case
            {
                ReportId = dto.ReportId, CaseNo = dto.CaseNo, ClientName = dto.ClientName, AccidentDate = dto.AccidentDate, CaseTypeId = dto.CaseTypeId,
                Passengers = dto.Passengers.Select(x => new Passenger { Name = x.Name, Address = x.Address, Phone = x.Phone }).ToList()
            };
            _context.Cases.Add(caseItem);
            // The case is saved first and then reloaded through UpdateCase, so the answer includes
            // the CaseType navigation and the stored passengers.
            await _context.SaveChangesAsync();
            return await UpdateCase(caseItem.Id, _ => { }, "Case added");
        }

        public async Task<ResponseType> UpdateCaseDetails(Guid caseId, JObject caseData)
        {
            return await UpdateCase(caseId, x =>
            {
                // Existing details are merged, not replaced: keys absent from caseData keep their
                // values, and a null Details starts as an empty object.
                var details = JObject.Parse(x.Details ?? "{}");
                foreach (var property in caseData.Properties())
                {
                    // Every property lands in Details under its name as sent, including properties
                    // that also update a column.
                    details[property.Name] = property.Value;
                    // The column match ignores case, so clientName or CLIENTNAME both reach
                    // ClientName. DetailColumns then limits writes to CaseNo, ClientName and
                    // AccidentDate, so a key such as IsFinalized stays in Details only.
                    var column = typeof(Case).GetProperty(property.Name, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    if (column != null && DetailColumns.Contains(column.Name))
                    {
                        // ToObject converts the JSON value to the property's type. A value that
                        // can't convert throws inside the change, before the save, so nothing is
                        // written.
                        column.SetValue(x, property.Value.ToObject(column.PropertyType));
                    }
                }
                x.Details = details.ToString(Formatting.None);
            }, "Case details updated");
        }

        public async Task<ResponseType> UpdateCaseType(Guid caseId, UpdateCaseTypeDto updateCaseTypeDto)
        {
            // The case type is checked before the case is loaded, so an unknown type id is 404
            // even when the case id is also unknown.
            var caseType = await _context.CaseTypes.FindAsync(updateCaseTypeDto.CaseTypeId);
            if (caseType == null)
            {
                return NotFound("Case type");
            }
            return await UpdateCase(caseId, x => x.CaseType = caseType, "Case type updated");
        }

        public async Task<ResponseType> AddNewPassenger(AddNewPassengerDto addNewPassengerDto)
        {
            // The new passenger joins the loaded collection of the tracked case, so the save in
            // UpdateCase inserts it under this case.
            return await UpdateCase(addNewPassengerDto.CaseId, x => x.Passengers.Add(new Passenger
            {
                Name = addNewPassengerDto.Name, Address = addNewPassengerDto.Address, Phone = addNewPassengerDto.Phone
            }), "Passenger added");
        }

        public async Task<ResponseType> UpdatePassenger(Guid caseId, UpdatePassengerDto passengerDto)
        {
            // The passenger must belong to the given case; an id from another case is 404.
            var passenger = await _context.Passengers.FirstOrDefaultAsync(x => x.Id == passengerDto.PassengerId && x.CaseId == caseId);
            if (passenger == null)
            {
                return NotFound("Passenger");
            }
            // The change ignores its case argument. The passenger was loaded by the same context
            // and is the tracked instance, so the save in UpdateCase writes these fields and the
            // case view shows them.
            return await UpdateCase(caseId, _ =>
            {
                passenger.Name = passengerDto.Name;
                passenger.Address = passengerDto.Address;
                passenger.Phone = passengerDto.Phone;
            }, "Passenger updated");
        }

        public async Task<ResponseType> RemovePassenger(Guid caseId, RemovePassengerDto passengerDto)
        {
            var passenger = await _context.Passengers.FirstOrDefaultAsync(x => x.Id == passengerDto.PassengerId && x.CaseId == caseId);
            if (passenger == null)
            {
                return NotFound("Passenger");
            }
            // Removing the tracked passenger from the loaded collection is what the save in
            // UpdateCase acts on.
            return await UpdateCase(caseId, x => x.Passengers.Remove(passenger), "Passenger removed");
        }

        public async Task<ResponseType> QualifyCase(Guid caseId, QualificationStatuses status, Guid userId, string message)
        {
            // Status and message are overwritten together, so a null message clears any earlier
            // one.
            return await UpdateCase(caseId, x =>
            {
                x.QualificationStatus = status;
                x.QualificationMessage = message;
            }, "Case qualification updated");
        }

        public async Task<ResponseType> UpdateQualification(Guid caseId, UpdateQualificationDto updateQualificationDto, Guid userId)
        {
            // Every passenger's flag is rewritten: listed ids become qualified and all other
            // passengers of the case become unqualified. An empty list unqualifies everyone, and
            // ids from other cases are ignored.
            return await UpdateCase(caseId, x => x.Passengers.ForEach(p => p.IsQualified = updateQualificationDto.QualifiedPassengerIds.Contains(p.Id)),
                "Passenger qualification updated");
        }

        public async Task<ResponseType> VerifyCase(Guid caseId, Guid userId)
        {
            // The verifying user's id is recorded with the status; calling this again overwrites
            // VerifiedBy.
            return await UpdateCase(caseId, x =>
            {
                x.VerificationStatus = VerificationStatuses.Verified;
                x.VerifiedBy = userId;
            }, "Case verified");
        }

        public async Task<ResponseType> ConvertCase(Guid caseId)
        {
            return await UpdateCase(caseId, x => x.IsConverted = true, "Case converted");
        }

        /// <summary>
        /// Expands each report entry into one finalize request per Qualified case, each using that
        /// entry's templates and marketing item.
        /// </summary>
        public async Task<ResponseType> FinalizeBulkCases(List<FinalizeBulkDto2> finalizeBulkDto)
        {
            var cases = new List<FinalizeCaseDto2>();
            foreach (var dto in finalizeBulkDto)
            {
                // One unknown report stops the whole batch with 404 before anything is finalized.
                if (!await _context.Reports.AnyAsync(x => x.Id == dto.ReportId))
                {
                    return NotFound("Report");
                }
                // Only cases whose QualificationStatus is Qualified are taken. A report with none
                // adds nothing, and an all-empty batch reaches FinalizeCase as an empty list,
                // which saves nothing and answers 0.
                cases.AddRange(await _context.Cases.Where(x => x.ReportId == dto.ReportId && x.QualificationStatus == QualificationStatuses.Qualified)
                    .Select(x => new FinalizeCaseDto2
                    {
                        CaseId = x.Id, PoliceTemplateId = dto.PoliceTemplateId, CoverTemplateId = dto.CoverTemplateId, MarketingLibraryId = dto.MarketingLibraryId
                    }).ToListAsync());
            }
            return await FinalizeCase(cases);
        }

        // Fills the police and cover templates for each qualified passenger of each case (once for the case when none
        // qualifies), stores both PDFs and records them. Every case and template is checked before anything is stored.
        public async Task<ResponseType> FinalizeCase(List<FinalizeCaseDto2> finalizedCaseDto)
        {
            // The first loop only checks and collects, so a bad entry anywhere returns 404 before
            // any PDF is stored or any row is added.
            var jobs = new List<(Case Case, PoliceTemplate Police, CoverTemplate Cover, Guid? MarketingLibraryId)>();
            foreach (var dto in finalizedCaseDto)
            {
                var caseItem = await _context.Cases.Include(x => x.Passengers).FirstOrDefaultAsync(x => x.Id == dto.CaseId);
                var police = await _context.PoliceTemplates.Include(x => x.Coordinates).ThenInclude(x => x.PlaceHolder).FirstOrDefaultAsync(x => x.Id == dto.PoliceTemplateId);
                var cover = await _context.CoverTemplates.Include(x => x.Coordinates).ThenInclude(x => x.PlaceHolder).FirstOrDefaultAsync(x => x.Id == dto.CoverTemplateId);
                // The marketing library item is checked only when an id is given.
                if (caseItem == null || police == null || cover == null
                    || dto.MarketingLibraryId.HasValue && !await _context.MarketingLibraries.AnyAsync(x => x.Id == dto.MarketingLibraryId))
                {
                    return NotFound("Case, template or marketing library item");
                }
                jobs.Add((caseItem, police, cover, dto.MarketingLibraryId));
            }
            foreach (var (caseItem, police, cover, marketingLibraryId) in jobs)
            {
                var qualified = caseItem.Passengers.Where(x => x.IsQualified).ToList();
                // With no qualified passenger, a list holding just null is used, which gives one
                // case-level document. For example, three passengers with two qualified give two
                // documents and four PDFs; none qualified gives one document and two PDFs.
                foreach (var passenger in qualified.Count > 0 ? qualified : new List<Passenger> { null })
                {
                    _context.FinalizedDocuments.Add(new FinalizedDocument
                    {
                        CaseId = caseItem.Id, ReportId = caseItem.ReportId, PassengerId = passenger?.Id, MarketingLibraryId = marketingLibraryId,
                        TemplateName = police.Name,
                        PoliceReportPath = await FillAndStore(police.FilePath, police.Coordinates, caseItem, passenger, "police-report"),
                        CoverLetterPath = await FillAndStore(cover.FilePath, cover.Coordinates, caseItem, passenger, "cover-letter")
                    });
                }
                // The flag is set on the tracked case, so the single save below writes it together
                // with the documents.
                caseItem.IsFinalized = true;
            }
            // All rows and flags go in one save, after every PDF has been stored.
            await _context.SaveChangesAsync();
            // FinalizedCases counts cases, not documents.
            return new ApiResponse().response("Cases finalized", new { FinalizedCases = jobs.Count });
        }

        private async Task<string> FillAndStore(string templatePath, List<TemplateCoordinate> coordinates, Case caseItem, Passenger passenger, string name)
        {
            // A fresh GUID per file keeps keys unique; name only labels the kind of document.
            var key = $"finalized-documents/{Guid.NewGuid()}_{name}.pdf";
            await _objectStorageService.CreateObject(key, await TemplateFiller.Fill(_objectStorageService, templatePath, coordinates, caseItem, passenger), "application/pdf");
            return key;
        }

        // Loads the case, applies the change, saves, and answers the case as it is now.
        private async Task<ResponseType> UpdateCase(Guid caseId, Action<Case> change, string title)
        {
            // Type and passengers are loaded so the change can use them and CaseView can show
            // them.
            var caseItem = await _context.Cases.Include(x => x.CaseType).Include(x => x.Passengers).FirstOrDefaultAsync(x => x.Id == caseId);
            if (caseItem == null)
            {
                return NotFound("Case");
            }
            // A change that throws stops here, before the save, so nothing is written.
            change(caseItem);
            await _context.SaveChangesAsync();
            return new ApiResponse().response(title, CaseView(caseItem));
        }

        /// <summary>
        /// Details is returned as parsed JSON rather than as a string, and is an empty object when
        /// null. CaseType is null when no type is loaded.
        /// </summary>
        private static object CaseView(Case x)
        {
            return new
            {
                x.Id, x.ReportId, x.CaseNo, x.ClientName, x.AccidentDate, x.CaseTypeId, CaseType = x.CaseType?.Name, Details = JObject.Parse(x.Details ?? "{}"),
                x.QualificationStatus, x.QualificationMessage, x.VerificationStatus, x.VerifiedBy, x.IsConverted, x.IsFinalized, x.CreatedAt,
                Passengers = x.Passengers.Select(p => new { p.Id, p.Name, p.Address, p.Phone, p.IsQualified })
            };
        }

        /// <summary>
        /// The title is the subject followed by "not found", for example "Passenger not found".
        /// </summary>
        private static ResponseType NotFound(string what)
        {
            return new ResponseType { StatusCode = 404, Title = what + " not found" };
        }
    }
}
