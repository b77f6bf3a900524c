/*
 * Lists posted lines on the debtors or creditors control account that still carry an unallocated
 * balance. It loads the lines with their journal, account, party and currency, then keeps
 * payment-direction lines or lines whose journal reference marks a receipt, payment or transfer.
 * It then subtracts every sub-ledger allocation that names the line as its source. Lines with more
 * than 0.01 left are returned in date order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Services;
using Talnomex.Backend.Services.Accounting;
using System.Text.Json;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class GlReportingService
    {
        public async Task<List<UnallocatedEntry>> GetUnallocatedEntriesAsync(string type)
        {
            // Any type other than "debtors", compared case-insensitively, is treated as creditors
            // and uses account 2100.
            var isDebtors = type.ToLower() == "debtors";
            var controlAccount = isDebtors ? "1230" : "2100";
            var lines = await _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Account)
                .Include(l => l.Customer)
                .Include(l => l.Supplier)
                .Include(l => l.Currency)
                .Where(l => l.Account!.AccountNumber == controlAccount && l.Journal!.IsPosted && !l.IsFxAdjustment)
                .ToListAsync();

            // Apply payment filter
            if (isDebtors)
            {
                // A debtors line qualifies if it is net credit, or if its journal reference starts
                // with REC or TRN whatever its direction.
                lines = lines.Where(l => l.Credit > l.Debit || (l.Journal?.Reference != null && (l.Journal.Reference.StartsWith("REC") || l.Journal.Reference.StartsWith("TRN")))).ToList();
            }
            else
            {
                lines = lines.Where(l => l.Debit > l.Credit || (l.Journal?.Reference != null && (l.Journal.Reference.StartsWith("PAY") || l.Journal.Reference.StartsWith("TRN")))).ToList();
            }

            // All allocations are loaded once and matched in memory, so each line scans the full
            // list.
            var allocations = await _context.SubLedgerAllocations
                .Select(a => new { a.SourceLineId, a.TargetLineId, a.Amount, a.ForeignAmount, a.RealizedFxGainLoss })
                .ToListAsync();

            var unallocated = new List<UnallocatedEntry>();

            foreach (var line in lines)
            {
                var allocatedLocal = allocations.Where(a => a.SourceLineId == line.JournalLineId).Sum(a => a.Amount);
                // An allocation with no positive foreign amount counts its local amount toward the
                // foreign total.
                var allocatedForeign = allocations.Where(a => a.SourceLineId == line.JournalLineId).Sum(a => a.ForeignAmount > 0 ? a.ForeignAmount : a.Amount);
                var originalLocal = Math.Abs(line.Debit - line.Credit);
                // Example: a 500 credit with allocations of 200 and 250 leaves 50 remaining.
                var remainingLocal = originalLocal - Math.Abs(allocatedLocal);

                // A remainder of exactly 0.01 or less is treated as fully allocated and left out.
                if (remainingLocal > 0.01m)
                {
                    unallocated.Add(new UnallocatedEntry
                    {
                        JournalLineId = line.JournalLineId,
                        Date = line.Journal!.JournalDate,
                        Reference = line.Journal.Reference,
                        Description = line.Narration ?? line.Journal.Description,
                        ClientOrSupplierName = isDebtors ? (line.Customer?.CustomerName ?? "Unknown Customer") : (line.Supplier?.SupplierName ?? "Unknown Supplier"),
                        OriginalAmount = originalLocal,
                        AllocatedAmount = Math.Abs(allocatedLocal),
                        AccountName = isDebtors ? "Customer Payment" : "Supplier Payment",
                        CurrencyCode = line.Currency?.Code ?? "ZAR",
                        CurrencySymbol = line.Currency?.Symbol ?? "R",
                        ForeignOriginalAmount = line.ForeignAmount > 0 ? line.ForeignAmount : originalLocal,
                        ForeignRemainingAmount = Math.Max(0, (line.ForeignAmount > 0 ? line.ForeignAmount : originalLocal) - allocatedForeign)
                    });
                }
            }

            // Entries are sorted by journal date, earliest first.
            return unallocated.OrderBy(r => r.Date).ToList();
        }
    }
}
