/*
 * Computes debit-minus-credit totals of posted journal lines for one account category. The total
 * is either a running balance up to a financial period or the activity within a single period.
 * Both methods look the period up by id and do the summing in the database query.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models.Dtos;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService
{
    /// <summary>
    /// A positive result means debits exceed credits, and an unknown period id returns 0. With
    /// priorToPeriod set, the sum covers only periods that start earlier, giving the opening
    /// balance; otherwise it also includes the period itself.
    /// </summary>
    private async Task<decimal> CalculateCategoryBalance(int categoryId, Guid periodId, bool priorToPeriod, bool bankOnly)
    {
        var period = await _context.FinancialPeriods.FindAsync(periodId);
        if (period == null) return 0;

        var linesQuery = _context.JournalLines
            .Include(l => l.Journal)
            .Include(l => l.Account)
            .Where(l => l.Account.CategoryId == categoryId && l.Journal.IsPosted);

        if (priorToPeriod)
        {
            linesQuery = linesQuery.Where(l => l.Journal.FinancialPeriod.StartDate < period.StartDate);
        }
        else
        {
            linesQuery = linesQuery.Where(l => l.Journal.FinancialPeriod.StartDate <= period.StartDate);
        }

        if (bankOnly)
        {
            // Matching is on name text or on the number prefix, so an account whose name merely
            // contains "Cash" also counts.
            linesQuery = linesQuery.Where(l => l.Account.AccountName.Contains("Bank") || 
                                              l.Account.AccountName.Contains("Cash") ||
                                              l.Account.AccountNumber.StartsWith("BNK"));
        }

        return await linesQuery.SumAsync(l => l.Debit - l.Credit);
    }

    private async Task<decimal> CalculateNetIncome(int categoryId, Guid periodId)
    {
        // There is no early return here. With an unknown id, only lines whose journal references
        // periodId directly still match. Journals without a period count when their date falls
        // inclusively between the start and end dates.
        var period = await _context.FinancialPeriods.FindAsync(periodId);

        // Sum of all posted lines of the category in this period
        return await _context.JournalLines
            .Include(l => l.Journal)
            .Include(l => l.Account)
            .Where(l => l.Account.CategoryId == categoryId && l.Journal.IsPosted && 
                       (l.Journal.FinancialPeriodId == periodId || (period != null && l.Journal.FinancialPeriodId == null && l.Journal.JournalDate >= period.StartDate && l.Journal.JournalDate <= period.EndDate)))
            .SumAsync(l => l.Debit - l.Credit);
    }
}
