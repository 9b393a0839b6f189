/*
 * Stores uploaded report files in object storage and records each one against the caller's
 * organization. It can also mark a report as avoided or undo that. Avoid and Cancel both go
 * through SetAvoided, which writes the flag and the reason together, so cancelling also clears the
 * reason. The types sit in the global namespace rather than a BusinessLayer namespace.
 */
using BusinessLayer.ApiResponses;
using DataLayer.Dtos.ReportDto;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

public interface IReportService
{
    bool IsPdfFile(IFormFile file);
    Task<ResponseType> UploadReport(UploadReportDto uploadReportDto, string path, Guid userId);
    Task<ResponseType> Avoid(AvoidReportDto dto, Guid userId);
    Task<ResponseType> Cancel(Guid reportId);
}

public class ReportService : IReportService
{
    private readonly PrmsDbContext _context;
    private readonly IObjectStorageService _objectStorageService;

    public ReportService(PrmsDbContext context, IObjectStorageService objectStorageService)
    {
        _context = context;
        _objectStorageService = objectStorageService;
    }

    public bool IsPdfFile(IFormFile file)
    {
        // Checks only the extension, ignoring case, so report.PDF passes while a null file fails.
        // The file contents are never inspected.
        return string.Equals(Path.GetExtension(file?.FileName), ".pdf", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<ResponseType> UploadReport(UploadReportDto uploadReportDto, string path, Guid userId)
    {
        // The object is stored before the row is added. The Data of the storage result is cast to
        // string and kept as FilePath.
        var stored = await _objectStorageService.CreateObject(uploadReportDto.Report.FileName, uploadReportDto.Report, path, true);
        var report = new Report
        {
            UserId = await _context.GetOrganizationId(userId), UploadedBy = userId,
            FileName = uploadReportDto.Report.FileName, FilePath = (string)stored.Data
        };
        _context.Reports.Add(report);
        await _context.SaveChangesAsync();
        return new ApiResponse().response("Report uploaded successfully", new { report.Id, report.FileName, report.FilePath });
    }

    public async Task<ResponseType> Avoid(AvoidReportDto dto, Guid userId)
    {
        var organizationId = await _context.GetOrganizationId(userId);
        // A report of another organization comes back null, so SetAvoided answers 404 as it would
        // for a missing one.
        var report = await _context.Reports.FirstOrDefaultAsync(x => x.Id == dto.ReportId && x.UserId == organizationId);
        return await SetAvoided(report, true, dto.AvoidReason);
    }

    public async Task<ResponseType> Cancel(Guid reportId)
    {
        // Looked up by key alone. It passes null as the reason, which clears AvoidReason.
        return await SetAvoided(await _context.Reports.FindAsync(reportId), false, null);
    }

    private async Task<ResponseType> SetAvoided(Report report, bool avoided, string reason)
    {
        if (report == null)
        {
            return new ResponseType { StatusCode = 404, Title = "Report not found" };
        }
        report.IsAvoided = avoided;
        report.AvoidReason = reason;
        await _context.SaveChangesAsync();
        return new ApiResponse().response(avoided ? "Report avoided" : "Report avoid cancelled");
    }
}
