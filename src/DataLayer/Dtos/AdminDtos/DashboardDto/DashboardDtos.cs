/*
 * Data shapes for dashboards and reports. There are counts of reports and cases by stage, an admin
 * version that adds subscribers and payments, an id-and-label option for choosing organisations, a
 * report request and a rename request.
 */
using DataLayer.Enums;

namespace DataLayer.Dtos.AdminDtos.DashboardDto
{
    public class DashboardStatsDto
    {
        public int Reports { get; set; }
        public int AvoidedReports { get; set; }
        public int Cases { get; set; }
        public int QualifiedCases { get; set; }
        public int VerifiedCases { get; set; }
        public int ConvertedCases { get; set; }
        public int FinalizedCases { get; set; }
    }

    public class AdminDashboardStatsDto : DashboardStatsDto
    {
        public int Subscribers { get; set; }
        public int Payments { get; set; }
        public decimal PaymentsAmount { get; set; }
    }

    public class OrganizationOptionDto
    {
        public Guid Id { get; set; }
        public string Label { get; set; }
    }

    public class GenerateReportDto
    {
        /// <summary>
        /// The range, format and lists are taken as sent. Both lists start empty rather than null.
        /// </summary>
        public DateTime from { get; set; }
        public DateTime to { get; set; }
        public string format { get; set; }
        public List<ReportTypes> reportTypes { get; set; } = new();
        public List<Guid> organizations { get; set; } = new();
    }

    public class UpdateReportDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
