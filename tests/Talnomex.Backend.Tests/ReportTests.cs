/*
 * Checks the backend's reports, statements and ledgers over HTTP against one set of books per
 * database. MakeBooksAsync builds the books on first use, and each test then reuses them through
 * BooksAsync. Ok, Refused, Get and Post turn each response into a JsonElement or a failed
 * assertion, and S, D and Find pull fields and rows out of that JSON. Most expected figures are
 * sums over the nine posted journals, so changing one journal amount shifts assertions in several
 * tests. Some tests add data of their own. The allocation tests, the draft journal and the
 * template test remove what they added, because other tests read the same figures.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using UglyToad.PdfPig;

namespace Talnomex.Backend.Tests;

// Jobs 38-46: month-end statements and their templates; GL, cash-flow, VAT, project, customer, supplier and control-account reports, on
// books made through the program: the default chart plus 2100 Trade Creditors, the FY2026 year
// (March 2025 to February 2026) and posted journals with customer and supplier lines.
public class ReportTests(AppServer app) : IClassFixture<AppServer>
{
    /// <summary>Ids of what the books were made of; P1..P5 are March to July 2025.</summary>
    public record Books(HttpClient Client, string P1, string P2, string P3, string P4, string P5, string Acme, string NoMail, string Rentco, Dictionary<string, string> Accounts, Dictionary<string, string> Lines);

    /// <summary>
    /// Caches the build as a Task keyed by database name, so later tests await the same build
    /// instead of creating accounts, periods and journals again. A build that throws stays stored
    /// as a faulted task, so later tests on that database fail with the same error instead of
    /// retrying.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<Books>> Made = new();

    /// <summary>
    /// The factory ignores its key and builds from this fixture's server. Under a race GetOrAdd may
    /// run the factory more than once, but only one stored task is handed out.
    /// </summary>
    private Task<Books> BooksAsync() => Made.GetOrAdd(app.Database, _ => MakeBooksAsync(app));

    private static async Task<JsonElement> Ok(HttpResponseMessage response)
    {
        // The failure message carries the numeric status and the raw body, so a refused request
        // shows the server's own error text.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        // A body whose declared length is zero yields default(JsonElement), with ValueKind
        // Undefined, and reading a property from it would throw. A response with no length header
        // still goes on to JSON parsing.
        return response.Content.Headers.ContentLength == 0 ? default : await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Asserts a refusal by its status (400 unless another is given) and by a fragment of the body,
    /// not by its exact wording or format.
    /// </summary>
    private static async Task Refused(HttpResponseMessage response, string text, HttpStatusCode status = HttpStatusCode.BadRequest)
    {
        Assert.Equal(status, response.StatusCode);
        Assert.Contains(text, await response.Content.ReadAsStringAsync());
    }

    private static async Task<JsonElement> Get(HttpClient client, string url) => await Ok(await client.GetAsync(url));

    private static async Task<JsonElement> Post(HttpClient client, string url, object body) => await Ok(await client.PostAsJsonAsync(url, body));

    /// <summary>Acme's address is unique per run, so its mail is told apart in the shared sink.</summary>
    private static string AcmeMail(AppServer app) => $"accounts.{app.Database}@acme.example";

    /// <summary>
    /// A missing property throws KeyNotFoundException, and a JSON null comes back as null despite
    /// the null-forgiving operator.
    /// </summary>
    private static string S(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    /// <summary>
    /// GetDecimal throws when the value is not a JSON number, so a field sent as a string fails
    /// here rather than in the assertion.
    /// </summary>
    private static decimal D(JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    /// <summary>
    /// First throws InvalidOperationException when no row matches, so a missing row fails at the
    /// lookup. With duplicates, the earliest row wins.
    /// </summary>
    private static JsonElement Find(JsonElement list, string name, string value) =>
        list.EnumerateArray().First(e => e.GetProperty(name).GetString() == value);

    /// <summary>A sales or purchase document with one 15% VAT service line on a GL account.</summary>
    private static object Document(Books b, string type, string party, string date, string account, decimal qty, decimal price, string? period = null) => new Dictionary<string, object?>
    {
        ["documentType"] = type, ["financialPeriodId"] = period, [type.StartsWith("Supplier") || type == "PurchaseOrder" ? "supplierAccountId" : "customerAccountId"] = party, ["documentDate"] = date,
        ["lines"] = new[] { new { type = "GLAccount", glAccountId = b.Accounts[account], description = "Service", quantity = qty, unitPrice = price, vatRateId = "00000000-0000-0000-0000-000000000002" } }
    };

    /// <summary>
    /// Both the route and the field names come from kind. "Customer" posts customerName to
    /// /api/CustomerAccounts and reads back customerAccountId. The route keeps kind's own casing;
    /// only the field names are lower-cased.
    /// </summary>
    private static async Task<string> PartyAsync(HttpClient c, string kind, string name) =>
        S(await Post(c, $"/api/{kind}Accounts", new Dictionary<string, object> { [$"{kind.ToLower()}Name"] = name, ["terms"] = 30 }), $"{kind.ToLower()}AccountId");

    private static async Task<Books> MakeBooksAsync(AppServer app)
    {
        var client = await app.AdminAsync();
        // The call posts no body; Ok is used only for its status check.
        await Ok(await client.PostAsync("/api/GLAccounts/generate-defaults", null));
        // 2100 is added before the account list is read, so acc includes it. BILL1 and PAY1 use it
        // as the supplier side.
        await Post(client, "/api/GLAccounts", new { accountNumber = "2100", accountName = "Trade Creditors", categoryId = 310 });
        // Maps account number to id; for example, acc["1210"] is the bank account that the
        // capital, salaries, receipts and payments run through.
        var acc = (await Get(client, "/api/GLAccounts")).EnumerateArray().ToDictionary(a => S(a, "accountNumber"), a => S(a, "accountId"));
        // A year starting on 2025-03-01 makes period 1 March 2025, so period 2 is April, 8 is
        // October and 10 is December. The cash-flow test indexes periods by these numbers.
        await Post(client, "/api/FinancialPeriods/years/generate", new { yearName = "FY2026", startDate = "2025-03-01" });
        var periods = (await Get(client, "/api/FinancialPeriods")).EnumerateArray().ToDictionary(p => p.GetProperty("periodNumber").GetInt32(), p => S(p, "financialPeriodId"));
        var acme = S(await Post(client, "/api/CustomerAccounts", new { customerName = "Acme Ltd", terms = 30 }), "customerAccountId");
        await Post(client, $"/api/CustomerAccounts/{acme}/emails", new { emailAddress = AcmeMail(app) });
        // NoMail Ltd gets no email address, so it is the failure case when statements are sent to
        // both customers.
        var noMail = S(await Post(client, "/api/CustomerAccounts", new { customerName = "NoMail Ltd", terms = 30 }), "customerAccountId");
        var rentco = S(await Post(client, "/api/SupplierAccounts", new { supplierName = "Rentco", terms = 30 }), "supplierAccountId");
        // This is the same VAT rate id that Document puts on its lines.
        const string std = "00000000-0000-0000-0000-000000000002";

        // A vat of zero leaves vatRateId null. That means only INV2's sales line and EXP2's
        // parking line carry a rate, and the VAT tests find exactly those two.
        object L(string account, decimal debit, decimal credit, string narration, string? customer = null, string? supplier = null, decimal vat = 0) =>
            new { accountId = acc[account], debit, credit, narration, customerAccountId = customer, supplierAccountId = supplier, vatRateId = vat == 0 ? null : std, vatAmount = vat };
        // Maps a journal reference to the id of its customer or supplier line. The allocation
        // tests use these ids as source and target.
        var lines = new Dictionary<string, string>();
        async Task Journal(string date, string reference, params object[] journalLines)
        {
            // Each journal is posted at once, and the reference doubles as its description.
            var j = await Post(client, "/api/Journals", new { journalDate = date, description = reference, reference, isPosted = true, lines = journalLines });
            // A returned line counts if it has a customerAccountId or supplierAccountId property
            // at all, whatever its value. When several lines match, the assignment keeps the last,
            // so one id is stored per reference.
            foreach (var l in j.GetProperty("lines").EnumerateArray().Where(l => l.TryGetProperty("customerAccountId", out _) || l.TryGetProperty("supplierAccountId", out _)))
                lines[reference] = S(l, "journalLineId");
        }
        // By the end of May the bank holds 100000 − 3000 − 460 + 5000 − 1000 − 800 = 99740. Acme
        // owes 11500 + 2300 − 5000 = 8800, and Rentco is owed 2300 − 1000 = 1300.
        await Journal("2025-03-05", "CAP1", L("1210", 100000, 0, "Capital in"), L("3100", 0, 100000, "Capital in"));
        // INV1 and BILL1 pass no vat argument, so their 2600 lines have no rate and stay out of
        // the VAT201 and submission figures.
        await Journal("2025-04-10", "INV1", L("1230", 11500, 0, "INV1 Acme", customer: acme), L("4100", 0, 10000, "Sales"), L("2600", 0, 1500, "Output VAT"));
        await Journal("2025-04-15", "BILL1", L("6200", 2000, 0, "April rent"), L("2600", 300, 0, "Input VAT"), L("2100", 0, 2300, "Rentco April", supplier: rentco));
        await Journal("2025-04-25", "SAL1", L("6100", 3000, 0, "April salaries"), L("1210", 0, 3000, "April salaries"));
        // INV2 tags the 2000 sales line itself with VAT 300, beside the separate 2600 line.
        await Journal("2025-05-08", "INV2", L("1230", 2300, 0, "INV2 Acme", customer: acme), L("4100", 0, 2000, "Consulting", vat: 300), L("2600", 0, 300, "Output VAT"));
        await Journal("2025-05-09", "EXP2", L("6200", 400, 0, "Parking", vat: 60), L("2600", 60, 0, "Input VAT"), L("1210", 0, 460, "Parking"));
        // REC1 credits Acme's 1230 line with 5000. The customer test later matches it against
        // INV1.
        await Journal("2025-05-12", "REC1", L("1210", 5000, 0, "Receipt Acme"), L("1230", 0, 5000, "Receipt Acme", customer: acme));
        // PAY1 debits Rentco's 2100 line with 1000. The supplier test matches it against BILL1.
        await Journal("2025-05-20", "PAY1", L("2100", 1000, 0, "Payment Rentco", supplier: rentco), L("1210", 0, 1000, "Payment Rentco"));
        // STOCK1 puts 800 on 1250 with no stock document behind it, which the inventory
        // reconciliation shows as variance.
        await Journal("2025-05-22", "STOCK1", L("1250", 800, 0, "Stock bought"), L("1210", 0, 800, "Stock bought"));
        // P1..P5 are periods 1 to 5. The same admin client is handed to each test.
        return new Books(client, periods[1], periods[2], periods[3], periods[4], periods[5], acme, noMail, rentco, acc, lines);
    }

    private static async Task<string> PdfTextAsync(HttpResponseMessage response)
    {
        // The media type is checked first, so a JSON error body fails here and not inside the PDF
        // parser.
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        using var pdf = PdfDocument.Open(await response.Content.ReadAsByteArrayAsync());
        // Page texts are joined with spaces, so assertions match substrings anywhere in the
        // document. Amounts must match the rendered format, such as "8,800.00".
        return string.Join(" ", pdf.GetPages().Select(p => p.Text));
    }

    [Fact]
    public async Task MonthEndStatements_PrintAndMailTheOpenItems()
    {
        var b = await BooksAsync();
        var c = b.Client;
        // Acme's outstanding balance is 11500 + 2300 − 5000 = 8800, and emails[0] is the one
        // address MakeBooksAsync added.
        var acme = Find(await Get(c, "/api/MonthEndStatements/Outstanding"), "customerName", "Acme Ltd");
        Assert.Equal(8800m, D(acme, "balanceBase"));
        Assert.Equal(AcmeMail(app), acme.GetProperty("emails")[0].GetString());

        using var anonymous = app.Anonymous();
        // The same PDF route without credentials answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"/api/MonthEndStatements/customer/{b.Acme}/pdf?start=2025-04-01&end=2025-05-31")).StatusCode);
        var statement = await PdfTextAsync(await c.GetAsync($"/api/MonthEndStatements/customer/{b.Acme}/pdf?start=2025-04-01&end=2025-05-31"));
        Assert.Contains("Acme Ltd", statement);
        Assert.Contains("8,800.00", statement);
        var remittance = await PdfTextAsync(await c.GetAsync($"/api/MonthEndStatements/supplier/{b.Rentco}/pdf?start=2025-04-01&end=2025-05-31"));
        Assert.Contains("Rentco", remittance);
        // Rentco's remittance shows the 2300 bill less the 1000 payment.
        Assert.Contains("1,300.00", remittance);

        var template = Find(await Get(c, "/api/MonthEndStatements/Templates"), "templateName", "Standard Month End Statement");
        // A random template id is refused with 404 and the text "Template not found".
        await Refused(await c.PostAsJsonAsync("/api/MonthEndStatements/Send", new { customerIds = new[] { b.Acme }, templateId = Guid.NewGuid() }), "Template not found", HttpStatusCode.NotFound);
        var sent = await Post(c, "/api/MonthEndStatements/Send", new { customerIds = new[] { b.Acme, b.NoMail }, templateId = S(template, "templateId"), selectedMonth = "2025-05" });
        // Of the two customers, Acme is sent and NoMail fails for lack of an address.
        Assert.Equal((1, 1), (sent.GetProperty("sentCount").GetInt32(), sent.GetProperty("failedCount").GetInt32()));
        Assert.Equal("No email address configured on account.", S(Find(sent.GetProperty("details"), "customerName", "NoMail Ltd"), "reason"));

        // Reads each file under RunDirectory's maildir/new folder. Single requires exactly one
        // message for this run's Acme address, so a second statement to Acme in the same run would
        // fail here.
        var mail = Directory.GetFiles(Path.Combine(AppServer.RunDirectory, "maildir", "new")).Select(File.ReadAllText)
            .Single(m => m.Contains($"X-RcptTo: {AcmeMail(app)}"));
        Assert.Contains("Subject: Your Statement of Account - TalnoMex", mail);
        Assert.Contains("<p>Dear Acme Ltd,</p>", mail);
        // The attachment name joins the customer name with the last day of the selected month:
        // 2025-05 gives 20250531.
        Assert.Contains("filename=\"Statement_Acme Ltd_20250531.pdf\"", mail);
        var logs = await Get(c, "/api/MonthEndStatements/Logs");
        // The success log carries the same 8800 balance that the outstanding list showed.
        Assert.Equal(8800m, D(Find(logs, "statusMessage", "Sent Successfully"), "totalOutstanding"));
        Assert.Equal("NoMail Ltd", S(Find(logs, "statusMessage", "Failed: No email address configured on account."), "customerName"));
    }

    [Fact]
    public async Task StatementTemplates_AreKeptAndRetired()
    {
        var c = (await BooksAsync()).Client;
        var standard = Find(await Get(c, "/api/MonthEndStatements/Templates"), "templateName", "Standard Month End Statement");
        // The standard template is present without any test creating it, and its body holds the
        // {CustomerName} placeholder.
        Assert.Contains("{CustomerName}", S(standard, "bodyHtml"));
        var id = S(await Post(c, "/api/MonthEndStatements/Templates", new { templateName = "Reminder", subject = "Overdue", bodyHtml = "<p>Please pay</p>", isActive = true }), "templateId");
        // A PUT whose body id differs from the route id is refused with 400 "ID mismatch".
        await Refused(await c.PutAsJsonAsync($"/api/MonthEndStatements/Templates/{id}", new { templateId = Guid.NewGuid(), templateName = "Reminder", subject = "x", bodyHtml = "x", isActive = true }), "ID mismatch");
        await Ok(await c.PutAsJsonAsync($"/api/MonthEndStatements/Templates/{id}", new { templateId = id, templateName = "Reminder", subject = "Final notice", bodyHtml = "<p>Please pay now</p>", isActive = true }));
        Assert.Equal("Final notice", S(Find(await Get(c, "/api/MonthEndStatements/Templates"), "templateId", id), "subject"));
        // Once deleted, the template is gone from the list, so this test leaves the template set
        // as it found it.
        await Ok(await c.DeleteAsync($"/api/MonthEndStatements/Templates/{id}"));
        Assert.DoesNotContain((await Get(c, "/api/MonthEndStatements/Templates")).EnumerateArray(), t => S(t, "templateId") == id);
    }

    [Fact]
    public async Task StatementsAndLedgers_AddUpToTheJournals()
    {
        var b = await BooksAsync();
        var c = b.Client;
        // With no period range, the trial balance returns an empty array.
        Assert.Empty((await Get(c, "/api/Reports/trial-balance")).EnumerateArray());
        var tb = await Get(c, $"/api/Reports/trial-balance?fromPeriodId={b.P1}&toPeriodId={b.P3}&suppressZero=true");
        // With zero rows suppressed, nine accounts have balances over March to May: 1210, 3100,
        // 1230, 4100, 2600, 6200, 2100, 6100 and 1250.
        Assert.Equal(9, tb.GetArrayLength());
        Assert.Equal(0m, tb.EnumerateArray().Sum(r => D(r, "closingBalance")));
        var bank = Find(tb, "accountNumber", "1210");
        // The bank's gross credits are 5260, yet credit is 0 and debit equals the 99740 closing
        // balance. So these columns show the side of the net balance.
        Assert.Equal((99740m, 0m, 99740m), (D(bank, "debit"), D(bank, "credit"), D(bank, "closingBalance")));
        // Revenue credits are negative here: 10000 + 2000 gives −12000.
        Assert.Equal(-12000m, D(Find(tb, "accountNumber", "4100"), "ytdBalance"));
        Assert.True(Find(tb, "accountNumber", "1230").GetProperty("isBalanceSheet").GetBoolean());
        Assert.Equal("Revenue", S(Find(tb, "accountNumber", "4100"), "categoryName"));

        var bs = await Get(c, $"/api/Reports/balance-sheet?periodIds={b.P1}&periodIds={b.P2}&periodIds={b.P3}");
        // 3998 holds the profit of 12000 − 5400 (rent and parking 2400, salaries 3000) as a credit
        // of −6600, which makes the balance sheet sum to zero.
        Assert.Equal(-6600m, D(Find(bs, "accountNumber", "3998"), "closingBalance"));
        Assert.Equal(0m, bs.EnumerateArray().Sum(r => D(r, "closingBalance")));

        // An unknown period gives an empty list, not an error.
        Assert.Empty((await Get(c, $"/api/Reports/profit-loss/{Guid.NewGuid()}")).EnumerateArray());
        var pl = await Get(c, $"/api/Reports/profit-loss/{b.P2}");
        Assert.Equal(10000m, D(Find(pl, "categoryName", "Revenue"), "categoryTotalCurrent"));
        // This report flips the trial-balance signs. April revenue of 10000 shows as positive, and
        // rent 2000 plus salaries 3000 show as −5000.
        Assert.Equal(-5000m, D(Find(pl, "categoryName", "Operating Expenses"), "categoryTotalCurrent"));

        var detail = await Get(c, $"/api/Reports/gl-detail?accountId={b.Accounts["1210"]}&startDate=2025-04-01&endDate=2025-05-31");
        // The first row carries the bank's balance before 2025-04-01, which is CAP1's 100000 from
        // March.
        Assert.Equal(("Opening Balance", 100000m), (S(detail[0], "description"), D(detail[0], "balance")));
        Assert.Equal(99740m, D(detail[detail.GetArrayLength() - 1], "balance"));
        // A draft of 999 on the bank and salaries is left out of the general ledger, and then deleted.
        var draft = await Post(c, "/api/Journals", new { journalDate = "2025-04-28", description = "Draft", reference = "DRAFT1", isPosted = false, lines = new[] {
            new { accountId = b.Accounts["6100"], debit = 999m, credit = 0m }, new { accountId = b.Accounts["1210"], debit = 0m, credit = 999m } } });
        var ledger = Find(await Get(c, "/api/Reports/general-ledger?startDate=2025-04-01&endDate=2025-04-30"), "accountNumber", "1210");
        // The period credit is SAL1's 3000 alone, which shows the unposted 999 draft is excluded.
        Assert.Equal((100000m, 3000m, 97000m), (D(ledger, "openingBalance"), D(ledger, "periodCredit"), D(ledger, "closingBalance")));
        // A one-day range on 1 May opens at April's closing 97000.
        Assert.Equal(97000m, D(Find(await Get(c, "/api/Reports/general-ledger?startDate=2025-05-01&endDate=2025-05-01"), "accountNumber", "1210"), "openingBalance"));
        // Deleting the draft keeps it out of the reports that other tests read.
        await Ok(await c.DeleteAsync($"/api/Journals/{S(draft, "journalId")}"));
        // March and April on the cash accounts only: the bank runs to 97000, and May and the sales ledger stay out.
        var cash = await Get(c, $"/api/Reports/cash-balance?periodIds={b.P1}&periodIds={b.P2}");
        Assert.Equal((100000m, 97000m), (D(Find(cash, "reference", "CAP1"), "debit"), D(Find(cash, "reference", "SAL1"), "balance")));
        Assert.DoesNotContain(cash.EnumerateArray(), l => S(l, "reference") is "INV1" or "REC1");

        var totals = await Get(c, $"/api/Reports/transaction-totals?transactionType=ALL&periodId={b.P2}");
        // April's only customer journal is INV1, at 11500 gross.
        Assert.Equal(11500m, D(Find(totals.GetProperty("groups"), "transactionType", "Customer Invoice"), "totalIncl"));
        // April's only journal on the bank is SAL1, at 3000.
        Assert.Equal(3000m, D(Find(totals.GetProperty("groups"), "transactionType", "Cash Book"), "totalIncl"));
        var management = await Get(c, $"/api/Reports/management-report/{b.P2}");
        Assert.Equal(10000m, D(Find(management, "categoryName", "Revenue"), "totalActualCurrent"));
    }

    [Fact]
    public async Task CashFlowAndDebtService_FollowTheBank()
    {
        var b = await BooksAsync();
        var c = b.Client;
        var flow = await Get(c, $"/api/Reports/cash-flow/{b.P2}");
        // sections[0] holds the operating lines.
        var operating = flow.GetProperty("sections")[0].GetProperty("lines");
        // April profit is 10000 − 2000 rent − 3000 salaries = 5000.
        Assert.Equal(5000m, D(Find(operating, "description", "Net profit before taxation"), "amount"));
        // Receivables rose by INV1's 11500, so the line shows as an outflow.
        Assert.Equal(-11500m, D(Find(operating, "description", "(Increase)/Decrease in Trade Receivables"), "amount"));
        Assert.Equal((100000m, 97000m), (D(flow, "cashAtBeginningOfPeriod"), D(flow, "cashAtEndOfPeriod")));

        var dscr = await Get(c, $"/api/Reports/dscr/{b.P3}?trendPeriods=3");
        // May has INV2's 2000 revenue and only the 400 parking as expense, so EBITDA is 1600.
        Assert.Equal((2000m, 400m, 1600m), (D(dscr, "revenue"), D(dscr, "operatingExpenses"), D(dscr, "ebitda")));
        Assert.Equal(3, dscr.GetProperty("periodTrends").GetArrayLength());
        // December: a petty-cash sale of 1000 and goods of 400 on a Cost of Sales account.
        var cos = S(await Post(c, "/api/GLAccounts", new { accountNumber = "5100", accountName = "Cost of Goods Sold", categoryId = 500 }), "accountId");
        await Post(c, "/api/Journals", new { journalDate = "2025-12-10", description = "Goods sold", isPosted = true, lines = new[] {
            new { accountId = b.Accounts["1220"], debit = 600m, credit = 0m }, new { accountId = cos, debit = 400m, credit = 0m }, new { accountId = b.Accounts["4100"], debit = 0m, credit = 1000m } } });
        // Periods are read again by number, so periods[8] is October, 10 is December and 11 is
        // January.
        var periods = (await Get(c, "/api/FinancialPeriods")).EnumerateArray().ToDictionary(p => p.GetProperty("periodNumber").GetInt32(), p => S(p, "financialPeriodId"));
        dscr = await Get(c, $"/api/Reports/dscr/{periods[10]}?trendPeriods=1");
        // 1000 revenue less 400 cost of sales gives a gross profit of 600.
        Assert.Equal((1000m, 400m, 600m), (D(dscr, "revenue"), D(dscr, "costOfSales"), D(dscr, "grossProfit")));
        // A two-period trend ending in January has December's 1000 at index 0, so the trend runs
        // oldest first.
        Assert.Equal(1000m, D((await Get(c, $"/api/Reports/dscr/{periods[11]}?trendPeriods=2")).GetProperty("periodTrends")[0], "revenue"));
        // October: depreciation of 500 posted as the depreciation run posts it is added back, and moves no cash.
        var dep = S(await Post(c, "/api/GLAccounts", new { accountNumber = "6500", accountName = "Depreciation", categoryId = 600 }), "accountId");
        var accumulated = S(await Post(c, "/api/GLAccounts", new { accountNumber = "1510", accountName = "Accumulated Depreciation", categoryId = 100 }), "accountId");
        await Post(c, "/api/Journals", new { journalDate = "2025-10-31", description = "Depreciation", isPosted = true, lines = new[] {
            new { accountId = dep, debit = 500m, credit = 0m, narration = "Depreciation for October 2025" }, new { accountId = accumulated, debit = 0m, credit = 500m, narration = "Depreciation for October 2025" } } });
        flow = await Get(c, $"/api/Reports/cash-flow/{periods[8]}");
        // The 500 add-back offsets the 500 depreciation expense. Because the journal touches no
        // cash account, the second section's total and the net change in cash are both 0.
        Assert.Equal((500m, 0m, 0m), (D(Find(flow.GetProperty("sections")[0].GetProperty("lines"), "description", "Adjustments for: Depreciation"), "amount"), D(flow.GetProperty("sections")[1], "sectionTotal"), D(flow, "netIncreaseDecreaseInCash")));
        dscr = await Get(c, $"/api/Reports/dscr/{periods[8]}?trendPeriods=1");
        // The 500 add-back cancels the 500 expense, leaving EBITDA at 0.
        Assert.Equal((500m, 0m), (D(dscr, "depreciationAddBack"), D(dscr, "ebitda")));
        // In a two-period trend ending in November, index 0 is October.
        Assert.Equal(0m, D((await Get(c, $"/api/Reports/dscr/{periods[9]}?trendPeriods=2")).GetProperty("periodTrends")[0], "ebitda"));

        var ops = await Get(c, $"/api/Reports/operational-cash-flow/{b.P2}");
        // April opens at 100000 and closes at 97000; the only direct outflow is SAL1's 3000.
        Assert.Equal((100000m, 97000m, 3000m), (D(ops, "openingCashBalance"), D(ops, "closingCashBalance"), D(ops, "totalDirectOperatingOutflows")));
        // Unlike profit-loss, an unknown period is refused here with 400.
        await Refused(await c.GetAsync($"/api/Reports/operational-cash-flow/{Guid.NewGuid()}"), "Financial period not found");
    }

    [Fact]
    public async Task Vat201AndFinalising_ClaimTheMayLines()
    {
        var b = await BooksAsync();
        var c = b.Client;
        var vat = await Get(c, $"/api/Reports/vat201?periodIds={b.P3}");
        // May has 2000 at the standard rate with 300 VAT, and 400 of parking with 60. Net VAT
        // payable is 300 − 60 = 240.
        Assert.Equal((2000m, 300m, 400m, 60m, 240m), (D(vat, "standardRateSales"), D(vat, "standardRateVat"), D(vat, "otherGoodsPurchases"), D(vat, "otherGoodsVat"), D(vat, "netVatPayable")));
        var detail = await Get(c, $"/api/Reports/vat-detail?periodIds={b.P3}");
        Assert.Equal((300m, 60m), (D(detail, "totalOutputVat"), D(detail, "totalInputVat")));
        Assert.Equal(2000m, D(detail.GetProperty("groups")[0], "totalAmountExcl"));

        // Only the two rated lines are unsubmitted up to 31 May, because April's lines carry no
        // rate.
        Assert.Equal(2, (await Get(c, "/api/Reports/vat/unsubmitted?upTo=2025-05-31")).GetArrayLength());
        var submission = await Post(c, "/api/Reports/vat/finalize", new { name = "May 2025", start = "2025-05-01", end = "2025-05-31" });
        Assert.Equal((300m, 60m), (D(submission, "totalOutputVat"), D(submission, "totalInputVat")));
        var claimed = await Get(c, $"/api/Reports/vat/submission/{S(submission, "submissionId")}/details");
        // The submission claims the INV2 line and then the EXP2 line, in that order.
        Assert.Equal(["Consulting", "Parking"], claimed.EnumerateArray().Select(l => S(l, "narration")).ToArray());
        Assert.Empty((await Get(c, "/api/Reports/vat/unsubmitted?upTo=2025-05-31")).EnumerateArray());
        // An unknown submission gives an empty list, not 404.
        Assert.Empty((await Get(c, $"/api/Reports/vat/submission/{Guid.NewGuid()}/details")).EnumerateArray());
    }

    [Fact]
    public async Task ProjectReports_PutUntaggedLinesInTheUnassignedBucket()
    {
        var b = await BooksAsync();
        var c = b.Client;
        var periods = $"periodIds={b.P1}&periodIds={b.P2}&periodIds={b.P3}";
        // No line carries a project, so exactly one UNASSIGNED row results. Revenue is 10000 +
        // 2000, expenses are 2000 + 3000 + 400 = 5400, and net profit is 6600.
        var summary = (await Get(c, $"/api/Reports/project-profitability/summary?{periods}")).EnumerateArray().Single();
        Assert.Equal(("UNASSIGNED", 12000m, 5400m, 6600m), (S(summary, "projectCode"), D(summary, "revenue"), D(summary, "expenses"), D(summary, "netProfit")));
        var detail = await Get(c, $"/api/Reports/project-profitability/detail?{periods}");
        Assert.Equal(12000m, D(Find(detail, "categoryName", "Revenue"), "categoryTotalCurrent"));
        // With no projects defined, the summary and the comparative columns are both empty.
        Assert.Empty((await Get(c, "/api/Reports/projects/summary")).EnumerateArray());
        Assert.Empty((await Get(c, $"/api/Reports/projects/comparative?{periods}")).GetProperty("columns").EnumerateArray());
        await Refused(await c.GetAsync($"/api/Reports/projects/{Guid.NewGuid()}/detail"), "Project not found", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task CustomerReports_AgeAndMatchTheReceipt()
    {
        var b = await BooksAsync();
        var c = b.Client;
        var row = (await Get(c, $"/api/Reports/customer/age-analysis?periodId={b.P3}")).GetProperty("rows").EnumerateArray().Single();
        // At May, INV2's 2300 less REC1's 5000 gives current −2700, INV1's April 11500 falls under
        // 30 days, and the total is 8800.
        Assert.Equal(("Acme Ltd", -2700m, 11500m, 8800m), (S(row, "accountName"), D(row, "current"), D(row, "days30"), D(row, "total")));
        var statement = await Get(c, $"/api/Reports/customer/statement/{b.Acme}?start=2025-04-01&end=2025-05-31");
        // The three lines are INV1, INV2 and REC1.
        Assert.Equal((8800m, 3), (D(statement, "totalDue"), statement.GetProperty("lines").GetArrayLength()));
        var ledger = (await Get(c, $"/api/Reports/customer/ledger-details/{b.Acme}?start=2025-04-01&end=2025-05-31")).GetProperty("ledgers")[0];
        // Debits are 11500 + 2300, and the credit is the 5000 receipt.
        Assert.Equal((13800m, 5000m, 8800m), (D(ledger, "totalDebit"), D(ledger, "totalCredit"), D(ledger, "closingBalance")));
        var beta = await PartyAsync(c, "Customer", "Beta Ltd");
        // Document sends "Invoice" with customerAccountId. 4 × 250 = 1000 net becomes 1150 gross
        // with VAT.
        var invoice = await Post(c, "/api/Sales", Document(b, "Invoice", beta, "2025-06-10", "4100", 4, 250, b.P4));
        await Ok(await c.PostAsync($"/api/Sales/{S(invoice, "documentId")}/post", null));
        var invoices = await Get(c, $"/api/Reports/customer/invoices?periodId={b.P4}&customerId={beta}");
        Assert.Equal(("June 2025 (P4)", 1150m, "Posted"), (S(invoices, "periodName"), D(invoices, "totalGross"), S(invoices.GetProperty("rows")[0], "status")));
        // The invoice is posted, so a Draft filter returns no rows.
        Assert.Empty((await Get(c, $"/api/Reports/customer/invoices?customerId={beta}&status=Draft")).GetProperty("rows").EnumerateArray());

        // A request without a customer id is refused with 400.
        await Refused(await c.PostAsJsonAsync("/api/Reports/customer/allocate", new { matches = Array.Empty<object>() }), "Customer ID required");
        await Ok(await c.PostAsJsonAsync("/api/Reports/customer/allocate", new
        {
            customerAccountId = b.Acme,
            allocationDate = "2025-05-12",
            matches = new[] { new { sourceLineId = b.Lines["REC1"], targetLineId = b.Lines["INV1"], amount = 5000m } }
        }));
        var candidates = await Get(c, $"/api/Reports/customer/allocation-candidates/{b.Acme}");
        // INV1 has 11500 − 5000 = 6500 left. REC1 is fully used, so it drops out of the
        // candidates.
        Assert.Equal(6500m, D(Find(candidates, "reference", "INV1"), "remainingAmount"));
        Assert.DoesNotContain(candidates.EnumerateArray(), x => S(x, "reference") == "REC1");
        row = (await Get(c, $"/api/Reports/customer/age-analysis?periodId={b.P3}")).GetProperty("rows")[0];
        // Once matched to INV1, the receipt reduces the 30-day bucket instead of current: current
        // is 2300, days30 is 6500, and the total stays 8800.
        Assert.Equal((2300m, 6500m, 8800m), (D(row, "current"), D(row, "days30"), D(row, "total")));
        var allocation = (await Get(c, $"/api/Reports/customer/allocations/{b.Acme}")).EnumerateArray().Single();
        Assert.Equal(("REC1", "INV1", 5000m), (S(allocation.GetProperty("sourceLine"), "reference"), S(allocation.GetProperty("targetLine"), "reference"), D(allocation, "amount")));
        // Removing the allocation leaves REC1 unallocated again, which the control-account test
        // expects.
        await Ok(await c.DeleteAsync($"/api/Reports/customer/unallocate/{S(allocation, "allocationId")}"));
        Assert.Empty((await Get(c, $"/api/Reports/customer/allocations/{b.Acme}")).EnumerateArray());
    }

    [Fact]
    public async Task SupplierReports_AgeAndMatchThePayment()
    {
        var b = await BooksAsync();
        var c = b.Client;
        var row = (await Get(c, $"/api/Reports/supplier/age-analysis?periodId={b.P3}")).GetProperty("rows").EnumerateArray().Single();
        // PAY1's 1000 in May is current at −1000, BILL1's April 2300 falls under 30 days, and the
        // total owed is 1300.
        Assert.Equal(("Rentco", -1000m, 2300m, 1300m), (S(row, "accountName"), D(row, "current"), D(row, "days30"), D(row, "total")));
        var remittance = await Get(c, $"/api/Reports/supplier/remittance/{b.Rentco}?start=2025-04-01&end=2025-05-31");
        // The two lines are BILL1 and PAY1.
        Assert.Equal((1300m, 2), (D(remittance, "totalDue"), remittance.GetProperty("lines").GetArrayLength()));
        var ledger = (await Get(c, $"/api/Reports/supplier/ledger-details?supplierId={b.Rentco}&start=2025-04-01&end=2025-05-31")).GetProperty("ledgers")[0];
        Assert.Equal((1000m, 2300m, 1300m), (D(ledger, "totalDebit"), D(ledger, "totalCredit"), D(ledger, "closingBalance")));
        var parts = await PartyAsync(c, "Supplier", "Parts Co");
        // Document sends "SupplierInvoice" with supplierAccountId. The invoice is not posted, so
        // it shows only under Draft: 2 × 300 = 600 net and 690 gross.
        await Post(c, "/api/Purchase", Document(b, "SupplierInvoice", parts, "2025-06-12", "6200", 2, 300));
        var bills = await Get(c, $"/api/Reports/supplier/invoices?supplierId={parts}&status=Draft");
        Assert.Equal(("Supplier Draft Invoices Report", 600m, 690m), (S(bills, "title"), D(bills, "totalNet"), D(bills, "totalGross")));
        Assert.Empty((await Get(c, $"/api/Reports/supplier/invoices?supplierId={parts}&status=Posted")).GetProperty("rows").EnumerateArray());

        // A request without a supplier id is refused with 400.
        await Refused(await c.PostAsJsonAsync("/api/Reports/supplier/allocate", new { matches = Array.Empty<object>() }), "Supplier ID required");
        await Ok(await c.PostAsJsonAsync("/api/Reports/supplier/allocate", new
        {
            supplierAccountId = b.Rentco,
            matches = new[] { new { sourceLineId = b.Lines["PAY1"], targetLineId = b.Lines["BILL1"], amount = 1000m } }
        }));
        var candidates = await Get(c, $"/api/Reports/supplier/allocation-candidates/{b.Rentco}");
        // Supplier candidates carry a credit sign. BILL1 is −2300 + 1000 = −1300 after the match
        // and returns to −2300 once the allocation is removed.
        Assert.Equal(-1300m, D(Find(candidates, "reference", "BILL1"), "remainingAmount"));
        var allocation = (await Get(c, $"/api/Reports/supplier/allocations/{b.Rentco}")).EnumerateArray().Single();
        Assert.Equal(1000m, D(allocation, "paymentAmount"));
        // Removing the allocation leaves PAY1's 1000 unallocated for the control-account test.
        await Ok(await c.DeleteAsync($"/api/Reports/supplier/unallocate/{S(allocation, "allocationId")}"));
        Assert.Equal(-2300m, D(Find(await Get(c, $"/api/Reports/supplier/allocation-candidates/{b.Rentco}"), "reference", "BILL1"), "remainingAmount"));
    }

    [Fact]
    public async Task ControlAccounts_AgreeWithTheSubLedgers()
    {
        var b = await BooksAsync();
        var c = b.Client;
        var debtors = await Get(c, $"/api/Reports/reconciliation/debtors?periodId={b.P3}");
        // The 1230 balance of 8800 equals Acme's sub-ledger total, so the difference is 0.
        Assert.Equal((8800m, 8800m, 0m), (D(debtors, "glBalance"), D(debtors, "subLedgerTotal"), D(debtors, "difference")));
        var creditors = await Get(c, $"/api/Reports/reconciliation/creditors?periodId={b.P3}");
        // The creditors check uses 2100, which holds 2300 − 1000 = 1300.
        Assert.Equal(("2100", 1300m, 1300m), (S(creditors, "controlAccountNumber"), D(creditors, "glBalance"), D(creditors, "subLedgerTotal")));

        // Only REC1 remains unallocated on the debtors side, at its full 5000.
        var receipts = (await Get(c, "/api/Reports/subledger/unallocated/debtors")).EnumerateArray().Single();
        Assert.Equal(("REC1", "Acme Ltd", 5000m), (S(receipts, "reference"), S(receipts, "clientOrSupplierName"), D(receipts, "remainingAmount")));
        Assert.Equal(1000m, D((await Get(c, "/api/Reports/subledger/unallocated/creditors"))[0], "remainingAmount"));
        var gamma = await PartyAsync(c, "Customer", "Gamma Ltd");
        // Gamma's July invoice is 3 × 200 = 600 net in P5.
        var sale = await Post(c, "/api/Sales", Document(b, "Invoice", gamma, "2025-07-15", "4100", 3, 200, b.P5));
        await Ok(await c.PostAsync($"/api/Sales/{S(sale, "documentId")}/post", null));
        var analysis = (await Get(c, "/api/Reports/sales/analysis?start=2025-07-01&end=2025-07-31")).EnumerateArray().Single();
        // For a GL-account line, the item code is the account number.
        Assert.Equal(("4100", 3m, 600m), (S(analysis, "itemCode"), D(analysis, "quantity"), D(analysis, "totalRevenue")));
        // A start date after the end date gives an empty list, not an error.
        Assert.Empty((await Get(c, "/api/Reports/sales/analysis?start=2025-07-31&end=2025-07-01")).EnumerateArray());

        var tools = await PartyAsync(c, "Supplier", "Tools Co");
        // Document sends "PurchaseOrder" with supplierAccountId. 1 × 1000 plus VAT is the 1150
        // accrual value below.
        var order = await Post(c, "/api/Purchase", Document(b, "PurchaseOrder", tools, "2025-07-02", "6200", 1, 1000));
        var grn = await Post(c, $"/api/Purchase/{S(order, "documentId")}/convert", new { targetDocumentType = "SupplierGRN", autoPost = true });
        var accrual = Find(await Get(c, "/api/Reports/purchases/accruals"), "grnNumber", S(grn, "documentNumber"));
        Assert.Equal(("Tools Co", 1150m), (S(accrual, "supplierName"), D(accrual, "totalValue")));
        // Converting the GRN into a supplier invoice takes it off the accruals list.
        await Post(c, $"/api/Purchase/{S(grn, "documentId")}/convert", new { targetDocumentType = "SupplierInvoice", reference = "TC-1" });
        Assert.DoesNotContain((await Get(c, "/api/Reports/purchases/accruals")).EnumerateArray(), r => S(r, "grnNumber") == S(grn, "documentNumber"));
        var stock = Find(await Get(c, "/api/Reports/inventory-reconciliation"), "accountNumber", "1250");
        // STOCK1's 800 has no stock behind it, so a stock value of 0 leaves a variance of 800.
        Assert.Equal((800m, 0m, 800m), (D(stock, "glBalance"), D(stock, "stockValue"), D(stock, "variance")));
    }
}
