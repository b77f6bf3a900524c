/*
 * Lists a supplier's posted creditor-ledger lines that still have an unallocated balance, and
 * refreshes each line's stored allocated totals along the way. Lines are loaded oldest first and
 * matched by journal to their supplier transaction. Every allocation touching them is summed per
 * line in home and foreign terms. Each line's remaining balance is worked out from those sums, and
 * a candidate is emitted only when that balance is positive. Changes are saved only if a stored
 * total differed.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class SupplierReportingService
    {
        public async Task<List<AllocationCandidate>> GetAllocationCandidatesAsync(Guid supplierId)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            
            // The creditors account is found by its account number; if it is absent, the method
            // returns an empty list and saves nothing.
            var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
            
            if (creditorsAccount == null)
                return [];

            // Only posted, non-FX-adjustment lines on the creditors account for this supplier are
            // kept, ordered by journal date, so candidates come out oldest first.
            var journalLines = await
                _context.JournalLines
                    .Include(l => l.Journal)
                    .Include(l => l.Currency)
                    .Where(l =>
                        l.SupplierAccountId == supplierId &&
                        l.AccountId == creditorsAccount.AccountId &&
                        l.Journal.IsPosted &&
                        !l.IsFxAdjustment)
                    .OrderBy(l => l.Journal.JournalDate)
                    .ToListAsync();

            var lineIds = journalLines.Select(l => l.JournalLineId).ToHashSet();
            var journalIds = journalLines.Select(l => l.JournalId).Distinct().ToList();

            // Keyed by posted journal, so at most one transaction per journal is expected; a
            // repeated key makes ToDictionaryAsync throw.
            var supplierTransactions = await _context.SupplierTransactions
                .Where(t =>
                    t.SupplierAccountId == supplierId
                    && t.PostedJournalId != null
                    && journalIds.Contains(t.PostedJournalId.Value))
                .ToDictionaryAsync(t => t.PostedJournalId!.Value);

            // An allocation is loaded when either of its ends is one of the lines, so both sides
            // of each match feed the totals below.
            var allocations = await
                _context.SubLedgerAllocations
                    .Include(a => a.SourceLine)
                    .Include(a => a.TargetLine)
                    .Where(a => lineIds.Contains(a.SourceLineId) || lineIds.Contains(a.TargetLineId))
                    .ToListAsync();

            var allocationTotals = new Dictionary<Guid, decimal>();
            var foreignAllocationTotals = new Dictionary<Guid, decimal>();
            foreach (var allocation in allocations)
            {
                // The debit side accrues the amount net of realised FX, while the credit side
                // accrues the full amount. For example, Amount 100 with a gain of 5 adds 95 to the
                // debit line and 100 to the credit line.
                var amount = allocation.Amount - allocation.RealizedFxGainLoss;
                var foreignAmount = allocation.Amount;
                var (debitId, creditId) = ResolveSupplierAllocationPolarity(allocation);

                allocationTotals[debitId] = allocationTotals.GetValueOrDefault(debitId) + amount;
                allocationTotals[creditId] = allocationTotals.GetValueOrDefault(creditId) + foreignAmount;

                // Foreign totals use the allocation's own foreign amount when it is positive, and
                // otherwise fall back to the home figures above.
                var foreignAmountDebit = allocation.ForeignAmount > 0 ? allocation.ForeignAmount : amount;
                var foreignAmountCredit = allocation.ForeignAmount > 0 ? allocation.ForeignAmount : foreignAmount;

                foreignAllocationTotals[debitId] = foreignAllocationTotals.GetValueOrDefault(debitId)
                                                   + foreignAmountDebit;
                foreignAllocationTotals[creditId] = foreignAllocationTotals.GetValueOrDefault(creditId)
                                                    + foreignAmountCredit;
            }

            var changed = false;
            var candidates = new List<AllocationCandidate>();

            foreach (var line in journalLines)
            {
                var isForeign = IsLineForeign(line, homeCurrency.CurrencyId);
                var currency = isForeign && line.Currency != null ? line.Currency : homeCurrency;
                    
                var allocated = Math.Round(allocationTotals.GetValueOrDefault(line.JournalLineId), 2);
                var allocatedForeign = Math.Round(foreignAllocationTotals.GetValueOrDefault(line.JournalLineId), 2);
                // The cached totals are synced before the remaining-balance check, so fully
                // allocated lines are corrected too.
                if (line.AllocatedAmount != allocated)
                {
                    line.AllocatedAmount = allocated;
                    changed = true;
                }

                if (line.ForeignAllocatedAmount != allocatedForeign)
                {
                    line.ForeignAllocatedAmount = allocatedForeign;
                    changed = true;
                }

                var netHome = line.Debit - line.Credit;
                // The sign of the net amount is kept. For example, Credit 500 with 200 allocated
                // gives netHome -500 and remainingHome -300, and never crosses zero.
                var remainingHome = netHome >= 0 ? Math.Max(0, netHome - allocated) : Math.Min(0, netHome + allocated);

                // For foreign lines, the face amount is the line's foreign amount, and the
                // remaining balance is judged in that currency rather than in home currency.
                var homeFaceAmount = isForeign ? line.ForeignAmount : Math.Abs(netHome);
                var remainingForeignFace = Math.Max(0, homeFaceAmount - allocatedForeign);
                var sign = netHome >= 0 ? 1 : -1;

                var remaining = isForeign
                    ? Math.Round(remainingForeignFace, 2)
                    : Math.Round(Math.Abs(remainingHome), 2);

                // Rounding to cents first means sub-cent leftovers do not produce a candidate.
                var conditionalsCheck = remaining > 0;

                if (!conditionalsCheck)
                    continue;

                supplierTransactions.TryGetValue(line.JournalId, out var doc);

                // A stored rate wins. Otherwise the rate is implied from home over foreign, for
                // example 500 / 400 = 1.25, and falls back to 1 when the face amount is zero.
                var exchangeRate = isForeign
                    ? (
                        line.ExchangeRate > 0
                            ? line.ExchangeRate
                            : homeFaceAmount > 0
                                ? Math.Round(Math.Abs(netHome) / homeFaceAmount, 6)
                                : 1m
                    )
                    : 1m;

                candidates.Add(new AllocationCandidate
                {
                    JournalLineId = line.JournalLineId,
                    DocumentId = doc?.DocumentId,
                    DocumentType = doc?.DocumentType.ToString() ?? string.Empty,
                    Date = line.Journal.JournalDate,
                    Reference = line.Journal.Reference,
                    Description = line.Narration ?? line.Journal.Description,
                    OriginalAmount = netHome,
                    RemainingAmount = remainingHome,
                    CurrencyId = currency.CurrencyId,
                    CurrencyCode = currency.Code,
                    CurrencySymbol = currency.Symbol,
                    IsHomeCurrency = !isForeign,
                    ExchangeRate = exchangeRate,
                    ForeignOriginalAmount = sign * homeFaceAmount,
                    ForeignRemainingAmount = sign * remainingForeignFace,
                });
            }

            // Nothing is written when every cached total already matched.
            if (changed)
                await _context.SaveChangesAsync();

            return candidates;
        }
    }
}
