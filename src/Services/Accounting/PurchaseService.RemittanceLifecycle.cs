/*
 * Carries supplier payment remittances through their lifecycle: building invoice lines with
 * amounts due in home and foreign currency, removing lines, cancelling, transferring for payment
 * and releasing into a supplier payment. A Draft remittance can be edited, cancelled or
 * transferred, while release refuses Draft, Released and Cancelled remittances. When lines are
 * built, each invoice is checked against other Draft or TransferredForPayment remittances, so an
 * invoice sits on one open remittance at a time. Release turns the stored lines into a payment
 * request, calls CreatePaymentAsync, and records the generated payment document on the remittance.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class PurchaseService
{
    /// <summary>
    /// Adds one line per distinct selected invoice and overwrites the remittance totals with sums
    /// over these new lines only. When excludeRemittanceId has a value, lines already on that
    /// remittance are ignored by the duplicate-hold check, and each new line is also added to the
    /// context directly. Otherwise new lines reach the context only through remittance.Lines.
    /// </summary>
    private async Task PopulateRemittanceLinesAsync(
        SupplierPaymentRemittance remittance,
        List<PaymentRemittanceInvoiceSelectionRequest> selections,
        Guid supplierId,
        Currency homeCurrency,
        bool isHome,
        Guid? excludeRemittanceId)
    {
        // Looked up once for all invoices; if it is missing, every invoice keeps its full gross as
        // the remaining amount.
        var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
        decimal sumBase = 0m;
        decimal sumForeign = 0m;

        // DistinctBy keeps the first selection for each invoice, so amounts on later duplicate
        // selections are ignored.
        foreach (var sel in selections.DistinctBy(s => s.InvoiceDocumentId))
        {
            // Filtering by supplier means an invoice belonging to another supplier is reported as
            // not found.
            var inv = await _context.SupplierTransactions.FirstOrDefaultAsync(t => t.DocumentId == sel.InvoiceDocumentId && t.SupplierAccountId == supplierId);
            if (inv == null)
                throw new Exception("Selected supplier invoice not found.");

            // Paid and PartiallyPaid are accepted here; whether anything is still due is decided
            // by the balance check further down.
            if (inv.Status != PurchaseDocumentStatus.Posted && inv.Status != PurchaseDocumentStatus.Paid && inv.Status != PurchaseDocumentStatus.PartiallyPaid)
                throw new Exception($"Invoice {inv.DocumentNumber} is not posted.");

            // An invoice already held on another Draft or TransferredForPayment remittance is
            // rejected; Cancelled and Released remittances do not hold invoices.
            var existingLine = await _context.SupplierPaymentRemittanceLines
                .AsNoTracking()
                .Include(l => l.Remittance)
                .FirstOrDefaultAsync(l => l.InvoiceDocumentId == inv.DocumentId
                    && (!excludeRemittanceId.HasValue || l.RemittanceId != excludeRemittanceId.Value)
                    && l.Remittance != null
                    && (l.Remittance.Status == SupplierPaymentRemittanceStatus.Draft || l.Remittance.Status == SupplierPaymentRemittanceStatus.TransferredForPayment));
            if (existingLine != null)
                throw new Exception($"Invoice {inv.DocumentNumber} is already on hold in Payment Remittance {existingLine.Remittance.RemittanceNumber}.");

            var hasUnpostedDrafts = await _context.SupplierTransactions.AnyAsync(t => t.SourceDocumentId == inv.DocumentId && t.Status == PurchaseDocumentStatus.Draft);
            if (hasUnpostedDrafts)
                throw new Exception($"Invoice {inv.DocumentNumber} has an unposted draft Credit/Debit Note linked to it. Post or delete the draft before placing the invoice on a payment remittance.");

            decimal absBaseGross = Math.Abs(inv.TotalGross);
            // Foreign gross falls back to base gross only when the foreign total is zero and the
            // base total is not. For example, TotalGross -500 with ForeignTotalGross 0 gives 500,
            // while TotalGross 0 gives the absolute ForeignTotalGross.
            decimal foreignGross = inv.ForeignTotalGross != 0m || inv.TotalGross == 0m ? Math.Abs(inv.ForeignTotalGross) : absBaseGross;

            decimal baseRemaining = absBaseGross;
            decimal foreignRemaining = foreignGross;
            Guid? journalLineId = null;

            // Both remaining amounts start at full gross and are replaced by the open balance of
            // the invoice's creditor journal line for this supplier, with FX adjustment lines
            // excluded, when such a line exists.
            if (inv.PostedJournalId.HasValue && creditorsAccount != null)
            {
                var invoiceLine = await _context.JournalLines.AsNoTracking().FirstOrDefaultAsync(l =>
                    l.JournalId == inv.PostedJournalId.Value &&
                    l.AccountId == creditorsAccount.AccountId &&
                    l.SupplierAccountId == supplierId &&
                    !l.IsFxAdjustment);

                if (invoiceLine != null)
                {
                    journalLineId = invoiceLine.JournalLineId;
                    var (openBase, openForeign, _, _, _) = await _allocationService.GetLineOpenBalanceAsync(invoiceLine, false, homeCurrency);
                    baseRemaining = openBase;
                    foreignRemaining = openForeign;
                }
            }

            // The check uses the remittance's own currency, and anything at or below one cent
            // counts as settled, so an open balance of 0.01 is rejected.
            decimal checkRemaining = isHome ? baseRemaining : foreignRemaining;
            if (checkRemaining <= 0.01m)
                throw new Exception($"Invoice {inv.DocumentNumber} has no outstanding balance due.");

            // A positive requested amount is rounded to 2 places and capped at the remaining
            // balance. With 1200 remaining, a request of 1500.456 gives 1200 and a request of
            // 300.456 gives 300.46. A missing or non-positive request takes the whole remaining
            // balance.
            decimal amountDue = sel.AmountDue.HasValue && sel.AmountDue.Value > 0
                ? Math.Min(baseRemaining, Math.Round(sel.AmountDue.Value, 2))
                : baseRemaining;

            // For a home-currency remittance the foreign amount simply mirrors the base amount.
            decimal amountDueForeign = !isHome
                ? (sel.ForeignAmountDue.HasValue && sel.ForeignAmountDue.Value > 0
                    ? Math.Min(foreignRemaining, Math.Round(sel.ForeignAmountDue.Value, 2))
                    : foreignRemaining)
                : amountDue;

            // Without an explicit base amount, a foreign remittance replaces the base amount with
            // the foreign amount times the invoice rate, or the remittance rate if the invoice has
            // none. For example, 100 foreign at remittance rate 18.5 gives 1850.00.
            if (!isHome && (!sel.AmountDue.HasValue || sel.AmountDue.Value <= 0))
            {
                decimal invRate = inv.ExchangeRate > 0 ? inv.ExchangeRate : remittance.ExchangeRate;
                amountDue = Math.Round(amountDueForeign * invRate, 2);
            }

            var line = new SupplierPaymentRemittanceLine
            {
                RemittanceLineId = Guid.NewGuid(),
                RemittanceId = remittance.RemittanceId,
                InvoiceDocumentId = inv.DocumentId,
                JournalLineId = journalLineId,
                DocumentNumber = inv.DocumentNumber,
                Reference = inv.Reference,
                DocumentDate = inv.DocumentDate,
                DueDate = inv.DueDate ?? inv.DocumentDate,
                InvoiceTotal = absBaseGross,
                ForeignInvoiceTotal = foreignGross,
                AmountDue = amountDue,
                ForeignAmountDue = amountDueForeign
            };

            remittance.Lines.Add(line);
            if (excludeRemittanceId.HasValue)
            {
                _context.SupplierPaymentRemittanceLines.Add(line);
            }
            
            sumBase += amountDue;
            sumForeign += amountDueForeign;
        }

        // The totals are rounded only after summing the unrounded line amounts.
        remittance.TotalAmount = Math.Round(sumBase, 2);
        remittance.ForeignTotalAmount = Math.Round(sumForeign, 2);
    }
    /// <summary>
    /// The id may be either the remittance line id or the invoice document id, and the first line
    /// matching either is removed.
    /// </summary>
    public async Task<SupplierPaymentRemittanceDto> RemoveInvoiceFromRemittanceAsync(Guid remittanceId, Guid invoiceOrLineId)
    {
        var remittance = await _context.SupplierPaymentRemittances
            .Include(r => r.Lines)
            .FirstOrDefaultAsync(r => r.RemittanceId == remittanceId)
            ?? throw new Exception("Payment remittance not found.");

        if (remittance.Status != SupplierPaymentRemittanceStatus.Draft)
            throw new Exception($"Cannot remove invoice from Payment Remittance {remittance.RemittanceNumber} because it has already been transferred for payment.");

        var line = remittance.Lines.FirstOrDefault(l =>
            l.RemittanceLineId == invoiceOrLineId || l.InvoiceDocumentId == invoiceOrLineId)
            ?? throw new Exception("Invoice line not found on this remittance.");

        // The line is removed from both the context and the loaded collection, so the totals below
        // no longer include it.
        _context.SupplierPaymentRemittanceLines.Remove(line);
        remittance.Lines.Remove(line);

        remittance.TotalAmount = Math.Round(remittance.Lines.Sum(l => l.AmountDue), 2);
        remittance.ForeignTotalAmount = Math.Round(remittance.Lines.Sum(l => l.ForeignAmountDue), 2);

        await _context.SaveChangesAsync();

        return await GetPaymentRemittanceByIdAsync(remittance.RemittanceId);
    }

    /// <summary>
    /// Only the status changes and the lines remain. Because the duplicate-hold check ignores
    /// Cancelled remittances, those invoices can be placed on a new remittance.
    /// </summary>
    public async Task<SupplierPaymentRemittanceDto> CancelPaymentRemittanceAsync(Guid remittanceId)
    {
        var remittance = await _context.SupplierPaymentRemittances.FirstOrDefaultAsync(r => r.RemittanceId == remittanceId)
            ?? throw new Exception("Payment remittance not found.");

        if (remittance.Status != SupplierPaymentRemittanceStatus.Draft)
            throw new Exception($"Cannot cancel Payment Remittance {remittance.RemittanceNumber} because it has already been transferred for payment.");

        remittance.Status = SupplierPaymentRemittanceStatus.Cancelled;
        await _context.SaveChangesAsync();

        return await GetPaymentRemittanceByIdAsync(remittance.RemittanceId);
    }

    public async Task<SupplierPaymentRemittanceDto> TransferPaymentRemittanceAsync(Guid remittanceId, string? transferredBy = null)
    {
        var remittance = await _context.SupplierPaymentRemittances
            .Include(r => r.Lines)
            .FirstOrDefaultAsync(r => r.RemittanceId == remittanceId)
            ?? throw new Exception("Payment remittance not found.");

        if (remittance.Status != SupplierPaymentRemittanceStatus.Draft)
            throw new Exception($"Payment Remittance {remittance.RemittanceNumber} cannot be transferred because its current status is '{remittance.Status}'.");

        // A remittance whose lines add up to zero is treated as empty.
        if (remittance.Lines.Count == 0 || remittance.TotalAmount <= 0m)
            throw new Exception("Cannot transfer an empty payment remittance. Please include at least one due invoice.");

        remittance.Status = SupplierPaymentRemittanceStatus.TransferredForPayment;
        remittance.TransferredDate = DateTime.UtcNow;
        // A blank user falls back to a fixed label, and any other value is trimmed and truncated
        // to 100 characters.
        remittance.TransferredBy = string.IsNullOrWhiteSpace(transferredBy) ? "System User" : Truncate(transferredBy.Trim(), 100);

        await _context.SaveChangesAsync();

        return await GetPaymentRemittanceByIdAsync(remittance.RemittanceId);
    }

    public async Task<SupplierPaymentRemittanceDto> ReleasePaymentRemittanceAsync(Guid remittanceId, ReleasePaymentRemittanceRequest request)
    {
        var remittance = await _context.SupplierPaymentRemittances
            .Include(r => r.Lines)
            .Include(r => r.Currency)
            .FirstOrDefaultAsync(r => r.RemittanceId == remittanceId)
            ?? throw new Exception("Payment remittance not found.");

        // Release refuses Draft, Released and Cancelled, so TransferredForPayment and any other
        // status go ahead.
        if (remittance.Status == SupplierPaymentRemittanceStatus.Draft)
            throw new Exception($"Payment Remittance {remittance.RemittanceNumber} must be Transferred for Payment before it can be released.");

        if (remittance.Status == SupplierPaymentRemittanceStatus.Released)
            throw new Exception($"Payment Remittance {remittance.RemittanceNumber} has already been released and paid.");

        if (remittance.Status == SupplierPaymentRemittanceStatus.Cancelled)
            throw new Exception($"Payment Remittance {remittance.RemittanceNumber} is cancelled.");

        if (remittance.Lines.Count == 0)
            throw new Exception("Cannot release a payment remittance with no invoice lines.");

        // A default PaymentDate means today's local date, and a supplied date loses its time part.
        var paymentDate = request.PaymentDate == default ? DateTime.Today : request.PaymentDate.Date;
        // Guid.Empty is passed when no period is given, and auto fallback is off, so the period
        // must resolve as open for the payment date.
        var periodId = await ResolveOpenPeriodIdAsync(request.FinancialPeriodId ?? Guid.Empty, paymentDate, allowAutoFallback: false);

        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        // Currency resolution uses the loaded navigation first, then the CurrencyId lookup, then
        // the home currency.
        var currency = remittance.Currency ?? (remittance.CurrencyId.HasValue ? await _context.Currencies.FindAsync(remittance.CurrencyId.Value) : null) ?? homeCurrency;
        bool isHome = currency.IsHome || currency.CurrencyId == homeCurrency.CurrencyId;

        // A request rate wins, rounded to 6 places, then the rate stored on the remittance, then
        // 1. Home-currency payments always use 1.
        decimal rate = !isHome
            ? (request.ExchangeRate.HasValue && request.ExchangeRate.Value > 0
                ? Math.Round(request.ExchangeRate.Value, 6)
                : remittance.ExchangeRate > 0 ? remittance.ExchangeRate : 1.000000m)
            : 1.000000m;

        // For foreign remittances the base amount is recomputed at the release rate, so line
        // AmountDue values are not used. For example, 100 foreign at 18.75 gives 1875.00. The
        // journal line id is preferred as the allocation target when one was captured.
        var allocations = remittance.Lines.Select(l => new PaymentAllocationRequest
        {
            InvoiceId = l.JournalLineId ?? l.InvoiceDocumentId,
            Amount = isHome ? l.AmountDue : Math.Round(l.ForeignAmountDue * rate, 2),
            ForeignAmount = !isHome ? l.ForeignAmountDue : null
        }).ToList();

        var createRequest = new CreatePaymentRequest
        {
            SupplierAccountId = remittance.SupplierAccountId,
            DocumentDate = paymentDate,
            FinancialPeriodId = periodId,
            BankAccountId = remittance.BankAccountId,
            CurrencyId = currency.CurrencyId,
            ExchangeRate = rate,
            TotalAmount = isHome ? remittance.TotalAmount : remittance.ForeignTotalAmount,
            Reference = !string.IsNullOrWhiteSpace(request.Reference) ? request.Reference.Trim() : remittance.RemittanceNumber,
            Description = !string.IsNullOrWhiteSpace(request.Description) ? request.Description.Trim() : $"Payment Remittance {remittance.RemittanceNumber}",
            Allocations = allocations
        };

        // The flag lets the payment settle invoices that are held on remittances, which the hold
        // would otherwise block. If this call throws, the status updates below do not run.
        var paymentResult = await CreatePaymentAsync(createRequest, allowRemittanceHeldInvoices: true);

        remittance.Status = SupplierPaymentRemittanceStatus.Released;
        remittance.PaymentDate = paymentDate;
        remittance.ReleasedDate = DateTime.UtcNow;
        // The stored rate is overwritten with the rate actually used for the payment.
        remittance.ExchangeRate = rate;
        remittance.GeneratedPaymentDocumentId = paymentResult.DocumentId;

        await _context.SaveChangesAsync();

        return await GetPaymentRemittanceByIdAsync(remittance.RemittanceId);
    }

}
