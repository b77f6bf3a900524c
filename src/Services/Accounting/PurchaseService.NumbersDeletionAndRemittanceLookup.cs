/*
 * Issues numbers for purchase documents and payment remittances, derives payment-status labels,
 * deletes unposted documents, and loads remittances as DTOs. Both number generators advance a
 * NumberingSequence row tracked by the shared _context but never save it, so the increment only
 * persists when a later SaveChangesAsync on that context runs. Deletion checks for a remittance
 * hold, then for posted status, and removes lines and header in one save. Remittance reads are
 * no-tracking and mapped through MapRemittanceToDto with the home currency from _forexService.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class PurchaseService
{
    private async Task<string> GenerateDocumentNumberAsync(PurchaseDocumentType type)
    {
        // Fallback: If you haven't seeded these sequences in the DB yet,
        // the service will safely create them on the fly using these defaults.
        string key = $"PURCHASE_{type.ToString().ToUpper()}";
        var sequence = await _context.NumberingSequences.FindAsync(key);

        if (sequence == null)
        {
            // Types not listed here take the first three letters of their enum name, upper-cased,
            // as the prefix.
            string defaultPrefix = type switch
            {
                PurchaseDocumentType.SupplierQuotation => "RFQ",
                PurchaseDocumentType.PurchaseOrder => "PO",
                PurchaseDocumentType.SupplierGRN => "GRN",
                PurchaseDocumentType.SupplierInvoice => "SINV",
                PurchaseDocumentType.ReturnToSupplier => "SCN",
                PurchaseDocumentType.SupplierDebitNote => "SDN",
                PurchaseDocumentType.SupplierPayment => "PAY",
                _ => type.ToString().Substring(0, 3).ToUpper()
            };

            // A new sequence starts at 0 with padding 6, so its first number is the prefix
            // followed by "000001".
            sequence = new NumberingSequence
            {
                ModuleKey = key,
                Prefix = defaultPrefix,
                LastNumber = 0,
                Padding = 6
            };
            _context.NumberingSequences.Add(sequence);
        }

        string candidate;
        // Each pass bumps the counter and retries while a transaction already uses the candidate.
        // For example, if PO000001 exists, LastNumber moves to 2 and PO000002 is returned.
        do
        {
            sequence.LastNumber++;
            candidate = $"{sequence.Prefix}{sequence.LastNumber.ToString().PadLeft(sequence.Padding, '0')}";
        }
        while (await _context.SupplierTransactions.AnyAsync(t => t.DocumentNumber == candidate));

        return candidate;
    }
    /// <summary>
    /// A document counts as linked when any non-void transaction names it as its SourceDocumentId.
    /// </summary>
    public async Task<bool> IsDocumentLinkedAsync(Guid docId) => await _context.SupplierTransactions.AnyAsync(d => d.SourceDocumentId == docId && d.Status != PurchaseDocumentStatus.Void);
    /// <summary>
    /// Void, Converted and Draft override all amounts, and quotations, orders and GRNs report their
    /// raw status. For other types, isHome selects the base or the foreign allocated and remaining
    /// figures.
    /// </summary>
    private static string ComputePaymentStatus(SupplierTransaction doc, decimal baseAlloc, decimal baseRem,
        decimal foreignAlloc, decimal foreignRem, bool isHome)
    {
        if (doc.Status == PurchaseDocumentStatus.Void) return "Void";
        if (doc.Status == PurchaseDocumentStatus.Converted) return "Converted";
        if (doc.Status == PurchaseDocumentStatus.Draft) return "Draft";

        if (doc.DocumentType is PurchaseDocumentType.SupplierQuotation or PurchaseDocumentType.PurchaseOrder or PurchaseDocumentType.SupplierGRN)
            return doc.Status.ToString();

        decimal rem = isHome ? baseRem : foreignRem;
        decimal alloc = isHome ? baseAlloc : foreignAlloc;

        // Amounts are compared with a 0.01 tolerance. An invoice with 0.005 remaining is Paid, and
        // one with 60 allocated and 40 remaining is Partially Paid. The TotalGross > 0 test stops
        // a zero-total invoice from showing Paid.
        if (doc.DocumentType == PurchaseDocumentType.SupplierInvoice || doc.DocumentType == PurchaseDocumentType.SupplierDebitNote)
        {
            if (rem <= 0.01m && doc.TotalGross > 0) return "Paid";
            if (alloc > 0.01m) return "Partially Paid";
            return "Unpaid";
        }

        if (doc.DocumentType == PurchaseDocumentType.ReturnToSupplier || doc.DocumentType == PurchaseDocumentType.SupplierPayment)
        {
            // Math.Abs lets a nonzero total of either sign qualify as Allocated.
            if (rem <= 0.01m && Math.Abs(doc.TotalGross) > 0) return "Allocated";
            if (alloc > 0.01m) return "Partially Allocated";
            return "Unallocated";
        }

        return doc.Status.ToString();
    }
    public async Task<bool> DeleteDocumentAsync(Guid id)
    {
        var doc = await _context.SupplierTransactions.Include(d => d.Lines).FirstOrDefaultAsync(d => d.DocumentId == id);
        if (doc == null) return false;

        // The hold check runs before the posted check, so a held document reports the remittance
        // message whatever its status.
        var holdLink = await GetActiveRemittanceHoldAsync(id);
        if (holdLink != null)
        {
            throw new Exception($"Cannot delete {doc.DocumentNumber} because it is currently on hold in Payment Remittance {holdLink.Value.Item2}. Remove the invoice from the remittance first.");
        }

        if (doc.Status == PurchaseDocumentStatus.Posted)
        {
            throw new Exception("Cannot delete a posted transaction.");
        }

        // Lines are removed explicitly together with the header, and both deletions are committed
        // by the single SaveChangesAsync.
        _context.SupplierTransactionLines.RemoveRange(doc.Lines);
        _context.SupplierTransactions.Remove(doc);
        await _context.SaveChangesAsync();
        return true;
    }


    /// <summary>
    /// Follows the same scheme as document numbers with a fixed key and the "REM" prefix, checking
    /// uniqueness against existing remittance numbers.
    /// </summary>
    private async Task<string> GenerateRemittanceNumberAsync()
    {
        string key = "PURCHASE_PAYMENTREMITTANCE";
        var sequence = await _context.NumberingSequences.FindAsync(key);

        if (sequence == null)
        {
            sequence = new NumberingSequence
            {
                ModuleKey = key,
                Prefix = "REM",
                LastNumber = 0,
                Padding = 6
            };
            _context.NumberingSequences.Add(sequence);
        }

        string candidate;
        do
        {
            sequence.LastNumber++;
            candidate = $"{sequence.Prefix}{sequence.LastNumber.ToString().PadLeft(sequence.Padding, '0')}";
        }
        while (await _context.SupplierPaymentRemittances.AnyAsync(r => r.RemittanceNumber == candidate));

        return candidate;
    }


    public async Task<List<SupplierPaymentRemittanceDto>> GetPaymentRemittancesAsync(DateTime? fromDate = null, DateTime? toDate = null, Guid? supplierId = null, string? status = null, string? search = null)
    {
        var query = _context.SupplierPaymentRemittances
            .Include(r => r.Supplier)
            .Include(r => r.BankAccount)
            .Include(r => r.Currency)
            .Include(r => r.GeneratedPayment)
            .Include(r => r.Lines)
            .AsNoTracking().AsQueryable();

        // Guid.Empty is treated the same as no supplier filter.
        if (supplierId.HasValue && supplierId.Value != Guid.Empty)
            query = query.Where(r => r.SupplierAccountId == supplierId.Value);

        if (fromDate.HasValue)
        {
            var start = fromDate.Value.Date;
            query = query.Where(r => r.CreatedDate >= start);
        }

        if (toDate.HasValue)
        {
            // Adding a day to the date makes toDate inclusive of that whole day, keeping records
            // created before midnight at the start of the next day.
            var endExclusive = toDate.Value.Date.AddDays(1);
            query = query.Where(r => r.CreatedDate < endExclusive);
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            // Status accepts either the numeric enum value or a case-insensitive enum name. Text
            // that matches neither applies no filter.
            if (int.TryParse(status, out int statusInt))
            {
                query = query.Where(r => (int)r.Status == statusInt);
            }
            else if (Enum.TryParse<SupplierPaymentRemittanceStatus>(status, true, out var statusEnum))
            {
                query = query.Where(r => r.Status == statusEnum);
            }
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is trimmed and lower-cased, then matched as a substring of the number, the
            // reference, the notes or the supplier name, with null fields skipped.
            var term = search.Trim().ToLower();
            query = query.Where(r =>
                r.RemittanceNumber.ToLower().Contains(term) ||
                (r.Reference != null && r.Reference.ToLower().Contains(term)) ||
                (r.Notes != null && r.Notes.ToLower().Contains(term)) ||
                (r.Supplier != null && r.Supplier.SupplierName.ToLower().Contains(term)));
        }

        // Newest remittances come first, and ties on CreatedDate are broken by remittance number
        // descending.
        var remittances = await query.OrderByDescending(r => r.CreatedDate).ThenByDescending(r => r.RemittanceNumber).ToListAsync();
        var homeCurrency = await _forexService.GetHomeCurrencyAsync();

        return remittances.Select(r => MapRemittanceToDto(r, homeCurrency)).ToList();
    }

    public async Task<SupplierPaymentRemittanceDto?> GetPaymentRemittanceByIdAsync(Guid remittanceId)
    {
        var rem = await _context.SupplierPaymentRemittances
            .Include(r => r.Supplier)
            .Include(r => r.BankAccount)
            .Include(r => r.Currency)
            .Include(r => r.GeneratedPayment)
            .Include(r => r.Lines)
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.RemittanceId == remittanceId);

        // Returns null rather than throwing when no remittance has this id.
        if (rem == null) return null;

        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        return MapRemittanceToDto(rem, homeCurrency);
    }
}
