/*
 * Picks a financial period, then loads posted journal lines on profit-and-loss accounts for that
 * period and for up to six earlier periods. Each account gets a month-to-date net amount up to a
 * cutoff day and a month-end target: the period budget when it is positive, otherwise the average
 * of up to three recent prior months. The days left after the cutoff are estimated by blending MTD
 * daily velocity with that target. The account figures roll up into revenue, cost of sales and
 * operating-expense totals, gross and net profit, and variance percentages. A day-by-day
 * cumulative series that ends on the projected month-end totals is returned alongside them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Reporting;

public partial class AnalyticsService
{
    /// <summary>
    /// Builds live P&amp;L analytics for a financial period from posted journal entries.
    /// Calculates MTD figures up to a cutoff day, estimates the remaining days from the
    /// MTD daily velocity blended with a 3-month historical run-rate or the period budget,
    /// and returns a day-by-day cumulative plan for the whole period.
    /// </summary>
    public async Task<object> GetPnlAnalyticsAsync(Guid? periodId, int? asOfDay = null)
    {
        // Periods are ordered by start date, so LastOrDefault further down returns the
        // latest-starting period, and the prior-window selection can rely on StartDate ordering.
        var periods = await _context.FinancialPeriods
            .Include(p => p.FinancialYear)
            .OrderBy(p => p.StartDate)
            .ToListAsync();

        FinancialPeriod? activePeriod = null;

        // The period is resolved in a fixed order: the requested id, then the period containing
        // today, then the period of the latest posted journal, then the last period. An unknown id
        // falls through to the later rules instead of failing.
        if (periodId.HasValue)
        {
            activePeriod = periods.FirstOrDefault(p => p.FinancialPeriodId == periodId.Value);
        }

        if (activePeriod == null)
        {
            // Comparison is by date only, so a period whose EndDate carries a time of day still
            // matches on its last day.
            activePeriod = periods.FirstOrDefault(p =>
                p.StartDate.Date <= DateTime.Today && p.EndDate.Date >= DateTime.Today);
        }

        if (activePeriod == null)
        {
            // The ordering key mixes two kinds of date: the period end for linked journals and the
            // journal date for unlinked ones. The single journal with the greatest key wins.
            var latestJournal = await _context.JournalEntries
                .Include(j => j.FinancialPeriod)
                .Where(j => j.IsPosted)
                .OrderByDescending(j => j.FinancialPeriod != null ? j.FinancialPeriod.EndDate : j.JournalDate)
                .FirstOrDefaultAsync();

            if (latestJournal?.FinancialPeriod != null)
            {
                activePeriod = latestJournal.FinancialPeriod;
            }
            else if (latestJournal != null)
            {
                // An unlinked journal is mapped to the period whose inclusive date range contains
                // its journal date; this can still be null when no period covers it.
                activePeriod = periods.FirstOrDefault(p => latestJournal.JournalDate.Date >= p.StartDate.Date && latestJournal.JournalDate.Date <= p.EndDate.Date);
            }
        }

        if (activePeriod == null)
        {
            // When no periods exist at all, activePeriod stays null and the defaults below fall
            // back to the current calendar month.
            activePeriod = periods.LastOrDefault();
        }

        // With no period, the window runs from the first to the last day of today's calendar
        // month, and selectedPeriodId is null, so no budget is loaded later.
        var periodStart = activePeriod?.StartDate.Date ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var periodEnd = activePeriod?.EndDate.Date ?? periodStart.AddMonths(1).AddDays(-1);
        var selectedPeriodId = activePeriod?.FinancialPeriodId;

        var periodLabel = activePeriod?.PeriodName ?? periodStart.ToString("MMMM yyyy");
        // This is an inclusive day count, so a period running from day 1 to day 30 gives 30. The
        // floor of 1 keeps the divisions by this value below from dividing by zero.
        var totalDaysInMonth = Math.Max(1, (periodEnd - periodStart).Days + 1);

        // Prefetch all P&L accounts for this transaction context only (Income/Expense scope)
        var chartAccounts = await _context.ChartOfAccounts
            .Include(a => a.Category)
            .Where(a => !a.IsGroup)
            .ToListAsync();

        // Because && binds tighter than ||, this reads as (categorised and not balance sheet) or
        // (uncategorised and the account number starts with 4, 5, 6 or 7).
        var pnlAccountsList = chartAccounts
            .Where(a => a.Category != null && !a.Category.IsBalanceSheet ||
                        (a.Category == null && (a.AccountNumber.StartsWith("4") || a.AccountNumber.StartsWith("5") || a.AccountNumber.StartsWith("6") || a.AccountNumber.StartsWith("7"))))
            .ToDictionary(a => a.AccountId, a => a);

        // This set filters journal lines in both queries below, so only these accounts ever
        // contribute amounts.
        var pnlAccountIds = pnlAccountsList.Keys.ToHashSet();

        // ------------------------------------------------------------------
        // Context A: Selected analysis window
        // ------------------------------------------------------------------
        var journalLines = await _context.JournalLines
            .Include(l => l.Journal)
            .Where(l => l.Journal != null &&
                        l.Journal.IsPosted &&
                        pnlAccountIds.Contains(l.AccountId) &&
                        ((selectedPeriodId.HasValue && l.Journal.FinancialPeriodId == selectedPeriodId.Value) ||
                         (l.Journal.FinancialPeriodId == null && l.Journal.JournalDate >= periodStart && l.Journal.JournalDate <= periodEnd)))
            .AsNoTracking()
            .ToListAsync();

        // ------------------------------------------------------------------
        // Context B: Prior historical window (last 6 months for run-rate)
        // ------------------------------------------------------------------
        var priorPeriodsWindow = periods
            .Where(p => p.StartDate.Date < periodStart.Date)
            .OrderByDescending(p => p.StartDate)
            .Take(6)
            .ToList();

        // priorMinDate is the earliest start among the prior periods, or six months before
        // periodStart when there are none. It bounds unlinked prior journals, which are also kept
        // strictly before periodStart.
        var priorPeriodIds = priorPeriodsWindow.Select(p => p.FinancialPeriodId).ToHashSet();
        var priorMinDate = priorPeriodsWindow.Any()
            ? priorPeriodsWindow.Min(p => p.StartDate.Date)
            : periodStart.AddMonths(-6);

        // A prior line qualifies either through its period link or, when unlinked, through its
        // journal date. A linked journal dated outside the window still counts if its period is
        // one of the six.
        var priorJournalLines = await _context.JournalLines
            .Include(l => l.Journal)
            .Where(l => l.Journal != null &&
                        l.Journal.IsPosted &&
                        pnlAccountIds.Contains(l.AccountId) &&
                        (
                            // Posted against a prior period
                            (l.Journal.FinancialPeriodId != null && priorPeriodIds.Contains(l.Journal.FinancialPeriodId.Value))
                            ||
                            // OR unlinked entry posted directly within prior 6 months window
                            (l.Journal.FinancialPeriodId == null && l.Journal.JournalDate >= priorMinDate.Date && l.Journal.JournalDate < periodStart.Date)
                        ))
            .AsNoTracking()
            .ToListAsync();

        // Group prior activities by month bucket (e.g., 2024-10) to average exact monthly run rates
        var priorMonthlyGroups = priorJournalLines
            .Select(l => new {
                Line = l,
                Key = l.Journal.FinancialPeriodId.HasValue
                        ? priorPeriodsWindow.First(p => p.FinancialPeriodId == l.Journal.FinancialPeriodId.Value).StartDate.ToString("yyyy-MM", CultureInfo.InvariantCulture)
                        : l.Journal.JournalDate.ToString("yyyy-MM", CultureInfo.InvariantCulture)
            })
            .GroupBy(x => x.Key)
            .OrderByDescending(g => g.Key)
            .Take(3)
            .ToList();

        // yyyy-MM keys sort chronologically as text, so the descending order plus Take(3) keeps
        // the three most recent months. Linked and unlinked lines that fall in the same month
        // share one bucket. The count is floored at 1 so that the later division is always
        // defined.
        var monthKeyCount = Math.Max(1, priorMonthlyGroups.Count);

        // P&L month-end projections use at most 3 months of recent history.
        var priorAccountNetTotals = new Dictionary<Guid, decimal>();
        // Totals are summed per account across all kept months and later divided by the month
        // count. For example, an account with 900 spread over 3 buckets averages 300, even if it
        // was active in only one of those months.
        foreach (var group in priorMonthlyGroups)
        {
            foreach (var pl in group.Select(x => x.Line))
            {
                if (pnlAccountsList.TryGetValue(pl.AccountId, out var acc))
                {
                    // Income is measured credit minus debit and everything else debit minus
                    // credit, so normal activity is positive for both revenue and costs.
                    var tnet = IsIncomeAccount(acc) ? pl.Credit - pl.Debit : pl.Debit - pl.Credit;
                    priorAccountNetTotals[acc.AccountId] = priorAccountNetTotals.GetValueOrDefault(acc.AccountId) + tnet;
                }
            }
        }

        var priorAvgDict = new Dictionary<Guid, decimal>();
        // Despite its name, this dictionary holds the selected period's budget amounts per
        // account. With no selected period it is empty, and every account falls back to the
        // historical average.
        if (selectedPeriodId.HasValue)
        {
            var accounts = await _context.GlBudgets
                .Where(b => b.FinancialPeriodId == selectedPeriodId.Value)
                .ToDictionaryAsync(b => b.AccountId, b => b.BudgetAmount);
            priorAvgDict = accounts;
        }
        else
        {
            priorAvgDict = new Dictionary<Guid, decimal>();
        }

        int maxTransactionDayInRange = 0;
        // This is the 1-based day index of the latest journal among the selected lines; a
        // period-linked journal dated outside the range can give an index below 1 or above the day
        // count.
        if (journalLines.Any()) maxTransactionDayInRange = journalLines.Max(l => (l.Journal.JournalDate.Date - periodStart).Days + 1);

        // Intelligent cutoff logic:
        // - asOfDay override → use requested cutoff
        // - Today (system date) inside the period window → cutoff = today's day-of-month (or later posted day)
        // - Today before period start → latest posted transaction day
        // - Past period still open with partial activity → latest posted transaction day
        // - Otherwise → full month when activity exists, else 0
        int cutoffDayOfMonth;
        // An asOfDay outside 0..totalDaysInMonth is ignored, and the automatic rules below decide
        // the cutoff instead.
        if (asOfDay.HasValue && asOfDay.Value >= 0 && asOfDay.Value <= totalDaysInMonth)
        {
            cutoffDayOfMonth = asOfDay.Value;
        }
        else if (DateTime.Today >= periodStart && DateTime.Today <= periodEnd)
        {
            // Example: today is day 10 of the period and the latest posting falls on day 12, so
            // the cutoff is 12. The result is capped at the period length.
            cutoffDayOfMonth = Math.Min(totalDaysInMonth, Math.Max((DateTime.Today - periodStart).Days + 1, maxTransactionDayInRange));
        }
        else if (DateTime.Today < periodStart)
        {
            cutoffDayOfMonth = maxTransactionDayInRange;
        }
        else if (maxTransactionDayInRange > 0 && maxTransactionDayInRange < totalDaysInMonth && activePeriod != null && !activePeriod.IsClosed && !activePeriod.IsGlClosed)
        {
            // A past period that is still open and whose postings stop before its last day is cut
            // off at the latest posted day, so the days after it are projected.
            cutoffDayOfMonth = maxTransactionDayInRange;
        }
        else
        {
            // Any other past period counts as complete when it has lines; with no lines at all the
            // cutoff is 0 and the whole period is projected.
            cutoffDayOfMonth = journalLines.Any() ? totalDaysInMonth : 0;
        }

        // remainingDaysCount is never negative; at a full-month cutoff it is 0, and no projection
        // is added.
        var remainingDaysCount = Math.Max(0, totalDaysInMonth - cutoffDayOfMonth);
        // A cutoff of 0 still reports periodStart as the cutoff date, even though no day is
        // counted as actual.
        var cutoffDateValue = cutoffDayOfMonth > 0
            ? periodStart.AddDays(cutoffDayOfMonth - 1)
            : periodStart;

        // Only an explicit asOfDay drops lines dated after the cutoff. In the automatic modes
        // every line of the period counts toward MTD, including any dated after the cutoff.
        var scopedLines = asOfDay.HasValue
            ? journalLines.Where(l => l.Journal.JournalDate.Date <= cutoffDateValue).ToList()
            : journalLines;

        var accountNetTotals = new Dictionary<Guid, decimal>();
        foreach (var l in scopedLines)
        {
            // These MTD net amounts use the same sign convention as the prior totals, so the two
            // can be compared and blended directly.
            if (pnlAccountsList.TryGetValue(l.AccountId, out var acc))
            {
                var net = IsIncomeAccount(acc) ? l.Credit - l.Debit : l.Debit - l.Credit;
                accountNetTotals[acc.AccountId] = accountNetTotals.GetValueOrDefault(acc.AccountId) + net;
            }
        }

        // An account appears here if it has MTD activity, prior history or a budget row, so a
        // budget-only account can still produce a projection.
        var distinctAccountIds = accountNetTotals.Keys.Union(priorAccountNetTotals.Keys).Union(priorAvgDict.Keys).Distinct().ToList();

        decimal totalRevenueActual = 0;
        decimal totalRevenueEod = 0;
        decimal totalRevenueProjection = 0;

        decimal totalCogsActual = 0;
        decimal totalCogsEod = 0;
        decimal totalCogsProjection = 0;

        decimal totalExpensesActual = 0;
        decimal totalExpensesEod = 0;
        decimal totalExpensesProjection = 0;

        var revenueItems = new List<object>();
        var expenseItems = new List<object>();

        foreach (var accountId in distinctAccountIds)
        {
            // Budget rows may reference accounts outside the profit-and-loss set; those are
            // skipped.
            if (!pnlAccountsList.TryGetValue(accountId, out var acc)) continue;

            var mtdAmount = Math.Round(accountNetTotals.GetValueOrDefault(accountId), 2);
            // With no prior history at all, the month-end reference falls back to the MTD amount
            // itself.
            var projectedMonthEnd = priorMonthlyGroups.Any()
                ? Math.Round(priorAccountNetTotals.GetValueOrDefault(accountId) / monthKeyCount, 2)
                : mtdAmount;
            var budgetTarget = priorAvgDict.GetValueOrDefault(accountId);

            // Enforce projected month-end actual column logic
            decimal projectedMonthEndActual = budgetTarget > 0 ? budgetTarget : projectedMonthEnd;

            decimal remainingDaysEstimate = 0;
            string projectionMethodology = "Completed Month Actual";

            // With no remaining days the estimate stays 0 and the label stays "Completed Month
            // Actual".
            if (remainingDaysCount > 0)
            {
                // With no actual days yet, the whole target becomes the remaining estimate, and
                // the label records which source supplied it.
                if (cutoffDayOfMonth == 0)
                {
                    // No MTD yet — pure future period projection from budget/yoy run-rate
                    remainingDaysEstimate = Math.Round(projectedMonthEndActual, 2);
                    projectionMethodology = budgetTarget > 0 ? "Period Budget Target" : "3-Month Historical Average";
                }
                else if (mtdAmount == 0 && projectedMonthEndActual > 0)
                {
                    // Zero MTD but there is a projected amount — use projection only
                    remainingDaysEstimate = Math.Round(projectedMonthEndActual, 2);
                    // When MTD is zero and the target is not positive, no branch matches: the
                    // estimate stays 0 and the completed-month label remains.
                    projectionMethodology = "Expected Month-End Posting";
                }
                else if (mtdAmount != 0)
                {
                    // Blended projection: MTD daily velocity weighted with historical run-rate
                    var dailyVelocity = mtdAmount / cutoffDayOfMonth;
                    var historicalDailyAvg = projectedMonthEndActual > 0
                        ? projectedMonthEndActual / totalDaysInMonth
                        : dailyVelocity;
                    var blendedDailyEstimate = (dailyVelocity * 0.6m) + (historicalDailyAvg * 0.4m);
                    remainingDaysEstimate = Math.Round(Math.Max(0m, blendedDailyEstimate * remainingDaysCount), 2);
                    projectionMethodology = "MTD Daily Velocity + 3M Run-Rate";
                }
            }

            // Final = MTD + remaining estimate; the variance compares that final with the target
            // (budget or average), so a positive value means above target.
            var projectedMonthEndFinal = Math.Round(mtdAmount + remainingDaysEstimate, 2);
            var projectedMonthEndVarianceToBudget = Math.Round(projectedMonthEndFinal - projectedMonthEndActual, 2);

            // Accounts with no MTD, no estimate and no target are left out of both the item lists
            // and the totals.
            if (mtdAmount == 0 && projectedMonthEndFinal == 0 && projectedMonthEndActual == 0)
                continue;

            var accItem = new
            {
                accountId = acc.AccountId,
                accountNumber = acc.AccountNumber,
                accountName = acc.AccountName,
                mtdAmount,
                remainingDaysEstimate,
                projectedMonthEndFinal,
                projectedMonthEndActual,
                projectedMonthEndVarianceToBudget,
                projectionMethodology
            };

            // For every category, "Actual" accumulates MTD, "Eod" accumulates the remaining
            // estimate and "Projection" accumulates the target.
            if (IsIncomeAccount(acc))
            {
                totalRevenueActual += mtdAmount;
                totalRevenueEod += remainingDaysEstimate;
                totalRevenueProjection += projectedMonthEndActual;
                revenueItems.Add(accItem);
            }
            else
            {
                // Non-income accounts are split between cost of sales and operating expenses. Both
                // kinds go into expenseItems, tagged through subCategory.
                var isCos = IsCostOfSaleAccount(acc);
                if (isCos)
                {
                    totalCogsActual += mtdAmount;
                    totalCogsEod += remainingDaysEstimate;
                    totalCogsProjection += projectedMonthEndActual;
                }
                else
                {
                    totalExpensesActual += mtdAmount;
                    totalExpensesEod += remainingDaysEstimate;
                    totalExpensesProjection += projectedMonthEndActual;
                }

                var expItem = new
                {
                    accountId = acc.AccountId,
                    accountNumber = acc.AccountNumber,
                    accountName = acc.AccountName,
                    subCategory = isCos ? "Cost of Sales" : "Operating Expenses",
                    mtdAmount,
                    remainingDaysEstimate,
                    projectedMonthEndFinal,
                    projectedMonthEndActual,
                    projectedMonthEndVarianceToBudget,
                    projectionMethodology
                };

                expenseItems.Add(expItem);
            }
        }

        // These month-end figures are MTD plus the remaining estimate, rounded to cents.
        var totalCogsActualRounded = Math.Round(totalCogsActual + totalCogsEod, 2);
        var totalExpensesActualRounded = Math.Round(totalExpensesActual + totalExpensesEod, 2);
        var totalRevenueActualRounded = Math.Round(totalRevenueActual + totalRevenueEod, 2);

        var mtdRevenue = Math.Round(totalRevenueActual, 2);
        var evEodRevenue = Math.Round(totalRevenueEod, 2);
        var projectedMonthEndRevenue = Math.Round(totalRevenueProjection, 2);

        var mtdCogs = Math.Round(totalCogsActual, 2);
        var evEodCogs = Math.Round(totalCogsEod, 2);

        var mtdExpenses = Math.Round(totalExpensesActual, 2);
        var evEodExpenses = Math.Round(totalExpensesEod, 2);

        // Total costs combine cost of sales and operating expenses for each of the MTD, remaining,
        // month-end and target views.
        var totalCostsMtd = Math.Round(mtdCogs + mtdExpenses, 2);
        var totalCostsEod = Math.Round((totalCogsEod + totalExpensesEod), 2);
        var totalCostsMonthEnd = Math.Round(totalCogsActualRounded + totalExpensesActualRounded, 2);
        var totalCostsProjection = Math.Round(totalCogsProjection + totalExpensesProjection, 2);

        // Gross profit subtracts only cost of sales, while net profit below subtracts all costs.
        var grossProfitMtd = Math.Round(mtdRevenue - mtdCogs, 2);
        var grossProfitEod = Math.Round(totalRevenueEod - totalCogsEod, 2);
        var grossProfitMonthEnd = Math.Round(totalRevenueActualRounded - totalCogsActualRounded, 2);

        var netProfitMtd = Math.Round(mtdRevenue - totalCostsMtd, 2);
        var netProfitEod = Math.Round(totalRevenueEod - totalCostsEod, 2);
        var netProfitMonthEnd = Math.Round(totalRevenueActualRounded - totalCostsMonthEnd, 2);
        // The net-profit target is the revenue target minus the cost target, both summed from the
        // per-account targets.
        var netProfitProjection = Math.Round(totalRevenueProjection - totalCostsProjection, 2);

        // MTD Cutoff Daily Performance KPIs
        var dailyRevenueTrends = new decimal[totalDaysInMonth + 1];
        // Both arrays are sized days + 1 so that the index equals the day number; index 0 is
        // unused.
        var dailyCostTrends = new decimal[totalDaysInMonth + 1];

        foreach (var line in scopedLines)
        {
            if (pnlAccountsList.TryGetValue(line.AccountId, out var acc))
            {
                var jDate = line.Journal.JournalDate.Date;
                // Dates before the period map to day 1 and dates after it map to the last day. The
                // clamp then folds anything past the cutoff into the cutoff day, so with a cutoff
                // of 12 a line on day 20 lands in slot 12. With cutoff 0 it lands in slot 1.
                var idx = jDate < periodStart ? 1 : (jDate > periodEnd ? totalDaysInMonth : (jDate - periodStart).Days + 1);
                idx = Math.Clamp(idx, 1, Math.Max(1, cutoffDayOfMonth));
                // Every non-income account counts as a cost here, matching the total-cost figures.
                if (IsIncomeAccount(acc))
                    dailyRevenueTrends[idx] += (line.Credit - line.Debit);
                else
                    dailyCostTrends[idx] += (line.Debit - line.Credit);
            }
        }

        var dailyPerformanceMetrics = new List<object>();
        decimal cumulativeCutoffRevenue = 0, cumulativeCutoffCosts = 0;

        // The remaining totals are spread evenly over the days after the cutoff, so projected days
        // share one flat daily rate.
        var baseDailyRevenueProj = remainingDaysCount > 0 ? totalRevenueEod / remainingDaysCount : 0m;
        var baseDailyCostsProj = remainingDaysCount > 0 ? totalCostsEod / remainingDaysCount : 0m;

        for (int d = 1; d <= totalDaysInMonth; d++)
        {
            // Days up to the cutoff accumulate actual daily amounts; later days extend the MTD
            // total linearly by the flat rate.
            var currentD = periodStart.AddDays(d - 1);
            var isCutoff = d <= cutoffDayOfMonth;

            if (isCutoff)
            {
                cumulativeCutoffRevenue = Math.Round(cumulativeCutoffRevenue + dailyRevenueTrends[d], 2);
                cumulativeCutoffCosts = Math.Round(cumulativeCutoffCosts + dailyCostTrends[d], 2);
            }

            // remainingIdx counts the days past the cutoff, for example 3 on day 15 when the
            // cutoff is 12.
            var remainingIdx = d > cutoffDayOfMonth ? d - cutoffDayOfMonth : 0;
            var cumMtdRev = isCutoff ? cumulativeCutoffRevenue : Math.Round(mtdRevenue + baseDailyRevenueProj * remainingIdx, 2);
            var cumMtdCogs = isCutoff ? cumulativeCutoffCosts : Math.Round(totalCostsMtd + baseDailyCostsProj * remainingIdx, 2);

            // Close the final day on the projected month-end totals
            if (d == totalDaysInMonth && remainingDaysCount > 0)
            {
                // Pinning the last day to the month-end totals removes any cent drift from
                // rounding the flat daily rate, so the series ends exactly on the KPI figures.
                cumMtdRev = totalRevenueActualRounded;
                cumMtdCogs = totalCostsMonthEnd;
            }

            // Projected net profit is cumulative revenue minus cumulative total costs, matching
            // netProfitMonthEnd on the last day.
            var cumMtdNetProfit = Math.Round(cumMtdRev - cumMtdCogs, 2);

            // The cutoff fields are null after the cutoff, while the projection fields are filled
            // for every day. The daily values show actuals up to the cutoff and the flat projected
            // rate afterwards.
            dailyPerformanceMetrics.Add(new
            {
                dayOfMonth = d,
                dateLabel = currentD.ToString("dd MMM"),
                isActualCutoff = isCutoff,
                revenueMtdCutoff = isCutoff ? (decimal?)cumulativeCutoffRevenue : null,
                costsMtdCutoff = isCutoff ? (decimal?)cumulativeCutoffCosts : null,
                netProfitMtdCutoff = isCutoff ? (decimal?)Math.Round(cumulativeCutoffRevenue - cumulativeCutoffCosts, 2) : null,
                revenueMtdProjection = cumMtdRev,
                costsMtdProjection = cumMtdCogs,
                netProfitMtdProjection = cumMtdNetProfit,
                dailyRevenueActual = isCutoff ? Math.Round(dailyRevenueTrends[d], 2) : Math.Round(baseDailyRevenueProj, 2),
                dailyCostsActual = isCutoff ? Math.Round(dailyCostTrends[d], 2) : Math.Round(baseDailyCostsProj, 2),
                dailyNetProfitActual = isCutoff
                    ? Math.Round(dailyRevenueTrends[d] - dailyCostTrends[d], 2)
                    : Math.Round(baseDailyRevenueProj - baseDailyCostsProj, 2)
            });
        }

        // Completion is cutoff over days, for example 12 of 30 gives 40.0. The variance
        // percentages divide by the absolute target so that their sign follows actual minus
        // target, and a zero target or zero revenue yields 0. With no remaining days, the daily
        // rates average the month-end total over the whole period.
        return new
        {
            periodId = selectedPeriodId,
            periodName = periodLabel,
            periodStart,
            periodEnd,
            totalDaysInMonth,
            cutoffDay = cutoffDayOfMonth,
            remainingDays = remainingDaysCount,
            cutoffDate = cutoffDateValue,
            mtdCompletionPercentage = Math.Round((decimal)cutoffDayOfMonth / totalDaysInMonth * 100, 1),

            kpi = new
            {
                revenueMtd = mtdRevenue,
                revenueRemaining = evEodRevenue,
                revenueMonthEnd = totalRevenueActualRounded,
                revenueTarget = projectedMonthEndRevenue,
                revenueVariancePercentage = totalRevenueProjection != 0
                    ? Math.Round((totalRevenueActualRounded - totalRevenueProjection) / Math.Abs(totalRevenueProjection) * 100, 2)
                    : 0,
                revenueDailyRate = remainingDaysCount > 0
                    ? Math.Round(totalRevenueEod / remainingDaysCount, 2)
                    : Math.Round(totalRevenueActualRounded / totalDaysInMonth, 2),
                cogsMtd = mtdCogs,
                cogsRemaining = evEodCogs,
                cogsMonthEnd = totalCogsActualRounded,
                expensesMtd = mtdExpenses,
                expensesRemaining = evEodExpenses,
                expensesMonthEnd = totalExpensesActualRounded,
                totalCostsMtd,
                totalCostsRemaining = totalCostsEod,
                totalCostsMonthEnd,
                totalCostsTarget = totalCostsProjection,
                totalCostsVariancePercentage = totalCostsProjection != 0
                    ? Math.Round((totalCostsMonthEnd - totalCostsProjection) / Math.Abs(totalCostsProjection) * 100, 2)
                    : 0,
                costToRevenuePercentage = totalRevenueActualRounded != 0
                    ? Math.Round(totalCostsMonthEnd / totalRevenueActualRounded * 100, 2)
                    : 0,
                costsDailyRate = remainingDaysCount > 0
                    ? Math.Round(totalCostsEod / remainingDaysCount, 2)
                    : Math.Round(totalCostsMonthEnd / totalDaysInMonth, 2),
                grossProfitMtd,
                grossProfitRemaining = grossProfitEod,
                grossProfitMonthEnd,
                grossMarginPercentage = totalRevenueActualRounded != 0
                    ? Math.Round(grossProfitMonthEnd / totalRevenueActualRounded * 100, 2)
                    : 0,
                netProfitMtd,
                netProfitRemaining = netProfitEod,
                netProfitMonthEnd,
                netProfitTarget = netProfitProjection,
                netProfitVariancePercentage = netProfitProjection != 0
                    ? Math.Round((netProfitMonthEnd - netProfitProjection) / Math.Abs(netProfitProjection) * 100, 2)
                    : 0,
                netMarginPercentage = totalRevenueActualRounded != 0
                    ? Math.Round(netProfitMonthEnd / totalRevenueActualRounded * 100, 2)
                    : 0
            },

            dailyPerformanceMetrics,
            revenueItems,
            expenseItems
        };
    }
}
