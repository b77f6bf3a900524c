/*
 * Builds trial balance rows for a set of financial periods from posted journal lines, where a
 * positive amount is a debit balance (Debit minus Credit). It loads the periods to fix the date
 * range and the current financial year, then picks one account to receive earlier years' profit.
 * Each non-group account gets four more queries: opening, movements, year-to-date and prior-year
 * balances. Balance-sheet accounts and that profit account are summed over all history, while
 * other accounts restart at the start of the financial year.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class GlReportingService
    {
        public async Task<List<TrialBalanceRow>> GetTrialBalanceAsync(Guid[] periodIds, bool suppressZero = false)
        {
            var periods = await _context.FinancialPeriods
                .Include(p => p.FinancialYear)
                .Where(p => periodIds.Contains(p.FinancialPeriodId))
                .OrderBy(p => p.StartDate)
                .ToListAsync();

            // An empty or wholly unmatched periodIds array yields an empty list.
            if (!periods.Any()) return new List<TrialBalanceRow>();

            // Periods are ordered by StartDate, so the first one gives the range start and the
            // last one gives the range end.
            var minDate = periods.First().StartDate;
            var maxDate = periods.Last().EndDate;
            // Without a linked financial year, 1 March is used as the year start: a January start
            // date gives 1 March of the previous year, and a May start date gives 1 March of the
            // same year.
            var fyStart = periods.First().FinancialYear?.StartDate ?? (minDate.Month >= 3 ? new DateTime(minDate.Year, 3, 1) : new DateTime(minDate.Year - 1, 3, 1));
            var pyMinDate = minDate.AddYears(-1);
            var pyMaxDate = maxDate.AddYears(-1);

            // Only non-group accounts are loaded; a row is built for each of them.
            var accounts = await _context.ChartOfAccounts
                .Include(a => a.Category)
                .Where(a => !a.IsGroup)
                .ToListAsync();

            var results = new List<TrialBalanceRow>();
            // The earliest selected period's year counts as the current year, even when the
            // selected periods span more than one year.
            var currentYearId = periods.First().FinancialYearId;

            // The first choice is a 5200 account that is balance-sheet or whose name mentions
            // accumulated, retained, profit or equity. Failing that, it falls back to any 3100,
            // then any 5200, then any 3900 account.
            var accProfitAccount = accounts.FirstOrDefault(a => a.AccountNumber == "5200" && (a.Category?.IsBalanceSheet == true || a.AccountName.Contains("Accumulated", StringComparison.OrdinalIgnoreCase) || a.AccountName.Contains("Retained", StringComparison.OrdinalIgnoreCase) || a.AccountName.Contains("Profit", StringComparison.OrdinalIgnoreCase) || a.AccountName.Contains("Equity", StringComparison.OrdinalIgnoreCase)))
                         ?? accounts.FirstOrDefault(a => a.AccountNumber == "3100")
                         ?? accounts.FirstOrDefault(a => a.AccountNumber == "5200")
                         ?? accounts.FirstOrDefault(a => a.AccountNumber == "3900");
            var accProfitAccountId = accProfitAccount?.AccountId;

            // Sums earlier-year posted lines on non-balance-sheet or uncategorised accounts,
            // leaving out the chosen profit account. Lines with a period count when that period
            // belongs to another year and starts before fyStart. Lines without a period count when
            // they are dated before fyStart.
            var accumulatedProfitOpening = await _context.JournalLines
                .Include(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
                .Include(l => l.Account).ThenInclude(a => a.Category)
                .Where(l => l.Journal.IsPosted && l.Account != null && !l.Account.IsGroup
                            && (accProfitAccountId == null || l.AccountId != accProfitAccountId.Value)
                            && (l.Account.Category == null || !l.Account.Category.IsBalanceSheet)
                            && ((l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.FinancialYearId != currentYearId && l.Journal.FinancialPeriod.StartDate < fyStart) 
                                || (l.Journal.FinancialPeriod == null && l.Journal.JournalDate < fyStart)))
                .SumAsync(l => l.Debit - l.Credit);

            // Whenever a profit account was chosen, the loop always reaches it, because it is in
            // accounts. So this flag stays false only when no candidate exists.
            bool accProfitIncluded = false;

            foreach (var account in accounts)
            {
                bool isAccProfit = accProfitAccountId.HasValue && account.AccountId == accProfitAccountId.Value;
                // These accounts carry their balance forward across years. All others start again
                // at zero each financial year.
                bool isOutsideFY = isAccProfit || (account.Category != null && account.Category.IsBalanceSheet);

                decimal openingBalance = 0;
                if (isOutsideFY)
                {
                    // Takes every posted line before the range. A journal's period start date is
                    // used when it has a period, and its own date otherwise.
                    var hist = await _context.JournalLines
                        .Include(l => l.Journal)
                        .Where(l => l.AccountId == account.AccountId && l.Journal.IsPosted
                            && (l.Journal.FinancialPeriod != null ? l.Journal.FinancialPeriod.StartDate < minDate : l.Journal.JournalDate < minDate))
                        .SumAsync(l => l.Debit - l.Credit);

                    openingBalance = hist;
                }
                else
                {
                    // Takes only the current year's lines before the range. Journals without a
                    // period need a date from fyStart up to, but not including, minDate.
                    var fyOpening = await _context.JournalLines
                        .Include(l => l.Journal)
                        .Where(l => l.AccountId == account.AccountId && l.Journal.IsPosted
                            && ((l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.FinancialYearId == currentYearId && l.Journal.FinancialPeriod.StartDate < minDate)
                                || (l.Journal.FinancialPeriod == null && l.Journal.JournalDate >= fyStart && l.Journal.JournalDate < minDate)))
                        .SumAsync(l => l.Debit - l.Credit);

                    openingBalance = fyOpening;
                }

                // A journal with a period counts only if that exact period was selected, so gaps
                // in a non-contiguous selection are left out. Journals without a period are
                // matched by the inclusive date range.
                var movements = await _context.JournalLines
                    .Include(l => l.Journal)
                    .Where(l => l.AccountId == account.AccountId && l.Journal.IsPosted
                        && (l.Journal.FinancialPeriodId != null
                            ? periodIds.Contains(l.Journal.FinancialPeriodId.Value)
                            : (l.Journal.JournalDate >= minDate && l.Journal.JournalDate <= maxDate)))
                    .Select(l => new { l.Debit, l.Credit })
                    .ToListAsync();

                decimal ytdBalance;
                if (isOutsideFY)
                {
                    // Sums all history up to maxDate, including any period that starts on or
                    // before it.
                    var cumulative = await _context.JournalLines
                        .Include(l => l.Journal)
                        .Where(l => l.AccountId == account.AccountId && l.Journal.IsPosted
                            && (l.Journal.FinancialPeriod != null
                                ? l.Journal.FinancialPeriod.StartDate <= maxDate
                                : l.Journal.JournalDate <= maxDate))
                        .SumAsync(l => l.Debit - l.Credit);

                    ytdBalance = cumulative;
                }
                else
                {
                    var fyToDate = await _context.JournalLines
                        .Include(l => l.Journal)
                        .Where(l => l.AccountId == account.AccountId
                            && l.Journal.IsPosted
                            && ((l.Journal.FinancialPeriod != null
                                    && l.Journal.FinancialPeriod.FinancialYearId == currentYearId
                                    && l.Journal.FinancialPeriod.StartDate <= maxDate)
                                || (l.Journal.FinancialPeriod == null
                                    && l.Journal.JournalDate >= fyStart
                                    && l.Journal.JournalDate <= maxDate)))
                        .SumAsync(l => l.Debit - l.Credit);

                    ytdBalance = fyToDate;
                }

                // Folding the earlier-year profit into both balances makes the profit account's
                // opening and year-to-date figures include results from before the year.
                if (isAccProfit) { openingBalance += accumulatedProfitOpening; ytdBalance += accumulatedProfitOpening; accProfitIncluded = true; }

                // Uses the same range shifted back one year. A period counts only if it lies
                // wholly inside that window.
                var priorYearBalance = await _context.JournalLines
                    .Include(l => l.Journal)
                    .Where(l => l.AccountId == account.AccountId
                        && l.Journal.IsPosted
                        && ((l.Journal.FinancialPeriod != null
                                && l.Journal.FinancialPeriod.StartDate >= pyMinDate
                                && l.Journal.FinancialPeriod.EndDate <= pyMaxDate)
                            || (l.Journal.FinancialPeriod == null
                                && l.Journal.JournalDate >= pyMinDate
                                && l.Journal.JournalDate <= pyMaxDate)))
                    .SumAsync(l => l.Debit - l.Credit);

                // The row shows only the net movement on one side. For example, debits of 100 and
                // credits of 30 give Debit 70 and Credit 0, and the closing balance is opening
                // plus 70.
                decimal debit = movements.Sum(a => a.Debit);
                decimal credit = movements.Sum(a => a.Credit);
                decimal net = debit - credit;

                var row = new TrialBalanceRow
                {
                    AccountNumber = account.AccountNumber,
                    AccountName = account.AccountName,
                    OpeningBalance = openingBalance,
                    Debit = net > 0 ? net : 0,
                    Credit = net < 0 ? Math.Abs(net) : 0,
                    ClosingBalance = openingBalance + debit - credit,
                    YtdBalance = ytdBalance,
                    PriorYearBalance = priorYearBalance,
                    CategoryId = isAccProfit ? AccountCategory.Equity : (account.CategoryId ?? 0),
                    CategoryName = isAccProfit ? "Equity" : (account.Category?.CategoryName ?? "Uncategorized"),
                    IsBalanceSheet = isOutsideFY
                };

                // With suppression on, a row is dropped when its debit, credit, year-to-date and
                // prior-year amounts would all round to 0.00. Opening and closing balances are not
                // checked.
                if (!suppressZero ||
                    Math.Abs(row.Debit) >= 0.005m ||
                    Math.Abs(row.Credit) >= 0.005m ||
                    Math.Abs(row.YtdBalance) >= 0.005m ||
                    Math.Abs(row.PriorYearBalance) >= 0.005m)
                {
                    results.Add(row);
                }
            }

            // A fixed 5200 row is added only when no profit account was found and the earlier-year
            // profit is not effectively zero.
            if (!accProfitIncluded && Math.Abs(accumulatedProfitOpening) >= 0.005m)
                results.Add(new TrialBalanceRow
                {
                    AccountNumber = "5200",
                    AccountName = "Accumulated Profit / (Loss)",
                    OpeningBalance = accumulatedProfitOpening,
                    Debit = 0,
                    Credit = 0,
                    ClosingBalance = accumulatedProfitOpening,
                    YtdBalance = accumulatedProfitOpening,
                    PriorYearBalance = 0,
                    CategoryId = AccountCategory.Equity,
                    CategoryName = "Equity",
                    IsBalanceSheet = true
                });

            // Sorts by category id, then by account number compared as text.
            return results.OrderBy(r => r.CategoryId)
                          .ThenBy(r => r.AccountNumber)
                          .ToList();
        }
    }
}
