/*
 * Serves the month-end screens: it lists customers with balances for the debtors account, produces
 * statement and remittance PDFs, emails statements with their open invoices attached, and keeps
 * the email templates and send history. The Outstanding list reads the send history that
 * SendStatements writes. A customer counts as recently sent only if one of its log rows has a
 * status containing "Successfully". SendStatements works out a date range from financial periods
 * or calendar months, then builds, emails and logs each customer in turn. All of the loop's logs
 * are saved together after the loop ends.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Models;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Talnomex.Backend.Controllers
{
    /// <summary>
    /// The class-level attribute makes every action here require an authenticated user, so the
    /// per-action Authorize attributes below add no further rule.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class MonthEndStatementsController : ControllerBase
    {
        /// <summary>
        /// Body of the POST Send call. SelectedMonth, in "YYYY-MM" form, takes precedence over
        /// IsPreviousMonth. When neither is set, the current period is used.
        /// </summary>
        public class SendStatementsRequest
        {
            /// <summary>
            /// Starts as an empty list, so a request that omits it sends nothing and returns zero
            /// counts.
            /// </summary>
            public List<Guid> CustomerIds { get; set; } = new();
            public Guid TemplateId { get; set; }
            public bool IsPreviousMonth { get; set; }
            public string? SelectedMonth { get; set; }
            public bool RequestReadReceipt { get; set; }
        }

        /// <summary>
        /// Shared by every action. SendStatements adds log rows to it across the whole loop and
        /// writes them with one save at the end.
        /// </summary>
        private readonly CompanyDbContext _context;
        private readonly CustomerReportingService _reportingService;
        private readonly SupplierReportingService _supplierReporting;
        private readonly IPdfService _pdfService;
        private readonly Talnomex.Backend.Services.Security.IEmailService _emailService;

        public MonthEndStatementsController(
            CompanyDbContext context, 
            CustomerReportingService reportingService,
            SupplierReportingService supplierReporting,
            IPdfService pdfService,
            Talnomex.Backend.Services.Security.IEmailService emailService)
        {
            _context = context;
            _reportingService = reportingService;
            _supplierReporting = supplierReporting;
            _pdfService = pdfService;
            _emailService = emailService;
        }

        /// <summary>
        /// Builds the outstanding-balances list for every customer account, including customers
        /// with no postings, whose figures all stay zero.
        /// </summary>
        [HttpGet("Outstanding")]
        public async Task<IActionResult> GetOutstandingCustomers()
        {
            // Find the Debtors Control account (1230)
            var debtorsAccount = await _context.ChartOfAccounts
                .FirstOrDefaultAsync(a => a.AccountNumber == "1230");

            // Every balance below is taken from posted journal lines on this one account, so
            // nothing can be computed without it.
            if (debtorsAccount == null) return BadRequest("Debtors Control account (1230) not found.");

            // Retrieve the home currency for comparison
            var homeCurrency = await _context.Currencies.FirstOrDefaultAsync(c => c.IsHome) 
                               ?? await _context.Currencies.FirstOrDefaultAsync(c => c.Code == "ZAR");
            // Used with IsHome to decide whether a customer's currency counts as foreign.
            var homeCurrencyId = homeCurrency?.CurrencyId ?? Guid.Empty;

            // Get all customer accounts along with their email lists and default currencies
            var customerAccounts = await _context.CustomerAccounts
                .Include(c => c.Emails)
                .Include(c => c.DefaultCurrency)
                .ToListAsync();

            // Preload all journal lines for debtors to calculate running balances efficiently
            var allDebtorsLines = await _context.JournalLines
                .Include(l => l.Journal)
                    .ThenInclude(j => j.FinancialPeriod)
                .Where(l => l.AccountId == debtorsAccount.AccountId && l.Journal.IsPosted)
                .ToListAsync();

            // Lines with no customer link cannot belong to any row, so they are dropped before
            // grouping by customer.
            var linesGrouped = allDebtorsLines
                .Where(l => l.CustomerAccountId.HasValue)
                .GroupBy(l => l.CustomerAccountId.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Preload last statement dates to highlight customers not recently sent a statement
            var lastSends = await _context.StatementLogs
                .Where(log => log.StatusMessage.Contains("Successfully"))
                .GroupBy(log => log.CustomerAccountId)
                .Select(g => new 
                { 
                    CustomerId = g.Key, 
                    LastSentDate = g.Max(log => log.DateSent) 
                })
                .ToDictionaryAsync(x => x.CustomerId, x => x.LastSentDate);

            // Runs in memory over the preloaded lists, so there is no query per customer.
            var report = customerAccounts.Select(c =>
            {
                var customerId = c.CustomerAccountId;

                // Customers with no successful log stay null. The sort at the end relies on that.
                DateTime? lastSentDate = lastSends.TryGetValue(customerId, out var date) ? date : null;

                // A customer with no default currency takes the home currency, so it is never
                // treated as foreign.
                var currency = c.DefaultCurrency ?? homeCurrency;
                bool isForeign = currency != null && !currency.IsHome && currency.CurrencyId != homeCurrencyId;

                // These stay zero for customers with no posted lines on the debtors account.
                decimal balanceBase = 0;
                decimal balanceForeign = 0;
                decimal currentMonthBase = 0;
                decimal olderMonthsBase = 0;

                if (linesGrouped.TryGetValue(customerId, out var lines))
                {
                    // Signed base balance over all posted lines, FX adjustment lines included. A
                    // debit of 100 and a credit of 30 give 70.
                    balanceBase = lines.Sum(l => l.Debit - l.Credit);

                    // FX adjustments only move the base value, so they are skipped in the foreign
                    // total.
                    if (isForeign)
                    {
                        balanceForeign = lines.Where(l => !l.IsFxAdjustment).Sum(l =>
                        {
                            // Uses the foreign amount when it is positive, otherwise the larger of
                            // debit and credit. A debit line with ForeignAmount 6 adds 6. A credit
                            // of 50 with no foreign amount subtracts 50.
                            decimal fAmt = l.ForeignAmount > 0 ? l.ForeignAmount : Math.Max(l.Debit, l.Credit);
                            return l.Debit > 0 ? fAmt : -fAmt;
                        });
                    }
                    else
                    {
                        // For home-currency customers the two balances are the same figure.
                        balanceForeign = balanceBase;
                    }

                    // The split point is the first day of today's calendar month, not the current
                    // financial period.
                    var startOfCurrentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

                    // Current Month: lines posted from the 1st of the current month
                    currentMonthBase = lines
                        .Where(l => !l.IsFxAdjustment && l.Journal != null &&
                               ((l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate >= startOfCurrentMonth) ||
                                (l.Journal.FinancialPeriod == null && l.Journal.JournalDate >= startOfCurrentMonth)))
                        .Sum(l => (l.Debit > 0 ? l.Debit : -l.Credit) - (l.Debit > 0 ? l.AllocatedAmount : -l.AllocatedAmount));

                    // Over Current month
                    olderMonthsBase = lines
                        .Where(l => !l.IsFxAdjustment && l.Journal != null &&
                               ((l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate < startOfCurrentMonth) ||
                                (l.Journal.FinancialPeriod == null && l.Journal.JournalDate < startOfCurrentMonth)))
                        .Sum(l => (l.Debit > 0 ? l.Debit : -l.Credit) - (l.Debit > 0 ? l.AllocatedAmount : -l.AllocatedAmount));
                }

                // The account number shown is the first eight characters of the GUID in upper
                // case. Customers with no currency show the ZAR code and the R symbol.
                return new
                {
                    CustomerId = customerId,
                    CustomerName = c.CustomerName,
                    AccountNumber = customerId.ToString().Substring(0, 8).ToUpper(),
                    CurrencyCode = currency?.Code ?? "ZAR",
                    CurrencySymbol = currency?.Symbol ?? "R",
                    IsForeign = isForeign,
                    BalanceBase = balanceBase,
                    BalanceForeign = balanceForeign,
                    CurrentMonthBase = currentMonthBase,
                    OlderMonthsBase = olderMonthsBase,
                    Emails = c.Emails.Select(e => e.EmailAddress).ToList(),
                    LastSentDate = lastSentDate
                };
            })
            .OrderBy(x => x.LastSentDate.HasValue) // null LastSentDate (never sent) moved to the top
            .ThenBy(x => x.LastSentDate) // then sort by oldest LastSentDate
            .ThenBy(x => x.CustomerName) // alphabetical sort fallback
            .ToList();

            // The list is sorted with never-sent customers first, because false sorts before true.
            // Next come the oldest send dates, then names.
            return Ok(report);
        }

        /// <summary>Download PDF statement for a single customer.</summary>
        [Authorize]
        [HttpGet("customer/{customerId}/pdf")]
        public async Task<IActionResult> DownloadStatementPdf(
            Guid customerId,
            [FromQuery] DateTime start,
            [FromQuery] DateTime end,
            [FromQuery] bool includeZeroBalances = false,
            [FromQuery] bool useAccountCurrency = true)
        {
            // Any failure, from data retrieval or PDF rendering, comes back as 400 with the
            // exception message.
            try
            {
                // The two flags are passed through to the reporting service unchanged.
                var statementData = await _reportingService.GetStatementAsync(customerId, start, end, includeZeroBalances, useAccountCurrency);
                var pdfBytes = await _pdfService.GenerateStatementPdfAsync(customerId, start, end, statementData);
                // The file name carries the customer id and the end date as yyyyMMdd.
                return File(pdfBytes, "application/pdf", $"Statement_{customerId}_{end:yyyyMMdd}.pdf");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>Download combined PDF statement for all customers.</summary>
        [Authorize]
        [HttpGet("customer/pdf")]
        public async Task<IActionResult> DownloadAllStatementsPdf(
            [FromQuery] DateTime start,
            [FromQuery] DateTime end,
            [FromQuery] bool includeZeroBalances = false,
            [FromQuery] bool useAccountCurrency = true)
        {
            // Passing null instead of a customer id asks both services for every customer, giving
            // one combined PDF.
            try
            {
                var statementData = await _reportingService.GetStatementAsync(null, start, end, includeZeroBalances, useAccountCurrency);
                var pdfBytes = await _pdfService.GenerateStatementPdfAsync(null, start, end, statementData);
                // The combined file is named by end date alone.
                return File(pdfBytes, "application/pdf", $"Statements_{end:yyyyMMdd}.pdf");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>Download PDF remittance advice for a single supplier.</summary>
        [Authorize]
        [HttpGet("supplier/{supplierId}/pdf")]
        public async Task<IActionResult> DownloadRemittancePdf(
            Guid supplierId,
            [FromQuery] DateTime start,
            [FromQuery] DateTime end,
            [FromQuery] bool includeZeroBalances = false,
            [FromQuery] bool useAccountCurrency = true)
        {
            // This is the supplier version of the single statement download. It uses the supplier
            // reporting service and the remittance renderer, and turns errors into 400 in the same
            // way.
            try
            {
                // The flags are forwarded as they are, matching the customer endpoints.
                var remittanceData = await _supplierReporting.GetRemittanceAsync(supplierId, start, end, includeZeroBalances, useAccountCurrency);
                var pdfBytes = await _pdfService.GenerateRemittancePdfAsync(supplierId, start, end, remittanceData);
                return File(pdfBytes, "application/pdf", $"Remittance_{supplierId}_{end:yyyyMMdd}.pdf");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>Download combined PDF remittance advice for all suppliers.</summary>
        [Authorize]
        [HttpGet("supplier/pdf")]
        public async Task<IActionResult> DownloadAllRemittancesPdf(
            [FromQuery] DateTime start,
            [FromQuery] DateTime end,
            [FromQuery] bool includeZeroBalances = false,
            [FromQuery] bool useAccountCurrency = true)
        {
            // Uses a null supplier id to get the combined remittance PDF for all suppliers.
            try
            {
                var remittanceData = await _supplierReporting.GetRemittanceAsync(null, start, end, includeZeroBalances, useAccountCurrency);
                var pdfBytes = await _pdfService.GenerateRemittancePdfAsync(null, start, end, remittanceData);
                // The file is named by end date only.
                return File(pdfBytes, "application/pdf", $"Remittances_{end:yyyyMMdd}.pdf");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Returns only active templates, so soft-deleted ones are hidden.
        /// </summary>
        [HttpGet("Templates")]
        public async Task<IActionResult> GetTemplates()
        {
            var templates = await _context.EmailTemplates.Where(t => t.IsActive).ToListAsync();
            
            // Return a default template if none exist (so the user has a starting point)
            if (!templates.Any())
            {
                // This is written to the database before it is returned, so the client gets a
                // saved template with a key it can use. When every template has been soft-deleted,
                // another default is created on the next call.
                var defaultTemplate = new EmailTemplate
                {
                    TemplateName = "Standard Month End Statement",
                    Subject = "Your Statement of Account - TalnoMex",
                    BodyHtml = "<p>Dear {CustomerName},</p><p>Please find attached your statement of account and any outstanding invoices for the current period.</p><p>If you have any queries, please don't hesitate to contact our accounts department.</p><p>Thank you for your business!</p><p>Regards,<br>Talnomex Team</p>"
                };
                // The body uses the {CustomerName} placeholder, which SendStatements replaces per
                // customer.
                _context.EmailTemplates.Add(defaultTemplate);
                await _context.SaveChangesAsync();
                // Added to the list already loaded, so there is no second query.
                templates.Add(defaultTemplate);
            }

            // The response is the list of active templates, or just the seeded default.
            return Ok(templates);
        }

        /// <summary>
        /// Emails each requested customer a statement PDF plus PDFs of its open invoices and debit
        /// notes, and records one log row per customer whatever the outcome.
        /// </summary>
        [HttpPost("Send")]
        public async Task<IActionResult> SendStatements([FromBody] SendStatementsRequest request)
        {
            // The template is looked up by key, with no IsActive filter.
            var template = await _context.EmailTemplates.FindAsync(request.TemplateId);
            // Stops before any work is done, so a missing template logs nothing.
            if (template == null) return NotFound("Template not found.");

            // Retrieve logged in user email and id
            var email = User.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value ?? User.FindFirst("email")?.Value;
            // Tries three claim names in turn because different tokens carry the user id under
            // different keys.
            var userIdClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value 
                             ?? User.FindFirst("sub")?.Value 
                             ?? User.FindFirst("UserId")?.Value;
            
            // Stays null when the claim is missing or is not a GUID. Log rows then have no sender
            // and show as "System" in GetLogs.
            Guid? userId = null;
            if (Guid.TryParse(userIdClaim, out var u)) {
                userId = u;
                // The user's email is read from the Users table only when no email claim was
                // present.
                if (string.IsNullOrWhiteSpace(email)) {
                    var user = await _context.Users.FindAsync(u);
                    email = user?.EmailAddress;
                }
            }

            // Determine date range for the chosen month period
            var today = DateTime.Today;
            // Sorted by start date so that index minus one is the period before.
            var allPeriods = await _context.FinancialPeriods.OrderBy(p => p.StartDate).ToListAsync();
            
            // Find current period for defaults
            var currentPeriod = allPeriods.FirstOrDefault(p => today >= p.StartDate && today <= p.EndDate) 
                                ?? allPeriods.LastOrDefault();

            DateTime startDate;
            DateTime endDate;

            // An explicit month wins over the IsPreviousMonth flag.
            if (!string.IsNullOrEmpty(request.SelectedMonth))
            {
                // Parse format "YYYY-MM"
                var parts = request.SelectedMonth.Split('-');
                // Needs exactly two dash-separated integer parts. Any other shape gets a 400
                // before any email is sent.
                if (parts.Length == 2 && int.TryParse(parts[0], out int year) && int.TryParse(parts[1], out int month))
                {
                    // A period counts as that month if it starts in that year and month, and its
                    // own start and end dates are used.
                    var targetPeriod = allPeriods.FirstOrDefault(p => p.StartDate.Year == year && p.StartDate.Month == month);
                    if (targetPeriod != null)
                    {
                        startDate = targetPeriod.StartDate;
                        endDate = targetPeriod.EndDate;
                    }
                    else
                    {
                        // With no matching period the plain calendar month is used. For month 3
                        // that runs from day 1 to the day before the first of month 4.
                        startDate = new DateTime(year, month, 1);
                        endDate = startDate.AddMonths(1).AddDays(-1);
                    }
                }
                else
                {
                    return BadRequest("Invalid selected month format. Expected YYYY-MM.");
                }
            }
            else if (request.IsPreviousMonth)
            {
                // Previous means the period before the current one in start-date order, not simply
                // the previous calendar month.
                if (currentPeriod != null)
                {
                    var index = allPeriods.IndexOf(currentPeriod);
                    // When the current period is the earliest one, there is no earlier period to
                    // step back to.
                    if (index > 0)
                    {
                        startDate = allPeriods[index - 1].StartDate;
                        endDate = allPeriods[index - 1].EndDate;
                    }
                    else
                    {
                        // Falls back to the previous calendar month: the day before the first of
                        // this month, then the first of that month.
                        endDate = new DateTime(today.Year, today.Month, 1).AddDays(-1);
                        startDate = new DateTime(endDate.Year, endDate.Month, 1);
                    }
                }
                else
                {
                    // With no periods defined at all, the same calendar fallback applies.
                    endDate = new DateTime(today.Year, today.Month, 1).AddDays(-1);
                    startDate = new DateTime(endDate.Year, endDate.Month, 1);
                }
            }
            else
            {
                // Current running month (default)
                if (currentPeriod != null)
                {
                    // By default the range is the period containing today, or the latest period.
                    startDate = currentPeriod.StartDate;
                    endDate = currentPeriod.EndDate;
                }
                else
                {
                    // With no periods at all, the range is today's calendar month.
                    startDate = new DateTime(today.Year, today.Month, 1);
                    endDate = startDate.AddMonths(1).AddDays(-1);
                }
            }

            // Writes the resolved range and the inputs to the console so the chosen month can be
            // checked afterwards.
            Console.WriteLine($"[MonthEndStatements] RESOLVED RANGE: {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd} (SelectedMonth: '{request.SelectedMonth}', IsPreviousMonth: {request.IsPreviousMonth})");
            
            // These counts and the per-customer details make up the response. Each customer adds
            // one to exactly one count.
            int sentCount = 0;
            int failedCount = 0;
            var details = new List<object>();

            // Customers are handled one at a time. Duplicate ids in the request are processed,
            // emailed and logged again.
            foreach (var customerId in request.CustomerIds)
            {
                // Each customer is loaded with its email list so the checks below can read it.
                var customer = await _context.CustomerAccounts
                    .Include(c => c.Emails)
                    .FirstOrDefaultAsync(c => c.CustomerAccountId == customerId);

                // Both a missing customer and an empty email list are logged as failures without
                // any PDFs being generated.
                if (customer == null || !customer.Emails.Any())
                {
                    failedCount++;
                    var failedCustName = customer != null ? customer.CustomerName : "Unknown Customer";
                    var failedReason = customer == null ? "Customer not found." : "No email address configured on account.";
                    // The row is only added to the context here. It reaches the database at the
                    // single save after the loop.
                    var failLog = new StatementLog
                    {
                        CustomerAccountId = customerId,
                        DateSent = DateTime.Now,
                        SentByUserId = userId,
                        TotalOutstanding = 0,
                        InvoicesAttachedCount = 0,
                        StatusMessage = "Failed: " + failedReason
                    };
                    _context.StatementLogs.Add(failLog);
                    details.Add(new { CustomerId = customerId, CustomerName = failedCustName, Success = false, Reason = failedReason });
                    continue;
                }

                // Anything that throws from here on becomes a failed log row, and the loop goes on
                // to the next customer.
                try
                {
                    // 1. Generate customer statement PDF attachment
                    var attachments = new List<(string FileName, byte[] Content)>();
                    
                    // Called without the flag arguments, so the service's default options apply.
                    var statementData = await _reportingService.GetStatementAsync(customerId, startDate, endDate);
                    var stmtBytes = await _pdfService.GenerateStatementPdfAsync(customerId, startDate, endDate, statementData);
                    // The customer name goes into the attachment file name as it is.
                    attachments.Add(($"Statement_{customer.CustomerName}_{endDate:yyyyMMdd}.pdf", stmtBytes));

                    // 2. Fetch all open documents in the statement from the backend DB
                    // The backend GetStatementAsync filter includes all documents within the period.
                    // We must exclude paid invoices (Invoice/DebitNote without an outstanding unallocated amount).
                    var customerStatementData = statementData.Statements?.FirstOrDefault(s => s.CustomerAccountId == customerId);
                    var documents = new List<CustomerTransaction>();
                    // If the statement data has no block for this customer, only the statement PDF
                    // is attached.
                    if (customerStatementData != null)
                    {
                        // Keeps only lines of the listed document types that point to a document
                        // and still have more than half a cent unallocated, so tiny remainders
                        // count as paid. Distinct means a document is attached once even if it
                        // appears on several lines.
                        var outstandingDocIds = customerStatementData.Lines
                            .Where(l => (l.DocumentType == "Invoice" || l.DocumentType == "DebitNote" || l.DocumentType == "2" || l.DocumentType == "4") && l.DocumentId.HasValue && l.UnallocatedAmount > 0.005m)
                            .Select(l => l.DocumentId!.Value)
                            .Distinct()
                            .ToList();

                        // Loads the transaction rows for those documents, which supply the type
                        // and number used in each file name.
                        documents = await _context.CustomerTransactions
                            .Where(t => outstandingDocIds.Contains(t.DocumentId))
                            .ToListAsync();
                    }

                    foreach (var doc in documents)
                    {
                        // One PDF is rendered per open document. Anything that is not an Invoice
                        // is named DebitNote.
                        var docBytes = await _pdfService.GenerateSalesDocumentPdfAsync(doc.DocumentId);
                        string typeName = doc.DocumentType == SalesDocumentType.Invoice ? "Invoice" : "DebitNote";
                        attachments.Add(($"{typeName}_{doc.DocumentNumber}.pdf", docBytes));
                    }

                    // 3. Send email with attachments
                    var baseUrl = $"{Request.Scheme}://{Request.Host.Value}{Request.PathBase.Value}";
                    // The portal link is built from the incoming request's scheme, host and path
                    // base, so it points at the host the user called.
                    var portalLoginLink = $"{baseUrl}/customer-portal-login.html";

                    // Replaces {CustomerName}, the full month name of the end date and its
                    // four-digit year, then appends the portal paragraph after the replacement.
                    var htmlBody = template.BodyHtml
                        .Replace("{CustomerName}", customer.CustomerName)
                        .Replace("{Month}", endDate.ToString("MMMM"))
                        .Replace("{Year}", endDate.ToString("yyyy"))
                        + $"<br/><br/><p>You can also view your statement history and print documents online on the <a href='{portalLoginLink}'>Customer Portal</a>.</p>";
                    // The subject takes the same placeholders as the body but gets no portal text.
                    var subject = template.Subject
                        .Replace("{CustomerName}", customer.CustomerName)
                        .Replace("{Month}", endDate.ToString("MMMM"))
                        .Replace("{Year}", endDate.ToString("yyyy"));

                    // Dedupe and cleanup recipient emails to avoid sending to duplicate addresses
                    var cleanEmails = customer.Emails!
                        .Select(e => e.EmailAddress)
                        .Where(e => !string.IsNullOrWhiteSpace(e))
                        .Select(e => e.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();

                    // This catches accounts whose email entries are all blank, which the earlier
                    // Any check lets through.
                    if (!cleanEmails.Any())
                    {
                        failedCount++;
                        // Unlike the earlier failure rows, this one records the statement total
                        // and the attachment count, because the PDFs were already built.
                        var failLog = new StatementLog
                        {
                            CustomerAccountId = customerId,
                            DateSent = DateTime.Now,
                            SentByUserId = userId,
                            TotalOutstanding = statementData.BaseTotalDue != 0 ? statementData.BaseTotalDue : statementData.TotalDue,
                            InvoicesAttachedCount = documents.Count,
                            StatusMessage = "Failed: No valid recipient emails found."
                        };
                        _context.StatementLogs.Add(failLog);
                        details.Add(new { CustomerId = customerId, CustomerName = customer.CustomerName, Success = false, Reason = "No valid recipient emails." });
                        continue;
                    }

                    // If sending throws, no success row is written. The catch block logs the
                    // failure instead.
                    await _emailService.SendEmailWithAttachmentsAsync(
                        cleanEmails, 
                        subject,
                        htmlBody, 
                        attachments,
                        null,
                        request.RequestReadReceipt
                    );

                    // Log success
                    var log = new StatementLog
                    {
                        CustomerAccountId = customerId,
                        DateSent = DateTime.Now,
                        SentByUserId = userId,
                        TotalOutstanding = statementData.BaseTotalDue != 0 ? statementData.BaseTotalDue : statementData.TotalDue,
                        InvoicesAttachedCount = documents.Count,
                        StatusMessage = "Sent Successfully"
                    };
                    _context.StatementLogs.Add(log);

                    sentCount++;
                    details.Add(new { CustomerId = customerId, CustomerName = customer.CustomerName, Success = true, Reason = "" });
                }
                catch (Exception ex)
                {
                    // Failures caught here store zero totals whatever was computed before the
                    // exception.
                    var errorLog = new StatementLog
                    {
                        CustomerAccountId = customerId,
                        DateSent = DateTime.Now,
                        SentByUserId = userId,
                        TotalOutstanding = 0,
                        InvoicesAttachedCount = 0,
                        StatusMessage = "Failed: " + ex.Message
                    };
                    _context.StatementLogs.Add(errorLog);

                    failedCount++;
                    // The customer is known to be non-null here, because the null case returned
                    // earlier with continue.
                    details.Add(new { CustomerId = customerId, CustomerName = customer.CustomerName, Success = false, Reason = ex.Message });
                }
            }

            // One save writes every log row added in the loop.
            await _context.SaveChangesAsync();
            return Ok(new { sentCount, failedCount, details });
        }

        /// <summary>
        /// Saves the posted template as given and returns 201.
        /// </summary>
        [HttpPost("Templates")]
        public async Task<IActionResult> CreateTemplate([FromBody] EmailTemplate template)
        {
            if (!ModelState.IsValid) return BadRequest(ModelState);
            
            _context.EmailTemplates.Add(template);
            await _context.SaveChangesAsync();
            // The Location value points at the templates list action.
            return CreatedAtAction(nameof(GetTemplates), new { id = template.TemplateId }, template);
        }

        [HttpPut("Templates/{id}")]
        public async Task<IActionResult> UpdateTemplate(Guid id, [FromBody] EmailTemplate template)
        {
            // The route id must match the body id, so a body cannot be redirected to a different
            // record.
            if (id != template.TemplateId) return BadRequest("ID mismatch");
            if (!ModelState.IsValid) return BadRequest(ModelState);

            var existing = await _context.EmailTemplates.FindAsync(id);
            if (existing == null) return NotFound();

            // Only these four fields are copied. Any other field in the body is ignored.
            existing.TemplateName = template.TemplateName;
            existing.Subject = template.Subject;
            existing.BodyHtml = template.BodyHtml;
            // Setting this to true brings back a soft-deleted template.
            existing.IsActive = template.IsActive;

            await _context.SaveChangesAsync();
            return NoContent();
        }

        /// <summary>
        /// Only marks the template inactive. The row stays, so lookups by key still find it.
        /// </summary>
        [HttpDelete("Templates/{id}")]
        public async Task<IActionResult> DeleteTemplate(Guid id)
        {
            var template = await _context.EmailTemplates.FindAsync(id);
            if (template == null) return NotFound();
            
            // GetTemplates filters on IsActive, so the template vanishes from the list.
            template.IsActive = false; // Soft delete
            await _context.SaveChangesAsync();
            return NoContent();
        }

        /// <summary>
        /// Returns the 100 most recent log rows, newest first.
        /// </summary>
        [HttpGet("Logs")]
        public async Task<IActionResult> GetLogs()
        {
            // The projection turns into one SQL query, and missing customers or senders become
            // "Unknown" and "System".
            var logs = await _context.StatementLogs
                .Include(l => l.Customer)
                .Include(l => l.SentByUser)
                .OrderByDescending(l => l.DateSent)
                .Take(100)
                .Select(l => new 
                {
                    l.LogId,
                    CustomerName = l.Customer != null ? l.Customer.CustomerName : "Unknown",
                    l.DateSent,
                    SentBy = l.SentByUser != null ? l.SentByUser.FullName : "System",
                    l.TotalOutstanding,
                    l.InvoicesAttachedCount,
                    l.StatusMessage
                })
                .ToListAsync();
            // The response holds projected fields only, not the full entities.
            return Ok(logs);
        }
    }
}
