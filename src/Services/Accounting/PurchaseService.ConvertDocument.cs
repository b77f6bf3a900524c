/*
 * Converts a supplier document into its follow-on type, and finds which active payment remittance
 * holds a supplier invoice. Conversion loads the source with its lines and checks its status and
 * the allowed type path. It then picks a financial period and exchange rate and builds a create
 * request, which CreateDocumentAsync saves before the source is marked Converted. An auto-posted
 * invoice is then posted through PostDocumentAsync and mapped again. The hold lookup first matches
 * remittance lines directly, then resolves a journal line to its posted supplier document and
 * searches again.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PurchaseService
    {
        /// <summary>
        /// Converts a supplier quotation, order or GRN into a follow-on supplier document
        /// and marks the source document as converted.
        /// </summary>
        public async Task<SupplierTransactionDto> ConvertDocumentAsync(Guid sourceDocumentId, ConvertPurchaseDocumentRequest request)
        {
            // Lines are loaded because they are copied onto the new document; an unknown id throws
            // instead of returning null.
            var source = await _context.SupplierTransactions
                .Include(d => d.Lines)
                .FirstOrDefaultAsync(d => d.DocumentId == sourceDocumentId)
                ?? throw new Exception("Source supplier document not found.");

            // Void and Converted sources are refused, so a document converts at most once; the
            // Converted status saved further down is what makes the second check catch a repeat
            // call.
            if (source.Status == PurchaseDocumentStatus.Void)
                throw new Exception("Cannot convert a voided document.");
            if (source.Status == PurchaseDocumentStatus.Converted)
                throw new Exception($"{source.DocumentNumber} has already been converted.");

            // Conversion only moves forward: quotation to order, GRN or invoice; order to GRN or
            // invoice; GRN to invoice. Converting an order back to a quotation, or any type to
            // itself, throws.
            bool validConversion =
                (source.DocumentType == PurchaseDocumentType.SupplierQuotation && request.TargetDocumentType is PurchaseDocumentType.PurchaseOrder or PurchaseDocumentType.SupplierGRN or PurchaseDocumentType.SupplierInvoice) ||
                (source.DocumentType == PurchaseDocumentType.PurchaseOrder && request.TargetDocumentType is PurchaseDocumentType.SupplierGRN or PurchaseDocumentType.SupplierInvoice) ||
                (source.DocumentType == PurchaseDocumentType.SupplierGRN && request.TargetDocumentType == PurchaseDocumentType.SupplierInvoice);
            if (!validConversion)
                throw new Exception($"Cannot convert {source.DocumentType} to {request.TargetDocumentType}.");

            // The time of day is dropped, and today is used when no date is given.
            var docDate = (request.DocumentDate ?? DateTime.Today).Date;
            Guid periodId;
            // An empty Guid counts as no period; a supplied period is checked with
            // ValidatePeriodOpenAsync rather than matched against the date.
            if (request.FinancialPeriodId.HasValue && request.FinancialPeriodId.Value != Guid.Empty)
            {
                periodId = request.FinancialPeriodId.Value;
                await ValidatePeriodOpenAsync(periodId);
            }
            else
            {
                // First tries an open period (neither closed nor supplier-closed) that contains
                // the document date, then falls back to the open period with the latest start,
                // even if it does not contain the date. With the date on 15 March, March closed
                // and April open, April is chosen.
                var period = await _context.FinancialPeriods
                    .FirstOrDefaultAsync(p => p.StartDate <= docDate && p.EndDate >= docDate && !p.IsClosed && !p.IsSuppliersClosed)
                    ?? await _context.FinancialPeriods
                        .Where(p => !p.IsClosed && !p.IsSuppliersClosed)
                        .OrderByDescending(p => p.StartDate)
                        .FirstOrDefaultAsync()
                    ?? throw new Exception("No open financial period is available for the converted document.");
                periodId = period.FinancialPeriodId;
            }

            var home = await _forexService.GetHomeCurrencyAsync();
            // A source with no currency is treated as home currency, so isForeign is false and the
            // rate stays 1.
            var currencyId = source.CurrencyId ?? home.CurrencyId;
            var isForeign = currencyId != home.CurrencyId;
            decimal rate = 1.000000m;

            if (isForeign)
            {
                // Order of precedence: a positive override, rounded to 6 places; then a fresh spot
                // rate when requested; otherwise the source rate, with the current rate used only
                // when the source rate is zero or negative.
                if (request.OverrideExchangeRate.HasValue && request.OverrideExchangeRate.Value > 0)
                    rate = Math.Round(request.OverrideExchangeRate.Value, 6);
                else if (request.RefreshSpotRate)
                    rate = Math.Round(await _forexService.GetCurrentRateAsync(currencyId, docDate), 6);
                else
                    rate = source.ExchangeRate > 0 ? source.ExchangeRate : Math.Round(await _forexService.GetCurrentRateAsync(currencyId, docDate), 6);
            }

            // Only a converted invoice gets a due date, 30 days after the document date (1 March
            // gives 31 March). An invoice gets no default reference from the source number.
            // Auto-post opens an order or GRN directly, but an invoice stays Draft here and is
            // posted further down.
            var createRequest = new CreatePurchaseDocumentRequest
            {
                DocumentType = request.TargetDocumentType,
                SupplierAccountId = source.SupplierAccountId,
                DocumentDate = docDate,
                DueDate = request.TargetDocumentType == PurchaseDocumentType.SupplierInvoice ? docDate.AddDays(30) : null,
                FinancialPeriodId = periodId,
                Reference = !string.IsNullOrWhiteSpace(request.Reference)
                    ? request.Reference
                    : (request.TargetDocumentType == PurchaseDocumentType.SupplierInvoice ? null : source.DocumentNumber),
                Description = string.IsNullOrWhiteSpace(source.Description)
                    ? "Converted from " + source.DocumentNumber
                    : source.Description,
                Status = request.AutoPost && (request.TargetDocumentType == PurchaseDocumentType.PurchaseOrder || request.TargetDocumentType == PurchaseDocumentType.SupplierGRN)
                    ? PurchaseDocumentStatus.Open : PurchaseDocumentStatus.Draft,
                SourceDocumentId = source.DocumentId,
                CurrencyId = currencyId,
                ExchangeRate = rate,
                IsExchangeRateLocked = !request.RefreshSpotRate && source.IsExchangeRateLocked,
                Lines = source.Lines.OrderBy(l => l.SortOrder).Select(l => new CreatePurchaseLineRequest
                {
                    Type = l.Type,
                    ItemId = l.ItemId,
                    GlAccountId = l.GlAccountId,
                    Description = l.Description,
                    Quantity = l.Quantity,
                    DiscountPercent = l.DiscountPercent,
                    ForeignUnitPrice = l.ForeignUnitPrice != 0 ? l.ForeignUnitPrice : l.UnitPrice,
                    UnitPrice = l.ForeignUnitPrice != 0 ? l.ForeignUnitPrice : l.UnitPrice,
                    VatRateId = l.VatRateId,
                    WarehouseId = l.WarehouseId,
                    ProjectId = l.ProjectId,
                    CostCenterId = l.CostCenterId
                }).ToList()
            };

            // The new document is saved before the source is touched, so if creation throws the
            // source keeps its status and can be converted again.
            var created = await CreateDocumentAsync(createRequest);

            // The source document is closed once converted; the carried-forward source number/reference provides the trail.
            var source2 = await _context.SupplierTransactions.FindAsync(source.DocumentId);
            // FindAsync returns the entity this context already tracks from the query above, so
            // only the status change is saved.
            if (source2 != null)
            {
                // Setting Converted here is what the status check near the top relies on to block
                // a second conversion.
                source2.Status = PurchaseDocumentStatus.Converted;
                await _context.SaveChangesAsync();
            }

            // A converted supplier invoice is posted on request and returned in its posted state.
            if (request.AutoPost && request.TargetDocumentType == PurchaseDocumentType.SupplierInvoice)
            {
                // Posting runs only after the source has been saved as Converted.
                await PostDocumentAsync(created.DocumentId);
                // The document is read again with supplier, currency and lines so that the DTO
                // shows its posted state rather than the one returned by creation.
                var posted = await _context.SupplierTransactions
                    .Include(d => d.Supplier)
                    .Include(d => d.Currency)
                    .Include(d => d.Lines)
                    .FirstAsync(d => d.DocumentId == created.DocumentId);
                return await MapToDtoAsync(posted);
            }
            // Without auto-posting an invoice, the DTO from creation is returned, with status Open
            // or Draft as set in the request.
            return created;
        }
        /// <summary>
        /// Returns the active supplier-payment remittance (Draft or Transferred) that holds a
        /// supplier invoice, regardless of whether the holding line references the invoice
        /// document directly or references its posted journal line.
        /// </summary>
        public async Task<(Guid RemittanceId, string RemittanceNumber, string DocumentNumber)?>
            GetActiveRemittanceHoldAsync(Guid documentOrJournalLineId)
        {
            // 1. Caller supplied the invoice document id or the journal line id held by the remittance line
            var direct = await _context.SupplierPaymentRemittanceLines
                .AsNoTracking()
                .Include(l => l.Remittance)
                .FirstOrDefaultAsync(l => (l.InvoiceDocumentId == documentOrJournalLineId || l.JournalLineId == documentOrJournalLineId)
                    && l.Remittance != null
                    && (l.Remittance.Status == SupplierPaymentRemittanceStatus.Draft
                        || l.Remittance.Status == SupplierPaymentRemittanceStatus.TransferredForPayment));
            // Only the first matching line is used; DocumentNumber comes from the remittance line,
            // not from the invoice.
            if (direct != null && direct.Remittance != null)
                return (direct.RemittanceId, direct.Remittance.RemittanceNumber, direct.DocumentNumber);

            // 2. Caller supplied a journal-line id (supplier invoice link -> resolve to the
            //    invoice document over its posted journal, then look up by document id)
            var jLine = await _context.JournalLines
                .AsNoTracking()
                .FirstOrDefaultAsync(l => l.JournalLineId == documentOrJournalLineId);
            // An id that matched no remittance line and is not a journal line has no hold.
            if (jLine == null)
                return null;

            // The document is found by the journal its line belongs to, not by the line itself, so
            // any line of a posted invoice journal leads to that invoice.
            var doc = await _context.SupplierTransactions
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.PostedJournalId == jLine.JournalId);
            if (doc == null)
                return null;

            // Uses the same Draft or TransferredForPayment filter as the direct lookup, but
            // matches only on the invoice document id.
            var viaDocument = await _context.SupplierPaymentRemittanceLines
                .AsNoTracking()
                .Include(l => l.Remittance)
                .FirstOrDefaultAsync(l => l.InvoiceDocumentId == doc.DocumentId
                    && l.Remittance != null
                    && (l.Remittance.Status == SupplierPaymentRemittanceStatus.Draft
                        || l.Remittance.Status == SupplierPaymentRemittanceStatus.TransferredForPayment));
            if (viaDocument != null && viaDocument.Remittance != null)
                return (viaDocument.RemittanceId, viaDocument.Remittance.RemittanceNumber, viaDocument.DocumentNumber);

            // A resolved invoice with no remittance line in an active status is not held.
            return null;
        }
    }
}
