/*
 * Builds a transaction totals report by loading customer documents, supplier documents, posted
 * cash book transactions and posted journals for an optional financial period and date window, and
 * turning each record into one TransactionTotalItemDto row. A journal already linked from a loaded
 * customer, supplier or cash book record is skipped, so the same posting is not reported twice.
 * The journals that remain are classified from their lines as customer, supplier, cash book or
 * plain GL entries. A normalised transaction type code then filters the rows, which are returned
 * grouped by TransactionType with per-group totals and also as one flat sorted list with grand
 * totals.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService
{
    /// <summary>
    /// Every parameter is optional: a null or empty periodId means no period, a null date leaves
    /// that side of the window open, and a null transactionType becomes ALL. The method only reads
    /// through _context and writes nothing.
    /// </summary>
    public async Task<TransactionTotalsReportDto> GetTransactionTotalsReportAsync(
        DateTime? fromDate,
        DateTime? toDate,
        Guid? periodId,
        string? transactionType)
    {
        FinancialPeriod? period = null;

        // Guid.Empty counts as no period. An id that matches no row also leaves period null, so
        // the report then filters by dates only and shows no period name.
        if (periodId.HasValue && periodId.Value != Guid.Empty)
        {
            period = await _context.FinancialPeriods
                .Include(p => p.FinancialYear)
                .FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId.Value);
        }

        DateTime start;
        DateTime end;

        string periodName = "";
        if (period != null)
        {
            periodName = $"{period.PeriodName} ({period.FinancialYear?.YearName})".Trim();
            // An explicit date overrides the period's own bound. The customer and supplier queries
            // still require the period id as well, so an earlier fromDate widens start without
            // pulling in documents from other periods.
            start = fromDate ?? period.StartDate;
            end = toDate ?? period.EndDate;
        }
        else
        {
            // MinValue and MaxValue mark open ends. In this branch the queries below apply a bound
            // only when the caller supplied that date, so these markers never reach a query.
            start = fromDate ?? DateTime.MinValue;
            end = toDate ?? DateTime.MaxValue;
        }

        // The open-end markers are left as they are. For end this guard is required, because
        // MaxValue.Date.AddDays(1) would throw ArgumentOutOfRangeException.
        if (start != DateTime.MinValue)
        {
            start = start.Date;
        }

        if (end != DateTime.MaxValue)
        {
            // This makes the last day inclusive. A toDate of 14:00 on the 31st becomes
            // 23:59:59.9999999 on the 31st, so a document stamped later that day still passes the
            // <= end test.
            end = end.Date.AddDays(1).AddTicks(-1);
        }

        List<string> filterParts = new();
        if (!string.IsNullOrEmpty(periodName))
            filterParts.Add($"Period: {periodName}");

        // The summary echoes the caller's raw dates, not the normalised start and end. It adds no
        // date text when only the period's bounds apply.
        if (fromDate.HasValue && toDate.HasValue)
            filterParts.Add($"Dates: {fromDate.Value:yyyy-MM-dd} to {toDate.Value:yyyy-MM-dd}");
        else if (fromDate.HasValue)
            filterParts.Add($"From: {fromDate.Value:yyyy-MM-dd}");
        else if (toDate.HasValue)
            filterParts.Add($"To: {toDate.Value:yyyy-MM-dd}");

        // Case, spaces and hyphens are folded away before alias matching. For example, " supplier
        // credit-notes" becomes "SUPPLIER_CREDIT_NOTES" here and "SUPPLIER_CREDIT_NOTE" below. A
        // value matching none of the codes tested in the row filter yields an empty report.
        string normType = (transactionType ?? "ALL").Trim().ToUpperInvariant().Replace(" ", "_").Replace("-", "_");
        
        // Plural and alternative spellings collapse onto the single codes the row filter tests.
        // ALL, AR_ALL and AP_ALL pass through unchanged.
        if (normType == "GL" || normType == "GENERAL_LEDGER") normType = "GL_ALL";
        if (normType == "JOURNAL" || normType == "JOURNALS" || normType == "GL_JOURNALS") normType = "GL_JOURNAL";
        if (normType == "CASH_BOOK" || normType == "BANK") normType = "CASHBOOK";
        if (normType == "CUSTOMER_CREDIT_NOTES") normType = "CUSTOMER_CREDIT_NOTE";
        if (normType == "CUSTOMER_DEBIT_NOTES") normType = "CUSTOMER_DEBIT_NOTE";
        if (normType == "CUSTOMER_INVOICES") normType = "CUSTOMER_INVOICE";
        if (normType == "CUSTOMER_RECEIPTS") normType = "CUSTOMER_RECEIPT";
        if (normType == "SUPPLIER_INVOICES") normType = "SUPPLIER_INVOICE";
        if (normType == "SUPPLIER_CREDIT_NOTES" || normType == "RETURN_TO_SUPPLIER") normType = "SUPPLIER_CREDIT_NOTE";
        if (normType == "SUPPLIER_DEBIT_NOTES") normType = "SUPPLIER_DEBIT_NOTE";
        if (normType == "SUPPLIER_PAYMENTS") normType = "SUPPLIER_PAYMENT";

        var rawRows = new List<TransactionTotalItemDto>();

        // Both name tables are loaded whole, once per call. They act as a fallback when a
        // document's navigation property is null, and they are the only name source for journal
        // lines, which carry just the account id.
        var customerNames = await _context.CustomerAccounts
            .Select(c => new { c.CustomerAccountId, c.CustomerName })
            .ToDictionaryAsync(c => c.CustomerAccountId, c => c.CustomerName);

        var supplierNames = await _context.SupplierAccounts
            .Select(s => new { s.SupplierAccountId, s.SupplierName })
            .ToDictionaryAsync(s => s.SupplierAccountId, s => s.SupplierName);

        // Holds the journal ids that loaded subledger records say they posted. Only records that
        // passed this call's filters add ids, so a journal is skipped only when its source record
        // is in this result set too.
        var consumedJournalIds = new HashSet<Guid>();

        // 1. AR - CUSTOMER TRANSACTIONS
        var customerQuery = _context.CustomerTransactions
            .Include(c => c.Customer)
            .Include(c => c.FinancialPeriod)
            .Where(c => c.Status != SalesDocumentStatus.Void && c.Status != SalesDocumentStatus.Cancelled);

        // With a period, the period id is always required. Dates narrow it further only when the
        // caller passed at least one of them, and start and end then already hold the period
        // bounds for any side not given.
        if (period != null)
        {
            if (fromDate.HasValue || toDate.HasValue)
            {
                customerQuery = customerQuery.Where(c => c.FinancialPeriodId == period.FinancialPeriodId && 
                                                         c.DocumentDate >= start && 
                                                         c.DocumentDate <= end);
            }
            else
            {
                customerQuery = customerQuery.Where(c => c.FinancialPeriodId == period.FinancialPeriodId);
            }
        }
        else
        {
            // Without a period, each bound is applied only if the caller gave it, so a null date
            // leaves that side unbounded.
            if (fromDate.HasValue)
                customerQuery = customerQuery.Where(c => c.DocumentDate >= start);
            if (toDate.HasValue)
                customerQuery = customerQuery.Where(c => c.DocumentDate <= end);
        }

        var customers = await customerQuery.ToListAsync();
        foreach (var c in customers)
        {
            // Recording the journal here lets the journal pass skip it, because this document
            // already stands for that posting.
            if (c.PostedJournalId.HasValue)
                consumedJournalIds.Add(c.PostedJournalId.Value);

            bool isCreditNote = c.DocumentType == SalesDocumentType.CreditNote;
            bool isReceipt = c.DocumentType == SalesDocumentType.Receipt;
            // Only credit notes flip the amount columns. A credit note with TotalNet 100, TotalVat
            // 15 and TotalGross 115 gives Excl -100, Vat -15 and Incl -115, while Debit stays 0
            // and Credit 115.
            decimal sign = isCreditNote ? -1m : 1m;

            string trType = c.DocumentType switch
            {
                SalesDocumentType.Invoice => "Customer Invoice",
                SalesDocumentType.CreditNote => "Customer Credit Note",
                SalesDocumentType.DebitNote => "Customer Debit Note",
                SalesDocumentType.Receipt => "Customer Receipt",
                _ => c.DocumentType.ToString()
            };

            // The name comes from the loaded Customer first, then the preloaded dictionary, then
            // the literal "Customer".
            string accName = c.Customer?.CustomerName ?? (customerNames.TryGetValue(c.CustomerAccountId, out var cn) ? cn : "Customer");
            
            // Debit and Credit are never negative. Receipts and credit notes go on the credit side
            // and every other document type on the debit side, so a receipt shows a positive Incl
            // but a credit amount.
            decimal rowDebit = (isCreditNote || isReceipt) ? 0m : c.TotalGross;
            decimal rowCredit = (isCreditNote || isReceipt) ? c.TotalGross : 0m;

            rawRows.Add(new TransactionTotalItemDto
            {
                TransactionType = trType,
                TransactionNumber = c.DocumentNumber,
                AccountCode = "",
                AccountName = accName,
                Account = accName,
                TransactionDescription = !string.IsNullOrWhiteSpace(c.Description) ? c.Description : (!string.IsNullOrWhiteSpace(c.Reference) ? c.Reference : trType),
                Date = c.DocumentDate,
                Excl = sign * c.TotalNet,
                Vat = sign * c.TotalVat,
                Incl = sign * c.TotalGross,
                Debit = rowDebit,
                Credit = rowCredit,
                Reference = c.Reference,
                Status = c.Status.ToString()
            });
        }

        // 2. AP - SUPPLIER TRANSACTIONS
        var supplierQuery = _context.SupplierTransactions
            .Include(s => s.Supplier)
            .Include(s => s.FinancialPeriod)
            .Where(s => s.Status != PurchaseDocumentStatus.Void && s.Status != PurchaseDocumentStatus.Cancelled);

        if (period != null)
        {
            if (fromDate.HasValue || toDate.HasValue)
            {
                supplierQuery = supplierQuery.Where(s => s.FinancialPeriodId == period.FinancialPeriodId && 
                                                         s.DocumentDate >= start && 
                                                         s.DocumentDate <= end);
            }
            else
            {
                supplierQuery = supplierQuery.Where(s => s.FinancialPeriodId == period.FinancialPeriodId);
            }
        }
        else
        {
            if (fromDate.HasValue)
                supplierQuery = supplierQuery.Where(s => s.DocumentDate >= start);
            if (toDate.HasValue)
                supplierQuery = supplierQuery.Where(s => s.DocumentDate <= end);
        }

        var suppliers = await supplierQuery.ToListAsync();
        foreach (var s in suppliers)
        {
            if (s.PostedJournalId.HasValue)
                consumedJournalIds.Add(s.PostedJournalId.Value);

            // Only ReturnToSupplier negates Excl, Vat and Incl. Payments and debit notes keep
            // positive amounts.
            bool isCreditOrReturn = (s.DocumentType == PurchaseDocumentType.ReturnToSupplier);
            decimal sign = isCreditOrReturn ? -1m : 1m;

            string trType = s.DocumentType switch
            {
                PurchaseDocumentType.SupplierInvoice => "Supplier Invoice",
                PurchaseDocumentType.ReturnToSupplier => "Supplier Credit Note",
                PurchaseDocumentType.SupplierDebitNote => "Supplier Debit Note",
                PurchaseDocumentType.SupplierPayment => "Supplier Payment",
                _ => s.DocumentType.ToString()
            };

            string accName = s.Supplier?.SupplierName ?? (supplierNames.TryGetValue(s.SupplierAccountId, out var sn) ? sn : "Supplier");

            // The sides mirror the customer block: supplier invoices are credits and every other
            // supplier type, including payments and returns, is a debit of TotalGross.
            decimal rowDebit = (s.DocumentType == PurchaseDocumentType.SupplierInvoice) ? 0m : s.TotalGross;
            decimal rowCredit = (s.DocumentType == PurchaseDocumentType.SupplierInvoice) ? s.TotalGross : 0m;

            rawRows.Add(new TransactionTotalItemDto
            {
                TransactionType = trType,
                TransactionNumber = s.DocumentNumber,
                AccountCode = "",
                AccountName = accName,
                Account = accName,
                TransactionDescription = !string.IsNullOrWhiteSpace(s.Reference) ? s.Reference : trType,
                Date = s.DocumentDate,
                Excl = sign * s.TotalNet,
                Vat = sign * s.TotalVat,
                Incl = sign * s.TotalGross,
                Debit = rowDebit,
                Credit = rowCredit,
                Reference = s.Reference,
                Status = s.Status.ToString()
            });
        }

        // 3. CASH BOOK TRANSACTIONS
        var cashQuery = _context.CashBankTransactions
            .Include(b => b.BankAccount)
            .Include(b => b.Lines)
            .Where(b => b.IsPosted);

        // Cash book rows are matched to a period by TransactionDate alone, since no period id is
        // tested. With a period and no dates, end already holds the period's end date extended to
        // the end of that day.
        if (period != null)
        {
            if (fromDate.HasValue || toDate.HasValue)
            {
                cashQuery = cashQuery.Where(b => b.TransactionDate >= period.StartDate && 
                                                 b.TransactionDate <= period.EndDate && 
                                                 b.TransactionDate >= start && 
                                                 b.TransactionDate <= end);
            }
            else
            {
                cashQuery = cashQuery.Where(b => b.TransactionDate >= period.StartDate && 
                                                 b.TransactionDate <= end);
            }
        }
        else
        {
            if (fromDate.HasValue)
                cashQuery = cashQuery.Where(b => b.TransactionDate >= start);
            if (toDate.HasValue)
                cashQuery = cashQuery.Where(b => b.TransactionDate <= end);
        }

        var banks = await cashQuery.ToListAsync();
        foreach (var b in banks)
        {
            if (b.LinkedJournalId.HasValue)
                consumedJournalIds.Add(b.LinkedJournalId.Value);

            // Excl takes the summed line NetAmount and Vat takes the summed line VatAmount. With
            // no lines, the VAT sum is zero, so Excl falls back to the whole TotalAmount.
            decimal netAmt = b.Lines.Sum(l => l.VatAmount);
            decimal grossAmt = b.TotalAmount;
            decimal totalVat = b.Lines.Any() ? b.Lines.Sum(l => l.NetAmount) : (grossAmt - netAmt);
            string account = b.BankAccount != null ? $"{b.BankAccount.AccountNumber} - {b.BankAccount.AccountName}" : "Bank Account";

            // The sign of TotalAmount picks the side. Zero counts as a debit of 0, and a negative
            // total becomes a positive credit.
            decimal debit = grossAmt >= 0 ? Math.Abs(grossAmt) : 0m;
            decimal credit = grossAmt < 0 ? Math.Abs(grossAmt) : 0m;

            rawRows.Add(new TransactionTotalItemDto
            {
                TransactionType = "Cash Book",
                TransactionNumber = string.IsNullOrWhiteSpace(b.Reference) ? $"CB-{b.TransactionId.ToString().Substring(0, 8).ToUpper()}" : b.Reference,
                AccountCode = b.BankAccount?.AccountNumber ?? "",
                AccountName = b.BankAccount?.AccountName ?? "Bank Account",
                Account = account,
                TransactionDescription = !string.IsNullOrWhiteSpace(b.BankDescription) ? b.BankDescription : (!string.IsNullOrWhiteSpace(b.Reference) ? b.Reference : "Cash Book Transaction"),
                Date = b.TransactionDate,
                Excl = totalVat,
                Vat = netAmt,
                Incl = grossAmt,
                Debit = debit,
                Credit = credit,
                Reference = b.Reference,
                Status = "Posted"
            });
        }

        // 4. GL JOURNAL ENTRIES
        var journalsQuery = _context.JournalEntries
            .Include(j => j.Lines)
            .ThenInclude(l => l.Account)
            .Where(j => j.IsPosted);

        if (period != null)
        {
            if (fromDate.HasValue || toDate.HasValue)
            {
                // A journal counts as in the period if it carries the period id or is dated inside
                // the period's own start and end. The caller's dates then narrow that set further.
                journalsQuery = journalsQuery.Where(j => 
                    // Entries tagged with this period or dated within its range
                    (j.FinancialPeriodId == period.FinancialPeriodId || (j.JournalDate >= period.StartDate && j.JournalDate <= period.EndDate)) && 
                    j.JournalDate >= start && 
                    j.JournalDate <= end);
            }
            else
            {
                journalsQuery = journalsQuery.Where(j => 
                    j.FinancialPeriodId == period.FinancialPeriodId || (j.JournalDate >= period.StartDate && j.JournalDate <= period.EndDate));
            }
        }
        else
        {
            if (fromDate.HasValue)
                journalsQuery = journalsQuery.Where(j => j.JournalDate >= start);
            if (toDate.HasValue)
                journalsQuery = journalsQuery.Where(j => j.JournalDate <= end);
        }


        var journals = await journalsQuery.ToListAsync();
        foreach (var j in journals)
        {
            // Skipping these journals stops a subledger document and its posted journal from both
            // appearing as rows.
            if (consumedJournalIds.Contains(j.JournalId))
                continue;

            var lines = j.Lines;

            // AR Subledger lines
            var arLines = lines.Where(l => l.CustomerAccountId.HasValue || l.Account?.AccountNumber == "1230" || l.Account?.AccountNumber == "1200").ToList();
            // AP Subledger lines
            var apLines = lines.Where(l => l.SupplierAccountId.HasValue || l.Account?.AccountNumber == "2100").ToList();
            // CB Subledger lines
            var cbLines = lines.Where(l => l.Account != null && (l.Account.IsBankAccount || (l.Account.AccountNumber != null && (l.Account.AccountNumber.StartsWith("BNK") || l.Account.AccountNumber.StartsWith("100"))))).ToList();

            // A blank reference falls back to "JRN-" plus the first eight hex digits of the
            // journal Guid in upper case.
            string docNumber = string.IsNullOrWhiteSpace(j.Reference) ? $"JRN-{j.JournalId.ToString().Substring(0, 8).ToUpper()}" : j.Reference;
            string doc = j.Description ?? "";
            DateTime jDate = j.JournalDate;

            if (arLines.Any())
            {
                var l_main = arLines[0];
                string customerName = "Customer";
                // The first customer line drives the whole row. A line matched only by account
                // number has no CustomerAccountId, so its name stays "Customer" and its
                // AccountCode is empty.
                if (l_main.CustomerAccountId.HasValue && customerNames.TryGetValue(l_main.CustomerAccountId.Value, out var cName))
                    customerName = cName;

                string narrationSearch = $"{doc} {docNumber} {l_main.Narration}".ToLowerInvariant();
                // Classification works on keywords. The text searched joins the description,
                // document number and first-line narration, all lower-cased. A credited first line
                // reading "payment received" becomes a receipt, while "return" on a credited line
                // makes it a credit note. The test for "crn" matches that substring anywhere in
                // the text.
                bool isCreditNote = narrationSearch.Contains("credit note") || narrationSearch.Contains("crn") || (l_main.Credit > 0 && (narrationSearch.Contains("credit") || narrationSearch.Contains("return")));
                bool isReceipt = l_main.Credit > 0 && !isCreditNote;
                bool isDebitNote = narrationSearch.Contains("debit note") || narrationSearch.Contains("drn");

                // The debit-note test is reached only when the journal is neither a credit note
                // nor a receipt. Otherwise the row defaults to an invoice.
                string trType = isCreditNote ? "Customer Credit Note" : (isReceipt ? "Customer Receipt" : (isDebitNote ? "Customer Debit Note" : "Customer Invoice"));
                decimal sign = isCreditNote ? -1m : 1m;

                // Credit-side types take the line's credit and debit-side types its debit. Each
                // falls back to the other side when its preferred side is zero.
                decimal totalInv = (isReceipt || isCreditNote) ? (l_main.Credit > 0 ? l_main.Credit : l_main.Debit) : (l_main.Debit > 0 ? l_main.Debit : l_main.Credit);

                var vatLines = lines.Where(l => l.Account?.AccountNumber == "2150" || (l.Account?.AccountName != null && l.Account.AccountName.Contains("VAT Output"))).ToList();
                // VAT comes from the matched output-VAT lines as their net credit. When none
                // match, it is the absolute sum of VatAmount over all lines.
                decimal vatAmt = vatLines.Any() ? Math.Abs(vatLines.Sum(l => l.Credit - l.Debit)) : Math.Abs(lines.Sum(l => l.VatAmount));
                if (isReceipt) vatAmt = 0; // Receipts don't track VAT lines in subledger
                
                // Net is the gross minus VAT, taken before the sign is applied. An invoice debited
                // 115 with a 15 credit on the VAT account gives Excl 100, Vat 15 and Incl 115.
                decimal net = Math.Abs(totalInv) - vatAmt;
                // A narration that just repeats the type label is replaced by the journal
                // description, or by the document number when the description is blank.
                string narrative = !string.IsNullOrWhiteSpace(l_main.Narration) && l_main.Narration != trType ? l_main.Narration : (!string.IsNullOrWhiteSpace(doc) ? doc : docNumber);

                decimal debit = l_main.Debit > 0 ? l_main.Debit : 0m;
                decimal credit = l_main.Credit > 0 ? l_main.Credit : 0m;

                rawRows.Add(new TransactionTotalItemDto
                {
                    TransactionType = trType,
                    TransactionNumber = docNumber,
                    AccountCode = l_main.CustomerAccountId?.ToString().Substring(0, 8).ToUpper() ?? "",
                    AccountName = customerName,
                    Account = customerName,
                    TransactionDescription = narrative,
                    Date = jDate,
                    Excl = sign * net,
                    Vat = sign * vatAmt,
                    Incl = sign * totalInv,
                    Debit = debit,
                    Credit = credit,
                    Reference = j.Reference,
                    Status = "Posted"
                });
            }
            else if (apLines.Any())
            {
                var l_main = apLines[0];
                string supplierName = "Supplier";
                if (l_main.SupplierAccountId.HasValue && supplierNames.TryGetValue(l_main.SupplierAccountId.Value, out var sName))
                    supplierName = sName;

                string narrationSearch = $"{doc} {docNumber} {l_main.Narration}".ToLowerInvariant();
                // This mirrors the customer logic with the sides swapped: a debit on the first
                // supplier line means payment or return, and a credit means invoice. "return to
                // supplier" is an explicit credit-note keyword.
                bool isCreditOrReturn = narrationSearch.Contains("credit note") || narrationSearch.Contains("return to supplier") || narrationSearch.Contains("crn") || (l_main.Debit > 0 && (narrationSearch.Contains("credit") || narrationSearch.Contains("return")));
                bool isPayment = l_main.Debit > 0 && !isCreditOrReturn;
                bool isDebitNote = narrationSearch.Contains("debit note");

                string trType = isCreditOrReturn ? "Supplier Credit Note" : (isPayment ? "Supplier Payment" : (isDebitNote ? "Supplier Debit Note" : "Supplier Invoice"));
                decimal sign = isCreditOrReturn ? -1m : 1m;

                // A payment or return prefers the debit amount, and an invoice or debit note
                // prefers the credit amount. Each falls back to the other side when its preferred
                // side is zero.
                decimal totalInv = (isPayment || isCreditOrReturn) ? (l_main.Debit > 0 ? l_main.Debit : l_main.Credit) : (l_main.Credit > 0 ? l_main.Credit : l_main.Debit);

                var vatLines = lines.Where(l => l.Account?.AccountNumber == "2151" || (l.Account?.AccountName != null && l.Account.AccountName.Contains("VAT Input"))).ToList();
                // Input VAT is measured as the net debit on the matched VAT lines, which is the
                // reverse of the customer block. Payments then have their VAT forced to zero.
                decimal vatAmt = vatLines.Any() ? Math.Abs(vatLines.Sum(l => l.Debit - l.Credit)) : Math.Abs(lines.Sum(l => l.VatAmount));
                if (isPayment) vatAmt = 0; // Payments don't track VAT lines in subledger
                
                decimal net = Math.Abs(totalInv) - vatAmt;
                string narrative = !string.IsNullOrWhiteSpace(l_main.Narration) && l_main.Narration != trType ? l_main.Narration : (!string.IsNullOrWhiteSpace(doc) ? doc : docNumber);

                decimal debit = l_main.Debit > 0 ? l_main.Debit : 0m;
                decimal credit = l_main.Credit > 0 ? l_main.Credit : 0m;

                rawRows.Add(new TransactionTotalItemDto
                {
                    TransactionType = trType,
                    TransactionNumber = docNumber,
                    AccountCode = l_main.SupplierAccountId?.ToString().Substring(0, 8).ToUpper() ?? "",
                    AccountName = supplierName,
                    Account = supplierName,
                    TransactionDescription = narrative,
                    Date = jDate,
                    Excl = sign * net,
                    Vat = sign * vatAmt,
                    Incl = sign * totalInv,
                    Debit = debit,
                    Credit = credit,
                    Reference = j.Reference,
                    Status = "Posted"
                });
            }
            else if (cbLines.Any())
            {
                var l_main = cbLines[0];
                string account = l_main.Account != null ? $"{l_main.Account.AccountNumber} - {l_main.Account.AccountName}" : "Bank Account";
                // Gross comes from the first bank line alone. VAT is the absolute VatAmount summed
                // across the whole journal, and Excl is what remains after subtracting it.
                decimal grossAmt = l_main.Debit > 0 ? l_main.Debit : l_main.Credit;
                decimal vatLinesTotal = Math.Abs(lines.Sum(l => l.VatAmount));
                decimal netAmt = grossAmt - vatLinesTotal;
                decimal totalVat = vatLinesTotal;

                decimal debit = l_main.Debit > 0 ? l_main.Debit : 0m;
                decimal credit = l_main.Credit > 0 ? l_main.Credit : 0m;

                rawRows.Add(new TransactionTotalItemDto
                {
                    TransactionType = "Cash Book",
                    TransactionNumber = docNumber,
                    AccountCode = l_main.Account?.AccountNumber ?? "",
                    AccountName = l_main.Account?.AccountName ?? "Bank Account",
                    Account = account,
                    TransactionDescription = !string.IsNullOrWhiteSpace(l_main.Narration) ? l_main.Narration : (!string.IsNullOrWhiteSpace(doc) ? doc : "Cash Book Transaction"),
                    Date = jDate,
                    Excl = netAmt,
                    Vat = totalVat,
                    Incl = grossAmt,
                    Debit = debit,
                    Credit = credit,
                    Reference = j.Reference,
                    Status = "Posted"
                });
            }
            else
            {
                // GL ONLY — any general ledger entries not posted from sales/purchases/cashbook subledgers
                decimal vatAmt = lines.Sum(l => l.VatAmount);
                
                // Debits and credits are totalled separately over all lines, and both totals
                // appear on the row.
                decimal totalDebit = lines.Where(l => l.Debit > 0).Sum(l => l.Debit);
                decimal totalCredit = lines.Where(l => l.Credit > 0).Sum(l => l.Credit);
                // The larger side is used as gross. A balanced journal with 100 debited and 100
                // credited gives Incl 100. Here VAT is the signed VatAmount sum, not its absolute
                // value.
                decimal grossAmt = Math.Max(totalDebit, totalCredit);
                decimal netAmt = grossAmt - vatAmt;

                // The account labels are de-duplicated. With four distinct accounts the display
                // reads as the first label followed by "(+3 accounts)".
                var accList = lines.Where(l => l.Account != null).Select(l => $"{l.Account.AccountNumber} - {l.Account.AccountName}").Distinct().ToList();
                string accountDisplay = accList.Count switch
                {
                    0 => "General Ledger",
                    1 => accList[0],
                    2 => $"{accList[0]}, {accList[1]}",
                    _ => $"{accList[0]} (+{accList.Count - 1} accounts)"
                };

                rawRows.Add(new TransactionTotalItemDto
                {
                    TransactionType = "GL Journal",
                    TransactionNumber = docNumber,
                    AccountCode = lines.FirstOrDefault(l => l.Account != null)?.Account?.AccountNumber ?? "",
                    AccountName = lines.FirstOrDefault(l => l.Account != null)?.Account?.AccountName ?? "General Ledger",
                    Account = accountDisplay,
                    TransactionDescription = !string.IsNullOrWhiteSpace(doc) ? doc : "Journal Entry",
                    Date = jDate,
                    Excl = netAmt,
                    Vat = vatAmt,
                    Incl = grossAmt,
                    Debit = totalDebit,
                    Credit = totalCredit,
                    Reference = j.Reference,
                    Status = "Posted"
                });
            }
        }

        // FINAL FILTER ON ROWS
        var filteredRows = rawRows.Where(r => {
            // ALL keeps every row. Each other code keeps only rows whose TransactionType text
            // matches, so the type labels set above and these comparisons have to stay in step.
            if (normType == "ALL") return true;
            if (normType == "GL_ALL")
            {
                // GL Register shows EXCLUSIVELY General Ledger journals (subledger items appear ONLY in their own registers)
                return r.TransactionType == "GL Journal" || r.TransactionType == "Manual Journal Entry";
            }
            if (normType == "AR_ALL")
                return r.TransactionType.StartsWith("Customer");
            if (normType == "AP_ALL")
                return r.TransactionType.StartsWith("Supplier");
            if (normType == "CASHBOOK")
                return r.TransactionType == "Cash Book" || r.TransactionType == "Receipts" || r.TransactionType == "Payments";
            if (normType == "CUSTOMER_CREDIT_NOTE")
                return r.TransactionType == "Customer Credit Note";
            if (normType == "CUSTOMER_DEBIT_NOTE")
                return r.TransactionType == "Customer Debit Note";
            if (normType == "CUSTOMER_INVOICE")
                return r.TransactionType == "Customer Invoice";
            if (normType == "CUSTOMER_RECEIPT")
                return r.TransactionType == "Customer Receipt";
            if (normType == "SUPPLIER_INVOICE")
                return r.TransactionType == "Supplier Invoice";
            if (normType == "SUPPLIER_CREDIT_NOTE")
                return r.TransactionType == "Supplier Credit Note";
            if (normType == "SUPPLIER_DEBIT_NOTE")
                return r.TransactionType == "Supplier Debit Note";
            if (normType == "SUPPLIER_PAYMENT")
                return r.TransactionType == "Supplier Payment";
            if (normType == "GL_JOURNAL")
                return r.TransactionType == "GL Journal" || r.TransactionType == "Manual Journal Entry";
            // Any code not tested above drops every row.
            return false;
        }).ToList();

        // 5. GROUPING
        var groups = filteredRows
            .GroupBy(r => r.TransactionType)
            .OrderBy(g => GetTransactionSortPriority(g.Key))
            .Select(g => new TransactionTotalGroupDto
            {
                TransactionType = g.Key,
                TotalCount = g.Count(),
                TotalExcl = g.Sum(r => r.Excl),
                TotalVat = g.Sum(r => r.Vat),
                TotalIncl = g.Sum(r => r.Incl),
                TotalDebit = g.Sum(r => r.Debit),
                TotalCredit = g.Sum(r => r.Credit),
                Rows = g.OrderBy(r => r.Date).ThenBy(r => r.TransactionNumber).ToList()
            })
            .ToList();

        // The flat list uses the same ordering as the groups, by the priority from
        // GetTransactionSortPriority, then by date, then by number. It holds the same filtered
        // rows, so the grand totals equal the sums of the group totals.
        var rows = filteredRows
            .OrderBy(r => GetTransactionSortPriority(r.TransactionType))
            .ThenBy(r => r.Date)
            .ThenBy(r => r.TransactionNumber)
            .ToList();

        // The reported range prefers the caller's raw dates, then the period's bounds, then the
        // earliest or latest row date. It is null when there are no rows and no period.
        var report = new TransactionTotalsReportDto
        {
            Title = "Transaction Totals Report",
            FilterSummary = string.Join(" | ", filterParts),
            TransactionTypeFilter = normType,
            FromDate = fromDate ?? (period != null ? period.StartDate : (rows.Any() ? rows.Min(r => r.Date) : (DateTime?)null)),
            ToDate = toDate ?? (period != null ? period.EndDate : (rows.Any() ? rows.Max(r => r.Date) : (DateTime?)null)),
            PeriodName = periodName,
            TotalCount = rows.Count,
            TotalExcl = rows.Sum(r => r.Excl),
            TotalVat = rows.Sum(r => r.Vat),
            TotalIncl = rows.Sum(r => r.Incl),
            TotalDebit = rows.Sum(r => r.Debit),
            TotalCredit = rows.Sum(r => r.Credit),
            Groups = groups,
            Rows = rows
        };

        return report;
    }
}
