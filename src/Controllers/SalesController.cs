/*
 * Exposes authenticated HTTP endpoints for customer sales documents: create, update, convert,
 * post, void, receipt capture and reversal, listing, single fetch, PDF rendering and emailing.
 * Write actions delegate to the sales service and turn any thrown exception into a 400 response
 * carrying only the exception message. Read actions query the database context directly, then hand
 * the entities to the sales service for mapping to DTOs. Two allocation endpoints build lists of
 * open debit and credit items for one customer on the account numbered "1230". Each list joins
 * journal lines reached through posted customer documents with lines not tied to such a document,
 * and takes every remaining balance from the sub-ledger allocation service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Controllers {
    /// <summary>
    /// Every action requires an authenticated user, and the route template resolves the controller
    /// prefix to api/Sales.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class SalesController : ControllerBase {
        /// <summary>
        /// Document creation, updating, posting, voiding and DTO mapping all go through this
        /// service; the controller itself never calls SaveChanges.
        /// </summary>
        private readonly SalesService _salesService;
        /// <summary>
        /// Used directly only for reads: the listing, the single fetch, the recipient lookup and
        /// the open-item queries.
        /// </summary>
        private readonly CompanyDbContext _context;
        private readonly ForexService _forexService;
        /// <summary>
        /// Returns the open balance of one journal line as a five-part tuple: home amount, foreign
        /// amount, currency id, rate and a foreign flag.
        /// </summary>
        private readonly SubLedgerAllocationService _allocationService;
        private readonly IPdfService _pdfService;
        private readonly Services.Security.IEmailService _emailService;

        /// <summary>
        /// All six dependencies arrive through dependency injection and are stored without null
        /// checks.
        /// </summary>
        public SalesController(
            SalesService salesService, 
            CompanyDbContext context, 
            ForexService forexService,
            SubLedgerAllocationService allocationService,
            IPdfService pdfService,
            Services.Security.IEmailService emailService) {
            _salesService = salesService;
            _context = context;
            _forexService = forexService;
            _allocationService = allocationService;
            _pdfService = pdfService;
            _emailService = emailService;
        }

        /// <summary>
        /// Returns the DTO built by the service; any exception, including validation failures it
        /// throws, becomes a 400 with only the message text.
        /// </summary>
        [HttpPost("process-receipt")]
        public async Task<ActionResult<CustomerTransactionDto>> CreateReceipt([FromBody] CreateReceiptRequest request) {
            try {
                var result = await _salesService.CreateReceiptAsync(request);
                return Ok(result);
            } catch (Exception ex) {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// A false result from the service is reported as 404, while exceptions become 400; the
        /// VoidReason from the body is passed through unchanged.
        /// </summary>
        [HttpPost("{id}/reverse-receipt")]
        public async Task<IActionResult> ReverseReceipt(Guid id, [FromBody] VoidDocumentRequest request) {
            try {
                var success = await _salesService.ReverseReceiptAsync(id, request.VoidReason);
                if (success) return Ok(new { message = "Receipt reversed successfully." });
                return NotFound("Receipt not found.");
            } catch (Exception ex) {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// The target type and options come from the request body; the service builds and returns
        /// the new document, and any failure becomes a 400.
        /// </summary>
        [HttpPost("{id}/convert")]
        public async Task<ActionResult<CustomerTransactionDto>> ConvertDocument(Guid id, [FromBody] ConvertSalesDocumentRequest request) {
            try {
                var result = await _salesService.ConvertDocumentAsync(id, request);
                return Ok(result);
            } catch (Exception ex) {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Every filter is optional, and the filters that are supplied combine with AND on top of a
        /// newest-first ordering.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<CustomerTransactionDto>>> GetTransactions(
            [FromQuery] SalesDocumentType? type = null,
            [FromQuery] string? status = null,
            [FromQuery] Guid? customerId = null,
            [FromQuery] Guid? currencyId = null,
            [FromQuery] DateTime? fromDate = null,
            [FromQuery] DateTime? toDate = null,
            [FromQuery] string? search = null) {
            
            // No tracking is needed because the entities are only read for mapping; Customer is
            // included because both the search filter and the mapping reference it.
            var query = _context.CustomerTransactions
                .AsNoTracking()
                .Include(d => d.Customer)
                .Include(d => d.Currency)
                .OrderByDescending(d => d.DocumentDate)
                .ThenByDescending(d => d.DocumentNumber)
                .AsQueryable();

            // Apply filters
            if (type.HasValue) {
                query = query.Where(d => d.DocumentType == type.Value);
            }

            // Guid.Empty is treated the same as an absent customer filter, and the currency filter
            // below does the same.
            if (customerId.HasValue && customerId.Value != Guid.Empty) {
                query = query.Where(d => d.CustomerAccountId == customerId.Value);
            }

            if (currencyId.HasValue && currencyId.Value != Guid.Empty) {
                query = query.Where(d => d.CurrencyId == currencyId.Value);
            }

            if (fromDate.HasValue) {
                // The time of day is dropped, so a fromDate of any hour starts at midnight of that
                // day.
                var start = fromDate.Value.Date;
                query = query.Where(d => d.DocumentDate >= start);
            }

            if (toDate.HasValue) {
                // The end bound is exclusive midnight of the following day, so a toDate at any
                // time of day still includes every document dated on that day.
                var endExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(d => d.DocumentDate < endExclusive);
            }

            if (!string.IsNullOrWhiteSpace(search)) {
                // The term and each column are lowercased, so matching is case-insensitive
                // whatever the database collation; the null checks skip rows whose optional text
                // or customer is missing.
                var term = search.Trim().ToLower();
                query = query.Where(d =>
                    (d.DocumentNumber != null && d.DocumentNumber.ToLower().Contains(term)) ||
                    (d.Reference != null && d.Reference.ToLower().Contains(term)) ||
                    (d.Description != null && d.Description.ToLower().Contains(term)) ||
                    (d.Customer != null && d.Customer.CustomerName != null && d.Customer.CustomerName.ToLower().Contains(term)) ||
                    (d.Customer != null && d.Customer.RegistrationNumber != null && d.Customer.RegistrationNumber.ToLower().Contains(term)) ||
                    (d.Customer != null && d.Customer.VatNumber != null && d.Customer.VatNumber.ToLower().Contains(term)));
            }

            // Payment filters on the mapped PaymentStatus are applied AFTER mapping so the
            // filter stays consistent with what the user sees in the UI.
            string? paymentStatusFilter = null;
            // A numeric string is cast straight to the enum even when no member has that value, a
            // name is parsed ignoring case, and any other text becomes a payment-status filter.
            // Because int.TryParse runs first, numeric strings never reach Enum.TryParse.
            if (!string.IsNullOrEmpty(status)) {
                if (int.TryParse(status, out int statusInt)) {
                    query = query.Where(d => d.Status == (SalesDocumentStatus)statusInt);
                } else if (Enum.TryParse<SalesDocumentStatus>(status, true, out var statusEnum)) {
                    query = query.Where(d => d.Status == statusEnum);
                } else {
                    paymentStatusFilter = status.Trim();
                }
            }

            // The whole filtered set is loaded into memory, then mapped in one batch call.
            var transactions = await query.ToListAsync(); // Fetch list first, then map in memory
            var result = await _salesService.MapToDtosBatchAsync(transactions);

            // The payment status exists only on the mapped DTOs, so it is matched
            // case-insensitively after mapping. The response can therefore be shorter than the
            // rows fetched.
            if (!string.IsNullOrEmpty(paymentStatusFilter)) {
                result = result
                    .Where(r => string.Equals(r.PaymentStatus, paymentStatusFilter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            return Ok(result);
        }

        /// <summary>
        /// On success, returns 201 with a Location header that points to GetTransaction for the new
        /// DocumentId.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<CustomerTransactionDto>> CreateTransaction(CreateSalesDocumentRequest request) {
            try {
                var result = await _salesService.CreateDocumentAsync(request);
                return CreatedAtAction(nameof(GetTransaction), new { id = result.DocumentId }, result);
            } catch (Exception ex) {
                return BadRequest(ex.Message);
            }
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<CustomerTransactionDto>> GetTransaction(Guid id) {
            // Lines are included with their VAT rate, GL account and inventory item, so the mapper
            // has every reference it needs for one document.
            var doc = await _context.CustomerTransactions
                .Include(d => d.Customer)
                .Include(d => d.Currency)
                .Include(d => d.Lines)!.ThenInclude(l => l.VatRate)
                .Include(d => d.Lines)!.ThenInclude(l => l.GlAccount)
                .Include(d => d.Lines)!.ThenInclude(l => l.InventoryItem)
                .FirstOrDefaultAsync(d => d.DocumentId == id);

            if (doc == null) return NotFound();
            var dto = await _salesService.MapToDtoAsync(doc);
            return Ok(dto);
        }
        /// <summary>
        /// The update reuses the create request shape, and the service applies it to the existing
        /// document.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<ActionResult<CustomerTransactionDto>> UpdateTransaction(Guid id, CreateSalesDocumentRequest request) {
            try {
                var result = await _salesService.UpdateDocumentAsync(id, request);
                return Ok(result);
            } catch (Exception ex) {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Unlike ReverseReceipt, a false result here yields 400 rather than 404.
        /// </summary>
        [HttpPost("{id}/void")]
        public async Task<IActionResult> VoidTransaction(Guid id, VoidDocumentRequest request) {
            try {
                var success = await _salesService.VoidDocumentAsync(id, request.VoidReason);
                if (success) return Ok();
                return BadRequest("Document not found or cannot be voided.");
            } catch (Exception ex) {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// The service returns false both for a document it cannot find and for one it will not
        /// post, and both cases share one 400 message.
        /// </summary>
        [HttpPost("{id}/post")]
        public async Task<IActionResult> PostTransaction(Guid id) {
            try {
                var success = await _salesService.PostDocumentAsync(id);
                if (success) return Ok();
                return BadRequest("Document already posted or not found.");
            } catch (Exception ex) {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Both routes bind to this action. The document is loaded only to return 404 early and to
        /// name the file after DocumentNumber, and the PDF is generated separately from the id.
        /// </summary>
        [HttpGet("{id}/print")]
        [HttpGet("{id}/pdf")]
        public async Task<IActionResult> PrintDocument(Guid id) {
            try {
                var doc = await _context.CustomerTransactions.FirstOrDefaultAsync(t => t.DocumentId == id);
                if (doc == null) return NotFound();
                var pdf = await _pdfService.GenerateSalesDocumentPdfAsync(id);
                return File(pdf, "application/pdf", $"{doc.DocumentNumber}.pdf");
            } catch (Exception ex) {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Returns every email address stored on the document's customer; a missing document and a
        /// missing customer both yield 404.
        /// </summary>
        [HttpGet("{id}/emails")]
        public async Task<ActionResult<List<string>>> GetRecipientEmails(Guid id) {
            var doc = await _context.CustomerTransactions
                .Include(t => t.Customer)
                    .ThenInclude(c => c!.Emails)
                .FirstOrDefaultAsync(t => t.DocumentId == id);
            
            if (doc == null || doc.Customer == null) return NotFound();
            
            return Ok(doc.Customer.Emails.Select(e => e.EmailAddress).ToList());
        }

        /// <summary>
        /// Recipients defaults to an empty array, so a body without the property binds to an empty
        /// list rather than null.
        /// </summary>
        public class EmailDocumentRequest {
            public string[] Recipients { get; set; } = Array.Empty<string>();
        }

        /// <summary>
        /// The generated PDF and the document number supply the subject, the body text and the
        /// attachment name, and the recipients are passed exactly as given.
        /// </summary>
        [HttpPost("{id}/email")]
        public async Task<IActionResult> EmailDocument(Guid id, [FromBody] EmailDocumentRequest request) {
            try {
                var pdf = await _pdfService.GenerateSalesDocumentPdfAsync(id);
                var doc = await _context.CustomerTransactions.FirstOrDefaultAsync(t => t.DocumentId == id);
                if (doc == null) return NotFound();
                
                // Dynamically generate portal link matching current origin/path
                var origin = Request.Scheme;                      // e.g. "http"
                var host = Request.Host.Value;                    // e.g. "localhost:5131"
                var pathBase = Request.PathBase.Value;            // e.g. "" or a virtual directory
                var portalLink = $"{origin}://{host}{pathBase}/customer-portal-login.html";

                await _emailService.SendEmailWithAttachmentAsync(
                    request.Recipients, 
                    $"{doc.DocumentNumber} from Talnomex", 
                    $"Please find attached document {doc.DocumentNumber}.\n\nYou can also view and print your documents on the Customer Portal: {portalLink}", 
                    pdf, 
                    $"{doc.DocumentNumber}.pdf"
                );

                return Ok();
            } catch (Exception ex) {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Lists invoice-side documents and opening balances on the Debtors Control for the given
        /// customer account, oldest first, optionally only those still outstanding.
        /// </summary>
        [HttpGet("linkable-invoices/{customerAccountId}")]
        public async Task<ActionResult<IEnumerable<object>>> GetLinkableInvoices(Guid customerAccountId, [FromQuery] bool onlyOutstanding) {
            // The home currency is the fallback for documents with no currency or an unknown
            // currency id. All currencies are loaded once, so the loop needs no per-document
            // currency query.
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            var currenciesById = await _context.Currencies.ToDictionaryAsync(c => c.CurrencyId);

            // This can be null; document lines are then never looked up, opening balances are
            // skipped and each document reports its full gross as remaining.
            var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");

            // Receipts with a negative gross total count as invoice-side items here. Paid
            // documents are included, so a call with onlyOutstanding false also lists settled
            // items.
            var invoiceDocs = await _context.CustomerTransactions
                .Where(t => t.CustomerAccountId == customerAccountId
                         && (t.DocumentType == SalesDocumentType.Invoice
                          || t.DocumentType == SalesDocumentType.DebitNote
                          || (t.DocumentType == SalesDocumentType.Receipt && t.TotalGross < decimal.Zero))
                         && (t.Status == SalesDocumentStatus.Posted
                          || t.Status == SalesDocumentStatus.PartiallyPaid
                          || t.Status == SalesDocumentStatus.Paid))
                .OrderBy(t => t.DocumentDate)
                .ToListAsync();

            var openItems = new List<object>();
            foreach (var doc in invoiceDocs) {
                var currency = doc.CurrencyId.HasValue && currenciesById.TryGetValue(doc.CurrencyId.Value, out var ccy)
                    ? ccy
                    : homeCurrency;
                // A currency counts as base when it is flagged as home or shares the home currency
                // id.
                var isBase = currency.IsHome || currency.CurrencyId == homeCurrency.CurrencyId;
                var origAmount = Math.Abs(doc.TotalGross);
                // The foreign total is used when it is non-zero or when the gross is zero;
                // otherwise the home gross stands in. For example, TotalGross -150 with
                // ForeignTotalGross 0 gives both origAmount and origForeign as 150.
                var origForeign = doc.ForeignTotalGross != decimal.Zero || doc.TotalGross == decimal.Zero
                    ? Math.Abs(doc.ForeignTotalGross)
                    : origAmount;

                // These full totals remain the answer whenever no posted Debtors line is found for
                // the document.
                decimal remaining = origAmount;
                decimal remainingForeign = origForeign;

                // Debtors sub-ledger line posted for this document, if any.
                Guid? lineId = null;
                // This runs one query per document and takes the first non-FX line for this
                // customer on the account in the document's journal. If several match, only that
                // first line is used.
                if (doc.PostedJournalId.HasValue && debtorsAccount != null) {
                    var invLine = await _context.JournalLines
                        .FirstOrDefaultAsync(l => l.JournalId == doc.PostedJournalId.Value
                            && l.AccountId == debtorsAccount.AccountId
                            && l.CustomerAccountId == customerAccountId
                            && !l.IsFxAdjustment);
                    if (invLine != null) {
                        lineId = invLine.JournalLineId;
                        // The currency id, rate and foreign flag from the service are discarded,
                        // because the document's own currency decides how the item is displayed.
                        var (doLine, doLineForeign, _, _, _) =
                            await _allocationService.GetLineOpenBalanceAsync(invLine, true, homeCurrency);
                        remaining = doLine;
                        remainingForeign = doLineForeign;
                    }
                }

                // The outstanding test uses the document's currency and the absolute value. A
                // remaining amount of 0.005 is hidden, 0.02 is shown, and negative balances of
                // that size are shown too.
                var displayRemaining = isBase ? remaining : remainingForeign;
                if (!onlyOutstanding || Math.Abs(displayRemaining) > 0.01m) {
                    // AppliedRate falls back to 1 when the stored rate is zero or negative.
                    openItems.Add(new {
                        Id = doc.DocumentId,
                        JournalLineId = lineId,
                        ItemType = doc.DocumentType.ToString(),
                        Reference = doc.DocumentNumber,
                        Narration = doc.Reference,
                        Date = doc.DocumentDate,
                        DueDate = doc.DueDate,
                        CurrencyId = currency.CurrencyId,
                        CurrencyCode = currency.Code,
                        CurrencySymbol = currency.Symbol,
                        IsBase = isBase,
                        AppliedRate = doc.ExchangeRate > decimal.Zero ? doc.ExchangeRate : 1.000000m,
                        TotalForeign = origForeign,
                        RemainingForeign = remainingForeign,
                        Total = origAmount,
                        Remaining = remaining
                    });
                }
            }

            // Include debit lines on the Debtors Control that were not posted from a customer
            // document (opening balances).
            if (debtorsAccount != null) {
                // Journal ids posted by any document of this customer, of any type, are collected
                // so that their lines are not listed a second time as opening balances.
                var legacyOpeningExclusions = await _context.CustomerTransactions
                    .Where(t => t.CustomerAccountId == customerAccountId
                             && t.PostedJournalId.HasValue)
                    .Select(t => t.PostedJournalId!.Value)
                    .Distinct()
                    .ToListAsync();

                // Only debit lines whose AllocatedAmount is below the debit are fetched. The
                // Contains call becomes an IN list over the excluded journal ids.
                var openingJournalLines = await _context.JournalLines
                    .Include(l => l.Journal)
                    .Where(l => l.AccountId == debtorsAccount.AccountId
                        && l.CustomerAccountId == customerAccountId
                        && l.Debit > decimal.Zero
                        && !l.IsFxAdjustment && l.AllocatedAmount < l.Debit
                        && !legacyOpeningExclusions.Contains(l.JournalId))
                    .OrderBy(l => l.Journal.JournalDate)
                    .ToListAsync();

                foreach (var line in openingJournalLines) {
                    // Currency, rate and base or foreign status all come from the allocation
                    // service here; an unknown currency id falls back to the home currency.
                    var (detail, detailForeign, detailCurrencyId, detailRate, isForeign) =
                        await _allocationService.GetLineOpenBalanceAsync(line, true, homeCurrency);
                    var lineCurrency = currenciesById.TryGetValue(detailCurrencyId, out var lineCcy) ? lineCcy : homeCurrency;
                    var lineIsBase = !isForeign;
                    var displayRemaining = lineIsBase ? detail : detailForeign;
                    if (!onlyOutstanding || Math.Abs(displayRemaining) > 0.01m) {
                        openItems.Add(new {
                            Id = line.JournalLineId,
                            JournalLineId = line.JournalLineId,
                            ItemType = "OpeningBalance",
                            Reference = line.Journal?.Reference ?? "OPENING",
                            Narration = line.Narration,
                            Date = line.Journal?.JournalDate ?? DateTime.Today,
                            DueDate = (DateTime?)null,
                            CurrencyId = lineCurrency.CurrencyId,
                            CurrencyCode = lineCurrency.Code,
                            CurrencySymbol = lineCurrency.Symbol,
                            IsBase = lineIsBase,
                            AppliedRate = detailRate,
                            TotalForeign = isForeign ? line.ForeignAmount : line.Debit,
                            RemainingForeign = detailForeign,
                            Total = line.Debit,
                            Remaining = detail
                        });
                    }
                }
            }

            return Ok(openItems);
        }

        /// <summary>
        /// Lists open customer credits (unallocated CR balances) on the Debtors Control for the given
        /// customer account.
        /// </summary>
        [HttpGet("open-credits/{customerAccountId}")]
        public async Task<ActionResult<IEnumerable<object>>> GetOpenCredits(Guid customerAccountId) {
            // The home currency and the currency lookup serve the same fallback role as in
            // GetLinkableInvoices.
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            var currenciesById = await _context.Currencies.ToDictionaryAsync(c => c.CurrencyId);

            var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
            // Without the account there is nothing to search, so an empty list is returned with
            // 200.
            if (debtorsAccount == null) return Ok(Array.Empty<object>());

            // Approach A: Lines linked to source transactions (Receipts and Credit Notes)
            var creditDocs = await _context.CustomerTransactions
                .Where(t => t.CustomerAccountId == customerAccountId
                         && (t.DocumentType == SalesDocumentType.CreditNote
                          || t.DocumentType == SalesDocumentType.Receipt)
                         && (t.Status == SalesDocumentStatus.Posted
                          || t.Status == SalesDocumentStatus.PartiallyPaid
                          || t.Status == SalesDocumentStatus.Paid)
                         && t.PostedJournalId.HasValue)
                .OrderBy(t => t.DocumentDate)
                .ToListAsync();

            var openItems = new List<object>();
            // Holds each journal line reached through a document, so the unlinked-line pass below
            // never repeats it.
            var seenLineIds = new HashSet<Guid>();

            foreach (var doc in creditDocs) {
                // Takes the first non-FX credit line for this customer on the account within the
                // document's journal.
                var journalLine = await _context.JournalLines
                    .FirstOrDefaultAsync(l => l.JournalId == doc.PostedJournalId!.Value
                        && l.AccountId == debtorsAccount.AccountId
                        && l.CustomerAccountId == customerAccountId
                        && l.Credit > decimal.Zero
                        && !l.IsFxAdjustment);

                if (journalLine != null) {
                    // The id is recorded before the balance check, so a fully allocated document
                    // line is also kept out of the second pass.
                    seenLineIds.Add(journalLine.JournalLineId);
                    var (remaining, remainingForeign, lineCurrencyId, rate, isForeign) =
                        await _allocationService.GetLineOpenBalanceAsync(journalLine, true, homeCurrency);
                    var displayRemaining = isForeign ? remainingForeign : remaining;

                    // There is no Abs here, so zero, negative and amounts up to 0.01 are all
                    // skipped; for example, a remaining of exactly 0.01 is dropped.
                    if (displayRemaining <= 0.01m) continue;
                    var currency = currenciesById.TryGetValue(lineCurrencyId, out var ccy)
                        ? ccy
                        : homeCurrency;

                    openItems.Add(new {
                        Id = doc.DocumentId,
                        JournalLineId = journalLine.JournalLineId,
                        ItemType = doc.DocumentType.ToString(),
                        Reference = doc.DocumentNumber,
                        Narration = doc.Reference,
                        Date = doc.DocumentDate,
                        CurrencyId = currency.CurrencyId,
                        CurrencyCode = currency.Code,
                        CurrencySymbol = currency.Symbol,
                        IsBase = !isForeign,
                        AppliedRate = rate,
                        TotalForeign = isForeign ? doc.ForeignTotalGross : doc.TotalGross,
                        RemainingForeign = remainingForeign,
                        Total = doc.TotalGross,
                        Remaining = remaining
                    });
                }
            }

            // Approach B: Credit lines on the Debtors Control not linked to a document above
            var unlinkedLines = await _context.JournalLines
                .Include(l => l.Journal)
                .Where(l => l.AccountId == debtorsAccount.AccountId
                    && l.CustomerAccountId == customerAccountId
                    && l.Credit > decimal.Zero
                    && !l.IsFxAdjustment && l.AllocatedAmount < l.Credit
                    && !seenLineIds.Contains(l.JournalLineId))
                .OrderBy(l => l.Journal.JournalDate)
                .ToListAsync();

            foreach (var line in unlinkedLines) {
                var (detailRemaining, detailRemainingForeign, detailCurrencyId, detailRate, isForeign) =
                    await _allocationService.GetLineOpenBalanceAsync(line, true, homeCurrency);
                var displayRemaining = isForeign ? detailRemainingForeign : detailRemaining;

                // Uses the same threshold as the document pass: only balances above 0.01 in the
                // line's display currency are listed.
                if (displayRemaining <= 0.01m) continue;
                var currency = currenciesById.TryGetValue(detailCurrencyId, out var lineCcy)
                    ? lineCcy
                    : homeCurrency;

                // Reference and Date fall back to "CREDIT" and today when the journal is not
                // loaded, and TotalForeign falls back to the credit for base lines.
                openItems.Add(new {
                    Id = line.JournalLineId,
                    JournalLineId = line.JournalLineId,
                    ItemType = "OpeningCredit",
                    Reference = line.Journal?.Reference ?? "CREDIT",
                    Narration = line.Narration,
                    Date = line.Journal?.JournalDate ?? DateTime.Today,
                    CurrencyId = currency.CurrencyId,
                    CurrencyCode = currency.Code,
                    CurrencySymbol = currency.Symbol,
                    IsBase = !isForeign,
                    AppliedRate = detailRate,
                    TotalForeign = isForeign ? line.ForeignAmount : line.Credit,
                    RemainingForeign = detailRemainingForeign,
                    Total = line.Credit,
                    Remaining = detailRemaining
                });
            }

            // Document-linked credits come first, then unlinked lines, each group in date order.
            return Ok(openItems);
        }
    }
}
