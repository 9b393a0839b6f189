/*
 * Loads the records a dashboard needs for a period and counts them, either over the whole period
 * or day by day as CSV. Load works out the period, then fills each list with one query through In.
 * Only the admin path fills Subscribers and Payments. Count and CountsCsv then work on the loaded
 * lists in memory, so they need a DashboardData returned by Load.
 */
using System.Text;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.DashboardRepo
{
    // The records of one organisation (or all) created in a period; the admin side adds subscribers and payments.
    public class DashboardData
    {
        /// <summary>
        /// UTC midnight of the first day counted, or null for no lower bound. In reads it from this
        /// instance, so it is set before any query is built.
        /// </summary>
        public DateTime? Start { get; set; }
        /// <summary>
        /// Exclusive upper bound at a UTC midnight; null means the period has no upper bound.
        /// </summary>
        public DateTime? End { get; set; }
        public List<Report> Reports { get; set; }
        public List<Case> Cases { get; set; }
        /// <summary>
        /// Organisation accounts created in the period; filled only on the admin path.
        /// </summary>
        public List<User> Subscribers { get; set; }
        /// <summary>
        /// Stays null on the non-admin path. Count tests this list to choose between
        /// DashboardStatsDto and AdminDashboardStatsDto.
        /// </summary>
        public List<Payment> Payments { get; set; }

        // The period runs from Start to End (exclusive) in UTC days; no type and no dates mean all time.
        public static async Task<DashboardData> Load(PrmsDbContext context, string type, DateTime? from, DateTime? to, Guid? organization, bool admin)
        {
            // Periods are built on UTC calendar days, so each day boundary is UTC midnight, not
            // local midnight.
            var today = DateTime.UtcNow.Date;
            // Weeks start on Sunday because DayOfWeek counts Sunday as 0. On a Wednesday (3), week
            // is three days back, so weekly runs from that Sunday to the next one.
            var week = today.AddDays(-(int)today.DayOfWeek);
            // First day of the current month. Monthly ends at the first of the next month, and
            // lastmonth runs from the first of the previous month up to this date.
            var month = new DateTime(today.Year, today.Month, 1);
            (DateTime? Start, DateTime? End) period = type?.ToLower() switch
            {
                "daily" => (today, today.AddDays(1)),
                "yesterday" => (today.AddDays(-1), today),
                "weekly" => (week, week.AddDays(7)),
                "lastweek" => (week.AddDays(-7), week),
                "monthly" => (month, month.AddMonths(1)),
                "lastmonth" => (month.AddMonths(-1), month),
                _ => (from?.Date, to?.Date.AddDays(1))
            };
            // In a custom range the to day is inclusive: to?.Date.AddDays(1) moves End to the
            // following midnight, so records at any time that day count. A type missing from the
            // list, in any letter case, also falls to this branch.
            var data = new DashboardData { Start = period.Start, End = period.End };
            // A null organization matches every row; otherwise only reports whose UserId is that
            // organisation are kept.
            data.Reports = await data.In(context.Reports.Where(x => organization == null || x.UserId == organization)).ToListAsync();
            // Cases belong to an organisation through their report's UserId. Each case is filtered
            // by its own CreatedAt, not by its report's.
            data.Cases = await data.In(context.Cases.Where(x => organization == null || x.Report.UserId == organization)).ToListAsync();
            if (admin)
            {
                // Subscribers are organisation accounts found by role name, narrowed to the one
                // organisation when an id is given.
                data.Subscribers = await data.In(context.Users.Where(x => x.userRole.Name == "organization" && (organization == null || x.Id == organization))).ToListAsync();
                // Only paid payments are loaded, so unpaid ones never reach the payment count or
                // the amount sum.
                data.Payments = await data.In(context.Payments.Where(x => x.IsPaid && (organization == null || x.UserId == organization))).ToListAsync();
            }
            return data;
        }

        /// <summary>
        /// Applies the period to any entity by reading its CreatedAt column by name. T must
        /// therefore map a DateTime property called CreatedAt, or the query fails when it is
        /// translated.
        /// </summary>
        private IQueryable<T> In<T>(IQueryable<T> query)
        {
            return query.Where(x => (Start == null || EF.Property<DateTime>(x, "CreatedAt") >= Start) && (End == null || EF.Property<DateTime>(x, "CreatedAt") < End));
        }

        // The counts of the whole period, or of one day of it.
        public DashboardStatsDto Count(DateTime? day = null)
        {
            // Compares each record's UTC date with day; when no day is given, every record passes.
            bool On(DateTime at) => day == null || at.Date == day;
            // Built as a list once because the five counts below all read it.
            var cases = Cases.Where(x => On(x.CreatedAt)).ToList();
            // Null when Load ran without admin, which selects the plain DashboardStatsDto below.
            var payments = Payments?.Where(x => On(x.CreatedAt)).ToList();
            var stats = payments == null ? new DashboardStatsDto() : new AdminDashboardStatsDto
            {
                Subscribers = Subscribers.Count(x => On(x.CreatedAt)),
                Payments = payments.Count,
                PaymentsAmount = payments.Sum(x => x.Amount)
            };
            // The report and case counts are set after the stats type is chosen, so both types
            // fill them the same way.
            stats.Reports = Reports.Count(x => On(x.CreatedAt));
            // Avoided reports are a subset of Reports, counted on each report's own creation day.
            stats.AvoidedReports = Reports.Count(x => x.IsAvoided && On(x.CreatedAt));
            stats.Cases = cases.Count;
            stats.QualifiedCases = cases.Count(x => x.QualificationStatus == QualificationStatuses.Qualified);
            stats.VerifiedCases = cases.Count(x => x.VerificationStatus == VerificationStatuses.Verified);
            stats.ConvertedCases = cases.Count(x => x.IsConverted);
            stats.FinalizedCases = cases.Count(x => x.IsFinalized);
            return stats;
        }

        // One line a day of the period (all time: from the first record to today) with that day's counts.
        public string CountsCsv()
        {
            // Every loaded creation time; it is used only to find the first day when Start is
            // null.
            var dates = Reports.Select(x => x.CreatedAt).Concat(Cases.Select(x => x.CreatedAt))
                .Concat(Subscribers?.Select(x => x.CreatedAt) ?? []).Concat(Payments?.Select(x => x.CreatedAt) ?? []).ToList();
            // The last row is the day before End because End is exclusive, so a weekly period ends
            // on its Saturday. With no End, the rows run up to today.
            var last = End?.AddDays(-1) ?? DateTime.UtcNow.Date;
            // Count() is called only to get the runtime stats type, so loading with admin adds the
            // admin columns. The base class properties are put first.
            var properties = Count().GetType().GetProperties().OrderBy(x => x.DeclaringType == typeof(DashboardStatsDto) ? 0 : 1).ToList();
            var csv = new StringBuilder("Date," + string.Join(",", properties.Select(x => x.Name)) + "\n");
            // Without Start, the rows begin at the earliest record's day. With no records at all
            // they begin at last, which gives a single row.
            for (var day = Start ?? (dates.Count > 0 ? dates.Min().Date : last); day <= last; day = day.AddDays(1))
            {
                // Every day recounts the full loaded lists, so the work grows with the number of
                // days times the number of records.
                var stats = Count(day);
                // Each row starts with the day in yyyy-MM-dd form, followed by its values in the
                // header's column order.
                csv.Append($"{day:yyyy-MM-dd}," + string.Join(",", properties.Select(x => x.GetValue(stats))) + "\n");
            }
            return csv.ToString();
        }
    }
}
