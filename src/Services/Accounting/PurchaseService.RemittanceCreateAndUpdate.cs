/*
 * Lists a supplier's posted, paid or part-paid invoices and debit notes with their open balances
 * for remittance selection, and creates or edits Draft payment remittances from the chosen
 * invoices. The listing starts from each bill's open balance: the live balance of its creditors
 * journal line from the allocation service, or its gross total when no such line exists. It then
 * subtracts returns that are neither void nor posted and drops bills that are settled. Create and
 * update share the same currency and rate resolution, fill lines through
 * PopulateRemittanceLinesAsync, commit with one SaveChangesAsync and return a fresh DTO from
 * GetPaymentRemittanceByIdAsync.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting;

public partial class PurchaseService
{
    // ───────────────────────────────────────────────────────────────────────
    // Supplier payment remittances — due-invoice selection / create / update
    // ───────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Due posted supplier invoices / debit notes for the remittance selection
    /// modal: open balance = what's still owed to the supplier.
    /// </summary>
    public async Task<List<object>> GetOpenDueInvoicesForRemittanceAsync(Guid supplierId, DateTime? dueOnOrBefore = null, Guid? excludeRemittanceId = null)
    {
        // Batch-load the currency lookup up front; documents without a known
        // currency fall back to the home currency.
        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        // The whole currency table is loaded once and keyed by CurrencyId, so each document's
        // currency lookup below is an in-memory dictionary hit.
        var currencies = await _context.Currencies.ToDictionaryAsync(c => c.CurrencyId);

        // Creditors (trade payables) control account — the bill's line on it
        // carries the open balance.
        var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");

        // Due date falls back to the document date when no due date is set.
        var docs = await _context.SupplierTransactions.AsNoTracking()
            .Where(t => t.SupplierAccountId == supplierId
                        && (t.DocumentType == PurchaseDocumentType.SupplierInvoice || t.DocumentType == PurchaseDocumentType.SupplierDebitNote)
                        && (t.Status == PurchaseDocumentStatus.Posted || t.Status == PurchaseDocumentStatus.Paid || t.Status == PurchaseDocumentStatus.PartiallyPaid))
            .OrderBy(t => t.DueDate ?? t.DocumentDate).ThenBy(t => t.DocumentDate)
            .ToListAsync();

        // These ids limit the held-lines query to this supplier's candidate documents, becoming an
        // IN list in SQL.
        var docIds = docs.Select(d => d.DocumentId).ToList();

        // Lines on Draft or TransferredForPayment remittances hold their
        // invoice: it is flagged as already on another remittance. The
        // remittance being edited is excluded.
        IQueryable<SupplierPaymentRemittanceLine> heldLinesQuery = _context.SupplierPaymentRemittanceLines.AsNoTracking()
            .Include(l => l.Remittance)
            .Where(l => docIds.Contains(l.InvoiceDocumentId)
                        && l.Remittance != null
                        && (l.Remittance.Status == SupplierPaymentRemittanceStatus.Draft
                            || l.Remittance.Status == SupplierPaymentRemittanceStatus.TransferredForPayment));
        // Guid.Empty is treated like no value, so a new remittance excludes nothing.
        if (excludeRemittanceId.HasValue && excludeRemittanceId.Value != Guid.Empty)
        {
            heldLinesQuery = heldLinesQuery.Where(l => l.RemittanceId != excludeRemittanceId.Value);
        }

        // Keyed by invoice id; the value carries the holding remittance's id and number for the
        // flag fields in the result.
        var heldByOtherRemittance = await heldLinesQuery
            .ToDictionaryAsync(l => l.InvoiceDocumentId, l => new { l.RemittanceId, l.Remittance.RemittanceNumber });

        // Anonymous objects in the same order as docs (due date, then document date), minus any
        // skipped by the cutoff or the balance check.
        var result = new List<object>();
        foreach (var doc in docs)
        {
            // Cutoff: due date on/before the selected remittance run-date filter.
            var dueDate = (doc.DueDate ?? doc.DocumentDate).Date;
            // Both sides are truncated to the date, so a cutoff at any time of day still includes
            // bills due on that day.
            if (dueOnOrBefore.HasValue && dueDate > dueOnOrBefore.Value.Date)
            {
                continue;
            }

            // A null currency id or an id missing from the dictionary falls back to the home
            // currency.
            var cur = doc.CurrencyId.HasValue && currencies.TryGetValue(doc.CurrencyId.Value, out var c) ? c : homeCurrency;
            bool isHome = cur.IsHome || cur.CurrencyId == homeCurrency.CurrencyId;

            // ── Open balance ────────────────────────────────────────────────
            // The bill's own creditors (2100) line carries the live open
            // balance from the allocation service. Document totals are the
            // fallback when no such line is found.
            decimal absBaseGross = Math.Abs(doc.TotalGross);
            // The foreign total is used unless it is zero while the base total is not. Example:
            // ForeignTotalGross 0 and TotalGross -150 give foreignGross 150, and both totals at
            // zero give 0.
            decimal foreignGross = (doc.ForeignTotalGross != 0m || doc.TotalGross == 0m)
                ? Math.Abs(doc.ForeignTotalGross) : absBaseGross;

            // Defaults used when no posted creditors line is found: the full absolute gross counts
            // as still owed.
            decimal baseRem = absBaseGross;
            decimal foreignRem = foreignGross;
            Guid? journalLineId = null;

            if (doc.PostedJournalId.HasValue && creditorsAccount != null)
            {
                // Only one line is taken, and FX adjustment lines are skipped so that the bill's
                // own creditors line is the one matched.
                var line = await _context.JournalLines.AsNoTracking().FirstOrDefaultAsync(l =>
                    l.JournalId == doc.PostedJournalId.Value
                    && l.AccountId == creditorsAccount.AccountId
                    && l.SupplierAccountId == supplierId
                    && !l.IsFxAdjustment);
                if (line != null)
                {
                    journalLineId = line.JournalLineId;
                    // Item1 becomes the remaining base amount and Item2 the remaining foreign
                    // amount, replacing the gross defaults.
                    var open = await _allocationService.GetLineOpenBalanceAsync(line, false, homeCurrency);
                    baseRem = open.Item1;
                    foreignRem = open.Item2;
                }
            }

            // Subtract outstanding (non-void, not-yet-posted) returns to
            // supplier against this bill so the picker doesn't offer to pay
            // for returned goods.
            var draftReturnsBase = (await _context.SupplierTransactions
                .Where(t => t.SourceDocumentId == doc.DocumentId
                            && t.DocumentType == PurchaseDocumentType.ReturnToSupplier
                            && t.Status != PurchaseDocumentStatus.Void
                            && t.Status != PurchaseDocumentStatus.Posted)
                .SumAsync(t => (decimal?)t.TotalGross)) ?? 0m;
            // A second query sums the foreign totals of the same set of returns.
            var draftReturnsFx = (await _context.SupplierTransactions
                .Where(t => t.SourceDocumentId == doc.DocumentId
                            && t.DocumentType == PurchaseDocumentType.ReturnToSupplier
                            && t.Status != PurchaseDocumentStatus.Void
                            && t.Status != PurchaseDocumentStatus.Posted)
                .SumAsync(t => (decimal?)t.ForeignTotalGross)) ?? 0m;

            // Clamped at zero and rounded to 2 places. Example: 500 open less 120 in draft returns
            // leaves 380, while 600 in returns would leave 0, not -100.
            baseRem = Math.Max(0m, Math.Round(baseRem - draftReturnsBase, 2));
            // When the returns' foreign sum is not positive, their base sum is subtracted instead.
            // Example: foreignRem 200, draftReturnsFx 0 and draftReturnsBase 50 give 150.
            foreignRem = Math.Max(0m, Math.Round(foreignRem - (draftReturnsFx > 0 ? draftReturnsFx : draftReturnsBase), 2));

            // The balance is judged in the document's own currency: base for home-currency bills,
            // foreign otherwise.
            decimal remaining = isHome ? baseRem : foreignRem;

            // Settled / zero-balance bills never appear.
            if (remaining <= 0.01m)
            {
                // A remaining amount of 0.01 or less counts as settled, so a one-cent residue is
                // dropped too.
                continue;
            }

            // held stays null when no other Draft or TransferredForPayment remittance holds this
            // document.
            heldByOtherRemittance.TryGetValue(doc.DocumentId, out var held);

            // The rate falls back to 1 when the stored rate is not positive, and the due date uses
            // the same document-date fallback as the sort and the cutoff.
            result.Add(new
            {
                documentId = doc.DocumentId,
                creditorsJournalLineId = journalLineId,
                documentType = doc.DocumentType.ToString(),
                documentNumber = doc.DocumentNumber,
                reference = doc.Reference,
                documentDate = doc.DocumentDate,
                dueDate = doc.DueDate ?? doc.DocumentDate,
                currencyId = cur.CurrencyId,
                currencyCode = cur.Code,
                currencySymbol = cur.Symbol,
                currencyDecimalPlaces = cur.DecimalPlaces,
                isHomeCurrency = isHome,
                exchangeRate = doc.ExchangeRate > 0 ? doc.ExchangeRate : 1.000000m,
                foreignGross,
                foreignRemaining = foreignRem,
                baseGross = absBaseGross,
                baseRemaining = baseRem,
                alreadyOnAnotherRemittance = held != null,
                otherRemittanceId = held?.RemittanceId,
                otherRemittanceNumber = held?.RemittanceNumber
            });
        }

        // The list can be empty when every bill is settled or falls after the cutoff.
        return result;
    }

    /// <summary>
    /// Payment Remittance: create a Draft remittance from the invoices the user
    /// selected in the open-due-invoices modal. One supplier per remittance.
    /// </summary>
    public async Task<SupplierPaymentRemittanceDto> CreatePaymentRemittanceAsync(CreateOrUpdatePaymentRemittanceRequest request)
    {
        // The request is checked before any database access, and each failure throws a plain
        // Exception whose message is meant for the user.
        if (request.SupplierAccountId == Guid.Empty) throw new Exception("Please select a supplier account.");
        if (request.BankAccountId == Guid.Empty) throw new Exception("Please select a required bank account for the remittance.");
        if (request.Invoices == null || request.Invoices.Count == 0) throw new Exception("Please select at least one due invoice to include in the payment remittance.");

        // A lookup by key that finds nothing throws instead of continuing with null.
        var supplier = await _context.SupplierAccounts.FindAsync(request.SupplierAccountId) ?? throw new Exception("Supplier account not found.");
        var bankAccount = await _context.ChartOfAccounts.FindAsync(request.BankAccountId) ?? throw new Exception("Selected bank account not found.");

        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        // Currency precedence: the request, then the supplier's default, then home. An unknown id
        // then falls back to home in the next step.
        var currencyId = request.CurrencyId ?? supplier.DefaultCurrencyId ?? homeCurrency.CurrencyId;
        var currency = await _context.Currencies.FindAsync(currencyId) ?? homeCurrency;
        bool isHome = currency.IsHome || currency.CurrencyId == homeCurrency.CurrencyId;

        // Home-currency remittances pin 1.000000. A user-supplied rate is
        // honoured; otherwise today's rate is used.
        decimal rate = isHome
            ? 1.000000m
            : (request.ExchangeRate.HasValue && request.ExchangeRate.Value > 0
                ? Math.Round(request.ExchangeRate.Value, 6)
                : Math.Round(await _forexService.GetCurrentRateAsync(currency.CurrencyId, DateTime.Today), 6));

        // The number is obtained before the entity is saved.
        var remittanceNumber = await GenerateRemittanceNumberAsync();
        // The header is built in memory. Blank reference and notes become null; the rest are
        // trimmed and cut to 100 and 500 characters.
        var remittance = new SupplierPaymentRemittance
        {
            RemittanceId = Guid.NewGuid(),
            RemittanceNumber = remittanceNumber,
            SupplierAccountId = supplier.SupplierAccountId,
            BankAccountId = bankAccount.AccountId,
            CurrencyId = currency.CurrencyId,
            ExchangeRate = rate,
            CreatedDate = DateTime.UtcNow,
            DueDateFilter = request.DueDateFilter,
            Reference = string.IsNullOrWhiteSpace(request.Reference) ? null : Truncate(request.Reference.Trim(), 100),
            Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : Truncate(request.Notes.Trim(), 500),
            Status = SupplierPaymentRemittanceStatus.Draft
        };

        // The lines are filled before the Add; the final argument is null here, where an update
        // passes the remittance's own id.
        await PopulateRemittanceLinesAsync(remittance, request.Invoices, supplier.SupplierAccountId, homeCurrency, isHome, null);

        _context.SupplierPaymentRemittances.Add(remittance);
        // One save writes the header and its lines together.
        await _context.SaveChangesAsync();
        // The result is reloaded rather than mapped from the in-memory entity.
        return await GetPaymentRemittanceByIdAsync(remittance.RemittanceId);
    }

    /// <summary>
    /// Payment Remittance: replace an existing DRAFT remittance's lines and
    /// header fields — the supplier is fixed at creation time and cannot be
    /// changed.
    /// </summary>
    public async Task<SupplierPaymentRemittanceDto> UpdatePaymentRemittanceAsync(Guid remittanceId, CreateOrUpdatePaymentRemittanceRequest request)
    {
        // Lines are included so that the replace step below can remove the tracked rows.
        var remittance = await _context.SupplierPaymentRemittances
            .Include(r => r.Lines)
            .FirstOrDefaultAsync(r => r.RemittanceId == remittanceId)
            ?? throw new Exception("Payment remittance not found.");

        // Only Draft remittances may change; this check runs before the request fields are
        // validated.
        if (remittance.Status != SupplierPaymentRemittanceStatus.Draft)
        {
            throw new Exception($"Cannot modify Payment Remittance {remittance.RemittanceNumber} because its status is '{remittance.Status}'. Once transferred for payment, no changes can be made.");
        }
        // No supplier check is made because the stored SupplierAccountId is reused.
        if (request.BankAccountId == Guid.Empty) throw new Exception("Please select a required bank account for the remittance.");
        if (request.Invoices == null || request.Invoices.Count == 0) throw new Exception("Please select at least one due invoice, or cancel the remittance.");

        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        // Currency precedence: the request, then the remittance's current currency, then home.
        var currencyId = request.CurrencyId ?? remittance.CurrencyId ?? homeCurrency.CurrencyId;
        var currency = await _context.Currencies.FindAsync(currencyId) ?? homeCurrency;
        bool isHome = currency.IsHome || currency.CurrencyId == homeCurrency.CurrencyId;

        remittance.BankAccountId = request.BankAccountId;
        remittance.CurrencyId = currency.CurrencyId;
        // A user-supplied rate is honoured for non-home remittances only.
        if (!isHome
            && request.ExchangeRate.HasValue
            && request.ExchangeRate.Value > 0)
        {
            // In every other case the stored rate is kept as it was, even when the currency has
            // just changed.
            remittance.ExchangeRate = Math.Round(request.ExchangeRate.Value, 6);
        }
        remittance.DueDateFilter = request.DueDateFilter;
        remittance.Reference = string.IsNullOrWhiteSpace(request.Reference) ? null : Truncate(request.Reference.Trim(), 100);
        remittance.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : Truncate(request.Notes.Trim(), 500);

        // Replace lines — the supplier stays the remittance's own.
        _context.SupplierPaymentRemittanceLines.RemoveRange(remittance.Lines);
        // Clearing the tracked collection after RemoveRange leaves it empty for repopulation; the
        // old rows are deleted on save.
        remittance.Lines.Clear();

        // The remittance's own id goes through here, where create passes null.
        await PopulateRemittanceLinesAsync(remittance, request.Invoices, remittance.SupplierAccountId, homeCurrency, isHome, remittanceId);

        // A single save commits the header edits, the line deletions and the new lines together.
        await _context.SaveChangesAsync();
        return await GetPaymentRemittanceByIdAsync(remittance.RemittanceId);
    }
}
