/*
 * Builds a profit and loss report for one financial period beside the period that starts just
 * before it. Categories not flagged as balance sheet are taken in CategoryId order. For each
 * non-group account in a category, posted journal lines are summed for both periods. Accounts with
 * any non-zero amount roll up into category totals, and categories with no such accounts are
 * dropped.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService
{
    public async Task<List<PnLRow>> GetProfitLossAsync(Guid periodId)
    {
        var period = await _context.FinancialPeriods.FindAsync(periodId);
        // An unknown period id gives an empty report rather than an error.
        if (period == null) return new List<PnLRow>();

        // The previous period is the one with the latest start date strictly before this one's
        // start, and is null for the earliest period.
        var prevPeriod = await _context.FinancialPeriods
            .Where(p => p.StartDate < period.StartDate)
            .OrderByDescending(p => p.StartDate)
            .FirstOrDefaultAsync();

        var categories = await _context.AccountCategories
            .Where(c => !c.IsBalanceSheet) // P&L only
            .OrderBy(c => c.CategoryId)
            .ToListAsync();

        var result = new List<PnLRow>();

        foreach (var cat in categories)
        {
            var row = new PnLRow { CategoryName = cat.CategoryName };
            var accounts = await _context.ChartOfAccounts
                .Where(a => a.CategoryId == cat.CategoryId && !a.IsGroup)
                .ToListAsync();

            foreach (var acc in accounts)
            {
                // A journal counts by its FinancialPeriodId when that is set, and otherwise by
                // JournalDate within the inclusive start and end dates. Credit minus debit makes
                // income positive and expense negative: credit 500 and debit 200 give 300.
                var curAmount = await _context.JournalLines
                    .Include(l => l.Journal)
                    .Where(l => l.AccountId == acc.AccountId 
                             && l.Journal.IsPosted
                             && (l.Journal.FinancialPeriodId != null ? l.Journal.FinancialPeriodId == periodId : l.Journal.JournalDate >= period.StartDate && l.Journal.JournalDate <= period.EndDate))
                    .SumAsync(l => l.Credit - l.Debit);

                // This stays 0 when there is no previous period.
                decimal prevAmount = 0;
                if (prevPeriod != null)
                {
                    prevAmount = await _context.JournalLines
                        .Include(l => l.Journal)
                        .Where(l => l.AccountId == acc.AccountId 
                                 && l.Journal.IsPosted
                                 && (l.Journal.FinancialPeriodId != null ? l.Journal.FinancialPeriodId == prevPeriod.FinancialPeriodId : l.Journal.JournalDate >= prevPeriod.StartDate && l.Journal.JournalDate <= prevPeriod.EndDate))
                        .SumAsync(l => l.Credit - l.Debit);
                }

                // An account that is zero in both periods is left out and adds nothing to the
                // totals.
                if (curAmount != 0 || prevAmount != 0)
                {
                    row.Accounts.Add(new PnLAccountLine
                    {
                        AccountNumber = acc.AccountNumber,
                        AccountName = acc.AccountName,
                        CurrentAmount = curAmount,
                        PreviousAmount = prevAmount
                    });
                    row.CategoryTotalCurrent += curAmount;
                    row.CategoryTotalPrevious += prevAmount;
                }
            }

            if (row.Accounts.Any()) result.Add(row);
        }

        return result;
    }
}
