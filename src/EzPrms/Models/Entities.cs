/*
 * Entity classes for the database context: users with a system role and an optional custom role;
 * the reports they upload, with the cases and passengers read from them; placeholders positioned
 * on police and cover templates; finalised documents; packages and payments; and per-user
 * settings. Every CreatedAt defaults to the UTC time the object is built, and the dashboard counts
 * records by that field.
 */
using EzPrms.Configurations;

namespace EzPrms.Models
{
    public class UserRole
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class User
    {
        public Guid Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Password { get; set; }
        public UserStatuses Status { get; set; }
        public bool IsVerified { get; set; }
        /// <summary>
        /// The system role, whose Name is compared with organization and staff elsewhere in the
        /// code. RoleId and Role below hold a separate custom role.
        /// </summary>
        public Guid UserRoleId { get; set; }
        public UserRole userRole { get; set; }
        public Guid? RoleId { get; set; }
        public Role Role { get; set; }
        /// <summary>
        /// For a staff member, the organisation that created them. GetOrganizationId uses this to
        /// scope staff to that organisation's data.
        /// </summary>
        public Guid? CreatedBy { get; set; }
        public bool IsNewProfile { get; set; }
        public bool TwoFactorEmail { get; set; }
        public bool TwoFactorPhone { get; set; }
        public string Otp { get; set; }
        public DateTime? OtpExpiry { get; set; }
        public Guid? PackageId { get; set; }
        public Package Package { get; set; }
        public DateTime? PackageExpiry { get; set; }
        /// <summary>
        /// Set when the object is built, so new subscribers count on the UTC day their row was
        /// created.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class Role
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid CreatedBy { get; set; }
        public List<Permission> Permissions { get; set; } = new();
    }

    /// <summary>
    /// Links a role to one app service it may use; a role's Permissions list holds one row per
    /// service.
    /// </summary>
    public class Permission
    {
        public Guid Id { get; set; }
        public Guid RoleId { get; set; }
        public Guid AppServiceId { get; set; }
        public AppService AppService { get; set; }
    }

    public class AppService
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsAdmin { get; set; }
    }

    public class CaseType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Report
    {
        public Guid Id { get; set; }
        /// <summary>
        /// The owning organisation; dashboards filter reports by this field. UploadedBy is stored
        /// separately.
        /// </summary>
        public Guid UserId { get; set; }
        public Guid UploadedBy { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Avoided reports stay in the table; the dashboard counts them among Reports and again as
        /// avoided.
        /// </summary>
        public bool IsAvoided { get; set; }
        public string AvoidReason { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<Case> Cases { get; set; } = new();
    }

    public class Case
    {
        public Guid Id { get; set; }
        public Guid ReportId { get; set; }
        public Report Report { get; set; }
        public string CaseNo { get; set; }
        public string ClientName { get; set; }
        public DateTime? AccidentDate { get; set; }
        public Guid? CaseTypeId { get; set; }
        public CaseType CaseType { get; set; }
        /// <summary>
        /// Defaults to the text of an empty JSON object rather than null.
        /// </summary>
        public string Details { get; set; } = "{}";
        /// <summary>
        /// Defaults to Pending, the enum's first member; the dashboard counts only cases that are
        /// Qualified.
        /// </summary>
        public QualificationStatuses QualificationStatus { get; set; }
        public string QualificationMessage { get; set; }
        public VerificationStatuses VerificationStatus { get; set; }
        public Guid? VerifiedBy { get; set; }
        /// <summary>
        /// IsConverted and IsFinalized are each counted as their own dashboard figure.
        /// </summary>
        public bool IsConverted { get; set; }
        public bool IsFinalized { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<Passenger> Passengers { get; set; } = new();
    }

    public class Passenger
    {
        public Guid Id { get; set; }
        public Guid CaseId { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Qualification of a single passenger, kept apart from the case's QualificationStatus.
        /// </summary>
        public bool IsQualified { get; set; }
    }

    public class PlaceHolder
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Police and cover templates have the same shape, and each one owns its TemplateCoordinate
    /// rows.
    /// </summary>
    public class PoliceTemplate : ITemplate
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public List<TemplateCoordinate> Coordinates { get; set; } = new();
    }

    public class CoverTemplate : ITemplate
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public List<TemplateCoordinate> Coordinates { get; set; } = new();
    }

    /// <summary>
    /// Places a placeholder at X, Y on one page of a template. There is a nullable id for each
    /// template kind, so one table serves both.
    /// </summary>
    public class TemplateCoordinate
    {
        public Guid Id { get; set; }
        public Guid? PoliceTemplateId { get; set; }
        public Guid? CoverTemplateId { get; set; }
        public Guid PlaceHolderId { get; set; }
        public PlaceHolder PlaceHolder { get; set; }
        public int PageNo { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    public class MarketingLibrary : IStoredFile
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// A generated police report and cover letter for a case, or for one passenger of it when
    /// PassengerId is set. The report id is stored alongside the case id.
    /// </summary>
    public class FinalizedDocument
    {
        public Guid Id { get; set; }
        public Guid CaseId { get; set; }
        public Case Case { get; set; }
        public Guid ReportId { get; set; }
        public Report Report { get; set; }
        public Guid? PassengerId { get; set; }
        public string PoliceReportPath { get; set; }
        public string CoverLetterPath { get; set; }
        public Guid? MarketingLibraryId { get; set; }
        public string TemplateName { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class Package
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public int Days { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
    }

    public class Payment
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public User User { get; set; }
        public Guid PackageId { get; set; }
        public Package Package { get; set; }
        /// <summary>
        /// Summed into PaymentsAmount on the admin dashboard, but only for rows where IsPaid is
        /// true.
        /// </summary>
        public decimal Amount { get; set; }
        public string StripePaymentId { get; set; }
        public bool IsPaid { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class StripeSetting
    {
        public Guid Id { get; set; }
        public string PublishableKey { get; set; }
        public string SecretKey { get; set; }
    }

    /// <summary>
    /// PrinterPreferencesRepository keeps one row per user and overwrites all four settings on
    /// every save.
    /// </summary>
    public class PrinterPreference
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string PrinterName { get; set; }
        public string PaperSize { get; set; }
        public string Orientation { get; set; }
        public int Copies { get; set; }
    }

    public class DashboardReport
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Name { get; set; }
        public string Links { get; set; }
        public string ReportTypes { get; set; }
        public string Organizations { get; set; }
        public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    }
}
