/*
 * Builds a cash-flow report for one financial year, mixing posted bank movements with projections.
 * It picks a year and its periods, falling back to twelve generated monthly periods when the year
 * has none. The opening bank balance comes from liquid-account postings before the year starts.
 * Posted lines from one year before the start through the year end are sorted into the year's
 * periods or into earlier month keys. Those buckets give per-category monthly averages, which
 * drive a period-by-period walk that labels each period Actual, Blended or Forecast and chains
 * closing balances into the yearly, category and per-bank summaries.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Accounting;

namespace Talnomex.Backend.Services.Reporting;

public partial class AnalyticsService
{
    /// <summary>
    /// Returns an anonymous object. Every period always gets one DTO, and every category key always
    /// appears in both breakdowns, even when there are no postings.
    /// </summary>
    public async Task<object> GetFinancialYearCashFlowAutofillAsync(Guid? financialYearId = null)
    {
        // 1. Fiscal Year Context
        var fyList = await _context.FinancialYears
            .Include(y => y.Periods)
            .OrderByDescending(y => y.StartDate)
            .ToListAsync();

        // The year is chosen in this order: the requested id, then the year whose dates contain
        // today, then the year holding the period of the latest posted journal, then the year with
        // the newest start date. If there are no years at all it stays null.
        FinancialYear? selectedFY = null;
        if (financialYearId.HasValue)
        {
            // An id that matches no loaded year falls through to the automatic choice below, the
            // same as passing no id.
            selectedFY = fyList.FirstOrDefault(y => y.FinancialYearId == financialYearId.Value);
        }

        if (selectedFY == null)
        {
            selectedFY = fyList.FirstOrDefault(y => y.StartDate.Date <= DateTime.Today && y.EndDate.Date >= DateTime.Today);
            if (selectedFY == null)
            {
                // Posted journals are ranked by their period's end date, or by the journal date
                // when they have no period. Only a journal with a period can identify a year here.
                var latestJournal = await _context.JournalEntries
                    .Include(j => j.FinancialPeriod)
                    .Where(j => j.IsPosted)
                    .OrderByDescending(j => j.FinancialPeriod != null ? j.FinancialPeriod.EndDate : j.JournalDate)
                    .FirstOrDefaultAsync();

                if (latestJournal?.FinancialPeriod != null)
                {
                    selectedFY = fyList.FirstOrDefault(y => y.Periods.Any(p => p.FinancialPeriodId == latestJournal.FinancialPeriod.FinancialPeriodId));
                }
            }
            selectedFY ??= fyList.FirstOrDefault();
        }

        // With no year at all, a year starting on the first of March is assumed. In January or
        // February that is March of the previous calendar year, otherwise March of this one. The
        // end is a year later minus one day, for example the last day of February.
        var fyStart = selectedFY != null ? selectedFY.StartDate.Date : new DateTime(DateTime.Today.Month < 3 ? DateTime.Today.Year - 1 : DateTime.Today.Year, 3, 1);
        var fyEnd = selectedFY != null ? selectedFY.EndDate.Date : fyStart.AddYears(1).AddDays(-1);
        var fyName = selectedFY?.YearName ?? $"FY {fyStart:yyyy}/{fyEnd:yyyy}";

        // Real periods are ordered by number, then start date. The index in this list is the key
        // used for every bucket and DTO below.
        var fyPeriods = selectedFY?.Periods.OrderBy(p => p.PeriodNumber).ThenBy(p => p.StartDate).ToList() ?? new List<FinancialPeriod>();
        if (!fyPeriods.Any())
        {
            // Twelve generated months use Guid.Empty as their id, and later code checks for that
            // value. Each ends the day before the next starts, so a start on the first of March
            // gives an end on the 31st.
            for (int m = 1; m <= 12; m++)
            {
                var start = fyStart.AddMonths(m - 1);
                var end = start.AddMonths(1).AddDays(-1);
                fyPeriods.Add(new FinancialPeriod
                {
                    FinancialPeriodId = Guid.Empty,
                    PeriodNumber = m,
                    PeriodName = start.ToString("MMMM yyyy"),
                    StartDate = start,
                    EndDate = end
                });
            }
        }

        // 2. Load Accounts for Classification
        var accounts = await _context.ChartOfAccounts.Include(a => a.Category).Where(a => !a.IsGroup).ToListAsync();
        // ToDictionary throws on a duplicate AccountId. The classifier in the local function looks
        // up accounts through this map.
        var accountMap = accounts.ToDictionary(a => a.AccountId, a => a);
        // Only accounts accepted by IsLiquidAccount count as cash. Their ids decide which lines
        // feed the opening balance and the per-bank totals.
        var bankAccounts = accounts.Where(IsLiquidAccount).OrderBy(a => a.AccountNumber).ToList();
        var bankAccountIds = bankAccounts.Select(b => b.AccountId).ToHashSet();

        Dictionary<Guid, List<Talnomex.Backend.Models.JournalLine>> linesByJournal;

        // Lines qualify when they are on a liquid account, in a posted journal, and dated before
        // the year. A journal's period start is used as its date when it has a period, otherwise
        // its journal date.
        var priorQuery = _context.JournalLines
            .AsNoTracking()
            .Include(l => l.Journal)
            .ThenInclude(j => j.FinancialPeriod)
            .Where(l => bankAccountIds.Contains(l.AccountId) && l.Journal != null && l.Journal.IsPosted &&
                        ((l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate < fyStart) ||
                         (l.Journal.FinancialPeriod == null && l.Journal.JournalDate < fyStart)));

        var priorLines = await priorQuery.ToListAsync();
        // Every bank starts at zero, so a bank with no earlier postings still reports an opening
        // balance of 0.
        var bankOpeningByAcc = bankAccounts.ToDictionary(b => b.AccountId, _ => 0m);
        foreach (var pl in priorLines)
            bankOpeningByAcc[pl.AccountId] = bankOpeningByAcc.GetValueOrDefault(pl.AccountId) + (pl.Debit - pl.Credit);

        var actualOpeningCashBalance = Math.Round(bankOpeningByAcc.Values.Sum(), 2);

        // The history window begins one year before the financial year. The year before supplies
        // baseline months even when the current year has few postings.
        var histStart = fyStart.AddYears(-1);
        // Generated periods are left out by their Guid.Empty id. With only generated periods,
        // lines are selected by date alone.
        var fyPeriodIds = fyPeriods.Where(p => p.FinancialPeriodId != Guid.Empty).Select(p => p.FinancialPeriodId).ToHashSet();
        var query = _context.JournalLines
            .AsNoTracking()
            .Include(l => l.Journal)
            .ThenInclude(j => j.FinancialPeriod)
            .Where(l => l.Journal != null && l.Journal.IsPosted &&
                       ((l.Journal.FinancialPeriodId != null && fyPeriodIds.Contains(l.Journal.FinancialPeriodId.Value)) ||
                        (l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate >= histStart && l.Journal.FinancialPeriod.EndDate <= fyEnd) ||
                        (l.Journal.FinancialPeriod == null && l.Journal.JournalDate >= histStart && l.Journal.JournalDate <= fyEnd)));

        var allLines = await query.ToListAsync();
        linesByJournal = allLines.GroupBy(l => l.JournalId).ToDictionary(g => g.Key, g => g.ToList());

        // Dynamically bucket each posted journal to the correct chronological period window (or off-calendar date-range) in-memory
        var linesByPeriodIndex = Enumerable.Range(0, fyPeriods.Count).ToDictionary(i => i, _ => new List<Talnomex.Backend.Models.JournalLine>());
        // Keyed by year and two-digit month of the effective date, such as 2023-07. Each key later
        // counts as one baseline month.
        var linesOutsideFy = new Dictionary<string, List<Talnomex.Backend.Models.JournalLine>>();

        foreach (var l in allLines)
        {
            int? matchIndex = null;
            // A line is matched first by the id of its journal's period, so postings in a real
            // period of this year always land in that period.
            if (l.Journal?.FinancialPeriodId != null)
            {
                var foundIdx = fyPeriods.FindIndex(p => p.FinancialPeriodId == l.Journal.FinancialPeriodId.Value);
                if (foundIdx >= 0) matchIndex = foundIdx;
            }

            if (matchIndex == null && l.Journal != null)
            {
                // Otherwise the reference date is the journal's period start, or the journal date.
                // It matches the first period starting in the same calendar month, or the first
                // whose date range contains it.
                var refDate = l.Journal.FinancialPeriod?.StartDate ?? l.Journal.JournalDate;
                var timeframeIdx = fyPeriods.FindIndex(p => (p.StartDate.Year == refDate.Year && p.StartDate.Month == refDate.Month) || (refDate.Date >= p.StartDate.Date && refDate.Date <= p.EndDate.Date));
                if (timeframeIdx >= 0) matchIndex = timeframeIdx;
            }

            if (matchIndex != null)
            {
                // Lines that match no period and fall on or after the year start are placed in no
                // bucket and are not counted anywhere below.
                linesByPeriodIndex[matchIndex.Value].Add(l);
            }
            else if (l.Journal != null)
            {
                var effDate = l.Journal.FinancialPeriod?.StartDate ?? l.Journal.JournalDate;
                if (effDate.Date < fyStart)
                {
                    var key = $"{effDate.Year}-{effDate.Month:D2}";
                    if (!linesOutsideFy.ContainsKey(key)) linesOutsideFy[key] = new List<Talnomex.Backend.Models.JournalLine>();
                    linesOutsideFy[key].Add(l);
                }
            }
        }

        // 3. Discover Cadence Baseline (completed months of the fiscal year plus months before it)
        var fyCompletedKeys = linesByPeriodIndex
            .Where(kv => kv.Value.Any(l => l.Journal != null))
            .Select(kv => kv.Key)
            .OrderBy(i => i)
            .ToList();

        // These category names are the fixed keys shared by the baseline, the per-period maps, the
        // DTO fields and the local classifier function. A name changed here must change in all of
        // those places, or the indexers will throw.
        var histInflowByCat = new Dictionary<string, decimal>
        {
            ["Customer Collections"] = 0m,
            ["Direct & Other Inflows"] = 0m
        };
        var histOutflowByCat = new Dictionary<string, decimal>
        {
            ["Suppliers & Direct Costs"] = 0m,
            ["Payroll & Staff Costs"] = 0m,
            ["Operating Overheads"] = 0m,
            ["SARS & Statutory Taxes"] = 0m,
            ["Asset & Debt Service"] = 0m
        };

        // Counts only months that produced some classified cash, so empty months do not dilute the
        // averages.
        int histDenominatorMonths = 0;
        // The list holds every period with lines, whether or not it has ended. Only periods that
        // have ended, or the single month with any data, join the pool.
        foreach (var idx in fyCompletedKeys)
        {
            var endDate = fyPeriods[idx].EndDate;

            // A period that has not ended yet is left out of the pool, unless it is the only month with data.
            if (endDate.Date >= DateTime.Today && (fyCompletedKeys.Count > 1 || linesOutsideFy.Count > 0))
            {
                continue;
            }

            // In this loop only the category maps are used. The mapped flag is redundant with the
            // sums checked next.
            var (mInflows, mOutflows, isMapped) = CalculateCadenceBreakdowns(linesByPeriodIndex[idx], true);

            if (mInflows.Values.Sum() > 0 || mOutflows.Values.Sum() > 0)
            {
                histDenominatorMonths++;
                foreach (var kv in mInflows) histInflowByCat[kv.Key] += kv.Value;
                foreach (var kv in mOutflows) histOutflowByCat[kv.Key] += kv.Value;
            }
        }

        // Each earlier month found in the history window adds its own totals and counts as one
        // baseline month.
        foreach (var month in linesOutsideFy)
        {
            var (mInflows, mOutflows, isMapped) = CalculateCadenceBreakdowns(month.Value, true);
            if (mInflows.Values.Sum() > 0 || mOutflows.Values.Sum() > 0)
            {
                histDenominatorMonths++;
                foreach (var kv in mInflows) histInflowByCat[kv.Key] += kv.Value;
                foreach (var kv in mOutflows) histOutflowByCat[kv.Key] += kv.Value;
            }
        }

        // Monthly average per category across the baseline months
        var denomMonths = Math.Max(1, histDenominatorMonths);
        var monthlyAvgInflowByCat = histInflowByCat
            .ToDictionary(k => k.Key, k => k.Value / denomMonths);
        var monthlyAvgOutflowByCat = histOutflowByCat
            .ToDictionary(k => k.Key, k => k.Value / denomMonths);
        // 3c. Capital Asset & Debt Financing Baseline (FixedAssets + AssetFinancingSchedules)
        var fixedAssets = await _context.FixedAssets
            .Include(a => a.FinancingSchedules)
            .Where(a => a.Status == AssetStatus.Active &&
                        (a.FinancePeriodMonths > 0 ||
                         a.MonthlyRepaymentAmount > 0m))
            .AsNoTracking()
            .ToListAsync();

        // An asset whose schedule has no instalment due from today on is paid off, so its
        // repayment is left out.
        var totalMonthlyAssetDebt = Math.Round(fixedAssets.Where(a => !a.FinancingSchedules.Any() || a.FinancingSchedules.Any(s => s.DueDate.Date >= DateTime.Today)).Sum(a => a.MonthlyRepaymentAmount), 2);
        // The repayment total only raises the debt average, never lowers it. If history shows
        // 4,000 a month and current repayments total 3,000, the figure stays 4,000.
        if (totalMonthlyAssetDebt > monthlyAvgOutflowByCat["Asset & Debt Service"])
        {
            monthlyAvgOutflowByCat["Asset & Debt Service"] = totalMonthlyAssetDebt;
        }

        // 3d. Payroll Disbursement Baseline (PayrollEmployees)
        var payrollRoster = await _context.PayrollEmployees
            .AsNoTracking()
            .Where(e => e.SA_ID != null || e.PassportNumber != null)
            .ToListAsync();

        var totalMonthlyPayrollSalaries = Math.Round(payrollRoster.Sum(e => e.BasicSalary), 2);
        // Roster salaries are used only when the history shows no payroll outflow at all.
        // Otherwise the history wins, even if it is lower.
        if (monthlyAvgOutflowByCat["Payroll & Staff Costs"] == 0m && totalMonthlyPayrollSalaries > 0m)
        {
            monthlyAvgOutflowByCat["Payroll & Staff Costs"] = totalMonthlyPayrollSalaries;
        }

        // 4. Cadence Period Loop
        var bankYtdInflows = bankAccounts.ToDictionary(b => b.AccountId, _ => 0m);
        var bankYtdOutflows = bankAccounts.ToDictionary(b => b.AccountId, _ => 0m);

        // This is the highest period index that has any lines, or -1 when none does. Earlier
        // periods with actuals are then treated as closed.
        var lastActualIndex = fyCompletedKeys.Any() ? fyCompletedKeys.Last() : -1;

        var periodsDtos = new List<FinancialYearCashFlowPeriodDto>();
        // The first period opens at the prior-year bank balance. Each later period opens at the
        // previous period's closing balance.
        var runningCashBalance = actualOpeningCashBalance;
        var cumulativeInflows = 0m;
        var cumulativeOutflows = 0m;
        var cumulativeNetCashFlow = 0m;

        int actualCount = 0;
        int blendedCount = 0;
        int forecastCount = 0;

        // ytd maps gather posted amounts per category, and rem maps gather projected amounts. Both
        // feed the category breakdowns.
        var ytdInflowByCat = histInflowByCat.Keys.ToDictionary(k => k, _ => 0m);
        var remInflowByCat = histInflowByCat.Keys.ToDictionary(k => k, _ => 0m);
        var ytdOutflowByCat = histOutflowByCat.Keys.ToDictionary(k => k, _ => 0m);
        var remOutflowByCat = histOutflowByCat.Keys.ToDictionary(k => k, _ => 0m);

        for (int i = 0; i < fyPeriods.Count; i++)
        {
            var p = fyPeriods[i];
            var pLines = linesByPeriodIndex[i];
            // Classifies this period's lines into the same category keys. The maps always contain
            // every key, so the direct indexing further down cannot miss.
            var (mappedActuals, mappedOutflows, _) = CalculateCadenceBreakdowns(pLines, false);

            foreach (var l in pLines.Where(l => bankAccountIds.Contains(l.AccountId)))
            {
                bankYtdInflows[l.AccountId] = bankYtdInflows.GetValueOrDefault(l.AccountId) + l.Debit;
                bankYtdOutflows[l.AccountId] = bankYtdOutflows.GetValueOrDefault(l.AccountId) + l.Credit;
            }

            var inflowActual = Math.Round(mappedActuals.Values.Sum(), 2);
            var outflowActual = Math.Round(mappedOutflows.Values.Sum(), 2);
            // A period counts as having actuals only when its classified cash is non-zero, not
            // merely when it has lines.
            var hasActuals = inflowActual > 0m || outflowActual > 0m;

            // Closed status check
            var isTemporallyPart = DateTime.Today >= p.StartDate.Date && DateTime.Today <= p.EndDate.Date;
            // A period counts as closed if it has ended, carries either closed flag, or has
            // actuals and comes before the last period with postings.
            var isClosedPeriod = p.EndDate.Date < DateTime.Today || p.IsClosed || p.IsGlClosed || (hasActuals && i < lastActualIndex);

            string status;
            // A period containing today is never Actual through this branch, even when it is
            // flagged closed.
            if (hasActuals && isClosedPeriod && !isTemporallyPart)
            {
                status = "Actual";
                actualCount++;
            }
            else if (hasActuals)
            {
                var windowDays = Math.Max(1, (p.EndDate.Date - p.StartDate.Date).Days + 1);
                // This is the day number of the latest posting in the period, clamped to the
                // period. In a 30-day period, a last posting on day 25 gives 25, below 28, so an
                // open period becomes Blended. A posting on day 29 gives 29, so it is Actual.
                var ytdDays = pLines.Any() ? pLines.Max(l => Math.Clamp((l.Journal!.JournalDate.Date - p.StartDate.Date).Days + 1, 1, windowDays)) : 1;

                // Period containing today, or an open period whose last posting is more than two days before its end
                if (isTemporallyPart || (ytdDays < windowDays - 2 && !p.IsClosed && !p.IsGlClosed))
                {
                    status = "Blended";
                    blendedCount++;
                }
                else
                {
                    // Closed, or postings reach the last two days of the period
                    status = "Actual";
                    actualCount++;
                }
            }
            else
            {
                status = "Forecast";
                forecastCount++;
            }

            var totalDaysInP = Math.Max(1, (p.EndDate.Date - p.StartDate.Date).Days + 1);
            // Days already covered by postings. A period without lines has 0, so all of its days
            // count as remaining.
            var logDays = pLines.Any() ? pLines.Max(l => Math.Clamp((l.Journal!.JournalDate.Date - p.StartDate.Date).Days + 1, 1, totalDaysInP)) : 0;

            // Temporally accurate current month day count: adjusts to current physical day (e.g. 18/30) for dynamic burn-rates
            if (isTemporallyPart)
            {
                // The period containing today counts at least through today. On day 18 of 30,
                // logDays is 18 and 12 days remain, even if the last posting was earlier.
                logDays = Math.Max(logDays, Math.Clamp((DateTime.Today - p.StartDate.Date).Days + 1, 1, totalDaysInP));
            }

            var mtdRemainingDays = Math.Max(0, totalDaysInP - logDays);

            // Actual periods project 0, and Forecast periods take the full monthly average.
            // Blended periods project only the days that remain.
            var forecastInflows = new Dictionary<string, decimal>();
            foreach (var cat in histInflowByCat.Keys)
            {
                var actual = Math.Round(mappedActuals.GetValueOrDefault(cat), 2);
                var avg = monthlyAvgInflowByCat.GetValueOrDefault(cat);
                var projected = 0m;

                if (status == "Forecast")
                {
                    projected = Math.Round(avg, 2);
                }
                else if (status == "Blended" && mtdRemainingDays > 0)
                {
                    if (actual == 0m && avg > 0m)
                    {
                        // With no actual yet, the average is prorated by the days remaining. An
                        // average of 3,000 with 12 of 30 days left projects 1,200.
                        projected = Math.Round(avg * ((decimal)mtdRemainingDays / (decimal)totalDaysInP), 2);
                    }
                    else if (actual > 0m && logDays > 0)
                    {
                        var avgRunRateActual = actual / (decimal)logDays;
                        var avgRunRateHist = avg > 0m ? avg / (decimal)totalDaysInP : avgRunRateActual;
                        // The daily rate weights this month's pace 60% and the history 40%. For
                        // example, 1,800 over 18 days gives 100 a day, and an average of 1,500
                        // over 30 days gives 50 a day. Blended that is 80 a day, times 12
                        // remaining days, or 960. Without history, the actual pace alone is used.
                        var blendedDailyRate = (avgRunRateActual * 0.6m) + (avgRunRateHist * 0.4m);
                        projected = Math.Round(blendedDailyRate * (decimal)mtdRemainingDays, 2);
                    }
                }

                forecastInflows[cat] = projected;
                ytdInflowByCat[cat] += actual;
                remInflowByCat[cat] += projected;
            }

            var forecastOutflows = new Dictionary<string, decimal>();
            foreach (var cat in histOutflowByCat.Keys)
            {
                var actual = Math.Round(mappedOutflows.GetValueOrDefault(cat), 2);
                var avg = monthlyAvgOutflowByCat.GetValueOrDefault(cat);
                var projected = 0m;

                if (status == "Forecast")
                {
                    projected = Math.Round(avg, 2);
                }
                else if (status == "Blended" && mtdRemainingDays > 0)
                {
                    if (actual == 0m && avg > 0m)
                    {
                        // Interval-based expenses (payroll, asset & debt service, statutory taxes) occur once a month
                        if (cat == "Payroll & Staff Costs" || cat == "Asset & Debt Service" || cat == "SARS & Statutory Taxes")
                        {
                            // These categories project the full monthly average even late in the
                            // month. They are treated as a single payment, not as daily spending.
                            projected = Math.Round(avg, 2);
                        }
                        else
                        {
                            // Other outflow categories are prorated by the remaining days, the
                            // same way as inflows.
                            projected = Math.Round(avg * ((decimal)mtdRemainingDays / (decimal)totalDaysInP), 2);
                        }
                    }
                    else if (actual > 0m && logDays > 0)
                    {
                        var avgRunRateActual = actual / (decimal)logDays;
                        var avgRunRateHist = avg > 0m ? avg / (decimal)totalDaysInP : avgRunRateActual;
                        var blendedDailyRate = (avgRunRateActual * 0.6m) + (avgRunRateHist * 0.4m);
                        projected = Math.Round(blendedDailyRate * (decimal)mtdRemainingDays, 2);
                    }
                }

                forecastOutflows[cat] = projected;
                ytdOutflowByCat[cat] += actual;
                remOutflowByCat[cat] += projected;
            }

            var forecastInflowTotal = Math.Round(forecastInflows.Values.Sum(), 2);
            // A period's total is posted cash plus projection. For an Actual period the projection
            // is 0.
            var totalInflows = Math.Round(inflowActual + forecastInflowTotal, 2);

            var forecastOutflowTotal = Math.Round(forecastOutflows.Values.Sum(), 2);
            var totalOutflows = Math.Round(outflowActual + forecastOutflowTotal, 2);

            var customerCollections = Math.Round(mappedActuals["Customer Collections"] + forecastInflows["Customer Collections"], 2);
            var otherInflowsTotal = Math.Round(mappedActuals["Direct & Other Inflows"] + forecastInflows["Direct & Other Inflows"], 2);

            var operatingOutflows = Math.Round(mappedOutflows["Suppliers & Direct Costs"] + forecastOutflows["Suppliers & Direct Costs"], 2);
            var staffOutflows = Math.Round(mappedOutflows["Payroll & Staff Costs"] + forecastOutflows["Payroll & Staff Costs"], 2);
            var overheadOutflows = Math.Round(mappedOutflows["Operating Overheads"] + forecastOutflows["Operating Overheads"], 2);
            // The DTO's OperatingOutflows combines suppliers, payroll and overheads. Taxes and
            // debt are reported separately.
            var regularOpOutflows = Math.Round(operatingOutflows + staffOutflows + overheadOutflows, 2);

            var statutoryOutflows = Math.Round(mappedOutflows["SARS & Statutory Taxes"] + forecastOutflows["SARS & Statutory Taxes"], 2);
            var debtOutflows = Math.Round(mappedOutflows["Asset & Debt Service"] + forecastOutflows["Asset & Debt Service"], 2);

            var openingCash = Math.Round(runningCashBalance, 2);
            var netActual = Math.Round(inflowActual - outflowActual, 2);
            var netForecast = Math.Round(forecastInflowTotal - forecastOutflowTotal, 2);
            var netCashFlow = Math.Round(totalInflows - totalOutflows, 2);
            // Each step is rounded to two decimals, so the opening and closing chain stays
            // consistent period to period.
            var closingCash = Math.Round(openingCash + netCashFlow, 2);

            runningCashBalance = closingCash;
            cumulativeInflows = Math.Round(cumulativeInflows + totalInflows, 2);
            cumulativeOutflows = Math.Round(cumulativeOutflows + totalOutflows, 2);
            cumulativeNetCashFlow = Math.Round(cumulativeNetCashFlow + netCashFlow, 2);

            periodsDtos.Add(new FinancialYearCashFlowPeriodDto
            {
                PeriodNumber = p.PeriodNumber > 0 ? p.PeriodNumber : i + 1,
                PeriodId = p.FinancialPeriodId != Guid.Empty ? p.FinancialPeriodId : null,
                PeriodName = p.PeriodName,
                ShortMonth = p.StartDate.ToString("MMM yyyy"),
                StartDate = p.StartDate,
                EndDate = p.EndDate,

                Status = status,
                OpeningCashBalance = openingCash,

                // Detailed Cash Inflow Categories
                ActualInflows = inflowActual,
                ForecastedRemainingInflows = forecastInflowTotal,
                CustomerCollections = customerCollections,
                OtherInflows = otherInflowsTotal,
                TotalInflows = totalInflows,

                // Detailed Cash Outflow Categories
                ActualOutflows = outflowActual,
                ForecastedRemainingOutflows = forecastOutflowTotal,
                OperatingOutflows = regularOpOutflows,
                TaxAndStatutoryOutflows = statutoryOutflows,
                DebtAndCapexOutflows = debtOutflows,
                TotalOutflows = totalOutflows,

                // Cash Position Metrics
                ActualNetCashFlow = netActual,
                ForecastedRemainingNetCashFlow = netForecast,
                NetCashFlow = netCashFlow,
                ClosingCashBalance = closingCash,
                NetCashMarginPct = totalInflows != 0m ? Math.Round((netCashFlow / totalInflows) * 100m, 2) : 0m,

                // Cumulative (Year-to-Date cumulative totals)
                CumulativeInflows = cumulativeInflows,
                CumulativeOutflows = cumulativeOutflows,
                CumulativeNetCashFlow = cumulativeNetCashFlow
            });
        }
        // 5. YTD Actuals & Forecast Roll-up Summaries
        var ytdInflowActualTotal = Math.Round(periodsDtos.Sum(p => p.ActualInflows), 2);
        // Year totals are summed from the period DTOs, so they match the rounded per-period
        // figures.
        var remFcstInflows = Math.Round(periodsDtos.Sum(p => p.ForecastedRemainingInflows), 2);
        var fullYearInflows = Math.Round(ytdInflowActualTotal + remFcstInflows, 2);

        var ytdOutflowActualTotal = Math.Round(periodsDtos.Sum(p => p.ActualOutflows), 2);
        var remFcstOutflows = Math.Round(periodsDtos.Sum(p => p.ForecastedRemainingOutflows), 2);
        var fullYearOutflows = Math.Round(ytdOutflowActualTotal + remFcstOutflows, 2);

        var totalYtdNetActual = Math.Round(ytdInflowActualTotal - ytdOutflowActualTotal, 2);
        var totalFcstNetRemaining = Math.Round(remFcstInflows - remFcstOutflows, 2);
        var fullYearNetCashFlow = Math.Round(fullYearInflows - fullYearOutflows, 2);
        // Ending cash includes the projections. With no periods it equals the opening balance.
        var fullYearEndingCash = periodsDtos.Any() ? periodsDtos.Last().ClosingCashBalance : actualOpeningCashBalance;

        // Because the ordering is stable, ties on closing balance go to the earlier period. Both
        // values are null only when there are no periods.
        var worstMonth = periodsDtos.OrderBy(p => p.ClosingCashBalance).FirstOrDefault();
        var bestMonth = periodsDtos.OrderByDescending(p => p.ClosingCashBalance).FirstOrDefault();

        // This is average monthly outflows, not cash. It is the full-year outflow divided by the
        // period count, with at least 1 as the divisor.
        var avgMonthlyCash = Math.Round(fullYearOutflows / Math.Max(1, fyPeriods.Count), 2);
        // Burn is counted only when the year's net cash flow is negative. A net of -12,000 over 12
        // periods gives a burn of 1,000 a month.
        var monthlyBurn = fullYearNetCashFlow < 0 ? Math.Round(Math.Abs(fullYearNetCashFlow) / Math.Max(1, fyPeriods.Count), 2) : 0m;
        // Runway is the months the projected ending cash lasts at that burn, so 5,000 at 1,000 a
        // month gives 5.0. It is 0 when there is no burn or the ending cash is not positive.
        var runway = monthlyBurn > 0m && fullYearEndingCash > 0m ? Math.Round(fullYearEndingCash / monthlyBurn, 1) : 0m;

        // 6. Category Breakdown
        var inflowCategoryBreakdown = ytdInflowByCat.Keys.Select(k => new
        {
            Code = k,
            Name = k,
            Ytd = Math.Round(ytdInflowByCat[k], 2),
            RemainingForecast = Math.Round(remInflowByCat[k], 2),
            FullYearForecast = Math.Round(ytdInflowByCat[k] + remInflowByCat[k], 2),
            RunRate = fyPeriods.Count > 0 ? Math.Round((ytdInflowByCat[k] + remInflowByCat[k]) / fyPeriods.Count, 2) : 0m,
            SharePct = fullYearInflows != 0m ? Math.Round((ytdInflowByCat[k] + remInflowByCat[k]) / fullYearInflows * 100m, 2) : 0m
        }).OrderByDescending(x => x.FullYearForecast).ToList();

        // Mirrors the inflow breakdown. RunRate spreads the full-year figure evenly over the
        // periods, SharePct is that category's percentage of full-year outflows, and the list is
        // sorted largest first.
        var outflowCategoryBreakdown = ytdOutflowByCat.Keys.Select(k => new
        {
            Code = k,
            Name = k,
            Ytd = Math.Round(ytdOutflowByCat[k], 2),
            RemainingForecast = Math.Round(remOutflowByCat[k], 2),
            FullYearForecast = Math.Round(ytdOutflowByCat[k] + remOutflowByCat[k], 2),
            RunRate = fyPeriods.Count > 0 ? Math.Round((ytdOutflowByCat[k] + remOutflowByCat[k]) / fyPeriods.Count, 2) : 0m,
            SharePct = fullYearOutflows != 0m ? Math.Round((ytdOutflowByCat[k] + remOutflowByCat[k]) / fullYearOutflows * 100m, 2) : 0m
        }).OrderByDescending(x => x.FullYearForecast).ToList();

        // 7. Individual Bank Account Breakdown
        var totalBankActivity = bankAccounts.Sum(b => bankYtdInflows.GetValueOrDefault(b.AccountId) + bankYtdOutflows.GetValueOrDefault(b.AccountId) > 0
            ? bankYtdInflows.GetValueOrDefault(b.AccountId) + bankYtdOutflows.GetValueOrDefault(b.AccountId)
            : (fullYearInflows + fullYearOutflows > 0 ? (fullYearInflows + fullYearOutflows) / Math.Max(1, bankAccounts.Count) : 1m));

        // The remaining forecast is split by each bank's share of activity, where activity is its
        // YTD debits plus credits. Banks with 6,000 and 4,000 of activity split 5,000 of remaining
        // inflows as 3,000 and 2,000. A bank with no activity adds an even share of the full-year
        // flows to the denominator, or 1 when there are no flows.
        var bankTrackBreakdown = bankAccounts.Select((b, idx) =>
        {
            var bYtdIn = bankYtdInflows.GetValueOrDefault(b.AccountId);
            var bYtdOut = bankYtdOutflows.GetValueOrDefault(b.AccountId);
            // The 0.01 floor keeps the division defined if the total activity is 0.
            var bFcstIn = remFcstInflows > 0m ? Math.Round(remFcstInflows * ((bYtdIn > 0m || bankYtdOutflows.Values.Sum() > 0m ? (bYtdIn + bYtdOut) : 0m) / Math.Max(0.01m, totalBankActivity)), 2) : 0m;
            var bFcstOut = remFcstOutflows > 0m ? Math.Round(remFcstOutflows * ((bYtdIn > 0m || bankYtdOutflows.Values.Sum() > 0m ? (bYtdIn + bYtdOut) : 0m) / Math.Max(0.01m, totalBankActivity)), 2) : 0m;

            return new
            {
                AccountId = b.AccountId,
                AccountNumber = b.AccountNumber,
                AccountName = b.AccountName,
                YtdInflows = Math.Round(bYtdIn, 2),
                RemForecastedInflows = bFcstIn,
                FullYearInflows = Math.Round(bYtdIn + bFcstIn, 2),
                YtdOutflows = Math.Round(bYtdOut, 2),
                RemForecastedOutflows = bFcstOut,
                FullYearOutflows = Math.Round(bYtdOut + bFcstOut, 2),
                NetCashImpact = Math.Round((bYtdIn - bYtdOut) + (bFcstIn - bFcstOut), 2),
                // Balances per bank for the scheduled bank-balances report.
                OpeningBalance = Math.Round(bankOpeningByAcc.GetValueOrDefault(b.AccountId), 2),
                CurrentBalance = Math.Round(bankOpeningByAcc.GetValueOrDefault(b.AccountId) + bYtdIn - bYtdOut, 2),
                ForecastClosingBalance = Math.Round(bankOpeningByAcc.GetValueOrDefault(b.AccountId) + bYtdIn - bYtdOut + bFcstIn - bFcstOut, 2)
            };
        }).ToList();

        // EndingCash is the opening balance plus posted net cash only. ClosingCash is the last
        // period's closing balance, which includes projections.
        return new
        {
            FinancialYearId = selectedFY?.FinancialYearId,
            FyName = fyName,
            FyStart = fyStart,
            FyEnd = fyEnd,
            IsClosed = selectedFY?.IsClosed ?? false,
            TotalPeriods = fyPeriods.Count,
            ActualPeriods = actualCount,
            BlendedPeriods = blendedCount,
            ForecastPeriods = forecastCount,

            Cards = new
            {
                OpeningCash = actualOpeningCashBalance,
                EndingCash = Math.Round(actualOpeningCashBalance + totalYtdNetActual, 2),
                ClosingCash = fullYearEndingCash,

                YtdInflows = ytdInflowActualTotal,
                RemainingForecastedInflows = remFcstInflows,
                FullYearInflows = fullYearInflows,
                AverageMonthlyInflows = Math.Round(fullYearInflows / Math.Max(1, fyPeriods.Count), 2),

                YtdOutflows = ytdOutflowActualTotal,
                RemainingForecastedOutflows = remFcstOutflows,
                OperatingOutflows = Math.Round(periodsDtos.Sum(p => p.OperatingOutflows), 2),
                TaxAndStatutoryOutflows = Math.Round(periodsDtos.Sum(p => p.TaxAndStatutoryOutflows), 2),
                DebtAndCapexOutflows = Math.Round(periodsDtos.Sum(p => p.DebtAndCapexOutflows), 2),
                FullYearOutflows = fullYearOutflows,
                AverageMonthlyOutflows = avgMonthlyCash,

                YtdNetCashFlow = totalYtdNetActual,
                RemainingForecastedNetCashFlow = totalFcstNetRemaining,
                FullYearNetCashFlow = fullYearNetCashFlow,
                AverageMonthlyNetCashFlow = Math.Round(fullYearNetCashFlow / Math.Max(1, fyPeriods.Count), 2),
                FullYearNetCashMarginPct = fullYearInflows != 0m ? Math.Round((fullYearNetCashFlow / fullYearInflows) * 100m, 2) : 0m,

                CashRunwayMonths = runway,
                PositiveCashMonths = periodsDtos.Count(p => p.NetCashFlow >= 0m),
                TightestMonth = worstMonth != null ? new { ShortMonth = worstMonth.ShortMonth, PeriodName = worstMonth.PeriodName, Balance = worstMonth.ClosingCashBalance } : null,
                HealthiestMonth = bestMonth != null ? new { ShortMonth = bestMonth.ShortMonth, PeriodName = bestMonth.PeriodName, Balance = bestMonth.ClosingCashBalance } : null
            },

            Periods = periodsDtos,
            InflowCategoryBreakdown = inflowCategoryBreakdown,
            OutflowCategoryBreakdown = outflowCategoryBreakdown,
            BankTrackBreakdown = bankTrackBreakdown
        };

        // Splits the cash legs of each journal over the categories above with the shared
        // CashMovementClassifier; every category key is returned, and IsMapped tells whether any
        // cash was placed. The baseline flag of the callers needs no different mapping.
        (Dictionary<string, decimal> Inflows, Dictionary<string, decimal> Outflows, bool IsMapped) CalculateCadenceBreakdowns(List<JournalLine> lines, bool isBaseline)
        {
            // A new classifier is built for each call over the shared account map. The local
            // function reads accountMap and the category keys from the enclosing method.
            var classifier = new CashMovementClassifier(accountMap);
            var inflows = histInflowByCat.Keys.ToDictionary(k => k, _ => 0m);
            var outflows = histOutflowByCat.Keys.ToDictionary(k => k, _ => 0m);
            // Classifying one journal at a time lets the classifier see every leg of an entry
            // together.
            foreach (var journal in lines.GroupBy(l => l.JournalId))
            {
                foreach (var (bucket, amount) in classifier.ClassifyJournal(journal.ToList()))
                {
                    // Positive amounts are inflows, and every bucket except Customer Collections
                    // falls into Direct & Other Inflows. A zero amount takes the outflow branch
                    // but changes nothing.
                    if (amount > 0m)
                        inflows[bucket == "Customer Collections" ? bucket : "Direct & Other Inflows"] += amount;
                    else
                        outflows[bucket switch
                        {
                            "Suppliers & Direct Costs" => "Suppliers & Direct Costs",
                            "Payroll & Benefits" => "Payroll & Staff Costs",
                            "Taxes & Compliance (SARS)" => "SARS & Statutory Taxes",
                            "Debt Principal Repayments" or "CAPEX (Asset Purchases)" => "Asset & Debt Service",
                            _ => "Operating Overheads"
                        }] -= amount;
                }
            }
            // IsMapped is true when any inflow or outflow total is positive.
            return (inflows, outflows, inflows.Values.Sum() > 0m || outflows.Values.Sum() > 0m);
        }
    }
}
