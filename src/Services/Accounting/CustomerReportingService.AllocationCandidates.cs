/*
 * Builds the list of a customer's receivable journal lines that still carry an open balance and
 * can take allocations. It loads posted, non-FX-adjustment lines on the debtors account, the
 * customer transactions posted to their journals, and every sub-ledger allocation that touches
 * those lines. It sums the allocated home and foreign amounts per line and writes these totals
 * back onto the tracked lines. Changes are saved once at the end. Lines with a balance left after
 * rounding are returned with signed original and remaining amounts.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class CustomerReportingService
    {
        public async Task<List<AllocationCandidate>> GetAllocationCandidatesAsync(Guid customerId)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            // The debtors account is looked up by account number; if it is absent, an empty list
            // is returned before any line is read.
            var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
            if (debtorsAccount == null) return new List<AllocationCandidate>();

            // Step 1: Core receivable lines
            var lines = await _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Currency)
                .Where(l => l.CustomerAccountId == customerId && l.AccountId == debtorsAccount.AccountId && l.Journal.IsPosted && !l.IsFxAdjustment)
                .OrderBy(l => l.Journal.JournalDate)
                .ToListAsync();

            var lineIds = lines.Select(l => l.JournalLineId).ToHashSet();
            // Transactions below are keyed by posted journal id, so ToDictionaryAsync throws if
            // two of this customer's transactions share one journal.
            var journalIds = lines.Select(l => l.JournalId).Distinct().ToList();

            // Step 2: Source Documents
            var transactions = await _context.CustomerTransactions
                .Where(t => t.CustomerAccountId == customerId && t.PostedJournalId.HasValue && journalIds.Contains(t.PostedJournalId.Value))
                .ToDictionaryAsync(t => t.PostedJournalId!.Value);

            // Step 3: Allocations
            var allocations = await _context.SubLedgerAllocations
                .Where(a => lineIds.Contains(a.SourceLineId) || lineIds.Contains(a.TargetLineId))
                .ToListAsync();

            // Per-line home amount applied, summed over every allocation where the line is source
            // or target.
            var allocationMap = new Dictionary<Guid, decimal>();
            var foreignAllocationMap = new Dictionary<Guid, decimal>();
            
            foreach (var a in allocations)
            {
                // The source side absorbs the realized FX difference and the target takes only the
                // amount: Amount 100 with gain 5 adds 105 to the source and 100 to the target.
                decimal appliedSignedHome = a.Amount + a.RealizedFxGainLoss; // reduces debit balance
                allocationMap[a.SourceLineId] = allocationMap.GetValueOrDefault(a.SourceLineId) + appliedSignedHome;
                allocationMap[a.TargetLineId] = allocationMap.GetValueOrDefault(a.TargetLineId) + a.Amount;

                // Tally foreign cleared value: use actual amortized share if strictly foreign bridge, else mirror home.
                decimal foreignSignedApplied = a.ForeignAmount > 0m ? a.ForeignAmount : appliedSignedHome;
                // A positive foreign amount is credited to both sides; otherwise the source
                // mirrors the signed home figure (105) and the target the plain amount (100).
                decimal foreignAbsApplied = a.ForeignAmount > 0m ? a.ForeignAmount : a.Amount;
                foreignAllocationMap[a.SourceLineId] = foreignAllocationMap.GetValueOrDefault(a.SourceLineId) + foreignSignedApplied;
                foreignAllocationMap[a.TargetLineId] = foreignAllocationMap.GetValueOrDefault(a.TargetLineId) + foreignAbsApplied;
            }

            bool performedHardBackfill = false;
            var result = new List<AllocationCandidate>();

            foreach (var l in lines)
            {
                bool isForeign = IsLineForeign(l, homeCurrency.CurrencyId);
                var currencyObj = (isForeign && l.Currency != null) ? l.Currency : homeCurrency;

                // Rounding to cents before comparison keeps sub-cent noise from forcing a
                // write-back.
                decimal applied = Math.Round(allocationMap.GetValueOrDefault(l.JournalLineId, 0m), 2);
                decimal foreignApplied = Math.Round(foreignAllocationMap.GetValueOrDefault(l.JournalLineId, 0m), 2);

                // The lines are tracked entities, so these assignments persist through the single
                // save at the end.
                if (l.AllocatedAmount != applied)
                {
                    l.AllocatedAmount = applied;
                    performedHardBackfill = true;
                }

                if (l.ForeignAllocatedAmount != foreignApplied)
                {
                    l.ForeignAllocatedAmount = foreignApplied;
                    performedHardBackfill = true;
                }

                decimal originalBalance = l.Debit - l.Credit; // positive debit, negative credit
                // Remaining moves toward zero and never crosses it: debit 500 with 200 applied
                // leaves 300, and credit -300 with 350 applied leaves 0.
                decimal remainingBalance = originalBalance >= 0 ? Math.Max(0m, originalBalance - applied) : Math.Min(0m, originalBalance + applied);

                // Compute original vs remaining in foreign terms if it is a foreign line
                decimal originalForeign = isForeign ? l.ForeignAmount : Math.Abs(originalBalance);
                // Foreign remaining is floored at zero, so over-allocation never shows a negative
                // foreign balance.
                decimal remainingForeign = Math.Max(0m, originalForeign - foreignApplied);
                // Foreign figures are computed as magnitudes, so this sign restores debit or
                // credit direction on output.
                decimal bookSign = originalBalance >= 0m ? 1m : -1m;

                // Foreign lines are judged open by their foreign remainder, home lines by their
                // home remainder.
                bool hasRemaining = isForeign 
                    ? Math.Round(remainingForeign, 2) > 0m 
                    : Math.Round(Math.Abs(remainingBalance), 2) > 0m;

                if (hasRemaining)
                {
                    // With no matching transaction, DocumentId is null and DocumentType is empty.
                    transactions.TryGetValue(l.JournalId, out var tx);
                    // A stored positive rate wins; otherwise it is derived as home over foreign,
                    // so 1500 home against 1000 foreign gives 1.5, falling back to 1.
                    decimal exchangeRate = isForeign
                        ? (l.ExchangeRate > 0 ? l.ExchangeRate : (originalForeign > 0m
                            ? Math.Round(Math.Abs(originalBalance) / originalForeign, 6)
                            : 1.00000000m))
                        : 1.00000000m;

                    result.Add(new AllocationCandidate
                    {
                        JournalLineId = l.JournalLineId,
                        DocumentId = tx?.DocumentId,
                        DocumentType = tx?.DocumentType.ToString() ?? string.Empty,
                        Date = l.Journal.JournalDate,
                        Reference = l.Journal.Reference,
                        Description = l.Narration ?? l.Journal.Description,
                        OriginalAmount = originalBalance,
                        RemainingAmount = remainingBalance,
                        CurrencyId = currencyObj.CurrencyId,
                        CurrencyCode = currencyObj.Code,
                        CurrencySymbol = currencyObj.Symbol,
                        IsHomeCurrency = !isForeign,
                        ExchangeRate = exchangeRate,
                        ForeignOriginalAmount = bookSign * originalForeign,
                        ForeignRemainingAmount = bookSign * remainingForeign
                    });
                }
            }

            // Saves only when at least one stored total differed from the recomputed one.
            if (performedHardBackfill)
                await _context.SaveChangesAsync();

            // Candidates keep the journal-date order of the loaded lines.
            return result;
        }
    }
}
