/*
 * Integration tests that drive the backend's master-data endpoints over HTTP as an administrator,
 * then check the journals posted behind them by querying the PostgreSQL journal tables directly.
 * Each test sets up its own groups, categories and assets. Tests that need a ledger first call
 * LedgerAsync, which creates any missing GL accounts and the financial year. Ok and Fails check
 * the status of each response and return its body. NetAsync sums debit minus credit for one
 * account number over the journals that a SQL fragment selects, and this is how posted amounts are
 * checked.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;

namespace Talnomex.Backend.Tests;

// Jobs 13-16 (customer/supplier groups and accounts), 18 (warehouses), 19-20 (fixed assets).
// The ledger (GL accounts, a financial year around today) is made through api/GLAccounts and api/FinancialPeriods.
public class MasterDataTests(AppServer app) : IClassFixture<AppServer>
{
    // The year starts six months before the current month, so six whole periods lie before today's period.
    private static DateTime Today => DateTime.UtcNow.Date;
    /// <summary>
    /// Takes the first day of the current month and goes back six months, so if today is in March
    /// the year starts on 1 September of the year before. Twelve generated periods then run from
    /// six months back to five months ahead, which is why the depreciation test can find both this
    /// month's and next month's period.
    /// </summary>
    private static DateTime FyStart => new DateTime(Today.Year, Today.Month, 1).AddMonths(-6);
    private const string Vat15 = "00000000-0000-0000-0000-000000000002"; // seeded "Standard Rate (15%)"

    /// <summary>
    /// Account numbers the tests look up by number, with the category id sent when each is created.
    /// The tests use 1230 and 2100 as the customer and supplier control accounts, 1500, 1510 and
    /// 6500 for asset cost, accumulated depreciation and depreciation expense, 1210 for the bank,
    /// 2300 for the finance liability, 2151 for the VAT on purchases and 6800 for the loss on
    /// disposal.
    /// </summary>
    private static readonly (string No, int Category)[] Accounts =
    [
        ("1230", 110), ("2100", 310), ("1210", 110), ("1500", 100), ("1510", 100),
        ("6500", 600), ("2300", 300), ("2151", 310), ("6800", 600),
    ];

    /// <summary>
    /// Runs once for customers and once for suppliers, and builds the route and JSON key names from
    /// the kind.
    /// </summary>
    [Theory]
    [InlineData("Customer")]
    [InlineData("Supplier")]
    public async Task Groups_RefuseDuplicateCodes_SuspendAndGuardDeletion(string kind)
    {
        using var c = await app.AdminAsync();
        string route = $"/api/{kind}Groups", idKey = $"{Camel(kind)}GroupId";
        var retail = await Ok(await c.PostAsJsonAsync(route, new { groupCode = "RET", groupName = "Retail" }));
        // The second "RET" is refused with 400 whatever its name, so group codes must be unique.
        var duplicate = await Fails(await c.PostAsJsonAsync(route, new { groupCode = "RET", groupName = "Again" }));
        Assert.Contains("already exists", duplicate);
        var next = await Ok(await c.PostAsJsonAsync(route, new { groupCode = "WHS", groupName = "Wholesale" }));
        // A new group gets the previous group's sort order plus one.
        Assert.Equal(retail.GetProperty("sortOrder").GetInt32() + 1, next.GetProperty("sortOrder").GetInt32());

        string retailId = retail.GetProperty(idKey).GetString()!, nextId = next.GetProperty(idKey).GetString()!;
        // The PUT sends no groupCode, and the later check shows the code stays "WHS". A sort order
        // of -1 moves the group ahead of "RET".
        await Ok(await c.PutAsJsonAsync($"{route}/{nextId}", new { groupName = "Wholesale first", sortOrder = -1 }));
        var list = (await c.GetFromJsonAsync<JsonElement>(route)).EnumerateArray().ToList();
        Assert.Equal("Wholesale first", list[0].GetProperty("groupName").GetString());
        Assert.Equal("WHS", list[0].GetProperty("groupCode").GetString());

        var suspended = await Ok(await c.PutAsync($"{route}/{retailId}/suspend", null));
        Assert.True(suspended.GetProperty("isSuspended").GetBoolean());

        // The dictionary is needed because the JSON key names depend on kind. The account placed
        // in the Wholesale group is what makes the next delete fail.
        await Ok(await c.PostAsJsonAsync($"/api/{kind}Accounts", new Dictionary<string, object> { [idKey] = nextId, [$"{Camel(kind)}Name"] = "In group" }));
        Assert.Contains("assigned", await Fails(await c.DeleteAsync($"{route}/{nextId}")));
        // A suspended group with no accounts can still be deleted.
        await Ok(await c.DeleteAsync($"{route}/{retailId}"));
        Assert.DoesNotContain("RET", (await c.GetStringAsync(route)));
    }

    /// <summary>
    /// The sign is the side the control account carries: +1 means a net debit for customers and -1
    /// a net credit for suppliers. Account 3999 always takes the opposite side.
    /// </summary>
    [Theory]
    [InlineData("Customer", "1230", 1)]
    [InlineData("Supplier", "2100", -1)]
    public async Task Accounts_PostAndReplaceOpeningBalanceJournals(string kind, string control, int sign)
    {
        using var c = await app.AdminAsync();
        await LedgerAsync(c);
        string route = $"/api/{kind}Accounts", idKey = $"{Camel(kind)}AccountId", nameKey = $"{Camel(kind)}Name", groupKey = $"{Camel(kind)}GroupId";
        var group = await Ok(await c.PostAsJsonAsync($"/api/{kind}Groups", new { groupCode = "SUSP", groupName = "Suspended" }));
        string groupId = group.GetProperty(groupKey).GetString()!;
        await Ok(await c.PutAsync($"/api/{kind}Groups/{groupId}/suspend", null));
        // Adding an account to a suspended group is refused, and the error says "suspended".
        Assert.Contains("suspended", await Fails(await c.PostAsJsonAsync(route, new Dictionary<string, object> { [groupKey] = groupId, [nameKey] = "Blocked" })));

        // The 10th day of the second period of the year, so both opening-balance documents fall
        // inside the generated year.
        var date = FyStart.AddMonths(1).AddDays(9);
        var account = await Ok(await c.PostAsJsonAsync(route, new Dictionary<string, object>
        {
            [nameKey] = "Acme " + kind,
            ["terms"] = 30,
            ["openingBalances"] = new[]
            {
                new { documentDate = date, documentNumber = "OB-INV", amount = 800m },
                new { documentDate = date.AddDays(5), documentNumber = "OB-CN", amount = -200m },
            },
        }));
        // The current balance is the sum of the opening documents: 800 + (-200) = 600.
        Assert.Equal(600m, account.GetProperty("currentBalance").GetDecimal());
        var id = Guid.Parse(account.GetProperty(idKey).GetString()!);
        // Picks every journal that has any line on this account. The kind is put into the column
        // name, and the account id goes in as parameter $2.
        string byAccount = $"l.\"JournalId\" IN (SELECT \"JournalId\" FROM \"JournalLines\" WHERE \"{kind}AccountId\" = $2)";
        Assert.Equal(sign * 600m, await NetAsync(control, byAccount, id));
        Assert.Equal(-sign * 600m, await NetAsync("3999", byAccount, id));

        // Replacing the opening balances removes the old journals and posts the new one.
        await Ok(await c.PutAsJsonAsync($"{route}/{id}", new Dictionary<string, object>
        {
            [nameKey] = "Acme " + kind + " Ltd",
            ["openingBalances"] = new[] { new { documentDate = date, documentNumber = "OB-ALL", amount = 1000m } },
        }));
        // The list endpoint is read here because the test has no single-account GET. The replaced
        // balance is 1000 and no longer 600, so the earlier journals are gone rather than added
        // to.
        var saved = (await c.GetFromJsonAsync<JsonElement>(route)).EnumerateArray().Single(a => a.GetProperty(idKey).GetString() == id.ToString());
        Assert.Equal(1000m, saved.GetProperty("currentBalance").GetDecimal());
        Assert.Equal(sign * 1000m, await NetAsync(control, byAccount, id));
        Assert.Equal(-sign * 1000m, await NetAsync("3999", byAccount, id));

        // An address of only whitespace counts as missing.
        Assert.Contains("required", await Fails(await c.PostAsJsonAsync($"{route}/{id}/emails", new { emailAddress = " " })));
        var email = await Ok(await c.PostAsJsonAsync($"{route}/{id}/emails", new { emailAddress = "accounts@acme.example" }));
        await Ok(await c.DeleteAsync($"{route}/{id}/emails/{email.GetProperty("emailId").GetString()}"));
        // A contact needs a number as well as a name.
        Assert.Contains("required", await Fails(await c.PostAsJsonAsync($"{route}/{id}/contacts", new { contactName = "Jo" })));
        await Ok(await c.PostAsJsonAsync($"{route}/{id}/contacts", new { contactName = "Jo", contactNumber = "011 555 0100" }));
        var contacts = await c.GetFromJsonAsync<JsonElement>($"{route}/{id}/contacts");
        Assert.Equal("Jo", contacts.EnumerateArray().Single().GetProperty("contactName").GetString());
        Assert.True((await Ok(await c.PutAsync($"{route}/{id}/suspend", null))).GetProperty("isSuspended").GetBoolean());
    }

    [Fact]
    public async Task Warehouses_CrudWithValidation()
    {
        using var c = await app.AdminAsync();
        // The validation error for an empty name names the WarehouseName field.
        Assert.Contains("WarehouseName", await Fails(await c.PostAsJsonAsync("/api/Warehouses", new { warehouseName = "" })));
        var created = await Ok(await c.PostAsJsonAsync("/api/Warehouses", new { warehouseName = "Main store", location = "Durban" }));
        var id = created.GetProperty("warehouseId").GetString()!;
        // A body id that differs from the route id gives 400.
        await Fails(await c.PutAsJsonAsync($"/api/Warehouses/{id}", new { warehouseId = Guid.NewGuid(), warehouseName = "Other" }));
        await Ok(await c.PutAsJsonAsync($"/api/Warehouses/{id}", new { warehouseId = id, warehouseName = "Main", location = "Cape Town" }));
        var read = await c.GetFromJsonAsync<JsonElement>($"/api/Warehouses/{id}");
        Assert.Equal("Cape Town", read.GetProperty("location").GetString());
        Assert.Contains(id, await c.GetStringAsync("/api/Warehouses"));
        await Ok(await c.DeleteAsync($"/api/Warehouses/{id}"));
        // After the delete, a GET gives 404 and no longer 400.
        await Fails(await c.GetAsync($"/api/Warehouses/{id}"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task FixedAssets_PreviewRegisterUpdateAndDelete()
    {
        using var c = await app.AdminAsync();
        var acc = await LedgerAsync(c);
        int category = await CategoryAsync(c, acc, "Vehicles");
        // The doubled braces become literal braces, so RecordId must equal the JSON
        // {"AssetCategoryId":n}. Exactly one CREATE audit row is expected for the new category.
        Assert.Equal(1L, await app.ScalarAsync($"SELECT count(*) FROM \"AuditLogs\" WHERE \"Action\" = 'CREATE' AND \"RecordId\" = '{{\"AssetCategoryId\":{category}}}'"));
        // A body id that differs from the route id is refused, just as for warehouses.
        await Fails(await c.PutAsJsonAsync($"/api/FixedAssets/categories/{category}", new { assetCategoryId = category + 100, name = "X" }));

        // Purchased 15 days into the first period and VAT-inclusive at 15%. The copies made later
        // with new Dictionary(truck) change single fields without altering this base.
        var truck = new Dictionary<string, object>
        {
            ["assetName"] = "Truck", ["assetCategoryId"] = category, ["purchaseDate"] = FyStart.AddDays(14), ["purchasePrice"] = 115000m,
            ["vatRateId"] = Vat15, ["bankAccountId"] = acc["1210"], ["status"] = "Active",
        };
        var preview = await Ok(await c.PostAsJsonAsync("/api/FixedAssets/preview-calculations", truck));
        // 115000 / 1.15 = 100000 cost, which leaves 15000 of VAT.
        Assert.Equal(15000m, preview.GetProperty("vatAmount").GetDecimal());
        Assert.Equal(100000m, preview.GetProperty("costBasis").GetDecimal());
        // 100000 * 20% / 12 = 1666.666..., rounded to 1666.67.
        Assert.Equal(1666.67m, preview.GetProperty("monthlyDepreciationAmount").GetDecimal());
        Assert.Equal(6, preview.GetProperty("currentFinancialYearElapsedMonths").GetInt32());
        // Six elapsed months times the rounded monthly amount gives 6 * 1666.67 = 10000.02, not
        // 10000.
        Assert.Equal(10000.02m, preview.GetProperty("totalAccumulatedDepreciation").GetDecimal());
        Assert.Equal(12500m, preview.GetProperty("taxAccumulatedDepreciation").GetDecimal()); // 25% of 100000 over 6 months
        var proposed = preview.GetProperty("proposedOpeningJournal");
        Assert.Equal("REG-PREVIEW", proposed.GetProperty("reference").GetString());
        // The proposed journal balances at the full VAT-inclusive price: cost 100000 plus VAT
        // 15000 against the bank's 115000.
        Assert.Equal(115000m, proposed.GetProperty("totalDebit").GetDecimal());
        Assert.Equal(115000m, proposed.GetProperty("totalCredit").GetDecimal());

        Assert.Contains("AssetName", await Fails(await c.PostAsJsonAsync("/api/FixedAssets", new Dictionary<string, object>(truck) { ["assetName"] = "" })));
        var created = await Ok(await c.PostAsJsonAsync("/api/FixedAssets", truck));
        string id = created.GetProperty("assetId").GetString()!, no = created.GetProperty("assetNumber").GetString()!;
        Assert.StartsWith("FA", no);
        const string byRef = "j.\"Reference\" LIKE $2";
        // The registration journal is referenced "REG-" plus the asset number. It debits cost and
        // VAT and credits the bank.
        Assert.Equal(100000m, await NetAsync("1500", byRef, "REG-" + no));
        Assert.Equal(15000m, await NetAsync("2151", byRef, "REG-" + no));
        Assert.Equal(-115000m, await NetAsync("1210", byRef, "REG-" + no));
        // The elapsed months' depreciation is posted in journals referenced "DEP-{number}-..." and
        // matched here with a LIKE pattern.
        Assert.Equal(10000.02m, await NetAsync("6500", byRef, $"DEP-{no}-%"));

        // A residual value of 10000 lowers each month to 90000 * 20% / 12 = 1500; the journals are posted again.
        await Fails(await c.PutAsJsonAsync($"/api/FixedAssets/{id}", new Dictionary<string, object>(truck) { ["assetId"] = Guid.NewGuid() }));
        await Ok(await c.PutAsJsonAsync($"/api/FixedAssets/{id}", new Dictionary<string, object>(truck) { ["assetId"] = id, ["residualValue"] = 10000m }));
        // 6 * 1500 = 9000, so the earlier 10000.02 was replaced and not added to.
        Assert.Equal(9000m, await NetAsync("6500", byRef, $"DEP-{no}-%"));
        Assert.Equal(-9000m, await NetAsync("1510", byRef, $"DEP-{no}-%"));

        // Financed: 100000 at 1% a month over 12 months plus a fee of 50; saving what GET returns keeps the schedule.
        await Ok(await c.PutAsJsonAsync($"/api/FixedAssets/{id}", new Dictionary<string, object>(truck) { ["assetId"] = id, ["residualValue"] = 10000m, ["depositAmount"] = 15000m,
            ["liabilityAccountId"] = acc["2300"], ["financePeriodMonths"] = 12, ["interestRate"] = 12m, ["monthlyServiceFee"] = 50m, ["firstPaymentDate"] = FyStart.AddDays(44) }));
        // Deserialising into a dictionary keeps every field GET returned as a JsonElement, so the
        // PUT sends them all back with only the location changed.
        var saved = (await c.GetFromJsonAsync<Dictionary<string, object>>($"/api/FixedAssets/{id}"))!;
        saved["location"] = "Yard 2";
        await Ok(await c.PutAsJsonAsync($"/api/FixedAssets/{id}", saved));
        // 100000 financed (115000 less the 15000 deposit) at 1% a month over 12 months gives an
        // annuity of 8884.88. The total payment adds the fee, 8934.88, while the closing balance
        // 100000 + 1000 - 8884.88 = 92115.12 leaves the fee out.
        Assert.Equal((1000m, 8934.88m, 92115.12m), Row((await ScheduleAsync(c, id))[0]));

        // Bought a year before the financial year: twelve prior months go into the opening journal.
        var van = await Ok(await c.PostAsJsonAsync("/api/FixedAssets", new
        {
            assetName = "Old van", assetCategoryId = category, purchaseDate = FyStart.AddMonths(-12).AddDays(9), purchasePrice = 60000m, status = "Active",
        }));
        string vanNo = van.GetProperty("assetNumber").GetString()!;
        // With no VAT rate the full 60000 is cost. Twelve months at 60000 * 20% / 12 = 1000 make
        // 12000 accumulated, and the 48000 book value goes to 3999.
        Assert.Equal(60000m, await NetAsync("1500", byRef, "OPN-" + vanNo));
        Assert.Equal(-12000m, await NetAsync("1510", byRef, "OPN-" + vanNo));
        Assert.Equal(-48000m, await NetAsync("3999", byRef, "OPN-" + vanNo));
        // Six months of the current year at 1000.
        Assert.Equal(6000m, await NetAsync("6500", byRef, $"DEP-{vanNo}-%"));

        foreach (var asset in new[] { id, van.GetProperty("assetId").GetString()! })
        {
            await Ok(await c.DeleteAsync($"/api/FixedAssets/{asset}"));
            await Fails(await c.GetAsync($"/api/FixedAssets/{asset}"), HttpStatusCode.NotFound);
        }
        // After both deletes, the journals whose references end in the truck's number net to zero
        // on 1500.
        Assert.Equal(0m, await NetAsync("1500", byRef, $"%-{no}"));
    }

    [Fact]
    public async Task FixedAssets_DepreciationRunFinanceScheduleAndDisposal()
    {
        using var c = await app.AdminAsync();
        var acc = await LedgerAsync(c);
        int category = await CategoryAsync(c, acc, "Plant");
        // Maps each period's start date to its id, so the current and next periods can be picked
        // by month.
        var periods = (await c.GetFromJsonAsync<JsonElement>("/api/FinancialPeriods")).EnumerateArray()
            .ToDictionary(p => p.GetProperty("startDate").GetDateTime(), p => p.GetProperty("financialPeriodId").GetString()!);
        var thisMonth = new DateTime(Today.Year, Today.Month, 1);
        string current = periods[thisMonth], next = periods[thisMonth.AddMonths(1)];

        var purchase = FyStart.AddDays(14);
        var asset = await Ok(await c.PostAsJsonAsync("/api/FixedAssets", new
        {
            assetName = "Forklift", assetCategoryId = category, purchaseDate = purchase, purchasePrice = 115000m, depositAmount = 15000m,
            bankAccountId = acc["1210"], liabilityAccountId = acc["2300"], financePeriodMonths = 12, interestRate = 12m,
            firstPaymentDate = purchase.AddDays(30), status = "Active",
        }));
        string id = asset.GetProperty("assetId").GetString()!, no = asset.GetProperty("assetNumber").GetString()!;
        const string byRef = "j.\"Reference\" LIKE $2";
        // Without a VAT rate the 115000 is split between the 15000 deposit from the bank and
        // 100000 owed on 2300.
        Assert.Equal(-100000m, await NetAsync("2300", byRef, "REG-" + no));
        Assert.Equal(-15000m, await NetAsync("1210", byRef, "REG-" + no));

        // 100000 at 1% a month over 12 months: 8884.88 a month.
        var schedule = await ScheduleAsync(c, id);
        Assert.Equal(12, schedule.Count);
        Assert.Equal((1000m, 8884.88m, 92115.12m), Row(schedule[0]));
        // Payment numbers start at 1, so payment 6 is schedule[5].
        await Ok(await c.PostAsync($"/api/FixedAssets/{id}/toggle-skip/6", null));
        schedule = await ScheduleAsync(c, id);
        Assert.Equal(0m, Row(schedule[5]).Item2);
        // 60376.97 is the fifth closing balance grown by 1% because nothing was paid. Later
        // payments rise to cover it, starting with 10417.95 at payment 7.
        Assert.Equal(60376.97m, Row(schedule[5]).Item3); // the skipped month's interest is added to the balance
        Assert.Equal(10417.95m, Row(schedule[6]).Item2);
        // A payment number outside the schedule gives 404.
        await Fails(await c.PostAsync($"/api/FixedAssets/{id}/toggle-skip/99", null), HttpStatusCode.NotFound);

        await Ok(await c.PostAsJsonAsync($"/api/FixedAssets/{id}/adjust-interest", new { effectivePaymentNumber = 9, newInterestRate = 6m }));
        // From payment 9 interest is 0.5% a month, so about 40650 of opening balance yields
        // 203.25. This runs before the payment change below.
        Assert.Equal((203.25m, 10289.97m, 30563.75m), Row((await ScheduleAsync(c, id))[8]));
        Assert.Contains("not found", await Fails(await c.PostAsJsonAsync($"/api/FixedAssets/{id}/adjust-interest", new { effectivePaymentNumber = 40, newInterestRate = 6m })));
        await Ok(await c.PostAsJsonAsync($"/api/FixedAssets/{id}/adjust-payment", new { paymentNumber = 7, newTotalPayment = 20000m }));
        schedule = await ScheduleAsync(c, id);
        // Payment 7 is fixed at 20000: interest is 1% of 60376.97 = 603.77, and the closing
        // balance is 60376.97 + 603.77 - 20000 = 40980.74. The following payments drop to 8443.66,
        // and the balance still reaches 0 at payment 12.
        Assert.Equal((603.77m, 20000m, 40980.74m), Row(schedule[6]));
        Assert.Equal(8443.66m, Row(schedule[7]).Item2);
        Assert.Equal(0m, Row(schedule[11]).Item3);

        // Six months were posted on registration; the run adds this month, once.
        var run = await Ok(await c.PostAsJsonAsync("/api/FixedAssets/run-depreciation", new { financialPeriodId = current }));
        Assert.Contains($"{no} - Forklift", run.GetProperty("processedAssets").EnumerateArray().Select(a => a.GetString()));
        // This month's journal reference ends in the month and two-digit year. 115000 * 20% / 12 =
        // 1916.67 because this asset has no VAT split.
        Assert.Equal(1916.67m, await NetAsync("6500", byRef, $"DEP-{no}-{Today:MMyy}"));
        var again = await Ok(await c.PostAsJsonAsync("/api/FixedAssets/run-depreciation", new { financialPeriodId = current }));
        Assert.Contains($"{no} - Forklift", again.GetProperty("alreadyProcessedAssets").EnumerateArray().Select(a => a.GetString()));
        // The second run is reported under alreadyProcessedAssets and posts nothing, so the total
        // is the six registration months plus one.
        Assert.Equal(7 * 1916.67m, await NetAsync("6500", byRef, $"DEP-{no}-%"));

        // Closing next month only for the FIXEDASSETS system makes both a run for that period and
        // a disposal dated in it fail with a message containing "CLOSED".
        await Ok(await c.PutAsync($"/api/FinancialPeriods/periods/{next}/toggle-close?system=FIXEDASSETS", null));
        Assert.Contains("CLOSED", await Fails(await c.PostAsJsonAsync("/api/FixedAssets/run-depreciation", new { financialPeriodId = next })));
        Assert.Contains("CLOSED", await Fails(await c.PostAsJsonAsync($"/api/FixedAssets/{id}/dispose",
            new { disposalDate = thisMonth.AddMonths(1).AddDays(2), proceeds = 100000m, bankAccountId = acc["1210"] })));

        // Book value 115000 - 7 * 1916.67 = 101583.31; sold for 100000 gives a loss of 1583.31.
        var disposal = new { disposalDate = Today, proceeds = 100000m, bankAccountId = acc["1210"] };
        await Ok(await c.PostAsJsonAsync($"/api/FixedAssets/{id}/dispose", disposal));
        // The disposal debits the 7 * 1916.67 = 13416.69 accumulated and credits the full cost.
        // The proceeds go to the bank, and the 1583.31 shortfall goes to 6800, so debits and
        // credits both come to 115000.
        Assert.Equal(13416.69m, await NetAsync("1510", byRef, "DISP-" + no));
        Assert.Equal(-115000m, await NetAsync("1500", byRef, "DISP-" + no));
        Assert.Equal(100000m, await NetAsync("1210", byRef, "DISP-" + no));
        Assert.Equal(1583.31m, await NetAsync("6800", byRef, "DISP-" + no));
        Assert.Equal("Disposed", (await c.GetFromJsonAsync<JsonElement>($"/api/FixedAssets/{id}")).GetProperty("status").GetString());
        // A second disposal of the same asset is refused.
        Assert.Contains("already disposed", await Fails(await c.PostAsJsonAsync($"/api/FixedAssets/{id}/dispose", disposal)));
    }

    /// <summary>
    /// Lowercases only the first character, so "Customer" becomes "customer" to match the
    /// camel-case JSON keys.
    /// </summary>
    private static string Camel(string kind) => char.ToLowerInvariant(kind[0]) + kind[1..];

    /// <summary>
    /// Reads the interest, total payment and closing balance of one schedule row as a tuple, so a
    /// row can be compared in one assertion.
    /// </summary>
    private static (decimal Interest, decimal Payment, decimal Closing) Row(JsonElement s) =>
        (s.GetProperty("interestPortion").GetDecimal(), s.GetProperty("totalPayment").GetDecimal(), s.GetProperty("closingBalance").GetDecimal());

    private static async Task<List<JsonElement>> ScheduleAsync(HttpClient c, string id) =>
        (await c.GetFromJsonAsync<JsonElement>($"/api/FixedAssets/{id}/schedule")).EnumerateArray().ToList();

    /// <summary>
    /// Book depreciation is straight line at 20% and tax depreciation at 25%, both posting to 1500,
    /// 1510 and 6500. The expected amounts in the fixed-asset tests rest on these rates.
    /// </summary>
    private static async Task<int> CategoryAsync(HttpClient c, Dictionary<string, string> acc, string name)
    {
        var category = await Ok(await c.PostAsJsonAsync("/api/FixedAssets/categories", new
        {
            name, depreciationMethod = "StraightLine", depreciationRate = 20m, taxDepreciationMethod = "StraightLine", taxDepreciationRate = 25m,
            assetCostAccountId = acc["1500"], accumulatedDepreciationAccountId = acc["1510"], depreciationExpenseAccountId = acc["6500"],
        }));
        return category.GetProperty("assetCategoryId").GetInt32();
    }

    /// <summary>Creates the GL accounts the jobs look up by number, and the financial year, unless they exist.</summary>
    private static async Task<Dictionary<string, string>> LedgerAsync(HttpClient c)
    {
        // Grouping by number and taking the first keeps ToDictionary from throwing if a number
        // appears twice.
        var have = (await c.GetFromJsonAsync<JsonElement>("/api/GLAccounts")).EnumerateArray()
            .GroupBy(a => a.GetProperty("accountNumber").GetString()!)
            .ToDictionary(g => g.Key, g => g.First().GetProperty("accountId").GetString()!);
        // Only missing numbers are created, so tests that share the server fixture can each call
        // this without duplicating accounts.
        foreach (var (no, category) in Accounts.Where(a => !have.ContainsKey(a.No)))
        {
            var created = await Ok(await c.PostAsJsonAsync("/api/GLAccounts", new { accountNumber = no, accountName = "Account " + no, categoryId = category }));
            have[no] = created.GetProperty("accountId").GetString()!;
        }
        // The year is generated only when no periods exist at all, so every test uses the one year
        // that starts at FyStart.
        if ((await c.GetFromJsonAsync<JsonElement>("/api/FinancialPeriods")).GetArrayLength() == 0)
            await Ok(await c.PostAsJsonAsync("/api/FinancialPeriods/years/generate", new { yearName = "FY test", startDate = FyStart }));
        return have;
    }

    /// <summary>Debit minus credit on one GL account over the journal lines picked by <paramref name="where"/> (argument $2).</summary>
    private async Task<decimal> NetAsync(string account, string where, object arg)
    {
        // A fresh connection for each call reads the same database the server writes to.
        await using var conn = new NpgsqlConnection(AppServer.ConnectionString(app.Database));
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(
            "SELECT coalesce(sum(l.\"Debit\" - l.\"Credit\"), 0) FROM \"JournalLines\" l " +
            "JOIN \"JournalEntries\" j ON j.\"JournalId\" = l.\"JournalId\" JOIN \"ChartOfAccounts\" a ON a.\"AccountId\" = l.\"AccountId\" " +
            "WHERE a.\"AccountNumber\" = $1 AND " + where, conn);
        cmd.Parameters.Add(new NpgsqlParameter { Value = account });
        cmd.Parameters.Add(new NpgsqlParameter { Value = arg });
        // Coalesce turns "no matching lines" into 0 instead of null, so the cast never sees null.
        return (decimal)(await cmd.ExecuteScalarAsync())!;
    }

    private static async Task<JsonElement> Ok(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        // On failure, the message carries the status code, the request URI and the response body.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        // An empty body gives a default JsonElement. Clone gives a root element that can be
        // returned without keeping the parsed document.
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    private static async Task<string> Fails(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.BadRequest)
    {
        var body = await response.Content.ReadAsStringAsync();
        // The expected status defaults to 400. The body is returned so that callers can check the
        // error text.
        Assert.True(expected == response.StatusCode, $"expected {expected}, got {(int)response.StatusCode}: {body}");
        return body;
    }
}
