/*
 * Builds a profit-and-loss report by walking each income-statement category and its posting
 * accounts, summing credit minus debit over posted journal lines in the chosen periods. Zero-net
 * accounts and empty categories are dropped.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService
{
    public async Task<List<PnLRow>> GetPnLReportAsync(Guid[]? periodIds, Guid? projectId)
    {
        // Only categories not flagged as balance sheet are reported, and category-id order sets
        // the row order.
        var categories = await _context.AccountCategories
            .Where(c => !c.IsBalanceSheet)
            .OrderBy(c => c.CategoryId)
            .ToListAsync();

        var rows = new List<PnLRow>();

        foreach (var cat in categories)
        {
            var row = new PnLRow { CategoryName = cat.CategoryName };
            // Group accounts are skipped, so only accounts that carry postings are summed.
            var accounts = await _context.ChartOfAccounts
                .Where(a => a.CategoryId == cat.CategoryId && !a.IsGroup)
                .ToListAsync();

            foreach (var acc in accounts)
            {
                var query = _context.JournalLines
                    .Include(l => l.Journal)
                    .Where(l => l.AccountId == acc.AccountId &&
                               l.Journal!.IsPosted &&
                               l.Journal.FinancialPeriodId != null &&
                               periodIds!.Contains(l.Journal.FinancialPeriodId.Value));

                // Without a project, project-tagged lines are excluded rather than included.
                if (projectId.HasValue)
                    query = query.Where(l => l.ProjectId == projectId.Value);
                else
                    query = query.Where(l => l.ProjectId == null); // corporate only if no project

                // Credits of 500 and debits of 200 give 300, so credit-side balances come out
                // positive.
                var amount = await query.SumAsync(l => l.Credit - l.Debit);
                if (amount != 0)
                {
                    row.Accounts.Add(new PnLAccountLine
                    {
                        AccountNumber = acc.AccountNumber,
                        AccountName = acc.AccountName,
                        CurrentAmount = amount,
                        PreviousAmount = 0
                    });
                    // The category total sums only current amounts, since PreviousAmount is always
                    // 0 here.
                    row.CategoryTotalCurrent += amount;
                }
            }

            if (row.Accounts.Any())
                rows.Add(row);
        }

        return rows;
    }
}
