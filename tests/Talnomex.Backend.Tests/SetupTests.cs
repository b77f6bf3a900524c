/*
 * Exercises the backend's setup endpoints over HTTP, mostly through an admin client from the
 * AppServer fixture. It checks success bodies, refusal status codes and messages, and in places
 * reads the database directly with ScalarAsync. Ok and Refused are the two assertion paths every
 * request goes through. Get and Post wrap Ok for the common verbs, and YearAsync and AccountsAsync
 * create the financial year and default chart that later steps depend on. xUnit shares one fixture
 * instance across all facts in the class, so data one test creates can still be there in another.
 * Tests therefore use separate year names and account numbers, or filter out what others add.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Talnomex.Backend.Tests;

// Jobs 2-12: company, settings, numbering, terms, currencies, VAT rates, periods, year end,
// chart of accounts, cost centres and budgets. The live rate sync reads the exchange-rate
// stand-in (stubs/exchange-rates, started by scripts/services.sh on port 5081).
public class SetupTests(AppServer app) : IClassFixture<AppServer>
{
    /// <summary>
    /// Fails the test with the status code and raw body text when the response is not 2xx, so the
    /// failure message shows the server's reason.
    /// </summary>
    private static async Task<JsonElement> Ok(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        // A 204, or a body declared as zero bytes long, yields a default JsonElement; reading a
        // property from that throws. A response with no Content-Length, where ContentLength is
        // null, still goes to the JSON reader.
        return response.StatusCode == HttpStatusCode.NoContent || response.Content.Headers.ContentLength == 0 ? default : await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Checks both the exact status (400 unless another is given) and that the body contains a
    /// fragment of the error text. A matching message under the wrong status still fails.
    /// </summary>
    private static async Task Refused(HttpResponseMessage response, string text, HttpStatusCode status = HttpStatusCode.BadRequest)
    {
        Assert.Equal(status, response.StatusCode);
        Assert.Contains(text, await response.Content.ReadAsStringAsync());
    }

    private static async Task<JsonElement> Get(HttpClient client, string url) => await Ok(await client.GetAsync(url));

    private static async Task<JsonElement> Post(HttpClient client, string url, object body) => await Ok(await client.PostAsJsonAsync(url, body));

    /// <summary>
    /// The null-forgiving GetString assumes the property is a JSON string; a missing property
    /// throws KeyNotFoundException.
    /// </summary>
    private static string Id(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    /// <summary>Generates a financial year of twelve periods through the program.</summary>
    private static Task<JsonElement> YearAsync(HttpClient client, string name, string start) =>
        Post(client, "/api/FinancialPeriods/years/generate", new { yearName = name, startDate = start });

    /// <summary>
    /// Calls generate-defaults on every use and then returns the whole chart keyed by account
    /// number, so any test can look accounts up by number.
    /// </summary>
    private static async Task<Dictionary<string, JsonElement>> AccountsAsync(HttpClient client)
    {
        await Ok(await client.PostAsync("/api/GLAccounts/generate-defaults", null));
        // ToDictionary throws if two accounts share a number, so this also asserts that account
        // numbers are unique.
        return (await Get(client, "/api/GLAccounts")).EnumerateArray().ToDictionary(a => a.GetProperty("accountNumber").GetString()!);
    }

    [Fact]
    public async Task Company_ProfileAndLogo_ShowInPublicBranding()
    {
        var client = await app.AdminAsync();
        await Get(client, "/api/Company");
        var saved = await Ok(await client.PutAsJsonAsync("/api/Company", new { companyName = "Acme Trading", vatNo = "4123456789", bankName = "FNB" }));
        Assert.Equal("FNB", saved.GetProperty("bankName").GetString());

        // The byte array is posted under a .png file name; the later check compares the served
        // logo to it byte for byte.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];
        using var notImage = new MultipartFormDataContent { { new ByteArrayContent("hello"u8.ToArray()), "file", "logo.txt" } };
        // A text payload named logo.txt must be refused before the real upload, which proves the
        // endpoint rejects non-image files.
        await Refused(await client.PostAsync("/api/Company/upload-logo", notImage), "Only image files");
        using var form = new MultipartFormDataContent { { new ByteArrayContent(png), "file", "logo.png" } };
        var logoPath = (await Ok(await client.PostAsync("/api/Company/upload-logo", form))).GetProperty("logoPath").GetString()!;

        // Branding and logo are read without credentials, so both endpoints must be open to
        // anonymous callers.
        using var anonymous = app.Anonymous();
        var branding = await Get(anonymous, "/api/Company/branding");
        Assert.Equal("Acme Trading", branding.GetProperty("companyName").GetString());
        Assert.Equal(logoPath, branding.GetProperty("logoPath").GetString());
        // The logo URL uses only the file-name part of the returned logoPath.
        var logo = await anonymous.GetAsync("/api/Company/logo/" + Path.GetFileName(logoPath));
        Assert.Equal("image/png", logo.Content.Headers.ContentType!.MediaType);
        Assert.Equal(png, await logo.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Settings_MaskTheSmtpPassword_AndPublishTheVersion()
    {
        var client = await app.AdminAsync();
        // An empty settings array is a 400, not a no-op.
        await Refused(await client.PutAsJsonAsync("/api/Settings", Array.Empty<object>()), "No settings provided");
        await Ok(await client.PutAsJsonAsync("/api/Settings", new[] { new { settingKey = "SMTP_PASS", settingValue = "s3cret" }, new { settingKey = "SYSTEM_VERSION", settingValue = "2.4.1" } }));
        // The mask sent back leaves the stored password as it was.
        await Ok(await client.PutAsJsonAsync("/api/Settings", new[] { new { settingKey = "SMTP_PASS", settingValue = "********" } }));

        // Keys become dictionary keys, while a null settingValue stays null rather than failing.
        var settings = (await Get(client, "/api/Settings")).EnumerateArray().ToDictionary(s => s.GetProperty("settingKey").GetString()!, s => s.GetProperty("settingValue").GetString());
        Assert.Equal("********", settings["SMTP_PASS"]);
        // CURRENCY is never written in this test, so its ZAR value must come from the seeded
        // settings.
        Assert.Equal("ZAR", settings["CURRENCY"]);
        // Reads the stored row directly, since the API only ever returns the mask; the mask
        // written above must not have replaced the real value.
        Assert.Equal("s3cret", await app.ScalarAsync("SELECT \"SettingValue\" FROM \"SystemSettings\" WHERE \"SettingKey\" = 'SMTP_PASS'"));
        Assert.Equal("2.4.1", (await Get(app.Anonymous(), "/api/Settings/version")).GetProperty("version").GetString());
    }

    [Fact]
    public async Task Numbering_IssuesPaddedNumbersPerModule()
    {
        var client = await app.AdminAsync();
        // Checks the count of seeded numbering modules, taken before STOCK_ADJ is added below.
        Assert.Equal(20, (await Get(client, "/api/Numbering/modules")).GetArrayLength());
        // Posts an empty object and reads the issued reference; each call uses up a number.
        async Task<string> Next(string key) => (await Post(client, $"/api/Numbering/next/{key}", new { })).GetProperty("reference").GetString()!;

        Assert.Equal("SINV000001", await Next("PURCHASE_SUPPLIERINVOICE"));
        Assert.Equal("SINV000002", await Next("PURCHASE_SUPPLIERINVOICE"));
        // Calls for one key at the same time each get their own number.
        var parallel = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Next("PURCHASE_SUPPLIERINVOICE")));
        // Distinct count of 8 means no two concurrent callers received the same reference.
        Assert.Equal(8, parallel.Distinct().Count());
        // SALES_RECEIPT and SALES_RECEIPTS are separate keys, and their next references must
        // differ.
        Assert.NotEqual(await Next("SALES_RECEIPT"), await Next("SALES_RECEIPTS"));
        // A key with no numbering row gives 404 "not found" rather than being created on first
        // use.
        await Refused(await client.PostAsync("/api/Numbering/next/STOCK_ADJ", null), "not found", HttpStatusCode.NotFound);

        var created = await Post(client, "/api/Numbering", new { moduleKey = "STOCK_ADJ", prefix = "SA-", lastNumber = 41, padding = 4 });
        // The prefix is sent as "SA-" but comes back as "SA", so the server changes the prefix
        // before saving it.
        Assert.Equal("SA", created.GetProperty("prefix").GetString());
        // A second create for an existing module key is refused.
        await Refused(await client.PostAsJsonAsync("/api/Numbering", new { moduleKey = "STOCK_ADJ", prefix = "X" }), "already exists");
        // lastNumber 41 means the next number is 42, padded to 4 digits after the prefix: "SA" +
        // "0042".
        Assert.Equal("SA0042", await Next("STOCK_ADJ"));

        await Ok(await client.PutAsJsonAsync("/api/Numbering/STOCK_ADJ", new { moduleKey = "STOCK_ADJ", prefix = "ADJ", lastNumber = 1234567, padding = 3 }));
        // After the update, lastNumber 1234567 becomes 1234568. Padding 3 is shorter than seven
        // digits, and the result shows the number is not cut down to the padding width.
        Assert.Equal("ADJ1234568", await Next("STOCK_ADJ"));
    }

    [Fact]
    public async Task TermsAndConditions_KeepOneTextPerDocumentType()
    {
        var client = await app.AdminAsync();
        // An unset document type returns an empty content string instead of 404.
        Assert.Equal("", (await Get(client, "/api/TermsAndConditions/Quotation")).GetProperty("content").GetString());
        // Empty content is refused with a message naming the Content field.
        await Refused(await client.PostAsJsonAsync("/api/TermsAndConditions", new { transactionType = "Quotation", content = "" }), "Content");

        await Post(client, "/api/TermsAndConditions", new { transactionType = "Quotation", content = "Valid for 30 days." });
        await Post(client, "/api/TermsAndConditions", new { transactionType = "Quotation", content = "Valid for 14 days." });
        await Post(client, "/api/TermsAndConditions", new { transactionType = "CreditNote", content = "No refunds in cash." });

        // Posting twice for Quotation replaces the text, so the later text wins and no second row
        // is added.
        Assert.Equal("Valid for 14 days.", (await Get(client, "/api/TermsAndConditions/Quotation")).GetProperty("content").GetString());
        // Ordered so the check does not depend on the order the server lists them.
        var all = (await Get(client, "/api/TermsAndConditions")).EnumerateArray().Select(t => t.GetProperty("transactionType").GetString()).Order();
        Assert.Equal(["CreditNote", "Quotation"], all);
    }

    [Fact]
    public async Task Currencies_ManualRatesAndLiveSync()
    {
        var client = await app.AdminAsync();
        // Codes must be exactly three letters, so a four-letter code is refused.
        await Refused(await client.PostAsJsonAsync("/api/Currencies", new { code = "EURO", name = "Euro" }), "exactly 3 letters");
        var usd = Id(await Post(client, "/api/Currencies", new { code = "usd", name = "US Dollar", symbol = "$", initialRate = 18.2m }), "currencyId");
        await Refused(await client.PostAsJsonAsync("/api/Currencies", new { code = "USD", name = "Dollar" }), "already exists");
        var eur = Id(await Post(client, "/api/Currencies", new { code = "EUR", name = "Euro", symbol = "€" }), "currencyId");
        var xts = Id(await Post(client, "/api/Currencies", new { code = "XTS", name = "Test code" }), "currencyId");

        // A zero rate is refused, so manual rates must be strictly positive.
        await Refused(await client.PostAsJsonAsync("/api/Currencies/rates", new { currencyId = usd, rate = 0m, effectiveDate = "2024-01-10" }), "greater than zero");
        await Post(client, "/api/Currencies/rates", new { currencyId = usd, rate = 17.95m, effectiveDate = "2024-01-10" });
        // The 2024-01-10 rate applies to a later date, 2024-02-01, so the current rate is the
        // latest one effective on or before the given date.
        Assert.Equal(17.95m, (await Get(client, $"/api/Currencies/current-rate/{usd}?date=2024-02-01")).GetDecimal());

        // The stand-in quotes 20 ZAR and 1.08 USD per EUR: 1 USD = 18.518519 ZAR, 1 EUR = 20 ZAR;
        // XTS is not quoted and keeps the 1:1 fallback.
        var sync = await Post(client, "/api/Currencies/sync-live", new { });
        // Exactly two currencies are updated by the sync: USD and EUR. XTS has no quote.
        Assert.Equal(2, sync.GetProperty("updated").GetInt32());
        // USD's ZAR rate is worked out through EUR: 20 ZAR per EUR divided by 1.08 USD per EUR is
        // 18.5185185..., which appears here rounded to six decimals as 18.518519.
        Assert.Equal(18.518519m, (await Get(client, $"/api/Currencies/current-rate/{usd}")).GetDecimal());
        var eurInfo = await Get(client, $"/api/Currencies/rate-info/{eur}");
        Assert.Equal(20m, eurInfo.GetProperty("rate").GetDecimal());
        Assert.Equal("Live Market (ER-API)", eurInfo.GetProperty("source").GetString());
        // isSpecific is true for EUR after the sync.
        Assert.True(eurInfo.GetProperty("isSpecific").GetBoolean());
        // A currency with neither a manual nor a synced rate reports the fallback source.
        Assert.Equal("Unconfigured (1:1 Fallback)", (await Get(client, $"/api/Currencies/rate-info/{xts}")).GetProperty("source").GetString());

        var home = (await Get(client, "/api/Currencies")).EnumerateArray().First(c => c.GetProperty("isHome").GetBoolean());
        // The home currency is found by its isHome flag and must carry 2 decimal places.
        Assert.Equal(2, home.GetProperty("decimalPlaces").GetInt32());
        // Deleting the home currency is refused.
        await Refused(await client.DeleteAsync($"/api/Currencies/{Id(home, "currencyId")}"), "Home Currency");
        // XTS, which has no specific rates, can be deleted.
        Assert.Contains("removed", (await Ok(await client.DeleteAsync($"/api/Currencies/{xts}"))).GetProperty("message").GetString());
        // USD's rate history is listed and must hold two entries at this point.
        Assert.Equal(2, (await Get(client, "/api/Currencies/rates/" + usd)).GetArrayLength());
    }

    [Fact]
    public async Task VatRates_EffectiveRateFollowsTheDate()
    {
        var client = await app.AdminAsync();
        // Reads the percentage of the VAT rate in force on the given date.
        async Task<decimal> On(string date) => (await Get(client, $"/api/VatRates/effective?date={date}")).GetProperty("percentage").GetDecimal();
        // 14% and 15% come from seeded rates, since this test has not yet created any.
        Assert.Equal(14m, await On("2017-06-01"));
        Assert.Equal(15m, await On("2024-06-01"));

        // An end date before the start date is refused.
        await Refused(await client.PostAsJsonAsync("/api/VatRates", new { name = "Bad", percentage = 16m, startDate = "2041-01-01", endDate = "2040-01-01" }), "cannot be before");
        var id = Id(await Post(client, "/api/VatRates", new { name = "Standard 16%", percentage = 16m, startDate = "2040-04-01" }), "vatRateId");
        Assert.Equal(16m, await On("2040-06-01"));
        // Giving the 16% rate an end date of 2040-05-31 leaves 2040-06-01 outside its range, so
        // the lookup falls back to the seeded 15%.
        await Ok(await client.PutAsJsonAsync($"/api/VatRates/{id}", new { name = "Standard 16%", percentage = 16m, startDate = "2040-04-01", endDate = "2040-05-31" }));
        Assert.Equal(15m, await On("2040-06-01"));
        await Ok(await client.DeleteAsync($"/api/VatRates/{id}"));
        // After the delete, the list is back to three rates.
        Assert.Equal(3, (await Get(client, "/api/VatRates")).GetArrayLength());
    }

    [Fact]
    public async Task FinancialPeriods_GenerateAndCloseInOrder()
    {
        var client = await app.AdminAsync();
        // A name that is only whitespace counts as missing.
        await Refused(await client.PostAsJsonAsync("/api/FinancialPeriods/years/generate", new { yearName = " ", startDate = "2021-03-17" }), "Year Name is required");
        // The start date has a day of 17 and a time of day; the assertions below show periods
        // still follow calendar months.
        var year = await YearAsync(client, "FY2022", "2021-03-17T14:30:00");
        var periods = year.GetProperty("periods").EnumerateArray().ToList();
        Assert.Equal(12, periods.Count);
        // The first period is named after the start month, March 2021, even though the start is
        // mid-month.
        Assert.Equal("March 2021", periods[0].GetProperty("periodName").GetString());
        // Twelve months from March 2021 end on 2022-02-28.
        Assert.StartsWith("2022-02-28", year.GetProperty("endDate").GetString());

        var june = await Get(client, "/api/FinancialPeriods/Active?date=2021-06-15");
        // March is period 1, so June is period 4.
        Assert.Equal(4, june.GetProperty("periodNumber").GetInt32());
        // An afternoon time on 30 June still falls in June, so a period's last day covers the
        // whole day.
        Assert.Equal(4, (await Get(client, "/api/FinancialPeriods/Active?date=2021-06-30T15:00:00")).GetProperty("periodNumber").GetInt32());
        var id = Id(june, "financialPeriodId");
        // Closing only the VAT system is refused while other systems are still open.
        await Refused(await client.PutAsync($"/api/FinancialPeriods/periods/{id}/toggle-close?system=VAT", null), "All systems must be closed");
        // The year cannot be closed while its periods are open.
        await Refused(await client.PutAsync($"/api/FinancialPeriods/years/{Id(year, "financialYearId")}/toggle-close", null), "must be closed");
        // GL can be closed on its own, and a GL-closed period drops out of the open-periods list.
        Assert.True((await Ok(await client.PutAsync($"/api/FinancialPeriods/periods/{id}/toggle-close?system=gl", null))).GetProperty("isGlClosed").GetBoolean());
        Assert.DoesNotContain((await Get(client, "/api/FinancialPeriods/open")).EnumerateArray(), p => Id(p, "financialPeriodId") == id);

        // Closes every system in all twelve periods so the year can be closed.
        foreach (var p in periods)
            await Ok(await client.PutAsync($"/api/FinancialPeriods/periods/{Id(p, "financialPeriodId")}/close-all", null));
        // Reopening GL is refused while VAT stays closed, so GL must reopen last.
        await Refused(await client.PutAsync($"/api/FinancialPeriods/periods/{id}/toggle-close?system=GL", null), "Must open VAT");
        var closed = await Ok(await client.PutAsync($"/api/FinancialPeriods/years/{Id(year, "financialYearId")}/toggle-close", null));
        Assert.True(closed.GetProperty("isClosed").GetBoolean());
        // The closed year is deleted, after which no period covers the June date and the lookup
        // returns 404.
        await Ok(await client.DeleteAsync($"/api/FinancialPeriods/years/{Id(year, "financialYearId")}"));
        await Refused(await client.GetAsync("/api/FinancialPeriods/Active?date=2021-06-15"), "No financial period", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task GLAccounts_DefaultChartAndOpeningBalances()
    {
        var client = await app.AdminAsync();
        var accounts = await AccountsAsync(client);
        // Generating the defaults a second time leaves the account count the same.
        var again = await AccountsAsync(client);
        Assert.Equal(accounts.Count, again.Count);
        foreach (var (number, category) in new[] { ("1100", "Non-Current Assets"), ("1210", "Current Assets"), ("2500", "Current Liabilities"), ("3900", "Equity"), ("4100", "Revenue"), ("6400", "Operating Expenses") })
        {
            Assert.Equal(category, accounts[number].GetProperty("category").GetProperty("categoryName").GetString());
            Assert.True(accounts[number].GetProperty("isActive").GetBoolean());
        }

        await YearAsync(client, "FY2020", "2019-03-01");
        // Creating the account posts an opening-balance journal, which needs a financial period
        // covering 2019-05-10. The FY2020 year created above supplies that period.
        var loan = await Post(client, "/api/GLAccounts", new { accountNumber = "2710", accountName = "Bank loan", categoryId = 300, openingBalance = 800m, openingBalanceDate = "2019-05-10" });
        await Refused(await client.PostAsJsonAsync("/api/GLAccounts", new { accountNumber = "2710", accountName = "Again", categoryId = 300 }), "already exists");
        // The 800 opening balance is a credit on the new account 2710, and the queries read the
        // journal lines directly.
        Assert.Equal(800m, await app.ScalarAsync(
            "SELECT l.\"Credit\" FROM \"JournalLines\" l JOIN \"ChartOfAccounts\" a ON a.\"AccountId\" = l.\"AccountId\" WHERE a.\"AccountNumber\" = '2710'"));
        // The matching 800 debit goes to account 3999 in a journal described by the account name.
        Assert.Equal(800m, await app.ScalarAsync(
            "SELECT l.\"Debit\" FROM \"JournalLines\" l JOIN \"ChartOfAccounts\" a ON a.\"AccountId\" = l.\"AccountId\" JOIN \"JournalEntries\" j ON j.\"JournalId\" = l.\"JournalId\" WHERE a.\"AccountNumber\" = '3999' AND j.\"Description\" = 'Opening Balance - Bank loan'"));
        // An account with journal lines cannot be deleted.
        await Refused(await client.DeleteAsync($"/api/GLAccounts/{Id(loan, "accountId")}"), "used in transactions");

        var group = Id(await Post(client, "/api/GLAccounts/groups", new { accountNumber = "1300", accountName = "Investments", categoryId = 100 }), "accountId");
        // A group cannot be made its own parent.
        await Refused(await client.PutAsJsonAsync($"/api/GLAccounts/groups/{group}", new { accountName = "Investments", categoryId = 100, parentAccountId = group }), "own parent");
        // Account 1200 from the default chart has child accounts and is refused as a parent group.
        await Refused(await client.DeleteAsync($"/api/GLAccounts/{Id(accounts["1200"], "accountId")}"), "parent group");
        // The new group has no children or transactions, so deleting it succeeds.
        await Ok(await client.DeleteAsync($"/api/GLAccounts/{group}"));
        Assert.Equal(8, (await Get(client, "/api/GLAccounts/categories")).GetArrayLength());
    }

    [Fact]
    public async Task YearEnd_ClosesTheYearOnce()
    {
        var client = await app.AdminAsync();
        await AccountsAsync(client);
        // The year must show up in the year-end list before it is closed.
        var year = Id(await YearAsync(client, "FY2019", "2018-03-01"), "financialYearId");
        Assert.Contains((await Get(client, "/api/YearEnd/years")).EnumerateArray(), y => Id(y, "financialYearId") == year);
        // An income balance made with the program's own endpoints: an opening balance on a
        // balance-sheet account that is then reclassified as revenue.
        var income = Id(await Post(client, "/api/GLAccounts", new { accountNumber = "4900", accountName = "Other income", categoryId = 310, openingBalance = 500m, openingBalanceDate = "2018-06-30" }), "accountId");
        // Moving 4900 into category 400 turns its credited opening balance into income for the
        // year-end close.
        await Ok(await client.PutAsJsonAsync($"/api/GLAccounts/{income}", new { accountName = "Other income", categoryId = 400, isActive = true }));

        await Ok(await client.PostAsync($"/api/YearEnd/close/{year}", null));
        // {0} picks the Debit or Credit column and {1} the account number. The journal is matched
        // on the reference built from the year name.
        const string closing = "SELECT sum(l.\"{0}\") FROM \"JournalLines\" l JOIN \"ChartOfAccounts\" a ON a.\"AccountId\" = l.\"AccountId\" JOIN \"JournalEntries\" j ON j.\"JournalId\" = l.\"JournalId\" WHERE j.\"Reference\" = 'YEC-FY2019' AND a.\"AccountNumber\" = '{1}'";
        Assert.Equal(500m, await app.ScalarAsync(string.Format(closing, "Debit", "4900")));
        Assert.Equal(500m, await app.ScalarAsync(string.Format(closing, "Credit", "3900")));
        // A second close of the same year is refused.
        await Refused(await client.PostAsync($"/api/YearEnd/close/{year}", null), "already be closed");
        var periods = (await Get(client, "/api/FinancialPeriods")).EnumerateArray().Where(p => Id(p, "financialYearId") == year).ToList();
        Assert.Equal(12, periods.Count);
        // Closing the year also marks every one of its twelve periods as both GL-closed and
        // closed.
        Assert.All(periods, p => Assert.True(p.GetProperty("isGlClosed").GetBoolean() && p.GetProperty("isClosed").GetBoolean()));
    }

    [Fact]
    public async Task CostCentresAndBudgets_SaveAGridPerCentre()
    {
        var client = await app.AdminAsync();
        var accounts = await AccountsAsync(client);
        // An empty code is refused with a message naming the CostCenterCode field.
        await Refused(await client.PostAsJsonAsync("/api/CostCenters", new { costCenterCode = "", costCenterName = "No code" }), "CostCenterCode");
        var centre = Id(await Post(client, "/api/CostCenters", new { costCenterCode = "WS", costCenterName = "Workshop" }), "costCenterId");
        // This PUT returns 204 with no body, so the status is checked on the raw response instead
        // of through Ok.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/CostCenters/{centre}", new { costCenterId = centre, costCenterCode = "WS", costCenterName = "Workshop East", isActive = true })).StatusCode);
        Assert.Equal("Workshop East", (await Get(client, $"/api/CostCenters/{centre}")).GetProperty("costCenterName").GetString());

        var year = await YearAsync(client, "FY2024", "2023-03-01");
        var yearId = Id(year, "financialYearId");
        // A random year id gives 404.
        await Refused(await client.GetAsync($"/api/Budgets/grid/{Guid.NewGuid()}"), "not found", HttpStatusCode.NotFound);
        var grid = await Get(client, $"/api/Budgets/grid/{yearId}?costCenterId={centre}");
        var rows = grid.GetProperty("accounts").EnumerateArray().Select(a => a.GetProperty("accountNumber").GetString()).ToList();
        // Income and expense posting accounts only (the year-end test may add 4900).
        Assert.Equal(["4100", "6100", "6200", "6300", "6400"], rows.Where(n => n != "4900"));

        var sales = Id(accounts["4100"], "accountId");
        var march = Id(year.GetProperty("periods")[0], "financialPeriodId");
        // The same cell is saved twice with the same account, period and centre. The grid shows
        // 1250.50, so a later save replaces the earlier amount instead of adding to it.
        await Ok(await client.PostAsJsonAsync("/api/Budgets/save-batch", new[] { new { accountId = sales, financialPeriodId = march, costCenterId = (string?)centre, budgetAmount = 1000m } }));
        await Ok(await client.PostAsJsonAsync("/api/Budgets/save-batch", new[] { new { accountId = sales, financialPeriodId = march, costCenterId = (string?)centre, budgetAmount = 1250.50m } }));
        // Reads the first row's first period. This relies on 4100 being the first row and March
        // the first column.
        decimal Amount(JsonElement g) => g.GetProperty("accounts")[0].GetProperty("values")[0].GetProperty("amount").GetDecimal();
        Assert.Equal(1250.50m, Amount(await Get(client, $"/api/Budgets/grid/{yearId}?costCenterId={centre}")));
        // Without a costCenterId the grid shows 0, so budgets saved under a centre are kept apart
        // from the company-wide grid.
        Assert.Equal(0m, Amount(await Get(client, $"/api/Budgets/grid/{yearId}")));

        // A cost centre with captured budgets cannot be deleted; the unused "Spare" centre can.
        await Refused(await client.DeleteAsync($"/api/CostCenters/{centre}"), "budgets captured");
        var spare = Id(await Post(client, "/api/CostCenters", new { costCenterCode = "SP", costCenterName = "Spare" }), "costCenterId");
        await Ok(await client.DeleteAsync($"/api/CostCenters/{spare}"));
        // Exactly one cost centre is left: the workshop. No other test in the class creates cost
        // centres, so the count holds.
        Assert.Single((await Get(client, "/api/CostCenters")).EnumerateArray());
    }
}
