/*
 * Exposes authenticated HTTP endpoints that bring bank transactions in as unposted drafts, from
 * bank sync, PDF statements, CSV uploads or manual entry. Users then map each draft to customers,
 * suppliers or ledger accounts, and mapped drafts are posted as double-entry journals. A draft is
 * a CashBankTransaction with IsPosted false; mapping replaces its lines, and BulkPost turns each
 * one into a JournalEntry, updates customer and supplier balances and documents, and queues
 * sub-ledger allocations that run only after one shared SaveChangesAsync. The CSV path infers the
 * delimiter, header and column roles, converts amounts to home currency with per-date rates, and
 * flags rows that match earlier imports. Posted transactions can no longer be remapped or deleted
 * through these endpoints.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.BankIntegration;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Services;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Controllers;

/// <summary>
/// Routed under api/CashBankTransactions through the [controller] token, and every action requires
/// an authenticated caller because of the class-level Authorize attribute.
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
public class CashBankTransactionsController : ControllerBase
{
    /// <summary>
    /// Company database context shared by every action; most writes are staged on it and committed
    /// by a single SaveChangesAsync per request.
    /// </summary>
    private readonly CompanyDbContext _context;
    /// <summary>
    /// Pulls transactions from a configured bank feed into drafts; used only by SyncBank.
    /// </summary>
    private readonly BankSyncService _syncService;
    /// <summary>
    /// Supplies the home currency and dated exchange rates; a rate here is multiplied with a
    /// foreign amount to give the home amount.
    /// </summary>
    private readonly ForexService _forexService;
    /// <summary>
    /// Applies sub-ledger allocations, called only after BulkPost has saved the journal lines those
    /// allocations point to.
    /// </summary>
    private readonly SubLedgerAllocationService _allocationService;
    /// <summary>
    /// Parses PDF statements in two stages: a preview that writes nothing, and a commit that
    /// reports imported and duplicate counts.
    /// </summary>
    private readonly BankPdfImportService _pdfImportService;

    /// <summary>
    /// All services arrive through dependency injection; the constructor only stores them.
    /// </summary>
    public CashBankTransactionsController(CompanyDbContext context, BankSyncService syncService, ForexService forexService, SubLedgerAllocationService allocationService, BankPdfImportService pdfImportService)
    {
        _context = context;
        _syncService = syncService;
        _forexService = forexService;
        _allocationService = allocationService;
        _pdfImportService = pdfImportService;
    }

    /// <summary>
    /// Lists the configured bank feed accounts with their ledger account and that account's
    /// currency loaded, so the client can show currency without a second call.
    /// </summary>
    [HttpGet("sync-accounts")]
    public async Task<ActionResult<IEnumerable<BankSyncAccount>>> GetSyncAccounts()
    {
        return await _context.BankSyncAccounts
            .Include(a => a.Account)
            .ThenInclude(acc => acc.Currency)
            .ToListAsync();
    }

    /// <summary>
    /// Saves the posted body as a new feed account as-is; no fields are checked or defaulted here.
    /// </summary>
    [HttpPost("sync-accounts")]
    public async Task<ActionResult<BankSyncAccount>> CreateSyncAccount(BankSyncAccount syncAccount)
    {
        _context.BankSyncAccounts.Add(syncAccount);
        await _context.SaveChangesAsync();
        return Ok(syncAccount);
    }

    /// <summary>
    /// Draft queue: every unposted transaction, newest first, with currency, bank account currency
    /// and mapped lines with their VAT rates loaded for display.
    /// </summary>
    [HttpGet("drafts")]
    public async Task<ActionResult<IEnumerable<CashBankTransaction>>> GetDrafts()
    {
        var drafts = await _context.CashBankTransactions
            .Include(t => t.Currency)
            .Include(t => t.BankAccount)
                .ThenInclude(a => a.Currency)
            .Include(t => t.Lines)
                .ThenInclude(l => l.VatRate)
            .Where(t => !t.IsPosted)
            .OrderByDescending(t => t.TransactionDate)
            .ToListAsync();
        return drafts;
    }

    /// <summary>
    /// Same shape as GetDrafts but only posted transactions, so together the two endpoints split
    /// the table by IsPosted.
    /// </summary>
    [HttpGet("history")]
    public async Task<ActionResult<IEnumerable<CashBankTransaction>>> GetHistory()
    {
        var history = await _context.CashBankTransactions
            .Include(t => t.Currency)
            .Include(t => t.BankAccount)
                .ThenInclude(a => a.Currency)
            .Include(t => t.Lines)
                .ThenInclude(l => l.VatRate)
            .Where(t => t.IsPosted)
            .OrderByDescending(t => t.TransactionDate)
            .ToListAsync();
        return history;
    }

    /// <summary>
    /// Suggests mapping lines for a new bank description by copying the mapping of the latest
    /// posted transaction whose description contains it.
    /// </summary>
    [HttpGet("suggest-mapping")]
    public async Task<ActionResult<IEnumerable<CashBankTransactionLine>>> SuggestMapping([FromQuery] string description)
    {
        // Blank or missing text yields an empty list rather than matching every posted
        // transaction.
        if (string.IsNullOrWhiteSpace(description))
            return Ok(new List<CashBankTransactionLine>());

        // Both sides are lowercased so the Contains match ignores case; for example "ACME PAYMENT"
        // finds a posted row described as "Acme payment ref 12".
        var query = description.ToLower();

        // Only posted transactions are searched, and the most recent by TransactionDate wins when
        // several match.
        var previousTransaction = await _context.CashBankTransactions
            .Include(t => t.Lines)
            .Where(t => t.IsPosted && t.BankDescription != null && t.BankDescription.ToLower().Contains(query))
            .OrderByDescending(t => t.TransactionDate)
            .FirstOrDefaultAsync();

        // No earlier match is not an error; the client just gets no suggestion.
        if (previousTransaction == null)
            return Ok(new List<CashBankTransactionLine>());

        // Only mapping type, target and VAT rate are copied; amounts are left at their defaults
        // and the narration becomes the requested description. The lines are returned without
        // being saved.
        var suggestedLines = previousTransaction.Lines.Select(l => new CashBankTransactionLine
        {
            MappingType = l.MappingType,
            TargetId = l.TargetId,
            VatRateId = l.VatRateId,
            Narration = description
        }).ToList();

        return Ok(suggestedLines);
    }

    /// <summary>
    /// Runs a feed sync for the feed account id, optionally from a start date, and returns how many
    /// transactions it brought in.
    /// </summary>
    [HttpPost("sync/{id}")]
    public async Task<IActionResult> SyncBank(Guid id, [FromQuery] DateTime? fromDate)
    {
        try
        {
            // A null fromDate is passed through unchanged, so the service decides the start of the
            // range.
            var count = await _syncService.SyncBankTransactionsAsync(id, fromDate);
            return Ok(new { Count = count });
        }
        catch (Exception ex)
        {
            // Any failure in the sync is turned into a 400 carrying only the exception message.
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Replaces the full set of mapping lines on a draft with the posted list; it is a replace, not
    /// a merge.
    /// </summary>
    [HttpPut("{id}/map")]
    public async Task<IActionResult> UpdateMapping(Guid id, List<CashBankTransactionLine> lines, [FromQuery] string? description)
    {
        var transaction = await _context.CashBankTransactions
            .Include(t => t.Lines)
            .FirstOrDefaultAsync(t => t.TransactionId == id);

        // Unknown id gives 404 before any change is staged.
        if (transaction == null) return NotFound();
        // Posted transactions already have a journal, so changing their lines here is refused.
        if (transaction.IsPosted) return BadRequest("Cannot modify posted transaction.");

        // The description is overwritten only when a non-empty value is supplied; otherwise the
        // stored bank text stays.
        if (!string.IsNullOrEmpty(description))
        {
            transaction.BankDescription = description;
        }

        // Old lines are marked for deletion first and the new ones added after, so one
        // SaveChangesAsync swaps them together.
        _context.CashBankTransactionLines.RemoveRange(transaction.Lines);

        // An empty list leaves the draft with no lines, which makes it skipped by BulkPost and
        // eligible for DeleteUnallocatedDrafts.
        foreach (var line in lines)
        {
            // Each incoming line is tied to this transaction regardless of any TransactionId the
            // client sent.
            line.TransactionId = transaction.TransactionId;
            _context.CashBankTransactionLines.Add(line);
        }

        await _context.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// Creates a draft from a hand-entered transaction, filling in currency, exchange rate and
    /// whichever of the home or foreign total is missing.
    /// </summary>
    [HttpPost("manual-entry")]
    public async Task<ActionResult<CashBankTransaction>> CreateManualEntry(CashBankTransaction transaction)
    {
        // Fetched first because it is the last fallback for the currency and the reference point
        // for deciding whether the entry is foreign.
        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        var bankAccount = await _context.ChartOfAccounts.FindAsync(transaction.BankAccountId);
        // Currency precedence: the value on the request, then the bank account's currency, then
        // home currency; a missing bank account just falls through.
        var txCurrencyId = transaction.CurrencyId ?? bankAccount?.CurrencyId ?? homeCurrency.CurrencyId;
        transaction.CurrencyId = txCurrencyId;

        // Apply forex conversion properties: compute local home currency amount if foreign
        if (txCurrencyId != homeCurrency.CurrencyId)
        {
            // A rate of zero, a negative rate or exactly 1.0 is treated as unset and replaced by
            // the dated rate for the transaction date.
            if (transaction.ExchangeRate <= 0 || transaction.ExchangeRate == 1.0M)
                transaction.ExchangeRate = await _forexService.GetCurrentRateAsync(txCurrencyId, transaction.TransactionDate);
            
            // Home total below one cent counts as missing, so it is derived from the foreign
            // total; for example 200.00 at rate 18.25 gives 3650.00. When both totals are given
            // they are kept as sent.
            if (transaction.ForeignTotalAmount != 0 && Math.Abs(transaction.TotalAmount) < 0.01M)
            {
                transaction.TotalAmount = Math.Round(transaction.ForeignTotalAmount * transaction.ExchangeRate, 2);
            }
            else if (transaction.ForeignTotalAmount == 0 && transaction.TotalAmount != 0)
            {
                // Reverse case: only a home total was given, so foreign = total / rate, e.g.
                // 3650.00 / 18.25 = 200.00; the guard keeps a division by zero out.
                transaction.ForeignTotalAmount = transaction.ExchangeRate > 0 
                    ? Math.Round(transaction.TotalAmount / transaction.ExchangeRate, 2) 
                    : transaction.TotalAmount;
            }
        }
        else
        {
            // Home-currency entries always carry rate 1 and a foreign total equal to the home
            // total, overwriting anything sent.
            transaction.ExchangeRate = 1.0M;
            transaction.ForeignTotalAmount = transaction.TotalAmount;
        }

        _context.CashBankTransactions.Add(transaction);
        await _context.SaveChangesAsync();
        
        return Ok(transaction);
    }

    /// <summary>
    /// Parses uploaded PDF statements and returns a preview without writing any transactions;
    /// bankFormat selects the statement layout and defaults to "FNB_BUSINESS".
    /// </summary>
    [HttpPost("preview-pdf")]
    public async Task<ActionResult<BankPdfPreviewResult>> PreviewBankPdf([FromForm] List<IFormFile> files, [FromForm] Guid? bankAccountId, [FromForm] string bankFormat = "FNB_BUSINESS")
    {
        // Rejects requests with no files at all; empty files are filtered later.
        if (files == null || files.Count == 0)
            return BadRequest("Please upload at least one PDF bank statement file.");

        try
        {
            var fileStreams = new List<(string fileName, Stream stream)>();
            foreach (var file in files)
            {
                // Zero-length uploads are skipped silently, so the service can receive an empty
                // list if every file was empty.
                if (file.Length > 0)
                {
                    // Each upload is copied into memory so the service gets a seekable stream that
                    // stays valid after the form stream is read.
                    var ms = new MemoryStream();
                    await file.CopyToAsync(ms);
                    // Rewind after copying; without it the service would start reading at the end
                    // and see no data.
                    ms.Position = 0;
                    fileStreams.Add((file.FileName, ms));
                }
            }

            try
            {
                // The request-aborted token lets the parse stop when the client disconnects.
                var result = await _pdfImportService.PreviewPdfFilesAsync(fileStreams, bankAccountId, bankFormat, HttpContext.RequestAborted);
                return Ok(result);
            }
            finally
            {
                // Cleanup streams
                foreach (var (_, ms) in fileStreams)
                {
                    // Runs whether the preview succeeds or throws, so the in-memory copies are
                    // released before the error path returns.
                    ms.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Commits transactions the client chose from a preview into the given bank account.
    /// </summary>
    [HttpPost("import-pdf")]
    public async Task<IActionResult> ImportBankPdf([FromBody] BankPdfCommitRequest request)
    {
        // The target account must be a non-empty Guid because every imported row is attached to
        // it.
        if (request == null || request.BankAccountId == Guid.Empty)
            return BadRequest("A valid target bank account is required.");

        try
        {
            // The service reports both new rows and rows it treated as duplicates; both are echoed
            // back.
            var (importedCount, duplicateCount) = await _pdfImportService.CommitImportAsync(request, HttpContext.RequestAborted);
            return Ok(new { ImportedCount = importedCount, DuplicateCount = duplicateCount });
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Imports a bank CSV of unknown layout: detects the delimiter and header, infers date, amount,
    /// balance and description columns, then saves one draft per usable row.
    /// </summary>
    [HttpPost("upload-csv")]
    public async Task<IActionResult> UploadCsv([FromForm] IFormFile file, [FromForm] Guid bankAccountId)
    {
        if (file == null || file.Length == 0)
            return BadRequest("No file uploaded.");

        // The bank account's currency, or home currency when the account is not found, decides
        // whether rows need conversion.
        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        var bankAccount = await _context.ChartOfAccounts.FindAsync(bankAccountId);
        // Every row in the file is assumed to be in this one currency.
        var bankCurrencyId = bankAccount?.CurrencyId ?? homeCurrency.CurrencyId;
        bool isForeignBank = bankCurrencyId != homeCurrency.CurrencyId;

        var transactions = new List<CashBankTransaction>();
        var lines = new List<string[]>();
        // Comma is the default; only the first non-blank line can switch it.
        char delimiter = ',';

        // The reader is disposed at the end of the method through the using declaration.
        using var reader = new StreamReader(file.OpenReadStream());
        string? line;
        bool isFirstLine = true;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            // Blank lines are dropped before delimiter detection, so a leading blank line cannot
            // decide the delimiter.
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // The delimiter is chosen once, from the first non-blank line, and applied to every
            // later line.
            if (isFirstLine)
            {
                isFirstLine = false;
                delimiter = ',';
                // Semicolon wins only when it outnumbers commas; for "Date;Amount;Desc, extra"
                // that is two semicolons to one comma, so ';' is used.
                if (line.Contains(";"))
                {
                    int commaCount = line.Count(c => c == ',');
                    int semicolonCount = line.Count(c => c == ';');
                    if (semicolonCount > commaCount)
                        delimiter = ';';
                }
            }

            // Every delimiter character splits the line; each cell is then trimmed of spaces and
            // surrounding double and single quotes.
            var parts = line.Split(delimiter).Select(p => p.Trim().Trim('"').Trim('\'')).ToArray();
            // Lines with fewer than two cells are ignored as titles or footers, so all later logic
            // sees at least two columns per row.
            if (parts.Length >= 2)
            {
                lines.Add(parts);
            }
        }

        // Nothing usable remained after filtering, so there is nothing to analyse.
        if (!lines.Any())
            return BadRequest("CSV file is empty or has invalid formatting.");

        // Rows can have different widths; all per-column counters are sized to the widest row.
        int maxCols = lines.Max(l => l.Length);

        // 1. Analyze columns for date, numeric, and text content
        int[] dateCounts = new int[maxCols];
        // Counts, per column, how many data rows parse as an amount.
        int[] numCounts = new int[maxCols];
        int[] textCounts = new int[maxCols];

        // 2. Header Matching: look for header column indices
        int headerRowIndex = -1;
        // Only the first fifteen rows are searched for a header, which allows for preamble lines
        // above the table.
        for (int i = 0; i < Math.Min(15, lines.Count); i++)
        {
            var rowParts = lines[i];
            int score = 0;
            foreach (var col in rowParts)
            {
                var low = col.ToLowerInvariant();
                // Each cell adds at most one point even if it matches several groups; "Transaction
                // Date" scores through "date" alone.
                if (low.Contains("date")) score++;
                else if (low.Contains("amount") || low.Contains("amt") || low.Contains("charge") || low.Contains("credit") || low.Contains("debit") || low.Contains("value")) score++;
                else if (low.Contains("balance") || low.Contains("bal")) score++;
                else if (low.Contains("desc") || low.Contains("narr") || low.Contains("memo") || low.Contains("ref") || low.Contains("detail") || low.Contains("payee")) score++;
            }

            // Two recognised column names are enough; "Date,Description,Amount" scores three and
            // becomes the header on the row where it is found.
            if (score >= 2)
            {
                headerRowIndex = i;
                break;
            }
        }

        // Data starts right after the header, or at row zero when none was found.
        bool hasHeader = headerRowIndex != -1;
        int dataStart = hasHeader ? headerRowIndex + 1 : 0;

        // A first row that does not start with a date is treated as a header
        if (!hasHeader && lines.Count > 0)
        {
            // A first cell such as "Account Statement" fails date parsing and marks row zero as
            // header even though it scored under two.
            var firstRow = lines[0];
            if (firstRow.Length != 0 && !ParseDate(firstRow[0], out _))
            {
                hasHeader = true;
                headerRowIndex = 0;
                dataStart = 1;
            }
        }

        int totalRows = 0;
        // Statistics cover only data rows, so header text does not count as text, dates or
        // numbers.
        for (int i = dataStart; i < lines.Count; i++)
        {
            var parts = lines[i];
            totalRows++;
            for (int col = 0; col < parts.Length; col++)
            {
                // A cell can count as both date and number; "20240105" parses both ways.
                if (ParseDate(parts[col], out _)) dateCounts[col]++;
                if (ParseAmount(parts[col], out _)) numCounts[col]++;
                // Text weight is total character count, so long descriptions make a column the
                // strongest description candidate later.
                textCounts[col] += parts[col].Length;
            }
        }

        // 3. Resolve indices
        int dateCol = -1;
        int amountCol = -1;
        int balanceCol = -1;
        int descCol = -1;

        // First check headers if they exist
        if (hasHeader && headerRowIndex >= 0 && headerRowIndex < lines.Count)
        {
            // Header names fill the roles directly; when several headers match the same role, the
            // right-most one wins because later columns overwrite earlier ones.
            var headerParts = lines[headerRowIndex];
            for (int i = 0; i < headerParts.Length; i++)
            {
                var low = headerParts[i].ToLowerInvariant();
                // Date is tested first, so "Value Date" becomes the date column rather than an
                // amount column.
                if (low.Contains("date")) dateCol = i;
                else if (low.Contains("balance") || low.Contains("bal")) balanceCol = i;
                else if (low.Contains("amount") || low.Contains("amt") || low.Contains("charge") || low.Contains("credit") || low.Contains("debit") || low.Contains("value")) amountCol = i;
                else if (low.Contains("desc") || low.Contains("narr") || low.Contains("memo") || low.Contains("ref") || low.Contains("detail") || low.Contains("payee")) descCol = i;
            }
        }

        // Fallback to statistic analysis on missing components
        if (dateCol == -1)
        {
            // Picks the column with the most parseable dates; ties keep the left-most because the
            // comparison is strict.
            int maxDate = 0;
            for (int i = 0; i < maxCols; i++)
            {
                if (dateCounts[i] > maxDate)
                {
                    maxDate = dateCounts[i];
                    dateCol = i;
                }
            }
            // With no parseable dates anywhere, column zero is assumed, and rows will then be
            // dropped when their dates fail to parse.
            if (dateCol == -1) dateCol = 0;
        }

        // Runs when either amount or balance is unknown; a successful Strategy A sets both,
        // replacing one that came from a header.
        if (amountCol == -1 || balanceCol == -1)
        {
            int bestCol = -1;
            int bestPred = -1;
            // Holds the highest match count accepted so far; a later pair must beat it strictly,
            // so the first best pair found is kept on ties.
            int secondBestPred = 0;

            // Strategy A: Numeric Running Balance Delta
            for (int i = 0; i < maxCols; i++)
            {
                if (i == dateCol) continue;
                for (int j = 0; j < maxCols; j++)
                {
                    if (j == dateCol || j == i) continue;
                    int totalDeltaChecks = 0;
                    int positivePreds = 0;
                    int negativePreds = 0;

                    // Compares each data row with the row above it, so at least two data rows are
                    // needed for any check.
                    for (int rIdx = dataStart + 1; rIdx < lines.Count; rIdx++)
                    {
                        var pPrev = lines[rIdx - 1];
                        var pCurr = lines[rIdx];
                        if (i < pPrev.Length && j < pPrev.Length && i < pCurr.Length && j < pCurr.Length)
                        {
                            // A check only counts when all four cells parse, so blank cells in
                            // either column skip the row pair.
                            if (ParseAmount(pCurr[i], out var currVal) && 
                                ParseAmount(pPrev[i], out var prevVal) && 
                                ParseAmount(pCurr[j], out var currBal) && 
                                ParseAmount(pPrev[j], out var prevBal))
                            {
                                totalDeltaChecks++;
                                // Balance after plus-sign amount: previous balance 100, current
                                // amount -20, current balance 80 gives 80 - 100 - (-20) = 0,
                                // within the two-cent tolerance.
                                if (Math.Abs(currBal - prevBal - currVal) < 0.02M) positivePreds++;
                                // Covers statements ordered newest first, where the previous row's
                                // amount explains the step from its balance down to the current
                                // one.
                                if (Math.Abs(prevBal - currBal - prevVal) < 0.02M) negativePreds++;
                            }
                        }
                    }
                    int maxPreds = Math.Max(positivePreds, negativePreds);
                    // A pair qualifies with at least two matching steps and at least half of its
                    // checked steps matching; 3 of 5 passes, 1 of 1 does not.
                    if (maxPreds >= 2 && maxPreds > secondBestPred && totalDeltaChecks > 0 && ((double)maxPreds / (double)totalDeltaChecks) >= 0.5)
                    {
                        secondBestPred = maxPreds;
                        bestCol = i;
                        bestPred = j;
                    }
                }
            }

            // Column i is the amount and column j the running balance that it explains.
            if (bestCol != -1 && bestPred != -1)
            {
                amountCol = bestCol;
                balanceCol = bestPred;
            }
            else
            {
                // Strategy B: Standard numeric percentage structural rules fallback
                var numericCols = new List<int>();
                // A column counts as numeric when at least 70% of data rows parse as amounts; 7 of
                // 10 passes, 6 of 10 does not.
                for (int i = 0; i < maxCols; i++)
                {
                    // The date column is excluded even though compact dates would parse as
                    // numbers.
                    if (i != dateCol && totalRows > 0 && ((double)numCounts[i] / totalRows) >= 0.7)
                    {
                        numericCols.Add(i);
                    }
                }

                // One numeric column is taken as the amount only if no header already named one;
                // balance stays unknown.
                if (numericCols.Count == 1)
                {
                    if (amountCol == -1) amountCol = numericCols[0];
                }
                else if (numericCols.Count >= 2)
                {
                    // With two or more numeric columns and no header help, only the first two
                    // numeric columns are compared.
                    if (amountCol == -1 && balanceCol == -1)
                    {
                        // Mean absolute values tell a running balance from transaction amounts,
                        // since balances are usually much larger.
                        decimal col0Abs = 0;
                        decimal col1Abs = 0;
                        int col0Count = 0;
                        int col1Count = 0;

                        for (int rIdx = dataStart; rIdx < lines.Count; rIdx++)
                        {
                            var rowParts = lines[rIdx];
                            if (numericCols[0] < rowParts.Length && ParseAmount(rowParts[numericCols[0]], out var val0))
                            {
                                col0Abs += Math.Abs(val0);
                                col0Count++;
                            }
                            if (numericCols[1] < rowParts.Length && ParseAmount(rowParts[numericCols[1]], out var val1))
                            {
                                col1Abs += Math.Abs(val1);
                                col1Count++;
                            }
                        }

                        decimal avg0 = col0Count > 0 ? col0Abs / col0Count : 0;
                        decimal avg1 = col1Count > 0 ? col1Abs / col1Count : 0;

                        // For example averages 5000 and 300: the first is more than twice the
                        // second, so it becomes the balance and the second the amount.
                        if (avg0 > avg1 * 2 && avg1 > 0)
                        {
                            balanceCol = numericCols[0];
                            amountCol = numericCols[1];
                        }
                        else if (avg1 > avg0 * 2 && avg0 > 0)
                        {
                            balanceCol = numericCols[1];
                            amountCol = numericCols[0];
                        }
                        else
                        {
                            // When neither column is more than twice the other, left-to-right
                            // order decides: amount first, balance second.
                            amountCol = numericCols[0];
                            balanceCol = numericCols[1];
                        }
                    }
                    else if (amountCol == -1)
                    {
                        // Only the amount is missing, so the first numeric column that is not the
                        // balance is used.
                        amountCol = numericCols.FirstOrDefault(c => c != balanceCol);
                    }
                    else if (balanceCol == -1)
                    {
                        balanceCol = numericCols.FirstOrDefault(c => c != amountCol);
                    }
                }
            }
        }

        // The description column is the one with the most text among columns not already holding
        // date, amount or balance.
        if (descCol == -1)
        {
            int bestTextCount = -1;
            // Starting at -1 means even an all-empty column can be chosen when it is the only one
            // left.
            for (int i = 0; i < maxCols; i++)
            {
                if (i != dateCol && i != amountCol && i != balanceCol && textCounts[i] > bestTextCount)
                {
                    bestTextCount = textCounts[i];
                    descCol = i;
                }
            }
        }

        // Last-resort positions when nothing was inferred: amount at column 2, or 1 in a
        // two-column file.
        if (amountCol == -1)
            amountCol = maxCols > 2 ? 2 : 1;
        // Description falls back to column 1, or 0 when every row has a single cell.
        if (descCol == -1)
            descCol = maxCols > 1 ? 1 : 0;

        // 4. Cache exchange rates per date to avoid redundant lookups
        var rateCache = new Dictionary<DateTime, decimal>();

        // 5. Parse transactions
        for (int rIdx = dataStart; rIdx < lines.Count; rIdx++)
        {
            var parts = lines[rIdx];
            // Rows too short to reach the date, amount and description cells are skipped; the
            // balance column is not required.
            if (parts.Length <= Math.Max(dateCol, Math.Max(amountCol, descCol))) continue;

            // Rows whose date or amount cell does not parse, such as subtotal or footer lines, are
            // dropped without error.
            if (!ParseDate(parts[dateCol], out var transDate)) continue;
            if (!ParseAmount(parts[amountCol], out var amount)) continue;

            // The "CSV-IMPORT" fallback only applies when the description index is outside the
            // row.
            var desc = descCol >= 0 && descCol < parts.Length ? parts[descCol] : "CSV-IMPORT";
            // An empty description cell becomes "No Description" so posting never shows an empty
            // narration.
            if (string.IsNullOrWhiteSpace(desc)) desc = "No Description";

            decimal txRate = 1.0M;
            decimal foreignAmount = amount;
            decimal baseAmount = amount;

            // For a foreign-currency account the file amount is the foreign amount and the home
            // amount is derived.
            if (isForeignBank)
            {
                var rateDate = transDate.Date;
                // The rate is fetched once per calendar day; a file with 200 rows over 20 days
                // makes at most 20 lookups.
                if (!rateCache.TryGetValue(rateDate, out txRate))
                {
                    txRate = await _forexService.GetCurrentRateAsync(bankCurrencyId, rateDate);
                    rateCache[rateDate] = txRate;
                }
                foreignAmount = amount;
                // Home amount rounded to cents, e.g. 100.00 at rate 18.5 gives 1850.00.
                baseAmount = Math.Round(amount * txRate, 2);
            }

            // Each row becomes an unposted draft with no mapping lines; Reference is the
            // "CSV-IMPORT" marker that posting later treats as no reference.
            transactions.Add(new CashBankTransaction
            {
                BankAccountId = bankAccountId,
                TransactionDate = transDate,
                BankDescription = desc,
                CurrencyId = bankCurrencyId,
                ExchangeRate = txRate,
                ForeignTotalAmount = foreignAmount,
                TotalAmount = baseAmount,
                Reference = "CSV-IMPORT",
                IsPosted = false,
                CreatedAt = DateTime.UtcNow
            });
        }

        // 6. Detect previously imported records
        bool detectedPrevious = false;
        // Only runs when at least one row parsed, since Min and Max need a non-empty list.
        if (transactions.Any())
        {
            // The date range of this file limits the lookup of existing rows to the same period.
            var minDate = transactions.Min(t => t.TransactionDate);
            var maxDate = transactions.Max(t => t.TransactionDate);

            // Both drafts and posted transactions for this bank account count as earlier imports,
            // and only the compared fields are loaded.
            var existing = await _context.CashBankTransactions
                .Where(t => t.BankAccountId == bankAccountId && 
                            t.TransactionDate >= minDate && 
                            t.TransactionDate <= maxDate)
                .Select(t => new { t.TransactionDate, t.TotalAmount, t.ForeignTotalAmount, t.BankDescription })
                .ToListAsync();

            foreach (var tx in transactions)
            {
                // A match needs the same timestamp and description and either the same home total
                // or, for foreign banks, the same non-zero foreign total. This lets a row match
                // even when its converted amount differs after a rate change.
                if (existing.Any(e => e.TransactionDate == tx.TransactionDate 
                                   && (e.TotalAmount == tx.TotalAmount || (isForeignBank && e.ForeignTotalAmount != 0 && e.ForeignTotalAmount == tx.ForeignTotalAmount))
                                   && e.BankDescription == tx.BankDescription))
                {
                    // Matching rows are flagged but still saved; the client sees the flag and the
                    // DetectedPrevious summary.
                    tx.IsPreviouslyImported = true;
                    detectedPrevious = true;
                }
            }
        }

        // Rows within this file are not compared with each other because the existing list was
        // loaded before they were added.
        _context.CashBankTransactions.AddRange(transactions);
        await _context.SaveChangesAsync();

        return Ok(new { Count = transactions.Count, DetectedPrevious = detectedPrevious });
    }

    /// <summary>
    /// Shared date parser for the CSV analysis and import: fixed formats first, then general
    /// invariant parsing, then the server's current culture.
    /// </summary>
    internal static bool ParseDate(string input, out DateTime parsedDate)
    {
        // Quotes are stripped again so the method also works on raw, untrimmed cells.
        input = input.Trim().Trim('"').Trim('\'');
        // Only day-first slash and dash forms are listed, so "03/04/2024" parses as 3 April 2024
        // at this stage.
        var formats = new[] { "yyyy-MM-dd", "yyyy/MM/dd", "dd/MM/yyyy", "dd-MM-yyyy", "yyyyMMdd", "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fffZ", "yyyy-MM-ddTHH:mm:ssZ" };
        // DateTimeStyles.None keeps a trailing Z from converting the value to local time.
        if (DateTime.TryParseExact(input, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate))
            return true;

        // Fallbacks accept looser text such as "5 Jan 2024"; the last one depends on the server's
        // culture settings.
        return DateTime.TryParse(input, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate) ||
               DateTime.TryParse(input, out parsedDate);
    }

    /// <summary>
    /// Turns statement amount text into a signed decimal, handling parentheses, DR/CR markers,
    /// leading or trailing dashes, currency symbols and both comma and dot decimal styles.
    /// </summary>
    internal static bool ParseAmount(string input, out decimal parsedAmount)
    {
        parsedAmount = 0;
        // Empty cells fail here, which is what lets the column statistics and row filter skip
        // them.
        if (string.IsNullOrWhiteSpace(input)) return false;

        input = input.Trim().Trim('"').Trim('\'');

        bool isNegative = false;

        // Parentheses negative evaluation
        if (input.StartsWith("(") && input.EndsWith(")"))
        {
            // Accounting style: "(1,234.50)" becomes -1234.50.
            isNegative = true;
            // Only the outer pair is removed and the rest trimmed before further checks.
            input = input.Substring(1, input.Length - 2).Trim();
        }

        // Case insensitive suffix/prefix Cr/Dr parsing
        var upper = input.ToUpperInvariant();
        // A debit marker makes the amount negative: "250.00 DR" or "DR 250.00" gives -250.00.
        if (upper.EndsWith("DR") || upper.StartsWith("DR"))
        {
            isNegative = true;
            // The uppercased text replaces the original from here on, so every later check sees
            // uppercase.
            input = upper.Replace("DR", "").Trim();
        }
        else if (upper.EndsWith("CR") || upper.StartsWith("CR"))
        {
            // A credit marker keeps the sign positive and is simply removed.
            input = upper.Replace("CR", "").Trim();
        }

        // Trailing or prefix dash/minus evaluation
        if (input.EndsWith("-") || input.EndsWith("–") || input.EndsWith("—"))
        {
            // Trailing minus, en dash or em dash, as in "1500.00-", marks a negative amount.
            isNegative = true;
            input = input.Substring(0, input.Length - 1).Trim();
        }
        // Each dash form is removed once; after a trailing and a leading dash the flag is still
        // just set to negative.
        if (input.StartsWith("-") || input.StartsWith("–") || input.StartsWith("—"))
        {
            isNegative = true;
            input = input.Substring(1).Trim();
        }

        // Clean currency and multi-national symbols
        input = input.Replace("R", "").Replace("$", "").Replace("€", "").Replace("£", "");

        // Filter to digits, decimal separators, and thousands commas only
        var filtered = new System.Text.StringBuilder();
        // Everything except digits, dots and commas is dropped, including spaces and any sign
        // already handled above.
        foreach (var c in input)
        {
            // Minus signs are not kept, so the sign comes only from the isNegative flag.
            if (char.IsDigit(c) || c == '.' || c == ',') filtered.Append(c);
        }
        input = filtered.ToString();

        // International Mixed Separator Normalization:
        // If there are both commas and dots, the last one is the decimal point; a lone comma is the decimal point
        // unless it repeats or is followed by three digits
        if (input.Contains(",") && input.Contains("."))
        {
            // For "1.234,50" the comma is last, so dots go and the comma becomes the point:
            // 1234.50. For "1,234.50" commas are removed: 1234.50.
            if (input.LastIndexOf(',') > input.LastIndexOf('.'))
                input = input.Replace(".", "").Replace(",", ".");
            else
                input = input.Replace(",", "");
        }
        else if (input.Contains(",") && !input.Contains("."))
        {
            // "1,234" has three digits after its only comma and becomes 1234; "12,5" becomes 12.5;
            // "1,234,567" has several commas and becomes 1234567.
            if (input.Count(ch => ch == ',') > 1 || input.Length - input.LastIndexOf(',') - 1 == 3)
                input = input.Replace(",", "");
            else
                input = input.Replace(",", ".");
        }

        // Invariant culture matches the dot decimal point that the normalisation produced.
        if (decimal.TryParse(input, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsedAmount))
        {
            if (isNegative) parsedAmount = -parsedAmount;
            return true;
        }

        // Culture-dependent second attempt, reached only if invariant parsing failed.
        if (decimal.TryParse(input, out parsedAmount))
        {
            if (isNegative) parsedAmount = -parsedAmount;
            return true;
        }

        // Text with no digits, such as "Balance", fails here.
        return false;
    }

    /// <summary>
    /// Deletes one draft and its mapping lines; posted transactions are refused.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteTransaction(Guid id)
    {
        var transaction = await _context.CashBankTransactions
            .Include(t => t.Lines)
            .FirstOrDefaultAsync(t => t.TransactionId == id);

        if (transaction == null) return NotFound();
        if (transaction.IsPosted) return BadRequest("Cannot delete a posted transaction.");

        // Lines are removed explicitly along with the header so the single save deletes both.
        _context.CashBankTransactionLines.RemoveRange(transaction.Lines);
        _context.CashBankTransactions.Remove(transaction);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("drafts/unallocated")]
    public async Task<IActionResult> DeleteUnallocatedDrafts([FromQuery] Guid bankAccountId)
    {
        // Targets drafts on one bank account that have no mapping lines at all; mapped or posted
        // drafts are kept.
        var unallocatedDrafts = await _context.CashBankTransactions
            .Include(t => t.Lines)
            .Where(t => t.BankAccountId == bankAccountId && !t.IsPosted && !t.Lines.Any())
            .ToListAsync();

        // An empty result still saves and returns 204.
        _context.CashBankTransactions.RemoveRange(unallocatedDrafts);
        await _context.SaveChangesAsync();

        return NoContent();
    }

    [HttpPost("bulk-delete")]
    public async Task<IActionResult> BulkDelete([FromBody] List<Guid> transactionIds)
    {
        // Ids that do not exist are simply absent from the result and ignored.
        var targetTransactions = await _context.CashBankTransactions
            .Include(t => t.Lines)
            .Where(t => transactionIds.Contains(t.TransactionId))
            .ToListAsync();

        // All or nothing: if any requested transaction is posted, none are deleted.
        var posted = targetTransactions.Where(t => t.IsPosted).ToList();
        if (posted.Any())
        {
            return BadRequest("Cannot delete posted transactions.");
        }

        // Lines go with their transactions in the same save.
        foreach (var tx in targetTransactions)
        {
            _context.CashBankTransactionLines.RemoveRange(tx.Lines);
        }

        _context.CashBankTransactions.RemoveRange(targetTransactions);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    [HttpPost("bulk-post")]
    public async Task<IActionResult> BulkPost([FromBody] List<Guid> transactionIds)
    {
        // Posts mapped drafts as journals; an empty or missing id list is rejected before any
        // lookup.
        if (transactionIds == null || !transactionIds.Any())
            return BadRequest("No transaction IDs provided for posting.");

        // Home currency and the four control accounts are resolved once and reused for every
        // transaction in the batch.
        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        // Customer and supplier lines post to these control accounts; the customer or supplier id
        // goes on the journal line instead.
        var arAccount = await GetOrCreateControlAccount("Debtors Control", 110, "1230");
        var apAccount = await GetOrCreateControlAccount("Creditors Control", 310, "2100");
        var vatInputControl = await GetOrCreateControlAccount("VAT Input Control", 310, "2151");
        var vatOutputControl = await GetOrCreateControlAccount("VAT Output Control", 310, "2150");

        // Open periods are loaded once; each transaction is matched to one of them by date.
        var openPeriods = await _context.FinancialPeriods.Where(p => !p.IsClosed).ToListAsync();

        var pendingAllocations = new List<PendingSubLedgerAllocation>();

        foreach (var id in transactionIds)
        {
            // Loaded one at a time so each transaction's lines and VAT rates come with it;
            // duplicate ids in the list load the same tracked entity.
            var tx = await _context.CashBankTransactions
                .Include(t => t.BankAccount)
                .Include(t => t.Lines)
                    .ThenInclude(l => l.VatRate)
                .FirstOrDefaultAsync(t => t.TransactionId == id);

            // Missing, already posted and unmapped transactions are skipped silently, so the
            // response gives no per-item status.
            if (tx == null || tx.IsPosted || !tx.Lines.Any())
                continue;

            // Same currency precedence as manual entry: the transaction's own, then its bank
            // account's, then home.
            var bankCurrencyId = tx.CurrencyId ?? tx.BankAccount?.CurrencyId ?? homeCurrency.CurrencyId;
            bool isForeignBank = bankCurrencyId != homeCurrency.CurrencyId;

            decimal txRate = 1.0M;
            if (isForeignBank)
            {
                // A stored rate other than 0 or 1 is reused; otherwise the dated rate for the
                // transaction date is fetched.
                if (tx.ExchangeRate > 0 && tx.ExchangeRate != 1.0M)
                    txRate = tx.ExchangeRate;
                else
                    txRate = await _forexService.GetCurrentRateAsync(bankCurrencyId, tx.TransactionDate);

                tx.CurrencyId = bankCurrencyId;
                tx.ExchangeRate = txRate;
                // Fills whichever total is missing using the rule from manual entry, but with the
                // rate settled above.
                if (tx.ForeignTotalAmount != 0 && Math.Abs(tx.TotalAmount) < 0.01M)
                {
                    tx.TotalAmount = Math.Round(tx.ForeignTotalAmount * txRate, 2);
                }
                else if (tx.ForeignTotalAmount == 0 && tx.TotalAmount != 0)
                {
                    tx.ForeignTotalAmount = txRate > 0 ? Math.Round(tx.TotalAmount / txRate, 2) : tx.TotalAmount;
                }
            }
            else
            {
                // Home-currency postings are forced to rate 1 and home currency.
                tx.CurrencyId = homeCurrency.CurrencyId;
                tx.ExchangeRate = 1.0M;
                // Unlike manual entry, an existing non-zero foreign total is kept here.
                if (tx.ForeignTotalAmount == 0)
                {
                    tx.ForeignTotalAmount = tx.TotalAmount;
                }
            }

            // Numbering sequence key: general transactions by default, receipts when any line is a
            // customer, payments when any line is a supplier and none is a customer.
            string moduleKey = "GL_TRANS";
            string defaultPrefix = "TRN";

            // Customer takes priority, so a transaction mixing customer and supplier lines is
            // numbered as a receipt.
            if (tx.Lines.Any(l => l.MappingType == EntityMappingType.Customer))
            {
                moduleKey = "SALES_RECEIPT";
                defaultPrefix = "REC";
            }
            else if (tx.Lines.Any(l => l.MappingType == EntityMappingType.Supplier))
            {
                moduleKey = "PURCHASE_SUPPLIERPAYMENT";
                defaultPrefix = "PAY";
            }

            // The sequence entity returned with the number is not needed; the increment is saved
            // with the batch.
            var (refNo, _) = await GetNextReference(moduleKey, defaultPrefix);

            var journalId = Guid.NewGuid();
            // A date outside every open period falls back to the first open period, and with no
            // open periods the journal gets no period.
            var period = openPeriods.FirstOrDefault(p => tx.TransactionDate >= p.StartDate && tx.TransactionDate <= p.EndDate) ?? openPeriods.FirstOrDefault();

            // Created already posted; the description prefers the bank text and falls back to
            // "Bank Transaction - " plus the reference.
            var journal = new JournalEntry
            {
                JournalId = journalId,
                JournalDate = tx.TransactionDate,
                FinancialPeriodId = period?.FinancialPeriodId,
                Reference = refNo,
                Description = !string.IsNullOrWhiteSpace(tx.BankDescription) && tx.BankDescription != "CSV-IMPORT" ? tx.BankDescription : $"Bank Transaction - {tx.Reference}",
                IsPosted = true,
                CreatedAt = DateTime.UtcNow
            };

            // Bank side first: money in (positive total) debits the bank, money out credits it,
            // always as a positive figure.
            journal.Lines.Add(new JournalLine
            {
                JournalLineId = Guid.NewGuid(),
                JournalId = journalId,
                AccountId = tx.BankAccountId,
                Narration = !string.IsNullOrWhiteSpace(tx.BankDescription) && tx.BankDescription != "CSV-IMPORT" ? tx.BankDescription : (tx.Reference != "CSV-IMPORT" ? tx.Reference : "Bank Transaction"),
                Debit = tx.TotalAmount > 0 ? tx.TotalAmount : 0,
                Credit = tx.TotalAmount < 0 ? Math.Abs(tx.TotalAmount) : 0,
                CurrencyId = bankCurrencyId,
                ForeignAmount = isForeignBank ? Math.Abs(tx.ForeignTotalAmount) : Math.Abs(tx.TotalAmount),
                ExchangeRate = txRate
            });

            // Lets only the first sub-ledger document in this transaction reuse the journal's
            // reference number.
            bool usedPrimarySubledgerRef = false;
            foreach (var line in tx.Lines)
            {
                // Customer and supplier lines hit the debtors or creditors control account; other
                // mapping types use TargetId as the ledger account id.
                var targetAccountId = line.MappingType switch
                {
                    EntityMappingType.Customer => arAccount.AccountId,
                    EntityMappingType.Supplier => apAccount.AccountId,
                    _ => line.TargetId
                };

                var targetJournalLineId = Guid.NewGuid();

                // Line amounts are taken as positive; the side of the entry comes from the sign of
                // the transaction total, not the line.
                decimal lineBaseNet = Math.Abs(line.NetAmount);
                // Total is used for balance updates and falls back to net when zero; net is what
                // the journal line carries.
                decimal lineBaseTotal = Math.Abs(line.TotalAmount != 0 ? line.TotalAmount : line.NetAmount);

                // Line currency starts as the bank currency and is refined by what the line
                // targets.
                Guid lineCurrencyId = bankCurrencyId;
                decimal lineForeignAmt = lineBaseNet;
                decimal lineExchangeRate = 1.0M;

                CustomerAccount? cust = null;
                SupplierAccount? supp = null;

                // The customer is loaded here and kept for the balance update further down.
                if (line.MappingType == EntityMappingType.Customer)
                {
                    cust = await _context.CustomerAccounts.FindAsync(line.TargetId);
                    // Settlement currency on the line wins, then the customer's default currency,
                    // then the bank currency.
                    lineCurrencyId = line.SettlementCurrencyId ?? cust?.DefaultCurrencyId ?? bankCurrencyId;
                }
                else if (line.MappingType == EntityMappingType.Supplier)
                {
                    supp = await _context.SupplierAccounts.FindAsync(line.TargetId);
                    lineCurrencyId = line.SettlementCurrencyId ?? supp?.DefaultCurrencyId ?? bankCurrencyId;
                }
                else
                {
                    // For ledger lines the account's own currency applies, falling back to the
                    // bank currency.
                    var acct = await _context.ChartOfAccounts.FindAsync(line.TargetId);
                    lineCurrencyId = acct?.CurrencyId ?? bankCurrencyId;
                }

                // Works out the foreign amount for non-home currencies, in the priority order
                // below.
                if (lineCurrencyId != homeCurrency.CurrencyId)
                {
                    // An explicit positive settlement amount is used as given.
                    if (line.ForeignSettlementAmount > 0)
                    {
                        lineForeignAmt = Math.Abs(line.ForeignSettlementAmount);
                    }
                    else if (line.ForeignAmount != 0 && lineCurrencyId == bankCurrencyId)
                    {
                        // The line's foreign amount is only usable when it is in the bank
                        // currency.
                        lineForeignAmt = Math.Abs(line.ForeignAmount);
                    }
                    else if (line.SettlementExchangeRate > 0 && line.SettlementExchangeRate != 1.0M)
                    {
                        // A settlement rate other than 0 or 1 converts the net home amount: 1850 /
                        // 18.5 = 100.00.
                        lineForeignAmt = Math.Round(lineBaseNet / line.SettlementExchangeRate, 2);
                    }
                    else if (lineCurrencyId == bankCurrencyId && txRate > 0 && txRate != 1.0M)
                    {
                        // Same currency as the bank, so the transaction rate is reused.
                        lineForeignAmt = Math.Round(lineBaseNet / txRate, 2);
                    }
                    else
                    {
                        // Last resort is the dated rate for the line currency; a non-positive rate
                        // leaves the foreign amount equal to the home amount.
                        var fetchedRate = await _forexService.GetCurrentRateAsync(lineCurrencyId, tx.TransactionDate);
                        lineForeignAmt = fetchedRate > 0 ? Math.Round(lineBaseNet / fetchedRate, 2) : lineBaseNet;
                    }

                    // The rate is derived back from the two amounts to six decimals: 1850 / 100.00
                    // = 18.500000.
                    lineExchangeRate = lineForeignAmt > 0 ? Math.Round(lineBaseNet / lineForeignAmt, 6) : 1.0M;
                }
                else
                {
                    // Home-currency lines carry rate 1 and a foreign amount equal to home.
                    lineCurrencyId = homeCurrency.CurrencyId;
                    lineForeignAmt = lineBaseNet;
                    lineExchangeRate = 1.0M;
                }

                // Narration falls back from the line's own text to the bank description to the
                // journal reference, skipping the "CSV-IMPORT" marker.
                var lineNarration = !string.IsNullOrWhiteSpace(line.Narration) && line.Narration != "CSV-IMPORT" ? line.Narration : (!string.IsNullOrWhiteSpace(tx.BankDescription) && tx.BankDescription != "CSV-IMPORT" ? tx.BankDescription : journal.Reference);

                // Opposite side to the bank line: money in credits the target and money out debits
                // it, for the net amount only.
                var jLine = new JournalLine
                {
                    JournalLineId = targetJournalLineId,
                    JournalId = journalId,
                    AccountId = targetAccountId,
                    Narration = lineNarration,
                    Debit = tx.TotalAmount < 0 ? lineBaseNet : 0,
                    Credit = tx.TotalAmount > 0 ? lineBaseNet : 0,
                    CurrencyId = lineCurrencyId,
                    ForeignAmount = lineForeignAmt,
                    ExchangeRate = lineExchangeRate,
                    CustomerAccountId = line.MappingType == EntityMappingType.Customer ? line.TargetId : (Guid?)null,
                    SupplierAccountId = line.MappingType == EntityMappingType.Supplier ? line.TargetId : (Guid?)null,
                    ProjectId = line.ProjectId,
                    CostCenterId = line.CostCenterId
                };
                journal.Lines.Add(jLine);

                // VAT gets its own line only for ledger-account lines; customer and supplier lines
                // never produce one.
                if (line.MappingType == EntityMappingType.GL_Account && line.VatAmount != 0)
                {
                    // Money out posts VAT to the input control as a debit; money in posts it to
                    // the output control as a credit.
                    var vatControl = tx.TotalAmount < 0 ? vatInputControl : vatOutputControl;
                    journal.Lines.Add(new JournalLine
                    {
                        JournalLineId = Guid.NewGuid(),
                        JournalId = journalId,
                        AccountId = vatControl.AccountId,
                        Narration = $"VAT on {journal.Reference}",
                        Debit = tx.TotalAmount < 0 ? Math.Abs(line.VatAmount) : 0,
                        Credit = tx.TotalAmount > 0 ? Math.Abs(line.VatAmount) : 0,
                        CurrencyId = homeCurrency.CurrencyId,
                        ForeignAmount = Math.Abs(line.VatAmount),
                        ExchangeRate = 1.0M
                    });
                }

                // Customer lines update the customer, may create a receipt document and queue
                // allocations to earlier invoices.
                if (line.MappingType == EntityMappingType.Customer)
                {
                    if (cust != null)
                    {
                        // A receipt (positive total) lowers the customer balance by the line
                        // total; a refund out raises it.
                        int sign = tx.TotalAmount >= 0 ? 1 : -1;
                        cust.CurrentBalance -= sign * lineBaseTotal;
                    }

                    // A receipt document is created only for money in, and only when a period was
                    // found.
                    if (tx.TotalAmount > 0 && period != null)
                    {
                        string recRefNo;
                        // The first such document reuses the journal number, e.g. REC000042; later
                        // customer lines draw fresh receipt numbers.
                        if (!usedPrimarySubledgerRef && moduleKey == "SALES_RECEIPT")
                        {
                            recRefNo = refNo;
                        }
                        else
                        {
                            var (generatedRecRef, _) = await GetNextReference("SALES_RECEIPT", "REC");
                            recRefNo = generatedRecRef;
                        }

                        // Set after any sub-ledger document, so later lines in the same
                        // transaction always get new numbers.
                        usedPrimarySubledgerRef = true;

                        // Gross equals net with zero VAT, and the document is linked to this
                        // journal through PostedJournalId.
                        _context.CustomerTransactions.Add(new CustomerTransaction
                        {
                            DocumentId = Guid.NewGuid(),
                            DocumentType = SalesDocumentType.Receipt,
                            DocumentNumber = recRefNo,
                            CustomerAccountId = line.TargetId,
                            DocumentDate = tx.TransactionDate,
                            FinancialPeriodId = period.FinancialPeriodId,
                            Reference = tx.Reference != "CSV-IMPORT" ? tx.Reference : refNo,
                            Description = lineNarration,
                            TotalNet = lineBaseNet,
                            TotalVat = 0,
                            TotalGross = lineBaseNet,
                            CurrencyId = lineCurrencyId,
                            ExchangeRate = lineExchangeRate,
                            ForeignTotalNet = lineForeignAmt,
                            ForeignTotalVat = 0,
                            ForeignTotalGross = lineForeignAmt,
                            Status = SalesDocumentStatus.Posted,
                            PostedJournalId = journalId
                        });
                    }

                    // Each allocation needs a target journal line on an existing invoice; the
                    // lookup below tries several ids.
                    if (line.Allocations != null && line.Allocations.Count > 0)
                    {
                        foreach (var alloc in line.Allocations)
                        {
                            // Resolved debtors line the payment will be matched against.
                            JournalLine? targetDebtorsLine = null;
                            if (alloc.TargetLineId != Guid.Empty)
                            {
                                // First choice: the client supplied the target journal line id
                                // directly.
                                targetDebtorsLine = await _context.JournalLines.FindAsync(alloc.TargetLineId);
                            }
                            // Otherwise InvoiceId is tried first as a journal line id.
                            if (targetDebtorsLine == null && alloc.InvoiceId != Guid.Empty)
                            {
                                // Covers clients that put a journal line id in InvoiceId.
                                targetDebtorsLine = await _context.JournalLines.FindAsync(alloc.InvoiceId);
                                if (targetDebtorsLine == null)
                                {
                                    // Then as a customer document id, whose posted journal is
                                    // searched for this customer's line.
                                    var targetInvoice = await _context.CustomerTransactions.FindAsync(alloc.InvoiceId);
                                    if (targetInvoice != null && targetInvoice.PostedJournalId.HasValue)
                                    {
                                        // FX adjustment lines are skipped so the allocation lands
                                        // on the invoice's original debtors line.
                                        targetDebtorsLine = await _context.JournalLines.FirstOrDefaultAsync(l => l.JournalId == targetInvoice.PostedJournalId.Value && l.CustomerAccountId == line.TargetId && !l.IsFxAdjustment);
                                    }
                                }
                            }

                            // Allocations whose target cannot be resolved are dropped without
                            // error.
                            if (targetDebtorsLine != null)
                            {
                                // Queued rather than applied, because the new journal line it
                                // points from is not saved until after the loop.
                                pendingAllocations.Add(new PendingSubLedgerAllocation(
                                    true, 
                                    line.TargetId, 
                                    tx.TransactionDate, 
                                    period?.FinancialPeriodId, 
                                    new SubLedgerAllocationItemRequest
                                    {
                                        SourceLineId = targetJournalLineId,
                                        TargetLineId = targetDebtorsLine.JournalLineId,
                                        Amount = alloc.Amount,
                                        ForeignAmount = alloc.ForeignAmount > 0 ? alloc.ForeignAmount : null,
                                        Notes = "Cash Book allocation (" + refNo + ")"
                                    }
                                ));
                            }
                        }
                    }
                }
                else if (line.MappingType == EntityMappingType.Supplier)
                {
                    // Supplier lines mirror the customer branch with signs reversed.
                    if (supp != null)
                    {
                        // A payment (negative total) gives sign -1, so adding sign times total
                        // lowers what is owed to the supplier.
                        int sign = tx.TotalAmount >= 0 ? 1 : -1;
                        supp.CurrentBalance += sign * lineBaseTotal;
                    }

                    // Supplier payment documents are created only for money out with a period
                    // found.
                    if (tx.TotalAmount < 0 && period != null)
                    {
                        string payRefNo;
                        // Same reference reuse rule as receipts, keyed on the payment sequence.
                        if (!usedPrimarySubledgerRef && moduleKey == "PURCHASE_SUPPLIERPAYMENT")
                        {
                            payRefNo = refNo;
                        }
                        else
                        {
                            var (generatedPayRef, _) = await GetNextReference("PURCHASE_SUPPLIERPAYMENT", "PAY");
                            payRefNo = generatedPayRef;
                        }

                        usedPrimarySubledgerRef = true;

                        _context.SupplierTransactions.Add(new SupplierTransaction
                        {
                            DocumentId = Guid.NewGuid(),
                            DocumentType = PurchaseDocumentType.SupplierPayment,
                            DocumentNumber = payRefNo,
                            SupplierAccountId = line.TargetId,
                            DocumentDate = tx.TransactionDate,
                            FinancialPeriodId = period.FinancialPeriodId,
                            Reference = tx.Reference != "CSV-IMPORT" ? tx.Reference : refNo,
                            Description = lineNarration,
                            TotalNet = lineBaseNet,
                            TotalVat = 0,
                            TotalGross = lineBaseNet,
                            CurrencyId = lineCurrencyId,
                            ExchangeRate = lineExchangeRate,
                            ForeignTotalNet = lineForeignAmt,
                            ForeignTotalVat = 0,
                            ForeignTotalGross = lineForeignAmt,
                            Status = PurchaseDocumentStatus.Posted,
                            PostedJournalId = journalId
                        });
                    }

                    // Same target lookup as for customers, using supplier documents and the
                    // supplier id on the journal line.
                    if (line.Allocations != null && line.Allocations.Count > 0)
                    {
                        foreach (var alloc in line.Allocations)
                        {
                            // Despite the name, this holds the supplier invoice's creditors line
                            // in this branch.
                            JournalLine? targetDebtorsLine = null;
                            if (alloc.TargetLineId != Guid.Empty)
                            {
                                targetDebtorsLine = await _context.JournalLines.FindAsync(alloc.TargetLineId);
                            }
                            if (targetDebtorsLine == null && alloc.InvoiceId != Guid.Empty)
                            {
                                targetDebtorsLine = await _context.JournalLines.FindAsync(alloc.InvoiceId);
                                if (targetDebtorsLine == null)
                                {
                                    var targetInvoice = await _context.SupplierTransactions.FindAsync(alloc.InvoiceId);
                                    if (targetInvoice != null && targetInvoice.PostedJournalId.HasValue)
                                    {
                                        targetDebtorsLine = await _context.JournalLines.FirstOrDefaultAsync(l => l.JournalId == targetInvoice.PostedJournalId.Value && l.SupplierAccountId == line.TargetId && !l.IsFxAdjustment);
                                    }
                                }
                            }

                            // Unresolved supplier allocations are also dropped silently.
                            if (targetDebtorsLine != null)
                            {
                                pendingAllocations.Add(new PendingSubLedgerAllocation(
                                    false, 
                                    line.TargetId, 
                                    tx.TransactionDate, 
                                    period?.FinancialPeriodId, 
                                    new SubLedgerAllocationItemRequest
                                    {
                                        SourceLineId = targetJournalLineId,
                                        TargetLineId = targetDebtorsLine.JournalLineId,
                                        Amount = alloc.Amount,
                                        ForeignAmount = alloc.ForeignAmount > 0 ? alloc.ForeignAmount : null,
                                        Notes = "Cash Book allocation (" + refNo + ")"
                                    }
                                ));
                            }
                        }
                    }
                }
            }

            // 7. Normalize double-entry rounding deltas below or equal 0.05 on the last journal line
            var journalDebits = journal.Lines.Sum(l => l.Debit);
            // Totals over all lines, including VAT lines.
            var journalCredits = journal.Lines.Sum(l => l.Credit);
            // Rounded to cents so tiny decimal remainders from division do not count as imbalance.
            var deltaRounding = Math.Round(journalDebits - journalCredits, 2);

            // Only differences up to five cents are absorbed; larger imbalances are posted as they
            // are.
            if (deltaRounding != 0 && Math.Abs(deltaRounding) <= 0.05M && journal.Lines.Count > 1)
            {
                // The last line added gets the adjustment: debits 100.03 against credits 100.00
                // gives 0.03, so a last credit of 50.00 becomes 50.03.
                var bankLine = journal.Lines.Last();
                if (bankLine.Debit > 0)
                    bankLine.Debit = Math.Round(bankLine.Debit - deltaRounding, 2);
                else if (bankLine.Credit > 0)
                    bankLine.Credit = Math.Round(bankLine.Credit + deltaRounding, 2);
            }

            // The journal and its lines are only staged here; nothing is written until the save
            // after the loop.
            _context.JournalEntries.Add(journal);
            tx.IsPosted = true;
            tx.LinkedJournalId = journalId;
            // The transaction reference is replaced by the journal number only after it has been
            // used in the sub-ledger documents and narrations above.
            tx.Reference = refNo;
        }

        // One save commits every journal, balance change, sub-ledger document, numbering increment
        // and new control account for the batch.
        await _context.SaveChangesAsync();

        // Allocations run after the save so their source lines exist, and are grouped so each
        // customer or supplier, date and period gets one service call.
        foreach (var group in pendingAllocations.GroupBy(p => new { p.IsCustomer, p.AccountId, p.TransactionDate, p.PeriodId }))
        {
            if (group.Key.IsCustomer)
            {
                await _allocationService.AllocateCustomerTransactionsAsync(
                    group.Key.AccountId, 
                    group.Select(g => g.Match).ToList(), 
                    group.Key.TransactionDate, 
                    group.Key.PeriodId);
            }
            else
            {
                await _allocationService.AllocateSupplierTransactionsAsync(
                    group.Key.AccountId, 
                    group.Select(g => g.Match).ToList(), 
                    group.Key.TransactionDate, 
                    group.Key.PeriodId);
            }
        }

        return Ok(new { Message = "Bulk posting completed." });
    }

    /// <summary>
    /// One queued allocation: which sub-ledger, which account, the date and period to use, and the
    /// source-to-target line match.
    /// </summary>
    private record PendingSubLedgerAllocation(
        bool IsCustomer,
        Guid AccountId,
        DateTime TransactionDate,
        Guid? PeriodId,
        SubLedgerAllocationItemRequest Match);

    /// <summary>
    /// Finds a control account by name or, when given, by account number, creating one only if
    /// neither matches.
    /// </summary>
    private async Task<ChartOfAccount> GetOrCreateControlAccount(string name, int categoryId, string? accountNumber = null)
    {
        // Matching on number too means an account renamed but still numbered "1230" is reused
        // rather than duplicated.
        var acc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountName == name || (accountNumber != null && a.AccountNumber == accountNumber));
        if (acc == null)
        {
            // An account added earlier in the same request but not yet saved is found in the
            // change tracker, so it is not created twice.
            var localAcc = _context.ChartOfAccounts.Local.FirstOrDefault(a => a.AccountName == name || (accountNumber != null && a.AccountNumber == accountNumber));
            if (localAcc != null) return localAcc;

            // The new account is only added to the context; the caller's SaveChangesAsync persists
            // it.
            acc = new ChartOfAccount
            {
                AccountId = Guid.NewGuid(),
                AccountNumber = accountNumber ?? "SYS-" + name.Replace(" ", "").ToUpper().Substring(0, Math.Min(10, name.Length)),
                AccountName = name,
                CategoryId = categoryId,
                IsActive = true
            };
            // Without an account number the fallback is "SYS-" followed by the name without
            // spaces, uppercased and shortened.
            _context.ChartOfAccounts.Add(acc);
        }
        return acc;
    }

    /// <summary>
    /// Issues the next number for a module, creating the sequence on first use with the given
    /// prefix and six-digit padding.
    /// </summary>
    private async Task<(string refNo, NumberingSequence sequence)> GetNextReference(string moduleKey, string defaultPrefix)
    {
        // FindAsync checks tracked entities first, so repeated calls in one request keep
        // incrementing the same sequence, even an unsaved new one.
        var seq = await _context.NumberingSequences.FindAsync(moduleKey);
        if (seq == null)
        {
            // Sequences start at zero, so the first number issued is 1.
            seq = new NumberingSequence { ModuleKey = moduleKey, Prefix = defaultPrefix, LastNumber = 0, Padding = 6, Description = "Auto-generated sequence" };
            _context.NumberingSequences.Add(seq);
        }

        // The increment is only staged; it is saved with the caller's SaveChangesAsync.
        seq.LastNumber++;
        // For example prefix "REC", LastNumber 41 becomes 42, padded to six digits: "REC000042".
        var refNo = seq.Prefix + seq.LastNumber.ToString().PadLeft(seq.Padding, '0');
        return (refNo, seq);
    }
}
