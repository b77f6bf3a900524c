/*
 * Edits and voids supplier purchase documents, using shared helpers for period resolution,
 * remittance-hold checks, currency and rate resolution, and rebuilding lines and totals. An update
 * first settles the date and financial period, then loads the document with its lines. It runs the
 * guards: remittance hold, status, linked conversions, and duplicate number or reference for the
 * same supplier and type. It then copies header fields, resolves currency, replaces every line and
 * calls SaveChangesAsync. Voiding checks the hold, sends posted supplier payments to
 * ReversePaymentAsync, rejects other posted documents and otherwise marks the document Void with a
 * reason.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PurchaseService
    {
        public async Task<SupplierTransactionDto> UpdateDocumentAsync(Guid id, CreatePurchaseDocumentRequest request)
        {
            // An unset DocumentDate falls back to today, and the result is written back to the
            // request so every later step uses the same date.
            var today = request.DocumentDate == default ? DateTime.Today : request.DocumentDate;
            request.DocumentDate = today;
            // A missing period id is passed as Guid.Empty, with automatic fallback switched off,
            // and the resolved id is written back to the request.
            var resolvedPeriodId = await ResolveOpenPeriodIdAsync(request.FinancialPeriodId ?? Guid.Empty, today, allowAutoFallback: false);
            request.FinancialPeriodId = resolvedPeriodId;

            var doc = await _context.SupplierTransactions
                .Include(d => d.Lines)
                .FirstOrDefaultAsync(d => d.DocumentId == id);

            // An unknown id throws here, whereas VoidDocumentAsync returns false for the same
            // case.
            if (doc == null)
                throw new Exception("Document not found.");

            // Remittance hold lock
            var heldBy = await GetActiveRemittanceHoldAsync(id);
            if (heldBy != null)
                throw new Exception($"Cannot edit {doc.DocumentNumber} because it is currently on hold in Payment Remittance {heldBy.Value.RemittanceNumber}. Remove the invoice from the remittance before making changes.");

            if (doc.Status == PurchaseDocumentStatus.Posted)
                throw new Exception("Cannot edit a posted document.");

            if (doc.Status == PurchaseDocumentStatus.Converted)
                throw new Exception("Cannot edit a converted document.");

            // Block editing already-converted/linked transactions (e.g. Quotations already converted to PO/Invoice, or GRNs already turned into Invoices)
            if ((doc.DocumentType == PurchaseDocumentType.SupplierQuotation || doc.DocumentType == PurchaseDocumentType.PurchaseOrder || doc.DocumentType == PurchaseDocumentType.SupplierGRN) 
                && await IsDocumentLinkedAsync(id))
                throw new Exception($"Cannot edit a {doc.DocumentType} that has already been converted/linked.");

            // Duplicate DocumentNumber Guard on edit
            if (!string.IsNullOrWhiteSpace(request.DocumentNumber) && (request.DocumentNumber != doc.DocumentNumber || request.SupplierAccountId != doc.SupplierAccountId))
            {
                // This check runs only when the number or the supplier changes. The number is
                // trimmed and cut to 50 characters, then compared case-insensitively with non-void
                // documents of the same type for the target supplier, so "inv-7 " clashes with
                // "INV-7".
                var cleanDocNo = Truncate(request.DocumentNumber.Trim(), 50);
                var exists = await _context.SupplierTransactions.AnyAsync(t =>
                    t.DocumentId != id &&
                    t.SupplierAccountId == request.SupplierAccountId &&
                    t.DocumentType == doc.DocumentType &&
                    t.DocumentNumber.ToLower() == cleanDocNo.ToLower() &&
                    t.Status != PurchaseDocumentStatus.Void);
                if (exists)
                    throw new Exception($"Duplicate Transaction: A {doc.DocumentType} with document number '{cleanDocNo}' already exists for this supplier account.");

                // The number is assigned only inside this branch, so a blank request number keeps
                // the existing one.
                doc.DocumentNumber = cleanDocNo;
            }

            // Duplicate Reference Guard on edit (for documents where Reference is the Supplier Invoice/Credit Note ref)
            if (!string.IsNullOrWhiteSpace(request.Reference) && (request.Reference != doc.Reference || request.SupplierAccountId != doc.SupplierAccountId) &&
                doc.DocumentType != PurchaseDocumentType.SupplierQuotation && doc.DocumentType != PurchaseDocumentType.PurchaseOrder)
            {
                // Quotations and purchase orders skip this check. Other types compare the trimmed
                // reference, cut to 100 characters, case-insensitively; the value itself is
                // assigned further down.
                var cleanRef = Truncate(request.Reference.Trim(), 100);
                var exists = await _context.SupplierTransactions.AnyAsync(t =>
                    t.DocumentId != id &&
                    t.SupplierAccountId == request.SupplierAccountId &&
                    t.DocumentType == doc.DocumentType &&
                    t.Reference != null &&
                    t.Reference.ToLower() == cleanRef.ToLower() &&
                    t.Status != PurchaseDocumentStatus.Void);
                if (exists)
                    throw new Exception($"Duplicate Transaction: A {doc.DocumentType} with reference '{cleanRef}' already exists for this supplier account.");
            }

            doc.SupplierAccountId = request.SupplierAccountId;
            doc.DocumentDate = request.DocumentDate;
            doc.DueDate = request.DueDate;
            doc.ExpiryDate = request.ExpiryDate;
            doc.FinancialPeriodId = resolvedPeriodId;
            // Blank references and descriptions are stored as null rather than as empty strings.
            doc.Reference = string.IsNullOrWhiteSpace(request.Reference) ? null : Truncate(request.Reference.Trim(), 100);
            doc.Description = string.IsNullOrWhiteSpace(request.Description) ? null : Truncate(request.Description.Trim(), 500);
            doc.Status = request.Status;
            doc.SourceDocumentId = request.SourceDocumentId;
            doc.IsExchangeRateLocked = request.IsExchangeRateLocked;
            // A null ReturnStock in the request keeps the document's current setting.
            doc.ReturnStock = request.ReturnStock ?? doc.ReturnStock;

            // Remittance hold lock on newly linked source document
            if (request.SourceDocumentId.HasValue && (doc.DocumentType == PurchaseDocumentType.ReturnToSupplier || doc.DocumentType == PurchaseDocumentType.SupplierDebitNote))
            {
                // Only returns and debit notes check their source document for a hold; a throw
                // here leaves the header changes unsaved.
                var heldSource = await GetActiveRemittanceHoldAsync(request.SourceDocumentId.Value);
                if (heldSource != null)
                    throw new Exception($"Cannot link a {doc.DocumentType} against invoice {heldSource.Value.DocumentNumber} because it is currently on hold in Payment Remittance {heldSource.Value.RemittanceNumber}. Remove the invoice from the remittance before making credit or debit changes.");
            }
            // The currency and rate come from the supplier, any requested currency or rate, the
            // document type, the date and the source document, and they feed the line rebuild
            // below.
            var (_, currency, isInBaseCurrency, exchangeRate) = await ResolveTransactionCurrencyAndRateAsync(
                request.SupplierAccountId, request.CurrencyId, request.ExchangeRate, doc.DocumentType, request.DocumentDate, request.SourceDocumentId);

            doc.CurrencyId = currency.CurrencyId;
            doc.ExchangeRate = exchangeRate;

            // The old lines are removed from the context and from the collection, so the save
            // deletes them and the document ends up with only the rebuilt lines.
            _context.SupplierTransactionLines.RemoveRange(doc.Lines);
            doc.Lines.Clear();

            await PopulateDocumentLinesAndTotalsAsync(doc, request.Lines, currency, isInBaseCurrency, exchangeRate);

            await _context.SaveChangesAsync();
            // The DTO is mapped after the save, so it reflects the persisted state.
            return await MapToDtoAsync(doc);
        }

        public async Task<bool> VoidDocumentAsync(Guid id, string reason)
        {
            // FindAsync loads the header only; voiding never touches the lines.
            var doc = await _context.SupplierTransactions.FindAsync(id);
            if (doc == null) return false;

            // Remittance hold lock
            var heldBy = await GetActiveRemittanceHoldAsync(id);
            if (heldBy != null)
                throw new Exception($"Cannot void {doc.DocumentNumber} because it is currently on hold in Payment Remittance {heldBy.Value.RemittanceNumber}. Remove the invoice from the remittance first.");

            if (doc.DocumentType == PurchaseDocumentType.SupplierPayment && doc.Status == PurchaseDocumentStatus.Posted)
            {
                // Posted supplier payments are reversed instead of rejected, and the reversal's
                // result is returned directly.
                return await ReversePaymentAsync(id, reason);
            }

            if (doc.Status == PurchaseDocumentStatus.Posted)
            {
                throw new Exception("Cannot void a posted document. Please use a Return to Supplier / Credit Note instead.");
            }

            // Void documents are excluded from the duplicate checks in UpdateDocumentAsync, so
            // their number and reference become free for reuse.
            doc.Status = PurchaseDocumentStatus.Void;
            doc.VoidReason = reason;
            await _context.SaveChangesAsync();
            return true;
        }
    }
}
