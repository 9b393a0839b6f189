/*
 * Searches one organisation's cases a page at a time. The caller's user id becomes an organisation
 * id, and each filter that was given narrows a single query over the cases whose report belongs to
 * that id. The answer holds one page of rows and a count over all matches. A filter that is empty
 * or fails to parse is skipped rather than rejected, so a bad date or status widens the search
 * instead of failing it.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace BusinessLayer.Services.SearchCaseServices
{
    public interface ISearchCaseService
    {
        Task<ResponseType> GetAllCases(Guid userId, int pageNo, int pageSize, string clientName, string accidentDateFrom, string accidentDateTo,
            string qualificationStatus, string verificationStatus, string fileName, string caseNo);
    }

    public class SearchCaseService : ISearchCaseService
    {
        private readonly PrmsDbContext _context;

        public SearchCaseService(PrmsDbContext context)
        {
            _context = context;
        }

        public async Task<ResponseType> GetAllCases(Guid userId, int pageNo, int pageSize, string clientName, string accidentDateFrom, string accidentDateTo,
            string qualificationStatus, string verificationStatus, string fileName, string caseNo)
        {
            var organizationId = await _context.GetOrganizationId(userId);
            // Every later filter is added on top of this one, so no filter can reach cases outside
            // the caller's organisation.
            var cases = _context.Cases.Where(x => x.Report.UserId == organizationId);
            if (!string.IsNullOrEmpty(clientName))
            {
                cases = cases.Where(x => x.ClientName.ToLower().Contains(clientName.ToLower()));
            }
            // Both date bounds work on whole days. A from value of day D keeps accidents at or
            // after midnight of D, and a to value of day D keeps those before midnight of D+1, so
            // the end day is fully included.
            if (DateTime.TryParse(accidentDateFrom, out var from))
            {
                cases = cases.Where(x => x.AccidentDate >= from.Date);
            }
            if (DateTime.TryParse(accidentDateTo, out var to))
            {
                cases = cases.Where(x => x.AccidentDate < to.Date.AddDays(1));
            }
            // Status names parse ignoring case. An unknown name leaves that status unfiltered
            // instead of matching nothing.
            if (Enum.TryParse<QualificationStatuses>(qualificationStatus, true, out var qualification))
            {
                cases = cases.Where(x => x.QualificationStatus == qualification);
            }
            if (Enum.TryParse<VerificationStatuses>(verificationStatus, true, out var verification))
            {
                cases = cases.Where(x => x.VerificationStatus == verification);
            }
            if (!string.IsNullOrEmpty(fileName))
            {
                cases = cases.Where(x => x.Report.FileName.ToLower().Contains(fileName.ToLower()));
            }
            if (!string.IsNullOrEmpty(caseNo))
            {
                cases = cases.Where(x => x.CaseNo.ToLower().Contains(caseNo.ToLower()));
            }
            // pageNo starts at zero, so page 2 with size 10 skips 20 rows. Rows come
            // newest-created first.
            var items = await cases.OrderByDescending(x => x.CreatedAt).Skip(pageNo * pageSize).Take(pageSize).Select(x => new
            {
                x.Id, x.ReportId, x.Report.FileName, x.CaseNo, x.ClientName, x.AccidentDate, CaseType = x.CaseType.Name, x.QualificationStatus,
                x.VerificationStatus, x.IsConverted, x.IsFinalized, x.CreatedAt
            }).ToListAsync();
            // The count runs as a second query on the filtered but unpaged query, so TotalCount
            // covers every match and not only this page.
            return new ApiResponse().response("Cases", new { TotalCount = await cases.CountAsync(), Items = items });
        }
    }
}
