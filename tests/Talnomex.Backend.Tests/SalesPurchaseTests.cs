/*
 * Drives the program's sales, purchase, settlement, scanning, remittance and inventory endpoints
 * over HTTP as an admin client, then checks totals, statuses, balances, PDFs, mail files and
 * posted journals. Each test first awaits the shared ledger setup, which is built once per
 * database and cached as a task. Each test then creates its own customer or supplier under a
 * random name, so its balances and open lists hold only its own documents. The helpers Ok and
 * Refused assert success or failure. Journal reads the posted lines straight from the database for
 * exact debit/credit comparison.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Talnomex.Backend.Tests;

// Jobs 17 (inventory), 29-31 (sales documents, receipts, PDF/e-mail), 32 (recurring invoices),
// 33-35 (purchase documents, payments, PDF/e-mail), 36 (invoice scanning), 37 (remittances, bank file).
// The ledger (default chart plus creditors 2100, VAT input 2151 and cost of sales 5100, a financial year
// around today, a warehouse) is made once per database through the program's own endpoints.
public class SalesPurchaseTests(AppServer app) : IClassFixture<AppServer>
{
    /// <summary>
    /// Passed as vatRateId on every line, so each net amount in these tests gains 15%; for example,
    /// 1000 net gives 150 VAT and 1150 gross.
    /// </summary>
    private const string Vat15 = "00000000-0000-0000-0000-000000000002"; // seeded "Standard Rate (15%)"
    private static DateTime Today => DateTime.Today;
    /// <summary>
    /// ISO dates are the format the endpoints receive, and tests compare them to the first ten
    /// characters of returned dates.
    /// </summary>
    private static string Day(DateTime d) => d.ToString("yyyy-MM-dd");

    /// <summary>
    /// Gl maps account numbers such as "1210" or "4100" to account ids, so tests name accounts by
    /// number.
    /// </summary>
    private sealed record Ledger(Dictionary<string, string> Gl, string Period, string Warehouse);
    /// <summary>
    /// Static, so every instance of the test class shares it; keyed by database name, so a
    /// different database gets its own ledger.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<Ledger>> Ledgers = new();
    /// <summary>
    /// The cache holds the task rather than its result, so tests that start together await one
    /// stored setup instead of each generating years and accounts again.
    /// </summary>
    private Task<Ledger> LedgerAsync() => Ledgers.GetOrAdd(app.Database, _ => MakeLedgerAsync());

    private async Task<Ledger> MakeLedgerAsync()
    {
        using var c = await app.AdminAsync();
        // The year starts on the first of the month six months back, so today falls after its
        // start and the Active period lookup below can find a period.
        await Post(c, "/api/FinancialPeriods/years/generate", new { yearName = "FY", startDate = Day(new DateTime(Today.Year, Today.Month, 1).AddMonths(-6)) });
        await Post(c, "/api/GLAccounts/generate-defaults");
        // The default chart is extended with the creditors, VAT input and cost of sales accounts
        // that the purchase and inventory journals below expect.
        foreach (var (no, name, category) in new[] { ("2100", "Creditors Control", 310), ("2151", "VAT Input", 310), ("5100", "Cost of Sales", 500) })
            await Post(c, "/api/GLAccounts", new { accountNumber = no, accountName = name, categoryId = category });
        // The dictionary is keyed by account number; a duplicate number in the chart would make
        // ToDictionary throw.
        var gl = (await Get(c, "/api/GLAccounts")).EnumerateArray().ToDictionary(a => a.GetProperty("accountNumber").GetString()!, a => S(a, "accountId"));
        var period = S(await Get(c, $"/api/FinancialPeriods/Active?date={Day(Today)}"), "financialPeriodId");
        var warehouse = S(await Post(c, "/api/Warehouses", new { warehouseName = "Main store" }), "warehouseId");
        return new Ledger(gl, period, warehouse);
    }

    /// <summary>
    /// Fails the test with status, URL and body when the call did not succeed; an empty body yields
    /// a default JsonElement. Clone detaches the element from its parsed document so it can be
    /// kept.
    /// </summary>
    private static async Task<JsonElement> Ok(HttpResponseMessage r)
    {
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {r.RequestMessage!.RequestUri}: {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>
    /// Asserts a non-success status and that the body contains the given text, ignoring case;
    /// passing "" checks only that the call failed.
    /// </summary>
    private static async Task Refused(HttpResponseMessage r, string text)
    {
        var body = await r.Content.ReadAsStringAsync();
        Assert.False(r.IsSuccessStatusCode, body);
        Assert.Contains(text, body, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With no body, sends an empty POST, which action endpoints such as post and transfer use;
    /// otherwise the body is sent as JSON.
    /// </summary>
    private static async Task<JsonElement> Post(HttpClient c, string url, object? body = null) =>
        await Ok(body == null ? await c.PostAsync(url, null) : await c.PostAsJsonAsync(url, body));
    private static async Task<JsonElement> Get(HttpClient c, string url) => await Ok(await c.GetAsync(url));
    /// <summary>
    /// ToString returns the raw text for strings and the JSON text for numbers and booleans, so ids
    /// and numbers both come back as strings.
    /// </summary>
    private static string S(JsonElement e, string p) => e.GetProperty(p).ToString();
    private static decimal M(JsonElement e, string p) => e.GetProperty(p).GetDecimal();
    private static string Id(JsonElement doc) => S(doc, "documentId");
    /// <summary>
    /// Eight hex characters from a new GUID keep names, codes and addresses distinct across test
    /// runs on the same database.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// kind is "Customer" or "Supplier" and picks the route, the name field and the id field; for
    /// example, "Supplier" posts supplierName to /api/SupplierAccounts and reads supplierAccountId.
    /// Extra fields such as a VAT number or bank details are merged into the same body.
    /// </summary>
    private static async Task<string> Party(HttpClient c, string kind, object? extra = null)
    {
        var body = JsonSerializer.SerializeToNode(extra ?? new { })!.AsObject();
        body[$"{kind.ToLower()}Name"] = Unique(kind + " ");
        body["terms"] = 30;
        return S(await Post(c, $"/api/{kind}Accounts", body), $"{kind.ToLower()}AccountId");
    }

    /// <summary>
    /// Single throws unless exactly one account has the id, so the test fails if the account is
    /// missing from the list.
    /// </summary>
    private static async Task<decimal> Balance(HttpClient c, string kind, string id) =>
        M((await Get(c, $"/api/{kind}Accounts")).EnumerateArray().Single(a => S(a, $"{kind.ToLower()}AccountId") == id), "currentBalance");

    // One GL line at 15% VAT; sales documents name the open period, purchase documents let the program find it.
    private static Dictionary<string, object?> Doc(Ledger l, string party, string type, decimal qty, decimal price, params (string Key, object? Value)[] more)
    {
        // Sale is decided by type: for example, "CreditNote" is a sale, while "SupplierInvoice",
        // "PurchaseOrder" and "ReturnToSupplier" are purchases and get supplierAccountId, the 6200
        // account and a null period.
        bool sale = !type.StartsWith("Supplier") && type is not ("PurchaseOrder" or "ReturnToSupplier");
        var d = new Dictionary<string, object?>
        {
            ["documentType"] = type, [sale ? "customerAccountId" : "supplierAccountId"] = party, ["documentDate"] = Day(Today),
            ["financialPeriodId"] = sale ? l.Period : null,
            ["lines"] = new[] { new { type = "GLAccount", glAccountId = l.Gl[sale ? "4100" : "6200"], description = "Service", quantity = qty, unitPrice = price, vatRateId = Vat15 } }
        };
        // Extra pairs are applied last and overwrite defaults, which is how the inventory test
        // swaps in its own lines and others add a reference or sourceDocumentId.
        foreach (var (k, v) in more) d[k] = v;
        return d;
    }

    // The posted journal of a document as "account:debit/credit", ordered by account.
    private async Task<object?> Journal(string reference) => await app.ScalarAsync(
        "SELECT string_agg(a.\"AccountNumber\" || ':' || l.\"Debit\" || '/' || l.\"Credit\", ' ' ORDER BY a.\"AccountNumber\") FROM \"JournalLines\" l " +
        "JOIN \"JournalEntries\" j ON j.\"JournalId\" = l.\"JournalId\" JOIN \"ChartOfAccounts\" a ON a.\"AccountId\" = l.\"AccountId\" " +
        $"WHERE j.\"Reference\" = '{reference}'");

    /// <summary>
    /// Words from every page are joined by spaces, so assertions can search the text for a document
    /// number, a name or an amount.
    /// </summary>
    private static string PdfText(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return string.Join(" ", doc.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }

    [Fact]
    public async Task Sales_QuoteToPostedInvoice_CreditNoteReducesIt_PostsOnlyOnce()
    {
        // The quote is 4 × 250 = 1000 net, plus 150 VAT, giving 1150 gross; it is converted to an
        // order and then to a posted invoice.
        using var c = await app.AdminAsync();
        var l = await LedgerAsync();
        var cust = await Party(c, "Customer");
        var quote = await Post(c, "/api/Sales", Doc(l, cust, "Quotation", 4, 250));
        Assert.Equal((1000m, 150m, 1150m), (M(quote, "totalNet"), M(quote, "totalVat"), M(quote, "totalGross")));
        var order = await Post(c, $"/api/Sales/{Id(quote)}/convert", new { targetDocumentType = "Order" });
        // A second conversion of the same quote must be refused.
        await Refused(await c.PostAsJsonAsync($"/api/Sales/{Id(quote)}/convert", new { targetDocumentType = "Order" }), "already been converted");
        var invoice = await Post(c, $"/api/Sales/{Id(order)}/convert", new { targetDocumentType = "Invoice", autoPost = true });
        Assert.Equal("Posted", S(invoice, "status"));
        // Posting debits 1230 with the gross amount and credits 2600 with the VAT and 4100 with
        // the net amount.
        Assert.Equal("1230:1150.00/0.00 2600:0.00/150.00 4100:0.00/1000.00", await Journal(S(invoice, "documentNumber")));
        await Refused(await c.PostAsync($"/api/Sales/{Id(invoice)}/post", null), "already posted");
        // The message is expected to mention "Credit Note", since a posted invoice is reduced by a
        // credit note rather than voided.
        await Refused(await c.PostAsJsonAsync($"/api/Sales/{Id(invoice)}/void", new { voidReason = "x" }), "Credit Note");

        // The credit note is 1 × 200 = 200 net, or 230 gross; linked to the invoice through
        // sourceDocumentId, it leaves 1150 − 230 = 920 open on it.
        var credit = await Post(c, "/api/Sales", Doc(l, cust, "CreditNote", 1, 200, ("sourceDocumentId", Id(invoice))));
        await Post(c, $"/api/Sales/{Id(credit)}/post");
        Assert.Equal("1230:0.00/230.00 2600:30.00/0.00 4100:200.00/0.00", await Journal(S(credit, "documentNumber")));
        Assert.Equal(920m, M(await Get(c, $"/api/Sales/{Id(invoice)}"), "remainingBaseAmount"));

        // A draft voided before posting is never posted, so it must not touch the balance.
        var draft = await Post(c, "/api/Sales", Doc(l, cust, "DebitNote", 1, 10));
        await Post(c, $"/api/Sales/{Id(draft)}/void", new { voidReason = "typo" });
        await Refused(await c.PostAsync($"/api/Sales/{Id(draft)}/post", null), "already posted or not found");
        // The balance is 1150 − 230 = 920, with nothing from the voided debit note.
        Assert.Equal(920m, await Balance(c, "Customer", cust));
    }

    /// <summary>
    /// Each row is route, party kind, invoice type, the settlement word used in the
    /// process-/reverse- routes, the open amount field, and the expected journal of a 100
    /// settlement.
    /// </summary>
    [Theory] // Jobs 30 (receipts) and 34 (supplier payments); the open amount is "remaining" / "rand_Balance"
    [InlineData("Sales", "Customer", "Invoice", "receipt", "remaining", "1210:100.00/0.00 1230:0.00/100.00")]
    [InlineData("Purchase", "Supplier", "SupplierInvoice", "payment", "rand_Balance", "1210:0.00/100.00 2100:100.00/0.00")]
    public async Task Settlements_AllocateToTheInvoice_OverpaymentStaysOpen_ReversalRestores(string route, string kind, string type, string what, string open, string journal)
    {
        using var c = await app.AdminAsync();
        var l = await LedgerAsync();
        var party = await Party(c, kind);
        // The invoice is 2 × 100 = 200 net, or 230 gross, and each settlement below is allocated
        // against it.
        var invoice = await Post(c, $"/api/{route}", Doc(l, party, type, 2, 100));
        await Post(c, $"/api/{route}/{Id(invoice)}/post");
        // Builds a settlement of the given amount that is allocated in full to the one invoice
        // through bank account 1210.
        Dictionary<string, object> Pay(decimal amount) => new()
        {
            [$"{kind.ToLower()}AccountId"] = party, ["documentDate"] = Day(Today), ["financialPeriodId"] = l.Period, ["bankAccountId"] = l.Gl["1210"],
            ["totalAmount"] = amount, ["allocations"] = new[] { new { invoiceId = Id(invoice), amount } }
        };
        // The open-credits list takes no query string; the invoice list is filtered to outstanding
        // invoices and reduced to the open amount field.
        async Task<decimal[]> Open(string list) => (await Get(c, $"/api/{route}/{list}/{party}" + (list == "open-credits" ? "" : "?onlyOutstanding=true"))).EnumerateArray().Select(x => M(x, open)).ToArray();

        // A zero amount with nothing else to apply is refused.
        await Refused(await c.PostAsJsonAsync($"/api/{route}/process-{what}", Pay(0)), "must be non-zero");
        Assert.Equal(journal, await Journal(S(await Post(c, $"/api/{route}/process-{what}", Pay(100)), "documentNumber")));
        // 230 − 100 leaves 130 open.
        Assert.Equal(new[] { 130m }, await Open("linkable-invoices"));
        var over = await Post(c, $"/api/{route}/process-{what}", Pay(200)); // 130 settles the invoice, 70 stays on account
        Assert.Equal("Paid", S(await Get(c, $"/api/{route}/{Id(invoice)}"), "paymentStatus"));
        Assert.Empty(await Open("linkable-invoices"));
        Assert.Equal(new[] { 70m }, await Open("open-credits"));
        // The party owes −70, meaning 70 is held in the party's favour.
        Assert.Equal(-70m, await Balance(c, kind, party));

        // Reversing the overpayment reopens the 130 on the invoice and removes the 70 credit, so
        // the balance returns to 130.
        await Post(c, $"/api/{route}/{Id(over)}/reverse-{what}", new { voidReason = "bounced" });
        await Refused(await c.PostAsJsonAsync($"/api/{route}/{Id(over)}/reverse-{what}", new { voidReason = "again" }), "already reversed");
        Assert.Equal(new[] { 130m }, await Open("linkable-invoices"));
        Assert.Empty(await Open("open-credits"));
        Assert.Equal(130m, await Balance(c, kind, party));
    }

    /// <summary>
    /// Each row gives the expected journal when a 150 charge is taken from a 100 settlement.
    /// </summary>
    [Theory] // Jobs 30 and 34: a bank charge above the amount still gives a balanced journal
    [InlineData("Sales", "Customer", "receipt", "1210:0.00/50.00 1230:0.00/100.00 6400:150.00/0.00")]
    [InlineData("Purchase", "Supplier", "payment", "1210:0.00/100.00 2100:0.00/50.00 6400:150.00/0.00")]
    public async Task Settlements_BankChargeAboveTheAmount_BalanceTheJournal(string route, string kind, string what, string journal)
    {
        using var c = await app.AdminAsync();
        var l = await LedgerAsync();
        // With charge 150 above amount 100, the bank line flips or shrinks, but 6400 is debited
        // 150 and the credits sum to 150, so the journal still balances.
        var pay = await Post(c, $"/api/{route}/process-{what}", new Dictionary<string, object>
        {
            [$"{kind.ToLower()}AccountId"] = await Party(c, kind), ["documentDate"] = Day(Today), ["financialPeriodId"] = l.Period,
            ["bankAccountId"] = l.Gl["1210"], ["totalAmount"] = 100m, ["bankChargeAmount"] = 150m, ["bankChargeAccountId"] = l.Gl["6400"],
            ["deductBankChargeFromDeposit"] = true, ["addBankChargeToWithdrawal"] = false // the fee is taken from the amount on both routes
        });
        Assert.Equal(journal, await Journal(S(pay, "documentNumber")));
    }

    /// <summary>
    /// Each row pairs an invoice type with its credit type for that side.
    /// </summary>
    [Theory] // Jobs 30 and 34: a zero settlement only applies the credit, once
    [InlineData("Sales", "Customer", "Invoice", "CreditNote", "receipt", "remaining")]
    [InlineData("Purchase", "Supplier", "SupplierInvoice", "ReturnToSupplier", "payment", "rand_Balance")]
    public async Task Settlements_ZeroAmountWithACredit_AppliesItOnce(string route, string kind, string type, string credit, string what, string open)
    {
        using var c = await app.AdminAsync();
        var l = await LedgerAsync();
        var party = await Party(c, kind);
        var invoice = await Post(c, $"/api/{route}", Doc(l, party, type, 2, 100));
        await Post(c, $"/api/{route}/{Id(invoice)}/post");
        // The credit document is 1 × 100 net, or 115 gross; once posted, it becomes the single
        // open credit read next.
        await Post(c, $"/api/{route}/{Id(await Post(c, $"/api/{route}", Doc(l, party, credit, 1, 100)))}/post");
        // The credit is identified by its journal line id, which is what creditSourceId expects.
        var creditLine = S((await Get(c, $"/api/{route}/open-credits/{party}")).EnumerateArray().Single(), "journalLineId");
        // The settlement has total 0 and only applies 50 of the credit to the invoice.
        await Ok(await c.PostAsJsonAsync($"/api/{route}/process-{what}", new Dictionary<string, object>
        {
            [$"{kind.ToLower()}AccountId"] = party, ["documentDate"] = Day(Today), ["financialPeriodId"] = l.Period, ["bankAccountId"] = l.Gl["1210"],
            ["totalAmount"] = 0m, ["creditNoteApplications"] = new[] { new { creditSourceId = creditLine, targetInvoiceId = Id(invoice), amount = 50m } }
        }));
        // 230 − 50 leaves 180, so the credit was applied once and nothing else was allocated.
        Assert.Equal(new[] { 180m }, (await Get(c, $"/api/{route}/linkable-invoices/{party}?onlyOutstanding=true")).EnumerateArray().Select(x => M(x, open)));
    }

    [Theory] // Jobs 31 and 35
    [InlineData("Sales", "Customer", "Invoice", "customerName")]
    [InlineData("Purchase", "Supplier", "SupplierInvoice", "supplierName")]
    public async Task DocumentPdf_ShowsTheDocument_AndIsMailedAsAttachment(string route, string kind, string type, string name)
    {
        using var c = await app.AdminAsync();
        // The document is 3 × 100 = 300 net, or 345 gross, and that gross figure is searched for
        // in the PDF text.
        var doc = await Post(c, $"/api/{route}", Doc(await LedgerAsync(), await Party(c, kind), type, 3, 100));
        // A random id must fail; the empty text means any failing body passes.
        await Refused(await c.GetAsync($"/api/{route}/{Guid.NewGuid()}/pdf"), "");
        var pdf = await c.GetAsync($"/api/{route}/{Id(doc)}/pdf");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
        var text = PdfText(await pdf.Content.ReadAsByteArrayAsync());
        var no = S(doc, "documentNumber");
        Assert.Contains(no, text);
        Assert.Contains(S(doc, name), text);
        Assert.Contains("345.00", text);

        var to = Unique("ap") + "@test.example";
        // The mail server writes messages as files under maildir/new in the run directory; the
        // message is picked out by its unique recipient header.
        await Post(c, $"/api/{route}/{Id(doc)}/email", new { recipients = new[] { to } });
        var mail = Directory.GetFiles(Path.Combine(AppServer.RunDirectory, "maildir", "new")).Select(File.ReadAllText).Single(m => m.Contains("X-RcptTo: " + to));
        Assert.Contains($"Subject: {no} from Talnomex", mail);
        Assert.Contains($"filename={no}.pdf", mail);
    }

    [Fact]
    public async Task RecurringInvoices_RunOncePerMonth_OnTheClampedDay()
    {
        using var c = await app.AdminAsync();
        var l = await LedgerAsync();
        var cust = await Party(c, "Customer");
        // The run targets the first of last month, a month that has already passed.
        var month = new DateTime(Today.Year, Today.Month, 1).AddMonths(-1);
        // Day 31 is asked for so the run must clamp it to the month's last day; the lines are 2 ×
        // 500 = 1000 net, or 1150 gross.
        await Post(c, "/api/RecurringInvoice", new
        {
            templateName = "Retainer", customerAccountId = cust, dayOfMonth = 31, isActive = true,
            lines = new[] { new { description = "Retainer", glAccountId = l.Gl["4100"], quantity = 2, unitPrice = 500, vatRateId = Vat15 } }
        });
        // Month 13 must be refused; the empty text checks only for failure.
        await Refused(await c.PostAsync("/api/RecurringInvoice/run?month=13&year=2026", null), "");
        // The run may return documents for other customers' templates too, so the one for this
        // customer is picked out.
        var run = (await Post(c, $"/api/RecurringInvoice/run?month={month.Month}&year={month.Year}")).EnumerateArray().Single(d => S(d, "customerAccountId") == cust);
        // The last day of the month is the first of the next month minus one day, so day 31
        // becomes, for example, the 30th in a 30-day month.
        Assert.Equal(Day(month.AddMonths(1).AddDays(-1)), S(run, "documentDate")[..10]);
        Assert.Equal(1150m, M(run, "totalGross"));
        Assert.Equal("1230:1150.00/0.00 2600:0.00/150.00 4100:0.00/1000.00", await Journal(S(run, "documentNumber")));
        // A second run for the same month must not produce another invoice for this customer.
        Assert.DoesNotContain((await Post(c, $"/api/RecurringInvoice/run?month={month.Month}&year={month.Year}")).EnumerateArray(), d => S(d, "customerAccountId") == cust);
        // The balance matches a single invoice, so the template ran once.
        Assert.Equal(1150m, await Balance(c, "Customer", cust));
    }

    [Fact]
    public async Task Purchases_QuoteOrderGrnToInvoice_ReturnAndDebitNoteAdjustIt()
    {
        using var c = await app.AdminAsync();
        var l = await LedgerAsync();
        var sup = await Party(c, "Supplier");
        // The chain goes quotation to purchase order to GRN to posted invoice, and each step
        // converts the document before it.
        var rfq = await Post(c, "/api/Purchase", Doc(l, sup, "SupplierQuotation", 1, 500));
        var po = await Post(c, $"/api/Purchase/{Id(rfq)}/convert", new { targetDocumentType = "PurchaseOrder" });
        var grn = await Post(c, $"/api/Purchase/{Id(po)}/convert", new { targetDocumentType = "SupplierGRN" });
        await Refused(await c.PostAsJsonAsync($"/api/Purchase/{Id(po)}/convert", new { targetDocumentType = "SupplierGRN" }), "already been converted");
        var invoice = await Post(c, $"/api/Purchase/{Id(grn)}/convert", new { targetDocumentType = "SupplierInvoice", reference = "BS-1", autoPost = true });
        // sourceDocumentNumber is checked only by its first three characters, which must be "GRN".
        Assert.Equal(("Posted", "GRN"), (S(invoice, "status"), S(invoice, "sourceDocumentNumber")[..3]));
        // 500 net plus 75 VAT input gives 575 credited to creditors.
        Assert.Equal("2100:0.00/575.00 2151:75.00/0.00 6200:500.00/0.00", await Journal(S(invoice, "documentNumber")));
        // The same reference in lower case for the same supplier is refused, so the duplicate
        // check ignores case.
        await Refused(await c.PostAsJsonAsync("/api/Purchase", Doc(l, sup, "SupplierInvoice", 1, 1, ("reference", "bs-1"))), "Duplicate Transaction");
        // The same reference under a different supplier is accepted, while the PUT below is
        // refused when it moves that invoice to the first supplier.
        var moved = await Post(c, "/api/Purchase", Doc(l, await Party(c, "Supplier"), "SupplierInvoice", 1, 1, ("reference", "BS-1")));
        await Refused(await c.PutAsJsonAsync($"/api/Purchase/{Id(moved)}", Doc(l, sup, "SupplierInvoice", 1, 1, ("reference", "BS-1"))), "Duplicate Transaction");
        await Refused(await c.DeleteAsync($"/api/Purchase/{Id(invoice)}"), "posted");

        // The return is 1 × 100 net, or 115 gross; it reverses the invoice journal's sides and
        // leaves 575 − 115 = 460 open on the invoice.
        var ret = await Post(c, "/api/Purchase", Doc(l, sup, "ReturnToSupplier", 1, 100, ("sourceDocumentId", Id(invoice))));
        await Post(c, $"/api/Purchase/{Id(ret)}/post");
        await Refused(await c.PostAsync($"/api/Purchase/{Id(ret)}/post", null), "already posted");
        Assert.Equal("2100:115.00/0.00 2151:0.00/15.00 6200:0.00/100.00", await Journal(S(ret, "documentNumber")));
        Assert.Equal(460m, M(await Get(c, $"/api/Purchase/{Id(invoice)}"), "remainingBaseAmount"));
        var debit = await Post(c, "/api/Purchase", Doc(l, sup, "SupplierDebitNote", 1, 40));
        await Post(c, $"/api/Purchase/{Id(debit)}/post");
        // A supplier debit note of 40 net, or 46 gross, is added to 460, giving 506.
        Assert.Equal(506m, await Balance(c, "Supplier", sup));
    }

    [Fact]
    public async Task InvoiceScanning_ReadsThePdf_CreatesDrafts_SkipsWhatExists()
    {
        using var c = await app.AdminAsync();
        await LedgerAsync();
        // A random ten-digit VAT number starting with 4 lets the scan match this one supplier by
        // VAT number.
        var vat = "4" + Random.Shared.NextInt64(100_000_000, 999_999_999);
        var sup = await Party(c, "Supplier", new { vatNumber = vat });
        var no = Unique("BS-");
        // The PDF puts one string per line; 10 × 25 + 1 × 50 = 300 net, plus 45 VAT, gives 345.
        var pdf = MakePdf("Bolt Supplies (Pty) Ltd", $"VAT No: {vat}", "TAX INVOICE", $"Invoice No: {no}", $"Invoice Date: {Day(Today.AddDays(-3))}",
            $"Due Date: {Day(Today.AddDays(27))}", "Description Qty Unit Price Amount", "Steel brackets 10 25.00 250.00", "Delivery 1 50.00 50.00",
            "Subtotal 300.00", "VAT 15% 45.00", "Total 345.00");
        // field is the form field name, "file" for one invoice or "files" for a batch.
        async Task<JsonElement> Scan(string url, string field, byte[] file)
        {
            using var form = new MultipartFormDataContent { { new ByteArrayContent(file), field, "invoice.pdf" } };
            return await Ok(await c.PostAsync(url, form));
        }

        var scanned = await Scan("/api/Purchase/scan-invoice", "file", pdf);
        // The scan finds the supplier by VAT number and reads the invoice number; alreadyExists is
        // false because nothing has been created yet.
        Assert.Equal((sup, no, "SupplierInvoice", false), (S(scanned, "supplierAccountId"), S(scanned, "invoiceNumber"), S(scanned, "documentType"), scanned.GetProperty("alreadyExists").GetBoolean()));
        Assert.Equal(Day(Today.AddDays(27)), S(scanned, "dueDate")[..10]);
        var lines = scanned.GetProperty("lines").EnumerateArray().ToList();
        // Line totals include 15% VAT: 250 becomes 287.50 with 37.50 VAT, and 50 becomes 57.50
        // with 7.50 VAT.
        Assert.Equal(new[] { ("Steel brackets", 287.50m, 37.50m), ("Delivery", 57.50m, 7.50m) }, lines.Select(x => (S(x, "description"), M(x, "lineTotal"), M(x, "vatAmount"))));

        var batch = await Scan("/api/Purchase/scan-multiple-invoices", "files", pdf);
        var created = batch.GetProperty("documents").EnumerateArray().Single();
        // The draft takes the scanned invoice number as its document number.
        Assert.Equal((no, "Draft", 300m, 45m, 345m), (S(created, "documentNumber"), S(created, "status"), M(created, "totalNet"), M(created, "totalVat"), M(created, "totalGross")));
        // Scanning the same PDF again is skipped, and the single scan now reports alreadyExists.
        var again = await Scan("/api/Purchase/scan-multiple-invoices", "files", pdf);
        Assert.Equal((0, 1), (again.GetProperty("createdCount").GetInt32(), again.GetProperty("skippedCount").GetInt32()));
        Assert.True((await Scan("/api/Purchase/scan-invoice", "file", pdf)).GetProperty("alreadyExists").GetBoolean());

        // Bytes that are not a PDF, even with a .pdf name, must make the scan fail.
        using var notPdf = new MultipartFormDataContent { { new ByteArrayContent("hello"u8.ToArray()), "file", "note.pdf" } };
        await Refused(await c.PostAsync("/api/Purchase/scan-invoice", notPdf), "Failed to scan");
    }

    /// <summary>
    /// Writes each string as its own line of 11-point Helvetica on one A4 page, starting at y = 800
    /// and moving down 18 points per line.
    /// </summary>
    private static byte[] MakePdf(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        for (int i = 0; i < lines.Length; i++) page.AddText(lines[i], 11, new PdfPoint(50, 800 - 18 * i), font);
        return builder.Build();
    }

    [Fact]
    public async Task Remittances_HoldTheInvoice_ExportTheBankFile_ReleasePaysIt()
    {
        using var c = await app.AdminAsync();
        var l = await LedgerAsync();
        // The supplier's bank details make hasValidBankDetails true and supply the branch and
        // account written into the detail record.
        var sup = await Party(c, "Supplier", new { branchCode = "250655", accountNumber = "62000000001", bankName = "FNB", accountType = "Current" });
        // The invoice is 1 × 200 net, or 230 gross.
        var invoice = await Post(c, "/api/Purchase", Doc(l, sup, "SupplierInvoice", 1, 200));
        await Post(c, $"/api/Purchase/{Id(invoice)}/post");
        // A remittance with no invoices is refused.
        await Refused(await c.PostAsJsonAsync("/api/Purchase/payment-remittances", new { supplierAccountId = sup, bankAccountId = l.Gl["1210"] }), "at least one due invoice");
        // An amount due of 999 is above the 230 open, and the total is cut down to 230.
        var rem = await Post(c, "/api/Purchase/payment-remittances", new { supplierAccountId = sup, bankAccountId = l.Gl["1210"], reference = "DEC RUN", invoices = new[] { new { invoiceDocumentId = Id(invoice), amountDue = 999m } } });
        var remId = S(rem, "remittanceId");
        Assert.Equal(230m, M(rem, "totalAmount")); // capped at the open amount
        // While the invoice is held on a remittance, a direct payment against it is refused.
        await Refused(await c.PostAsJsonAsync("/api/Purchase/process-payment", new { supplierAccountId = sup, documentDate = Day(Today), financialPeriodId = l.Period, bankAccountId = l.Gl["1210"], totalAmount = 10m, allocations = new[] { new { invoiceId = Id(invoice), amount = 10m } } }), "on hold");

        // The remittance is transferred before the export; the preview then lists it with its
        // total and valid bank details.
        await Post(c, $"/api/Purchase/payment-remittances/{remId}/transfer");
        var preview = await Get(c, "/api/Purchase/payment-remittances/export/bank/preview?format=StandardBankBusiness");
        Assert.Contains(preview.GetProperty("remittances").EnumerateArray(), r => S(r, "remittanceId") == remId && M(r, "totalAmount") == 230m && r.GetProperty("hasValidBankDetails").GetBoolean());
        var file = await c.PostAsJsonAsync("/api/Purchase/payment-remittances/export/bank", new
        {
            format = "FnbAcb", actionDate = Day(Today), companyName = "Talnomex Test", companyBranchCode = "250655", companyAccountNumber = "62999999999", selectedRemittanceIds = new[] { remId }
        });
        Assert.Equal(HttpStatusCode.OK, file.StatusCode);
        var text = await file.Content.ReadAsStringAsync();
        // Records are split on CRLF and each must be exactly 180 characters long.
        var records = text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.All(records, r => Assert.Equal(180, r.Length));
        // The action date is written as yyMMdd right after the amount.
        Assert.StartsWith($"1025065562000000001100000023000{Today:yyMMdd}", records[2]); // detail: branch, account, type 1, 230.00 in cents
        Assert.StartsWith("94000006", records[^1]);

        // Releasing the remittance pays the invoice; a second release is refused.
        await Post(c, $"/api/Purchase/payment-remittances/{remId}/release", new { paymentDate = Day(Today) });
        await Refused(await c.PostAsJsonAsync($"/api/Purchase/payment-remittances/{remId}/release", new { paymentDate = Day(Today) }), "already been released");
        Assert.Equal("Paid", S(await Get(c, $"/api/Purchase/{Id(invoice)}"), "paymentStatus"));
        // The 230 paid clears the 230 owed, leaving 0.
        Assert.Equal(0m, await Balance(c, "Supplier", sup));
    }

    [Fact]
    public async Task Inventory_PurchasesAverageTheCost_SalesTakeStockAndCost_PriceReachesTemplates()
    {
        using var c = await app.AdminAsync();
        var l = await LedgerAsync();
        // The category sets the default stock, revenue and cost of sales accounts that the
        // inventory lines post to.
        var item = await Post(c, "/api/InventoryItems", new
        {
            itemCode = Unique("BRK-"), description = "Steel bracket", salesPrice = 40m,
            category = new { name = Unique("Hardware "), defaultInventoryAccountId = l.Gl["1250"], defaultRevenueAccountId = l.Gl["4100"], defaultCogsAccountId = l.Gl["5100"] }
        });
        string itemId = S(item, "itemId"), code = S(item, "itemCode");
        // A new item gets one stock row, in the warehouse made by the ledger setup.
        Assert.Equal(l.Warehouse, S(item.GetProperty("stocks").EnumerateArray().Single(), "warehouseId"));
        var sup = await Party(c, "Supplier");
        var cust = await Party(c, "Customer");
        // Builds one inventory line for the item in the main warehouse, posting to the given
        // account.
        object Line(string account, decimal qty, decimal price) => new[] { new { type = "Inventory", itemId, warehouseId = l.Warehouse, glAccountId = l.Gl[account], description = "Brackets", quantity = qty, unitPrice = price, vatRateId = Vat15 } };
        // Two receipts of 10 at 25 and 10 at 35 give 20 units at an average cost of (250 + 350) /
        // 20 = 30.
        foreach (var price in new[] { 25m, 35m })
            await Post(c, $"/api/Purchase/{Id(await Post(c, "/api/Purchase", Doc(l, sup, "SupplierInvoice", 0, 0, ("lines", Line("1250", 10, price)))))}/post");
        // Selling 4 at 40 gives 160 net plus 24 VAT, so 184 gross; it also moves 4 × 30 = 120 from
        // stock 1250 to cost of sales 5100.
        var sale = await Post(c, "/api/Sales", Doc(l, cust, "Invoice", 0, 0, ("lines", Line("4100", 4, 40))));
        await Post(c, $"/api/Sales/{Id(sale)}/post");
        Assert.Equal("1230:184.00/0.00 1250:0.00/120.00 2600:0.00/24.00 4100:0.00/160.00 5100:120.00/0.00", await Journal(S(sale, "documentNumber")));

        var row = (await Get(c, "/api/InventoryItems/valuation")).GetProperty("items").EnumerateArray().Single(i => S(i, "itemId") == itemId);
        // 20 − 4 leaves 16 units at 30 each, a value of 480.
        Assert.Equal((30m, 16m, 480m), (M(row, "unitPrice"), M(row, "totalQuantity"), M(row, "totalValue")));
        // An item that still has stock cannot be deleted.
        await Refused(await c.DeleteAsync($"/api/InventoryItems/{itemId}"), "remaining stock");

        // The template is inactive, so the recurring run does not pick it up; it only shows the
        // price change coming through.
        var template = await Post(c, "/api/RecurringInvoice", new
        {
            templateName = "Brackets", customerAccountId = cust, dayOfMonth = 1, isActive = false,
            lines = new[] { new { description = "Brackets", itemId, glAccountId = l.Gl["4100"], quantity = 3, unitPrice = 40, vatRateId = Vat15 } }
        });
        // Raising the sales price to 50 is expected to reprice the template's lines: 3 × 50 = 150
        // net, 22.5 VAT, 172.5 gross.
        await Ok(await c.PutAsJsonAsync($"/api/InventoryItems/{itemId}", new { itemId, itemCode = code, description = "Steel bracket", categoryId = S(item, "categoryId"), salesPrice = 50m, averageCostPrice = 30m, isActive = true }));
        var synced = await Get(c, $"/api/RecurringInvoice/{S(template, "recurringInvoiceId")}");
        Assert.Equal((150m, 22.5m, 172.5m), (M(synced, "totalNet"), M(synced, "totalVat"), M(synced, "totalGross")));

        var store = S(await Post(c, "/api/Warehouses", new { warehouseName = Unique("Store "), isActive = false }), "warehouseId"); // a second store holding none yet
        var toStore = new[] { new { type = "Inventory", itemId, warehouseId = store, glAccountId = l.Gl["1250"], description = "Brackets", quantity = 5m, unitPrice = 30m, vatRateId = Vat15 } };
        await Post(c, $"/api/Purchase/{Id(await Post(c, "/api/Purchase", Doc(l, sup, "SupplierInvoice", 0, 0, ("lines", toStore))))}/post");
        // The dictionary is keyed by warehouse id; it confirms the new store got the 5 units and
        // the main store still holds 16.
        var stocks = (await Get(c, $"/api/InventoryItems/{itemId}")).GetProperty("stocks").EnumerateArray().ToDictionary(x => S(x, "warehouseId"), x => M(x, "quantityOnhand"));
        Assert.Equal((16m, 5m), (stocks[l.Warehouse], stocks[store]));
    }
}
