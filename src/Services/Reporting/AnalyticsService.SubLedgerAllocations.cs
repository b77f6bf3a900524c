/*
 * Forecasts receivables per calendar month from unsettled debit lines on account "1230" in posted
 * journals. Each line's remaining amount comes from GetRemainingLineAmount and the allocation map.
 * That amount is dated by journal date plus customer terms. The account lookup, line query and
 * allocation map run in sequence because each feeds the next.
 */
using Talnomex.Backend.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Reporting;

public partial class AnalyticsService
{
    public async Task<object> GetSubLedgerAllocationsAsync()
    {
        var debtorsAccount = await _context.ChartOfAccounts
            .FirstOrDefaultAsync(a => a.AccountNumber == "1230");

        // A missing account yields a message object instead of a list, so callers can receive
        // either shape.
        if (debtorsAccount == null)
            return new { message = "Debtors account not found." };

        // Lines whose AllocatedAmount already reaches Debit are excluded here.
        var debtorLines = await _context.JournalLines
            .Include(l => l.Journal)
            .Include(l => l.Customer)
            .Where(l =>
                l.AccountId == debtorsAccount.AccountId &&
                l.Journal.IsPosted &&
                l.Debit > l.Credit &&
                l.AllocatedAmount < l.Debit)
            .ToListAsync();

        var allocMap = await GetSubLedgerAllocationsByLineAsync(
            debtorLines.Select(l => l.JournalLineId));

        // Lines without a customer are skipped. The month is zero-padded so that ordering the
        // Period strings sorts the groups chronologically.
        var result = debtorLines
            .Where(l => l.Customer != null)
            .Select(l => new
            {
                ExpectedDate = l.Journal.JournalDate.AddDays(l.Customer.Terms),
                Amount = GetRemainingLineAmount(l, allocMap, true)
            })
            .Where(x => x.Amount > 0)
            .GroupBy(x => new { x.ExpectedDate.Year, x.ExpectedDate.Month })
            .Select(g => new
            {
                Period = $"{g.Key.Year}-{g.Key.Month:D2}",
                totalAmount = g.Sum(x => x.Amount)
            })
            .OrderBy(x => x.Period)
            .ToList();

        return result;
    }
}
