/*
 * Closes a financial year. It nets each income-statement account's posted movements in the year
 * and posts one journal entry that reverses them into retained earnings. It then marks the year
 * and its periods closed. All of this is written in one SaveChangesAsync call at the end.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting;

public class YearEndService
{
    private readonly CompanyDbContext _context;

    public YearEndService(CompanyDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns false if the year is missing or already closed, so a repeat call changes nothing. It
    /// throws if account 3900 is missing, before anything is changed.
    /// </summary>
    public async Task<bool> ProcessYearEndAsync(Guid yearId)
    {
        var year = await _context.FinancialYears
            .Include(y => y.Periods)
            .FirstOrDefaultAsync(y => y.FinancialYearId == yearId);

        if (year == null || year.IsClosed)
        {
            return false;
        }

        var retainedEarningsAccount = await _context.ChartOfAccounts
            .FirstOrDefaultAsync(a => a.AccountNumber == "3900");

        if (retainedEarningsAccount == null)
        {
            throw new Exception("Retained Earnings account (3900) not found.");
        }

        // Only posted journals dated within the year, inclusive, and only non-balance-sheet
        // categories count. Each balance is debits minus credits, and zero balances are dropped.
        var balances = await _context.JournalLines
            .Include(l => l.Account).ThenInclude(a => a.Category)
            .Include(l => l.Journal)
            .Where(l => l.Journal.IsPosted &&
                        l.Journal.JournalDate >= year.StartDate &&
                        l.Journal.JournalDate <= year.EndDate &&
                        !l.Account.Category.IsBalanceSheet)
            .GroupBy(l => l.AccountId)
            .Select(g => new { AccountId = g.Key, Balance = g.Sum(l => l.Debit - l.Credit) })
            .Where(x => x.Balance != 0)
            .ToListAsync();

        if (balances.Any())
        {
            // The entry goes into the period with the latest end date; First throws if the year
            // has no periods.
            var lastPeriod = year.Periods.OrderByDescending(p => p.EndDate).First();

            var closingEntry = new JournalEntry
            {
                JournalDate = year.EndDate,
                Reference = $"YEC-{year.YearName}",
                Description = $"Year-End Closing - {year.YearName}",
                FinancialPeriodId = lastPeriod.FinancialPeriodId,
                IsPosted = true,
                CreatedAt = DateTime.UtcNow
            };

            decimal netResult = 0;

            foreach (var b in balances)
            {
                // Each line reverses its balance: 250 becomes a credit of 250, and −80 becomes a
                // debit of 80.
                var line = new JournalLine
                {
                    AccountId = b.AccountId,
                    Debit = b.Balance < 0 ? Math.Abs(b.Balance) : 0,
                    Credit = b.Balance > 0 ? b.Balance : 0,
                    Narration = "Year-end zero-out"
                };
                closingEntry.Lines.Add(line);

                // For those two lines, netResult is 80 − 250 = −170.
                netResult += (line.Debit - line.Credit);
            }

            // Retained earnings takes the opposite side, so the entry balances: −170 becomes a
            // debit of 170, giving 250 on each side.
            var reLine = new JournalLine
            {
                AccountId = retainedEarningsAccount.AccountId,
                Debit = netResult < 0 ? Math.Abs(netResult) : 0,
                Credit = netResult > 0 ? netResult : 0,
                Narration = "Transfer of net profit/loss to equity"
            };
            closingEntry.Lines.Add(reLine);

            _context.JournalEntries.Add(closingEntry);
        }

        // The year and periods close even when no balances needed transferring.
        year.IsClosed = true;
        foreach (var period in year.Periods)
        {
            period.IsGlClosed = true;
            period.IsCustomersClosed = true;
            period.IsSuppliersClosed = true;
            period.IsInventoryClosed = true;
            period.IsClosed = true;
        }

        await _context.SaveChangesAsync();
        return true;
    }
}
