using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class GlReportingService
    {
        // Net movement (debit − credit) of one account over the posted journals of a period.
        // Journals without an assigned period are included when their date falls inside the period.
        private async Task<decimal> GetAccountNetMovementAsync(string accountNumber, Guid periodId)
        {
            // A missing period leaves this null; then only journals assigned to periodId are
            // counted, since the date-range branch needs the period's dates.
            var period = await _context.FinancialPeriods.FindAsync(periodId);

            // Both date bounds are inclusive. With no matching lines the sum is zero, so an unused
            // account reports no movement.
            return await _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Account)
                .Where(l => l.Account.AccountNumber == accountNumber
                    && l.Journal.IsPosted
                    && (l.Journal.FinancialPeriodId == periodId
                        || (period != null
                            && l.Journal.FinancialPeriodId == null
                            && l.Journal.JournalDate >= period.StartDate
                            && l.Journal.JournalDate <= period.EndDate)))
                .SumAsync(l => l.Debit - l.Credit);
        }
    }
}
