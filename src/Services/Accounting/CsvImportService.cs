/*
 * Reads delimited text files of bank statements or supplier invoices, builds a preview of them and
 * turns their rows into draft accounting records. ParseCsvAsync splits a stream into rows of
 * fields, and GeneratePreviewAsync finds the header row in those rows. It then looks up a saved
 * template by a fingerprint of the headers, or else guesses the column positions from words in the
 * headers. The caller passes the parsed rows, the chosen mappings and a header row index to
 * ImportDataAsync. ImportDataAsync converts each later row with TryParseDate and TryParseDecimal
 * and saves bank transactions or supplier invoices through the shared database context. Row
 * indexes count only non-blank lines, because blank lines are dropped while parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// Holds no state of its own apart from the database context, so the same instance can parse,
    /// preview and import in any order. Only the template lookup and ImportDataAsync touch the
    /// database.
    /// </summary>
    public class CsvImportService
    {
        /// <summary>
        /// Used for the template lookup in GeneratePreviewAsync and for every read and write in
        /// ImportDataAsync.
        /// </summary>
        private readonly CompanyDbContext _context;

        public CsvImportService(CompanyDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Builds a key that ignores column order, case and surrounding spaces, so files whose
        /// headers differ only in those ways match the same saved template. For example, ["
        /// Amount", "Date"] and ["date", "AMOUNT"] both give "amount,date". A null or empty list
        /// gives an empty string.
        /// </summary>
        public string GetHeaderFingerprint(List<string> headers)
        {
            if (headers == null || !headers.Any())
            {
                return string.Empty;
            }

            // The names are sorted after they are normalised, which is why column order makes no
            // difference to the key.
            return string.Join(",", headers.Select(h => h.Trim().ToLowerInvariant()).OrderBy(h => h));
        }

        /// <summary>
        /// Splits one line on the delimiter and ignores delimiters that fall between double quotes.
        /// Each double quote only switches the quoted state and is never copied into a field. For
        /// example, with a comma, a line holding "a,b" in quotes, then a comma and c, gives two
        /// fields: a,b and c. Each field is trimmed of spaces and of single quotes at both ends.
        /// The result always has at least one field, even for an empty line.
        /// </summary>
        public string[] ParseCsvLine(string line, char delimiter)
        {
            var fields = new List<string>();
            bool inQuotes = false;
            var current = new StringBuilder();

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\"')
                {
                    // Two quote characters in a row switch the state off and on again, and neither
                    // of them is added to the field.
                    inQuotes = !inQuotes;
                }
                else if (c == delimiter && !inQuotes)
                {
                    fields.Add(current.ToString().Trim().Trim('\"').Trim('\''));
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            // The last field has no delimiter after it, so it is added here once the loop ends.
            fields.Add(current.ToString().Trim().Trim('\"').Trim('\''));
            return fields.ToArray();
        }

        /// <summary>
        /// Reads the whole stream line by line and skips lines that are empty or only whitespace.
        /// The delimiter is the first character of delimiterStr, or a comma when that string is
        /// empty. The stream is left open for the caller.
        /// </summary>
        public async Task<List<string[]>> ParseCsvAsync(Stream stream, string delimiterStr)
        {
            var allLines = new List<string[]>();
            char delimiter = delimiterStr.Length > 0 ? delimiterStr[0] : ',';

            // The true argument lets a byte order mark override UTF-8, and -1 asks for the default
            // buffer size.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, -1, leaveOpen: true))
            {
                bool isFirstLine = true;
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // Delimiter detection runs only when the caller asked for exactly ",", and
                        // only on the first non-blank line. For example, "Date;Amount;Memo,x" has
                        // three semicolons and one comma, so every line is then split on ';'.
                        if (isFirstLine && delimiterStr == ",")
                        {
                            isFirstLine = false;
                            if (line.Contains(";"))
                            {
                                int commaCount = line.Count(c => c == ',');
                                int semicolonCount = line.Count(c => c == ';');
                                if (semicolonCount > commaCount)
                                {
                                    delimiter = ';';
                                }
                            }
                        }

                        var fields = ParseCsvLine(line, delimiter);
                        allLines.Add(fields);
                    }
                }
            }
            return allLines;
        }

        /// <summary>
        /// Returned by GeneratePreviewAsync. When a template matches, the delimiter, header row
        /// index and mappings come from that template. Otherwise they come from detection in this
        /// class.
        /// </summary>
        public class CsvPreviewResult
        {
            public Guid? MatchedTemplateId { get; set; }
            public string? MatchedTemplateName { get; set; }
            /// <summary>
            /// Reports the delimiter. It is not used again by the parsing here.
            /// </summary>
            public string Delimiter { get; set; } = ",";
            /// <summary>
            /// Zero-based index into the rows as parsed, counting only non-blank lines.
            /// </summary>
            public int HeaderRowIndex { get; set; }
            public List<string> Headers { get; set; } = new();
            /// <summary>
            /// Holds at most ten data rows, taken from just after the header row that was detected
            /// or supplied.
            /// </summary>
            public List<List<string>> PreviewRows { get; set; } = new();
            public ColumnMappings SuggestedMappings { get; set; } = new();
            public List<string> ValidationErrors { get; set; } = new();
        }

        /// <summary>
        /// Each column property is a zero-based field index, and null means the column is not
        /// mapped. ImportDataAsync reads only the properties for the chosen import type and keeps
        /// its defaults when an index is past the end of a row. The properties from
        /// TransactionDateColumn to BalanceColumn serve bank imports, and the rest serve supplier
        /// invoice batches.
        /// </summary>
        public class ColumnMappings
        {
            public int? TransactionDateColumn { get; set; }
            public int? DescriptionColumn { get; set; }
            public int? AmountColumn { get; set; }
            public int? BalanceColumn { get; set; }
            public int? InvoiceNumberColumn { get; set; }
            public int? InvoiceDateColumn { get; set; }
            public int? SupplierColumn { get; set; }
            public int? ReferenceColumn { get; set; }
            public int? TotalGrossColumn { get; set; }
            public int? TotalVatColumn { get; set; }
            /// <summary>
            /// Tried first by TryParseDate, before its built-in list of formats.
            /// </summary>
            public string DateFormat { get; set; } = "yyyy-MM-dd";
        }

        /// <summary>
        /// The whole stream is parsed here, but only the header and up to ten rows after it are
        /// returned. A null customDelimiter means a comma with semicolon detection. A null
        /// customHeaderRowIndex means the header row is searched for.
        /// </summary>
        public async Task<CsvPreviewResult> GeneratePreviewAsync(
            Stream stream,
            CsvImportType importType,
            string? customDelimiter = null,
            int? customHeaderRowIndex = null)
        {
            var result = new CsvPreviewResult();
            var allLines = await ParseCsvAsync(stream, customDelimiter ?? ",");

            // Gives one validation error and no headers when every line was blank.
            if (!allLines.Any())
            {
                result.ValidationErrors.Add("The uploaded file is empty or invalid.");
                return result;
            }

            int headerIdx = customHeaderRowIndex ?? 0;

            if (customHeaderRowIndex == null)
            {
                // Checks at most the first 15 rows. The first row with two or more cells
                // containing one of the keywords becomes the header. For example, ["Transaction
                // Date", "Amount", "Ref"] scores 2. If no row scores 2, the header stays at row 0.
                for (int i = 0; i < Math.Min(15, allLines.Count); i++)
                {
                    var row = allLines[i];
                    int hits = 0;
                    foreach (var col in row)
                    {
                        var c = col.ToLowerInvariant();
                        if (c.Contains("date") || c.Contains("amount") || c.Contains("descr") ||
                            c.Contains("invoice") || c.Contains("supplier") || c.Contains("total"))
                        {
                            hits++;
                        }
                    }
                    if (hits >= 2)
                    {
                        headerIdx = i;
                        break;
                    }
                }
            }

            // Keeps a supplied index inside the parsed rows. For example, an index of 20 with 5
            // rows becomes 4, and -3 becomes 0.
            if (headerIdx >= allLines.Count) headerIdx = allLines.Count - 1;
            if (headerIdx < 0) headerIdx = 0;

            result.HeaderRowIndex = headerIdx;
            // Without a custom delimiter, this reports ";" only when the first row came out as one
            // single field that still contains a semicolon.
            result.Delimiter = customDelimiter ?? (allLines.Count > 0 && allLines[0].Length == 1 && allLines[0][0].Contains(";") ? ";" : ",");

            var headers = allLines[headerIdx].ToList();
            result.Headers = headers;

            var fingerprint = GetHeaderFingerprint(headers);
            // A template matches only when it has the same import type and exactly the same
            // fingerprint.
            var matchedTemplate = await _context.CsvImportTemplates
                .FirstOrDefaultAsync(t => t.Type == importType && t.HeaderFingerprint == fingerprint);

            if (matchedTemplate != null)
            {
                result.MatchedTemplateId = matchedTemplate.TemplateId;
                result.MatchedTemplateName = matchedTemplate.Name;
                result.Delimiter = matchedTemplate.Delimiter;
                result.HeaderRowIndex = matchedTemplate.HeaderRowIndex;
                try
                {
                    // The web defaults read camelCase property names without regard to case. If
                    // the JSON cannot be read, SuggestedMappings keeps the empty ColumnMappings it
                    // was given when created.
                    result.SuggestedMappings = JsonSerializer.Deserialize<ColumnMappings>(matchedTemplate.ColumnMappingsJson, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new ColumnMappings();
                }
                catch { }
            }
            else
            {
                result.SuggestedMappings = GuessMappings(headers, importType);
            }

            // The preview starts after headerIdx, which is the row found in this method, even when
            // a template gave a different HeaderRowIndex.
            int startRow = headerIdx + 1;
            for (int row = startRow; row < Math.Min(startRow + 10, allLines.Count); row++)
            {
                result.PreviewRows.Add(allLines[row].ToList());
            }

            return result;
        }

        /// <summary>
        /// Matches parts of each lower-cased header against keyword lists for the import type.
        /// Within one header, only the first branch that matches assigns a column. When several
        /// headers match the same field, the one furthest right wins because it is assigned last.
        /// </summary>
        private ColumnMappings GuessMappings(List<string> headers, CsvImportType type)
        {
            var mappings = new ColumnMappings();

            for (int i = 0; i < headers.Count; i++)
            {
                var h = headers[i].ToLowerInvariant();

                if (type == CsvImportType.BankImport)
                {
                    // The date test comes first, so a header such as "Value Date" maps to the
                    // transaction date and not to the amount.
                    if (h.Contains("date") || h.Contains("datum") || h.Contains("txn"))
                        mappings.TransactionDateColumn = i;
                    else if (h.Contains("desc") || h.Contains("narr") || h.Contains("memo") || h.Contains("detail") || h.Contains("payee"))
                        mappings.DescriptionColumn = i;
                    else if (h.Contains("amount") || h.Contains("amt") || h.Contains("charge") || h.Contains("credit") || h.Contains("debit") || h.Contains("value"))
                        mappings.AmountColumn = i;
                    else if (h.Contains("balance") || h.Contains("bal"))
                        mappings.BalanceColumn = i;
                }
                else if (type == CsvImportType.SupplierInvoiceBatch)
                {
                    // The test for "number" comes first, so a header such as "Supplier Number"
                    // maps to the invoice number and not to the supplier. A bare "inv" or
                    // "invoice" has to match exactly.
                    if (h.Contains("invoice number") || h.Contains("invoice no") || h.Contains("inv no") || h.Contains("inv num") || h.Contains("document number") || h.Contains("doc no") || h.Contains("number") || h == "inv" || h == "invoice")
                        mappings.InvoiceNumberColumn = i;
                    else if (h.Contains("date") || h.Contains("datum") || h.Contains("inv date") || h.Contains("doc date"))
                        mappings.InvoiceDateColumn = i;
                    else if (h.Contains("supplier") || h.Contains("vendor") || h.Contains("creditor") || h.Contains("supplier name") || h.Contains("name"))
                        mappings.SupplierColumn = i;
                    else if (h.Contains("ref") || h.Contains("reference"))
                        mappings.ReferenceColumn = i;
                    else if ((h.Contains("gross") || h.Contains("total") || h.Contains("amount") || h == "total gross" || h == "gross amount") && (h.Contains("incl") || !h.Contains("vat") && !h.Contains("tax")))
                        mappings.TotalGrossColumn = i;
                    else if (h.Contains("vat") || h.Contains("tax") || h.Contains("vat amount"))
                        mappings.TotalVatColumn = i;
                }
            }

            // Any required column that no header matched falls back to a fixed position. Balance,
            // reference and VAT columns are never given a fallback and stay unmapped.
            if (type == CsvImportType.BankImport)
            {
                if (!mappings.TransactionDateColumn.HasValue) mappings.TransactionDateColumn = 0;
                if (!mappings.DescriptionColumn.HasValue) mappings.DescriptionColumn = 1;
                if (!mappings.AmountColumn.HasValue) mappings.AmountColumn = 2;
            }
            else if (type == CsvImportType.SupplierInvoiceBatch)
            {
                if (!mappings.InvoiceNumberColumn.HasValue) mappings.InvoiceNumberColumn = 0;
                if (!mappings.InvoiceDateColumn.HasValue) mappings.InvoiceDateColumn = 1;
                if (!mappings.SupplierColumn.HasValue) mappings.SupplierColumn = 2;
                if (!mappings.TotalGrossColumn.HasValue) mappings.TotalGrossColumn = 3;
            }

            return mappings;
        }

        /// <summary>
        /// The rows must come from ParseCsvAsync, and rows up to and including headerRowIndex are
        /// skipped. The method returns how many records were added. A bank import must have a
        /// target account, and a supplier batch needs an open financial period. Each of these
        /// checks throws before any row is stored.
        /// </summary>
        public async Task<int> ImportDataAsync(
            List<string[]> allLines,
            CsvImportType importType,
            ColumnMappings mappings,
            string delimiter,
            int headerRowIndex,
            Guid? targetBankAccountId = null)
        {
            int importedCount = 0;
            int startRow = headerRowIndex + 1;

            if (importType == CsvImportType.BankImport)
            {
                if (targetBankAccountId == null)
                    throw new ArgumentException("BankAccountId is required for bank transaction imports.");

                var bankAccountId = targetBankAccountId.Value;
                var bankTransactionsToImport = new List<CashBankTransaction>();

                // Each row becomes a transaction with fallbacks for missing values: today's date,
                // an amount of 0 when the cell is missing or cannot be parsed, and "CSV-IMPORT" as
                // the description when no column is mapped.
                for (int row = startRow; row < allLines.Count; row++)
                {
                    var fields = allLines[row];
                    if (fields.Length == 0) continue;

                    DateTime txDate = DateTime.Today;
                    decimal totalAmount = 0m;
                    string description = "CSV-IMPORT";

                    if (mappings.TransactionDateColumn.HasValue && mappings.TransactionDateColumn.Value < fields.Length)
                    {
                        // An unparseable date keeps the Today default.
                        if (TryParseDate(fields[mappings.TransactionDateColumn.Value], mappings.DateFormat, out var parsedTxDate)) txDate = parsedTxDate;
                    }

                    if (mappings.AmountColumn.HasValue && mappings.AmountColumn.Value < fields.Length)
                    {
                        TryParseDecimal(fields[mappings.AmountColumn.Value], out totalAmount);
                    }

                    if (mappings.DescriptionColumn.HasValue && mappings.DescriptionColumn.Value < fields.Length)
                    {
                        description = fields[mappings.DescriptionColumn.Value];
                        // A mapped but blank description cell becomes "No Description", which is
                        // different from the fallback used when no column is mapped.
                        if (string.IsNullOrWhiteSpace(description))
                            description = "No Description";
                    }

                    bankTransactionsToImport.Add(new CashBankTransaction
                    {
                        BankAccountId = bankAccountId,
                        TransactionDate = txDate,
                        BankDescription = description,
                        TotalAmount = totalAmount,
                        Reference = "CSV-IMPORT",
                        IsPosted = false,
                        CreatedAt = DateTime.UtcNow
                    });
                }

                // Only one query is made for the stored transactions, limited to this account and
                // to the date span of the file.
                if (bankTransactionsToImport.Any())
                {
                    // Retrieve existing transactions in this date range for duplicate checking
                    var minDate = bankTransactionsToImport.Min(t => t.TransactionDate);
                    var maxDate = bankTransactionsToImport.Max(t => t.TransactionDate);

                    var existing = await _context.CashBankTransactions
                        .Where(t => t.BankAccountId == bankAccountId && t.TransactionDate >= minDate && t.TransactionDate <= maxDate)
                        .Select(t => new { t.TransactionDate, t.TotalAmount, t.BankDescription })
                        .ToListAsync();

                    // A row is dropped when a stored transaction has the same date, amount and
                    // description. The rows of one file are only compared with stored data, not
                    // with each other, so identical lines in the same file are all kept. The
                    // description is compared in memory with exact case.
                    var toInsert = bankTransactionsToImport.Where(tx =>
                        !existing.Any(e => e.TransactionDate == tx.TransactionDate &&
                                           e.TotalAmount == tx.TotalAmount &&
                                           e.BankDescription == tx.BankDescription)).ToList();

                    if (toInsert.Any())
                    {
                        // The database is written only when at least one new row is left, and the
                        // count returned is the number of rows inserted.
                        _context.CashBankTransactions.AddRange(toInsert);
                        await _context.SaveChangesAsync();
                        importedCount = toInsert.Count;
                    }
                }
            }
            else if (importType == CsvImportType.SupplierInvoiceBatch)
            {
                // Uses the open period with the latest start date whose supplier side is also
                // open. Every invoice in the batch is assigned to this period.
                var period = await _context.FinancialPeriods
                    .Where(p => !p.IsClosed && !p.IsSuppliersClosed)
                    .OrderByDescending(p => p.StartDate)
                    .FirstOrDefaultAsync();

                if (period == null)
                {
                    throw new InvalidOperationException("No open Financial Period found. Please open a period first.");
                }

                // No ordering is applied to these three lookups, so the database decides which
                // matching row is used. Any of them can be null.
                var defaultExpenseAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber.StartsWith("5") || a.AccountNumber.StartsWith("6"));
                var defaultVatRate = await _context.VatRates.FirstOrDefaultAsync();
                var defaultSupplier = await _context.SupplierAccounts.FirstOrDefaultAsync();

                for (int row = startRow; row < allLines.Count; row++)
                {
                    var fields = allLines[row];
                    if (fields.Length == 0) continue;

                    // These are the fallbacks for missing cells: an empty number that is generated
                    // later, today's date, and the fixed reference "CSV-BATCH-IMPORT".
                    string invoiceNumber = string.Empty;
                    DateTime invoiceDate = DateTime.Today;
                    string supplierIdentifier = string.Empty;
                    string reference = "CSV-BATCH-IMPORT";
                    decimal totalGross = 0m;
                    decimal totalVat = 0m;

                    if (mappings.InvoiceNumberColumn.HasValue && mappings.InvoiceNumberColumn.Value < fields.Length)
                    {
                        invoiceNumber = fields[mappings.InvoiceNumberColumn.Value];
                    }

                    if (mappings.InvoiceDateColumn.HasValue && mappings.InvoiceDateColumn.Value < fields.Length)
                    {
                        if (TryParseDate(fields[mappings.InvoiceDateColumn.Value], mappings.DateFormat, out var parsedInvoiceDate)) invoiceDate = parsedInvoiceDate;
                    }

                    if (mappings.SupplierColumn.HasValue && mappings.SupplierColumn.Value < fields.Length)
                    {
                        supplierIdentifier = fields[mappings.SupplierColumn.Value];
                    }

                    if (mappings.ReferenceColumn.HasValue && mappings.ReferenceColumn.Value < fields.Length)
                    {
                        reference = fields[mappings.ReferenceColumn.Value];
                    }

                    if (mappings.TotalGrossColumn.HasValue && mappings.TotalGrossColumn.Value < fields.Length)
                    {
                        TryParseDecimal(fields[mappings.TotalGrossColumn.Value], out totalGross);
                    }

                    if (mappings.TotalVatColumn.HasValue && mappings.TotalVatColumn.Value < fields.Length)
                    {
                        TryParseDecimal(fields[mappings.TotalVatColumn.Value], out totalVat);
                    }

                    if (string.IsNullOrWhiteSpace(invoiceNumber))
                    {
                        // A blank invoice number is replaced with "INV-CSV-" followed by the first
                        // eight characters of a new GUID in upper case.
                        invoiceNumber = $"INV-CSV-{Guid.NewGuid().ToString().Substring(0, 8).ToUpper()}";
                    }

                    // A blank supplier cell uses the first supplier found above. If there are no
                    // suppliers at all, this stays Guid.Empty.
                    var supplierId = defaultSupplier?.SupplierAccountId ?? Guid.Empty;

                    if (!string.IsNullOrWhiteSpace(supplierIdentifier))
                    {
                        // The supplier name is compared without regard to case.
                        var existingSupplier = await _context.SupplierAccounts
                            .FirstOrDefaultAsync(s => s.SupplierName.ToLower() == supplierIdentifier.ToLower());

                        if (existingSupplier != null)
                        {
                            supplierId = existingSupplier.SupplierAccountId;
                        }
                        else
                        {
                            var newSupplier = new SupplierAccount
                            {
                                SupplierAccountId = Guid.NewGuid(),
                                SupplierName = supplierIdentifier,
                                IsSuspended = false
                            };
                            _context.SupplierAccounts.Add(newSupplier);
                            // The new supplier is saved at once, so later rows with the same name
                            // find it by the lookup above. This save also writes every invoice
                            // added by earlier rows.
                            await _context.SaveChangesAsync();
                            supplierId = newSupplier.SupplierAccountId;
                        }
                    }

                    // Rows that end up without a supplier are skipped and are not counted.
                    if (supplierId != Guid.Empty)
                    {
                        // Net is gross minus VAT. For example, a gross of 115 with VAT of 15 gives
                        // a net of 100.
                        var netAmount = totalGross - totalVat;

                        var transaction = new SupplierTransaction
                        {
                            DocumentId = Guid.NewGuid(),
                            DocumentType = PurchaseDocumentType.SupplierInvoice,
                            DocumentNumber = invoiceNumber,
                            SupplierAccountId = supplierId,
                            DocumentDate = invoiceDate,
                            FinancialPeriodId = period.FinancialPeriodId,
                            Reference = reference,
                            TotalGross = totalGross,
                            TotalVat = totalVat,
                            TotalNet = netAmount,
                            Status = PurchaseDocumentStatus.Draft
                        };

                        // Each invoice gets one line of quantity 1 priced at the net amount, with
                        // a line total equal to the gross amount. The line uses the default
                        // expense account and VAT rate, either of which can be null.
                        transaction.Lines.Add(new SupplierTransactionLine
                        {
                            LineId = Guid.NewGuid(),
                            DocumentId = transaction.DocumentId,
                            Type = SalesLineType.GLAccount,
                            GlAccountId = defaultExpenseAccount?.AccountId,
                            Description = $"CSV Import Entry: {reference}",
                            Quantity = 1m,
                            UnitPrice = netAmount,
                            VatRateId = defaultVatRate?.VatRateId,
                            VatAmount = totalVat,
                            LineTotal = totalGross
                        });

                        _context.SupplierTransactions.Add(transaction);
                        importedCount++;
                    }
                }

                // Saves the invoices added since the last supplier was created. This save runs
                // even when no row was added.
                await _context.SaveChangesAsync();
            }

            return importedCount;
        }

        /// <summary>
        /// Strips spaces and surrounding quotes first. It tries the mapping's format and a fixed
        /// list of formats under the invariant culture. If none of those match, it tries free
        /// invariant parsing and then the current culture. For example, a day/month/year value with
        /// slashes fails the default yyyy-MM-dd but matches dd/MM/yyyy.
        /// </summary>
        private bool TryParseDate(string input, string format, out DateTime parsedDate)
        {
            input = input.Trim().Trim('\"').Trim('\'');

            string[] formats = new[]
            {
                format,
                "yyyy-MM-dd",
                "yyyy/MM/dd",
                "dd/MM/yyyy",
                "dd-MM-yyyy",
                "yyyyMMdd",
                "yyyy-MM-dd HH:mm:ss",
                "yyyy/MM/dd HH:mm:ss",
                "dd/MM/yyyy HH:mm:ss"
            };

            if (DateTime.TryParseExact(input, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate))
            {
                return true;
            }

            // Fallback to standard parsing
            return DateTime.TryParse(input, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate) ||
                   DateTime.TryParse(input, out parsedDate);
        }

        /// <summary>
        /// Returns false and 0 for blank input or text that still cannot be parsed after cleaning.
        /// Callers ignore the return value and use that 0.
        /// </summary>
        private bool TryParseDecimal(string input, out decimal parsedAmount)
        {
            parsedAmount = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            input = input.Trim().Trim('\"').Trim('\'');

            bool isCredit = false;
            // Parentheses around the value make the result negative. For example, "(250.00)" gives
            // -250.00.
            if (input.StartsWith("(") && input.EndsWith(")"))
            {
                isCredit = true;
                input = input.Substring(1, input.Length - 2).Trim();
            }

            var upperCase = input.ToUpperInvariant();
            // A DR prefix or suffix makes the result negative, and a CR prefix or suffix is
            // removed without changing the sign. Either branch removes every occurrence of those
            // letters and leaves the text in upper case.
            if (upperCase.EndsWith("DR") || upperCase.StartsWith("DR"))
            {
                isCredit = true;
                input = upperCase.Replace("DR", "").Trim();
            }
            else if (upperCase.EndsWith("CR") || upperCase.StartsWith("CR"))
            {
                input = upperCase.Replace("CR", "").Trim();
            }

            // Trailing minus (e.g. "1,000.00-")
            if (input.EndsWith("-") || input.EndsWith("–") || input.EndsWith("—"))
            {
                // A sign that has already been set is not flipped again. For example, "(100-)"
                // still gives -100.
                isCredit = true;
                input = input.Substring(0, input.Length - 1).Trim();
            }

            if (input.StartsWith("-") || input.StartsWith("–") || input.StartsWith("—"))
            {
                isCredit = true;
                input = input.Substring(1).Trim();
            }

            // After this, only digits, dots and commas are kept. Any other currency text or space
            // is dropped.
            input = input.Replace("R", "").Replace("$", "");

            var cleaned = new StringBuilder();
            foreach (char c in input)
            {
                if (char.IsDigit(c) || c == '.' || c == ',')
                {
                    cleaned.Append(c);
                }
            }
            input = cleaned.ToString();

            // Remove thousands separators
            if (input.Contains(",") && input.Contains("."))
            {
                // When both marks appear, the one that comes last is the decimal mark. "1.234,56"
                // becomes "1234.56", and "1,234.56" becomes "1234.56".
                if (input.LastIndexOf(',') > input.LastIndexOf('.'))
                    input = input.Replace(".", "").Replace(",", ".");
                else
                    input = input.Replace(",", "");
            }
            else if (input.Contains(",") && !input.Contains("."))
            {
                // A lone comma is read as a thousands separator when there are several commas or
                // exactly three digits follow the last one. Otherwise it is a decimal mark.
                // "1,234" becomes 1234, and "12,5" becomes 12.5.
                if (input.Count(ch => ch == ',') > 1 || input.Length - input.LastIndexOf(',') - 1 == 3)
                    input = input.Replace(",", "");
                else
                    input = input.Replace(",", ".");
            }

            // The sign is applied only after a successful parse of the cleaned digits.
            if (decimal.TryParse(input, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsedAmount))
            {
                if (isCredit) parsedAmount = -parsedAmount;
                return true;
            }

            return false;
        }
    }
}
