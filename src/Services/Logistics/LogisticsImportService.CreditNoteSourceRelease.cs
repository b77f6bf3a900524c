/*
 * Frees room on a target journal line so a credit note can be allocated to it. It removes that
 * line's existing allocations, newest first, skipping any whose source is a credit note, until the
 * free amount reaches the requirement. Each removed allocation's source line and amount is
 * recorded in the caller's displacedPayments dictionary, keyed by source line id. All removals are
 * committed by one save at the end.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using System.Threading;

namespace Talnomex.Backend.Services.Logistics
{
    /// <summary>
    /// Import Service for Firebird Logistics to Talnomex
    /// </summary>
    public partial class LogisticsImportService
    {
        /// <summary>
        /// Sweeps allocations on the target line and frees up allocated amounts of existing
        /// Payments/Receipts until enough credit is free to link the Credit Note.
        /// </summary>
        private async Task FreeUpCreditNoteSourceAsync(
            JournalLine targetLine,
            bool isCustomer,
            decimal requiredCreditNoteAmount,
            Dictionary<Guid, (JournalLine CreditNoteLine, List<(JournalLine InvoiceLine, decimal Amount)> Allocations)> displacedPayments,
            string creditNoteRef,
            List<string>? logs,
            CancellationToken cancellationToken)
        {
            decimal creditOrDebit = isCustomer ? targetLine.Debit : targetLine.Credit;
            decimal availableCn = Math.Max(0m, creditOrDebit - targetLine.AllocatedAmount);

            // The 0.005 tolerance absorbs sub-cent rounding. For example, with 99.996 free and 100
            // required, 100.001 >= 100, so nothing is removed and nothing is saved.
            if (availableCn + 0.005m >= requiredCreditNoteAmount)
                return; // Enough credit is already free

            // The source journal supplies the log reference, and the FX journal lines are loaded
            // so they can be deleted with the allocation. Newest-first ordering means the most
            // recent allocations are displaced first.
            var existingAllocations = await _context.SubLedgerAllocations
                .Include(a => a.SourceLine!)
                    .ThenInclude(l => l.Journal)
                .Include(a => a.RealizedFxJournal)
                    .ThenInclude(j => j!.Lines)
                .Where(a => a.TargetLineId == targetLine.JournalLineId)
                .OrderByDescending(a => a.DateAllocated)
                .ToListAsync(cancellationToken);

            foreach (var alloc in existingAllocations)
            {
                if (availableCn + 0.005m >= requiredCreditNoteAmount)
                    break; // Freed enough credit space

                // An allocation without a loaded source line cannot be reversed on the source
                // side, so it is left alone.
                if (alloc.SourceLine == null)
                    continue;

                // Skip if allocation is a valid Credit Note
                bool isCn = await IsCreditNoteJournalLineAsync(alloc.SourceLine, isCustomer, cancellationToken);
                // Credit note allocations are never displaced; only other sources are freed.
                if (isCn)
                    continue;

                var displacedLine = alloc.SourceLine;
                string displacedRef = displacedLine.Journal?.Reference ?? displacedLine.JournalLineId.ToString();
                string invoiceRef = targetLine.Journal?.Reference ?? targetLine.JournalLineId.ToString();

                // Free up the target line allocation
                decimal amountToRemove = alloc.Amount;
                // The source side also carries the realized FX amount. With Amount 100 and
                // RealizedFxGainLoss 2, a customer source drops by 102 and a supplier source by
                // 98.
                decimal sourceAmountToRemove = isCustomer
                    ? (alloc.Amount + alloc.RealizedFxGainLoss)
                    : (alloc.Amount - alloc.RealizedFxGainLoss);

                // The result is rounded to cents and clamped at zero. For example, 150 allocated
                // minus 100 leaves 50.
                targetLine.AllocatedAmount = Math.Max(0m, Math.Round(targetLine.AllocatedAmount - amountToRemove, 2));
                displacedLine.AllocatedAmount = Math.Max(0m, Math.Round(displacedLine.AllocatedAmount - sourceAmountToRemove, 2));

                // Reverse realized FX gain/loss if any
                if (alloc.RealizedFxJournal != null)
                {
                    _context.JournalLines.RemoveRange(alloc.RealizedFxJournal.Lines);
                    _context.JournalEntries.Remove(alloc.RealizedFxJournal);
                }

                _context.SubLedgerAllocations.Remove(alloc);

                // Track displaced payment/receipt
                if (!displacedPayments.TryGetValue(displacedLine.JournalLineId, out var entryData))
                {
                    // The tuple is a value type, but its list is a reference. Adding to
                    // entryData.Allocations afterwards therefore updates the stored entry.
                    entryData = (displacedLine, new List<(JournalLine, decimal)>());
                    displacedPayments[displacedLine.JournalLineId] = entryData;
                }
                entryData.Allocations.Add((targetLine, amountToRemove));

                // Update available credit space on the target CN line
                availableCn = Math.Max(0m, creditOrDebit - targetLine.AllocatedAmount);

                string txt = $"Unallocated {amountToRemove:N2} of {(isCustomer ? "Receipt" : "Payment")} {displacedRef} from Invoice {invoiceRef} to allocate Credit Note {creditNoteRef}.";
                _logger.LogInformation(txt);
                logs?.Add(txt);
            }

            // This is reached after the loop ends or breaks, committing every removal together.
            await _context.SaveChangesAsync(cancellationToken);
        }
    }
}
