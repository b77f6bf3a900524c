/*
 * Exercises the program's two import paths end to end over HTTP and checks the outcome with SQL
 * against its PostgreSQL database. Each test class has its own AppServer fixture, so each runs a
 * separate program and ledger. A test builds an admin client, calls Ledger.SetUpAsync for accounts
 * and a financial year, creates a source (a MariaDB database through Logistics or two Firebird
 * files through Legacy), saves logistics settings where needed, then calls import endpoints or
 * starts a SecondRun and waits. Journals are compared as strings built by Ledger.LinesAsync.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;

namespace Talnomex.Backend.Tests;

// Jobs 64, 65 and 67: logistics import from a MariaDB source, the same import on a timer, and the
// legacy Firebird import. Each class has its own program and database; the sources are made here.
public class LogisticsImportTests(AppServer app) : IClassFixture<AppServer>
{
    /// <summary>
    /// Runs several import rounds against one source; later asserts depend on state left by earlier
    /// steps, so the steps cannot be reordered.
    /// </summary>
    [Fact]
    public async Task Import_PostsJournalsAndMarksRows_ThenMaintenanceEndpointsRepairTheLedger()
    {
        using var c = await app.AdminAsync();
        var acc = await Ledger.SetUpAsync(c);
        // Created before any import; the id assert further down expects code C001 to reuse this
        // account under the name Acme Haulage (C001).
        var acme = await Ledger.PostAsync(c, "/api/CustomerAccounts", new { customerName = "Acme Haulage", terms = 30 });
        // Only CN600 is inserted with flag Y; the other rows take the column default N and are
        // pending.
        await using var src = await Logistics.CreateAsync("""
            INSERT INTO audittrans (SYSTEMTYPE,TRANTYPE,TRANNO,ACCOUNT,TRANDATE,TRANPERIOD,DEBITAMOUNT,CREDITAMOUNT,SUBTOTAL,VATAMOUNT,FINCODE,LINKEDINVNO,CACCOUNT_EXPORT) VALUES
            (1,'DI','INV100','C001','2026-03-05',202603,1150,0,1000,150,NULL,NULL,'N'),
            (1,'DI','INV101','C001','2026-03-06',202603,230,0,200,30,NULL,NULL,'N'),
            (1,'CI','SIN200','S001','2026-03-06',202603,0,575,500,75,NULL,NULL,'N'),
            (1,'DE','REC300-INV100','C001','2026-03-10',202603,0,1150,1150,0,'BANK',NULL,'N'),
            (1,'DE','REC300-INV101','C001','2026-03-10',202603,0,130,130,0,'BANK',NULL,'N'),
            (2,'DI','FUEL400','C001','2026-03-11',202603,230,0,200,30,NULL,NULL,'N'),
            (7,'DI','WIN500','C002','2026-03-12',202603,115,0,100,15,NULL,NULL,'N'),
            (1,'DI','INV900','C001','2027-06-01',202706,115,0,100,15,NULL,NULL,'N'),
            (1,'DC','CN600','C001','2026-03-21',202603,0,57.5,50,7.5,NULL,'INV101','Y');
            INSERT INTO loadcons VALUES ('S01',1000,NULL,'INV100',NULL),('S01',200,NULL,'INV101',NULL),('S01',NULL,500,NULL,'SIN200'),('S01',100,NULL,'INV900',NULL);
            INSERT INTO washbaytrans VALUES ('S02',100,NULL,NULL,'WIN500','D1','S001');
            INSERT INTO washbay_depots VALUES ('D1','North Depot');
            INSERT INTO clients VALUES ('C001','Acme Haulage'),('C002','Beta Wash');
            INSERT INTO subgeneralinfo VALUES ('S001','Sub Carrier One');
            """);
        // Saves enabled as false, unlike the worker test; every import here comes from an explicit
        // call to api/Logistics/import.
        await Logistics.SaveSettingsAsync(c, src.Name, acc, enabled: false);

        Assert.Contains("completed", await Ledger.PostMessageAsync(c, "/api/Logistics/import"));

        // FUEL400 is own-fleet fuel (no subsidiary rows), which the import skips; INV900 falls in a
        // period the ledger lacks, so it stays pending.

        Assert.Equal("Y Imported successfully|Y Imported successfully|Y Imported successfully|Y Imported successfully|Y Imported successfully|"
            + "Y Ignored (Own Fleet)|Y Imported successfully|N Financial period 202706 not found in Postgres|Y ", await src.StatusAsync());
        // Subtotal 1000 plus VAT 150 gives 1150 debited to 1230, with 150 credited to VAT Output
        // (2150) and 1000 to 4100, the loads revenue account mapped in SaveSettingsAsync.
        Assert.Equal("1230 1150.00/0.00; 2150 0.00/150.00; 4100 0.00/1000.00", await Ledger.LinesAsync(app, "INV100"));
        // Supplier invoice: 575 credited to Creditors Control (2100), VAT 75 debited to VAT Input
        // (2151) and 500 to 5100, the mapped cost account.
        Assert.Equal("2100 0.00/575.00; 2151 75.00/0.00; 5100 500.00/0.00", await Ledger.LinesAsync(app, "SIN200"));
        // The two split receipts are one voucher, allocated in full to the invoices they name.
        Assert.Equal("1210 1280.00/0.00; 1230 0.00/1280.00", await Ledger.LinesAsync(app, "REC300"));
        // The split rows REC300-INV100 and REC300-INV101 get no journals of their own; their 1150
        // + 130 = 1280 is in the REC300 journal.
        Assert.Equal(0L, await app.ScalarAsync("SELECT count(*) FROM \"JournalEntries\" WHERE \"Reference\" LIKE 'REC300-%'"));
        // So far the only allocations are the receipt's: 1150 to INV100 plus 130 to INV101.
        Assert.Equal(1280m, await app.ScalarAsync("SELECT sum(\"Amount\") FROM \"SubLedgerAllocations\""));
        Assert.Equal("North Depot - WIN500", await app.ScalarAsync("SELECT \"Description\" FROM \"JournalEntries\" WHERE \"Reference\" = 'WIN500'"));
        var balances = await Ledger.BalancesAsync(c);
        // Acme: INV100 1150 + INV101 230 − receipts 1280 = 100; FUEL400 is skipped, INV900 is
        // pending and CN600 was flagged Y, so none of them adds to it.
        Assert.Equal(100m, balances["Acme Haulage (C001)"]);
        // The id created at the top, now under the name carrying the source code in brackets.
        Assert.Equal(acme.GetProperty("customerAccountId").GetGuid(), await app.ScalarAsync("SELECT \"CustomerAccountId\" FROM \"CustomerAccounts\" WHERE \"CustomerName\" = 'Acme Haulage (C001)'"));
        Assert.Equal(115m, balances["Beta Wash (C002)"]);
        Assert.Equal(575m, balances["Sub Carrier One (S001)"]);

        // Zero groups, as the REC300 splits already share one journal.
        Assert.Equal("Consolidated 0 split transaction groups successfully.", await Ledger.PostMessageAsync(c, "/api/Logistics/consolidate-split-payments"));

        // Renames the depot in the source so the update call below has a new description to write.
        await src.ExecuteAsync("UPDATE washbay_depots SET DEPOTNAME = 'South Depot'");
        Assert.Contains("updated 1 washbay", await Ledger.PostMessageAsync(c, "/api/Logistics/update-washbay-descriptions"));
        // The 1230 and 4100 lines take the new depot name while the VAT line keeps its own
        // narration; 100 + 15 = 115.
        Assert.Equal("1230 115.00/0.00 South Depot; 2150 0.00/15.00 VAT on WIN500; 4100 0.00/100.00 South Depot", await Ledger.LinesAsync(app, "WIN500", narration: true));

        // CN600 is marked exported in the source but has no journal: the repair imports it.
        var repair = await Ledger.PostAsync(c, "/api/Logistics/repair-credit-notes?period=202603");
        // CN600 was flagged exported before any import, so only this repair gives it a journal:
        // one for period 202603.
        Assert.Equal(1, repair.GetProperty("journalsRepaired").GetInt32());
        // Reverses part of an invoice: 57.50 credited to 1230, VAT 7.50 and net 50 debited back.
        Assert.Equal("1230 0.00/57.50; 2150 7.50/0.00; 4100 50.00/0.00", await Ledger.LinesAsync(app, "CN600"));

        // Zeroes every stored customer balance so the endpoint below must rebuild them; the null
        // result is ignored.
        await app.ScalarAsync("UPDATE \"CustomerAccounts\" SET \"CurrentBalance\" = 0");
        Assert.Contains("recalculated", await Ledger.PostMessageAsync(c, "/api/Logistics/recalculate-balances"));
        // Rebuilt from the ledger: 100 before the repair minus CN600's 57.50 = 42.50.
        Assert.Equal(42.5m, (await Ledger.BalancesAsync(c))["Acme Haulage (C001)"]);

        // A credit note and then a receipt on one invoice: the receipt gets what the credit note left open.
        await src.ExecuteAsync("""
            INSERT INTO audittrans (SYSTEMTYPE,TRANTYPE,TRANNO,ACCOUNT,TRANDATE,TRANPERIOD,DEBITAMOUNT,CREDITAMOUNT,SUBTOTAL,VATAMOUNT,FINCODE,LINKEDINVNO) VALUES
            (1,'DI','INV110','C001','2026-03-14',202603,920,0,800,120,NULL,NULL),
            (1,'DC','CN610','C001','2026-03-15',202603,0,115,100,15,NULL,'INV110'),
            (1,'DE','REC310-INV110','C001','2026-03-16',202603,0,920,920,0,'BANK',NULL);
            INSERT INTO loadcons VALUES ('S01',800,NULL,'INV110',NULL);
            """);
        Assert.Contains("completed", await Ledger.PostMessageAsync(c, "/api/Logistics/import"));
        // INV110 is 920: CN610 takes 115 and the 920 receipt gets only the 805 left, together 920.
        Assert.Equal(920m, await app.ScalarAsync("SELECT sum(a.\"Amount\") FROM \"SubLedgerAllocations\" a JOIN \"JournalLines\" l ON l.\"JournalLineId\" = a.\"TargetLineId\" " +
            "JOIN \"JournalEntries\" j ON j.\"JournalId\" = l.\"JournalId\" WHERE j.\"Reference\" = 'INV110'"));

        // A later split joins the REC300 voucher; two receipts without a number both post. With VAT
        // output suspended INV130 fails, and the next row of its new customer still imports.
        await app.ScalarAsync("UPDATE \"ChartOfAccounts\" SET \"IsSuspended\" = true WHERE \"AccountNumber\" = '2150'");
        // With 2150 suspended, INV130 (VAT 15) cannot post, while INV131 for the same new customer
        // C009 has no VAT and still imports.
        await src.ExecuteAsync("""
            INSERT INTO audittrans (SYSTEMTYPE,TRANTYPE,TRANNO,ACCOUNT,TRANDATE,TRANPERIOD,DEBITAMOUNT,CREDITAMOUNT,SUBTOTAL,VATAMOUNT,FINCODE,LINKEDINVNO) VALUES
            (1,'DE','REC300-INV110','C001','2026-03-17',202603,0,100,100,0,'BANK',NULL),
            (1,'DE','','C001','2026-03-17',202603,0,60,60,0,'BANK','INV101'),
            (1,'DE','','C001','2026-03-17',202603,0,40,40,0,'BANK','INV101'),
            (1,'DI','INV130','C009','2026-03-18',202603,115,0,100,15,NULL,NULL),
            (1,'DI','INV131','C009','2026-03-18',202603,100,0,100,0,NULL,NULL);
            INSERT INTO loadcons VALUES ('S01',100,NULL,'INV130',NULL),('S01',100,NULL,'INV131',NULL);
            """);
        Assert.Contains("completed", await Ledger.PostMessageAsync(c, "/api/Logistics/import"));
        // REC300 grows from 1280 to 1380 with the later 100 split.
        Assert.Equal("1210 1380.00/0.00; 1230 0.00/1380.00", await Ledger.LinesAsync(app, "REC300"));
        // The blank-numbered 60 and 40 receipts appear under reference AUTO as one debit and one
        // credit of 100.
        Assert.Equal("1210 100.00/0.00; 1230 0.00/100.00", await Ledger.LinesAsync(app, "AUTO"));
        // Posted although INV130 failed before it: 100 with no VAT line.
        Assert.Equal("1230 100.00/0.00; 4100 0.00/100.00", await Ledger.LinesAsync(app, "INV131"));

        // One number used by two customers' receipts and a supplier payment, by two customers'
        // credit notes, and by an invoice and its own credit note: each posts a journal of its own.
        // CN650 needs room on INV100, which REC300 settles in full: the receipt moves over to keep
        // the invoice settled.
        await src.ExecuteAsync("""
            INSERT INTO audittrans (SYSTEMTYPE,TRANTYPE,TRANNO,ACCOUNT,TRANDATE,TRANPERIOD,DEBITAMOUNT,CREDITAMOUNT,SUBTOTAL,VATAMOUNT,FINCODE,LINKEDINVNO) VALUES
            (1,'DE','R1','C001','2026-03-19',202603,0,100,100,0,'BANK',NULL),
            (1,'DE','R1','C002','2026-03-19',202603,0,300,300,0,'BANK',NULL),
            (1,'CE','R1','S001','2026-03-19',202603,200,0,200,0,'BANK',NULL),
            (1,'DC','CN1','C001','2026-03-19',202603,0,50,50,0,NULL,NULL),
            (1,'DC','CN1','C002','2026-03-19',202603,0,40,40,0,NULL,NULL),
            (1,'DC','INV131','C009','2026-03-19',202603,0,20,20,0,NULL,NULL),
            (1,'DC','CN650','C001','2026-03-19',202603,0,100,100,0,NULL,'INV100');
            """);
        Assert.Contains("completed", await Ledger.PostMessageAsync(c, "/api/Logistics/import"));
        // Checks only the last seven status entries, the rows just inserted.
        Assert.EndsWith(string.Concat(Enumerable.Repeat("|Y Imported successfully", 7)), await src.StatusAsync());
        // Grouped by account over every R1 journal: 1210 gets the receipts 100 + 300 = 400 as
        // debits and the 200 supplier payment as credit, against 400 credited to 1230 and 200
        // debited to 2100.
        Assert.Equal("1210 400.00/200.00; 1230 0.00/400.00; 2100 200.00/0.00", await app.ScalarAsync("SELECT string_agg(x, '; ') FROM (SELECT a.\"AccountNumber\" || ' ' || sum(l.\"Debit\") || '/' || sum(l.\"Credit\") x " +
            "FROM \"JournalLines\" l JOIN \"JournalEntries\" j ON j.\"JournalId\" = l.\"JournalId\" JOIN \"ChartOfAccounts\" a ON a.\"AccountId\" = l.\"AccountId\" WHERE j.\"Reference\" = 'R1' GROUP BY a.\"AccountNumber\" ORDER BY 1) t"));
        // CN1 posts once for C001 and once for C002.
        Assert.Equal(2L, await app.ScalarAsync("SELECT count(*) FROM \"JournalEntries\" WHERE \"Reference\" = 'CN1'"));
        // A second repair for the same period, now that CN1 already has journals.
        await Ledger.PostAsync(c, "/api/Logistics/repair-credit-notes?period=202603");
        // Ordered by credit, the CN1 lines still read as one 40 and one 50 credit on 1230, so the
        // repeated repair added nothing.
        Assert.Equal("1230 0.00/40.00; 1230 0.00/50.00", await app.ScalarAsync("SELECT string_agg(a.\"AccountNumber\" || ' ' || round(l.\"Debit\", 2) || '/' || round(l.\"Credit\", 2), '; ' ORDER BY l.\"Credit\") " +
            "FROM \"JournalLines\" l JOIN \"JournalEntries\" j ON j.\"JournalId\" = l.\"JournalId\" JOIN \"ChartOfAccounts\" a ON a.\"AccountId\" = l.\"AccountId\" WHERE j.\"Reference\" = 'CN1'"));
        // The invoice INV131 and the credit note sharing its number are separate journals.
        Assert.Equal(2L, await app.ScalarAsync("SELECT count(*) FROM \"JournalEntries\" WHERE \"Reference\" = 'INV131'"));
        // INV100's allocations still total 1150: CN650's 100 plus REC300 cut from 1150 to 1050.
        Assert.Equal("CN650 100.00; REC300 1050.00", await app.ScalarAsync("SELECT string_agg(sj.\"Reference\" || ' ' || round(a.\"Amount\", 2), '; ' ORDER BY sj.\"Reference\") FROM \"SubLedgerAllocations\" a " +
            "JOIN \"JournalLines\" s ON s.\"JournalLineId\" = a.\"SourceLineId\" JOIN \"JournalEntries\" sj ON sj.\"JournalId\" = s.\"JournalId\" " +
            "JOIN \"JournalLines\" l ON l.\"JournalLineId\" = a.\"TargetLineId\" JOIN \"JournalEntries\" j ON j.\"JournalId\" = l.\"JournalId\" WHERE j.\"Reference\" = 'INV100'"));
    }
}

/// <summary>
/// Its own fixture, so this test starts from a fresh program and database with no earlier imports.
/// </summary>
public class LogisticsWorkerTests(AppServer app) : IClassFixture<AppServer>
{
    [Fact]
    public async Task Worker_ImportsPendingRowsOnItsTimer_WithoutAManualCall()
    {
        using var c = await app.AdminAsync();
        var acc = await Ledger.SetUpAsync(c);
        await using var src = await Logistics.CreateAsync("""
            INSERT INTO audittrans (SYSTEMTYPE,TRANTYPE,TRANNO,ACCOUNT,TRANDATE,TRANPERIOD,DEBITAMOUNT,CREDITAMOUNT,SUBTOTAL,VATAMOUNT) VALUES
            (1,'DI','INV700','C007','2026-04-02',202604,460,0,400,60),
            (3,'DI','INV701','C007','2026-04-02',202604,115,0,100,15);
            INSERT INTO loadcons VALUES ('S01',400,NULL,'INV700',NULL);
            INSERT INTO clients VALUES ('C007','Gamma Logistics');
            """);
        // Enabled, with the one-minute interval set in SaveSettingsAsync; no import endpoint is
        // called here.
        await Logistics.SaveSettingsAsync(c, src.Name, acc, enabled: true);

        // The worker reads the settings on each pass; a program started after they are saved runs
        // its first pass five seconds in, as after a restart.
        using var program = await SecondRun.StartAsync(app);
        // Polls once a second for up to 60 seconds until the first row reads Y; on timeout the
        // asserts below fail showing the actual status.
        for (int i = 0; i < 60 && !(await src.StatusAsync()).StartsWith("Y"); i++) await Task.Delay(1000);

        // Type 3 is not a system type the import reads, so its row stays pending and untouched.
        Assert.Equal("Y Imported successfully|N ", await src.StatusAsync());
        // 460 = subtotal 400 + VAT 60, split the same way as the manual import's invoices.
        Assert.Equal("1230 460.00/0.00; 2150 0.00/60.00; 4100 0.00/400.00", await Ledger.LinesAsync(app, "INV700"));
        // Customer code C007 gets its name from the clients table, with the code in brackets.
        Assert.Equal(460m, (await Ledger.BalancesAsync(c))["Gamma Logistics (C007)"]);
    }
}

public class LegacyImportTests(AppServer app) : IClassFixture<AppServer>
{
    [Fact]
    public async Task PreviewThenExecute_PostsOpeningBalancesDocumentsJournalsAndAllocations()
    {
        using var c = await app.AdminAsync();
        await Ledger.SetUpAsync(c);
        // The REC-10 and GJ-J-30 assertions expect the bank side of those postings on this BNK002
        // account.
        await Ledger.PostAsync(c, "/api/GLAccounts", new { accountNumber = "BNK002", accountName = "FNB Bank", categoryId = 110, isBankAccount = true });
        // Same name as debtor D001 in the masters file; the preview counts one matched customer,
        // and the balance key below has no code suffix.
        await Ledger.PostAsync(c, "/api/CustomerAccounts", new { customerName = "Harbor Freight Traders", terms = 30 });
        var dir = await Legacy.CreateAsync();
        // A folder with only an empty TRANSACTIONS.HD and no masters.hd, for the missing-file
        // case.
        var noMasters = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(noMasters, "TRANSACTIONS.HD"), "");
        try
        {
            var request = new { databasePath = dir, fromDate = "2026-03-01", toDate = "2026-05-31" };
            // fromDate after toDate is rejected with 400.
            var backwards = await c.PostAsJsonAsync("/api/system-tools/legacy-firebird/preview", new { databasePath = dir, fromDate = "2026-06-01", toDate = "2026-05-31" });
            Assert.Equal(HttpStatusCode.BadRequest, backwards.StatusCode);
            var missing = await c.PostAsJsonAsync("/api/system-tools/legacy-firebird/preview", request with { databasePath = noMasters });
            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
            Assert.Contains("masters database not found", await missing.Content.ReadAsStringAsync());

            // Quotations (DQ) and supplier orders (CO) are left out: the quotation before the range
            // from the opening balance, the ones in the range from the documents.
            var preview = await Ledger.PostAsync(c, "/api/system-tools/legacy-firebird/preview", request);
            // Opening net 500 is INV-OLD, the only invoice before March (Q-1 excluded); one
            // invoice of 1150, one receipt of 600, one supplier invoice of 575 (PO-21 excluded),
            // one journal J-30 of 100; D001 matched, S001 new; closing 500 + 1150 − 600 = 1050.
            Assert.Equal("500 1 1150 1 600 1 575 1 100 1 1 1050", Ledger.Values(preview, "preImportCustomerTotalNet", "customerInvoicesCount",
                "customerInvoicesTotal", "customerReceiptsCount", "customerReceiptsTotal", "supplierInvoicesCount", "supplierInvoicesTotal",
                "generalJournalsCount", "generalJournalsTotal", "matchedCustomersCount", "newSuppliersToCreateCount", "expectedDebtorsClosingAtToDate"));

            var result = await Ledger.PostAsync(c, "/api/system-tools/legacy-firebird/execute", request);
            Assert.True(result.GetProperty("success").GetBoolean());
            // One opening-balance journal, INV-10 and REC-10 as customer documents, SUP-20, J-30,
            // and the single REC-10 to INV-10 allocation.
            Assert.Equal("1 2 1 1 1", Ledger.Values(result, "createdCustomerOpeningBalanceJournals", "importedCustomerDocuments",
                "importedSupplierDocuments", "importedGeneralJournals", "appliedAllocations"));
            Assert.Equal(result.GetProperty("finalTrialBalanceDebits").GetDecimal(), result.GetProperty("finalTrialBalanceCredits").GetDecimal());

            // INV-OLD becomes the opening balance: 500 debited to 1230 against Opening Balance
            // Equity (3999).
            Assert.Equal("1230 500.00/0.00; 3999 0.00/500.00", await Ledger.LinesAsync(app, "INV-OLD"));
            Assert.Equal("1230 1150.00/0.00; 2150 0.00/150.00; 4100 0.00/1000.00", await Ledger.LinesAsync(app, "INV-10"));
            // The 600 receipt moves from 1230 to the bank account.
            Assert.Equal("1230 0.00/600.00; BNK002 600.00/0.00", await Ledger.LinesAsync(app, "REC-10"));
            Assert.Equal("2100 0.00/575.00; 2151 75.00/0.00; 5100 500.00/0.00", await Ledger.LinesAsync(app, "SUP-20"));
            // The journal reference joins type GJ and number J-30; 100 is debited to 5100 and
            // credited to the bank.
            Assert.Equal("5100 100.00/0.00; BNK002 0.00/100.00", await Ledger.LinesAsync(app, "GJ-J-30"));
            // Document types: 2 invoice, 5 receipt.
            Assert.Equal("INV-10 2 1150.00 150.00|REC-10 5 600.00 0.00", await app.ScalarAsync(
                "SELECT string_agg(\"DocumentNumber\" || ' ' || \"DocumentType\" || ' ' || round(\"TotalGross\", 2) || ' ' || round(\"TotalVat\", 2), '|' ORDER BY \"DocumentNumber\") FROM \"CustomerTransactions\""));
            Assert.Equal("SUP-20 575.00", await app.ScalarAsync("SELECT string_agg(\"DocumentNumber\" || ' ' || round(\"TotalGross\", 2), '|') FROM \"SupplierTransactions\""));
            Assert.Equal("REC-10>INV-10 600.00", await app.ScalarAsync(
                "SELECT string_agg(s.\"Reference\" || '>' || t.\"Reference\" || ' ' || round(a.\"Amount\", 2), '|') FROM \"SubLedgerAllocations\" a " +
                "JOIN \"JournalLines\" sl ON sl.\"JournalLineId\" = a.\"SourceLineId\" JOIN \"JournalEntries\" s ON s.\"JournalId\" = sl.\"JournalId\" " +
                "JOIN \"JournalLines\" tl ON tl.\"JournalLineId\" = a.\"TargetLineId\" JOIN \"JournalEntries\" t ON t.\"JournalId\" = tl.\"JournalId\""));
            // The receipt is also recorded as a bank transaction of 600.
            Assert.Equal(600m, await app.ScalarAsync("SELECT \"TotalAmount\" FROM \"CashBankTransactions\" WHERE \"Reference\" = 'REC-10'"));
            var balances = await Ledger.BalancesAsync(c);
            Assert.Equal(1050m, balances["Harbor Freight Traders"]);
            // The supplier is created from the masters file under its plain name, with SUP-20's
            // 575.
            Assert.Equal(575m, balances["Diesel Depot Supplies"]);

            // A second run replaces the opening balance and skips the documents already there.
            var again = await Ledger.PostAsync(c, "/api/system-tools/legacy-firebird/execute", request);
            // The rerun removes the old opening-balance journal, makes one again and imports no
            // document twice, so the balance stays 1050.
            Assert.Equal("1 1 0 0", Ledger.Values(again, "removedOpeningBalanceJournals", "createdCustomerOpeningBalanceJournals",
                "importedCustomerDocuments", "importedSupplierDocuments"));
            Assert.Equal(1050m, (await Ledger.BalancesAsync(c))["Harbor Freight Traders"]);
        }
        finally
        {
            // Runs whether or not the asserts pass, removing both folders and their files.
            Directory.Delete(dir, true);
            Directory.Delete(noMasters, true);
        }
    }
}

/// <summary>Chart of accounts, periods and reads through the program's endpoints.</summary>
internal static class Ledger
{
    /// <summary>
    /// Adds five accounts to the defaults with fixed numbers and category ids, generates a year
    /// starting 2026-03-01, and returns each account id keyed by number; a repeated account number
    /// would make ToDictionary throw.
    /// </summary>
    public static async Task<Dictionary<string, string>> SetUpAsync(HttpClient c)
    {
        await PostAsync(c, "/api/GLAccounts/generate-defaults");
        foreach (var (number, name, category) in new[] { ("2100", "Creditors Control", 310), ("2150", "VAT Output", 310),
            ("2151", "VAT Input", 310), ("3999", "Opening Balance Equity", 200), ("5100", "Subcontractor Costs", 500) })
            await PostAsync(c, "/api/GLAccounts", new { accountNumber = number, accountName = name, categoryId = category });
        await PostAsync(c, "/api/FinancialPeriods/years/generate", new { yearName = "FY2027", startDate = "2026-03-01" });
        var accounts = await c.GetFromJsonAsync<JsonElement>("/api/GLAccounts");
        return accounts.EnumerateArray().ToDictionary(a => a.GetProperty("accountNumber").GetString()!, a => a.GetProperty("accountId").GetString()!);
    }

    /// <summary>
    /// Sends an empty JSON object when body is null, asserts success with URL, status and body in
    /// the failure text, then parses the body, so the endpoint must answer with JSON.
    /// </summary>
    public static async Task<JsonElement> PostAsync(HttpClient c, string url, object? body = null)
    {
        var response = await c.PostAsJsonAsync(url, body ?? new { });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// Joins the JSON text of each named property with spaces: keys a and b of {"a":1,"b":2.5} give
    /// "1 2.5"; a missing key throws.
    /// </summary>
    public static string Values(JsonElement e, params string[] keys) => string.Join(" ", keys.Select(k => e.GetProperty(k).ToString()));

    public static async Task<string> PostMessageAsync(HttpClient c, string url) => (await PostAsync(c, url)).GetProperty("message").GetString()!;

    /// <summary>
    /// Merges customer and supplier balances into one map keyed by name; a name shared by a
    /// customer and a supplier would throw.
    /// </summary>
    public static async Task<Dictionary<string, decimal>> BalancesAsync(HttpClient c)
    {
        var customers = await c.GetFromJsonAsync<JsonElement>("/api/CustomerAccounts");
        var suppliers = await c.GetFromJsonAsync<JsonElement>("/api/SupplierAccounts");
        return customers.EnumerateArray().Select(a => (a.GetProperty("customerName").GetString()!, a.GetProperty("currentBalance").GetDecimal()))
            .Concat(suppliers.EnumerateArray().Select(a => (a.GetProperty("supplierName").GetString()!, a.GetProperty("currentBalance").GetDecimal())))
            .ToDictionary(x => x.Item1, x => x.Item2);
    }

    /// <summary>The lines of the journal with this reference, as "account debit/credit" ordered by account.</summary>
    public static async Task<object?> LinesAsync(AppServer app, string reference, bool narration = false) => await app.ScalarAsync(
        "SELECT string_agg(a.\"AccountNumber\" || ' ' || round(l.\"Debit\", 2) || '/' || round(l.\"Credit\", 2)" + (narration ? " || ' ' || l.\"Narration\"" : "") +
        ", '; ' ORDER BY a.\"AccountNumber\") FROM \"JournalLines\" l JOIN \"JournalEntries\" j ON j.\"JournalId\" = l.\"JournalId\" " +
        $"JOIN \"ChartOfAccounts\" a ON a.\"AccountId\" = l.\"AccountId\" WHERE j.\"Reference\" = '{reference}'");
}

/// <summary>A MariaDB logistics source with the tables and columns the import reads, dropped on dispose.</summary>
internal sealed class Logistics : IAsyncDisposable
{
    private const string Server = "Server=127.0.0.1;Port=3306;User ID=talnomex;Password=talnomex";
    public string Name { get; } = "logi_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Creates the database without selecting one, then runs the schema and the caller's rows as
    /// one batch; rows are appended after the schema's final semicolon, so they must be whole
    /// statements.
    /// </summary>
    public static async Task<Logistics> CreateAsync(string rows)
    {
        var source = new Logistics();
        await source.ExecuteAsync($"CREATE DATABASE {source.Name}", database: false);
        await source.ExecuteAsync("""
            CREATE TABLE audittrans (AUTONO INT AUTO_INCREMENT PRIMARY KEY, SYSTEMTYPE INT NOT NULL, TRANTYPE VARCHAR(2) NOT NULL, TRANNO VARCHAR(30) NOT NULL,
              ACCOUNT VARCHAR(20) NULL, TRANDATE DATETIME NOT NULL, TRANPERIOD INT NOT NULL, DEBITAMOUNT DECIMAL(18,2) NOT NULL, CREDITAMOUNT DECIMAL(18,2) NOT NULL,
              SUBTOTAL DECIMAL(18,2) NOT NULL, VATAMOUNT DECIMAL(18,2) NOT NULL, REASON VARCHAR(100) NULL, FINCODE VARCHAR(20) NULL, LINKEDINVNO VARCHAR(30) NULL,
              CACCOUNT_EXPORT CHAR(1) NOT NULL DEFAULT 'N', EXPORTERROR CHAR(1) NOT NULL DEFAULT 'N', exportresult VARCHAR(100) NULL, exportdatetime DATETIME NULL);
            CREATE TABLE stocktransmisc (TRANNO VARCHAR(30), TRANTYPE VARCHAR(2), ACCOUNTCODE VARCHAR(20), glaccount VARCHAR(20), STOCKDESCRIPTION VARCHAR(100), SUBTOTAL DECIMAL(18,2), VATAMOUNT DECIMAL(18,2));
            CREATE TABLE glaccounts (GLCODE VARCHAR(20), GLDESCRIPTION VARCHAR(100));
            CREATE TABLE clients (DEB_CODE VARCHAR(20), DEB_NAME VARCHAR(100));
            CREATE TABLE subgeneralinfo (CRNUMBER VARCHAR(20), CRNAME VARCHAR(100));
            CREATE TABLE loadcons (SUBCODE VARCHAR(20), CINVSUBT DECIMAL(18,2), SINVSUBT DECIMAL(18,2), CINVOICENO VARCHAR(30), SINVOICENO VARCHAR(30));
            CREATE TABLE loadconshist LIKE loadcons;
            CREATE TABLE dieseltranshist (SUBCODE VARCHAR(20), SUBTOTAL DECIMAL(18,2), INVOICENUMBER VARCHAR(30), SYNCTRANNO VARCHAR(30), CRE_INVNO VARCHAR(30));
            CREATE TABLE washbaytrans (SUBCODE VARCHAR(20), CINVEXCL DECIMAL(18,2), SINVEXCL DECIMAL(18,2), SINVNO VARCHAR(30), CINVNO VARCHAR(30), DEPOTCODE VARCHAR(20), SUPPLIERCODE VARCHAR(20));
            CREATE TABLE washbay_depots (DEPOTCODE VARCHAR(20), DEPOTNAME VARCHAR(100));
            CREATE TABLE st_washbay_depots (depotcode VARCHAR(20), supplier_code VARCHAR(20), depotname VARCHAR(100));
            """ + rows);
        return source;
    }

    /// <summary>
    /// database: false leaves Database out of the connection string, as CREATE and DROP DATABASE
    /// need.
    /// </summary>
    public async Task ExecuteAsync(string sql, bool database = true)
    {
        await using var conn = new MySqlConnection(Server + (database ? $";Database={Name}" : ""));
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Export flag and result of every source row, in AUTONO order.</summary>
    public async Task<string> StatusAsync()
    {
        await using var conn = new MySqlConnection(Server + $";Database={Name}");
        await conn.OpenAsync();
        // A NULL exportresult becomes an empty string, so a pending row reads "N " with a trailing
        // space.
        await using var cmd = new MySqlCommand("SELECT GROUP_CONCAT(CONCAT(CACCOUNT_EXPORT, ' ', COALESCE(exportresult, '')) ORDER BY AUTONO SEPARATOR '|') FROM audittrans", conn);
        return (string)(await cmd.ExecuteScalarAsync())!;
    }

    /// <summary>Saves the source and the revenue/cost mappings through api/Settings, as a user does.</summary>
    public static async Task SaveSettingsAsync(HttpClient c, string database, Dictionary<string, string> acc, bool enabled)
    {
        // Loads and washbay revenue both map to 4100 and loads cost to 5100, by ids from
        // SetUpAsync; acc must contain both numbers.
        var settings = new Dictionary<string, string>
        {
            ["LOGISTICS_MYSQL_SERVER"] = "127.0.0.1", ["LOGISTICS_MYSQL_DATABASE"] = database,
            ["LOGISTICS_MYSQL_USERNAME"] = "talnomex", ["LOGISTICS_MYSQL_PASSWORD"] = "talnomex",
            ["LOGISTICS_MYSQL_IMPORT_ENABLED"] = enabled ? "true" : "false", ["LOGISTICS_MYSQL_IMPORT_INTERVAL_MINUTES"] = "1",
            ["LOGISTICS_SUBS_FLEET_LOADS_REVENUE_ACC_ID"] = acc["4100"], ["LOGISTICS_SUBS_FLEET_WASHBAY_REVENUE_ACC_ID"] = acc["4100"],
            ["LOGISTICS_SUBS_FLEET_LOADS_COS_ACC_ID"] = acc["5100"],
        };
        // Sends all keys as one list of settingKey/settingValue objects and throws on a failure
        // status.
        var response = await c.PutAsJsonAsync("/api/Settings", settings.Select(s => new { settingKey = s.Key, settingValue = s.Value }));
        response.EnsureSuccessStatusCode();
    }

    public async ValueTask DisposeAsync() => await ExecuteAsync($"DROP DATABASE IF EXISTS {Name}", database: false);
}

/// <summary>The two legacy Firebird files, made through the Firebird server in a folder of their own.</summary>
internal static class Legacy
{
    public static async Task<string> CreateAsync()
    {
        // A fresh folder per call under the run directory, with a GUID part in its name.
        var dir = Path.Combine(AppServer.RunDirectory, "fb", "legacy-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        File.SetUnixFileMode(dir, (UnixFileMode)0b111_111_111); // the server runs as user firebird
        // Formatted with a prefix, e.g. DEB gives DEB_CODE, DEB_NAME and so on; the same shape
        // serves DEBTORS and CREDITORS.
        const string party = "{0}_CODE VARCHAR(20), {0}_NAME VARCHAR(60), {0}_REG_NO VARCHAR(20), {0}_VAT_NO VARCHAR(20), {0}_ADDRESS_1 VARCHAR(60), {0}_ADDRESS_2 VARCHAR(60), {0}_ADDRESS_3 VARCHAR(60), {0}_TEL_1 VARCHAR(20), {0}_CREDIT_LIMIT NUMERIC(15,2)";
        await CreateAsync(Path.Combine(dir, "masters.hd"), $"""
            CREATE TABLE DEBTORS ({string.Format(party, "DEB")});
            CREATE TABLE CREDITORS ({string.Format(party, "CRE")});
            CREATE TABLE GENERALLED (GL_CODE VARCHAR(20), GL_DESCRIPTION VARCHAR(60), GL_GROUP VARCHAR(20), GL_TYPE INTEGER);
            CREATE TABLE COSTING (COST_CODE VARCHAR(20), COST_DESC VARCHAR(60));
            INSERT INTO DEBTORS VALUES ('D001','Harbor Freight Traders',NULL,NULL,'1 Dock Road',NULL,'Port Town','0111234567',5000);
            INSERT INTO CREDITORS VALUES ('S001','Diesel Depot Supplies',NULL,NULL,'2 Pump Street',NULL,NULL,NULL,NULL);
            INSERT INTO GENERALLED VALUES ('SALECNTRL','Sales','S',1);
            INSERT INTO COSTING VALUES ('CC1','Workshop')
            """);
        // Shared by DEBTCURR and CRETCURR with prefix DEB or CRE, as openItem is by DEBOI and
        // CREOI.
        const string tran = "TRAN_NO VARCHAR(20), TRAN_TYPE VARCHAR(4), TRAN_DATE DATE, {0}_CODE VARCHAR(20), {0}_DEBIT NUMERIC(15,2), {0}_CREDIT NUMERIC(15,2), {0}_VAT NUMERIC(15,2), {0}_BALANCE NUMERIC(15,2), PERIOD INTEGER, PERIOD_COMP INTEGER, {0}_OUR_REF VARCHAR(30)";
        const string detail = "AUTO_NR INTEGER, TRAN_NO VARCHAR(20), GENLED_CODE VARCHAR(20), STOCK_DESC VARCHAR(60), ADD_DESC VARCHAR(60), QTY NUMERIC(15,4), STOCK_UNIT_PRICE NUMERIC(15,2), NETT_AMOUNT NUMERIC(15,2), VAT_AMOUNT NUMERIC(15,2), TOTAL_AMOUNT NUMERIC(15,2)";
        const string openItem = "TRAN_NO VARCHAR(20), TRAN_TYPE VARCHAR(4), PERIOD INTEGER, REF_NO VARCHAR(20), REF_TYPE VARCHAR(4), REF_PERIOD INTEGER, {0}_CODE VARCHAR(20), OI_DEBIT NUMERIC(15,2), OI_CREDIT NUMERIC(15,2), OI_DATE DATE";
        await CreateAsync(Path.Combine(dir, "TRANSACTIONS.HD"), $"""
            CREATE TABLE DEBTCURR ({string.Format(tran, "DEB")});
            CREATE TABLE CRETCURR ({string.Format(tran, "CRE")});
            CREATE TABLE DEBDETL ({detail});
            CREATE TABLE CREDETL ({detail});
            CREATE TABLE DEBOI ({string.Format(openItem, "DEB")});
            CREATE TABLE CREOI ({string.Format(openItem, "CRE")});
            CREATE TABLE GENTCURR (AUTO_NR INTEGER, GL_CODE VARCHAR(20), GL_TYPE VARCHAR(4), GL_TRAN_NO VARCHAR(20), GL_DESC VARCHAR(60), GL_PERIOD INTEGER, GL_TDATE DATE, GL_DEBIT NUMERIC(15,2), GL_CREDIT NUMERIC(15,2), REF_ACCOUNT VARCHAR(20), COST_CODE VARCHAR(20), GL_RECON CHAR(1), RECON_PERIOD INTEGER);
            INSERT INTO DEBTCURR VALUES ('Q-1','DQ','2026-01-15','D001',999,0,0,999,202601,0,NULL);
            INSERT INTO DEBTCURR VALUES ('INV-OLD','DI','2026-02-10','D001',500,0,0,500,202602,0,NULL);
            INSERT INTO DEBTCURR VALUES ('INV-10','DI','2026-03-10','D001',1150,0,150,550,202603,0,'PO-77');
            INSERT INTO DEBTCURR VALUES ('REC-10','DR','2026-03-20','D001',0,600,0,0,202603,202603,NULL);
            INSERT INTO DEBTCURR VALUES ('Q-2','DQ','2026-04-01','D001',230,0,30,230,202604,0,NULL);
            INSERT INTO CRETCURR VALUES ('SUP-20','CI','2026-04-05','S001',0,575,75,575,202604,0,NULL);
            INSERT INTO CRETCURR VALUES ('PO-21','CO','2026-04-06','S001',0,345,45,345,202604,0,NULL);
            INSERT INTO DEBDETL VALUES (1,'INV-10','SALECNTRL','Haulage','March loads',2,500,1000,150,1150);
            INSERT INTO DEBOI VALUES ('REC-10','DR',202603,'INV-10','DI',202603,'D001',0,600,'2026-03-20');
            INSERT INTO GENTCURR VALUES (1,'DEBCNTRL','DI','INV-10','Invoice INV-10',202603,'2026-03-10',1150,0,'D001',NULL,NULL,NULL);
            INSERT INTO GENTCURR VALUES (2,'SALECNTRL','DI','INV-10','Haulage',202603,'2026-03-10',0,1000,NULL,'CC1',NULL,NULL);
            INSERT INTO GENTCURR VALUES (3,'VATOUT','DI','INV-10','VAT',202603,'2026-03-10',0,150,NULL,NULL,NULL,NULL);
            INSERT INTO GENTCURR VALUES (4,'BANK','DR','REC-10','Receipt',202603,'2026-03-20',600,0,NULL,NULL,'Y',202603);
            INSERT INTO GENTCURR VALUES (5,'DEBCNTRL','DR','REC-10','Receipt',202603,'2026-03-20',0,600,'D001',NULL,NULL,NULL);
            INSERT INTO GENTCURR VALUES (6,'CRECNTRL','CI','SUP-20','Diesel',202604,'2026-04-05',0,575,'S001',NULL,NULL,NULL);
            INSERT INTO GENTCURR VALUES (7,'EXPCNTRL','CI','SUP-20','Diesel',202604,'2026-04-05',500,0,NULL,NULL,NULL,NULL);
            INSERT INTO GENTCURR VALUES (8,'VATIN','CI','SUP-20','VAT',202604,'2026-04-05',75,0,NULL,NULL,NULL,NULL);
            INSERT INTO GENTCURR VALUES (9,'EXPCNTRL','GJ','J-30','Bank charges',202605,'2026-05-02',100,0,NULL,NULL,NULL,NULL);
            INSERT INTO GENTCURR VALUES (10,'BANK','GJ','J-30','Bank charges',202605,'2026-05-02',0,100,NULL,NULL,NULL,NULL)
            """);
        return dir;
    }

    private static async Task CreateAsync(string file, string script)
    {
        // Connects through the server on port 3050 with pooling off, so disposing the connection
        // closes it.
        var cs = $"DataSource=127.0.0.1;Port=3050;Database={file};User=SYSDBA;Password=masterkey;Charset=NONE;Pooling=false";
        await FbConnection.CreateDatabaseAsync(cs, overwrite: true);
        await using var conn = new FbConnection(cs);
        await conn.OpenAsync();
        // Splits on every semicolon and runs each statement alone, so no literal in the scripts
        // may contain one; the final statement without a semicolon is still taken.
        foreach (var statement in script.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            await using var cmd = new FbCommand(statement, conn);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}

/// <summary>A second run of the program over the same database, stopped on dispose.</summary>
internal sealed class SecondRun : IDisposable
{
    private Process _process = null!;

    /// <summary>
    /// Starts a second instance on another system-chosen port against the fixture's database; the
    /// working directory makes the relative dll path resolve. Unlike AppServer it sets no
    /// environment name and records no port in PortsGiven.
    /// </summary>
    public static async Task<SecondRun> StartAsync(AppServer app)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var psi = new ProcessStartInfo("dotnet", $"Talnomex.Backend.dll --urls http://127.0.0.1:{port}") { WorkingDirectory = app.AppDirectory, RedirectStandardOutput = true };
        psi.Environment["ConnectionStrings__DefaultConnection"] = AppServer.ConnectionString(app.Database);
        var program = new SecondRun { _process = Process.Start(psi)! };
        // Reading stdout keeps the redirected pipe drained so the child cannot block on a full
        // pipe; the lines are dropped and stderr is not redirected.
        program._process.OutputDataReceived += (_, _) => { };
        program._process.BeginOutputReadLine();
        using var probe = new HttpClient();
        // Up to 120 tries 500 ms apart; any HTTP response, 503 included, ends the wait, and after
        // the last try the instance is returned whether it answered or not.
        for (int i = 0; i < 120; i++)
        {
            try { await probe.GetAsync($"http://127.0.0.1:{port}/api/Settings/version"); break; }
            catch (HttpRequestException) { await Task.Delay(500); }
        }
        return program;
    }

    public void Dispose()
    {
        // Kills the tree and waits, so the instance is gone before the fixture drops the database.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
    }
}
