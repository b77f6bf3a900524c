/*
 * Drives the journal, attachment, cash-book, statement-import, bank-feed, reconciliation, forex
 * and CSV-import endpoints as an admin through the shared AppServer fixture, so all tests share
 * one database. Each test starts with LedgerAsync, which creates the financial year and base
 * accounts only when they are absent and returns account ids keyed by account number, so whichever
 * test runs first sets them up. AccountAsync reuses any account whose number exists, and the bank
 * tests use numbers 1212 to 1218, so drafts filtered by bank stay apart. Responses pass through
 * Ok, which demands success and returns parsed JSON, or Fails, which demands 400 and returns the
 * body searched for error words.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Talnomex.Backend.Tests;

// Jobs 21-28: journals, attachments, cash book, statement import, bank feed, reconciliation, forex, CSV importer.
// Ledger and parties come from their own endpoints; each test that checks bank figures has its own bank account.
public class LedgerBankTests(AppServer app) : IClassFixture<AppServer>
{
    [Fact]
    public async Task Journals_CheckBalanceAndPeriod_PostMovesTheCustomer_OnlyDraftsAreDeleted()
    {
        using var c = await app.AdminAsync();
        var acc = await LedgerAsync(c);
        var closed = await ClosedPeriodStartAsync(c);
        string customer = await PartyAsync(c, "Customer", "Journal Customer");
        // Builds a journal debiting 1230 for the customer and crediting 4100, with debit and
        // credit passed separately so that an unbalanced one can be sent; the (string?) casts give
        // both anonymous line objects one type, so they fit in one array.
        object Journal(object date, string reference, decimal debit, decimal credit) => new { journalDate = date, reference, description = "Sale", lines = new[]
        {
            new { accountId = acc["1230"], debit, credit = 0m, customerAccountId = (string?)customer },
            new { accountId = acc["4100"], debit = 0m, credit, customerAccountId = (string?)null },
        } };

        // 100 against 90 is refused as not balancing. The closed-period attempt balances at 10
        // against 10 and falls three days into February 2026, so only its date can be the cause.
        Assert.Contains("does not balance", await Fails(await c.PostAsJsonAsync("/api/Journals", Journal("2025-03-10", "JNL-1", 100m, 90m))));
        Assert.Contains("closed", await Fails(await c.PostAsJsonAsync("/api/Journals", Journal(closed.AddDays(3), "JNL-0", 10m, 10m))));

        string id = Str(await Post(c, "/api/Journals", Journal("2025-03-10", "JNL-1", 500m, 500m)), "journalId");
        // The update moves the draft to 12 March at 575; had it added lines instead of replacing
        // them, JournalLinesAsync would meet account 1230 twice and throw.
        await Ok(await c.PutAsJsonAsync($"/api/Journals/{id}", Journal("2025-03-12", "JNL-1", 575m, 575m)));
        await Post(c, $"/api/Journals/{id}/post");
        // Once the journal is posted, a second post and a delete are both refused with 400, each
        // with its own message.
        Assert.Contains("already posted", await Fails(await c.PostAsync($"/api/Journals/{id}/post", null)));
        Assert.Contains("posted journal", await Fails(await c.DeleteAsync($"/api/Journals/{id}")));

        var posted = await Get(c, $"/api/Journals/{id}");
        // The period follows the journal date: 12 March 2025 falls in March 2025.
        Assert.Equal("March 2025", posted.GetProperty("financialPeriod").GetProperty("periodName").GetString());
        Assert.Equal((575m, 0m), (await JournalLinesAsync(c, id))["1230"]);
        // The customer is new to this test, so its balance of 575 comes from this posted journal
        // alone.
        Assert.Equal(575m, await BalanceAsync(c, "Customer", customer));

        string draft = Str(await Post(c, "/api/Journals", Journal("2025-03-20", "JNL-2", 5m, 5m)), "journalId");
        // The draft is deleted while it still carries an attachment: the delete gives 204, the
        // attachment list is empty afterwards, and a second delete gives 404.
        await Ok(await c.PostAsync($"/api/Attachments/upload?journalId={draft}", Form("file", "draft.pdf", "%PDF-1.4"u8.ToArray())));
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/Journals/{draft}")).StatusCode);
        Assert.Empty((await Get(c, $"/api/Attachments/transaction/Journal/{draft}")).EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync($"/api/Journals/{draft}")).StatusCode);
    }

    [Fact]
    public async Task Attachments_KeepAllowedFiles_AndStayOnPostedJournals()
    {
        using var c = await app.AdminAsync();
        var acc = await LedgerAsync(c);
        string draft = await JournalAsync(c, "2025-03-05", acc["6200"], acc["1210"], 50m, post: false);
        string posted = await JournalAsync(c, "2025-03-05", acc["6200"], acc["1210"], 50m);
        string Upload(string journal) => $"/api/Attachments/upload?journalId={journal}";

        // A file named .exe is refused. The draft and the posted journal both take allowed files,
        // and the upper-case .PDF extension is accepted.
        Assert.Contains("Unsupported file type", await Fails(await c.PostAsync(Upload(draft), Form("file", "setup.exe", "MZ"u8.ToArray()))));
        var slip = await Ok(await c.PostAsync(Upload(draft), Form("file", "Slip.PDF", "%PDF-1.4 slip"u8.ToArray())));
        var onPosted = await Ok(await c.PostAsync(Upload(posted), Form("file", "invoice.png", [137, 80, 78, 71])));
        // filePath is a web path under wwwroot. The leading slash is trimmed because Path.Combine
        // drops the earlier parts when a later one is rooted.
        string stored = Path.Combine(app.AppDirectory, "wwwroot", Str(slip, "filePath").TrimStart('/'));
        Assert.Equal("%PDF-1.4 slip", File.ReadAllText(stored));

        var listed = await Get(c, $"/api/Attachments/transaction/Journal/{draft}");
        // Only the slip is listed for the draft, because the refused .exe left no row.
        Assert.Equal("Slip.PDF", Assert.Single(listed.EnumerateArray()).GetProperty("fileName").GetString());
        // An attachment on a posted journal can't be deleted. The one on the draft can, and its
        // stored file goes with it.
        Assert.Contains("posted transaction", await Fails(await c.DeleteAsync($"/api/Attachments/{Str(onPosted, "attachmentId")}")));
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/Attachments/{Str(slip, "attachmentId")}")).StatusCode);
        Assert.False(File.Exists(stored));
    }

    [Fact]
    public async Task CashBook_MapsAndBulkPosts_ReceiptsPaymentsAndVat_ThenAllocates()
    {
        using var c = await app.AdminAsync();
        var acc = await LedgerAsync(c);
        string bank = await AccountAsync(c, "1212", "Cash book bank", 110, bank: true);
        string customer = await PartyAsync(c, "Customer", "Cash Customer"), supplier = await PartyAsync(c, "Supplier", "Cash Supplier");
        // An invoice of 575 on debtors control for the customer, posted; the id of its first line
        // is kept so that the receipt can allocate against it.
        var j = await Post(c, "/api/Journals", new { journalDate = "2025-03-02", reference = "INV-77", description = "Invoice", lines = new[] {
            new { accountId = acc["1230"], debit = 575m, credit = 0m, customerAccountId = (string?)customer }, new { accountId = acc["4100"], debit = 0m, credit = 575m, customerAccountId = (string?)null } } });
        string invoice = Str(j, "journalId"), invoiceLine = Str(j.GetProperty("lines")[0], "journalLineId");
        await Post(c, $"/api/Journals/{invoice}/post");

        // The sign gives the direction. The receipt is +575, allocated in full to the invoice
        // line; the rent is -1150, split into 1000 net and 150 VAT on 6200; the supplier payment
        // is -300 with no allocation.
        string receipt = await CashEntryAsync(c, bank, "CASH CUSTOMER EFT", 575m, new { mappingType = "Customer", targetId = customer, netAmount = 575m, totalAmount = 575m, allocations = new[] { new { targetLineId = invoiceLine, amount = 575m } } });
        string rent = await CashEntryAsync(c, bank, "OFFICE RENT MARCH", -1150m, new { mappingType = "GL_Account", targetId = acc["6200"], netAmount = 1000m, vatAmount = 150m, totalAmount = 1150m });
        string payment = await CashEntryAsync(c, bank, "CASH SUPPLIER PAY", -300m, new { mappingType = "Supplier", targetId = supplier, netAmount = 300m, totalAmount = 300m });

        // An empty id list is refused. The three mapped entries then post together, after which
        // their mapping can no longer change.
        Assert.Contains("No transaction IDs", await Fails(await c.PostAsJsonAsync("/api/CashBankTransactions/bulk-post", Array.Empty<Guid>())));
        await Post(c, "/api/CashBankTransactions/bulk-post", new[] { receipt, rent, payment });
        Assert.Contains("posted", await Fails(await c.PutAsJsonAsync($"/api/CashBankTransactions/{rent}/map", Array.Empty<object>())));

        var history = (await Get(c, "/api/CashBankTransactions/history")).EnumerateArray().ToDictionary(t => Str(t, "transactionId"));
        // Posting gives receipts and payments references that start with REC and PAY.
        Assert.StartsWith("REC", Str(history[receipt], "reference"));
        Assert.StartsWith("PAY", Str(history[payment], "reference"));
        var rentLines = await JournalLinesAsync(c, Str(history[rent], "linkedJournalId"));
        // The rent journal credits the bank 1150 and debits 1000 to 6200 and 150 to 2151, an
        // account none of these helpers create; Select keeps the listed order, so each tuple is
        // checked against its own account.
        Assert.Equal([(0m, 1150m), (1000m, 0m), (150m, 0m)], new[] { "1212", "6200", "2151" }.Select(n => rentLines[n]));

        // The customer ends at 0 (575 invoiced, 575 received), and the supplier ends at -300,
        // having been paid with nothing owed.
        Assert.Equal((0m, -300m), (await BalanceAsync(c, "Customer", customer), await BalanceAsync(c, "Supplier", supplier)));
        // Summing allocatedAmount over all the invoice lines gives the 575 that the receipt
        // allocated.
        Assert.Equal(575m, (await Get(c, $"/api/Journals/{invoice}")).GetProperty("lines").EnumerateArray().Sum(l => Dec(l, "allocatedAmount")));
        // The lower-case query matches the earlier OFFICE RENT MARCH mapping and must yield
        // exactly one suggestion, pointing to 6200.
        var suggestion = await Get(c, "/api/CashBankTransactions/suggest-mapping?description=office rent");
        Assert.Equal(acc["6200"], Str(Assert.Single(suggestion.EnumerateArray()), "targetId"));
    }

    [Fact]
    public async Task StatementImport_ReadsThePdfAndCsv_AndFlagsLinesAlreadyImported()
    {
        using var c = await app.AdminAsync();
        await LedgerAsync(c);
        string bank = await AccountAsync(c, "1213", "Statement bank", 110, bank: true);
        var pdf = StatementPdf();
        // Preview sends the PDF under the field name files, together with the bank id; it is
        // called again after the commit to check for duplicates.
        async Task<JsonElement> Preview() => await Ok(await c.PostAsync("/api/CashBankTransactions/preview-pdf", Form("files", "march.pdf", pdf, ("bankAccountId", bank))));

        var preview = await Preview();
        Assert.Equal("62812345678", preview.GetProperty("summary").GetProperty("accountNumber").GetString());
        // The statement reconciles: the 1,000.00 opening balance plus 500.00, less 125.00, plus
        // 50.00 gives the 1,425.00 closing balance.
        Assert.True(preview.GetProperty("allStatementsReconciled").GetBoolean());
        var rows = preview.GetProperty("transactions").EnumerateArray().ToList();
        // The fee is printed as 125.00 but must come back as -125, matching the balance that falls
        // from 1,500.00 to 1,375.00 on that line.
        Assert.Equal([500m, -125m, 50m], rows.Select(r => Dec(r, "amount")));
        // The first description joins the printed description and reference with a dash. The fee
        // line has no reference printed, yet it must carry BANK-FEE.
        Assert.Equal(("ACME PAYMENT - INV001", "BANK-FEE"), (Str(rows[0], "description"), Str(rows[1], "reference")));
        // The third line is printed as an image; with no AI key set the importer names it itself.
        Assert.True(rows[2].GetProperty("extractedFromImage").GetBoolean());
        Assert.Equal("FNB Bank Credit / Deposit (Image Line)", Str(rows[2], "description"));

        // The commit sends the previewed rows back unchanged.
        var commit = new { bankAccountId = bank, transactions = rows.Select(r => new { transactionDate = r.GetProperty("transactionDate").GetDateTime(), reference = Str(r, "reference"), description = Str(r, "description"), amount = Dec(r, "amount") }) };
        Assert.Equal(3, (await Post(c, "/api/CashBankTransactions/import-pdf", commit)).GetProperty("importedCount").GetInt32());
        // After the commit, the preview flags all three lines as duplicates, and committing the
        // same rows again stores none and counts three duplicates.
        Assert.Equal(3, (await Preview()).GetProperty("duplicateCount").GetInt32());
        var again = await Post(c, "/api/CashBankTransactions/import-pdf", commit);
        Assert.Equal((0, 3), (again.GetProperty("importedCount").GetInt32(), again.GetProperty("duplicateCount").GetInt32()));

        var csv = "Date,Description,Amount,Balance\n2025-03-20,CARD SHOP,-45.50,1379.50\n2025-03-21,CLIENT DEPOSIT,120.00,1499.50\n"u8.ToArray();
        // detectedPrevious is false on the first upload and true on the second.
        async Task<bool> Upload() => (await Ok(await c.PostAsync("/api/CashBankTransactions/upload-csv", Form("file", "march.csv", csv, ("bankAccountId", bank))))).GetProperty("detectedPrevious").GetBoolean();
        Assert.False(await Upload());
        Assert.True(await Upload());
        // The sorted drafts hold the three PDF lines and both CSV lines twice, so the CSV upload
        // still stores repeated lines even while it reports them as seen before.
        Assert.Equal([-125m, -45.5m, -45.5m, 50m, 120m, 120m, 500m], await DraftAmountsAsync(c, bank));
    }

    [Fact]
    public async Task BankFeed_IsRefusedUntilSimulatedFeedsAreAllowed_ThenPullsTheWindowAsDrafts()
    {
        using var c = await app.AdminAsync();
        await LedgerAsync(c);
        string bank = await AccountAsync(c, "1214", "Feed bank", 110, bank: true);
        // Registers an FNB feed for this test's bank account. The sync URL uses the returned id
        // and a window that starts ten days before today in UTC.
        var sync = await Post(c, "/api/CashBankTransactions/sync-accounts", new { chartOfAccountId = bank, bankType = "FNB", accountNumber = "62800001111" });
        var from = DateTime.UtcNow.Date.AddDays(-10);
        string url = $"/api/CashBankTransactions/sync/{Str(sync, "bankSyncAccountId")}?fromDate={from:yyyy-MM-dd}";
        // Until the setting is true, the sync is refused with a message that names the setting.
        Assert.Contains("ALLOW_SIMULATED_BANK_FEEDS", await Fails(await c.PostAsync(url, null)));

        await Ok(await c.PutAsJsonAsync("/api/Settings", new[] { new { settingKey = "ALLOW_SIMULATED_BANK_FEEDS", settingValue = "true" } }));
        // Drafts are filtered to this bank so that drafts from other tests don't count, and every
        // pulled transaction must appear as a draft.
        int count = (await Post(c, url)).GetProperty("count").GetInt32();
        var drafts = (await Get(c, "/api/CashBankTransactions/drafts")).EnumerateArray().Where(t => Str(t, "bankAccountId") == bank).ToList();
        Assert.True(count > 0);
        Assert.Equal(count, drafts.Count);
        // Each external id starts with the bank type and account number, and each date falls
        // between the window start and a day past now.
        Assert.All(drafts, d => Assert.StartsWith("FNB-TXN-62800001111-", Str(d, "externalId")));
        Assert.All(drafts, d => Assert.InRange(d.GetProperty("transactionDate").GetDateTime(), from, DateTime.UtcNow.AddDays(1)));
        var stored = (await Get(c, "/api/CashBankTransactions/sync-accounts")).EnumerateArray().Single(a => Str(a, "chartOfAccountId") == bank);
        // The stored lastSyncDate must equal the latest draft date.
        Assert.Equal(drafts.Max(d => d.GetProperty("transactionDate").GetDateTime()), stored.GetProperty("lastSyncDate").GetDateTime());
    }

    [Fact]
    public async Task Reconciliation_AutoMatchesTheCashBook_AndClosesOnlyWithoutDifference()
    {
        using var c = await app.AdminAsync();
        var acc = await LedgerAsync(c);
        string bank = await AccountAsync(c, "1215", "Reconciled bank", 110, bank: true);
        // On the book side there is a posted journal receipt of 1000 on 28 March and a cash-book
        // payment of 400, so the book balance is 600.
        await JournalAsync(c, "2025-03-28", bank, acc["4100"], 1000m);
        string tx = await CashEntryAsync(c, bank, "SUPPLIES", -400m, new { mappingType = "GL_Account", targetId = acc["6200"], netAmount = 400m, totalAmount = 400m });
        await Post(c, "/api/CashBankTransactions/bulk-post", new[] { tx });

        string march = Str((await Get(c, "/api/FinancialPeriods")).EnumerateArray().First(p => Str(p, "periodName") == "March 2025"), "financialPeriodId");
        string id = Str(await Get(c, $"/api/BankReconciliations/init/{bank}/{march}"), "reconciliationId");
        // Auto-match clears one item, the cash-book payment, while the journal receipt stays
        // outstanding.
        Assert.Equal(1, (await Post(c, $"/api/BankReconciliations/{id}/auto-match")).GetInt32());
        // Items are keyed by amount, which works because the two amounts differ.
        var items = (await Get(c, $"/api/BankReconciliations/{id}/items")).EnumerateArray().ToDictionary(i => Dec(i, "amount"), i => i.GetProperty("isCleared").GetBoolean());
        Assert.Equal(new Dictionary<decimal, bool> { [1000m] = false, [-400m] = true }, items);

        // Sets the statement balance as at 31 March and returns the recomputed summary.
        async Task<JsonElement> Statement(decimal balance)
        {
            await Ok(await c.PutAsJsonAsync($"/api/BankReconciliations/{id}/update-statement", new { balance, date = "2025-03-31" }));
            return await Get(c, $"/api/BankReconciliations/{id}/summary");
        }
        // The figures fit statement minus (book balance minus outstanding receipts): -500 - (600 -
        // 1000) gives -100, and -400 gives 0.
        Assert.Equal(-100m, (await Statement(-500m)).GetProperty("difference").GetDecimal());
        // A close with a difference is refused. Once the difference is 0 the close goes through,
        // and after that unreconciling everything is refused.
        Assert.Contains("difference", await Fails(await c.PostAsync($"/api/BankReconciliations/{id}/close", null)));
        var summary = await Statement(-400m);
        Assert.Equal([600m, 1000m, 400m, 0m], new[] { "bookBalance", "outstandingReceipts", "clearedPayments", "difference" }.Select(k => Dec(summary, k)));
        await Post(c, $"/api/BankReconciliations/{id}/close");
        Assert.Contains("closed", await Fails(await c.PostAsync($"/api/BankReconciliations/{id}/unrecon-all", null)));
    }

    [Fact]
    public async Task Reconciliation_ClearsEachBankLineOnce()
    {
        using var c = await app.AdminAsync();
        var acc = await LedgerAsync(c);
        string bank = await AccountAsync(c, "1218", "Matched bank", 110, bank: true);
        // A journal receipt of 400 on 19 March and a cash-book payment of 400 on 18 March share
        // one amount on opposite sides, and auto-match must report one match, not two.
        await JournalAsync(c, "2025-03-19", bank, acc["4100"], 400m);
        await Post(c, "/api/CashBankTransactions/bulk-post", new[] { await CashEntryAsync(c, bank, "SUPPLIES", -400m, new { mappingType = "GL_Account", targetId = acc["6200"], netAmount = 400m, totalAmount = 400m }) });
        string march = Str((await Get(c, "/api/FinancialPeriods")).EnumerateArray().First(p => Str(p, "periodName") == "March 2025"), "financialPeriodId");
        string id = Str(await Get(c, $"/api/BankReconciliations/init/{bank}/{march}"), "reconciliationId");
        Assert.Equal(1, (await Post(c, $"/api/BankReconciliations/{id}/auto-match")).GetInt32());
    }

    [Fact]
    public async Task Forex_RevaluesAForeignBankAtTheMonthEndRate_OnlyInOpenPeriods()
    {
        using var c = await app.AdminAsync();
        var acc = await LedgerAsync(c);
        var closed = await ClosedPeriodStartAsync(c);
        // USD is set at 18.0 from 1 March and 18.5 from 31 March; the month-end rate drives the
        // revaluation.
        string usd = Str(await Post(c, "/api/Currencies", new { code = "USD", name = "US Dollar", symbol = "$", decimalPlaces = 2 }), "currencyId");
        await Post(c, "/api/Currencies/rates", new { currencyId = usd, rate = 18.0m, effectiveDate = "2025-03-01" });
        await Post(c, "/api/Currencies/rates", new { currencyId = usd, rate = 18.5m, effectiveDate = "2025-03-31" });
        string bank = await AccountAsync(c, "1216", "USD bank", 110, bank: true, currency: usd);

        // The manual entry is captured in dollars at the rate of the day; the cash book converts it to rand.
        string tx = await CashEntryAsync(c, bank, "EXPORT SALE", 0m, new { mappingType = "GL_Account", targetId = acc["4100"], netAmount = 1800m, totalAmount = 1800m }, foreign: 100m, rate: 18m);
        // The entry was sent with totalAmount 0, yet the draft total is 1800, which is the 100
        // dollars at rate 18.
        Assert.Equal([1800m], await DraftAmountsAsync(c, bank));
        await Post(c, "/api/CashBankTransactions/bulk-post", new[] { tx });

        var periods = (await Get(c, "/api/FinancialPeriods")).EnumerateArray().ToList();
        // Periods are found by their exact start date.
        string Period(DateTime start) => Str(periods.First(p => p.GetProperty("startDate").GetDateTime() == start), "financialPeriodId");
        string march = Period(new DateTime(2025, 3, 1));
        async Task<List<JsonElement>> Rows() => (await Get(c, $"/api/Forex/revaluation-preview/{march}")).EnumerateArray().Where(r => Str(r, "accountId") == bank).ToList();
        var row = Assert.Single(await Rows());
        // 100 dollars booked at 1800 are worth 100 × 18.5 = 1850 at month end, so 50 must be
        // added.
        Assert.Equal([100m, 1800m, 1850m, 50m], new[] { "foreignBalance", "bookValueBase", "marketValueBase", "adjustmentRequired" }.Select(k => Dec(row, k)));

        // Revaluing the closed February 2026 is refused. After March is processed, the preview no
        // longer lists the bank.
        Assert.Contains("closed", await Fails(await c.PostAsJsonAsync("/api/Forex/process-revaluation", new { financialPeriodId = Period(closed) })));
        await Post(c, "/api/Forex/process-revaluation", new { financialPeriodId = march });
        Assert.Empty(await Rows());
        // The journal reference carries the period's year and month, and Single requires exactly
        // one such journal.
        var reval = (await Get(c, "/api/Journals")).EnumerateArray().Single(j => Str(j, "reference") == "FX-REVAL-202503");
        var lines = await JournalLinesAsync(c, Str(reval, "journalId"));
        // The 50 is debited to the bank and credited to 7050.
        Assert.Equal(((50m, 0m), (0m, 50m)), (lines["1216"], lines["7050"]));
    }

    [Fact]
    public async Task CsvImporter_SavesATemplateFromMappings_ReusesIt_AndImportsSupplierInvoices()
    {
        using var c = await app.AdminAsync();
        await LedgerAsync(c);
        string bank = await AccountAsync(c, "1217", "Template bank", 110, bank: true);
        // The file is separated by semicolons, with dates written day first and amounts using
        // decimal commas.
        var file = "Txn Date;Details;Value;Balance\n01/03/2025;COFFEE;-30,00;970,00\n02/03/2025;CLIENT EFT;250,00;1220,00\n";
        // Posts the content as the file part named file, plus any string form fields, to the given
        // importer action.
        Task<HttpResponseMessage> Send(string action, string content, params (string, string)[] fields) => c.PostAsync($"/api/CsvImporter/{action}", Form("file", "b.csv", Encoding.UTF8.GetBytes(content), fields));

        var guessed = (await Ok(await Send("preview", file, ("importType", "bankimport"), ("delimiter", ";")))).GetProperty("suggestedMappings");
        // Preview guesses the date, description, amount and balance columns from the header names
        // alone, as columns 0 to 3.
        Assert.Equal([0, 1, 2, 3], new[] { "transactionDateColumn", "descriptionColumn", "amountColumn", "balanceColumn" }.Select(k => guessed.GetProperty(k).GetInt32()));
        // The lower-case bankimport type is accepted, while Payroll is refused as invalid.
        Assert.Contains("Invalid import type", await Fails(await Send("preview", file, ("importType", "Payroll"), ("delimiter", ";"))));

        var mappings = JsonSerializer.Serialize(new { TransactionDateColumn = 0, DescriptionColumn = 1, AmountColumn = 2, BalanceColumn = 3, DateFormat = "dd/MM/yyyy" });
        var imported = await Ok(await Send("import", file, ("importType", "BankImport"), ("mappingsJson", mappings), ("delimiter", ";"), ("headerRowIndex", "0"),
            ("targetBankAccountId", bank), ("saveAsNewTemplate", "true"), ("newTemplateName", "Semicolon bank")));
        Assert.Equal(2, imported.GetProperty("count").GetInt32());
        var template = Assert.Single((await Get(c, "/api/CsvImporter/templates?type=BankImport")).EnumerateArray());
        // The fingerprint is the header names lower-cased, sorted and joined with commas: Txn
        // Date;Details;Value;Balance gives balance,details,txn date,value.
        Assert.Equal("balance,details,txn date,value", Str(template, "headerFingerprint"));
        string templateId = Str(template, "templateId");
        // A later preview with the same header recognises the saved template and names it.
        Assert.Equal("Semicolon bank", (await Ok(await Send("preview", file, ("importType", "BankImport"), ("delimiter", ";")))).GetProperty("matchedTemplateName").GetString());

        // The same two lines again plus one new: only the new line is stored.
        var more = await Ok(await Send("import-with-template", file + "03/03/2025;BANK FEE;-5,00;1215,00\n", ("templateId", templateId), ("targetBankAccountId", bank)));
        Assert.Equal(1, more.GetProperty("count").GetInt32());
        // The sorted drafts are -30 and 250 from the first import, plus -5 from the new line.
        Assert.Equal([-30m, -5m, 250m], await DraftAmountsAsync(c, bank));
        // This file tests number formats: 1.234,56 must read as 1234.56, and 1,000 must read as
        // 1000, not 1.
        await Ok(await Send("import-with-template", "Txn Date;Details;Value;Balance\n04/03/2025;SALARY;1.234,56;2449,56\n05/03/2025;DEPOSIT;1,000;3449,56\n", ("templateId", templateId), ("targetBankAccountId", bank)));
        Assert.Equal([-30m, -5m, 250m, 1000m, 1234.56m], await DraftAmountsAsync(c, bank));

        // For supplier invoices, the headers Total Gross and VAT Amount are guessed as columns 4
        // and 5.
        var guessedInvoice = (await Ok(await Send("preview", "Invoice Number,Invoice Date,Supplier,Reference,Total Gross,VAT Amount\nS-1,2025-03-14,X,Y,1150.00,150.00\n", ("importType", "SupplierInvoiceBatch"), ("delimiter", ",")))).GetProperty("suggestedMappings");
        Assert.Equal((4, 5), (guessedInvoice.GetProperty("totalGrossColumn").GetInt32(), guessedInvoice.GetProperty("totalVatColumn").GetInt32()));
        // Here the VAT column is headed only VAT; the explicit mappings place it, and no template
        // is saved.
        var invoices = "Invoice Number,Invoice Date,Supplier,Reference,Total Gross,VAT\nS-100,2025-03-14,Csv Parts Co,PARTS,1150.00,150.00\nS-101,2025-03-15,csv parts co,MORE,230.00,30.00\n";
        var invoiceMappings = JsonSerializer.Serialize(new { InvoiceNumberColumn = 0, InvoiceDateColumn = 1, SupplierColumn = 2, ReferenceColumn = 3, TotalGrossColumn = 4, TotalVatColumn = 5 });
        var batch = await Ok(await Send("import", invoices, ("importType", "SupplierInvoiceBatch"), ("mappingsJson", invoiceMappings), ("delimiter", ","), ("headerRowIndex", "0"), ("saveAsNewTemplate", "false"), ("newTemplateName", "")));
        Assert.Equal(2, batch.GetProperty("count").GetInt32());
        // Both invoices name the same supplier in different case. The single supplier named Csv
        // Parts Co then holds a net total of 1200, that is (1150 - 150) + (230 - 30).
        var supplier = Assert.Single((await Get(c, "/api/SupplierAccounts")).EnumerateArray(), s => Str(s, "supplierName") == "Csv Parts Co");
        Assert.Equal(1200m, await app.ScalarAsync($"SELECT sum(\"TotalNet\") FROM \"SupplierTransactions\" WHERE \"SupplierAccountId\" = '{Str(supplier, "supplierAccountId")}'"));

        // Deleting the template gives 204, and reading it afterwards gives 404.
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/CsvImporter/templates/{templateId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/CsvImporter/templates/{templateId}")).StatusCode);
    }

    // --- helpers ---

    /// <summary>The financial year March 2025 - February 2026 and the accounts every test uses; made once per database.</summary>
    private static async Task<Dictionary<string, string>> LedgerAsync(HttpClient c)
    {
        // The year is generated only when none exists. The base accounts go through AccountAsync,
        // which skips numbers already present. The returned map covers every GL account, including
        // each test's bank accounts, and ToDictionary throws if two accounts share a number.
        if ((await Get(c, "/api/FinancialPeriods/years")).GetArrayLength() == 0)
            await Post(c, "/api/FinancialPeriods/years/generate", new { yearName = "FY2026", startDate = "2025-03-01" });
        foreach (var (no, name, category) in new[] { ("1210", "Bank", 110), ("1230", "Debtors Control", 110), ("2100", "Creditors Control", 310), ("4100", "Sales", 400), ("6200", "Rent", 600) })
            await AccountAsync(c, no, name, category);
        return (await Get(c, "/api/GLAccounts")).EnumerateArray().ToDictionary(a => Str(a, "accountNumber"), a => Str(a, "accountId"));
    }

    private static async Task<string> AccountAsync(HttpClient c, string no, string name, int category, bool bank = false, string? currency = null)
    {
        var existing = (await Get(c, "/api/GLAccounts")).EnumerateArray().FirstOrDefault(a => Str(a, "accountNumber") == no);
        // FirstOrDefault on JsonElements yields a default element of kind Undefined when nothing
        // matches, hence the Object check. An existing account is returned as it is, whatever bank
        // flag or currency was asked for.
        return Str(existing.ValueKind == JsonValueKind.Object ? existing
            : await Post(c, "/api/GLAccounts", new { accountNumber = no, accountName = name, categoryId = category, isBankAccount = bank, currencyId = currency }), "accountId");
    }

    /// <summary>Closes the general ledger of February 2026 (once) and returns its start.</summary>
    private static async Task<DateTime> ClosedPeriodStartAsync(HttpClient c)
    {
        var period = (await Get(c, "/api/FinancialPeriods")).EnumerateArray().First(p => Str(p, "periodName") == "February 2026");
        // The close endpoint is called only while the ledger is open, so later callers leave it
        // alone. The start date comes from the element read before the call.
        if (!period.GetProperty("isGlClosed").GetBoolean())
            await Ok(await c.PutAsync($"/api/FinancialPeriods/periods/{Str(period, "financialPeriodId")}/toggle-close?system=GL", null));
        return period.GetProperty("startDate").GetDateTime();
    }

    /// <summary>
    /// Creates a new party on every call. For Customer, the body is {customerName} and the id comes
    /// from customerAccountId.
    /// </summary>
    private static async Task<string> PartyAsync(HttpClient c, string kind, string name) =>
        Str(await Post(c, $"/api/{kind}Accounts", new Dictionary<string, string> { [kind.ToLowerInvariant() + "Name"] = name }), kind.ToLowerInvariant() + "AccountId");

    /// <summary>
    /// Looks the party up in the full list and reads currentBalance; Single throws if the id is
    /// missing.
    /// </summary>
    private static async Task<decimal> BalanceAsync(HttpClient c, string kind, string id) =>
        (await Get(c, $"/api/{kind}Accounts")).EnumerateArray().Single(a => Str(a, kind.ToLowerInvariant() + "AccountId") == id).GetProperty("currentBalance").GetDecimal();

    /// <summary>
    /// Builds a two-line journal that moves the amount from the credit account to the debit
    /// account, with no party, and posts it unless post is false.
    /// </summary>
    private static async Task<string> JournalAsync(HttpClient c, string date, string debitAccount, string creditAccount, decimal amount, bool post = true)
    {
        string id = Str(await Post(c, "/api/Journals", new { journalDate = date, reference = "JNL", description = "Journal", lines = new[] {
            new { accountId = debitAccount, debit = amount, credit = 0m }, new { accountId = creditAccount, debit = 0m, credit = amount } } }), "journalId");
        if (post) await Post(c, $"/api/Journals/{id}/post");
        return id;
    }

    /// <summary>A manual cash-book entry on 18 March 2025 (in home currency unless a foreign amount is given), mapped to one line.</summary>
    private static async Task<string> CashEntryAsync(HttpClient c, string bank, string description, decimal amount, object line, decimal foreign = 0m, decimal rate = 0m)
    {
        var entry = new { bankAccountId = bank, transactionDate = "2025-03-18", reference = "BANK", bankDescription = description, totalAmount = amount, foreignTotalAmount = foreign, exchangeRate = rate };
        string id = Str(await Post(c, "/api/CashBankTransactions/manual-entry", entry), "transactionId");
        // The map call must return 204. The id comes back unposted, for the test to bulk-post.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync($"/api/CashBankTransactions/{id}/map", new[] { line })).StatusCode);
        return id;
    }

    /// <summary>
    /// Amounts are sorted, so the assertions don't depend on the order in which drafts are listed.
    /// </summary>
    private static async Task<decimal[]> DraftAmountsAsync(HttpClient c, string bank) =>
        (await Get(c, "/api/CashBankTransactions/drafts")).EnumerateArray().Where(t => Str(t, "bankAccountId") == bank).Select(t => Dec(t, "totalAmount")).Order().ToArray();

    /// <summary>Debit and credit per account number of one journal.</summary>
    private static async Task<Dictionary<string, (decimal, decimal)>> JournalLinesAsync(HttpClient c, string journalId) =>
        (await Get(c, $"/api/Journals/{journalId}")).GetProperty("lines").EnumerateArray().ToDictionary(
            l => l.GetProperty("account").GetProperty("accountNumber").GetString()!, l => (Dec(l, "debit"), Dec(l, "credit")));

    /// <summary>
    /// GetString throws unless the property is a JSON string or null.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    private static decimal Dec(JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    /// <summary>
    /// Puts the bytes under the given field and file name, then adds each extra field as a string
    /// part.
    /// </summary>
    private static MultipartFormDataContent Form(string name, string fileName, byte[] bytes, params (string Field, string Value)[] fields)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), name, fileName } };
        foreach (var (field, value) in fields) form.Add(new StringContent(value), field);
        return form;
    }

    /// <summary>
    /// A one-page FNB business statement as the importer reads it (columns by x position): two printed lines and one
    /// whose description is an image strip, between an opening balance of 1,000.00 and a closing balance of 1,425.00.
    /// </summary>
    private static byte[] StatementPdf()
    {
        // Columns sit at fixed x positions: dates at 12, descriptions at 50, references at 300,
        // amounts at 430 and balances at 490, with rows 15 points apart from y 680. The summary
        // gives 2 credits totalling 550.00 (500 + 50) and 1 debit of 125.00.
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        void Text(string s, double x, double y) => page.AddText(s, 9, new PdfPoint(x, y), font);
        Text("Business Account : 62812345678", 40, 800);
        Text("Statement Period : 1 March 2025 to 31 March 2025", 40, 785);
        Text("Opening Balance 1,000.00 Cr", 40, 770);
        Text("No. Credit Transactions 2 550.00", 40, 755);
        Text("No. Debit Transactions 1 125.00", 40, 740);
        Text("Date", 12, 700); Text("Description", 180, 700); Text("Amount", 430, 700); Text("Balance", 490, 700);
        foreach (var (y, date, description, reference, amount, balance) in new[] {
            (680, "3 Mar", "ACME PAYMENT", "INV001", "500.00", "1,500.00"), (665, "10 Mar", "#MONTHLY FEE", "", "125.00", "1,375.00"), (650, "15 Mar", "", "", "50.00", "1,425.00") })
        {
            Text(date, 12, y); Text(amount, 430, y); Text(balance, 490, y);
            if (description != "") Text(description, 50, y);
            if (reference != "") Text(reference, 300, y);
        }
        // A 1x1 PNG stretched into the description column of the 15 Mar line.
        page.AddPng(new MemoryStream(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC")), new PdfRectangle(50, 649, 130, 657));
        Text("Closing Balance 1,425.00 Cr", 40, 620);
        return builder.Build();
    }

    private static async Task<JsonElement> Get(HttpClient c, string url) => await Ok(await c.GetAsync(url));

    private static async Task<JsonElement> Post(HttpClient c, string url, object? body = null) => await Ok(await c.PostAsJsonAsync(url, body));

    private static async Task<JsonElement> Ok(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        // The failure message carries the status, URI and body. An empty body yields a default
        // element of kind Undefined, and Clone keeps the returned element valid apart from its
        // JsonDocument.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    private static async Task<string> Fails(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        // Only 400 passes, so a 401, 404 or 500 fails the test instead of being taken as a
        // refusal.
        Assert.True(response.StatusCode == HttpStatusCode.BadRequest, $"{(int)response.StatusCode}: {body}");
        return body;
    }
}
