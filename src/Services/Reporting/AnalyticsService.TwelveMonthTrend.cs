/*
 * Builds a twelve-month profit-and-loss trend for dashboard charts and KPI cards. It first picks
 * an anchor month from a given period id, a given date, or the later of today's financial period
 * and the latest posted journal. It then lays out twelve monthly buckets ending at that month,
 * matching each to a financial period where one fits. Next it loads posted journal lines on
 * profit-and-loss accounts inside those buckets and assigns each line to one bucket. Per-bucket
 * sums feed monthly totals, margins, month-over-month changes, running totals and moving averages,
 * followed by twelve-month totals, per-account breakdowns, half-year growth and peak months, all
 * returned as one anonymous object.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Reporting;

public partial class AnalyticsService
{
    /// <summary>
    /// Precedence is endPeriodId, then endDate, then automatic detection. An endPeriodId that
    /// matches no period does not fall back to endDate: the anchor stays today with no period.
    /// </summary>
    public async Task<object> GetTwelveMonthTrendAsync(
        Guid? endPeriodId = null,
        DateTime? endDate = null)
    {
        // 1. Resolve the anchor period (latest end date)
        var periods = await _context.FinancialPeriods
            .Include(p => p.FinancialYear)
            .OrderBy(p => p.StartDate)
            .ToListAsync();

        // Default anchor, kept only when nothing below overrides it.
        DateTime anchorDate = DateTime.Today;
        FinancialPeriod? anchorPeriod = null;

        if (endPeriodId.HasValue)
        {
            // Periods are loaded in full and ordered by StartDate, so lookups here and in the
            // bucket loop take the earliest matching period.
            anchorPeriod = periods.FirstOrDefault(p => p.FinancialPeriodId == endPeriodId.Value);
            if (anchorPeriod != null) anchorDate = anchorPeriod.EndDate;
        }
        else if (endDate.HasValue)
        {
            anchorDate = endDate.Value;
            // The anchor is the supplied date itself, not the end of the period that contains it.
            // This comparison uses full DateTime values including time of day, unlike the
            // date-only checks in the automatic branch.
            anchorPeriod = periods.FirstOrDefault(p => p.StartDate <= anchorDate && p.EndDate >= anchorDate);
        }
        else
        {
            // Most-recent period anchored to today's date
            var todayPeriod = periods.FirstOrDefault(p =>
                p.StartDate.Date <= DateTime.Today && p.EndDate.Date >= DateTime.Today);

            // Secondary anchor: use the latest actual transaction date if it is more recent.
            var latestJournal = await _context.JournalEntries
                .Include(j => j.FinancialPeriod)
                .Where(j => j.IsPosted)
                .OrderByDescending(j => j.FinancialPeriod != null ? j.FinancialPeriod.EndDate : j.JournalDate)
                .FirstOrDefaultAsync();

            // Today's period sets a provisional anchor at its end date, which may be overtaken by
            // the journal check below.
            if (todayPeriod != null)
            {
                anchorPeriod = todayPeriod;
                anchorDate = todayPeriod.EndDate;
            }
            // The latest posted journal moves the anchor forward when it is newer. Example:
            // today's period ends 31 March and the latest journal's period ends 30 April, so the
            // anchor becomes the April period.
            if (latestJournal != null)
            {
                // A journal without a linked period contributes its own journal date.
                DateTime latestDate = latestJournal.FinancialPeriod?.EndDate ?? latestJournal.JournalDate;
                if (anchorPeriod == null || latestDate > anchorDate)
                {
                    anchorPeriod = latestJournal.FinancialPeriod
                                   ?? periods.FirstOrDefault(p => p.StartDate.Date <= latestDate.Date && p.EndDate.Date >= latestDate.Date);
                    // If no period contains that date, anchorPeriod stays null and the raw journal
                    // date becomes the anchor.
                    anchorDate = anchorPeriod?.EndDate ?? latestDate;
                }
            }
        }

        // 2. Build the 12-month sliding window ending at the anchor month
        var barDate        = new DateTime(anchorDate.Year, anchorDate.Month, 1);
        // Each tuple holds a bucket's position (0 = oldest), its calendar year and month, its
        // effective date range, the matched period if any, and its display labels.
        var buckets        = new List<(int Idx, int Year, int Month, DateTime start, DateTime end,
                            FinancialPeriod? period, string name, string shortMonth)>();

        // The counter runs downward so buckets are added oldest first. Example: anchor 15 June
        // 2024 gives barDate 1 June 2024; i = 11 yields July 2023 with Idx 0, and i = 0 yields
        // June 2024 with Idx 11.
        for (int i = 11; i >= 0; i--)
        {
            var mStart = barDate.AddMonths(-i);
            // Last calendar day of the month at midnight, e.g. 1 Feb 2024 gives 29 Feb 2024.
            var mEnd   = mStart.AddMonths(1).AddDays(-1);

            // A period qualifies if it starts in this calendar month or spans the whole month. A
            // period longer than one month can therefore match several buckets.
            var exactPeriod = periods.FirstOrDefault(p =>
                (p.StartDate.Year == mStart.Year && p.StartDate.Month == mStart.Month) ||
                (p.StartDate.Date <= mStart.Date && p.EndDate.Date >= mEnd.Date));

            // A matched period's own dates replace the calendar bounds, so bucket ranges may not
            // line up with month boundaries.
            DateTime startDay = exactPeriod?.StartDate ?? mStart;
            DateTime endDay   = exactPeriod?.EndDate   ?? mEnd;

            string name       = exactPeriod != null ? exactPeriod.PeriodName : mStart.ToString("MMMM yyyy");
            string shortMonth = mStart.ToString("MMM yyyy");
            buckets.Add((11 - i, mStart.Year, mStart.Month, startDay, endDay, exactPeriod, name, shortMonth));
        }

        // Overall window boundaries
        DateTime windowStart = buckets.First().start.Date;
        // The window runs from the first bucket's start to the last bucket's end, so matched
        // periods can widen or narrow it relative to the calendar months.
        DateTime windowEnd   = buckets.Last().end.Date;

        // Period ids backing buckets, used by the first branch of the journal-line filter below.
        var bucketPeriodIds = buckets
            .Where(b => b.period != null)
            .Select(b => b.period!.FinancialPeriodId)
            .ToHashSet();

        // 3. Fetch P&L accounts — prefer FK category, fall back to account number prefix
        var accounts = await _context.ChartOfAccounts
            .Include(a => a.Category)
            .Where(a => !a.IsGroup)
            .ToListAsync();

        // Only non-group accounts are loaded. An account is profit-and-loss if its category is not
        // a balance-sheet category; an uncategorised account qualifies when its number starts with
        // 4, 5, 6 or 7.
        var pnlAccounts = accounts
            .Where(a => (a.Category != null && !a.Category.IsBalanceSheet) ||
                        (a.Category == null && (
                            a.AccountNumber.StartsWith("4") ||
                            a.AccountNumber.StartsWith("5") ||
                            a.AccountNumber.StartsWith("6") ||
                            a.AccountNumber.StartsWith("7"))))
            .ToDictionary(a => a.AccountId, a => a);

        // This set drives the Contains check in the line query and keeps the query limited to
        // profit-and-loss accounts.
        var pnlAccountIds = pnlAccounts.Keys.ToHashSet();

        // 4. Pull journal lines — three-way OR filter:
        //    A) period is one of our explicit buckets (linked bucket)
        //    B) linked period lies within the 12-month window
        //    C) no linked period and the journal date falls within the window
        var journalLines = await _context.JournalLines
            .Include(l => l.Journal)!
            .ThenInclude(j => j.FinancialPeriod)
            .Where(l =>
                l.Journal != null &&
                l.Journal.IsPosted &&
                pnlAccountIds.Contains(l.AccountId) &&
                (
                    (l.Journal.FinancialPeriodId != null &&
                     bucketPeriodIds.Contains(l.Journal.FinancialPeriodId.Value))
                    ||
                    (
                        l.Journal.FinancialPeriod != null &&
                        l.Journal.FinancialPeriod.StartDate >= windowStart &&
                        l.Journal.FinancialPeriod.EndDate   <= windowEnd
                    )
                    ||
                    (
                        l.Journal.FinancialPeriod == null &&
                        l.Journal.JournalDate >= windowStart &&
                        l.Journal.JournalDate <= windowEnd
                    )
                ))
            .AsNoTracking()
            .ToListAsync();

        // 5. Group lines by bucket index
        int[] bucketIndices = Enumerable.Range(0, 12).ToArray();
        // Every index from 0 to 11 gets a list, even if empty, so the aggregation loop can read
        // journalByBucket[m] without checking for a missing key.
        var journalByBucket = bucketIndices.ToDictionary(
            i => i,
            _ => new List<JournalLine>());

        foreach (var line in journalLines)
        {
            int? bucketIdx = null;

            // The first pass matches by period id. When a period backs several buckets, the
            // earliest of them receives the line.
            if (line.Journal?.FinancialPeriodId != null)
            {
                var bucket = buckets.FirstOrDefault(x =>
                    x.period != null &&
                    x.period.FinancialPeriodId == line.Journal.FinancialPeriodId!.Value);
                // Because bucket is a value tuple, a failed FirstOrDefault returns the default
                // tuple, whose name is null. The null check is the "found" test and relies on
                // every real bucket having a name.
                if (bucket.name != null) bucketIdx = bucket.Idx;
            }

            if (bucketIdx == null && line.Journal != null)
            {
                // The second pass uses the linked period's start date, or the journal date when
                // there is no period. It accepts either the same calendar month or a date inside
                // the bucket's effective range.
                DateTime refDate = line.Journal.FinancialPeriod?.StartDate ?? line.Journal.JournalDate;
                var bucket = buckets.FirstOrDefault(x =>
                    (x.Year == refDate.Year && x.Month == refDate.Month) ||
                    (refDate.Date >= x.start.Date && refDate.Date <= x.end.Date));
                if (bucket.name != null) bucketIdx = bucket.Idx;
            }

            // Lines that fit no bucket after both passes are left out of every total.
            if (bucketIdx != null)
                journalByBucket[bucketIdx.Value].Add(line);
        }

        // 6. Per-month aggregation
        var monthlyData    = new List<TwelveMonthTrendPointDto>();
        // Per-account arrays of twelve amounts indexed by bucket, later used for the revenue and
        // expense breakdowns.
        var revenueMonthly = new Dictionary<Guid, decimal[]>();
        var expenseMonthly = new Dictionary<Guid, decimal[]>();

        for (int m = 0; m < 12; m++)
        {
            var bucket = buckets[m];
            var lines  = journalByBucket[m];

            decimal revenue = 0m;
            decimal cos     = 0m;
            decimal opex    = 0m;

            foreach (var line in lines)
            {
                // Lines whose account is not in the profit-and-loss set are skipped.
                if (!pnlAccounts.TryGetValue(line.AccountId, out var account)) continue;

                if (IsRevenueAccount(account))
                {
                    // Revenue is measured credit-positive. Example: a credit of 500 with a debit
                    // of 20 adds 480.
                    decimal creditAmt = line.Credit - line.Debit;
                    revenue += creditAmt;

                    if (!revenueMonthly.ContainsKey(account.AccountId))
                        revenueMonthly[account.AccountId] = new decimal[12];
                    revenueMonthly[account.AccountId][m] += creditAmt;
                }
                else
                {
                    // Every non-revenue profit-and-loss account is treated as an expense, measured
                    // debit-positive, and then split into cost of sales or operating expenses.
                    decimal debitAmt = line.Debit - line.Credit;
                    if (IsCostOfSaleAccount(account)) cos  += debitAmt;
                    else                               opex += debitAmt;

                    if (!expenseMonthly.ContainsKey(account.AccountId))
                        expenseMonthly[account.AccountId] = new decimal[12];
                    expenseMonthly[account.AccountId][m] += debitAmt;
                }
            }

            // Components are rounded before the derived figures are computed, so profit always
            // equals the difference of the displayed values.
            revenue  = Math.Round(revenue, 2);
            cos      = Math.Round(cos,     2);
            opex     = Math.Round(opex,    2);

            decimal totalExp  = Math.Round(cos + opex,          2);
            decimal grossP    = Math.Round(revenue - cos,        2);
            decimal netP      = Math.Round(revenue - totalExp,   2);

            // The first month has no predecessor, so its previous values and all three
            // month-over-month changes are 0.
            decimal prevRev  = m > 0 ? monthlyData[m - 1].TotalRevenue  : 0m;
            decimal prevExp  = m > 0 ? monthlyData[m - 1].TotalExpenses : 0m;
            decimal prevProf = m > 0 ? monthlyData[m - 1].NetProfit     : 0m;

            // Dividing by the absolute previous value keeps the direction meaningful when the base
            // is negative. Example: profit moving from −200 to −100 gives (−100 + 200) / 200 × 100
            // = 50, an improvement. A zero base yields 0 instead of dividing by zero.
            decimal revMoM  = m > 0 && prevRev  != 0m ? Math.Round((revenue  - prevRev)  / Math.Abs(prevRev)  * 100, 2) : 0m;
            decimal expMoM  = m > 0 && prevExp  != 0m ? Math.Round((totalExp - prevExp)  / Math.Abs(prevExp)  * 100, 2) : 0m;
            decimal profMoM = m > 0 && prevProf != 0m ? Math.Round((netP     - prevProf) / Math.Abs(prevProf) * 100, 2) : 0m;

            monthlyData.Add(new TwelveMonthTrendPointDto
            {
                MonthIndex             = m + 1,
                PeriodId               = bucket.period?.FinancialPeriodId,
                PeriodName             = bucket.name,
                ShortMonth             = bucket.shortMonth,
                StartDate              = bucket.start,
                EndDate                = bucket.end,
                TotalRevenue           = revenue,
                CostOfSales            = cos,
                OperatingExpenses      = opex,
                TotalExpenses          = totalExp,
                GrossProfit            = grossP,
                NetProfit              = netP,
                GrossMarginPct         = revenue != 0m ? Math.Round(grossP / revenue * 100, 2) : 0m,
                NetMarginPct           = revenue != 0m ? Math.Round(netP   / revenue * 100, 2) : 0m,
                ExpenseToRevenueRatioPct = revenue != 0m ? Math.Round(totalExp / revenue * 100, 2) : 0m,
                RevenueMomChangePct    = revMoM,
                ExpensesMomChangePct   = expMoM,
                ProfitMomChangePct     = profMoM,
            });
        }

        // 6.5 Post-process: cumulative totals + 3-period moving averages
        {
            // Running totals are accumulated over the monthly values, which are already rounded.
            decimal cumulativeRevenue = 0m;
            decimal cumulativeExpenses = 0m;
            decimal cumulativeProfit = 0m;

            for (int i = 0; i < 12; i++)
            {
                cumulativeRevenue  += monthlyData[i].TotalRevenue;
                cumulativeExpenses += monthlyData[i].TotalExpenses;
                cumulativeProfit   += monthlyData[i].NetProfit;

                monthlyData[i].CumulativeRevenue  = Math.Round(cumulativeRevenue,  2);
                monthlyData[i].CumulativeExpenses = Math.Round(cumulativeExpenses, 2);
                monthlyData[i].CumulativeProfit   = Math.Round(cumulativeProfit,   2);

                // The averaging window grows from 1 to 3 months and then slides. Example: index 0
                // averages itself, index 1 averages indices 0–1, and index 4 averages indices 2–4.
                int window = Math.Min(3, i + 1);
                var slice  = monthlyData.Skip(i + 1 - window).Take(window).ToList();

                monthlyData[i].RevenueMovingAvg3M  = Math.Round(slice.Average(x => x.TotalRevenue),  2);
                monthlyData[i].ExpensesMovingAvg3M = Math.Round(slice.Average(x => x.TotalExpenses), 2);
                monthlyData[i].ProfitMovingAvg3M   = Math.Round(slice.Average(x => x.NetProfit),     2);
            }
        }

        // 7. 12-month aggregates for KPI cards
        decimal total12Rev   = Math.Round(monthlyData.Sum(m => m.TotalRevenue),   2);
        // Twelve-month totals sum the rounded monthly figures, so they agree with the month rows.
        decimal total12COS   = Math.Round(monthlyData.Sum(m => m.CostOfSales),    2);
        decimal total12OpEx  = Math.Round(monthlyData.Sum(m => m.OperatingExpenses), 2);
        decimal total12Exp   = Math.Round(monthlyData.Sum(m => m.TotalExpenses),  2);
        decimal total12Gross = Math.Round(monthlyData.Sum(m => m.GrossProfit),    2);
        decimal total12Net   = Math.Round(monthlyData.Sum(m => m.NetProfit),      2);

        // 8. Revenue streams + expense items sorted by 12-month total descending
        var revenueStreams = revenueMonthly
            .Select(kv => {
                // Keys come from pnlAccounts, so the lookup is expected to succeed. The "Unknown"
                // and category fallbacks below apply only if it does not.
                var account = pnlAccounts.TryGetValue(kv.Key, out var a) ? a : null!;
                var arr     = kv.Value;
                // Accounts whose twelve months net to exactly zero are dropped by the Where below.
                // Share is measured against total revenue.
                var total   = Math.Round(arr.Sum(), 2);
                return new
                {
                    AccountId      = kv.Key,
                    AccountNumber  = account?.AccountNumber  ?? "",
                    AccountName    = account?.AccountName    ?? "Unknown",
                    CategoryName   = account?.Category?.CategoryName ?? "Revenue",
                    Total12Month   = total,
                    AverageMonthly = Math.Round(total / 12m, 2),
                    SharePct       = total12Rev != 0m ? Math.Round(total / total12Rev * 100, 2) : 0m,
                    MonthlyAmounts = arr,
                };
            })
            .Where(x => x.Total12Month != 0m)
            .OrderByDescending(x => x.Total12Month)
            .ToList();

        // Mirrors the revenue breakdown with expense accounts, measuring share against total
        // expenses.
        var expenseItems = expenseMonthly
            .Select(kv => {
                var account = pnlAccounts.TryGetValue(kv.Key, out var a) ? a : null!;
                var arr     = kv.Value;
                var total   = Math.Round(arr.Sum(), 2);
                return new
                {
                    AccountId      = kv.Key,
                    AccountNumber  = account?.AccountNumber  ?? "",
                    AccountName    = account?.AccountName    ?? "Unknown",
                    CategoryName   = account?.Category?.CategoryName ?? "Expenses",
                    Total12Month   = total,
                    AverageMonthly = Math.Round(total / 12m, 2),
                    SharePct       = total12Exp != 0m ? Math.Round(total / total12Exp * 100, 2) : 0m,
                    MonthlyAmounts = arr,
                };
            })
            .Where(x => x.Total12Month != 0m)
            .OrderByDescending(x => x.Total12Month)
            .ToList();

        // 9. KPI computed values
        int    profitableMonths  = monthlyData.Count(m => m.NetProfit > 0);
        // A month counts as having data if either revenue or expenses are non-zero, even when they
        // net to zero profit.
        int    monthsWithData    = monthlyData.Count(m => m.TotalRevenue != 0m || m.TotalExpenses != 0m);

        // Compares the first six buckets with the last six. The growth calculation itself is done
        // by CalculateGrowth.
        decimal earlier6Rev    = monthlyData.Take(6).Sum(m => m.TotalRevenue);
        decimal later6Rev      = monthlyData.Skip(6).Sum(m => m.TotalRevenue);
        decimal earlier6Exp    = monthlyData.Take(6).Sum(m => m.TotalExpenses);
        decimal later6Exp      = monthlyData.Skip(6).Sum(m => m.TotalExpenses);
        decimal earlier6Profit = monthlyData.Take(6).Sum(m => m.NetProfit);
        decimal later6Profit   = monthlyData.Skip(6).Sum(m => m.NetProfit);

        // Peak and low months are chosen only among months with data. When every month is empty,
        // all twelve are used, so First always has an element.
        var dataOrFallback = monthsWithData > 0 ? monthlyData.Where(m => m.TotalRevenue != 0m || m.TotalExpenses != 0m).ToList() : monthlyData;
        var peakRevenue  = dataOrFallback.OrderByDescending(m => m.TotalRevenue).First();
        var peakExpenses = dataOrFallback.OrderByDescending(m => m.TotalExpenses).First();
        var peakProfit   = dataOrFallback.OrderByDescending(m => m.NetProfit).First();
        // OrderBy and OrderByDescending are stable sorts, so on ties the earliest month is chosen
        // for each peak and low.
        var lowestProfit = dataOrFallback.OrderBy(m => m.NetProfit).First();

        // 10. Return result
        return new
        {
            FinancialPeriodId     = anchorPeriod?.FinancialPeriodId,
            PeriodName            = anchorPeriod?.PeriodName ?? barDate.ToString("MMMM yyyy"),
            StartDate             = windowStart,
            EndDate               = windowEnd,
            TrendRangeLabel       = $"{buckets.First().shortMonth} – {buckets.Last().shortMonth}",
            Summary = new
            {
                TotalRevenue12M       = total12Rev,
                AverageMonthlyRevenue12M = Math.Round(total12Rev / 12m, 2),
                TotalCogs12M          = total12COS,
                TotalOperatingExpenses12M = total12OpEx,
                TotalExpenses12M      = total12Exp,
                AverageMonthlyExpenses12M = Math.Round(total12Exp / 12m, 2),
                GrossProfit12M        = total12Gross,
                NetProfit12M          = total12Net,
                AverageMonthlyProfit12M = Math.Round(total12Net / 12m, 2),
                GrossMarginPct        = total12Rev != 0m ? Math.Round(total12Gross / total12Rev * 100, 2) : 0m,
                NetMarginPct          = total12Rev != 0m ? Math.Round(total12Net   / total12Rev * 100, 2) : 0m,
                ExpenseToRevenueRatioPct = total12Rev != 0m ? Math.Round(total12Exp / total12Rev * 100, 2) : 0m,
                ProfitableMonths      = profitableMonths,
                MonthsWithData        = monthsWithData,
                RevenueGrowthPct      = CalculateGrowth(earlier6Rev, later6Rev),
                ExpensesGrowthPct     = CalculateGrowth(earlier6Exp, later6Exp),
                ProfitGrowthPct       = CalculateGrowth(earlier6Profit, later6Profit),
                HighestRevenueMonth   = new { Month = peakRevenue.ShortMonth,  PeriodName = peakRevenue.PeriodName,  Amount = peakRevenue.TotalRevenue },
                HighestExpenseMonth   = new { Month = peakExpenses.ShortMonth, PeriodName = peakExpenses.PeriodName, Amount = peakExpenses.TotalExpenses },
                HighestProfitMonth    = new { Month = peakProfit.ShortMonth,   PeriodName = peakProfit.PeriodName,   Amount = peakProfit.NetProfit },
                LowestProfitMonth     = new { Month = lowestProfit.ShortMonth, PeriodName = lowestProfit.PeriodName, Amount = lowestProfit.NetProfit },
            },
            Months               = monthlyData,
            RevenueStreamBreakdown = revenueStreams,
            ExpenseCategoryBreakdown = expenseItems,
        };
    }
}
