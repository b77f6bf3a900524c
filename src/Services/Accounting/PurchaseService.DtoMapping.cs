/*
 * Builds a SupplierTransactionDto for a supplier purchase document. It fills in the supplier and
 * currency, looking them up when they are not loaded and ending at the home currency, and finds
 * the source document's number. For posted documents, allocated and remaining amounts come from
 * the open balance of the document's journal line on account 2100, read through the allocation
 * service. Payment status comes from ComputePaymentStatus, and editability depends on any active
 * remittance hold, the status and any links. Lines are mapped through MapLineToDto, and every
 * lookup is awaited in turn on the same context.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PurchaseService
    {
        /// <summary>
        /// Loaded navigations are used as they are, and only missing ones are queried. An unposted
        /// document keeps zero allocated and its full absolute gross as remaining.
        /// </summary>
        public async Task<SupplierTransactionDto> MapToDtoAsync(SupplierTransaction doc)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            // If the supplier is neither loaded nor found, it stays null and the DTO shows the
            // name "Unknown" with no VAT number or address.
            var supplier = doc.Supplier ?? await _context.SupplierAccounts.FindAsync(doc.SupplierAccountId);
            // Currency resolves in order: the loaded navigation, then CurrencyId looked up by
            // FindAsync, then the home currency.
            var currency = doc.Currency ?? (doc.CurrencyId.HasValue ? await _context.Currencies.FindAsync(doc.CurrencyId.Value) : null) ?? homeCurrency;
            // A currency counts as home either by its own flag or by having the same id as the
            // home currency.
            bool isHomeCurrency = currency.IsHome || currency.CurrencyId == homeCurrency.CurrencyId;

            string? sourceDocumentNumber = null;
            if (doc.SourceDocumentId.HasValue)
            {
                // SourceDocumentId is first treated as the DocumentId of another supplier
                // transaction.
                sourceDocumentNumber = await _context.SupplierTransactions
                    .Where(t => t.DocumentId == doc.SourceDocumentId.Value)
                    .Select(t => t.DocumentNumber)
                    .FirstOrDefaultAsync();

                // If no supplier transaction matches, the id is tried as a journal line id. That
                // gives the line's journal reference, or "OPENING" when the line has no journal,
                // and the number stays null if neither lookup matches.
                if (sourceDocumentNumber == null)
                {
                    sourceDocumentNumber = await _context.JournalLines
                        .Include(l => l.Journal)
                        .Where(l => l.JournalLineId == doc.SourceDocumentId.Value)
                        .Select(l => l.Journal != null ? l.Journal.Reference : "OPENING")
                        .FirstOrDefaultAsync();
                }
            }

            // These are the defaults when no ledger figures are found, and the absolute value
            // keeps the amounts positive for negative totals. For example, a TotalGross of -500
            // gives remainingBase 500.
            decimal allocatedBase = 0m;
            decimal allocatedForeign = 0m;
            decimal remainingBase = Math.Abs(doc.TotalGross);
            // A zero foreign gross with a non-zero base gross falls back to the base figure. For
            // example, ForeignTotalGross 0 and TotalGross 1150 give 1150; the DTO applies the same
            // rule to net and VAT.
            decimal foreignTotal = doc.ForeignTotalGross == 0 && doc.TotalGross != 0
                ? doc.TotalGross
                : doc.ForeignTotalGross;
            decimal remainingForeign = Math.Abs(foreignTotal);

            // Only posted documents that have a journal id get their amounts from the ledger; all
            // others keep the defaults above.
            if (doc.Status == PurchaseDocumentStatus.Posted && doc.PostedJournalId.HasValue)
            {
                var creditors = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
                if (creditors != null)
                {
                    // Takes the first line that is not an FX adjustment in the posted journal on
                    // this account for this supplier. If none exists, the defaults stand.
                    var journalLine = await _context.JournalLines.FirstOrDefaultAsync(l => l.JournalId == doc.PostedJournalId.Value 
                                                                   && l.AccountId == creditors.AccountId 
                                                                   && l.SupplierAccountId == doc.SupplierAccountId
                                                                   && !l.IsFxAdjustment);
                    if (journalLine != null)
                    {
                        var openBalance = await _allocationService.GetLineOpenBalanceAsync(journalLine, false, homeCurrency);
                        remainingBase = openBalance.OpenBase;
                        remainingForeign = openBalance.OpenForeign;
                        // Allocated equals the absolute gross minus the open amount, rounded to 2
                        // places and floored at zero. For example, gross 1150 with 400 open gives
                        // 750 allocated, and an open amount above the gross gives 0.
                        allocatedBase = Math.Max(0, Math.Round(Math.Abs(doc.TotalGross) - remainingBase, 2));
                        allocatedForeign = Math.Max(0, Math.Round(Math.Abs(foreignTotal) - remainingForeign, 2));
                    }
                }
            }

            // Receives the base and foreign figures together with the home-currency flag, so both
            // currency views are available to the status rule.
            string paymentStatus = ComputePaymentStatus(doc, allocatedBase, remainingBase, allocatedForeign, remainingForeign, isHomeCurrency);

            // Quotations, purchase orders and GRNs can only be edited while IsDocumentLinkedAsync
            // reports them unlinked. The `||` chain skips that query for any other type.
            bool isLinkableDocument = doc.DocumentType == PurchaseDocumentType.SupplierQuotation
                || doc.DocumentType == PurchaseDocumentType.PurchaseOrder
                || doc.DocumentType == PurchaseDocumentType.SupplierGRN;

            (Guid RemittanceId, string RemittanceNumber, string Status)? remittanceLock =
                await GetActiveRemittanceHoldAsync(doc.DocumentId);

            // An exchange rate of zero or below is shown as 1, so consumers never get a
            // non-positive rate.
            var dto = new SupplierTransactionDto
            {
                DocumentId = doc.DocumentId,
                DocumentType = doc.DocumentType,
                DocumentNumber = doc.DocumentNumber,
                SupplierAccountId = doc.SupplierAccountId,
                SupplierName = supplier?.SupplierName ?? "Unknown",
                SupplierVatNo = supplier?.VatNumber,
                SupplierAddress = supplier?.AddressInformation,
                DocumentDate = doc.DocumentDate,
                DueDate = doc.DueDate,
                ExpiryDate = doc.ExpiryDate,
                FinancialPeriodId = doc.FinancialPeriodId,
                Reference = doc.Reference,
                Description = doc.Description,
                CurrencyId = currency.CurrencyId,
                CurrencyCode = currency.Code,
                CurrencySymbol = currency.Symbol,
                CurrencyDecimalPlaces = currency.DecimalPlaces,
                IsHomeCurrency = isHomeCurrency,
                ExchangeRate = doc.ExchangeRate > 0 ? doc.ExchangeRate : 1.000000m,
                IsExchangeRateLocked = doc.IsExchangeRateLocked,
                ForeignTotalNet = doc.ForeignTotalNet == 0 && doc.TotalNet != 0 ? doc.TotalNet : doc.ForeignTotalNet,
                ForeignTotalVat = doc.ForeignTotalVat == 0 && doc.TotalVat != 0 ? doc.TotalVat : doc.ForeignTotalVat,
                ForeignTotalGross = foreignTotal,
                TotalNet = doc.TotalNet,
                TotalVat = doc.TotalVat,
                TotalGross = doc.TotalGross,
                AllocatedBaseAmount = allocatedBase,
                RemainingBaseAmount = remainingBase,
                AllocatedForeignAmount = allocatedForeign,
                RemainingForeignAmount = remainingForeign,
                PaymentStatus = paymentStatus,
                Status = doc.Status,
                VoidReason = doc.VoidReason,
                SourceDocumentId = doc.SourceDocumentId,
                SourceDocumentNumber = sourceDocumentNumber,
                PostedJournalId = doc.PostedJournalId,
                ReturnStock = doc.ReturnStock,
                BankChargeAmount = doc.BankChargeAmount,
                BankChargeAccountId = doc.BankChargeAccountId,
                IsOnPaymentHold = remittanceLock != null,
                ActiveRemittanceId = remittanceLock?.RemittanceId,
                ActiveRemittanceNumber = remittanceLock?.RemittanceNumber
            };

            // Calculate IsEditable (all DocumentTypes are PurchaseDocumentType — unified model)
            dto.IsEditable = remittanceLock == null
                && doc.Status != PurchaseDocumentStatus.Posted
                && doc.Status != PurchaseDocumentStatus.Converted
                && (!isLinkableDocument || !(await IsDocumentLinkedAsync(doc.DocumentId)));

            // A null Lines collection gives an empty list, and lines come out in SortOrder
            // regardless of their load order.
            dto.Lines = (doc.Lines ?? Array.Empty<SupplierTransactionLine>())
                .OrderBy(l => l.SortOrder)
                .Select(MapLineToDto)
                .ToList();

            return dto;
        }

        /// <summary>
        /// One document line for display; account, item and VAT rate details come from the loaded
        /// navigations.
        /// </summary>
        private static SupplierTransactionLineDto MapLineToDto(SupplierTransactionLine l) => new SupplierTransactionLineDto
        {
            LineId = l.LineId,
            Type = l.Type,
            ItemId = l.ItemId,
            ItemCode = l.InventoryItem?.ItemCode,
            GlAccountId = l.GlAccountId,
            GlAccountCode = l.GlAccount?.AccountNumber,
            GlAccountName = l.GlAccount?.AccountName,
            Description = l.Description,
            Quantity = l.Quantity,
            UnitPrice = l.UnitPrice,
            DiscountPercent = l.DiscountPercent,
            ForeignUnitPrice = l.ForeignUnitPrice,
            ForeignDiscountAmount = l.ForeignDiscountAmount,
            ForeignVatAmount = l.ForeignVatAmount,
            ForeignLineTotal = l.ForeignLineTotal,
            VatRateId = l.VatRateId,
            VatAmount = l.VatAmount,
            LineTotal = l.LineTotal,
            VatPercentage = l.VatRate?.Percentage ?? 0,
            WarehouseId = l.WarehouseId,
            ProjectId = l.ProjectId,
            CostCenterId = l.CostCenterId
        };
    }
}
