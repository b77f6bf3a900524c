/*
 * Lists supplier credit balances on the ledger accounts numbered "2100" and "2500" that are still
 * unpaid and fall due within seven days or earlier. Posted journal lines with more credit than
 * debit and not fully allocated are loaded with their journal and supplier. Their allocation
 * totals come from GetSubLedgerAllocationsByLineAsync, and each due date is the transaction date
 * plus the supplier's credit days, then adjusted by AddNINBusinessDaysSameMonth with the
 * withholding days.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Reporting
{
    public partial class AnalyticsService
    {
        public async Task<object> GetCreditorsDueInOneWeekAsync()
        {
            var creditorsAccountIds = await _context.ChartOfAccounts
                                                    .Where(a => a.AccountNumber == "2100" || a.AccountNumber == "2500")
                                                    .Select(a => a.AccountId)
                                                    .ToListAsync();

            // When neither account number exists, an error object is returned instead of a list,
            // so callers must handle two result shapes.
            if (!creditorsAccountIds.Any()) return new { error = "Creditors account not found." };

            // The AllocatedAmount test only screens out fully allocated lines at the database; the
            // outstanding amount itself is recomputed below from the sub-ledger map.
            var openItems = await _context.JournalLines
                                          .Include(l => l.Journal)
                                          .Include(l => l.Supplier)
                                          .Where(l => creditorsAccountIds.Contains(l.AccountId) &&
                                                      l.Journal.IsPosted == true &&
                                                      l.Credit > l.Debit &&
                                                      l.AllocatedAmount < l.Credit)
                                          .ToListAsync();

            var allocMap = await GetSubLedgerAllocationsByLineAsync(openItems.Select(l => l.JournalLineId));

            // The cutoff is inclusive and has no lower bound, so items already overdue are listed
            // alongside those due in the next seven days.
            DateTime nextWeek = DateTime.Today.AddDays(7);

            var results = openItems.Where(l => l.Supplier != null).Select(l =>
            {
                // A line with no entry in the map counts as wholly unallocated, e.g. a credit of
                // 500 with nothing allocated gives 500 outstanding.
                var allocated = allocMap.GetValueOrDefault(l.JournalLineId, 0);
                var outstanding = l.Credit - allocated;

                int withholdingDays = l.Supplier!.WithholdingDays ?? 30;

                // Explicit supplier credit days win; otherwise the CreditTerms enum's integer
                // value, defaulting to Net30, is used as the day count.
                int actualCreditDays = l.Supplier!.SupplierCreditDays is { } sx ? sx
                    : (int)(l.Supplier!.CreditTerms ?? CreditTerms.Net30);

                // UTC dates are moved to local time before the date is truncated, so the day lines
                // up with DateTime.Today used for the cutoff.
                DateTime originalRef = l.Journal.TransactionDate.Kind == DateTimeKind.Utc
                    ? l.Journal.TransactionDate.ToLocalTime()
                    : l.Journal.TransactionDate;

                var dueDate = originalRef.AddDays(actualCreditDays).Date;
                dueDate = AddNINBusinessDaysSameMonth(dueDate, withholdingDays);

                return new
                {
                    SupplierName = l.Supplier!.SupplierName,
                    DueDate = dueDate,
                    OutstandingBalance = outstanding
                };
            })
            .Where(x => x.OutstandingBalance > decimal.Zero && x.DueDate <= nextWeek)
            .OrderBy(x => x.DueDate)
            .ToList();

            return results;
        }
    }
}
