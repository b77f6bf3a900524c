/*
 * Builds a profit-and-loss forecast for one financial year from posted journal lines, GL budgets
 * and a historical monthly average per account. A year is chosen by the given id, then the year
 * containing today, then the year of the latest posted journal with a period, then the
 * latest-starting year; with no years at all, a year starting 1 March with twelve monthly periods
 * is built in memory. Each journal line goes either to one of the year's periods or to a "yyyy-MM"
 * bucket of earlier history, and both feed the per-account averages. Every period is then marked
 * Actual, Blended or Forecast, which decides how its remaining amount is projected. Period figures
 * roll up into running totals, a year summary and per-account revenue and expense breakdowns,
 * using _context, IsRevenueAccount and IsCostOfSaleAccount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Reporting;

public partial class AnalyticsService
{
    /// <summary>
    /// Returns an anonymous object, so callers see only its property names; passing an id that
    /// matches no year is not an error and falls through to the automatic choice.
    /// </summary>
    public async Task<object> GetFinancialYearForecastReportAsync(Guid? financialYearId = null)
    {
        // Sorted newest start first, so the last-resort FirstOrDefault below picks the year that
        // starts latest.
        var allYears = await _context.FinancialYears
            .Include(y => y.Periods)
            .OrderByDescending(y => y.StartDate)
            .ToListAsync();

        var allPeriods = await _context.FinancialPeriods
            .Include(p => p.FinancialYear)
            .OrderBy(p => p.StartDate)
            .ToListAsync();

        FinancialYear? year = null;
        if (financialYearId.HasValue)
            year = allYears.FirstOrDefault(y => y.FinancialYearId == financialYearId.Value);

        if (year == null)
        {
            // Active = today within range
            year = allYears.FirstOrDefault(y => y.StartDate.Date <= DateTime.Today && y.EndDate.Date >= DateTime.Today);
            if (year == null)
            {
                // Latest posted journal, ranked by its period's end date or, without a period, by
                // its own date; it decides the year only when it has a period.
                var latestJournal = await _context.JournalEntries
                    .Include(j => j.FinancialPeriod)
                    .Where(j => j.IsPosted)
                    .OrderByDescending(j => j.FinancialPeriod != null ? j.FinancialPeriod.EndDate : j.JournalDate)
                    .FirstOrDefaultAsync();
                if (latestJournal?.FinancialPeriod != null)
                    year = allYears.FirstOrDefault(y => y.FinancialYearId == latestJournal.FinancialPeriod.FinancialYearId);
            }
        }
        if (year == null)
            year = allYears.FirstOrDefault();

        // With no year found, the year starts on 1 March: on 15 January 2025 the month is below 3,
        // so the start is 1 March 2024 and the end, one year on less a day, is 28 February 2025.
        var fyStart = year?.StartDate.Date ?? (DateTime.Today.Month >= 3
            ? new DateTime(DateTime.Today.Year, 3, 1)
            : new DateTime(DateTime.Today.Year - 1, 3, 1));
        var fyEnd = year?.EndDate.Date ?? fyStart.AddYears(1).AddDays(-1);
        // A synthesized year gets a name such as "FY 2024/2025".
        var fyName = year?.YearName ?? $"FY {fyStart:yyyy}/{fyEnd:yyyy}";
        // The position of a period in this sorted list is the index used by linesByPeriod and by
        // the status and output loops.
        var fyPeriods = year?.Periods.OrderBy(p => p.PeriodNumber).ThenBy(p => p.StartDate).ToList()
            ?? new List<FinancialPeriod>();

        // Build 12 synthetic months if none provided
        if (!fyPeriods.Any())
        {
            // Synthetic periods carry Guid.Empty, so they never reach fyPeriodIds or budgets and
            // match journal lines only by date; with a 1 March 2024 start, m = 1 gives 1 to 31
            // March 2024.
            for (var m = 1; m <= 12; m++)
            {
                var s = fyStart.AddMonths(m - 1);
                var e = s.AddMonths(1).AddDays(-1);
                fyPeriods.Add(new FinancialPeriod
                {
                    FinancialPeriodId = Guid.Empty,
                    PeriodNumber = m,
                    PeriodName = s.ToString("MMMM yyyy"),
                    StartDate = s,
                    EndDate = e
                });
            }
        }

        // Chart of Accounts
        var allAccounts = await _context.ChartOfAccounts
            .Include(a => a.Category)
            .Where(a => !a.IsGroup)
            .ToListAsync();

        // Group accounts are already excluded; an account counts as P&L when its category is not a
        // balance-sheet one or, with no category, its number starts with 4, 5, 6 or 7.
        var pnlAccounts = allAccounts
            .Where(a => (a.Category != null && !a.Category.IsBalanceSheet) ||
                        (a.Category == null && (a.AccountNumber.StartsWith("4") || a.AccountNumber.StartsWith("5") || a.AccountNumber.StartsWith("6") || a.AccountNumber.StartsWith("7"))))
            .ToDictionary(a => a.AccountId, a => a);

        var pnlAccountIds = new HashSet<Guid>(pnlAccounts.Keys);

        // All posted journal lines (for FY + historical normal basis)
        var histStart = fyStart.AddYears(-1);
        // Only real period ids are kept, so a fully synthetic year yields an empty set and no
        // budgets are queried.
        var fyPeriodIds = new HashSet<Guid>(
            fyPeriods.Where(p => p.FinancialPeriodId != Guid.Empty).Select(p => p.FinancialPeriodId));

        // A posted line on a P&L account is loaded when its journal is in one of the year's
        // periods, its period lies wholly between one year before fyStart and fyEnd, or it has no
        // period and its date falls in that window.
        var jlItems = await _context.JournalLines
            .Include(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
            .Where(l => l.Journal != null && l.Journal.IsPosted &&
                        pnlAccountIds.Contains(l.AccountId) &&
                        ((l.Journal.FinancialPeriodId != null && fyPeriodIds.Contains(l.Journal.FinancialPeriodId.Value)) ||
                         (l.Journal.FinancialPeriod != null &&
                          l.Journal.FinancialPeriod.StartDate >= histStart &&
                          l.Journal.FinancialPeriod.EndDate <= fyEnd) ||
                         (l.Journal.FinancialPeriod == null &&
                          l.Journal.JournalDate >= histStart && l.Journal.JournalDate <= fyEnd)))
            .AsNoTracking()
            .ToListAsync();

        // GL Budgets
        var glBudgets = fyPeriodIds.Any()
            ? await _context.GlBudgets.Where(b => fyPeriodIds.Contains(b.FinancialPeriodId)).ToListAsync()
            : new List<GlBudget>();

        // Partition lines: FY vs historical
        var linesByPeriod = fyPeriods.Select((_, i) => i).ToDictionary(i => i, _ => new List<JournalLine>());
        // Keyed by year and two-digit month of the reference date, so every month of history
        // counts once in the averaging divisor.
        var historicalLines = new Dictionary<string, List<JournalLine>>();

        foreach (var l in jlItems)
        {
            // A direct match on the journal's period id is tried first.
            int? pIdx = null;
            if (l.Journal?.FinancialPeriodId is not null)
            {
                var idx = fyPeriods.FindIndex(p => p.FinancialPeriodId == l.Journal.FinancialPeriodId!.Value);
                if (idx >= 0) pIdx = idx;
            }
            // Falling back to dates, a period matches when it starts in the same calendar month as
            // the reference date or contains that date; the reference is the journal period's
            // start, else the journal date.
            if (pIdx == null && l.Journal != null)
            {
                var refDate = l.Journal.FinancialPeriod?.StartDate ?? l.Journal.JournalDate;
                var idx = fyPeriods.FindIndex(p =>
                    (p.StartDate.Year == refDate.Year && p.StartDate.Month == refDate.Month) ||
                    (refDate.Date >= p.StartDate.Date && refDate.Date <= p.EndDate.Date));
                if (idx >= 0) pIdx = idx;
            }
            // A line that matches no period of the year is kept as history only when its reference
            // date is before fyStart; otherwise it is dropped.
            if (pIdx != null)
                linesByPeriod[pIdx.Value].Add(l);
            else if (l.Journal != null)
            {
                var jDate = l.Journal.FinancialPeriod?.StartDate ?? l.Journal.JournalDate;
                if (jDate.Date < fyStart)
                {
                    // A reference date in February 2024 gives the key "2024-02".
                    var key = $"{jDate.Year}-{jDate.Month:D2}";
                    if (!historicalLines.ContainsKey(key)) historicalLines[key] = new List<JournalLine>();
                    historicalLines[key].Add(l);
                }
            }
        }

        // Ascending indices of periods holding at least one line; the last one marks where earlier
        // periods count as ended.
        var activePeriodIndices = linesByPeriod.Where(kv => kv.Value.Any()).Select(kv => kv.Key).OrderBy(i => i).ToList();
        var catAvgRevenue = new Dictionary<Guid, decimal>();

        // The divisor counts each active period and each historical month once, even for an
        // account absent from some of them: with 3 active periods and 9 months of history, an
        // account totalling 24,000 averages 2,000.00.
        var histMonths = activePeriodIndices.Count + historicalLines.Count;
        if (histMonths > 0)
        {
            var grandTotals = new Dictionary<Guid, decimal>();

            foreach (int idx in activePeriodIndices)
            {
                foreach (var l in linesByPeriod[idx])
                {
                    if (!pnlAccounts.TryGetValue(l.AccountId, out var acc)) continue;
                    // Normal balance: credit minus debit for revenue and debit minus credit for
                    // other accounts, so usual activity is positive for both.
                    var normal = IsRevenueAccount(acc) ? (l.Credit - l.Debit) : (l.Debit - l.Credit);
                    grandTotals[acc.AccountId] = grandTotals.GetValueOrDefault(acc.AccountId) + normal;
                }
            }

            // Historical months add into the same per-account totals as the year's active periods.
            foreach (var kv in historicalLines)
            {
                foreach (var l in kv.Value)
                {
                    if (!pnlAccounts.TryGetValue(l.AccountId, out var acc)) continue;
                    var normal = IsRevenueAccount(acc) ? (l.Credit - l.Debit) : (l.Debit - l.Credit);
                    grandTotals[acc.AccountId] = grandTotals.GetValueOrDefault(acc.AccountId) + normal;
                }
            }

            // The average is rounded per account to two places and is kept for expense accounts as
            // well as revenue accounts.
            foreach (var kv in grandTotals)
                catAvgRevenue[kv.Key] = Math.Round(kv.Value / histMonths, 2);
        }

        // -1 when no period has lines, so the i < lastActiveIdx test never marks a period as
        // ended.
        var lastActiveIdx = activePeriodIndices.Any() ? activePeriodIndices.Last() : -1;

        // Build period DTOs
        var periodDtos = new List<FinancialYearPeriodForecastDto>();
        // Per-account sums across all periods, read later by the revenue and expense breakdowns.
        var accountYtdActual = new Dictionary<Guid, decimal>();
        var accountRemForecast = new Dictionary<Guid, decimal>();
        int actualCount = 0, blendedCount = 0, forecastCount = 0;

        for (int i = 0; i < fyPeriods.Count; i++)
        {
            var p = fyPeriods[i];
            var lines = linesByPeriod[i];

            // Budget amounts for this period by account; two budget rows for the same account and
            // period make ToDictionary throw.
            var periodBudget = glBudgets
                .Where(b => b.FinancialPeriodId == p.FinancialPeriodId)
                .ToDictionary(b => b.AccountId, b => b.BudgetAmount);

            var hasActuals = lines.Any();
            // isPast is true only while today falls inside the period.
            var isPast = DateTime.Today >= p.StartDate.Date && DateTime.Today <= p.EndDate.Date;
            // A period counts as ended when its end date has passed, it is closed or GL-closed, or
            // it has lines and a later period also has lines.
            var isEnded = p.EndDate.Date < DateTime.Today || p.IsClosed || p.IsGlClosed || (hasActuals && i < lastActiveIdx);

            string status;
            // Actual needs lines, an ended period and today not inside it.
            if (hasActuals && isEnded && !isPast)
            {
                status = "Actual";
                actualCount++;
            }
            else if (hasActuals)
            {
                // Inclusive day count, at least 1, used to place the last journal day within the
                // period.
                var totalDays = Math.Max(1, (p.EndDate.Date - p.StartDate.Date).Days + 1);
                // Journal day numbers are clamped to 1..totalDays, so journals dated outside the
                // period cannot push the result out of range.
                var maxJDay = lines.Max(l => Math.Clamp((l.Journal!.JournalDate.Date - p.StartDate.Date).Days + 1, 1, totalDays));
                // && binds tighter than ||, so an open period whose last journal falls before day
                // totalDays - 2 is Blended: in a 30-day period, a journal on day 25 gives Blended
                // and one on day 28 gives Actual.
                if (isPast || maxJDay < totalDays - 2 && !p.IsClosed && !p.IsGlClosed)
                {
                    status = "Blended";
                    blendedCount++;
                }
                else
                {
                    status = "Actual";
                    actualCount++;
                }
            }
            else
            {
                // A period with no lines is projected entirely from budget or average.
                status = "Forecast";
                forecastCount++;
            }

            // Classify P&L lines by category
            var catTotals = new Dictionary<Guid, decimal>();
            // Actual amounts for this period only, by account, using the same normal-balance sign
            // rule.
            foreach (var l in lines)
            {
                if (!pnlAccounts.TryGetValue(l.AccountId, out var acc)) continue;
                var normal = IsRevenueAccount(acc) ? (l.Credit - l.Debit) : (l.Debit - l.Credit);
                catTotals[acc.AccountId] = catTotals.GetValueOrDefault(acc.AccountId) + normal;
            }

            // Accounts with actuals, a historical average or a budget are all projected, so an
            // account with no activity this period can still get a forecast.
            var allCatIds = catTotals.Keys.Union(catAvgRevenue.Keys).Union(periodBudget.Keys).Distinct().ToList();

            decimal actRev = 0, foreRev = 0;
            decimal actCogs = 0, foreCogs = 0;
            decimal actOpex = 0, foreOpex = 0;

            var totalDaysInP = Math.Max(1, (p.EndDate.Date - p.StartDate.Date).Days + 1);
            // Elapsed days are the last journal day, raised below to today's day number when today
            // is inside the period: in a 31-day period on day 10 with the last journal on day 6,
            // elapsed is 10 and remainingDays is 21.
            var maxJDay2 = hasActuals ? lines.Max(l => Math.Clamp((l.Journal!.JournalDate.Date - p.StartDate.Date).Days + 1, 1, totalDaysInP)) : 0;

            // For the current period, every day up to today counts as elapsed.
            if (isPast)
                maxJDay2 = Math.Max(maxJDay2, Math.Clamp((DateTime.Today - p.StartDate.Date).Days + 1, 1, totalDaysInP));

            var remainingDays = Math.Max(0, totalDaysInP - maxJDay2);

            foreach (var cId in allCatIds)
            {
                // Budget or average ids outside the P&L account set are skipped.
                if (!pnlAccounts.TryGetValue(cId, out var acc)) continue;
                var actual = Math.Round(catTotals.GetValueOrDefault(cId), 2);

                // A positive budget takes precedence; otherwise the historical monthly average is used.
                decimal forecast;
                // A positive budget wins; a zero or negative one falls back to the average, which
                // may itself be zero or negative.
                if (periodBudget.TryGetValue(cId, out var bud) && bud > 0)
                    forecast = bud;
                else
                    forecast = catAvgRevenue.GetValueOrDefault(cId);

                decimal rem = 0;
                // Actual periods keep rem at zero; a Forecast period takes the whole forecast.
                if (status == "Forecast")
                    rem = Math.Round(forecast, 2);
                else if (status == "Blended" && remainingDays > 0)
                {
                    // A forecast of 3,100 over 31 days with 21 remaining gives 2,100.00; a Blended
                    // account with no actuals and no positive forecast stays at zero.
                    if (actual == 0 && forecast > 0)
                    {
                        // No actuals yet: pro-rate the forecast over the remaining days
                        rem = Math.Round(forecast * ((decimal)remainingDays / totalDaysInP), 2);
                    }
                    else if (actual != 0 && maxJDay2 > 0)
                    {
                        // With 500 over 10 elapsed days (50 a day) and a forecast of 3,100 over 31
                        // days (100 a day), the blend is 70 a day, giving 1,470.00 for 21 days;
                        // with no positive forecast, the actual rate stands alone.
                        var actualDailyRate = actual / maxJDay2;
                        var forecastDailyRate = forecast > 0 ? forecast / totalDaysInP : actualDailyRate;
                        // Weight the actual daily rate 60% and the forecast daily rate 40%.
                        var blendedDailyRate = (actualDailyRate * 0.6m) + (forecastDailyRate * 0.4m);
                        // A negative blended projection is floored at zero.
                        rem = Math.Round(Math.Max(0, blendedDailyRate * remainingDays), 2);
                    }
                }

                // Accumulated for the per-account breakdowns across every period.
                accountYtdActual[cId] = accountYtdActual.GetValueOrDefault(cId) + actual;
                accountRemForecast[cId] = accountRemForecast.GetValueOrDefault(cId) + rem;

                // Revenue first, then cost of sales; every other P&L account is treated as
                // operating expense.
                if (IsRevenueAccount(acc)) { actRev += actual; foreRev += rem; }
                else if (IsCostOfSaleAccount(acc)) { actCogs += actual; foreCogs += rem; }
                else { actOpex += actual; foreOpex += rem; }
            }

            // Totals are rounded step by step, so final figures are sums of rounded parts.
            var actTotalRev = Math.Round(actRev, 2);
            var foreTotalRev = Math.Round(foreRev, 2);
            var finTotalRev = Math.Round(actTotalRev + foreTotalRev, 2);
            var finTotalCogs = Math.Round(actCogs + foreCogs, 2);
            var finTotalOpex = Math.Round(actOpex + foreOpex, 2);
            var actTotalExp = Math.Round(actCogs + actOpex, 2);
            var foreTotalExp = Math.Round(foreCogs + foreOpex, 2);
            var finTotalExp = Math.Round(finTotalCogs + finTotalOpex, 2);
            // Gross profit subtracts only cost of sales; net profit further down subtracts all
            // expenses.
            var finGross = Math.Round(finTotalRev - finTotalCogs, 2);

            // PeriodNumber falls back to the position plus one when the stored number is not
            // positive; synthetic periods report a null PeriodId, and both margins are 0 when
            // revenue is 0.
            var dto = new FinancialYearPeriodForecastDto
            {
                PeriodNumber = p.PeriodNumber > 0 ? p.PeriodNumber : i + 1,
                PeriodId = p.FinancialPeriodId == Guid.Empty ? null : p.FinancialPeriodId,
                PeriodName = p.PeriodName,
                ShortMonth = p.StartDate.ToString("MMM yyyy"),
                StartDate = p.StartDate,
                EndDate = p.EndDate,
                Status = status,
                ActualRevenue = Math.Round(actRev, 2),
                ForecastedRemainingRevenue = Math.Round(foreRev, 2),
                TotalRevenue = finTotalRev,

                ActualExpenses = actTotalExp,
                ForecastedRemainingExpenses = foreTotalExp,
                CostOfSales = finTotalCogs,
                OperatingExpenses = finTotalOpex,
                TotalExpenses = finTotalExp,

                GrossProfit = finGross,
                ActualNetProfit = Math.Round(actRev - actTotalExp, 2),
                ForecastedRemainingNetProfit = Math.Round(foreRev - foreTotalExp, 2),
                NetProfit = Math.Round(finTotalRev - finTotalExp, 2),
                GrossMarginPct = finTotalRev != 0 ? Math.Round(finGross / finTotalRev * 100, 2) : 0m,
                NetMarginPct = finTotalRev != 0 ? Math.Round((finTotalRev - finTotalExp) / finTotalRev * 100, 2) : 0m
            };

            // Appended in fyPeriods order, which the cumulative pass relies on.
            periodDtos.Add(dto);
        }

        // Cumulative
        decimal cumRev = 0, cumExp = 0, cumNp = 0;
        // Running totals need every period built first and follow list order, so each period shows
        // the year-to-date sum through itself.
        foreach (var pd in periodDtos)
        {
            cumRev += pd.TotalRevenue;
            cumExp += pd.TotalExpenses;
            cumNp += pd.NetProfit;
            pd.CumulativeRevenue = Math.Round(cumRev, 2);
            pd.CumulativeExpenses = Math.Round(cumExp, 2);
            pd.CumulativeNetProfit = Math.Round(cumNp, 2);
        }

        // Year totals are sums of the already-rounded period values.
        var actRevTotal = Math.Round(periodDtos.Sum(p => p.ActualRevenue), 2);
        var foreRevTotal = Math.Round(periodDtos.Sum(p => p.ForecastedRemainingRevenue), 2);
        var fullYearRev = Math.Round(actRevTotal + foreRevTotal, 2);
        var actExpTotal = Math.Round(periodDtos.Sum(p => p.ActualExpenses), 2);
        var foreExpTotal = Math.Round(periodDtos.Sum(p => p.ForecastedRemainingExpenses), 2);
        var cogsTotal = Math.Round(periodDtos.Sum(p => p.CostOfSales), 2);
        var opexTotal = Math.Round(periodDtos.Sum(p => p.OperatingExpenses), 2);
        var fullYearExp = Math.Round(actExpTotal + foreExpTotal, 2);

        var ytdActualNp = Math.Round(actRevTotal - actExpTotal, 2);
        var remForecastNp = Math.Round(foreRevTotal - foreExpTotal, 2);
        var fullYearGross = Math.Round(fullYearRev - cogsTotal, 2);
        var fullYearNp = Math.Round(fullYearRev - fullYearExp, 2);

        // Revenue accounts with any actual or remaining entry, dropping those whose full-year
        // figure is zero and listing the largest first; the monthly average divides by the period
        // count, at least 1.
        var revAccounts = accountYtdActual.Keys.Union(accountRemForecast.Keys)
            .Where(id => pnlAccounts.ContainsKey(id) && IsRevenueAccount(pnlAccounts[id]))
            .Select(id =>
            {
                var acc = pnlAccounts[id];
                var ytd = Math.Round(accountYtdActual.GetValueOrDefault(id), 2);
                var remaining = Math.Round(accountRemForecast.GetValueOrDefault(id), 2);
                var fullYear = Math.Round(ytd + remaining, 2);
                return new
                {
                    AccountId = id,
                    AccountNumber = acc.AccountNumber,
                    AccountName = acc.AccountName,
                    YtdActual = ytd,
                    RemainingForecast = remaining,
                    FullYearForecast = fullYear,
                    MonthlyAverage = Math.Round(fullYear / Math.Max(1, fyPeriods.Count), 2),
                    PercentOfRevenue = fullYearRev != 0 ? Math.Round(fullYear / fullYearRev * 100, 2) : 0m
                };
            })
            .Where(x => x.FullYearForecast != 0)
            .OrderByDescending(x => x.FullYearForecast)
            .ToList();

        // Same shape for non-revenue accounts, each tagged as CostOfSales or OperatingExpenses and
        // shown as a share of full-year expenses.
        var expAccounts = accountYtdActual.Keys.Union(accountRemForecast.Keys)
            .Where(id => pnlAccounts.ContainsKey(id) && !IsRevenueAccount(pnlAccounts[id]))
            .Select(id =>
            {
                var acc = pnlAccounts[id];
                var ytd = Math.Round(accountYtdActual.GetValueOrDefault(id), 2);
                var remaining = Math.Round(accountRemForecast.GetValueOrDefault(id), 2);
                var fullYear = Math.Round(ytd + remaining, 2);
                return new
                {
                    AccountId = id,
                    AccountNumber = acc.AccountNumber,
                    AccountName = acc.AccountName,
                    ExpenseType = IsCostOfSaleAccount(acc) ? "CostOfSales" : "OperatingExpenses",
                    YtdActual = ytd,
                    RemainingForecast = remaining,
                    FullYearForecast = fullYear,
                    MonthlyAverage = Math.Round(fullYear / Math.Max(1, fyPeriods.Count), 2),
                    PercentOfExpenses = fullYearExp != 0 ? Math.Round(fullYear / fullYearExp * 100, 2) : 0m
                };
            })
            .Where(x => x.FullYearForecast != 0)
            .OrderByDescending(x => x.FullYearForecast)
            .ToList();

        // FinancialYearId is null and IsClosed false when the year was synthesized; all per-period
        // averages divide by the period count, at least 1.
        return new
        {
            FinancialYearId = year?.FinancialYearId,
            FinancialYearName = fyName,
            StartDate = fyStart,
            EndDate = fyEnd,
            IsClosed = year?.IsClosed ?? false,
            TotalPeriods = fyPeriods.Count,
            ActualPeriodsCount = actualCount,
            BlendedPeriodsCount = blendedCount,
            ForecastPeriodsCount = forecastCount,

            Summary = new
            {
                YtdActualRevenue = actRevTotal,
                RemainingForecastRevenue = foreRevTotal,
                FullYearProjectedRevenue = fullYearRev,
                RevenuePerPeriod = Math.Round(fullYearRev / Math.Max(1, fyPeriods.Count), 2),

                YtdActualExpenses = actExpTotal,
                RemainingForecastExpenses = foreExpTotal,
                CostOfSales = cogsTotal,
                OperatingExpenses = opexTotal,
                FullYearProjectedExpenses = fullYearExp,
                ExpensesPerPeriod = Math.Round(fullYearExp / Math.Max(1, fyPeriods.Count), 2),
                ExpensePercentOfRevenue = fullYearRev != 0 ? Math.Round(fullYearExp / fullYearRev * 100, 2) : 0m,

                GrossProfit = fullYearGross,
                FullYearGrossMarginPct = fullYearRev != 0 ? Math.Round(fullYearGross / fullYearRev * 100, 2) : 0m,
                YtdActualNetProfit = ytdActualNp,
                RemainingForecastNetProfit = remForecastNp,
                FullYearProjectedNetProfit = fullYearNp,
                AverageMonthlyNetProfitForecast = Math.Round(fullYearNp / Math.Max(1, fyPeriods.Count), 2),
                NetProfitMarginPctForecast = fullYearRev != 0 ? Math.Round(fullYearNp / fullYearRev * 100, 2) : 0m
            },

            Periods = periodDtos,
            RevenueAccountBreakdown = revAccounts,
            ExpenseAccountBreakdown = expAccounts
        };
    }
}
