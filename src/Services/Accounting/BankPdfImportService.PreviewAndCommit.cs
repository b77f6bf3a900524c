/*
 * Turns bank statement PDFs into previewable transaction rows and then saves the chosen rows as
 * unposted cash-bank transactions. PreviewPdfFilesAsync buffers each upload and hands it to
 * ParseFnbBusinessPdf. That parser reads header metadata, finds dated table rows by word
 * coordinates and works out each amount's sign from the running balance. Rows whose description is
 * only an image are queued and read in one batched Gemini request by
 * ResolveInlineImageDescriptionsDynamicAsync, which edits those row objects in place. Preview then
 * checks each statement's totals against its header and flags rows that match stored transactions.
 * CommitImportAsync is a separate call that repeats the duplicate check, converts foreign-currency
 * amounts and inserts the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Billing;

namespace Talnomex.Backend.Services.Accounting;

/// <summary>
/// Both public entry points use the injected database context; the preview path only reads from it,
/// and only CommitImportAsync writes.
/// </summary>
public class BankPdfImportService
{
    private readonly CompanyDbContext _context;
    private readonly IConfiguration _config;
    private readonly ILogger<BankPdfImportService> _logger;
    private readonly IStdbBillingService _billingService;
    private readonly ForexService _forexService;

    public BankPdfImportService(
        CompanyDbContext context,
        IConfiguration config,
        ILogger<BankPdfImportService> logger,
        IStdbBillingService billingService,
        ForexService forexService)
    {
        _context = context;
        _config = config;
        _logger = logger;
        _billingService = billingService;
        _forexService = forexService;
    }

    /// <summary>
    /// Builds a preview without saving anything, in this order: parse each file, run one OCR pass
    /// for image-only descriptions, reconcile each statement, then flag duplicates when a bank
    /// account is given. The returned transaction objects are the same instances the OCR step
    /// edits.
    /// </summary>
    public async Task<BankPdfPreviewResult> PreviewPdfFilesAsync(
        IEnumerable<(string FileName, Stream Stream)> files,
        Guid? bankAccountId = null,
        string bankFormat = "FNB_BUSINESS",
        CancellationToken cancellationToken = default)
    {
        var result = new BankPdfPreviewResult();
        var pendingImagesList = new List<RawPendingImageDescription>();
        // Passed by ref through every file so row numbers continue: two files with 3 and 2 rows
        // are numbered 1–3 and 4–5.
        int rowCounter = 1;

        foreach (var (fileName, stream) in files)
        {
            try
            {
                // The parser works on a byte array, so the whole upload is buffered in memory
                // first.
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms, cancellationToken);
                var pdfBytes = ms.ToArray();

                // The parser advances rowCounter once for each row it emits.
                var parsed = ParseFnbBusinessPdf(pdfBytes, fileName, ref rowCounter);
                result.Statements.Add(parsed.Summary);
                result.Transactions.AddRange(parsed.Transactions);
                pendingImagesList.AddRange(parsed.PendingImages);
                result.Logs.AddRange(parsed.Logs);
            }
            catch (Exception ex)
            {
                // A file that fails to parse is logged and left out entirely, with neither summary
                // nor rows, while the remaining files continue; the message also goes to the
                // returned logs.
                _logger.LogError(ex, "[BankPdfImportService] Failed to parse PDF statement '{FileName}'", fileName);
                result.Logs.Add($"Error parsing '{fileName}': {ex.Message}");
            }
        }

        // Batch resolve inline image strip descriptions dynamically via Gemini Vision OCR
        if (pendingImagesList.Any() && !cancellationToken.IsCancellationRequested)
        {
            // Runs after all files so that every image-only row in the batch goes into a single
            // request; it rewrites Description and Reference on the queued rows, which are the
            // same objects already in result.Transactions.
            await ResolveInlineImageDescriptionsDynamicAsync(pendingImagesList, cancellationToken);
        }

        // Align summaries and run reconciliation checks
        foreach (var stmt in result.Statements)
        {
            // Rows are tied to their statement by FileName.
            var stmtTxs = result.Transactions.Where(t => t.FileName == stmt.FileName).ToList();
            
            stmt.ActualCreditCount = stmtTxs.Count(t => t.Amount > 0);
            stmt.ActualCreditTotal = stmtTxs.Where(t => t.Amount > 0).Sum(t => t.Amount);
            stmt.ActualDebitCount = stmtTxs.Count(t => t.Amount < 0);
            stmt.ActualDebitTotal = stmtTxs.Where(t => t.Amount < 0).Sum(t => Math.Abs(t.Amount));

            // The calculated closing balance is the running balance of the last parsed row, which
            // ParseFnbBusinessPdf chained row by row from the opening balance; with no rows it
            // falls back to the opening balance.
            stmt.CalculatedClosingBalance = stmtTxs.Any() ? stmtTxs.Last().RunningBalance : stmt.OpeningBalance;

            // A two-cent tolerance absorbs rounding. Example: calculated 1,250.01 against a header
            // of 1,250.00 differs by 0.01 and matches; a difference of 0.02 fails because the
            // comparison is strict.
            bool balanceMatches = Math.Abs(stmt.CalculatedClosingBalance - stmt.ClosingBalance) < 0.02m;
            // A zero expected count skips that side of the check. Zero is also the value left when
            // the header turnover line was never parsed.
            bool creditsMatch = stmt.ExpectedCreditCount == 0 || 
                                (stmt.ActualCreditCount == stmt.ExpectedCreditCount && Math.Abs(stmt.ActualCreditTotal - stmt.ExpectedCreditTotal) < 0.02m);
            bool debitsMatch = stmt.ExpectedDebitCount == 0 || 
                               (stmt.ActualDebitCount == stmt.ExpectedDebitCount && Math.Abs(stmt.ActualDebitTotal - stmt.ExpectedDebitTotal) < 0.02m);

            stmt.ReconciliationMatched = balanceMatches && creditsMatch && debitsMatch;
        }

        // Check duplicate transactions against database
        if (bankAccountId.HasValue && bankAccountId.Value != Guid.Empty && result.Transactions.Any())
        {
            // Flagging only runs with a non-empty account id and at least one row; otherwise every
            // IsDuplicate keeps its default. The window runs from the earliest row's day to the
            // start of the day after the latest row, so stored records at any time on the last day
            // are included.
            var minDate = result.Transactions.Min(t => t.TransactionDate).Date;
            var maxDate = result.Transactions.Max(t => t.TransactionDate).Date.AddDays(1);

            // Only the four compared fields are projected, with no tracking, because these rows
            // are only read.
            var existingRecords = await _context.CashBankTransactions
                .AsNoTracking()
                .Where(t => t.BankAccountId == bankAccountId.Value && t.TransactionDate >= minDate && t.TransactionDate <= maxDate)
                .Select(t => new
                {
                    t.TransactionDate,
                    t.TotalAmount,
                    t.ForeignTotalAmount,
                    t.BankDescription
                })
                .ToListAsync(cancellationToken);

            foreach (var tx in result.Transactions)
            {
                // A row is a duplicate when a stored record has the same calendar day, an amount
                // within one cent of either its home total or its nonzero foreign total, and the
                // same trimmed description ignoring case. Example: a stored record with
                // TotalAmount -1850.00 and ForeignTotalAmount -100.00 matches a preview row of
                // -100.00 through the foreign total.
                bool isDup = existingRecords.Any(e =>
                    e.TransactionDate.Date == tx.TransactionDate.Date &&
                    (Math.Abs(e.TotalAmount - tx.Amount) < 0.01m || (e.ForeignTotalAmount != 0 && Math.Abs(e.ForeignTotalAmount - tx.Amount) < 0.01m)) &&
                    string.Equals((e.BankDescription ?? "").Trim(), (tx.Description ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                
                tx.IsDuplicate = isDup;
            }
        }

        return result;
    }

    /// <summary>
    /// Saves the caller's selected rows for one bank account and returns how many were inserted and
    /// how many matched stored records. It throws for an empty account id or an account missing
    /// from the chart of accounts. A null or empty row list returns (0, 0) without touching the
    /// database.
    /// </summary>
    public async Task<(int SavedCount, int SkippedCount)> CommitImportAsync(
        BankPdfCommitRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request.BankAccountId == Guid.Empty)
            throw new ArgumentException("A valid BankAccountId is required.");

        if (request.Transactions == null || !request.Transactions.Any())
            return (0, 0);

        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        var account = await _context.ChartOfAccounts.FindAsync(new object[] { request.BankAccountId }, cancellationToken);
        if (account == null)
            throw new InvalidOperationException("Selected bank account was not found in Chart of Accounts.");

        // An account without its own currency is treated as home currency. Only when the
        // currencies differ is the bank foreign, which turns on the rate lookup and the
        // foreign-total duplicate comparison.
        var accountCurrencyId = account.CurrencyId ?? homeCurrency.CurrencyId;
        bool isForeignBank = accountCurrencyId != homeCurrency.CurrencyId;
        var minDate = request.Transactions.Min(t => t.TransactionDate).Date;
        var maxDate = request.Transactions.Max(t => t.TransactionDate).Date.AddDays(1);

        // Load active existing records in range for duplicate detection
        var existingCandidates = await _context.CashBankTransactions
            .AsNoTracking()
            .Where(t => t.BankAccountId == request.BankAccountId && t.TransactionDate >= minDate && t.TransactionDate <= maxDate)
            .Select(t => new
            {
                t.TransactionDate,
                t.TotalAmount,
                t.ForeignTotalAmount,
                t.BankDescription
            })
            .ToListAsync(cancellationToken);

        // Rates are fetched once per calendar day; later rows on the same day reuse the cached
        // rate.
        var rateCache = new Dictionary<DateTime, decimal>();
        var transactionsToSave = new List<CashBankTransaction>();
        // Counts every row that matches a stored record, including rows still saved when
        // SkipDuplicates is false.
        int duplicatesSkipped = 0;

        foreach (var item in request.Transactions)
        {
            // Zero-amount rows are dropped and appear in neither returned count.
            if (item.Amount == 0) continue;

            // Empty descriptions and references get default labels before the duplicate check, so
            // the comparison with stored descriptions uses the label.
            var desc = string.IsNullOrWhiteSpace(item.Description) ? "FNB PDF Statement Entry" : item.Description.Trim();
            var reference = string.IsNullOrWhiteSpace(item.Reference) ? "FNB-PDF" : item.Reference.Trim();
            // A reference longer than 100 characters keeps only its first 100.
            if (reference.Length > 100) reference = reference.Substring(0, 100);

            // Uses the same match rule as the preview, except that the foreign total is compared
            // only when this account is foreign. Rows are compared with records stored before this
            // call, not with each other.
            bool isDuplicate = existingCandidates.Any(e =>
                e.TransactionDate.Date == item.TransactionDate.Date &&
                (Math.Abs(e.TotalAmount - item.Amount) < 0.01m || (isForeignBank && e.ForeignTotalAmount != 0 && Math.Abs(e.ForeignTotalAmount - item.Amount) < 0.01m)) &&
                string.Equals((e.BankDescription ?? "").Trim(), desc, StringComparison.OrdinalIgnoreCase));

            // With SkipDuplicates false, a matched row is still saved and marked through
            // IsPreviouslyImported.
            if (isDuplicate)
            {
                duplicatesSkipped++;
                if (request.SkipDuplicates)
                    continue;
            }

            decimal rate = 1m;
            decimal foreignAmt = item.Amount;
            decimal homeAmt = item.Amount;

            // Statement amounts are in the account's currency, and the home amount is the
            // statement amount times that day's rate, rounded to two places. Example: -100.00 at
            // rate 18.5 stores ForeignTotalAmount -100.00 and TotalAmount -1850.00. For a
            // home-currency account both amounts stay equal and the rate is 1.
            if (isForeignBank)
            {
                var txDate = item.TransactionDate.Date;
                if (!rateCache.TryGetValue(txDate, out rate))
                {
                    rate = await _forexService.GetCurrentRateAsync(accountCurrencyId, txDate);
                    rateCache[txDate] = rate;
                }
                foreignAmt = item.Amount;
                homeAmt = Math.Round(item.Amount * rate, 2);
            }

            // Rows are stored unposted and dated at midnight of the transaction day.
            transactionsToSave.Add(new CashBankTransaction
            {
                BankAccountId = request.BankAccountId,
                TransactionDate = item.TransactionDate.Date,
                Reference = reference,
                BankDescription = desc,
                CurrencyId = accountCurrencyId,
                ExchangeRate = rate,
                ForeignTotalAmount = foreignAmt,
                TotalAmount = homeAmt,
                IsPosted = false,
                IsPreviouslyImported = isDuplicate,
                CreatedAt = DateTime.UtcNow
            });
        }

        if (transactionsToSave.Any())
        {
            _context.CashBankTransactions.AddRange(transactionsToSave);
            // A single save inserts the whole batch, so the returned count is only reached once
            // all rows have been written.
            await _context.SaveChangesAsync(cancellationToken);
        }

        return (transactionsToSave.Count, duplicatesSkipped);
    }

    // ── DYNAMIC INLINE IMAGE STRIP DESCRIPTIONS OCR VIA GEMINI VISION ──
    private async Task ResolveInlineImageDescriptionsDynamicAsync(
        List<RawPendingImageDescription> pendingList,
        CancellationToken cancellationToken)
    {
        // Gemini API Key from appsettings or environment variables
        string? apiKey = _config["GeminiApiKey"]
                      ?? _config["Gemini:ApiKey"]
                      ?? _config["GoogleApiKey"]
                      ?? Environment.GetEnvironmentVariable("GEMINI_API_KEY")
                      ?? Environment.GetEnvironmentVariable("GOOGLE_API_KEY");

        // Without a key in any of the five checked settings no request is made, and only the
        // fallback labels below apply.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            try
            {
                // The 45-second timeout applies to each request. A timeout surfaces as an
                // exception that the catch below handles, which ends all remaining model attempts.
                using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };

                // Builds one multimodal message in which each image is preceded by a text part
                // "Image #n:", numbered from 1 in list order. A final instruction asks for a JSON
                // object keyed by those numbers, and that numbering is what maps the answers back
                // to pendingList positions.
                var partsList = new List<object>();
                for (int imgIdx = 0; imgIdx < pendingList.Count; imgIdx++)
                {
                    string lbl = (imgIdx + 1).ToString(CultureInfo.InvariantCulture);
                    partsList.Add(new { text = "Image #" + lbl + ":" });
                    partsList.Add(new
                    {
                        inline_data = new
                        {
                            mime_type = "image/png",
                            data = Convert.ToBase64String(pendingList[imgIdx].PngBytes)
                        }
                    });
                }
                partsList.Add(new { text = "Read the exact transaction description text printed in each of the numbered bank statement image strips above. Return ONLY a pure JSON object mapping each image number (\"1\", \"2\", etc.) to its exact text string." });

                // Asking for a JSON response type at temperature zero requests a deterministic
                // reply that is JSON only.
                var geminiPayload = new
                {
                    contents = new[] { new { parts = partsList.ToArray() } },
                    generationConfig = new
                    {
                        responseMimeType = "application/json",
                        temperature = 0.0
                    }
                };

                // Serialized once and reused for every model attempt.
                string jsonPayload = JsonSerializer.Serialize(geminiPayload);
                string? geminiModel = _config["Gemini:Model"]?.Trim();
                // A configured model is tried first, followed by the built-in list; Distinct drops
                // a configured name that repeats a built-in one, ignoring case.
                var modelCandidates = !string.IsNullOrWhiteSpace(geminiModel)
                    ? new[] { geminiModel, "gemini-flash-latest", "gemini-3.8-flash", "gemini-3.5-flash" }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                    : new[] { "gemini-flash-latest", "gemini-3.8-flash", "gemini-3.5-flash" };

                // Models are tried in order until one returns a usable mapping. A non-success
                // status, no candidates, empty text or a null mapping moves on to the next model.
                foreach (var modelName in modelCandidates)
                {
                    // Cancellation between attempts stops trying and falls through to the fallback
                    // labels.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // The content is created for each attempt, and the using declaration disposes
                    // it when that attempt ends.
                    using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    string geminiUrl = $"https://generativelanguage.googleapis.com/v1beta/models/{modelName}:generateContent?key={apiKey}";
                    using var response = await httpClient.PostAsync(geminiUrl, content, cancellationToken);
                    if (!response.IsSuccessStatusCode)
                        continue;

                    string responseJson = await response.Content.ReadAsStringAsync(cancellationToken);

                    // Token counts stay zero when usageMetadata or any of its fields is absent.
                    int pTokens = 0;
                    int outTokens = 0;
                    int hiddenThinkingTokens = 0;
                    int allTokensCount = 0;
                    using (var doc = JsonDocument.Parse(responseJson))
                    {
                        var root = doc.RootElement;
                        if (root.TryGetProperty("usageMetadata", out var usage))
                        {
                            if (usage.TryGetProperty("promptTokenCount", out var pToken) && pToken.TryGetInt32(out var pTokVal))
                                pTokens = pTokVal;
                            if (usage.TryGetProperty("candidatesTokenCount", out var cToken) && cToken.TryGetInt32(out var cTokVal))
                                outTokens = cTokVal;
                            if (usage.TryGetProperty("thoughtsTokenCount", out var thToken) && thToken.TryGetInt32(out var thTokVal))
                                hiddenThinkingTokens = thTokVal;
                            if (usage.TryGetProperty("totalTokenCount", out var totToken) && totToken.TryGetInt32(out var totTokVal))
                                allTokensCount = totTokVal;
                        }

                        // Billed output tokens include thinking tokens. When both are missing,
                        // output is derived as total minus prompt. Example: prompt 1200 and total
                        // 1500, with no candidate or thought counts, gives 300.
                        int calculatedOut = outTokens + hiddenThinkingTokens;
                        if (calculatedOut <= 0)
                            calculatedOut = Math.Max(0, allTokensCount - pTokens);

                        if (root.TryGetProperty("candidates", out var cands) &&
                            cands.ValueKind == JsonValueKind.Array && cands.GetArrayLength() > 0)
                        {
                            // Only the first part of the first candidate is read. A missing
                            // content, parts or text property throws, and the catch below then
                            // ends all attempts.
                            string? rawJsonOutput = cands[0]
                                .GetProperty("content")
                                .GetProperty("parts")[0]
                                .GetProperty("text")
                                .GetString();

                            if (!string.IsNullOrWhiteSpace(rawJsonOutput))
                            {
                                // Strips a Markdown code fence if the model wrapped its JSON in
                                // one: a leading "```json" (7 characters) or "```", and a trailing
                                // "```".
                                string cleanedOutput = rawJsonOutput.Trim();
                                if (cleanedOutput.StartsWith("```json", StringComparison.OrdinalIgnoreCase))
                                    cleanedOutput = cleanedOutput.Substring(7);
                                if (cleanedOutput.StartsWith("```"))
                                    cleanedOutput = cleanedOutput.Substring(3);
                                if (cleanedOutput.EndsWith("```"))
                                    cleanedOutput = cleanedOutput.Substring(0, cleanedOutput.Length - 3);
                                cleanedOutput = cleanedOutput.Trim();

                                // The reply must be a flat object with string values; any other
                                // shape throws and, through the catch, ends all attempts with
                                // fallback labels.
                                var results = JsonSerializer.Deserialize<Dictionary<string, string>>(cleanedOutput);
                                if (results != null)
                                {
                                    // Numbers the reply leaves out or answers with blank text keep
                                    // their current description, which is empty for image-only
                                    // rows.
                                    for (int i = 0; i < pendingList.Count; i++)
                                    {
                                        string lbl = (i + 1).ToString(CultureInfo.InvariantCulture);
                                        if (results.TryGetValue(lbl, out var desc) && !string.IsNullOrWhiteSpace(desc))
                                        {
                                            var tx = pendingList[i].TargetTransaction;
                                            // The OCR text becomes the primary description. The
                                            // row's existing reference is passed as secondary
                                            // unless it still holds the default reference label,
                                            // so FormatDescriptionAndReference can derive a
                                            // reference from the text instead.
                                            var fmt = FormatDescriptionAndReference(desc.Trim(), tx.Reference == "FNB-PDF" ? "" : tx.Reference);
                                            tx.Description = fmt.Description;
                                            tx.Reference = fmt.Reference;
                                        }
                                    }

                                    // Billing is logged once for the whole batch, under the first
                                    // queued row's file name, with the number of distinct page
                                    // numbers; pages that share a number across different files
                                    // count once.
                                    await _billingService.LogScanBillingAsync(
                                        "BankStatementPdf",
                                        pendingList.First().TargetTransaction.FileName,
                                        pendingList.Select(p => p.PageNumber).Distinct().Count(),
                                        allTokensCount,
                                        true,
                                        null,
                                        pTokens,
                                        calculatedOut,
                                        modelName,
                                        true,
                                        "FINANCIALS_BANK_PDF_IMPORT");
                                    // Returning here skips the fallback labelling below, including
                                    // for rows the reply did not cover.
                                    return; // Success!
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including request timeouts, cancellation and malformed JSON, is
                // logged as a warning and falls through to the fallback labels.
                _logger.LogWarning(ex, "[BankPdfImportService] Gemini inline image OCR failed; applying generic fallback label.");
            }
        }

        // Default/Fallback: If OCR fails, ensure description is not null/empty (avoid generic FNB-PDF)
        foreach (var pending in pendingList)
        {
            // Only rows still blank or still holding the default reference label get a label, and
            // the label is chosen by the sign of the amount.
            if (string.IsNullOrWhiteSpace(pending.TargetTransaction.Description) || pending.TargetTransaction.Description == "FNB-PDF")
            {
                pending.TargetTransaction.Description = pending.TargetTransaction.Amount < 0 
                    ? "FNB Bank Debit / Fee (Image Line)" 
                    : "FNB Bank Credit / Deposit (Image Line)";
            }
        }
    }

    /// <summary>
    /// Combines the two table columns into one description and picks a reference. When both parts
    /// are present the description is "primary - secondary", unless primary already ends with
    /// secondary; otherwise it is whichever part is present. The reference is secondary if present,
    /// else a trailing "#token" in primary, else "BANK-FEE" when primary starts with "#", else the
    /// default label. Examples: ("POS Purchase #AB12", "") gives reference "AB12"; ("#Service Fee",
    /// "") gives "BANK-FEE"; ("Payment 123", "123") gives description "Payment 123" and reference
    /// "123".
    /// </summary>
    private static (string Reference, string Description) FormatDescriptionAndReference(string primaryDescription, string secondaryReference)
    {
        string primary = (primaryDescription ?? string.Empty).Trim();
        string secondary = (secondaryReference ?? string.Empty).Trim();

        string combined;
        if (!string.IsNullOrEmpty(primary) && !string.IsNullOrEmpty(secondary))
        {
            combined = primary.EndsWith(secondary, StringComparison.OrdinalIgnoreCase)
                ? primary
                : $"{primary} - {secondary}";
        }
        else if (!string.IsNullOrEmpty(primary))
        {
            combined = primary;
        }
        else if (!string.IsNullOrEmpty(secondary))
        {
            combined = secondary;
        }
        else
        {
            combined = string.Empty;
        }

        string reference = "FNB-PDF";
        if (!string.IsNullOrEmpty(secondary))
        {
            reference = secondary;
        }
        else if (!string.IsNullOrEmpty(primary))
        {
            var refMatch = System.Text.RegularExpressions.Regex.Match(primary, @"#(?<Ref>[A-Za-z0-9\-_]+)$");
            // A primary that starts with "#" yields "BANK-FEE" even when it also ends in a #token.
            if (refMatch.Success && !primary.StartsWith("#"))
            {
                reference = refMatch.Groups["Ref"].Value;
            }
            else if (primary.StartsWith("#"))
            {
                reference = "BANK-FEE";
            }
        }

        return (reference, combined);
    }

    /// <summary>
    /// Links a queued image to the preview row it will describe; PageNumber feeds the billed page
    /// count.
    /// </summary>
    private sealed class RawPendingImageDescription
    {
        public int PageNumber { get; set; }
        public double RowY { get; set; }
        public BankPdfTransactionPreviewDto TargetTransaction { get; set; } = null!;
        public byte[] PngBytes { get; set; } = Array.Empty<byte>();
    }

    /// <summary>
    /// Parses one statement in two passes. The first walks every page, collecting metadata and
    /// candidate rows with unsigned amounts. The second walks those rows in page order, top to
    /// bottom, works out each sign from the running balance and builds the preview rows. The
    /// balance chain relies on rows arriving in statement order.
    /// </summary>
    private (BankPdfStatementSummaryDto Summary, List<BankPdfTransactionPreviewDto> Transactions, List<RawPendingImageDescription> PendingImages, List<string> Logs)
        ParseFnbBusinessPdf(byte[] pdfBytes, string fileName, ref int globalRowCounter)
    {
        var summary = new BankPdfStatementSummaryDto { FileName = fileName, BankFormat = "FNB_BUSINESS" };
        var transactions = new List<BankPdfTransactionPreviewDto>();
        var pendingImages = new List<RawPendingImageDescription>();
        var logs = new List<string>();

        // A document that cannot be opened throws to the caller, which logs the error and skips
        // the file.
        using var doc = PdfDocument.Open(new MemoryStream(pdfBytes));

        // Temp holding storage for grouped rows across all pages of THIS PDF file
        var allParsedRows = new List<ParsedRowCandidate>();

        foreach (var page in doc.GetPages())
        {
            // Pages with no extractable words are skipped.
            var pageWords = page.GetWords().ToList();
            if (!pageWords.Any())
                continue;

            // 1. Group words into Lines
            var lines = GroupWordsIntoLines(pageWords, yTolerance: 2.8);

            // 2. Extract summary headers / metadata from top of page
            foreach (var line in lines)
            {
                // Each line's words are read left to right and tested against every metadata
                // pattern; fields already set by an earlier line or page are kept.
                var lineText = string.Join(" ", line.Words.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)).Trim();
                ParseMetadataFromLine(lineText, summary);
            }

            // 3. Extract inline image strips located at X left bounds between 25 and 160
            var pageImages = page.GetImages()
                .Where(img => 
                    img.Bounds.Left >= 25.0 && img.Bounds.Left <= 160.0 &&
                    img.Bounds.Bottom >= 80.0 && img.Bounds.Bottom <= 730.0 && 
                    (img.Bounds.Top - img.Bounds.Bottom) <= 18.0 &&
                    (img.Bounds.Right - img.Bounds.Left) >= 15.0)
                .ToList();

            // 4. Isolate Table body rows by finding explicit column header coordinates
            double tableTopY = 730.0;
            // The table top sits just below a "Description" header word found in a fixed
            // horizontal band; without one, the default top is used.
            var descHeaderWord = pageWords.FirstOrDefault(w => 
                w.Text.Equals("Description", StringComparison.OrdinalIgnoreCase) && 
                w.BoundingBox.Left >= 150 && w.BoundingBox.Left <= 260);
            
            if (descHeaderWord != null)
            {
                tableTopY = descHeaderWord.BoundingBox.Bottom - 2.0; // Just below header text
            }

            // Table bottom is marked by "Closing Balance" text on the left
            double tableBottomY = 75.0;
            // The bottom marker is only looked for below the table top, and it can only raise the
            // default bottom, never lower it.
            var closingWord = pageWords.FirstOrDefault(w => 
                w.Text.Equals("Closing", StringComparison.OrdinalIgnoreCase) && 
                w.BoundingBox.Left >= 35 && w.BoundingBox.Left <= 70 && 
                w.BoundingBox.Bottom < tableTopY);

            if (closingWord != null)
            {
                tableBottomY = Math.Max(tableBottomY, closingWord.BoundingBox.Bottom + 3.0);
            }

            // Filter words strictly inside the table boundaries
            var tableWords = pageWords
                .Where(w => w.BoundingBox.Left >= 8 && w.BoundingBox.Left <= 35 && w.BoundingBox.Bottom < tableTopY && w.BoundingBox.Bottom > tableBottomY)
                .OrderByDescending(w => w.BoundingBox.Bottom)
                .ThenBy(w => w.BoundingBox.Left)
                .ToList();

            // Only words whose left edge lies between 8 and 35 are grouped here, so each line
            // holds just the leading date tokens used to detect a row; the full row is gathered
            // next from all of the page's words.
            var tableLines = GroupWordsIntoLines(tableWords, yTolerance: 2.5);

            foreach (var tLine in tableLines)
            {
                // Item1 is the line's average word bottom, used below as the row's vertical
                // position.
                double rowY = tLine.Item1;
                var words = tLine.Item2;

                var lineTokens = words.Select(w => w.Text).ToList();

                // Structural match: Starts with a valid 1-2 digit Day followed by a valid Month Abbreviation
                if (TryParseDayAndMonth(lineTokens, out int d, out int m))
                {
                    // Map words into X-Coordinate Columns
                    var rowWords = pageWords.Where(w => Math.Abs(w.BoundingBox.Bottom - rowY) <= 3.2 && w.BoundingBox.Left > 34).OrderBy(w => w.BoundingBox.Left).ToList();

                    // Row words within 3.2 of the row are split by left edge: 35–295 description,
                    // 295–425 reference, 425–488 amount, 488–548 balance, 548 and beyond charges.
                    // A word whose left edge falls just past a boundary lands in the neighbouring
                    // column.
                    var primaryTokens = rowWords.Where(w => w.BoundingBox.Left >= 35 && w.BoundingBox.Left < 295).Select(w => w.Text).ToList();
                    var secondaryTokens = rowWords.Where(w => w.BoundingBox.Left >= 295 && w.BoundingBox.Left < 425).Select(w => w.Text).ToList();
                    
                    var amountTokens = rowWords.Where(w => w.BoundingBox.Left >= 425 && w.BoundingBox.Left < 488).Select(w => w.Text).ToList();
                    var balanceTokens = rowWords.Where(w => w.BoundingBox.Left >= 488 && w.BoundingBox.Left < 548).Select(w => w.Text).ToList();
                    var chargeTokens = rowWords.Where(w => w.BoundingBox.Left >= 548).Select(w => w.Text).ToList();

                    // Parse amounts and signs
                    if (TryParseAmountAndSign(amountTokens, out decimal amount, out bool? amountIsCr))
                    {
                        // Whether the balance parsed is not checked. An unparsable balance stays
                        // 0, which usually leads the solver below to its fallback, continuing the
                        // chain as previous balance plus the flagged amount.
                        TryParseAmountAndSign(balanceTokens, out decimal balanceAmt, out bool? balanceIsCr);

                        // A charge is recorded only when the charges band holds a parsable amount;
                        // its Cr/Dr flag is discarded.
                        decimal? accruedCharge = null;
                        if (TryParseAmountAndSign(chargeTokens, out decimal chargeAmt, out _))
                            accruedCharge = chargeAmt;

                        // Check for row-matching inline image strips in the Description column region
                        byte[]? inlineImgBytes = null;
                        // An image is only looked for when no description text was found. The
                        // first qualifying image whose bottom lies within 4.5 of the row is taken,
                        // and one that cannot be rendered as PNG is ignored.
                        if (primaryTokens.Count == 0)
                        {
                            var matchedImg = pageImages.FirstOrDefault(img => Math.Abs(img.Bounds.Bottom - rowY) <= 4.5);
                            if (matchedImg != null && matchedImg.TryGetPng(out var pngBytes) && pngBytes != null)
                            {
                                inlineImgBytes = pngBytes;
                            }
                        }

                        // Amounts stay unsigned here because signs can only be decided once the
                        // opening balance is known, and it may appear on any page.
                        allParsedRows.Add(new ParsedRowCandidate
                        {
                            PageNumber = page.Number,
                            RowY = rowY,
                            Day = d,
                            Month = m,
                            PrimaryDescription = string.Join(" ", primaryTokens).Trim(),
                            SecondaryReference = string.Join(" ", secondaryTokens).Trim(),
                            RawAmount = amount,
                            ExplicitAmountIsCredit = amountIsCr,
                            RawBalance = balanceAmt,
                            ExplicitBalanceIsCredit = balanceIsCr,
                            AccruedCharge = accruedCharge,
                            InlineDescriptionPng = inlineImgBytes
                        });
                    }
                }
            }
        }

        // 5. Solve running balance sequences to determine missing debit vs credit directions
        int activeYear = summary.StatementEndDate?.Year ?? summary.StatementDate?.Year ?? DateTime.UtcNow.Year;
        // The chain starts at the header's opening balance, which the metadata pass has filled in
        // by now.
        decimal runningBalance = summary.OpeningBalance;

        foreach (var cand in allParsedRows)
        {
            // A zero amount produces no transaction and does not move the running balance.
            if (cand.RawAmount == 0)
                continue;

            int resolvedYear = ResolveTransactionYear(cand.Month, summary.StatementStartDate, summary.StatementEndDate, activeYear);
            // Days beyond the month's length are clamped: 31 in a 30-day month becomes 30, and 29
            // in February of a non-leap year becomes 28.
            int daysInMonth = DateTime.DaysInMonth(resolvedYear, cand.Month);
            int finalDay = Math.Min(cand.Day, daysInMonth);
            DateTime txDate = new DateTime(resolvedYear, cand.Month, finalDay);

            decimal decodedAmt;
            decimal decodedBal;

            // targetBalance is only used in the final fallback. An explicit Cr keeps the printed
            // balance, an explicit Dr negates it, and with no flag the raw value is kept, since
            // parsed amounts carry no minus sign.
            decimal rawBalNegated = -cand.RawBalance;
            decimal targetBalance = cand.ExplicitBalanceIsCredit == true
                ? cand.RawBalance
                : cand.ExplicitBalanceIsCredit == false
                    ? rawBalNegated
                    : (cand.RawBalance >= 0 ? cand.RawBalance : rawBalNegated);

            // Option A: Amount is Credit (+X)
            if (Math.Abs(cand.RawBalance - runningBalance - cand.RawAmount) <= 0.02m)
            {
                // The four options try each pairing of amount sign and balance sign, in order, and
                // take the first where the new balance equals the previous balance plus the amount
                // within two cents. Example: previous 1,000.00, amount 250.00 and balance 1,250.00
                // match A, a +250.00 credit; with a balance of 750.00 they match B, a −250.00
                // debit.
                decodedAmt = cand.RawAmount;
                decodedBal = cand.RawBalance;
            }
            // Option B: Amount is Debit (-X)
            else if (Math.Abs(cand.RawBalance - runningBalance + cand.RawAmount) <= 0.02m)
            {
                decodedAmt = -cand.RawAmount;
                decodedBal = cand.RawBalance;
            }
            // Option C: Balance is Debit
            else if (Math.Abs(rawBalNegated - runningBalance - cand.RawAmount) <= 0.02m)
            {
                // Options C and D read the printed balance as overdrawn. Example: previous
                // −450.00, amount 250.00, printed balance 200.00. A and B fail, while −200.00 −
                // (−450.00) − 250.00 = 0, so C gives a +250.00 credit and a −200.00 balance.
                decodedAmt = cand.RawAmount;
                decodedBal = rawBalNegated;
            }
            else if (Math.Abs(rawBalNegated - runningBalance + cand.RawAmount) <= 0.02m)
            {
                decodedAmt = -cand.RawAmount;
                decodedBal = rawBalNegated;
            }
            else
            {
                // Fallback to explicit flag mapping
                decodedAmt = (cand.ExplicitAmountIsCredit ?? false) ? cand.RawAmount : -cand.RawAmount;
                // With no match, the amount is a credit only when explicitly marked Cr and a debit
                // otherwise. The balance is the flagged printed balance, or continues the chain
                // when that is zero.
                decodedBal = targetBalance != 0 ? targetBalance : runningBalance + decodedAmt;
            }

            // The next row is compared against this decoded balance, which is the printed balance
            // in every case except the fallback with a zero balance.
            runningBalance = decodedBal;

            var descFmt = FormatDescriptionAndReference(cand.PrimaryDescription, cand.SecondaryReference);

            var tx = new BankPdfTransactionPreviewDto
            {
                RowNumber = globalRowCounter++,
                PageNumber = cand.PageNumber,
                FileName = fileName,
                TransactionDate = txDate,
                Reference = descFmt.Reference,
                Description = descFmt.Description,
                Amount = decodedAmt,
                RunningBalance = decodedBal,
                AccruedBankCharge = cand.AccruedCharge,
                ExtractedFromImage = cand.InlineDescriptionPng != null && string.IsNullOrWhiteSpace(cand.PrimaryDescription)
            };

            // Only image-only rows are queued, and the row object itself is held so the OCR step
            // can edit it after this method returns.
            if (tx.ExtractedFromImage && cand.InlineDescriptionPng != null)
            {
                pendingImages.Add(new RawPendingImageDescription
                {
                    PageNumber = cand.PageNumber,
                    RowY = cand.RowY,
                    PngBytes = cand.InlineDescriptionPng,
                    TargetTransaction = tx
                });
            }

            transactions.Add(tx);
        }

        logs.Add($"Parsed '{fileName}' (Account: {summary.AccountNumber}, Period: {summary.StatementStartDate:yyyy-MM-dd} to {summary.StatementEndDate:yyyy-MM-dd}): {transactions.Count} financial transaction(s) extracted ({pendingImages.Count} inline image description(s) queued for OCR).");

        return (summary, transactions, pendingImages, logs);
    }

    /// <summary>
    /// Month keys match ignoring case and include alternate spellings for the same month; for
    /// example, both "MAR" and "MRT" give 3.
    /// </summary>
    private static readonly Dictionary<string, int> MonthAbbrevToNumber = new(StringComparer.OrdinalIgnoreCase)
    {
        { "JAN", 1 }, { "FEB", 2 }, { "MAR", 3 }, { "MRT", 3 }, { "APR", 4 }, { "MAY", 5 }, { "MEI", 5 },
        { "JUN", 6 }, { "JUL", 7 }, { "AUG", 8 }, { "SEP", 9 }, { "OCT", 10 }, { "OKT", 10 }, { "NOV", 11 }, { "DEC", 12 }, { "DES", 12 }
    };

    /// <summary>
    /// One dated table row as read from the page, before its sign is known. Amount and balance are
    /// unsigned, and the explicit flags are null when no Cr/Dr suffix was printed.
    /// </summary>
    private sealed class ParsedRowCandidate
    {
        public int PageNumber { get; set; }
        public double RowY { get; set; }
        public int Day { get; set; }
        public int Month { get; set; }
        public string PrimaryDescription { get; set; } = string.Empty;
        public string SecondaryReference { get; set; } = string.Empty;
        public decimal RawAmount { get; set; }
        public bool? ExplicitAmountIsCredit { get; set; }
        public decimal RawBalance { get; set; }
        public bool? ExplicitBalanceIsCredit { get; set; }
        public decimal? AccruedCharge { get; set; }
        public byte[]? InlineDescriptionPng { get; set; }
    }

    private static readonly Regex StatementPeriodRegex = new(@"Statement\s+Period\s*:\s*(?<Start>\d{1,2}\s+[A-Za-z]+\s+\d{4})\s+to\s+(?<End>\d{1,2}\s+[A-Za-z]+\s+\d{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex StatementDateRegex = new(@"Statement\s+Date\s*:\s*(?<Date>\d{1,2}\s+[A-Za-z]+\s+\d{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The account line needs a word ending in "Account", a colon and 8 to 16 digits; Type captures
    /// the letters and spaces before it.
    /// </summary>
    private static readonly Regex AccountHeaderRegex = new(@"(?<Type>[A-Za-z\s]*Account)\s*:\s*(?<AccNo>\d{8,16})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex StatementNumRegex = new(@"Statement\s+Number\s*:\s*(?<Num>\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Header amounts must have exactly two decimals and may carry a Cr or Dr suffix; with no
    /// suffix the value is taken as positive.
    /// </summary>
    private static readonly Regex OpeningBalanceRegex = new(@"Opening\s+Balance\s+(?<Amt>[\d,]+\.\d{2})\s*(?<Sign>Cr|Dr)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ClosingBalanceRegex = new(@"Closing\s+Balance\s+(?<Amt>[\d,]+\.\d{2})\s*(?<Sign>Cr|Dr)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures a count and a total from lines such as "No. Credit Transactions 12 4,500.00".
    /// </summary>
    private static readonly Regex CreditTurnoverRegex = new(@"No\.\s*Credit\s+Transactions\s+(?<Cnt>\d+)\s+(?<Amt>[\d,]+\.\d{2})\s*(?<Sign>Cr|Dr)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DebitTurnoverRegex = new(@"No\.\s*Debit\s+Transactions\s+(?<Cnt>\d+)\s+(?<Amt>[\d,]+\.\d{2})\s*(?<Sign>Cr|Dr)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches the whole token only: grouped thousands or plain digits, exactly two decimals and an
    /// optional attached Cr/Dr. A leading minus or any extra text fails.
    /// </summary>
    private static readonly Regex NumericAmountTokenRegex = new(@"^(?<Num>\d{1,3}(?:,\d{3})*\.\d{2}|\d+\.\d{2})(?<Sign>Cr|Dr)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Groups words into lines by their vertical position, each line ordered left to right.
    private static List<(double YCenter, List<Word> Words)> GroupWordsIntoLines(IEnumerable<Word> words, double yTolerance)
    {
        var sortedWords = words.OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left).ToList();
        var groups = new List<List<Word>>();

        foreach (var w in sortedWords)
        {
            double wY = w.BoundingBox.Bottom;
            // A word joins the first existing group whose current average bottom is within
            // yTolerance, so the average drifts as words are added. Example with tolerance 2.8:
            // bottoms 503.0, 501.5 and 500.0 all join one group, whose average is 503.0 and then
            // 502.25.
            var bestGroup = groups.FirstOrDefault(g => Math.Abs(g.Average(x => x.BoundingBox.Bottom) - wY) <= yTolerance);
            if (bestGroup != null)
            {
                bestGroup.Add(w);
            }
            else
            {
                groups.Add(new List<Word> { w });
            }
        }

        // Groups are returned top to bottom (larger bottoms first), each ordered left to right.
        return groups.Select(g => (
            YCenter: g.Average(x => x.BoundingBox.Bottom),
            Words: g.OrderBy(w => w.BoundingBox.Left).ToList()
        )).OrderByDescending(t => t.YCenter).ToList();
    }

    /// <summary>
    /// Each field is only set while it is still empty or zero, so the first matching line wins. A
    /// balance or count that really parses as zero leaves the field open for a later line to
    /// overwrite.
    /// </summary>
    private static void ParseMetadataFromLine(string lineText, BankPdfStatementSummaryDto summary)
    {
        if (string.IsNullOrWhiteSpace(lineText))
            return;

        if (string.IsNullOrEmpty(summary.AccountNumber))
        {
            var accMatch = AccountHeaderRegex.Match(lineText);
            if (accMatch.Success)
            {
                summary.AccountType = accMatch.Groups["Type"].Value.Trim();
                summary.AccountNumber = accMatch.Groups["AccNo"].Value.Trim();
            }
        }

        if (string.IsNullOrEmpty(summary.StatementNumber))
        {
            var numMatch = StatementNumRegex.Match(lineText);
            if (numMatch.Success)
            {
                summary.StatementNumber = numMatch.Groups["Num"].Value.Trim();
            }
        }

        // Dates are parsed with the invariant culture. Whether later lines are tried depends only
        // on the start date still being empty; a failed parse leaves that date null.
        if (!summary.StatementStartDate.HasValue)
        {
            var periodMatch = StatementPeriodRegex.Match(lineText);
            if (periodMatch.Success)
            {
                if (DateTime.TryParse(periodMatch.Groups["Start"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var sDate))
                    summary.StatementStartDate = sDate;
                if (DateTime.TryParse(periodMatch.Groups["End"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var eDate))
                    summary.StatementEndDate = eDate;
            }
        }

        if (!summary.StatementDate.HasValue)
        {
            var dateMatch = StatementDateRegex.Match(lineText);
            if (dateMatch.Success && DateTime.TryParse(dateMatch.Groups["Date"].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var sDate))
            {
                summary.StatementDate = sDate;
            }
        }

        if (summary.OpeningBalance == 0 && lineText.Contains("Opening Balance", StringComparison.OrdinalIgnoreCase))
        {
            var obMatch = OpeningBalanceRegex.Match(lineText);
            if (obMatch.Success && decimal.TryParse(obMatch.Groups["Amt"].Value.Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var amt))
            {
                bool isDr = string.Equals(obMatch.Groups["Sign"].Value, "Dr", StringComparison.OrdinalIgnoreCase);
                // A Dr suffix makes the balance negative; no suffix or Cr keeps it positive.
                summary.OpeningBalance = isDr ? -amt : amt;
            }
        }

        if (summary.ClosingBalance == 0 && lineText.Contains("Closing Balance", StringComparison.OrdinalIgnoreCase))
        {
            var cbMatch = ClosingBalanceRegex.Match(lineText);
            if (cbMatch.Success && decimal.TryParse(cbMatch.Groups["Amt"].Value.Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var amt))
            {
                bool isDr = string.Equals(cbMatch.Groups["Sign"].Value, "Dr", StringComparison.OrdinalIgnoreCase);
                summary.ClosingBalance = isDr ? -amt : amt;
            }
        }

        // The count and the total are parsed independently, so one can be set while the other
        // stays zero.
        if (summary.ExpectedCreditCount == 0 && lineText.Contains("Credit Transactions", StringComparison.OrdinalIgnoreCase))
        {
            var cMatch = CreditTurnoverRegex.Match(lineText);
            if (cMatch.Success)
            {
                if (int.TryParse(cMatch.Groups["Cnt"].Value, out var cnt))
                    summary.ExpectedCreditCount = cnt;
                if (decimal.TryParse(cMatch.Groups["Amt"].Value.Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var amt))
                    summary.ExpectedCreditTotal = amt;
            }
        }

        if (summary.ExpectedDebitCount == 0 && lineText.Contains("Debit Transactions", StringComparison.OrdinalIgnoreCase))
        {
            var dMatch = DebitTurnoverRegex.Match(lineText);
            if (dMatch.Success)
            {
                if (int.TryParse(dMatch.Groups["Cnt"].Value, out var dCnt))
                    summary.ExpectedDebitCount = dCnt;
                if (decimal.TryParse(dMatch.Groups["Amt"].Value.Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var amt))
                    summary.ExpectedDebitTotal = amt;
            }
        }
    }

    /// <summary>
    /// Accepts a row when its leading tokens are a day from 1 to 31 and a known month abbreviation,
    /// given either as two tokens or as one token holding both. The day is not checked against the
    /// month here; it is clamped later. Example: ["4", "May"] gives day 4 and month 5.
    /// </summary>
    private static bool TryParseDayAndMonth(List<string> tokens, out int day, out int month)
    {
        day = 0;
        month = 0;
        if (tokens == null || tokens.Count == 0) return false;

        // Pattern 1: Separate tokens => ["4", "May"]
        if (tokens.Count >= 2)
        {
            if (int.TryParse(tokens[0], out int d) && d >= 1 && d <= 31 && MonthAbbrevToNumber.TryGetValue(tokens[1], out int m))
            {
                day = d;
                month = m;
                return true;
            }
        }

        // Pattern 2: Combined token => ["4 May"]
        string cleaned = string.Join(" ", tokens).Trim();
        // The combined pattern needs the whole joined text to be exactly a day and three letters,
        // so any extra token fails here.
        var m1 = Regex.Match(cleaned, @"^(?<Day>\d{1,2})\s+(?<Mon>[A-Za-z]{3})$");
        if (m1.Success && int.TryParse(m1.Groups["Day"].Value, out int dDay) && dDay >= 1 && dDay <= 31)
        {
            if (MonthAbbrevToNumber.TryGetValue(m1.Groups["Mon"].Value, out int mNum))
            {
                day = dDay;
                month = mNum;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rejoins split number fragments without spaces, so a Cr or Dr printed as a separate word is
    /// attached to the number. Example: ["100.00", "Cr"] gives 100.00 with isCredit true, and
    /// ["250.00"] gives 250.00 with isCredit null. Returns false with amount 0 for empty input or
    /// anything that is not a single whole amount.
    /// </summary>
    private static bool TryParseAmountAndSign(List<string> tokens, out decimal amount, out bool? isCredit)
    {
        amount = 0;
        isCredit = null;

        if (tokens == null || tokens.Count == 0) return false;

        // Concat tokens to reassemble fragments => ["1", "31,867.59"] becomes "131,867.59"
        string combined = string.Join("", tokens).Trim();

        var match = NumericAmountTokenRegex.Match(combined);
        if (!match.Success)
        {
            return false;
        }

        string raw = match.Groups["Num"].Value.Replace(",", "");
        if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out amount))
        {
            return false;
        }

        // An absent suffix leaves isCredit null, which the balance solver treats as unknown.
        string sign = match.Groups["Sign"].Value;
        if (string.Equals(sign, "Cr", StringComparison.OrdinalIgnoreCase))
        {
            isCredit = true;
        }
        else if (string.Equals(sign, "Dr", StringComparison.OrdinalIgnoreCase))
        {
            isCredit = false;
        }

        return true;
    }

    /// <summary>
    /// Picks a year for a month-only date from the statement period. A period within one year uses
    /// that year. For a period crossing a year end, the start and end months take their own years,
    /// months before the start month take the end year, and other months take the start year.
    /// Example: a period from month 12 of year Y to month 2 of Y+1 gives 12 → Y, 1 → Y+1 and 2 →
    /// Y+1. Without both dates, the fallback year is used.
    /// </summary>
    private static int ResolveTransactionYear(int txMonth, DateTime? startDate, DateTime? endDate, int fallbackYear)
    {
        if (startDate.HasValue && endDate.HasValue)
        {
            if (startDate.Value.Year == endDate.Value.Year)
                return endDate.Value.Year;

            if (txMonth == startDate.Value.Month) return startDate.Value.Year;
            if (txMonth == endDate.Value.Month) return endDate.Value.Year;
            if (txMonth < startDate.Value.Month) return endDate.Value.Year;
            return startDate.Value.Year;
        }
        return fallbackYear;
    }
}
