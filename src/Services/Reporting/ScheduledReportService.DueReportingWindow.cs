/*
 * Works out which fiscal year, fiscal period and year-to-date periods a scheduled report should
 * cover, measured from the local date. The period comes from a fallback chain: first the open
 * period containing today, then the period of the newest posted journal, then the latest-starting
 * period. The year is then aligned to that period, and the audit-trail list takes the year's
 * periods up to the period's end.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Reporting
{
    public partial class ScheduledReportService
    {
        private async Task<(FinancialYear? FinYear, FinancialPeriod? Period, List<FinancialPeriod> AuditTrailPeriods)> ResolveDueReportingWindowAsync(CancellationToken cancellationToken = default)
        {
            var today = DateTime.Today;

            // 1. Fetch available fiscal years and periods
            var years = await _context.FinancialYears.AsNoTracking()
                .Include(y => y.Periods)
                .OrderByDescending(y => y.StartDate)
                .ToListAsync(cancellationToken);

            var periods = await _context.FinancialPeriods.AsNoTracking()
                .Include(p => p.FinancialYear)
                .OrderBy(p => p.StartDate)
                .ToListAsync(cancellationToken);

            // 2. Resolve active Fiscal Year
            var activeYear = years.FirstOrDefault(y => !y.IsClosed && y.StartDate <= today && y.EndDate >= today)
                          ?? years.FirstOrDefault(y => !y.IsClosed)
                          ?? years.FirstOrDefault();

            // 3. Resolve active Fiscal Period (today's month if open, else latest posted, else latest period)
            var activePeriod = periods.FirstOrDefault(p => !p.IsClosed && p.StartDate <= today && p.EndDate >= today);

            if (activePeriod == null)
            {
                // Only the period id of the newest posted journal is read; if that id is not among
                // the loaded periods, the lookup below yields null and the next fallback runs.
                var latestPostedPeriodId = await _context.JournalEntries.AsNoTracking()
                    .Where(j => j.IsPosted && j.FinancialPeriodId != null)
                    .OrderByDescending(j => j.JournalDate)
                    .Select(j => j.FinancialPeriodId)
                    .FirstOrDefaultAsync(cancellationToken);

                if (latestPostedPeriodId.HasValue)
                {
                    activePeriod = periods.FirstOrDefault(p => p.FinancialPeriodId == latestPostedPeriodId.Value);
                }
            }

            if (activePeriod == null)
            {
                // Periods are sorted by start date, so this is the latest-starting period, or null
                // when none exist.
                activePeriod = periods.LastOrDefault();
            }

            // The year follows the active period's year whenever that year is found, so the
            // two stay in step.
            if (activePeriod != null)
            {
                activeYear = years.FirstOrDefault(y => y.FinancialYearId == activePeriod.FinancialYearId) ?? activeYear;
            }

            // 4. Resolve Audit Trail period range (Year-to-Date through active period end date)
            var auditTrailPeriods = new List<FinancialPeriod>();
            if (activeYear != null)
            {
                // With no active period the cutoff is today. For example, a year with monthly
                // periods from January to December and an active period ending 31 March gives
                // January, February and March.
                var cutoff = activePeriod?.EndDate.Date ?? today;
                auditTrailPeriods = periods
                    .Where(p => p.FinancialYearId == activeYear.FinancialYearId && p.StartDate.Date <= cutoff)
                    .OrderBy(p => p.StartDate)
                    .ToList();

                // Falls back to every period of the year when none start on or before the cutoff,
                // for instance when the cutoff is earlier than the year's first period.
                if (!auditTrailPeriods.Any())
                {
                    auditTrailPeriods = periods
                        .Where(p => p.FinancialYearId == activeYear.FinancialYearId)
                        .OrderBy(p => p.StartDate)
                        .ToList();
                }
            }
            else if (activePeriod != null)
            {
                auditTrailPeriods.Add(activePeriod);
            }

            return (activeYear, activePeriod, auditTrailPeriods);
        }
    }
}
