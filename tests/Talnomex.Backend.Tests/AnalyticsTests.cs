/*
 * Integration tests that drive the running backend over HTTP and check report figures against
 * totals worked out by hand from a small set of books. Each test class gets one fixture instance
 * through IClassFixture, so its tests share the books and see each other's writes. ReportingBooks
 * builds the base ledger in InitializeAsync and calls the MoreAsync hook last, which TradeBooks
 * overrides to add sales and purchase documents. ReportingApi wraps every call with a success or
 * refusal assertion and JSON parsing, and ReportMail finds and decodes the mails that the SMTP
 * sink writes as files in the run directory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Talnomex.Backend.Tests;

/// <summary>
/// Books made through the program's own endpoints: the default chart, a financial year around
/// today, a cost centre with a budget, and two posted journals in the current period
/// (a cash sale of 1000 + 150 VAT on the cost centre, rent of 400 + 60 VAT paid from the bank).
/// </summary>
public class ReportingBooks : IAsyncLifetime
{
    /// <summary>
    /// The fixture owns the server: it is started first in InitializeAsync and stopped in
    /// DisposeAsync.
    /// </summary>
    public AppServer App { get; } = new();
    public HttpClient Client { get; private set; } = null!;
    /// <summary>
    /// Maps account number to account id. It is filled from the default chart, and later code adds
    /// to it, so every journal and document line can name its account by number; a number that was
    /// never loaded throws KeyNotFoundException.
    /// </summary>
    public Dictionary<string, string> Accounts { get; private set; } = new();
    public string YearId { get; private set; } = "";
    public string PeriodId { get; private set; } = "";
    public string CostCenterId { get; private set; } = "";
    /// <summary>
    /// Read once when the fixture is built, so every date the books and tests use comes from the
    /// same day even if the run passes midnight.
    /// </summary>
    public DateTime Today { get; } = DateTime.Today;
    /// <summary>
    /// The rent journal and the purchase orders are dated here. On the first of the month this
    /// equals Today, and the lead time asserted later is then 0.
    /// </summary>
    public DateTime MonthStart => new(Today.Year, Today.Month, 1);

    public async Task InitializeAsync()
    {
        // The server must be up before AdminAsync can log in and hand back an authorised client.
        await App.InitializeAsync();
        Client = await App.AdminAsync();
        // The default chart must exist before the account list is read. ToDictionary throws if two
        // accounts share a number.
        await ReportingApi.Ok(await Client.PostAsync("/api/GLAccounts/generate-defaults", null));
        Accounts = (await ReportingApi.Get(Client, "/api/GLAccounts")).EnumerateArray()
            .ToDictionary(a => a.GetProperty("accountNumber").GetString()!, a => a.GetProperty("accountId").GetString()!);
        // The financial year starts on 1 March, taking the previous calendar year when today is in
        // January or February, so the year always contains today. The tax forecast and the AR
        // forecast assertions depend on this March start.
        var fyStart = new DateTime(Today.Month >= 3 ? Today.Year : Today.Year - 1, 3, 1);
        YearId = (await ReportingApi.Post(Client, "/api/FinancialPeriods/years/generate", new { yearName = "FY Test", startDate = fyStart.ToString("yyyy-MM-dd") })).GetProperty("financialYearId").GetString()!;
        // Picks the first generated period whose start and end dates enclose today. First throws
        // if no period covers today.
        PeriodId = (await ReportingApi.Get(Client, "/api/FinancialPeriods")).EnumerateArray()
            .First(p => p.GetProperty("startDate").GetDateTime() <= Today && p.GetProperty("endDate").GetDateTime() >= Today)
            .GetProperty("financialPeriodId").GetString()!;
        // The only cost centre in the books. Both the sale's revenue line and the rent line are
        // tagged with it, so its report shows the whole profit of 600.
        CostCenterId = (await ReportingApi.Post(Client, "/api/CostCenters", new { costCenterCode = "BR1", costCenterName = "Branch One" })).GetProperty("costCenterId").GetString()!;

        // Tuple order is account, debit, credit, VAT, cost centre. The bank takes 1150, revenue is
        // credited 1000 with VAT of 150 noted, and 2600 is credited the 150, so the journal
        // balances at 1150 a side.
        await JournalAsync(Today, "Cash sale", ("1210", 1150m, 0m, 0m, null), ("4100", 0m, 1000m, 150m, CostCenterId), ("2600", 0m, 150m, 0m, null));
        // Rent of 400 with 60 VAT noted, the 60 debited to 2600, and 460 paid from the bank. That
        // leaves the bank at 1150 - 460 = 690, the figure the dashboard and cash tests expect.
        await JournalAsync(MonthStart, "Office rent", ("6200", 400m, 0m, 60m, CostCenterId), ("2600", 60m, 0m, 0m, null), ("1210", 0m, 460m, 0m, null));
        // A budget of 500 for rent in this period and cost centre. Against the actual 400 it gives
        // the variance of 100 and the budget figure of 500 that the cost-centre test asserts.
        await ReportingApi.Ok(await Client.PostAsJsonAsync("/api/Budgets/save-batch", new[] { new { accountId = Accounts["6200"], financialPeriodId = PeriodId, costCenterId = CostCenterId, budgetAmount = 500m } }));
        await MoreAsync();
    }

    /// <summary>
    /// Runs after the base books exist, so an override can use Accounts, PeriodId and CostCenterId.
    /// </summary>
    protected virtual Task MoreAsync() => Task.CompletedTask;

    /// <summary>
    /// Posts the journal as already posted. A null cost centre leaves the line untagged.
    /// </summary>
    public async Task<JsonElement> JournalAsync(DateTime date, string description, params (string Account, decimal Debit, decimal Credit, decimal Vat, string? CostCenter)[] lines) =>
        await ReportingApi.Post(Client, "/api/Journals", new
        {
            journalDate = date.ToString("yyyy-MM-dd"),
            description,
            isPosted = true,
            lines = lines.Select(l => new { accountId = Accounts[l.Account], debit = l.Debit, credit = l.Credit, vatAmount = l.Vat, costCenterId = l.CostCenter }).ToArray()
        });

    public Task DisposeAsync() => App.DisposeAsync();
}

/// <summary>
/// The same books plus trade: a posted sales invoice (4 x 250 excl. VAT) to one customer and a
/// draft one to another; two purchase orders from the start of the month, one received today
/// (its GRN posted) and one with a draft GRN; a posted supplier invoice (4 x 250 on cost of sales,
/// supplier withholding 10 %) paid 400 of 1150.
/// </summary>
public class TradeBooks : ReportingBooks
{
    /// <summary>
    /// Every trade line uses this VAT rate id.
    /// </summary>
    private const string Vat15 = "00000000-0000-0000-0000-000000000002";
    public string SupplierName { get; } = "Parts Inc";

    protected override async Task MoreAsync()
    {
        // Adds three accounts through the API and stores their ids under their numbers, replacing
        // any entry that already has the same number.
        foreach (var (no, name, category) in new[] { ("2100", "Creditors Control", 310), ("2151", "VAT Input", 310), ("5100", "Cost of Goods Sold", 500) })
            Accounts[no] = (await ReportingApi.Post(Client, "/api/GLAccounts", new { accountNumber = no, accountName = name, categoryId = category })).GetProperty("accountId").GetString()!;
        // Builds a one-line document body. For example, Line("4100", 4, 250) is 4 x 250 = 1000
        // before VAT.
        object Line(string account, decimal qty, decimal price) => new[] { new { type = "GLAccount", glAccountId = Accounts[account], description = "Work", quantity = qty, unitPrice = price, vatRateId = Vat15 } };
        // Posts a sales or purchase document and returns the id the response gives back.
        async Task<string> Doc(string route, object body) => (await ReportingApi.Post(Client, route, body)).GetProperty("documentId").GetString()!;

        // Two customers each get the same invoice, and only the first is posted. The AR tests use
        // Single() on their results, so they fail if the draft invoice is counted.
        foreach (var (name, post) in new[] { ("Acme Ltd", true), ("Draft Co", false) })
        {
            var customer = (await ReportingApi.Post(Client, "/api/CustomerAccounts", new { customerName = name, terms = 30 })).GetProperty("customerAccountId").GetString();
            var invoice = await Doc("/api/Sales", new { documentType = "Invoice", customerAccountId = customer, documentDate = Today, financialPeriodId = PeriodId, lines = Line("4100", 4, 250) });
            if (post) await ReportingApi.Post(Client, $"/api/Sales/{invoice}/post", new { });
        }

        // The 10 % withholding rate gives the 100 expected on the 1000 of purchases.
        var supplier = (await ReportingApi.Post(Client, "/api/SupplierAccounts", new { supplierName = SupplierName, terms = 30, subjectToWithholdingTax = true, withholdingTaxRate = 10m })).GetProperty("supplierAccountId").GetString();
        var bill = await Doc("/api/Purchase", new { documentType = "SupplierInvoice", supplierAccountId = supplier, documentDate = Today, financialPeriodId = PeriodId, reference = "BILL-1", lines = Line("5100", 4, 250) });
        await ReportingApi.Post(Client, $"/api/Purchase/{bill}/post", new { });
        // Pays 400 against the bill, so 1150 - 400 = 750 remains, which is the suggested payment
        // the AP test expects.
        await ReportingApi.Post(Client, "/api/Purchase/process-payment", new { supplierAccountId = supplier, documentDate = Today, financialPeriodId = PeriodId, bankAccountId = Accounts["1210"], totalAmount = 400m, allocations = new[] { new { invoiceId = bill, amount = 400m } } });
        // Two orders of 2 x 100 before VAT, each dated at the start of the month and converted to
        // a GRN today. Only the first GRN is posted, so one delivery is tracked and the other
        // order stays open.
        foreach (var received in new[] { true, false })
        {
            var po = await Doc("/api/Purchase", new { documentType = "PurchaseOrder", supplierAccountId = supplier, documentDate = MonthStart, lines = Line("6200", 2, 100) });
            await Doc($"/api/Purchase/{po}/convert", new { targetDocumentType = "SupplierGRN", documentDate = Today, autoPost = received });
        }
    }
}

internal static class ReportingApi
{
    /// <summary>
    /// The body is read before the assertion so a failure message shows the status code and the
    /// server's text. An empty body yields a default JsonElement. Clone makes an element that no
    /// longer depends on the parsed document.
    /// </summary>
    public static async Task<JsonElement> Ok(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// The refusal text is matched as a substring of the raw body. The expected status defaults to
    /// 400.
    /// </summary>
    public static async Task Refused(HttpResponseMessage response, string text, HttpStatusCode status = HttpStatusCode.BadRequest)
    {
        Assert.Equal(status, response.StatusCode);
        Assert.Contains(text, await response.Content.ReadAsStringAsync());
    }

    public static async Task<JsonElement> Get(HttpClient client, string url) => await Ok(await client.GetAsync(url));
    public static async Task<JsonElement> Post(HttpClient client, string url, object body) => await Ok(await client.PostAsJsonAsync(url, body));
    /// <summary>
    /// Throws if the property is missing or is not a number, so a renamed field fails the test at
    /// once.
    /// </summary>
    public static decimal Money(this JsonElement e, string name) => e.GetProperty(name).GetDecimal();
}

// Jobs 47 (cost-centre reports), 49 (tax forecast) and 50 (dashboard) over the same books.
public class AnalyticsTests(ReportingBooks books) : IClassFixture<ReportingBooks>
{
    private HttpClient Client => books.Client;

    [Fact]
    public async Task CostCentreReports_SplitTheJournalsByCentre_AgainstTheBudget()
    {
        var cc = books.CostCenterId;
        var summary = await ReportingApi.Get(Client, $"/api/Reports/cost-centers/summary?periodIds={books.PeriodId}");
        // Single picks out this fixture's cost centre and fails if it appears twice.
        var row = summary.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("costCenter").GetProperty("costCenterId").GetString() == cc);
        Assert.Equal(1000m, row.GetProperty("actual").Money("revenue"));
        Assert.Equal(400m, row.GetProperty("actual").Money("operatingExpenses"));
        Assert.Equal(600m, row.GetProperty("actual").Money("netProfit"));
        Assert.Equal(500m, row.GetProperty("budget").Money("operatingExpenses"));
        // The budget holds only the 500 of expenses, so the budgeted net profit is -500. The
        // actual 600 less -500 gives 1100.
        Assert.Equal(1100m, row.Money("netProfitVariance"));
        Assert.Equal(0m, summary.Money("reconciliationDifference"));

        var pnl = await ReportingApi.Get(Client, $"/api/Reports/cost-centers/{cc}/pnl?periodIds={books.PeriodId}");
        var rent = pnl.GetProperty("sections").EnumerateArray().Single(s => s.GetProperty("sectionName").GetString() == "Operating Expenses").GetProperty("lines")[0];
        // The variance is budget less actual: 500 - 400 = 100.
        Assert.Equal(("6200", 400m, 500m, 100m), (rent.GetProperty("accountNumber").GetString(), rent.Money("actual"), rent.Money("budget"), rent.Money("variance")));

        var budget = (await ReportingApi.Get(Client, $"/api/Reports/cost-centers/budget-vs-actual?periodIds={books.PeriodId}")).GetProperty("rows")
            .EnumerateArray().Single(r => r.GetProperty("costCenter").GetProperty("costCenterId").GetString() == cc);
        Assert.Equal("On Track", budget.GetProperty("status").GetString());
        // Comparative totals are keyed by cost centre id, and this one carries the whole profit of
        // 1000 - 400.
        Assert.Equal(600m, (await ReportingApi.Get(Client, $"/api/Reports/cost-centers/comparative?periodIds={books.PeriodId}")).GetProperty("grandTotals").Money(cc));

        // An unknown id gives 404 with the stated message.
        await ReportingApi.Refused(await Client.GetAsync($"/api/Reports/cost-centers/{Guid.NewGuid()}/pnl"), "Cost centre not found", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task TaxForecast_TakesProfitAndUnsubmittedVatFromTheLedger()
    {
        var f = await ReportingApi.Get(Client, "/api/TaxForecasting/summary");
        Assert.Equal("FY Test", f.GetProperty("yearName").GetString());
        Assert.Equal((1000m, 400m, 600m), (f.Money("ytdRevenue"), f.Money("ytdExpenses"), f.Money("ytdTaxableIncome")));
        // The flat-rate estimate is recomputed here from the projected income, so the test does
        // not depend on how the projection is made.
        Assert.Equal(Math.Round(f.Money("projectedAnnualTaxableIncome") * 0.27m, 2), f.Money("estimatedCITFlatRate"));
        // The liability is output less input VAT: 150 - 60 = 90.
        Assert.Equal((150m, 60m, 90m), (f.Money("unsubmittedOutputVat"), f.Money("unsubmittedInputVat"), f.Money("currentVatLiability")));
        Assert.Contains(f.GetProperty("complianceEvents").EnumerateArray(), e => e.GetProperty("title").GetString() == "VAT201 Bi-Monthly Return");

        // A client without credentials is turned away with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await books.App.Anonymous().GetAsync("/api/TaxForecasting/summary")).StatusCode);
    }

    [Fact]
    public async Task Dashboard_ShowsBankProfitAndCreditors()
    {
        var s = await ReportingApi.Get(Client, "/api/Overview/stats");
        // The bank balance is 1150 in less 460 out.
        Assert.Equal(690m, s.Money("totalBank"));
        Assert.Equal((1000m, 400m, 600m), (s.Money("salesThisMonth"), s.Money("expensesThisMonth"), s.Money("netProfitThisMonth")));
        // "VAT Payable" counts as a creditor by its name: 150 - 60.
        Assert.Equal(90m, s.Money("totalCreditors"));
        // These books have no purchase orders, so this is the first alert text.
        Assert.Equal("No items pending warehouse arrival", s.GetProperty("alertTexts")[0].GetString());

        Assert.Equal(HttpStatusCode.Unauthorized, (await books.App.Anonymous().GetAsync("/api/Overview/stats")).StatusCode);
    }

    [Fact]
    public async Task TrendsAndForecasts_FollowThePostedJournals()
    {
        // The only posted journals in these books are the two from the fixture, so twelve-month
        // totals equal one month's.
        var trend = (await ReportingApi.Get(Client, "/api/Analytics/Trends12Month")).GetProperty("summary");
        Assert.Equal((1000m, 400m, 600m), (trend.Money("totalRevenue12M"), trend.Money("totalExpenses12M"), trend.Money("netProfit12M")));

        // asOfDay is today's day of the month, so month-to-date covers both journals.
        var month = await ReportingApi.Get(Client, $"/api/Analytics/MonthlyForecast?periodId={books.PeriodId}&asOfDay={books.Today.Day}");
        Assert.Equal((1000m, 400m), (month.GetProperty("kpi").Money("revenueMtd"), month.GetProperty("kpi").Money("expensesMtd")));
        // An unknown period falls back to the one containing today.
        Assert.Equal(books.PeriodId, (await ReportingApi.Get(Client, $"/api/Analytics/MonthlyForecast?periodId={Guid.NewGuid()}")).GetProperty("periodId").GetString());

        var year = (await ReportingApi.Get(Client, $"/api/Analytics/FinancialForecast?financialYearId={books.YearId}")).GetProperty("summary");
        Assert.Equal((1000m, 400m), (year.Money("ytdActualRevenue"), year.Money("ytdActualExpenses")));
        var cash = await ReportingApi.Get(Client, $"/api/Analytics/CashFlowForecast?financialYearId={books.YearId}");
        // Twelve periods for the generated year. The ending cash equals the current bank of 690.
        Assert.Equal((12, 690m), (cash.GetProperty("periods").GetArrayLength(), cash.GetProperty("cards").Money("endingCash")));

        // A van financed over three months and paid off before the year began adds no debt service to the forecast.
        var ids = new List<string>();
        // Ids are kept in order: cost account, accumulated depreciation, depreciation expense. The
        // category call below uses them in that order.
        foreach (var (no, category) in new[] { ("1500", 100), ("1510", 100), ("6500", 600) })
            ids.Add((await ReportingApi.Post(Client, "/api/GLAccounts", new { accountNumber = no, accountName = "Vehicles " + no, categoryId = category })).GetProperty("accountId").GetString()!);
        var vehicles = (await ReportingApi.Post(Client, "/api/FixedAssets/categories", new { name = "Vehicles", depreciationMethod = "StraightLine", depreciationRate = 0m, taxDepreciationMethod = "StraightLine",
            taxDepreciationRate = 0m, assetCostAccountId = ids[0], accumulatedDepreciationAccountId = ids[1], depreciationExpenseAccountId = ids[2] })).GetProperty("assetCategoryId").GetInt32();
        // Purchase six months before the forecast year starts. With the first payment a month
        // later and three monthly payments, the last falls three months before the year, and the
        // purchase itself is outside the year too.
        var bought = cash.GetProperty("fyStart").GetDateTime().AddMonths(-6);
        await ReportingApi.Post(Client, "/api/FixedAssets", new { assetName = "Van", assetCategoryId = vehicles, purchaseDate = bought, purchasePrice = 30000m, financePeriodMonths = 3, interestRate = 0m, firstPaymentDate = bought.AddMonths(1), status = "Active" });
        cash = await ReportingApi.Get(Client, $"/api/Analytics/CashFlowForecast?financialYearId={books.YearId}");
        Assert.Equal(0m, cash.GetProperty("cards").Money("debtAndCapexOutflows"));
    }

    [Fact]
    public async Task CashForecast_StartsFromTheBank_AndTakesWhatIfInflows()
    {
        var plain = await ReportingApi.Get(Client, "/api/CashFlowForecasting/rolling-13-week");
        // Opening cash comes from the bank account 1210, which holds 690.
        Assert.Equal(690m, plain.Money("openingCashPool"));
        Assert.Equal(13, plain.GetProperty("weeks").GetArrayLength());
        Assert.Equal(("1210", 690m), (plain.GetProperty("bankAccounts")[0].GetProperty("accountNumber").GetString(), plain.GetProperty("bankAccounts")[0].Money("currentBalance")));

        // A what-if inflow of 5000 a week from today, posted in the body. The plain GET run above
        // serves as the baseline.
        var loan = new { customInflows = new[] { new { date = books.Today.AddDays(7), amount = 5000m, section = "FinancingIn", description = "Loan" } } };
        var withLoan = await ReportingApi.Post(Client, "/api/CashFlowForecasting/rolling-13-week", loan);
        Assert.Equal(5000m, withLoan.Money("net13WeekNonOperatingCashFlow"));
        // The inflow is the only difference, so the ending balance moves by exactly 5000.
        Assert.Equal(plain.Money("endingCashBalance") + 5000m, withLoan.Money("endingCashBalance"));

        var pack = await ReportingApi.Get(Client, $"/api/CashFlowForecasting/directors-pack?periodId={books.PeriodId}");
        // The period's actual cash movement is the whole 690 posted this month.
        Assert.Equal(690m, pack.GetProperty("actuals").Money("netCashMovement"));
        Assert.Equal(690m, pack.GetProperty("kpis").Money("currentCash"));
        // An unknown period gives 404 rather than a fallback.
        await ReportingApi.Refused(await Client.GetAsync($"/api/CashFlowForecasting/directors-pack?periodId={Guid.NewGuid()}"), "Financial period not found", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task ScheduledReports_SendNowMailsTheReportPack()
    {
        Assert.Contains((await ReportingApi.Get(Client, "/api/ScheduledReports/catalog")).GetProperty("catalog").EnumerateArray(), c => c.GetProperty("key").GetString() == "TAX_COMPLIANCE_FORECAST");
        // A fresh recipient per run, so WaitForAsync, which matches on the X-RcptTo header, finds
        // this test's mail among the files others leave behind.
        var to = $"pack-{Guid.NewGuid():N}@test.example";
        var sub = new { scheduleName = "Tax pack", frequency = "Weekly", recipientEmails = "", reportKeys = new[] { "TAX_COMPLIANCE_FORECAST" }, attachmentFormat = "Both" };
        // A subscription with no recipients is refused before any valid one is created.
        await ReportingApi.Refused(await Client.PostAsJsonAsync("/api/ScheduledReports", sub), "At least one valid recipient");

        // The with expression copies the anonymous object and changes only the recipients.
        var id = (await ReportingApi.Post(Client, "/api/ScheduledReports", sub with { recipientEmails = to })).GetProperty("subscriptionId").GetString();
        // Send-now returns its log in the response, so success is checked without waiting for the
        // worker.
        var sent = await ReportingApi.Post(Client, $"/api/ScheduledReports/{id}/send-now", new { });
        Assert.True(sent.GetProperty("log").GetProperty("isSuccess").GetBoolean());
        var csv = ReportMail.CsvAttachment(await ReportMail.WaitForAsync(to, TimeSpan.FromSeconds(20)));
        // A plain substring check, so it matches a label cell followed directly by a 600.00 cell
        // anywhere in the CSV. 600 is the taxable income the forecast test reads, and 90 is 150 -
        // 60.
        Assert.Contains("YTD Taxable Income,600.00", csv);
        Assert.Contains("Current Net VAT Liability,90.00", csv);

        var logs = await ReportingApi.Get(Client, $"/api/ScheduledReports/logs?subscriptionId={id}");
        // The first log entry is expected to be the send-now run.
        Assert.True(logs[0].GetProperty("isManualTrigger").GetBoolean());
        // A new subscription starts active, so one toggle returns it as inactive.
        Assert.False((await ReportingApi.Ok(await Client.PatchAsync($"/api/ScheduledReports/{id}/toggle", null))).GetProperty("isActive").GetBoolean());
    }

    [Fact]
    public async Task ScheduledReportWorker_MailsDueSubscriptions_NotPausedOnes()
    {
        // Sets the run time to one minute ahead in local HH:mm, so the background worker must fire
        // within the 200-second wait below.
        var at = DateTime.Now.AddMinutes(1).ToString("HH:mm");
        var to = $"due-{Guid.NewGuid():N}@test.example";
        object Sub(string name) => new { scheduleName = name, frequency = "Daily", timeOfDay = at, recipientEmails = to, reportKeys = new[] { "TAX_COMPLIANCE_FORECAST" }, attachmentFormat = "CSV" };
        var due = (await ReportingApi.Post(Client, "/api/ScheduledReports", Sub("Due pack"))).GetProperty("subscriptionId").GetString();
        // Both subscriptions mail the same recipient, and the second is paused before its time
        // comes.
        var paused = (await ReportingApi.Post(Client, "/api/ScheduledReports", Sub("Paused pack"))).GetProperty("subscriptionId").GetString();
        await ReportingApi.Ok(await Client.PatchAsync($"/api/ScheduledReports/{paused}/toggle", null));

        var mail = await ReportMail.WaitForAsync(to, TimeSpan.FromSeconds(200));
        // Because the recipient is shared, the schedule name shows which subscription sent the
        // mail.
        Assert.Contains("Due pack", mail);
        Assert.Contains("YTD Taxable Income,600.00", ReportMail.CsvAttachment(mail));
        // The worker saves its log just after the mail goes out.
        var logs = await ReportingApi.Get(Client, $"/api/ScheduledReports/logs?subscriptionId={due}");
        // Polls up to 50 times, 200 ms apart, which is about ten seconds.
        for (int i = 0; i < 50 && logs.GetArrayLength() == 0; i++) { await Task.Delay(200); logs = await ReportingApi.Get(Client, $"/api/ScheduledReports/logs?subscriptionId={due}"); }
        var log = logs[0];
        Assert.False(log.GetProperty("isManualTrigger").GetBoolean());
        // The paused subscription must have no log at all, sent or failed.
        Assert.Equal(0, (await ReportingApi.Get(Client, $"/api/ScheduledReports/logs?subscriptionId={paused}")).GetArrayLength());
    }
}

/// <summary>Reads the messages the SMTP sink keeps as files.</summary>
internal static class ReportMail
{
    public static async Task<string> WaitForAsync(string recipient, TimeSpan timeout)
    {
        // New mails land in the maildir's new folder under the run directory.
        var dir = Path.Combine(AppServer.RunDirectory, "maildir", "new");
        // The delay sits in the loop's step, so the first scan runs at once and later ones follow
        // a second apart until the timeout.
        for (var end = DateTime.UtcNow + timeout; DateTime.UtcNow < end; await Task.Delay(1000))
        {
            foreach (var file in Directory.Exists(dir) ? Directory.GetFiles(dir) : [])
            {
                var text = await File.ReadAllTextAsync(file);
                // Returns the first file, in directory order, whose text names the recipient.
                if (text.Contains("X-RcptTo: " + recipient)) return text;
            }
        }
        throw new TimeoutException("No mail to " + recipient);
    }

    /// <summary>The first CSV attachment, decoded from quoted-printable or base64.</summary>
    public static string CsvAttachment(string mail)
    {
        // Finds the first CSV part, and its body starts after the blank line that ends the part's
        // headers, assuming bare line feeds. Without a CSV part, part is -1 and the next IndexOf
        // throws.
        int part = mail.IndexOf("Content-Type: text/csv", StringComparison.Ordinal), start = mail.IndexOf("\n\n", part, StringComparison.Ordinal) + 2;
        // The body ends at the next line that starts a MIME boundary.
        var body = mail[start..mail.IndexOf("\n--", start, StringComparison.Ordinal)];
        // Only the part's own headers are checked for the transfer encoding. Anything not
        // quoted-printable is decoded as base64, which skips the line breaks inside the body.
        if (!mail[part..start].Contains("quoted-printable")) return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(body));
        var bytes = new List<byte>();
        // Soft line breaks are removed first, so lines that were split for length join up again
        // before decoding.
        body = body.Replace("=\n", "");
        for (int i = 0; i < body.Length; i++)
        {
            // Plain characters are taken as single bytes. Each "=XX" is read as two hex digits,
            // and the index skips past them.
            if (body[i] != '=') bytes.Add((byte)body[i]);
            else { bytes.Add(Convert.ToByte(body.Substring(i + 1, 2), 16)); i += 2; }
        }
        // Decoding the bytes as UTF-8 rebuilds multi-byte characters that were split across "=XX"
        // codes.
        return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
    }
}

// The VAT register stamps the lines it submits, so it runs on books of its own.
public class VatSubmissionTests(ReportingBooks books) : IClassFixture<ReportingBooks>
{
    [Fact]
    public async Task VatSubmission_TotalsAndStampsTheUnsubmittedLines()
    {
        var client = books.Client;
        // Lines on the VAT accounts 2150 and 2151 are submitted too; a draft's VAT of 75 is not.
        foreach (var (no, name) in new[] { ("2150", "VAT Output"), ("2151", "VAT Input") })
            books.Accounts[no] = (await ReportingApi.Post(client, "/api/GLAccounts", new { accountNumber = no, accountName = name, categoryId = 310 })).GetProperty("accountId").GetString()!;
        // The journal balances: a credit of 30 against debits of 20 and 10.
        await books.JournalAsync(books.Today, "VAT accounts", ("2150", 0m, 30m, 0m, null), ("2151", 20m, 0m, 0m, null), ("1210", 10m, 0m, 0m, null));
        await ReportingApi.Post(client, "/api/Journals", new { journalDate = books.Today.ToString("yyyy-MM-dd"), description = "Draft", isPosted = false, lines = new[] {
            new { accountId = books.Accounts["6200"], debit = 500m, credit = 0m, vatAmount = 75m }, new { accountId = books.Accounts["1210"], debit = 0m, credit = 500m, vatAmount = 0m } } });
        // The range runs from the first of the month to today, which covers every journal in these
        // books.
        var range = $"start={books.MonthStart:yyyy-MM-dd}&end={books.Today:yyyy-MM-dd}";
        var open = await ReportingApi.Get(client, "/api/VatSubmissions/unsubmitted?" + range);
        Assert.Equal((150m, 60m, 4), (open.Money("totalOutputVat"), open.Money("totalInputVat"), open.GetProperty("transactionCount").GetInt32()));

        var body = new { submissionName = "Current period", startDate = books.MonthStart, endDate = books.Today };
        // Submitting stamps the lines, so the same request made again finds nothing and is
        // refused.
        var sub = await ReportingApi.Post(client, "/api/VatSubmissions", body);
        Assert.Equal((150m, 60m), (sub.Money("totalOutputVat"), sub.Money("totalInputVat")));
        await ReportingApi.Refused(await client.PostAsJsonAsync("/api/VatSubmissions", body), "No VAT transactions found");

        // After stamping, every view of unsubmitted VAT is empty: the count, the forecast
        // liability and the VAT report.
        Assert.Equal(0, (await ReportingApi.Get(client, "/api/VatSubmissions/unsubmitted?" + range)).GetProperty("transactionCount").GetInt32());
        Assert.Equal("Current period", (await ReportingApi.Get(client, "/api/VatSubmissions"))[0].GetProperty("submissionName").GetString());
        Assert.Equal(0m, (await ReportingApi.Get(client, "/api/TaxForecasting/summary")).Money("currentVatLiability"));
        Assert.Empty((await ReportingApi.Get(client, $"/api/Reports/vat/unsubmitted?upTo={books.Today:yyyy-MM-dd}")).EnumerateArray());
    }
}

// Jobs 51 and 52: customer and supplier analytics over sales and purchase documents.
public class TradeAnalyticsTests(TradeBooks books) : IClassFixture<TradeBooks>
{
    [Fact]
    public async Task ArAnalytics_RankPostedInvoicesByCustomer()
    {
        var top = await ReportingApi.Get(books.Client, "/api/Analytics/AR/TopCustomers");
        // Revenue is 4 x 250 plus VAT of 150, so 1150.
        Assert.Equal(("Acme Ltd", 1150m), (top.EnumerateArray().Single().GetProperty("customerName").GetString(), top[0].Money("totalRevenue")));
        var profit = (await ReportingApi.Get(books.Client, "/api/Analytics/AR/CustomerProfitability"))[0];
        // No cost is tied to the customer, so the whole 1150 is gross profit and the margin is 100
        // %.
        Assert.Equal((1150m, 100m), (profit.Money("grossProfit"), profit.Money("grossMarginPercentage")));
        var people = (await ReportingApi.Get(books.Client, "/api/Analytics/AR/SalesBySalesperson")).EnumerateArray().Single();
        // 57.50 is 5 % of the 1150 invoice total.
        Assert.Equal(("Direct Sales", 57.50m), (people.GetProperty("salespersonName").GetString(), people.Money("commission")));
        Assert.Equal(0m, (await ReportingApi.Get(books.Client, "/api/Analytics/AR/BadDebtProvisioning")).Money("totalRecommended"));
        // Acme owes 1150, all of it invoiced in the last 90 days; the forecast starts at period 1 (March).
        Assert.Equal(90m, (await ReportingApi.Get(books.Client, "/api/Analytics/AR/DSO")).Money("data"));
        var exposure = (await ReportingApi.Get(books.Client, "/api/Analytics/AR/CreditExposure")).EnumerateArray().Single();
        Assert.Equal(("Acme Ltd", 1150m), (exposure.GetProperty("customerName").GetString(), exposure.Money("outstandingBalance")));
        var forecast = await ReportingApi.Get(books.Client, "/api/Analytics/AR/CashFlowForecast");
        // A run in March gives the whole 1150 to the first period. Otherwise the first value is
        // 1150 / 12, which rounds to 95.83.
        Assert.Equal(books.Today.Month == 3 ? 1150m : 95.83m, Math.Round(forecast.GetProperty("forecasted")[0].GetDecimal(), 2));
    }

    [Fact]
    public async Task ApAnalytics_MeasureSupplierLeadTimes()
    {
        var vendor = (await ReportingApi.Get(books.Client, "/api/Analytics/AP/VendorPerformance")).EnumerateArray().Single();
        Assert.Equal(books.SupplierName, vendor.GetProperty("supplierName").GetString());
        // Lead time is counted from the order date at the start of the month to today's posted
        // GRN. Only the received order is counted.
        Assert.Equal((decimal)(books.Today - books.MonthStart).Days, vendor.Money("averageLeadTimeDays"));
        Assert.Equal(1, vendor.GetProperty("totalTrackedDeliveries").GetInt32());
        // BILL-1: 1000 + 150 VAT on cost of sales, 400 paid; the order with the draft GRN is still open.
        Assert.Equal(750m, (await ReportingApi.Get(books.Client, "/api/Analytics/AP/SuggestedPayments")).EnumerateArray().Single().Money("amount"));
        // The order whose GRN is still a draft remains open at 230.
        Assert.Equal(230m, (await ReportingApi.Get(books.Client, "/api/Analytics/AP/OpenPoCommitments")).EnumerateArray().Single().Money("outstandingAmount"));
        // Spend is the bill's 4 x 250 before VAT.
        Assert.Equal(1000m, (await ReportingApi.Get(books.Client, "/api/Analytics/AP/SupplierSpend"))[0].Money("totalSpend"));
        Assert.Equal(273.75m, (await ReportingApi.Get(books.Client, "/api/Analytics/AP/DPO")).Money("data")); // 750 / 1000 * 365
        // 10 % withholding on the 1000 bill before VAT.
        Assert.Equal(100m, (await ReportingApi.Get(books.Client, "/api/Analytics/AP/WithholdingTax"))[0].Money("estimatedWithholding"));
    }
}
