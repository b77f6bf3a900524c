/*
 * Turns an uploaded supplier PDF into suggested purchase fields. ScanPdfAsync copies the stream
 * into memory and has ReadTextLines group the page words into lines. It then searches both the
 * joined text and the separate lines to match a supplier, pick the document type, number, dates,
 * period, currency and rate, and suggest a ledger account and VAT rate. It builds lines through
 * FindAmount and ParseAmount and checks for an existing document with the same number. Its own
 * queries use AsNoTracking and it calls no save.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using UglyToad.PdfPig;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// Reads the text layer of a supplier document PDF with PdfPig and fills the purchase fields
    /// from it. Nothing leaves the server: a scanned image without text gives empty fields.
    /// </summary>
    public class InvoiceOcrService
    {
        private readonly CompanyDbContext _context;
        private readonly ForexService _forexService;

        public InvoiceOcrService(CompanyDbContext context, ForexService forexService)
        {
            _context = context;
            _forexService = forexService;
        }

        /// <summary>
        /// Returned by ScanPdfAsync. Fields that cannot be read stay null, except DocumentDate,
        /// which falls back to today, CurrencyId, which falls back to the home currency, and
        /// DocumentType, which falls back to an invoice.
        /// </summary>
        public class ScannedInvoiceResult
        {
            public PurchaseDocumentType DocumentType { get; set; }
            public Guid? SupplierAccountId { get; set; }
            public string? InvoiceNumber { get; set; }
            /// <summary>
            /// The invoice a credit or debit note refers to; otherwise the document's own number.
            /// </summary>
            public string? OriginalInvoiceNumber { get; set; }
            public DateTime DocumentDate { get; set; }
            public DateTime? DueDate { get; set; }
            /// <summary>
            /// The first period found whose start and end include the document date, or null when
            /// none does.
            /// </summary>
            public Guid? FinancialPeriodId { get; set; }
            public Guid? CurrencyId { get; set; }
            public bool IsHomeCurrency { get; set; }
            /// <summary>
            /// 1 for the home currency; otherwise the forex service's current rate for the document
            /// date.
            /// </summary>
            public decimal SuggestedExchangeRate { get; set; }
            public Guid? DefaultGlAccountId { get; set; }
            public List<ScannedInvoiceLine> Lines { get; set; } = new();
            /// <summary>
            /// Set only when both a supplier and a number were found. Otherwise it stays false
            /// without any lookup.
            /// </summary>
            public bool AlreadyExists { get; set; }
            public string? ExistingDocumentDetails { get; set; }
        }

        /// <summary>
        /// LineTotal includes VAT, as the purchase document takes it.
        /// </summary>
        public class ScannedInvoiceLine
        {
            public Guid? AccountId { get; set; }
            public string Description { get; set; } = string.Empty;
            public decimal Quantity { get; set; }
            public decimal UnitPrice { get; set; }
            public Guid? VatRateId { get; set; }
            public decimal VatAmount { get; set; }
            public decimal LineTotal { get; set; }
        }

        /// <summary>
        /// Matches a signed amount with an optional "R", three-letter code, $, € or £ prefix, and
        /// exactly two final decimals after a dot or comma. Digits may be grouped by spaces or
        /// commas, so "R 1 234.50" and "USD1,234.50" match while "1234" does not.
        /// </summary>
        private const string Amount = @"-?(?:R|[A-Z]{3}|\$|€|£)?\s?-?\d[\d ,]*[.,]\d{2}";
        /// <summary>
        /// Tried in order by TryParseExact with the invariant culture. Month names must therefore
        /// be English, and "03/04/2024" reads day first, as 3 April.
        /// </summary>
        private static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyy/MM/dd", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "d MMMM yyyy", "d MMM yyyy", "dd MMM yyyy", "dd MMMM yyyy" };
        /// <summary>
        /// Captures year-first dates split by - or /, day-first numeric dates split by /, . or -,
        /// and "d Month yyyy" dates. The labels FindDate puts in front use only non-capturing
        /// groups and a lookbehind, so the date is always group 1.
        /// </summary>
        private const string DatePattern = @"(\d{4}[-/]\d{2}[-/]\d{2}|\d{1,2}[/.-]\d{1,2}[/.-]\d{4}|\d{1,2} [A-Za-z]{3,9} \d{4})";

        /// <summary>
        /// supplierId and expectedType, when given, override detection. fileName is used only for
        /// the description of the fallback single line.
        /// </summary>
        public async Task<ScannedInvoiceResult> ScanPdfAsync(Stream stream, string fileName, Guid? supplierId, PurchaseDocumentType? expectedType, CancellationToken ct)
        {
            // PdfPig is given a byte array, so the whole upload is copied into memory first. The
            // copy honours the cancellation token, but the parsing that follows does not.
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms, ct);
            var lines = ReadTextLines(ms.ToArray());
            // The joined text serves searches for a label followed by a value. The separate lines
            // serve the totals and the line table, whose patterns are anchored to a line start or
            // end.
            var text = string.Join("\n", lines);
            var result = new ScannedInvoiceResult();

            // Supplier: the one asked for, else by a VAT number printed on the document, else by
            // the longest supplier name found in the text.
            var suppliers = await _context.SupplierAccounts.AsNoTracking().ToListAsync(ct);
            // Collects word-bounded ten-digit numbers starting with 4. A stored VAT number has its
            // non-digits removed before comparing, so "4123 456 789" on file matches 4123456789 in
            // the text.
            var vatNumbers = Regex.Matches(text, @"\b4\d{9}\b").Select(m => m.Value).ToHashSet();
            // An explicit supplierId wins even over a VAT match; if it matches no account, the VAT
            // and name searches still run. Names of two characters or fewer after trimming are
            // ignored, and the longest matching name wins, so "ABC Supplies" beats "ABC" when both
            // appear.
            var supplier = suppliers.FirstOrDefault(s => supplierId.HasValue && s.SupplierAccountId == supplierId.Value)
                ?? suppliers.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.VatNumber) && vatNumbers.Contains(Regex.Replace(s.VatNumber, @"\D", "")))
                ?? suppliers.Where(s => s.SupplierName.Trim().Length > 2 && text.Contains(s.SupplierName.Trim(), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(s => s.SupplierName.Length).FirstOrDefault();
            result.SupplierAccountId = supplier?.SupplierAccountId;

            // A caller's expectedType wins. Otherwise the phrases are checked in this order, so a
            // credit note that also says "quotation" is still a return. With none of them found,
            // the document is an invoice.
            result.DocumentType = expectedType
                ?? (Regex.IsMatch(text, @"credit\s+note", RegexOptions.IgnoreCase) ? PurchaseDocumentType.ReturnToSupplier
                : Regex.IsMatch(text, @"debit\s+note", RegexOptions.IgnoreCase) ? PurchaseDocumentType.SupplierDebitNote
                : Regex.IsMatch(text, @"\bquot(ation|e)\b", RegexOptions.IgnoreCase) ? PurchaseDocumentType.SupplierQuotation
                : PurchaseDocumentType.SupplierInvoice);

            // Takes the first label such as "Invoice No:" or "Inv #" followed by a token that
            // starts with a letter or digit and may contain - and /. For "Invoice No:
            // INV-2024/001" the number is INV-2024/001.
            var number = Regex.Match(text, @"(?:invoice|credit note|debit note|quotation|quote|document|inv)\s*(?:no\.?|number|#)\s*[:#]?\s*([A-Za-z0-9][A-Za-z0-9\-/]*)", RegexOptions.IgnoreCase);
            result.InvoiceNumber = number.Success ? number.Groups[1].Value : null;
            var original = Regex.Match(text, @"(?:original invoice|invoice ref(?:erence)?)\s*(?:no\.?|number|#)?\s*[:#]?\s*([A-Za-z0-9][A-Za-z0-9\-/]*)", RegexOptions.IgnoreCase);
            // With no original-invoice reference printed, the document's own number is used.
            // OriginalInvoiceNumber is therefore null only when no number was found at all.
            result.OriginalInvoiceNumber = original.Success ? original.Groups[1].Value : result.InvoiceNumber;

            // The lookbehind rejects a "date" preceded by "due" and up to three spaces. "Due Date:
            // 30/04/2024" therefore does not become the document date, while "Invoice Date:
            // 01/04/2024" does. With no match, the server's current date is used.
            result.DocumentDate = FindDate(text, @"(?<!due\s{0,3})(?:invoice\s+|document\s+|tax point\s+)?date") ?? DateTime.Today;
            // Bare "due" also counts, so "Payment due 30/04/2024" is read. Without any printed due
            // date, the supplier's Terms are added as days: 30 after 1 April gives 1 May. With no
            // supplier or zero terms, it stays null.
            result.DueDate = FindDate(text, @"(?:due date|payment due|due)")
                ?? (supplier != null && supplier.Terms > 0 ? result.DocumentDate.AddDays(supplier.Terms) : null);
            // No ordering is applied, so if periods overlap, the one the database returns first is
            // used.
            result.FinancialPeriodId = (await _context.FinancialPeriods.AsNoTracking()
                .FirstOrDefaultAsync(p => p.StartDate <= result.DocumentDate && p.EndDate >= result.DocumentDate, ct))?.FinancialPeriodId;

            // Currency: the first known currency code printed, else the supplier's default, else home.
            var home = await _forexService.GetHomeCurrencyAsync();
            var currencies = await _context.Currencies.AsNoTracking().ToListAsync(ct);
            // Every three-capital-letter word is a candidate, in text order, and the first that is
            // a stored currency code wins. Words like "VAT" or "INV" are passed over unless stored
            // as codes.
            var codes = Regex.Matches(text, @"\b[A-Z]{3}\b").Select(m => m.Value).ToList();
            var currency = codes.Select(c => currencies.FirstOrDefault(x => x.Code == c)).FirstOrDefault(c => c != null)
                ?? currencies.FirstOrDefault(c => c.CurrencyId == supplier?.DefaultCurrencyId) ?? home;
            result.CurrencyId = currency.CurrencyId;
            // A currency flagged IsHome counts as home even when it is not the one
            // GetHomeCurrencyAsync returned.
            result.IsHomeCurrency = currency.IsHome || currency.CurrencyId == home.CurrencyId;
            result.SuggestedExchangeRate = result.IsHomeCurrency ? 1m : await _forexService.GetCurrentRateAsync(currency.CurrencyId, result.DocumentDate);

            // The account: the supplier's default expense account, else the one on its latest invoice.
            result.DefaultGlAccountId = supplier?.DefaultExpenseAccountId
                ?? (supplier == null ? null : await _context.SupplierTransactionLines.AsNoTracking()
                    .Where(l => l.Document.SupplierAccountId == supplier.SupplierAccountId && l.Document.DocumentType == PurchaseDocumentType.SupplierInvoice && l.GlAccountId != null)
                    .OrderByDescending(l => l.Document.DocumentDate).Select(l => l.GlAccountId).FirstOrDefaultAsync(ct));

            // VAT applies when the document prints a VAT amount above zero; the rate is the one in
            // force on the document date.
            var subTotal = FindAmount(lines, @"^sub\s*-?\s*total");
            // FindAmount keeps the last matching line. When a VAT line appears twice, the lower
            // one on the page counts.
            var vatTotal = FindAmount(lines, @"^(?:total\s+)?vat\b");
            // Accepts "Total", "Grand Total", "Invoice Total", "Total Due", "Total Amount" and
            // "Total incl." at a line start. Because of the ^ anchor, "Sub Total" lines do not
            // match here.
            var grandTotal = FindAmount(lines, @"^(?:grand\s+|invoice\s+)?total(?:\s+(?:due|amount|incl\.?))?\b");
            // A rate is looked up only when a VAT total above zero was read. Rates above 0% that
            // started on or before the document date are fetched, those ended before it are
            // dropped in memory, and the latest start wins. Without a rate, table lines get zero
            // VAT.
            var vatRate = (vatTotal ?? 0) > 0
                ? (await _context.VatRates.AsNoTracking().Where(v => v.Percentage > 0 && v.StartDate <= result.DocumentDate).ToListAsync(ct))
                    .Where(v => v.EndDate == null || v.EndDate >= result.DocumentDate).OrderByDescending(v => v.StartDate).FirstOrDefault()
                : null;

            // A line reads "description quantity unit-price amount", the amount being quantity
            // times price, without or with VAT.
            var lineRegex = new Regex($@"^(?<d>.*?[A-Za-z].*?)\s+(?<q>\d+(?:[.,]\d+)?)\s+(?<p>{Amount})\s+(?<t>{Amount})$");
            foreach (var line in lines)
            {
                var m = lineRegex.Match(line);
                // Skips lines that do not fit the pattern, and rows whose description starts with
                // sub total, total or vat, so summary rows are not taken as items.
                if (!m.Success || Regex.IsMatch(m.Groups["d"].Value, @"^(sub\s*-?\s*total|total|vat)\b", RegexOptions.IgnoreCase)) continue;
                decimal qty = ParseAmount(m.Groups["q"].Value), price = ParseAmount(m.Groups["p"].Value), amount = ParseAmount(m.Groups["t"].Value);
                decimal pct = vatRate?.Percentage ?? 0m;
                // Inclusive pricing needs an amount within 5 cents of quantity × price × (1 +
                // rate) but not within 5 cents of quantity × price. At 15%, 2 × 50.00 is
                // VAT-inclusive with 115.00 and exclusive with 100.00.
                bool inclusive = pct > 0 && Math.Abs(qty * price * (1 + pct / 100m) - amount) <= 0.05m && Math.Abs(qty * price - amount) > 0.05m;
                // A line whose amount fits neither reading within 5 cents is dropped as not an
                // item line.
                if (!inclusive && Math.Abs(qty * price - amount) > 0.05m) continue;
                // Inclusive: 115.00 / 1.15 gives 100.00 net. The VAT is then taken as the
                // remainder, 15.00, so net plus VAT equals the printed amount exactly.
                decimal net = inclusive ? Math.Round(amount / (1 + pct / 100m), 2) : amount;
                // Exclusive: 100.00 at 15% gives 15.00. Math.Round here rounds a half cent to the
                // even digit.
                decimal vat = inclusive ? amount - net : Math.Round(net * pct / 100m, 2);
                result.Lines.Add(new ScannedInvoiceLine
                {
                    Description = m.Groups["d"].Value.Trim(),
                    Quantity = qty,
                    UnitPrice = price,
                    VatRateId = vatRate?.VatRateId,
                    VatAmount = vat,
                    LineTotal = net + vat
                });
            }

            // Without a readable line table, the printed totals make one line.
            if (result.Lines.Count == 0 && (grandTotal ?? subTotal) is decimal total)
            {
                // The printed VAT total is used as is, or zero when no VAT line was read.
                decimal vat = vatTotal ?? 0m;
                // Gross is the grand total when read, else subtotal plus VAT. A subtotal of
                // 1000.00 with VAT of 150.00 gives 1150.00, split as unit price 1000.00 and VAT
                // 150.00.
                decimal gross = grandTotal ?? total + vat;
                // The description is the supplier name, or the file name without its extension,
                // plus the number. Trim removes the trailing space when no number was found.
                result.Lines.Add(new ScannedInvoiceLine
                {
                    Description = $"{supplier?.SupplierName ?? Path.GetFileNameWithoutExtension(fileName)} {result.InvoiceNumber}".Trim(),
                    Quantity = 1,
                    UnitPrice = gross - vat,
                    VatRateId = vatRate?.VatRateId,
                    VatAmount = vat,
                    LineTotal = gross
                });
            }

            // Compares case-insensitively against the document numbers and references of the same
            // supplier and document type, ignoring voided documents.
            if (supplier != null && !string.IsNullOrWhiteSpace(result.InvoiceNumber))
            {
                var no = result.InvoiceNumber.ToLower();
                var existing = await _context.SupplierTransactions.AsNoTracking()
                    .Where(t => t.SupplierAccountId == supplier.SupplierAccountId && t.DocumentType == result.DocumentType && t.Status != PurchaseDocumentStatus.Void
                        && (t.DocumentNumber.ToLower() == no || (t.Reference != null && t.Reference.ToLower() == no)))
                    .FirstOrDefaultAsync(ct);
                result.AlreadyExists = existing != null;
                if (existing != null)
                    result.ExistingDocumentDetails = $"{result.DocumentType} '{result.InvoiceNumber}' already exists for {supplier.SupplierName} as {existing.DocumentNumber} ({existing.Status}, {existing.DocumentDate:yyyy-MM-dd}).";
            }

            return result;
        }

        /// <summary>
        /// The page words grouped into text lines, top to bottom and left to right.
        /// </summary>
        private static List<string> ReadTextLines(byte[] pdf)
        {
            // Each page's lines are appended after those of the page before.
            var lines = new List<string>();
            using var document = PdfDocument.Open(pdf);
            foreach (var page in document.GetPages())
            {
                // Words are grouped by bottom edge ÷ 3, rounded. Bottoms 701.0 and 702.9 share key
                // 234 and one line, while 704.0 gets key 235. Keys are sorted descending because
                // PDF y grows upwards. Blank lines are dropped.
                lines.AddRange(page.GetWords()
                    .GroupBy(w => Math.Round(w.BoundingBox.Bottom / 3))
                    .OrderByDescending(g => g.Key)
                    .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)).Trim())
                    .Where(l => l.Length > 0));
            }
            return lines;
        }

        /// <summary>
        /// Walks the label matches in text order and returns the first capture that parses.
        /// "5-3-2024" fits DatePattern but none of the formats, so the search moves on to the next
        /// match.
        /// </summary>
        private static DateTime? FindDate(string text, string label)
        {
            foreach (Match m in Regex.Matches(text, label + @"\s*[:.]?\s*" + DatePattern, RegexOptions.IgnoreCase))
            {
                if (DateTime.TryParseExact(m.Groups[1].Value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    return d;
            }
            return null;
        }

        private static decimal? FindAmount(List<string> lines, string label)
        {
            // A line matches when the label is followed later by an amount that ends the line. The
            // last matching line wins, and null means no line matched.
            var m = lines.Select(l => Regex.Match(l, label + $@".*?({Amount})\s*$", RegexOptions.IgnoreCase)).LastOrDefault(x => x.Success);
            return m == null ? null : ParseAmount(m.Groups[1].Value);
        }

        /// <summary>
        /// "R 1 234,50", "1,234.50" and "$1234.50" all give 1234.50: a comma followed by two
        /// final digits is the decimal sign, other commas and spaces group thousands.
        /// </summary>
        private static decimal ParseAmount(string value)
        {
            // Keeps only digits, commas, dots and minus signs, which also drops prefixes such as R
            // or USD.
            var s = Regex.Replace(value, @"[^\d,.\-]", "");
            // A comma is read as the decimal sign only before exactly two final digits and with no
            // dot present. "1234,50" becomes 1234.50.
            if (Regex.IsMatch(s, @",\d{2}$") && !s.Contains('.')) s = s.Replace(",", ".");
            // Remaining commas are removed as group separators. A string left with two dots or a
            // minus inside the number makes decimal.Parse throw FormatException.
            return decimal.Parse(s.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture);
        }
    }
}
