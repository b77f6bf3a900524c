/*
 * Exposes the purchase side of the accounts over HTTP: supplier documents such as invoices, debit
 * notes, returns and payments; their posting, voiding and conversion; PDF print and e-mail; OCR
 * scanning of uploaded PDFs; duplicate checks; and supplier payment remittances with bank export
 * files. Most write actions hand the request straight to PurchaseService and turn any exception
 * into a 400 carrying its message. The list, linkable-invoice and open-credit reads query
 * CompanyDbContext directly. For each journal line that a document posted to the 2100 account,
 * they get the open balance from SubLedgerAllocationService. Bulk scanning feeds InvoiceOcrService
 * results back into PurchaseService.CreateDocumentAsync as draft documents.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Services.Security;

namespace Talnomex.Backend.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user. Routes start at api/Purchase because the
    /// [controller] token takes the class name without its Controller suffix. ApiController makes a
    /// request whose bound model is invalid return 400 before the action runs.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class PurchaseController : ControllerBase
    {
        /// <summary>
        /// Dependencies arrive through the constructor and are kept for the controller's lifetime.
        /// The context is queried directly by the list, lookup and balance actions, while document
        /// changes go through PurchaseService.
        /// </summary>
        private readonly CompanyDbContext _context;
        private readonly PurchaseService _purchaseService;
        private readonly ForexService _forexService;
        private readonly SubLedgerAllocationService _allocationService;
        private readonly InvoiceOcrService _ocrService;
        private readonly IPdfService _pdfService;
        private readonly IEmailService _emailService;

        public PurchaseController(CompanyDbContext context, PurchaseService purchaseService, ForexService forexService, SubLedgerAllocationService allocationService, InvoiceOcrService ocrService, IPdfService pdfService, IEmailService emailService)
        {
            _context = context;
            _purchaseService = purchaseService;
            _forexService = forexService;
            _allocationService = allocationService;
            _ocrService = ocrService;
            _pdfService = pdfService;
            _emailService = emailService;
        }

        [HttpPost("process-payment")]
        public async Task<ActionResult<SupplierTransactionDto>> CreatePayment([FromBody] CreatePaymentRequest request)
        {
            try
            {
                // How a payment is built and applied lives entirely in CreatePaymentAsync. Any
                // exception it throws, validation failures included, reaches the client as a 400
                // carrying only the exception message.
                var result = await _purchaseService.CreatePaymentAsync(request);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("{id}/reverse-payment")]
        public async Task<IActionResult> ReversePayment(Guid id, [FromBody] VoidPurchaseDocumentRequest request)
        {
            try
            {
                // True from ReversePaymentAsync gives 200 with a confirmation, false gives 404 and
                // an exception gives 400, so the client sees three distinct outcomes.
                var result = await _purchaseService.ReversePaymentAsync(id, request.VoidReason);
                if (result) return Ok(new { message = "Supplier payment reversed successfully." });
                return NotFound("Payment not found.");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("{id}/convert")]
        public async Task<ActionResult<SupplierTransactionDto>> ConvertDocument(Guid id, [FromBody] ConvertPurchaseDocumentRequest request)
        {
            try
            {
                // The source document comes from the route id and the conversion details from the
                // body. The service's DTO is returned with 200 rather than 201, so no Location
                // header is set.
                var result = await _purchaseService.ConvertDocumentAsync(id, request);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Lists supplier documents newest first, by date and then number, narrowed by any mix of
        /// optional filters. A filter that is absent, blank or Guid.Empty is not applied, so a bare
        /// GET returns every document.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<SupplierTransactionDto>>> GetTransactions(
            [FromQuery] PurchaseDocumentType? type,
            [FromQuery] string? status,
            [FromQuery] Guid? supplierId,
            [FromQuery] Guid? currencyId,
            [FromQuery] DateTime? fromDate,
            [FromQuery] DateTime? toDate,
            [FromQuery] string? search)
        {
            // AsNoTracking is used because the rows are only read and mapped. The trailing
            // AsQueryable widens the ordered query to IQueryable so each Where below can be
            // reassigned to the same variable. Supplier and Currency are included for the search
            // filter and for mapping.
            var query = _context.SupplierTransactions
                .AsNoTracking()
                .Include(t => t.Supplier)
                .Include(t => t.Currency)
                .OrderByDescending(t => t.DocumentDate)
                .ThenByDescending(t => t.DocumentNumber)
                .AsQueryable();

            if (type.HasValue)
            {
                query = query.Where(t => t.DocumentType == type.Value);
            }

            // Guid.Empty counts as no supplier filter, the same as leaving the parameter out; the
            // currency filter below follows the same rule.
            if (supplierId.HasValue && supplierId.Value != Guid.Empty)
            {
                query = query.Where(t => t.SupplierAccountId == supplierId.Value);
            }

            if (currencyId.HasValue && currencyId.Value != Guid.Empty)
            {
                query = query.Where(t => t.CurrencyId == currencyId.Value);
            }

            if (fromDate.HasValue)
            {
                // Only the calendar day of fromDate counts, and its time part is dropped, so a
                // document stamped at any time on that day is included.
                var start = fromDate.Value.Date;
                query = query.Where(t => t.DocumentDate >= start);
            }

            if (toDate.HasValue)
            {
                // The upper bound is exclusive midnight after toDate's day. A toDate of some day
                // at 15:00 becomes 00:00 of the next day, so documents stamped later that same
                // afternoon are still returned.
                var endExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(t => t.DocumentDate < endExclusive);
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                // The term and each column are lower-cased, so Contains ignores case. Each
                // optional column is checked for null before it is lowered, and a row matches when
                // any one column contains the term, including the supplier's name, registration
                // number or VAT number.
                var term = search.Trim().ToLower();
                query = query.Where(t =>
                    (t.DocumentNumber != null && t.DocumentNumber.ToLower().Contains(term)) ||
                    (t.Reference != null && t.Reference.ToLower().Contains(term)) ||
                    (t.Description != null && t.Description.ToLower().Contains(term)) ||
                    (t.Supplier != null && t.Supplier.SupplierName != null && t.Supplier.SupplierName.ToLower().Contains(term)) ||
                    (t.Supplier != null && t.Supplier.RegistrationNumber != null && t.Supplier.RegistrationNumber.ToLower().Contains(term)) ||
                    (t.Supplier != null && t.Supplier.VatNumber != null && t.Supplier.VatNumber.ToLower().Contains(term)));
            }

            // Apply payment status filter if explicitly requested via query status
            string? paymentStatusFilter = null;
            if (!string.IsNullOrEmpty(status))
            {
                // A numeric status such as "2" is compared with the enum's underlying integer. A
                // name is parsed ignoring case. Any other text is kept as a payment-status label
                // for the in-memory filter after mapping.
                if (int.TryParse(status, out var statusInt))
                {
                    query = query.Where(t => (int)t.Status == statusInt);
                }
                else if (Enum.TryParse<PurchaseDocumentStatus>(status, true, out var statusEnum))
                {
                    query = query.Where(t => t.Status == statusEnum);
                }
                else
                {
                    paymentStatusFilter = status.Trim();
                }
            }

            // Every row that passes the database filters is loaded and mapped in one batch before
            // the payment-status filter runs, because PaymentStatus is read from the mapped DTOs
            // and not from the query.
            var list = await query.ToListAsync();
            var dtos = await _purchaseService.MapToDtosBatchAsync(list);

            if (!string.IsNullOrEmpty(paymentStatusFilter))
            {
                // The label must equal the DTO's PaymentStatus apart from case. A label that
                // matches nothing gives an empty list rather than an error.
                dtos = dtos.Where(r => string.Equals(r.PaymentStatus, paymentStatusFilter, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            return Ok(dtos);
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<SupplierTransactionDto>> GetTransaction(Guid id)
        {
            // Loads the document with its supplier, currency and every line, together with each
            // line's VAT rate, inventory item and GL account, so they are present when
            // MapToDtoAsync builds the DTO. Unlike the list query, this one is tracked.
            var doc = await _context.SupplierTransactions
                .Include(t => t.Supplier)
                .Include(t => t.Currency)
                .Include(t => t.Lines)
                    .ThenInclude(l => l.VatRate)
                .Include(t => t.Lines)
                    .ThenInclude(l => l.InventoryItem)
                .Include(t => t.Lines)
                    .ThenInclude(l => l.GlAccount)
                .FirstOrDefaultAsync(t => t.DocumentId == id);

            if (doc == null) return NotFound();

            var dto = await _purchaseService.MapToDtoAsync(doc);
            return Ok(dto);
        }

        [HttpPost]
        public async Task<ActionResult<SupplierTransactionDto>> CreateTransaction(CreatePurchaseDocumentRequest request)
        {
            try
            {
                var created = await _purchaseService.CreateDocumentAsync(request);
                // Answers 201 with a Location header built from GetTransaction and the new
                // DocumentId, and the created DTO as the body.
                return CreatedAtAction(nameof(GetTransaction), new { id = created.DocumentId }, created);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPut("{id}")]
        public async Task<ActionResult<SupplierTransactionDto>> UpdateTransaction(Guid id, CreatePurchaseDocumentRequest request)
        {
            try
            {
                // Update takes the same request shape as creation. The route id selects the
                // document, and UpdateDocumentAsync decides what may change.
                var updated = await _purchaseService.UpdateDocumentAsync(id, request);
                return Ok(updated);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("{id}/post")]
        public async Task<IActionResult> PostTransaction(Guid id)
        {
            try
            {
                // A false result becomes 400 with a fixed text naming both possible causes, and an
                // exception also becomes 400, so clients can tell the two apart only by the
                // message text.
                var success = await _purchaseService.PostDocumentAsync(id);
                if (success) return Ok();
                return BadRequest("Document not found or already posted.");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("{id}/void")]
        public async Task<IActionResult> VoidTransaction(Guid id, VoidPurchaseDocumentRequest request)
        {
            try
            {
                // The void reason goes from the body to VoidDocumentAsync. As with posting, a
                // false result gives 400 rather than 404.
                var success = await _purchaseService.VoidDocumentAsync(id, request.VoidReason);
                if (success) return Ok();
                return BadRequest("Document not found or cannot be voided.");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteTransaction(Guid id)
        {
            try
            {
                // Here false maps to 404, unlike post and void. Whether a document may be deleted
                // is decided by DeleteDocumentAsync, and its exceptions come back as 400.
                var success = await _purchaseService.DeleteDocumentAsync(id);
                if (success) return Ok();
                return NotFound("Document not found.");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Builds the rows a supplier's payment or return can be linked to: documents plus
        /// opening-balance credit lines, each with totals and open balances in both home and
        /// document currency. With onlyOutstanding, it drops anything queued on a draft or
        /// transferred remittance and anything with a balance of 0.01 or less.
        /// </summary>
        [HttpGet("linkable-invoices/{supplierId}")]
        public async Task<ActionResult<IEnumerable<object>>> GetLinkableInvoices(Guid supplierId, [FromQuery] bool onlyOutstanding)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            // All currencies are loaded once into a dictionary, so each row resolves its currency
            // without another query.
            var currencies = await _context.Currencies.ToDictionaryAsync(c => c.CurrencyId);

            // The 2100 account is found by its number. If it is missing, no journal balances are
            // read, every document keeps its gross-based balance, and the opening-balance section
            // is skipped.
            var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");

            // Candidates are posted, partially paid or paid invoices and debit notes, plus
            // supplier payments with a negative gross total, oldest first. Paid documents are
            // included too, so settled items still appear when onlyOutstanding is off.
            var txs = await _context.SupplierTransactions
                .Where(t => t.SupplierAccountId == supplierId &&
                            (t.DocumentType == PurchaseDocumentType.SupplierInvoice ||
                             t.DocumentType == PurchaseDocumentType.SupplierDebitNote ||
                             (t.DocumentType == PurchaseDocumentType.SupplierPayment && t.TotalGross < 0)) &&
                            (t.Status == PurchaseDocumentStatus.Posted ||
                             t.Status == PurchaseDocumentStatus.PartiallyPaid ||
                             t.Status == PurchaseDocumentStatus.Paid))
                .OrderBy(t => t.DocumentDate)
                .ToListAsync();

            var docIds = txs.Select(d => d.DocumentId).ToList();

            // One query fetches, for all candidates at once, the remittance line tying each
            // document to a remittance still in Draft or TransferredForPayment. Remittances in any
            // other status do not mark an invoice as queued.
            var lineToRemittanceMap = await _context.SupplierPaymentRemittanceLines
                .AsNoTracking()
                .Include(l => l.Remittance)
                .Where(l => docIds.Contains(l.InvoiceDocumentId) && l.Remittance != null && (l.Remittance.Status == SupplierPaymentRemittanceStatus.Draft || l.Remittance.Status == SupplierPaymentRemittanceStatus.TransferredForPayment))
                .ToDictionaryAsync(l => l.InvoiceDocumentId, l => new { l.RemittanceId, RemittanceNumber = l.Remittance.RemittanceNumber });

            var infos = new List<object>();

            foreach (var doc in txs)
            {
                // A draft or transferred remittance holds at most one line per invoice here;
                // ToDictionaryAsync throws if two such lines point at the same invoice, which
                // fails the whole request.
                bool hasRemittance = lineToRemittanceMap.TryGetValue(doc.DocumentId, out var currRemit);
                // With onlyOutstanding, an invoice already queued on a draft or transferred remittance
                // is hidden, so it cannot be offered for payment twice. Without the flag it is
                // still listed and flagged through IsAlreadyInRemittance.
                if (onlyOutstanding && hasRemittance)
                {
                    continue;
                }

                // A document with no currency, or one whose id is not in the table, falls back to
                // the home currency. isHome also holds when the currency row itself carries the
                // IsHome flag.
                var docCurr = doc.CurrencyId.HasValue && currencies.TryGetValue(doc.CurrencyId.Value, out var c) ? c : homeCurrency;
                bool isHome = docCurr.IsHome || docCurr.CurrencyId == homeCurrency.CurrencyId;

                // Totals are shown as positive amounts, so negative payments line up with
                // invoices. TotalGross -1150 and ForeignTotalGross 0 give homeAmt 1150 and origAmt
                // 1150. TotalGross 1150 with ForeignTotalGross 100 gives origAmt 100. When both
                // are zero, origAmt is 0.
                var homeAmt = Math.Abs(doc.TotalGross);
                var origAmt =
                    doc.ForeignTotalGross != 0 || doc.TotalGross == 0
                        ? Math.Abs(doc.ForeignTotalGross)
                        : homeAmt;

                // These gross amounts are only fallback balances. They are used when the document
                // has no matching journal line to read an open balance from.
                decimal rBal = homeAmt;
                decimal fBal = origAmt;

                Guid? journalLineId = null;
                // Looks for the non-FX line that this document's journal posted to the 2100
                // account for this supplier, with one query per document. When found, its open
                // balance replaces the fallback: Item1 becomes the home balance and Item2 the
                // document-currency balance.
                if (doc.PostedJournalId.HasValue && creditorsAccount != null)
                {
                    var journalLine = await _context.JournalLines
                        .FirstOrDefaultAsync(l => l.JournalId == doc.PostedJournalId.Value &&
                                                  l.AccountId == creditorsAccount.AccountId &&
                                                  l.SupplierAccountId == supplierId &&
                                                  !l.IsFxAdjustment);
                    if (journalLine != null)
                    {
                        journalLineId = journalLine.JournalLineId;
                        var openBal = await _allocationService.GetLineOpenBalanceAsync(journalLine, false, homeCurrency);
                        rBal = openBal.Item1;
                        fBal = openBal.Item2;
                    }
                }

                // Returns to supplier raised from this document that are neither void nor posted
                // are summed and held back from the balance, so amounts already claimed by pending
                // returns are not offered again. Posted returns are left out of this sum.
                decimal allocated = await _context.SupplierTransactions
                    .Where(t => t.SourceDocumentId == doc.DocumentId && t.DocumentType == PurchaseDocumentType.ReturnToSupplier && t.Status != PurchaseDocumentStatus.Void && t.Status != PurchaseDocumentStatus.Posted)
                    .SumAsync(t => t.TotalGross);

                decimal allocatedForeign = await _context.SupplierTransactions
                    .Where(t => t.SourceDocumentId == doc.DocumentId && t.DocumentType == PurchaseDocumentType.ReturnToSupplier && t.Status != PurchaseDocumentStatus.Void && t.Status != PurchaseDocumentStatus.Posted)
                    .SumAsync(t => t.ForeignTotalGross);

                // Each balance is cut by the pending returns, rounded to cents and floored at
                // zero. If the returns carry no positive foreign total, the home sum is taken from
                // the foreign balance too. For example, rBal 1150 and fBal 1150 with one pending
                // return of 200 and no foreign total give 950 and 950.
                rBal = Math.Max(0, Math.Round(rBal - allocated, 2));
                fBal = Math.Max(0, Math.Round(fBal - (allocatedForeign > 0 ? allocatedForeign : allocated), 2));

                // The balance tested against 0.01 is the one in the document's own currency: the
                // home balance for home documents and the foreign balance otherwise.
                decimal bal = isHome ? rBal : fBal;

                if (onlyOutstanding && Math.Abs(bal) <= 0.01m)
                {
                    continue;
                }

                // ExchangeRate falls back to 1 when the stored rate is zero or negative.
                // RemittanceId and RemittanceNumber stay null when the document is not on a draft
                // or transferred remittance.
                infos.Add(new
                {
                    DocumentId = doc.DocumentId,
                    JournalLineId = journalLineId,
                    Type = doc.DocumentType.ToString(),
                    DocumentNumber = doc.DocumentNumber,
                    Reference = doc.Reference,
                    DocumentDate = doc.DocumentDate,
                    DueDate = doc.DueDate,
                    CurrencyId = docCurr.CurrencyId,
                    CurrencyCode = docCurr.Code,
                    CurrencySymbol = docCurr.Symbol,
                    IsHome = isHome,
                    ExchangeRate = doc.ExchangeRate > 0 ? doc.ExchangeRate : 1.000000m,
                    ForeignTotalGross = origAmt,
                    Foreign_Balance = fBal,
                    Rand_TotalGross = homeAmt,
                    Rand_Balance = rBal,
                    IsAlreadyInRemittance = hasRemittance,
                    RemittanceId = currRemit?.RemittanceId,
                    RemittanceNumber = currRemit?.RemittanceNumber
                });
            }

            // 2. Fetch opening balance journal lines, excluding those already linked to SupplierTransaction
            if (creditorsAccount != null)
            {
                // Collects every journal that any of this supplier's documents posted, whatever
                // its type or status. Lines from those journals are then never treated as opening
                // balances below.
                var excludedJournalIds = await _context.SupplierTransactions
                    .Where(t => t.SupplierAccountId == supplierId && t.PostedJournalId.HasValue)
                    .Select(t => t.PostedJournalId.Value)
                    .Distinct()
                    .ToListAsync();

                // Opening-balance candidates are this supplier's credit lines on the 2100 account
                // that are not FX adjustments and whose AllocatedAmount is still below the credit,
                // oldest journal first. Loading Journal supplies the reference and date shown for
                // each row.
                var obLines = await _context.JournalLines
                    .Include(l => l.Journal)
                    .Where(l => l.AccountId == creditorsAccount.AccountId &&
                                l.SupplierAccountId == supplierId &&
                                l.Credit > 0 &&
                                !l.IsFxAdjustment && l.AllocatedAmount < l.Credit &&
                                !excludedJournalIds.Contains(l.JournalId))
                    .OrderBy(l => l.Journal.JournalDate)
                    .ToListAsync();

                foreach (var line in obLines)
                {
                    // The allocation service supplies the home and foreign balances, the currency
                    // id, the rate and whether the line is foreign. An unknown currency id falls
                    // back to the home currency.
                    var (rBal, fBal, obCurrId, rate, isForeign) = await _allocationService.GetLineOpenBalanceAsync(line, false, homeCurrency);
                    var currency = currencies.TryGetValue(obCurrId, out var c) ? c : homeCurrency;
                    bool isHome = !isForeign;
                    // The original amount is ForeignAmount for a foreign line and Credit
                    // otherwise, while Rand_TotalGross is always the credit.
                    decimal orig = isForeign ? line.ForeignAmount : line.Credit;
                    decimal bal = isHome ? rBal : fBal;

                    if (onlyOutstanding && Math.Abs(bal) <= 0.01m)
                        continue;

                    // These rows have no document, so the journal line id fills both DocumentId
                    // and JournalLineId. The journal reference or OPENING stands in for a number,
                    // and today's date is used when the journal is missing. They carry no
                    // remittance fields, so the list mixes two object shapes.
                    infos.Add(new
                    {
                        DocumentId = line.JournalLineId,
                        JournalLineId = line.JournalLineId,
                        Type = "OpeningBalance",
                        DocumentNumber = line.Journal?.Reference ?? "OPENING",
                        Reference = line.Narration,
                        DocumentDate = line.Journal?.JournalDate ?? DateTime.Today,
                        DueDate = (DateTime?)null,
                        CurrencyId = currency.CurrencyId,
                        CurrencyCode = currency.Code,
                        CurrencySymbol = currency.Symbol,
                        IsHome = isHome,
                        ExchangeRate = rate,
                        ForeignTotalGross = orig,
                        Foreign_Balance = fBal,
                        Rand_TotalGross = line.Credit,
                        Rand_Balance = rBal
                    });
                }
            }

            return Ok(infos);
        }

        /// <summary>
        /// Lists credits that can be set against a supplier's invoices, each with its open balance:
        /// posted returns and payments, plus debit lines on the 2100 account not linked to those
        /// documents. Without that account nothing can be measured, so an empty list is returned.
        /// </summary>
        [HttpGet("open-credits/{supplierId}")]
        public async Task<ActionResult<IEnumerable<object>>> GetOpenCredits(Guid supplierId)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            var currencies = await _context.Currencies.ToDictionaryAsync(c => c.CurrencyId);

            var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
            if (creditorsAccount == null)
            {
                return Ok(Array.Empty<object>());
            }

            // 1. Fetch supplier credit transactions
            var txs = await _context.SupplierTransactions
                .Where(t => t.SupplierAccountId == supplierId &&
                            (t.DocumentType == PurchaseDocumentType.ReturnToSupplier ||
                             t.DocumentType == PurchaseDocumentType.SupplierPayment) &&
                            (t.Status == PurchaseDocumentStatus.Posted ||
                             t.Status == PurchaseDocumentStatus.PartiallyPaid ||
                             t.Status == PurchaseDocumentStatus.Paid) &&
                            t.PostedJournalId.HasValue)
                .OrderBy(t => t.DocumentDate)
                .ToListAsync();

            var seenLineIds = new HashSet<Guid>();
            var infos = new List<object>();

            // Returns and payments are only usable if posted, because their open
            // amount is read from the journal line they posted.
            foreach (var doc in txs)
            {
                // The credit side of a return or payment is the non-FX debit line its journal
                // posted to the 2100 account for this supplier. A document without such a line is
                // skipped and its line id is not recorded.
                var txJournalLine = await _context.JournalLines
                    .FirstOrDefaultAsync(l => l.JournalId == doc.PostedJournalId.Value &&
                                              l.AccountId == creditorsAccount.AccountId &&
                                              l.SupplierAccountId == supplierId &&
                                              l.Debit > 0 &&
                                              !l.IsFxAdjustment);
                if (txJournalLine == null)
                {
                    continue;
                }

                // The line id is recorded before the balance test, so a fully used credit still
                // stays out of the opening-debit section.
                seenLineIds.Add(txJournalLine.JournalLineId);

                // bal is in the line's own currency. There is no Math.Abs here, so any balance of
                // 0.01 or less, including zero or negative, is left out.
                var (rBal, fBal, currId, rate, isForeign) = await _allocationService.GetLineOpenBalanceAsync(txJournalLine, false, homeCurrency);
                decimal bal = isForeign ? fBal : rBal;

                if (bal <= 0.01m)
                {
                    continue;
                }

                var currency = currencies.TryGetValue(currId, out var c) ? c : homeCurrency;

                // ForeignTotalGross shows the document's foreign total for a foreign line and its
                // home total otherwise.
                infos.Add(new
                {
                    DocumentId = doc.DocumentId,
                    JournalLineId = txJournalLine.JournalLineId,
                    Type = doc.DocumentType.ToString(),
                    DocumentNumber = doc.DocumentNumber,
                    Reference = doc.Reference,
                    DocumentDate = doc.DocumentDate,
                    CurrencyId = currency.CurrencyId,
                    CurrencyCode = currency.Code,
                    CurrencySymbol = currency.Symbol,
                    IsHome = !isForeign,
                    ExchangeRate = rate,
                    ForeignTotalGross = isForeign ? doc.ForeignTotalGross : doc.TotalGross,
                    Foreign_Balance = fBal,
                    Rand_TotalGross = doc.TotalGross,
                    Rand_Balance = rBal
                });
            }

            // 2. Fetch opening balance journal lines
            var obLines = await _context.JournalLines
                .Include(l => l.Journal)
                .Where(l => l.AccountId == creditorsAccount.AccountId &&
                            l.SupplierAccountId == supplierId &&
                            l.Debit > 0 &&
                            !l.IsFxAdjustment && l.AllocatedAmount < l.Debit &&
                            !seenLineIds.Contains(l.JournalLineId))
                .OrderBy(l => l.Journal.JournalDate)
                .ToListAsync();

            // Unlike GetLinkableInvoices, lines are excluded one by one through seenLineIds rather
            // than by whole journal. Other debit lines in a document's journal therefore still
            // appear as opening debits while AllocatedAmount stays below Debit.
            foreach (var line in obLines)
            {
                var (rBal, fBal, currId, rate, isForeign) = await _allocationService.GetLineOpenBalanceAsync(line, false, homeCurrency);
                decimal bal = isForeign ? fBal : rBal;

                if (bal <= 0.01m)
                    continue;

                var currency = currencies.TryGetValue(currId, out var c) ? c : homeCurrency;

                // The journal line id doubles as DocumentId. DEBIT and today's date fill in for
                // the number and date when the journal is missing.
                infos.Add(new
                {
                    DocumentId = line.JournalLineId,
                    JournalLineId = line.JournalLineId,
                    Type = "OpeningDebit",
                    DocumentNumber = line.Journal?.Reference ?? "DEBIT",
                    Reference = line.Narration,
                    DocumentDate = line.Journal?.JournalDate ?? DateTime.Today,
                    CurrencyId = currency.CurrencyId,
                    CurrencyCode = currency.Code,
                    CurrencySymbol = currency.Symbol,
                    IsHome = !isForeign,
                    ExchangeRate = rate,
                    ForeignTotalGross = isForeign ? line.ForeignAmount : line.Debit,
                    Foreign_Balance = fBal,
                    Rand_TotalGross = line.Debit,
                    Rand_Balance = rBal
                });
            }

            return Ok(infos);
        }

        [HttpGet("{id}/emails")]
        public async Task<ActionResult<List<string>>> GetRecipientEmails(Guid id)
        {
            // Returns the addresses stored on the document's supplier, with 404 when the document
            // or its supplier is not found. A supplier with no addresses gives an empty list.
            var transaction = await _context.SupplierTransactions
                .Include(t => t.Supplier)
                .ThenInclude(s => s.Emails)
                .FirstOrDefaultAsync(t => t.DocumentId == id);

            if (transaction == null || transaction.Supplier == null) return NotFound();

            return Ok(transaction.Supplier.Emails.Select(e => e.EmailAddress).ToList());
        }

        [HttpGet("{id}/print")]
        [HttpGet("{id}/pdf")]
        public async Task<IActionResult> PrintDocument(Guid id)
        {
            try
            {
                // Both print and pdf routes serve the same file. The row is read only to confirm
                // it exists and to name the file after its DocumentNumber, and the service renders
                // the PDF from the id.
                var doc = await _context.SupplierTransactions
                    .FirstOrDefaultAsync(t => t.DocumentId == id);

                if (doc == null) return NotFound();
                var pdfBytes = await _pdfService.GeneratePurchaseDocumentPdfAsync(id);
                return File(pdfBytes, "application/pdf", $"{doc.DocumentNumber}.pdf");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("{id}/email")]
        public async Task<IActionResult> EmailDocument(Guid id, [FromBody] EmailDocumentRequest request)
        {
            try
            {
                // The PDF is built the same way as in PrintDocument and sent to every address in
                // the body. The subject and message are fixed texts that quote the document
                // number, and the attachment is named after it.
                var doc = await _context.SupplierTransactions
                    .FirstOrDefaultAsync(t => t.DocumentId == id);

                if (doc == null) return NotFound();
                var pdfBytes = await _pdfService.GeneratePurchaseDocumentPdfAsync(id);
                await _emailService.SendEmailWithAttachmentAsync(
                    request.Recipients,
                    $"{doc.DocumentNumber} from Talnomex",
                    $"Please find attached supplier document {doc.DocumentNumber}.",
                    pdfBytes,
                    $"{doc.DocumentNumber}.pdf");
                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Recipients defaults to an empty array, so a body without the property binds to no
        /// recipients instead of null.
        /// </summary>
        public class EmailDocumentRequest
        {
            public string[] Recipients { get; set; } = Array.Empty<string>();
        }

        [HttpPost("scan-invoice")]
        [HttpPost("scan-document")]
        public async Task<ActionResult<InvoiceOcrService.ScannedInvoiceResult>> ScanInvoice(IFormFile file, [FromQuery] Guid? supplierId, [FromQuery] PurchaseDocumentType? expectedType = null)
        {
            // A missing or zero-length upload is refused before any stream is opened. supplierId
            // and expectedType are only hints passed through to ScanPdfAsync.
            if (file == null || file.Length == 0)
            {
                return BadRequest("No PDF file uploaded.");
            }

            try
            {
                // The stream is disposed when the action returns, after the scan has read it. The
                // request-aborted token lets a disconnected client cancel the scan.
                using var stream = file.OpenReadStream();
                var result = await _ocrService.ScanPdfAsync(stream, file.FileName, supplierId, expectedType, HttpContext.RequestAborted);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Every scan failure, cancellation included, becomes a 400 with a fixed prefix in
                // front of the exception message.
                return BadRequest($"Failed to scan invoice PDF: {ex.Message}");
            }
        }

        [HttpGet("check-duplicate")]
        public async Task<IActionResult> CheckDuplicate(
            [FromQuery] Guid? supplierId = null,
            [FromQuery] Guid? supplierAccountId = null,
            [FromQuery] Talnomex.Backend.Models.PurchaseDocumentType? docType = null,
            [FromQuery] Talnomex.Backend.Models.PurchaseDocumentType? documentType = null,
            [FromQuery] string? docNumber = null,
            [FromQuery] string? documentNumber = null,
            [FromQuery] string? reference = null,
            [FromQuery] Guid? excludeDocId = null,
            [FromQuery] Guid? excludeDocumentId = null)
        {
            // Each filter accepts two parameter names, and the first non-null one wins, for
            // example supplierId over supplierAccountId and docType over documentType. Without any
            // type, the check runs against supplier invoices.
            var effectiveSupplierId = supplierId ?? supplierAccountId ?? Guid.Empty;
            var effectiveDocType = docType ?? documentType ?? Talnomex.Backend.Models.PurchaseDocumentType.SupplierInvoice;
            var cleanDocNo = (docNumber ?? documentNumber)?.Trim();
            var cleanRef = reference?.Trim();
            var effectiveExcludeId = excludeDocId ?? excludeDocumentId;

            // With no supplier, or with neither a document number nor a reference, there is
            // nothing to compare, so the answer is exists false.
            if (effectiveSupplierId == Guid.Empty || (string.IsNullOrWhiteSpace(cleanDocNo) && string.IsNullOrWhiteSpace(cleanRef)))
            {
                return Ok(new { exists = false });
            }

            // Both sides are lower-cased, so matching ignores case. For example, docNumber " INV-7
            // " is trimmed to "INV-7" and compared as "inv-7".
            var cleanDocNoLower = cleanDocNo?.ToLower();
            var cleanRefLower = cleanRef?.ToLower();

            // Void documents never count as duplicates. excludeDocId lets an edit screen check a
            // document without matching itself.
            var query = _context.SupplierTransactions
                .Where(t => t.SupplierAccountId == effectiveSupplierId &&
                            t.DocumentType == effectiveDocType &&
                            t.Status != Talnomex.Backend.Models.PurchaseDocumentStatus.Void);

            if (effectiveExcludeId.HasValue && effectiveExcludeId.Value != Guid.Empty)
            {
                query = query.Where(t => t.DocumentId != effectiveExcludeId.Value);
            }

            // A row matches on document number or on reference, each only when that value was
            // given, and the first match is taken without any ordering. The symbol falls back to R
            // when the document has no currency.
            var existing = await query
                .Where(t =>
                    (!string.IsNullOrEmpty(cleanDocNoLower) && t.DocumentNumber.ToLower() == cleanDocNoLower) ||
                    (!string.IsNullOrEmpty(cleanRefLower) && t.Reference != null && t.Reference.ToLower() == cleanRefLower)
                )
                .Select(t => new
                {
                    t.DocumentId,
                    t.DocumentNumber,
                    t.Reference,
                    t.DocumentDate,
                    t.TotalGross,
                    t.ForeignTotalGross,
                    CurrencySymbol = t.Currency != null ? t.Currency.Symbol : "R",
                    Status = t.Status.ToString()
                })
                .FirstOrDefaultAsync();

            if (existing != null)
            {
                // The match is reported as DocumentNumber whenever a number was given and equals
                // the found one, and as Reference otherwise. The amount shown prefers the foreign
                // total and uses the home total when the foreign one is zero.
                var matchedField = !string.IsNullOrEmpty(cleanDocNoLower) && existing.DocumentNumber.ToLower() == cleanDocNoLower
                                   ? "DocumentNumber"
                                   : "Reference";
                var amount = existing.ForeignTotalGross != 0 ? existing.ForeignTotalGross : existing.TotalGross;

                return Ok(new
                {
                    exists = true,
                    matchedField = matchedField,
                    docType = effectiveDocType.ToString(),
                    docNumber = existing.DocumentNumber,
                    status = existing.Status,
                    existingDoc = existing,
                    details = $"Duplicate Alert: A {effectiveDocType} with document number '{existing.DocumentNumber}' already exists for this supplier account (Status: {existing.Status}, Date: {existing.DocumentDate:yyyy-MM-dd}, Amount: {existing.CurrencySymbol}{amount:N2})."
                });
            }

            return Ok(new { exists = false });
        }

        [HttpPost("scan-multiple-invoices")]
        public async Task<ActionResult> ScanMultipleInvoices(List<IFormFile> files)
        {
            // Scans each PDF without supplier or type hints and saves it as a draft document.
            // Created DTOs and the reasons for skipped files are collected into one summary.
            if (files == null || files.Count == 0)
            {
                return BadRequest("No files uploaded.");
            }

            var createdDocs = new List<SupplierTransactionDto>();
            var skippedDocs = new List<string>();

            try
            {
                foreach (var file in files)
                {
                    // Empty files are passed over without adding a reason to skippedReasons.
                    if (file.Length == 0) continue;

                    // The using declaration disposes each file's stream at the end of its own loop
                    // pass.
                    using var stream = file.OpenReadStream();
                    var parsed = await _ocrService.ScanPdfAsync(stream, file.FileName, null, null, HttpContext.RequestAborted);

                    if (parsed.AlreadyExists)
                    {
                        // A scan flagged as already existing is reported with the scanner's
                        // details. When the scanner gives none, a generic text naming the invoice
                        // number is used.
                        skippedDocs.Add($"File '{file.FileName}': {parsed.ExistingDocumentDetails ?? $"Document '{parsed.InvoiceNumber}' already exists for this supplier."}");
                        continue;
                    }

                    // Every scanned line becomes a GL-account line, using its own account or the
                    // scan's default. ExchangeRate is null for home-currency scans and for
                    // non-positive suggestions. A zero LineTotal is sent as null, and the unit
                    // price fills both price fields.
                    var request = new CreatePurchaseDocumentRequest
                    {
                        DocumentType = parsed.DocumentType,
                        SupplierAccountId = parsed.SupplierAccountId ?? Guid.Empty,
                        DocumentDate = parsed.DocumentDate,
                        DueDate = parsed.DueDate,
                        FinancialPeriodId = parsed.FinancialPeriodId ?? Guid.Empty,
                        DocumentNumber = parsed.InvoiceNumber,
                        Reference = parsed.OriginalInvoiceNumber,
                        CurrencyId = parsed.CurrencyId,
                        ExchangeRate = parsed.IsHomeCurrency || parsed.SuggestedExchangeRate <= 0 ? null : parsed.SuggestedExchangeRate,
                        Status = PurchaseDocumentStatus.Draft,
                        Lines = parsed.Lines.Select(l => new CreatePurchaseLineRequest
                        {
                            Type = Talnomex.Backend.Models.SalesLineType.GLAccount,
                            GlAccountId = l.AccountId ?? parsed.DefaultGlAccountId,
                            Description = l.Description,
                            Quantity = l.Quantity,
                            UnitPrice = l.UnitPrice,
                            ForeignUnitPrice = l.UnitPrice,
                            VatRateId = l.VatRateId,
                            LineTotal = l.LineTotal == 0 ? null : l.LineTotal,
                            VatAmount = l.VatAmount
                        }).ToList()
                    };

                    // A scan with no supplier is assigned to the first supplier account the query
                    // returns. When there is none, the file is dropped without being listed as
                    // skipped.
                    if (request.SupplierAccountId == Guid.Empty)
                    {
                        var defaultSupplier = await _context.SupplierAccounts.FirstOrDefaultAsync();
                        if (defaultSupplier == null) continue;
                        request.SupplierAccountId = defaultSupplier.SupplierAccountId;
                    }

                    // Without a period from the scan, the latest-starting period that is open both
                    // overall and for suppliers is used. If no such period exists, the file is
                    // dropped silently.
                    if (request.FinancialPeriodId == null || request.FinancialPeriodId == Guid.Empty)
                    {
                        var currentPeriod = await _context.FinancialPeriods
                            .Where(p => !p.IsClosed && !p.IsSuppliersClosed)
                            .OrderByDescending(p => p.StartDate)
                            .FirstOrDefaultAsync();

                        if (currentPeriod == null) continue;
                        request.FinancialPeriodId = currentPeriod.FinancialPeriodId;
                    }

                    // Only errors whose message mentions an existing or duplicate document are
                    // caught per file and listed as skipped. Any other exception leaves the loop
                    // and the request returns 400, even though earlier files were already passed
                    // to CreateDocumentAsync.
                    try
                    {
                        var created = await _purchaseService.CreateDocumentAsync(request);
                        createdDocs.Add(created);
                    }
                    catch (Exception ex) when (ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("Duplicate Transaction", StringComparison.OrdinalIgnoreCase))
                    {
                        skippedDocs.Add($"File '{file.FileName}': {ex.Message}");
                    }
                }

                // skippedCount counts only files with a recorded reason, so createdCount plus
                // skippedCount can be less than the number of files uploaded.
                return Ok(new
                {
                    documents = createdDocs,
                    createdCount = createdDocs.Count,
                    skippedReasons = skippedDocs,
                    skippedCount = skippedDocs.Count
                });
            }
            catch (Exception ex)
            {
                return BadRequest($"Failed to scan and save invoices: {ex.Message}");
            }
        }

        /* ─── Supplier Payment Remittances ─── */

        [HttpGet("payment-remittances")]
        public async Task<ActionResult<IEnumerable<SupplierPaymentRemittanceDto>>> GetPaymentRemittances(
            [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate, [FromQuery] Guid? supplierId, [FromQuery] string? status, [FromQuery] string? search)
        {
            // The query values go to GetPaymentRemittancesAsync as they are, and the service reads
            // status and search. There is no try/catch here, so a service exception is not turned
            // into a 400.
            var dtos = await _purchaseService.GetPaymentRemittancesAsync(fromDate, toDate, supplierId, status, search);
            return Ok(dtos);
        }

        [HttpGet("payment-remittances/{id}")]
        public async Task<ActionResult<SupplierPaymentRemittanceDto>> GetPaymentRemittance(Guid id)
        {
            var dto = await _purchaseService.GetPaymentRemittanceByIdAsync(id);
            if (dto == null) return NotFound("Payment remittance not found.");
            return Ok(dto);
        }

        [HttpGet("payment-remittances/due-invoices/{supplierId}")]
        public async Task<ActionResult<IEnumerable<object>>> GetDueInvoicesForRemittance(Guid supplierId, [FromQuery] DateTime? dueOnOrBefore, [FromQuery] Guid? excludeRemittanceId)
        {
            // GetOpenDueInvoicesForRemittanceAsync decides which invoices are open and due.
            // dueOnOrBefore and excludeRemittanceId are passed along unchanged.
            var invoices = await _purchaseService.GetOpenDueInvoicesForRemittanceAsync(supplierId, dueOnOrBefore, excludeRemittanceId);
            return Ok(invoices);
        }

        [HttpPost("payment-remittances")]
        public async Task<ActionResult<SupplierPaymentRemittanceDto>> CreatePaymentRemittance([FromBody] CreateOrUpdatePaymentRemittanceRequest request)
        {
            try
            {
                // Create and update share one request type. Creation answers 200 with the
                // remittance DTO rather than 201.
                var result = await _purchaseService.CreatePaymentRemittanceAsync(request);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPut("payment-remittances/{id}")]
        public async Task<ActionResult<SupplierPaymentRemittanceDto>> UpdatePaymentRemittance(Guid id, [FromBody] CreateOrUpdatePaymentRemittanceRequest request)
        {
            try
            {
                var result = await _purchaseService.UpdatePaymentRemittanceAsync(id, request);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpDelete("payment-remittances/{id}/invoices/{invoiceOrLineId}")]
        public async Task<ActionResult<SupplierPaymentRemittanceDto>> RemoveInvoiceFromRemittance(Guid id, Guid invoiceOrLineId)
        {
            try
            {
                // The last route segment is handed over as invoiceOrLineId, and the service works
                // out what it identifies. The response carries the remittance DTO the service
                // returns.
                var result = await _purchaseService.RemoveInvoiceFromRemittanceAsync(id, invoiceOrLineId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("payment-remittances/{id}/cancel")]
        public async Task<ActionResult<SupplierPaymentRemittanceDto>> CancelPaymentRemittance(Guid id)
        {
            try
            {
                // Whether a remittance may be cancelled is decided by
                // CancelPaymentRemittanceAsync, and its errors return as 400.
                var result = await _purchaseService.CancelPaymentRemittanceAsync(id);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("payment-remittances/{id}/transfer")]
        public async Task<ActionResult<SupplierPaymentRemittanceDto>> TransferPaymentRemittance(Guid id)
        {
            try
            {
                // The signed-in user's name is recorded as the processor, and System User is used
                // when the identity has no name.
                var processedBy = User?.Identity?.Name ?? "System User";
                var result = await _purchaseService.TransferPaymentRemittanceAsync(id, processedBy);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("payment-remittances/{id}/release")]
        public async Task<ActionResult<SupplierPaymentRemittanceDto>> ReleasePaymentRemittance(Guid id, [FromBody] ReleasePaymentRemittanceRequest request)
        {
            try
            {
                // The body's release details go to ReleasePaymentRemittanceAsync together with the
                // route id, and the DTO it returns is sent back.
                var result = await _purchaseService.ReleasePaymentRemittanceAsync(id, request);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpGet("payment-remittances/export/bank/preview")]
        public async Task<ActionResult<SupplierBankExportPreviewDto>> PreviewSupplierBankExport(
            [FromQuery] string? format,
            [FromQuery] DateTime? actionDate,
            [FromQuery] string? batchLabelPrefix)
        {
            // A missing or blank format falls back to a fixed default name, and a given one is
            // trimmed. The action date and batch label prefix pass through as sent, null included.
            var options = new SupplierBankExportOptionsDto
            {
                Format = string.IsNullOrWhiteSpace(format) ? "StandardBankBusiness" : format.Trim(),
                ActionDate = actionDate,
                BatchLabelPrefix = batchLabelPrefix
            };

            var preview = await _purchaseService.PreviewSupplierBankExportAsync(options);
            return Ok(preview);
        }

        [HttpPost("payment-remittances/export/bank")]
        public async Task<IActionResult> ExportSupplierBankFile([FromBody] SupplierBankExportOptionsDto options)
        {
            try
            {
                // The service returns the file as text with its content type and file name. It is
                // encoded to UTF-8 bytes, and Encoding.UTF8.GetBytes writes no byte-order mark.
                var (content, contentType, fileName) = await _purchaseService.GenerateSupplierBankExportFileAsync(options);
                var fileBytes = System.Text.Encoding.UTF8.GetBytes(content);
                return File(fileBytes, contentType, fileName);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
