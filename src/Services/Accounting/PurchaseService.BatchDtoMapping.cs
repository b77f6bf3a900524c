/*
 * Converts a batch of supplier transactions into SupplierTransactionDto objects, loading all
 * lookup data in a fixed set of batched queries before one mapping loop rather than querying per
 * document. It first resolves source document numbers from SupplierTransactions, falling back to
 * journal references. It then finds documents that non-void children point to, and invoices that
 * sit on Draft or TransferredForPayment remittances. For posted documents it picks the journal
 * line on account "2100" for each journal and supplier pair, and asks the allocation service for
 * open balances. The loop derives allocated and remaining amounts, payment status, hold fields and
 * IsEditable for each document.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class PurchaseService
{
    /// <summary>
    /// Shared mapping engine converting EF entities into strictly financial Relational DTOs.
    /// Calculates dynamic IsEditable eligibility and payment statuses.
    /// </summary>
    public async Task<List<SupplierTransactionDto>> MapToDtosBatchAsync(List<SupplierTransaction>? docs)
    {
        // Null or empty input returns a new empty list without calling the forex service or the
        // database.
        if (docs is null || docs.Count == 0)
            return [];
        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        // If no account numbered "2100" exists, creditors stays null and the open-balance lookup
        // below is skipped, so every document reports its full absolute gross as remaining and
        // zero as allocated.
        var creditors = await _context.ChartOfAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.AccountNumber == "2100");
        var docIds = docs.Select(d => d.DocumentId).ToList();
        var sourceIds = docs.Where(d => d.SourceDocumentId.HasValue).Select(d => d.SourceDocumentId!.Value).Distinct().ToList();

        // Map of SourceDocumentId -> SourceDocumentNumber (e.g. SPQ-00005)
        var sourceDocNumbers = new Dictionary<Guid, string>();
        if (sourceIds.Count > 0)
        {
            var sourceDocs = await _context.SupplierTransactions.AsNoTracking()
                .Where(t => sourceIds.Contains(t.DocumentId))
                .Select(t => new { t.DocumentId, t.DocumentNumber })
                .ToListAsync();

            foreach (var d in sourceDocs)
            {
                // Null or empty numbers are not stored, so those ids stay missing and go on to the
                // journal-line fallback.
                if (!string.IsNullOrEmpty(d.DocumentNumber))
                {
                    sourceDocNumbers[d.DocumentId] = d.DocumentNumber;
                }
            }

            // Fallback: for missing ones, query JournalLine as last resort
            var missingIds = sourceIds.Where(id => !sourceDocNumbers.ContainsKey(id)).ToList();
            if (missingIds.Count > 0)
            {
                // Source ids not found among supplier transactions are matched against
                // JournalLineId. A line without a journal, or one whose journal Reference is null,
                // is labelled "OPENING".
                var extFallback = await _context.JournalLines.AsNoTracking()
                    .Include(l => l.Journal)
                    .Where(l => missingIds.Contains(l.JournalLineId))
                    .Select(l => new { JournalLineId = l.JournalLineId, Ref = l.Journal != null ? l.Journal.Reference : "OPENING" })
                    .ToListAsync();

                foreach (var ext in extFallback)
                {
                    sourceDocNumbers[ext.JournalLineId] = ext.Ref ?? "OPENING";
                }
            }
        }

        // Set of document ids that are referenced as source by non-void child documents
        var childCreditNotes = await _context.SupplierTransactions.AsNoTracking()
            .Where(d => d.SourceDocumentId.HasValue && docIds.Contains(d.SourceDocumentId.Value) && d.Status != PurchaseDocumentStatus.Void)
            .Select(d => d.SourceDocumentId!.Value)
            .Distinct()
            .ToListAsync();
        // The query skips void children, so voiding a child lets its source become editable again.
        // The HashSet makes the per-document check in IsEditable a constant-time lookup.
        var linkedCNSet = childCreditNotes.ToHashSet();

        // Map of InvoiceDocumentId -> ActiveRemittance info
        var activeHoldsDict = new Dictionary<Guid, (Guid RemittanceId, string RemittanceNumber)>();
        // If an invoice appears on several active remittances, each later line overwrites the
        // earlier entry in the dictionary, so only one remittance is reported per invoice.
        var activeHolds = await _context.SupplierPaymentRemittanceLines.AsNoTracking()
            .Include(l => l.Remittance)
            .Where(l => docIds.Contains(l.InvoiceDocumentId) && l.Remittance != null && (l.Remittance.Status == SupplierPaymentRemittanceStatus.Draft || l.Remittance.Status == SupplierPaymentRemittanceStatus.TransferredForPayment))
            .Select(l => new { l.InvoiceDocumentId, l.RemittanceId, RemittanceNumber = l.Remittance!.RemittanceNumber })
            .ToListAsync();
        foreach (var hold in activeHolds)
        {
            activeHoldsDict[hold.InvoiceDocumentId] = (hold.RemittanceId, hold.RemittanceNumber);
        }

        // Only posted documents with a journal can carry an allocation open balance, so only their
        // journals are queried.
        var postedJournalIds = docs.Where(d => d.Status == PurchaseDocumentStatus.Posted && d.PostedJournalId.HasValue)
            .Select(d => d.PostedJournalId!.Value).Distinct().ToList();

        var journalLinesDict = new Dictionary<(Guid JournalId, Guid SupplierId), JournalLine>();
        var activeOpenBalancesByLineId = new Dictionary<Guid, (decimal OpenBase, decimal OpenForeign, Guid CurrencyId, decimal ExchangeRate, bool IsForeign)>();
        if (creditors is not null && postedJournalIds.Count > 0)
        {
            // FX adjustment lines are excluded, so only ordinary postings on account "2100" for a
            // supplier are candidates.
            var rawLines = await _context.JournalLines.AsNoTracking()
                .Where(l => postedJournalIds.Contains(l.JournalId) &&
                            l.AccountId == creditors.AccountId &&
                            l.SupplierAccountId.HasValue &&
                            !l.IsFxAdjustment)
                .ToListAsync();

            foreach (var l in rawLines)
            {
                var key = (l.JournalId, l.SupplierAccountId!.Value);
                // The first line for each journal and supplier pair is kept, and later duplicates
                // are ignored for lookup. All rawLines are still passed to the allocation service.
                if (!journalLinesDict.ContainsKey(key))
                {
                    journalLinesDict[key] = l;
                }
            }

            // Call batch AllocationService GetLinesOpenBalancesBatchAsync
            activeOpenBalancesByLineId = await _allocationService.GetLinesOpenBalancesBatchAsync(rawLines, false, homeCurrency);
        }

        var result = new List<SupplierTransactionDto>(docs.Count);
        foreach (var d in docs)
        {
            var s = d.Supplier;
            // A document without a loaded Currency is treated as home currency.
            var cur = d.Currency ?? homeCurrency;
            var isHome = cur.IsHome || cur.CurrencyId == homeCurrency.CurrencyId;

            string? sourceDocNo = null;
            if (d.SourceDocumentId.HasValue)
                sourceDocNumbers.TryGetValue(d.SourceDocumentId.Value, out sourceDocNo);

            decimal allocatedBaseAmount = 0;
            decimal allocatedForeignAmount = 0;
            // Absolute values let negative-gross documents be measured the same way as positive
            // ones when working out allocated and remaining amounts.
            decimal totalBase0 = Math.Abs(d.TotalGross);
            decimal remainingBase = totalBase0;

            // When no foreign gross was stored but a base gross exists, the base gross is used.
            // For example, TotalGross 115 with ForeignTotalGross 0 gives foreignGross 115.
            decimal foreignGross = d.ForeignTotalGross == 0 && d.TotalGross != 0 ? d.TotalGross : d.ForeignTotalGross;

            decimal totalGrossForeignAbs = Math.Abs(foreignGross);
            decimal remainingForeign = totalGrossForeignAbs;

            // Open balances replace the defaults only when the document is posted, its journal and
            // supplier pair has a line, and the allocation service returned a balance for that
            // line. Otherwise remaining stays at the full total and allocated stays at zero.
            if (d.Status == PurchaseDocumentStatus.Posted && d.PostedJournalId.HasValue &&
                journalLinesDict.TryGetValue((d.PostedJournalId.Value, d.SupplierAccountId), out var line) &&
                activeOpenBalancesByLineId.TryGetValue(line.JournalLineId, out var openBal))
            {
                remainingBase = openBal.OpenBase;
                remainingForeign = openBal.OpenForeign;
                // Allocated amounts are the total minus the open amount, rounded to 2 places and
                // floored at zero. For example, totalBase0 230 with OpenBase 80.004 gives
                // Round(149.996, 2) = 150.00. An open amount above the total gives 0 rather than a
                // negative value.
                allocatedBaseAmount = Math.Max(0, Math.Round(totalBase0 - remainingBase, 2));
                allocatedForeignAmount = Math.Max(0, Math.Round(totalGrossForeignAbs - remainingForeign, 2));
            }

            // Both base and foreign figures are passed, together with isHome, so
            // ComputePaymentStatus can judge the document in the relevant currency.
            string paymentStatus = ComputePaymentStatus(d, allocatedBaseAmount, remainingBase, allocatedForeignAmount, remainingForeign, isHome);
            bool isQuotationOrGRN = d.DocumentType == PurchaseDocumentType.SupplierQuotation || d.DocumentType == PurchaseDocumentType.SupplierInvoice || d.DocumentType == PurchaseDocumentType.SupplierGRN;
            // holdInfo is only read when isOnHold is true, so its default value never reaches the
            // DTO.
            bool isOnHold = activeHoldsDict.TryGetValue(d.DocumentId, out var holdInfo);

            // An ExchangeRate of zero or less is reported as 1. Lines is left empty, so only
            // header data is mapped here.
            result.Add(new SupplierTransactionDto
            {
                DocumentId = d.DocumentId,
                DocumentType = d.DocumentType,
                DocumentNumber = d.DocumentNumber,
                SupplierAccountId = d.SupplierAccountId,
                SupplierName = s?.SupplierName ?? "Unknown",
                SupplierVatNo = s?.VatNumber,
                SupplierAddress = s?.AddressInformation,

                DocumentDate = d.DocumentDate,
                DueDate = d.DueDate,
                ExpiryDate = d.ExpiryDate,
                FinancialPeriodId = d.FinancialPeriodId,

                Reference = d.Reference,
                Description = d.Description,

                // --- MODULAR FX PAYLOAD ---
                CurrencyId = cur.CurrencyId,
                CurrencyCode = cur.Code,
                CurrencySymbol = cur.Symbol,
                CurrencyDecimalPlaces = cur.DecimalPlaces,
                IsHomeCurrency = isHome,
                ExchangeRate = d.ExchangeRate > 0 ? d.ExchangeRate : 1.000000m,
                IsExchangeRateLocked = d.IsExchangeRateLocked,

                ForeignTotalNet = d.ForeignTotalNet == 0 && d.TotalNet != 0 ? d.TotalNet : d.ForeignTotalNet,
                ForeignTotalVat = d.ForeignTotalVat == 0 && d.TotalVat != 0 ? d.TotalVat : d.ForeignTotalVat,
                ForeignTotalGross = foreignGross,

                // --- BASE CURRENCY FINANCIALS ---
                TotalNet = d.TotalNet,
                TotalVat = d.TotalVat,
                TotalGross = d.TotalGross,

                // --- ALLOCATION METRICS ---
                AllocatedBaseAmount = allocatedBaseAmount,
                RemainingBaseAmount = remainingBase,
                AllocatedForeignAmount = allocatedForeignAmount,
                RemainingForeignAmount = remainingForeign,

                PaymentStatus = paymentStatus,
                Status = d.Status,
                VoidReason = d.VoidReason,
                SourceDocumentId = d.SourceDocumentId,
                SourceDocumentNumber = sourceDocNo,
                PostedJournalId = d.PostedJournalId,
                ReturnStock = d.ReturnStock,
                BankChargeAmount = d.BankChargeAmount,
                BankChargeAccountId = d.BankChargeAccountId,

                IsOnPaymentHold = isOnHold,
                ActiveRemittanceId = isOnHold ? holdInfo.RemittanceId : null,
                ActiveRemittanceNumber = isOnHold ? holdInfo.RemittanceNumber : null,

                IsEditable = !isOnHold && d.Status != PurchaseDocumentStatus.Posted && d.Status != PurchaseDocumentStatus.Converted
                              && (!isQuotationOrGRN || !linkedCNSet.Contains(d.DocumentId)),
                Lines = []
            });
        }
        // One DTO is produced per input document, in input order.
        return result;
    }
}
