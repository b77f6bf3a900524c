/*
 * Reads pending audit-trail rows from a MySQL logistics database and posts them as journal entries
 * into the PostgreSQL ledger through the EF context. ImportTransactionsAsync first resolves
 * connection details, period and department filters, and GL account mappings from the settings
 * list. It then buffers the matching rows and splits them into invoice/debit-note rows,
 * credit-note rows and payment/receipt rows. Each invoice or debit-note row is posted in its own
 * database transaction, and its outcome is written back to MySQL through UpdateMySqlStatusAsync.
 * Credit notes and then payments/receipts go to their own processors, followed by a consolidation
 * pass and a recalculation of all customer and supplier balances, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Logistics
{
    public partial class LogisticsImportService
    {
        /// <summary>
        /// Runs one full import pass. If connecting to MySQL or reading rows fails, it logs and
        /// returns before any posting, and none of the later phases run. A failure on a single
        /// invoice or debit-note row is caught inside the loop, so the remaining rows and phases
        /// still run.
        /// </summary>
        public async Task ImportTransactionsAsync(List<SystemSetting> settings, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting Logistics MySQL transaction import process...");

            // Retrieve database connection parameters
            var server = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_SERVER")?.SettingValue ?? "mysql-host.example";
            // Each connection value falls back to a built-in default when its key is absent or its
            // value is null. The assembled connection string is reused by every helper that reads
            // from or writes back to MySQL.
            var database = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_DATABASE")?.SettingValue ?? "nwb_db";
            var username = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_USERNAME")?.SettingValue ?? "root";
            var password = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_PASSWORD")?.SettingValue ?? "<mysql-password>";

            // Retrieve period filter settings
            var targetPeriodSetting = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_IMPORT_TARGET_PERIOD")?.SettingValue;
            // This flag is true only when the value equals "true" in any letter case. An absent
            // key or any other text leaves it false.
            var singlePeriodOnly = string.Equals(settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_IMPORT_SINGLE_PERIOD_ONLY")?.SettingValue, "true", StringComparison.OrdinalIgnoreCase);
            int? targetPeriod = null;
            // A target period is accepted only when the text parses as an int and is exactly six
            // characters long. For example, "202403" gives 202403, while "20243" is rejected and
            // leaves targetPeriod null. The target is used only when singlePeriodOnly is also
            // true.
            if (int.TryParse(targetPeriodSetting, out var parsedTarget) && targetPeriodSetting?.Length == 6)
            {
                targetPeriod = parsedTarget;
            }

            // Retrieve department file-type selector configs and build SystemTypes filter string
            bool importLoads = string.Equals(settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_IMPORT_LOADS_ENABLED")?.SettingValue, "true", StringComparison.OrdinalIgnoreCase);
            bool importFuel = string.Equals(settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_IMPORT_FUEL_ENABLED")?.SettingValue, "true", StringComparison.OrdinalIgnoreCase);
            bool importWashbay = string.Equals(settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_IMPORT_WASHBAY_ENABLED")?.SettingValue, "true", StringComparison.OrdinalIgnoreCase);
            bool importMisc = string.Equals(settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_IMPORT_MISC_ENABLED")?.SettingValue, "true", StringComparison.OrdinalIgnoreCase);

            // Each enabled department adds its SYSTEMTYPE code to this list: 1 for loads, 2 for
            // fuel, 7 for washbay and 6 for misc.
            var enabledSystemTypes = new List<int>();
            if (importLoads) enabledSystemTypes.Add(1);
            if (importFuel) enabledSystemTypes.Add(2);
            if (importWashbay) enabledSystemTypes.Add(7);
            if (importMisc) enabledSystemTypes.Add(6);

            // When no department flag is enabled, all four codes are imported. Turning every flag
            // off therefore behaves the same as turning them all on.
            if (enabledSystemTypes.Count == 0)
            {
                enabledSystemTypes.AddRange(new[] { 1, 2, 6, 7 });
            }

            // The codes are joined into the text of the SQL IN list. For example, enabling loads
            // and washbay gives "1,7", and the all-off fallback gives "1,2,6,7".
            string sysTypesFilter = string.Join(",", enabledSystemTypes);
            _logger.LogInformation("Import filter active for SystemTypes: {SystemTypes} (Loads: {Loads}, Fuel: {Fuel}, Washbay: {Washbay}, Misc: {Misc})", sysTypesFilter, importLoads, importFuel, importWashbay, importMisc);

            // Optionally configured Bank Clearance account for customer/bank receipts and supplier/bank payment splits
            var bankClearanceAccIdSetting = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_BANK_CLEARANCE_ACC_ID")?.SettingValue;
            ChartOfAccount? configuredBankClearanceAcc = null;
            // An absent setting or text that is not a GUID leaves the account null. This account
            // is used only by the payment/receipt phase, which receives it as given.
            if (Guid.TryParse(bankClearanceAccIdSetting, out var parsedBankClearanceAccId))
            {
                configuredBankClearanceAcc = await _context.ChartOfAccounts.FindAsync(parsedBankClearanceAccId);
            }

            // Retrieve accounting mapping settings
            var ownFleetLoadsRevenueAccIdSetting = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_OWN_FLEET_LOADS_REVENUE_ACC_ID")?.SettingValue;
            var subsFleetLoadsRevenueAccIdSetting = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_SUBS_FLEET_LOADS_REVENUE_ACC_ID")?.SettingValue;
            var subsFleetLoadsCosAccIdSetting = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_SUBS_FLEET_LOADS_COS_ACC_ID")?.SettingValue;
            var ownFleetFuelCosAccIdSetting = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_OWN_FLEET_FUEL_COS_ACC_ID")?.SettingValue;
            var subsFleetFuelCosAccIdSetting = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_SUBS_FLEET_FUEL_COS_ACC_ID")?.SettingValue;
            var subsFleetFuelRevenueAccIdSetting = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_SUBS_FLEET_FUEL_REVENUE_ACC_ID")?.SettingValue;
            var ownFleetWashbayCosAccIdSetting = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_OWN_FLEET_WASHBAY_COS_ACC_ID")?.SettingValue;
            var subsFleetWashbayCosAccIdSetting = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_SUBS_FLEET_WASHBAY_COS_ACC_ID")?.SettingValue;
            var subsFleetWashbayRevenueAccIdSetting = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_SUBS_FLEET_WASHBAY_REVENUE_ACC_ID")?.SettingValue;

            ChartOfAccount? ownFleetLoadsRevenueAcc = null;
            ChartOfAccount? subsFleetLoadsRevenueAcc = null;
            ChartOfAccount? subsFleetLoadsCosAcc = null;
            ChartOfAccount? ownFleetFuelCosAcc = null;
            ChartOfAccount? subsFleetFuelCosAcc = null;
            ChartOfAccount? subsFleetFuelRevenueAcc = null;
            ChartOfAccount? ownFleetWashbayCosAcc = null;
            ChartOfAccount? subsFleetWashbayCosAcc = null;
            ChartOfAccount? subsFleetWashbayRevenueAcc = null;

            // Each mapping is resolved the same way. A null here raises an error only when a row
            // actually needs that account, which the per-row checks further down decide from the
            // row's SystemType and shares.
            if (Guid.TryParse(ownFleetLoadsRevenueAccIdSetting, out var parsedOwnRev)) ownFleetLoadsRevenueAcc = await _context.ChartOfAccounts.FindAsync(parsedOwnRev);
            if (Guid.TryParse(subsFleetLoadsRevenueAccIdSetting, out var parsedSubsRev)) subsFleetLoadsRevenueAcc = await _context.ChartOfAccounts.FindAsync(parsedSubsRev);
            if (Guid.TryParse(subsFleetLoadsCosAccIdSetting, out var parsedSubsCos)) subsFleetLoadsCosAcc = await _context.ChartOfAccounts.FindAsync(parsedSubsCos);
            if (Guid.TryParse(ownFleetFuelCosAccIdSetting, out var parsedOwnFuel)) ownFleetFuelCosAcc = await _context.ChartOfAccounts.FindAsync(parsedOwnFuel);
            if (Guid.TryParse(subsFleetFuelCosAccIdSetting, out var parsedSubsFuel)) subsFleetFuelCosAcc = await _context.ChartOfAccounts.FindAsync(parsedSubsFuel);
            if (Guid.TryParse(subsFleetFuelRevenueAccIdSetting, out var parsedSubsFuelRev)) subsFleetFuelRevenueAcc = await _context.ChartOfAccounts.FindAsync(parsedSubsFuelRev);
            if (Guid.TryParse(ownFleetWashbayCosAccIdSetting, out var parsedOwnWb)) ownFleetWashbayCosAcc = await _context.ChartOfAccounts.FindAsync(parsedOwnWb);
            if (Guid.TryParse(subsFleetWashbayCosAccIdSetting, out var parsedSubsWb)) subsFleetWashbayCosAcc = await _context.ChartOfAccounts.FindAsync(parsedSubsWb);
            if (Guid.TryParse(subsFleetWashbayRevenueAccIdSetting, out var parsedSubsWbRev)) subsFleetWashbayRevenueAcc = await _context.ChartOfAccounts.FindAsync(parsedSubsWbRev);

            // The control accounts are looked up by fixed account numbers: 1230 for debtors and
            // 2100 for creditors. Either may be null here. A row then fails only when it needs the
            // missing account.
            var debtorsAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230", cancellationToken);
            var creditorsAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100", cancellationToken);
            // VAT output is taken from 2150 and falls back to 2600. VAT input is taken from 2151
            // and otherwise falls back to whatever output account was found. When 2151 is absent,
            // input and output VAT therefore post to the same account.
            var vatOutputAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2150", cancellationToken) 
                               ?? await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2600", cancellationToken);
            var vatInputAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2151", cancellationToken) 
                              ?? vatOutputAcc;

            // All periods are loaded once. The lookup is then shared by every row and by the
            // credit-note and payment phases.
            var allFinancialPeriods = await _context.FinancialPeriods.ToListAsync(cancellationToken);
            // Each period is keyed by its start year and month, for example a period starting 1
            // March 2024 gives 2024*100+3 = 202403. When two periods start in the same month, the
            // first one listed is used.
            var periodLookup = allFinancialPeriods.GroupBy(p => p.StartDate.Year * 100 + p.StartDate.Month).ToDictionary(g => g.Key, g => g.First());

            // A local lookup that is also handed to the credit-note and payment processors. It
            // returns null when no period starts in that month, so TRANPERIOD must be in the same
            // yyyymm form as the key. For example, 202403 matches a period starting in March 2024.
            FinancialPeriod? FindBestPeriod(int tranPeriod)
            {
                return periodLookup.TryGetValue(tranPeriod, out var period) ? period : null;
            }

            // Load all customer and supplier account records from PostgreSQL
            var customers = await _context.CustomerAccounts.ToListAsync(cancellationToken);
            // These lists are loaded once and shared across rows and phases. The resolve-or-create
            // helpers may append new accounts to them, and the catch block trims those additions
            // off again when a row fails.
            var suppliers = await _context.SupplierAccounts.ToListAsync(cancellationToken);

            // Connect to MySQL and fetch unexported transactions
            var connStr = $"Server={server};Database={database};Uid={username};Pwd={password};";
            // Every row is buffered in this list before any posting. The reading connection is
            // disposed when the try block ends, so the per-row work does not hold the reader open.
            var pendingRows = new List<AuditTransRow>();

            // Any exception while connecting, querying or reading ends the whole run here, even if
            // some rows were already read.
            try
            {
                using var conn = new MySqlConnection(connStr);
                await conn.OpenAsync(cancellationToken);

                // Selects rows of the enabled system types that have one of the eight transaction
                // types and have not been exported ('N'). It also re-fetches supplier-side CI/CD
                // rows for fuel (2) and washbay (7) whose exportresult contains "Ignored (Own
                // Fleet)". The LIKE test also covers the exact-match case.
                var queryBuilder = new StringBuilder(@$"
                        SELECT AUTONO, SYSTEMTYPE, TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, 
                                DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, REASON, FINCODE, LINKEDINVNO
                        FROM audittrans
                        WHERE SYSTEMTYPE IN ({sysTypesFilter})
                          AND TRANTYPE IN ('DI', 'CI', 'DE', 'CE', 'DC', 'DD', 'CC', 'CD')
                          AND (CACCOUNT_EXPORT = 'N' OR (TRANTYPE IN ('CI', 'CD') AND SYSTEMTYPE IN (2, 7) AND (exportresult = 'Ignored (Own Fleet)' OR exportresult LIKE '%Ignored (Own Fleet)%')))");

                // The period restriction applies only when both settings are valid. A target
                // period without the single-period flag has no effect on the query.
                if (singlePeriodOnly && targetPeriod.HasValue)
                {
                    queryBuilder.Append(" AND TRANPERIOD = @period");
                }

                using var cmd = new MySqlCommand(queryBuilder.ToString(), conn);
                if (singlePeriodOnly && targetPeriod.HasValue)
                {
                    // The period is bound as a command parameter to the same condition that was
                    // appended to the SQL text above.
                    cmd.Parameters.AddWithValue("@period", targetPeriod.Value);
                }

                using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // The nullable text columns ACCOUNT, REASON, FINCODE and LINKEDINVNO become
                    // empty strings. The other columns are read directly, so a NULL in any of them
                    // throws, and the catch below then aborts the whole fetch.
                    pendingRows.Add(new AuditTransRow
                    {
                        AutoNo = reader.GetInt32("AUTONO"),
                        SystemType = reader.GetInt32("SYSTEMTYPE"),
                        TranType = reader.GetString("TRANTYPE"),
                        TranNo = reader.GetString("TRANNO"),
                        AccountCode = reader.IsDBNull(reader.GetOrdinal("ACCOUNT")) ? string.Empty : reader.GetString("ACCOUNT"),
                        TranDate = reader.GetDateTime("TRANDATE"),
                        TranPeriod = reader.GetInt32("TRANPERIOD"),
                        DebitAmount = reader.GetDecimal("DEBITAMOUNT"),
                        CreditAmount = reader.GetDecimal("CREDITAMOUNT"),
                        Subtotal = reader.GetDecimal("SUBTOTAL"),
                        VatAmount = reader.GetDecimal("VATAMOUNT"),
                        Reason = reader.IsDBNull(reader.GetOrdinal("REASON")) ? string.Empty : reader.GetString("REASON"),
                        FinCode = reader.IsDBNull(reader.GetOrdinal("FINCODE")) ? string.Empty : reader.GetString("FINCODE"),
                        LinkedInvNo = reader.IsDBNull(reader.GetOrdinal("LINKEDINVNO")) ? string.Empty : reader.GetString("LINKEDINVNO")
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to connect to MySQL database or fetch pending transactions.");
                return;
            }

            _logger.LogInformation("Fetched {Count} pending transactions to process.", pendingRows.Count);

            // Separate regular original sale/expense rows from credit notes and payments
            var normalRows = pendingRows.Where(r => r.TranType != "DE" && r.TranType != "CE" && r.TranType != "DC" && r.TranType != "CC").ToList();
            var creditNoteRows = pendingRows.Where(r => r.TranType == "DC" || r.TranType == "CC").ToList();
            var paymentReceiptRows = pendingRows.Where(r => r.TranType == "DE" || r.TranType == "CE").ToList();

            // Cache for dynamically resolved nominal expense GL accounts
            var miscAccountCache = new Dictionary<string, ChartOfAccount>(StringComparer.OrdinalIgnoreCase);

            // Rows are posted one at a time. A failure on one row is recorded in MySQL and does
            // not stop the following rows.
            foreach (var row in normalRows)
            {
                // Each row gets its own PostgreSQL transaction, so its journal and balance change
                // commit or roll back together. The MySQL status writes go over separate MySQL
                // connections and are not part of this transaction.
                using var pgTx = await _context.Database.BeginTransactionAsync(cancellationToken);
                List<string> newlyCreatedAccCodes = new List<string>();
                // These counts are a snapshot of the shared lists before the row starts. On
                // failure, the catch block cuts each list back to these lengths. For example, with
                // 40 customers before the row and 41 after a created account, one entry is
                // removed.
                int customerCount = customers.Count, supplierCount = suppliers.Count;

                try
                {
                    // Idempotency Check: Check if journal with reference TranNo already exists
                    var tranRef = row.TranNo;
                    // The journal Reference is the TranNo. A second pending row with the same
                    // TranNo, whether in this run or a later one, is therefore marked exported as
                    // "Already imported (idempotency)" without posting a new journal.
                    var exists = await _context.JournalEntries.AnyAsync(j => j.Reference == tranRef, cancellationToken);
                    if (exists)
                    {
                        _logger.LogWarning("Journal Entry for transaction {TranRef} already exists in Postgres. Marking as exported in MySQL.", tranRef);
                        await UpdateMySqlStatusAsync(connStr, row.AutoNo, "Y", "N", "Already imported (idempotency)", cancellationToken);
                        await pgTx.CommitAsync(cancellationToken);
                        continue;
                    }

                    // The returned shares and misc lines decide which revenue, cost-of-sales and
                    // misc lines are built below. The depot name is used for washbay narrations.
                    var (customerCode, ownShare, subsShare, miscLines, depotName) = await CalculateRowSharesAsync(connStr, row, cancellationToken);

                    // Filter: Ignore Own Fleet customer transaction shares
                    if ((row.TranType == "DI" || row.TranType == "DD") && (row.SystemType == 2 || row.SystemType == 7))
                    {
                        // Customer-side fuel and washbay rows with no subs share post nothing.
                        // They are marked exported with the "Ignored (Own Fleet)" result and the
                        // transaction is committed.
                        if (subsShare == 0)
                        {
                            _logger.LogInformation("Ignoring Own Fleet customer transaction {TranNo} (SystemType {SysType}).", row.TranNo, row.SystemType);
                            await UpdateMySqlStatusAsync(connStr, row.AutoNo, "Y", "N", "Ignored (Own Fleet)", cancellationToken);
                            await pgTx.CommitAsync(cancellationToken);
                            continue;
                        }
                    }

                    ChartOfAccount? creditGlAcc = null;

                    if (row.TranType == "DI" || row.TranType == "DD")
                    {
                        // All account checks run before any journal is built. A throw here goes to
                        // the catch block, which rolls back and marks the row with the error flag
                        // and message.
                        if (debtorsAcc == null)
                            throw new Exception("Debtors Control account (1230) not found in PostgreSQL Chart of Accounts.");

                        // Verify individual revenue account mappings based on department share
                        if (row.SystemType == 1)
                        {
                            // Loads is the only department with an own-fleet revenue mapping. For
                            // fuel and washbay only the subs revenue account is checked, and only
                            // when subsShare is positive.
                            if (ownShare > 0 && ownFleetLoadsRevenueAcc == null) throw new Exception("Mapping setting or GL Account not found for: LOGISTICS_OWN_FLEET_LOADS_REVENUE_ACC_ID");
                            if (subsShare > 0 && subsFleetLoadsRevenueAcc == null) throw new Exception("Mapping setting or GL Account not found for: LOGISTICS_SUBS_FLEET_LOADS_REVENUE_ACC_ID");
                        }
                        else if (row.SystemType == 2)
                        {
                            if (subsShare > 0 && subsFleetFuelRevenueAcc == null) throw new Exception("Mapping setting or GL Account not found for: LOGISTICS_SUBS_FLEET_FUEL_REVENUE_ACC_ID");
                        }
                        else if (row.SystemType == 7)
                        {
                            if (subsShare > 0 && subsFleetWashbayRevenueAcc == null) throw new Exception("Mapping setting or GL Account not found for: LOGISTICS_SUBS_FLEET_WASHBAY_REVENUE_ACC_ID");
                        }
                    }
                    else if (row.TranType == "CI" || row.TranType == "CD")
                    {
                        if (creditorsAcc == null)
                            throw new Exception("Creditors Control account (2100) not found in PostgreSQL Chart of Accounts.");

                        // Verify individual COS account mappings based on department share
                        if (row.SystemType == 1)
                        {
                            // Supplier-side loads rows always require the subs COS account,
                            // whatever their shares are.
                            creditGlAcc = subsFleetLoadsCosAcc;
                            if (creditGlAcc == null) throw new Exception("Mapping setting or GL Account not found for: LOGISTICS_SUBS_FLEET_LOADS_COS_ACC_ID");
                        }
                        else if (row.SystemType == 2)
                        {
                            if (ownShare > 0 && ownFleetFuelCosAcc == null) throw new Exception("Mapping setting or GL Account not found for: LOGISTICS_OWN_FLEET_FUEL_COS_ACC_ID");
                            if (subsShare > 0 && subsFleetFuelCosAcc == null) throw new Exception("Mapping setting or GL Account not found for: LOGISTICS_SUBS_FLEET_FUEL_COS_ACC_ID");
                        }
                        else if (row.SystemType == 7)
                        {
                            if (ownShare > 0 && ownFleetWashbayCosAcc == null) throw new Exception("Mapping setting or GL Account not found for: LOGISTICS_OWN_FLEET_WASHBAY_COS_ACC_ID");
                            if (subsShare > 0 && subsFleetWashbayCosAcc == null) throw new Exception("Mapping setting or GL Account not found for: LOGISTICS_SUBS_FLEET_WASHBAY_COS_ACC_ID");
                        }
                    }

                    // Verify VAT control accounts
                    if (row.VatAmount > 0)
                    {
                        // The VAT accounts are checked only when the row carries VAT, so a row
                        // with zero VAT posts even when no VAT account exists.
                        if (row.TranType == "DI" || row.TranType == "DD")
                        {
                            if (vatOutputAcc == null)
                                throw new Exception("VAT Output Account (2150 or 2600) not found in PostgreSQL Chart of Accounts.");
                        }
                        else if (row.TranType == "CI" || row.TranType == "CD")
                        {
                            if (vatInputAcc == null)
                                throw new Exception("VAT Input Account (2151 or 2150) not found in PostgreSQL Chart of Accounts.");
                        }
                    }

                    // Resolve linked subsidiary customer or supplier accounts in Postgres
                    CustomerAccount? matchedCust = null;
                    SupplierAccount? matchedSupp = null;
                    Guid? linkedCustomerAccountId = null;
                    Guid? linkedSupplierAccountId = null;

                    if (row.TranType == "DI" || row.TranType == "DD")
                    {
                        // The matched or created customer may be null. In that case the debtors
                        // line carries no customer link and no customer balance is updated.
                        matchedCust = await ResolveOrCreateCustomerAccountAsync(connStr, row.AccountCode, customers, cancellationToken);
                        linkedCustomerAccountId = matchedCust?.CustomerAccountId;
                    }
                    else if (row.TranType == "CI" || row.TranType == "CD")
                    {
                        matchedSupp = await ResolveOrCreateSupplierAccountAsync(connStr, row.AccountCode, suppliers, cancellationToken);
                        linkedSupplierAccountId = matchedSupp?.SupplierAccountId;
                    }

                    // Prepare descriptive Narration
                    string narration = string.Empty;
                    // Any SystemType other than 1, 2 or 6 is labelled as washbay.
                    var docKind = row.SystemType == 1 ? "Logistics" : row.SystemType == 2 ? "Logistics Fuel" : row.SystemType == 6 ? "Logistics Misc" : "Logistics Washbay";
                    
                    // A washbay row with a depot name uses that name in place of the standard
                    // narration. The same rule is applied to each line narration below.
                    if (row.SystemType == 7 && !string.IsNullOrWhiteSpace(depotName))
                    {
                        narration = depotName + " - " + tranRef;
                    }
                    else if (row.TranType == "DI")
                        narration = docKind + " Revenue Import - " + tranRef;
                    else if (row.TranType == "CI")
                        narration = docKind + " Cost of Sales Import - " + tranRef;
                    else if (row.TranType == "DD")
                        narration = docKind + " Customer Debit Note Import - " + tranRef;
                    else if (row.TranType == "CD")
                        narration = docKind + " Supplier Debit Note Import - " + tranRef;

                    // A missing period leaves the row unexported ('N') without the error flag, so
                    // it is picked up again on the next run. The transaction is committed rather
                    // than rolled back, so any changes saved earlier in it for this row are kept.
                    var matchingPeriod = FindBestPeriod(row.TranPeriod);

                    if (matchingPeriod == null)
                    {
                        _logger.LogError("Corresponding financial period for {TranPeriod} not found in PostgreSQL for transaction {TranNo}.", row.TranPeriod, row.TranNo);
                        await UpdateMySqlStatusAsync(connStr, row.AutoNo, "N", "N", $"Financial period {row.TranPeriod} not found in Postgres", cancellationToken);
                        await pgTx.CommitAsync(cancellationToken);
                        continue;
                    }

                    // The journal is created already posted. Its lines are added below, depending
                    // on the customer or supplier side.
                    var journal = new JournalEntry
                    {
                        JournalDate = row.TranDate,
                        Reference = tranRef,
                        Description = narration,
                        FinancialPeriodId = matchingPeriod.FinancialPeriodId,
                        IsPosted = true,
                        CreatedAt = DateTime.UtcNow
                    };

                    decimal grossAmount = 0;

                    if (row.TranType == "DI" || row.TranType == "DD")
                    {
                        // The gross amount is the debit amount if positive, else the credit amount
                        // if positive, else subtotal plus VAT. For example, debit 0, credit 0,
                        // subtotal 100 and VAT 15 give 115.
                        grossAmount = row.DebitAmount > 0 ? row.DebitAmount : (row.CreditAmount > 0 ? row.CreditAmount : (row.Subtotal + row.VatAmount));

                        // Adjust VAT for subs portions
                        decimal vatAmount = row.VatAmount;
                        if (row.SystemType == 2 || row.SystemType == 7)
                        {
                            // When a fuel or washbay row has both shares, only the subs portion is
                            // posted. For example, with subtotal 200, subsShare 80 and VAT 30, r
                            // is 0.4, VAT becomes 12.00 and gross becomes 92. A Subtotal of zero
                            // would throw here, and the row would be marked failed.
                            if (ownShare > 0 && subsShare > 0)
                            {
                                decimal r = subsShare / row.Subtotal;
                                vatAmount = Math.Round(row.VatAmount * r, 2, MidpointRounding.AwayFromZero);
                                grossAmount = subsShare + vatAmount;
                                // Zeroing ownShare stops an own-fleet revenue line from being
                                // added for the portion that was just excluded.
                                ownShare = 0;
                            }
                        }

                        var kind = row.TranType == "DI" ? "Sales Invoice" : "Customer Debit Note";

                        // Debit Line (Debtors Control)
                        journal.Lines.Add(new JournalLine
                        {
                            AccountId = debtorsAcc.AccountId,
                            Debit = grossAmount,
                            Credit = 0,
                            CustomerAccountId = linkedCustomerAccountId,
                            Narration = (row.SystemType == 7 && !string.IsNullOrWhiteSpace(depotName)) ? depotName : (string.IsNullOrWhiteSpace(row.Reason) ? kind + " " + row.TranNo : row.Reason)
                        });

                        // Misc rows credit one GL account per MySQL invoice line with that line's
                        // subtotal, while the debtors line carries the row's gross amount.
                        if (row.SystemType == 6)
                        {
                            // Misc invoice: Credit each nominal expense GL account found on MySQL invoice lines
                            foreach (var line in miscLines)
                            {
                                // Passes true on the customer side and false on the supplier side.
                                // Any account code created here is recorded in
                                // newlyCreatedAccCodes so that the catch block can evict it from
                                // the cache.
                                var dynamicGlAcc = await ResolveOrCreateMiscGLAccountAsync(connStr, line.GlAccount, line.Description, true, miscAccountCache, newlyCreatedAccCodes, cancellationToken);

                                journal.Lines.Add(new JournalLine
                                {
                                    AccountId = dynamicGlAcc.AccountId,
                                    Debit = 0,
                                    Credit = line.Subtotal,
                                    Narration = string.IsNullOrWhiteSpace(line.Description) ? row.Reason : line.Description
                                });
                            }
                        }
                        else
                        {
                            // Standard department (Credit revenue account splits)
                            if (ownShare > 0)
                            {
                                // Only loads has an own-fleet revenue account, so for the other
                                // departments a positive ownShare adds no credit line.
                                var ownRevenueAcc = row.SystemType == 1 ? ownFleetLoadsRevenueAcc : null;
                                if (ownRevenueAcc != null)
                                {
                                    journal.Lines.Add(new JournalLine
                                    {
                                        AccountId = ownRevenueAcc.AccountId,
                                        Debit = 0,
                                        Credit = ownShare,
                                        Narration = (row.SystemType == 7 && !string.IsNullOrWhiteSpace(depotName)) ? depotName : (string.IsNullOrWhiteSpace(row.Reason) ? "Own Fleet Revenue on " + row.TranNo : row.Reason)
                                    });
                                }
                            }

                            if (subsShare > 0)
                            {
                                // The subs revenue account is loads for 1, fuel for 2, and washbay
                                // for any other SystemType.
                                var subsRevenueAcc = row.SystemType == 1 ? subsFleetLoadsRevenueAcc : (row.SystemType == 2 ? subsFleetFuelRevenueAcc : subsFleetWashbayRevenueAcc);
                                if (subsRevenueAcc != null)
                                {
                                    journal.Lines.Add(new JournalLine
                                    {
                                        AccountId = subsRevenueAcc.AccountId,
                                        Debit = 0,
                                        Credit = subsShare,
                                        Narration = (row.SystemType == 7 && !string.IsNullOrWhiteSpace(depotName)) ? depotName : (string.IsNullOrWhiteSpace(row.Reason) ? "Subs Fleet Revenue on " + row.TranNo : row.Reason)
                                    });
                                }
                            }
                        }

                        // VAT Line
                        if (vatAmount > 0)
                        {
                            // This uses the possibly prorated vatAmount, so the VAT credit matches
                            // the reduced gross amount on the debtors line.
                            journal.Lines.Add(new JournalLine
                            {
                                AccountId = vatOutputAcc.AccountId,
                                Debit = 0,
                                Credit = vatAmount,
                                Narration = "VAT on " + row.TranNo
                            });
                        }
                    }
                    else if (row.TranType == "CI" || row.TranType == "CD")
                    {
                        // The supplier side prefers the credit amount, then the debit amount, then
                        // subtotal plus VAT. There is no VAT proration on this side.
                        grossAmount = row.CreditAmount > 0 ? row.CreditAmount : (row.DebitAmount > 0 ? row.DebitAmount : (row.Subtotal + row.VatAmount));
                        var kind = row.TranType == "CI" ? "Supplier Invoice" : "Supplier Debit Note";

                        // Credit Line (Creditors Control)
                        journal.Lines.Add(new JournalLine
                        {
                            AccountId = creditorsAcc.AccountId,
                            Debit = 0,
                            Credit = grossAmount,
                            SupplierAccountId = linkedSupplierAccountId,
                            Narration = (row.SystemType == 7 && !string.IsNullOrWhiteSpace(depotName)) ? depotName : (string.IsNullOrWhiteSpace(row.Reason) ? kind + " " + row.TranNo : row.Reason)
                        });

                        if (row.SystemType == 6)
                        {
                            // Misc invoice: Debit each nominal expense GL account found on MySQL invoice lines
                            foreach (var line in miscLines)
                            {
                                var dynamicGlAcc = await ResolveOrCreateMiscGLAccountAsync(connStr, line.GlAccount, line.Description, false, miscAccountCache, newlyCreatedAccCodes, cancellationToken);

                                journal.Lines.Add(new JournalLine
                                {
                                    AccountId = dynamicGlAcc.AccountId,
                                    Debit = line.Subtotal,
                                    Credit = 0,
                                    Narration = string.IsNullOrWhiteSpace(line.Description) ? row.Reason : line.Description
                                });
                            }
                        }
                        else
                        {
                            // Standard department (Debit expense account splits)
                            if (ownShare > 0)
                            {
                                // Own-fleet cost of sales exists only for fuel (2) and washbay
                                // (7). A loads row with a positive ownShare adds no debit line for
                                // it.
                                var ownCosAcc = row.SystemType == 2 ? ownFleetFuelCosAcc : row.SystemType == 7 ? ownFleetWashbayCosAcc : null;
                                if (ownCosAcc != null)
                                {
                                    journal.Lines.Add(new JournalLine
                                    {
                                        AccountId = ownCosAcc.AccountId,
                                        Debit = ownShare,
                                        Credit = 0,
                                        Narration = (row.SystemType == 7 && !string.IsNullOrWhiteSpace(depotName)) ? depotName : (string.IsNullOrWhiteSpace(row.Reason) ? "Own Fleet COS on " + row.TranNo : row.Reason)
                                    });
                                }
                            }

                            if (subsShare > 0)
                            {
                                // The subs COS account is loads for 1, fuel for 2, and washbay for
                                // any other SystemType.
                                var subsCosAcc = row.SystemType == 1 ? subsFleetLoadsCosAcc : (row.SystemType == 2 ? subsFleetFuelCosAcc : subsFleetWashbayCosAcc);
                                if (subsCosAcc != null)
                                {
                                    journal.Lines.Add(new JournalLine
                                    {
                                        AccountId = subsCosAcc.AccountId,
                                        Debit = subsShare,
                                        Credit = 0,
                                        Narration = (row.SystemType == 7 && !string.IsNullOrWhiteSpace(depotName)) ? depotName : (string.IsNullOrWhiteSpace(row.Reason) ? "Subs Fleet COS on " + row.TranNo : row.Reason)
                                    });
                                }
                            }
                        }

                        // VAT Line
                        if (row.VatAmount > 0)
                        {
                            // The full row VAT is debited here, unlike the customer side, which
                            // may prorate it.
                            journal.Lines.Add(new JournalLine
                            {
                                AccountId = vatInputAcc.AccountId,
                                Debit = row.VatAmount,
                                Credit = 0,
                                Narration = "VAT on " + row.TranNo
                            });
                        }
                    }

                    // Save journal, update linked account outstanding balances, mark as processed, and commit
                    _context.JournalEntries.Add(journal);
                    // The journal is saved before the balance update and the MySQL status write.
                    // If the status write throws, the catch block rolls back the journal, so a row
                    // is never committed as posted while MySQL still shows it as pending for that
                    // reason.
                    await _context.SaveChangesAsync(cancellationToken);

                    if (matchedCust != null)
                    {
                        // Both customer and supplier balances are increased by the gross amount.
                        // The recalculation phase at the end of the run recomputes all balances
                        // anyway.
                        matchedCust.CurrentBalance += grossAmount;
                        await _context.SaveChangesAsync(cancellationToken);
                    }
                    else if (matchedSupp != null)
                    {
                        matchedSupp.CurrentBalance += grossAmount;
                        await _context.SaveChangesAsync(cancellationToken);
                    }

                    await UpdateMySqlStatusAsync(connStr, row.AutoNo, "Y", "N", "Imported successfully", cancellationToken);
                    await pgTx.CommitAsync(cancellationToken);
                    _logger.LogInformation("Successfully imported transaction: {TranNo}", row.TranNo);

                    // Reset per-row context lookups
                    matchedCust = null;
                    matchedSupp = null;
                }
                catch (Exception ex)
                {
                    // After rollback, entities still tracked as Added are detached. Otherwise the
                    // next row's SaveChangesAsync would insert them again.
                    await pgTx.RollbackAsync(cancellationToken);
                    _logger.LogError(ex, "Failed to import transaction {TranNo}.", row.TranNo);

                    foreach (var entry in _context.ChangeTracker.Entries().Where(e => e.State == EntityState.Added).ToList())
                    {
                        entry.State = EntityState.Detached;
                    }

                    // This removes customers or suppliers appended during the failed row, since
                    // their inserts were rolled back.
                    customers.RemoveRange(customerCount, customers.Count - customerCount);
                    suppliers.RemoveRange(supplierCount, suppliers.Count - supplierCount);

                    // Misc accounts created during this row were rolled back too, so their cache
                    // entries are removed. This lets later rows resolve or create them again.
                    foreach (var code in newlyCreatedAccCodes)
                    {
                        miscAccountCache.Remove(code);
                    }

                    try
                    {
                        // The stored reason is cut to its first 95 characters. For example, a
                        // 120-character message keeps only its first 95.
                        var cleanReason = ex.Message.Length > 95 ? ex.Message.Substring(0, 95) : ex.Message;
                        // A failed row stays unexported ('N') with the error flag 'Y' and the
                        // reason text.
                        await UpdateMySqlStatusAsync(connStr, row.AutoNo, "N", "Y", cleanReason, cancellationToken);
                    }
                    catch (Exception updateEx)
                    {
                        // A failure to record the error is only logged, and the loop moves on to
                        // the next row.
                        _logger.LogError(updateEx, "Failed to update error status in MySQL for AutoNo: {AutoNo}", row.AutoNo);
                    }
                }
            }

            // PHASE 1: Credit note grouping and consolidation during import
            if (creditNoteRows.Count > 0)
            {
                _logger.LogInformation("Processing {Count} credit note detail rows for consolidation and allocation.", creditNoteRows.Count);
                // Credit notes run only after every invoice and debit-note row has been handled.
                // Invoices imported in this run are therefore already in the ledger when the
                // credit notes are processed.
                await ProcessCreditNoteRowsAsync(
                    connStr, creditNoteRows, FindBestPeriod, debtorsAcc, creditorsAcc, vatOutputAcc, vatInputAcc,
                    ownFleetLoadsRevenueAcc, subsFleetLoadsRevenueAcc, subsFleetLoadsCosAcc,
                    ownFleetFuelCosAcc, subsFleetFuelCosAcc, subsFleetFuelRevenueAcc,
                    ownFleetWashbayCosAcc, subsFleetWashbayCosAcc, subsFleetWashbayRevenueAcc,
                    customers, suppliers, miscAccountCache, cancellationToken);
            }

            // PHASE 2: Payment/Receipt grouping and consolidation during import
            if (paymentReceiptRows.Count > 0)
            {
                _logger.LogInformation("Processing {Count} payment/receipt split rows for consolidation and allocation.", paymentReceiptRows.Count);
                // Payments and receipts run after credit notes. They receive the optional bank
                // clearance account, which may be null, along with the shared period lookup and
                // account lists.
                await ImportPaymentReceiptsAsync(
                    connStr, paymentReceiptRows, debtorsAcc, creditorsAcc, configuredBankClearanceAcc, FindBestPeriod,
                    customers, suppliers, cancellationToken);
            }

            // PHASE 3: Scan existing Postgres transactions and consolidate split entries for the same reference/account unit
            await ConsolidateSplitPaymentReceiptEntriesAsync(cancellationToken);

            // PHASE 4: Recalculate all customer and supplier balances
            await RecalculateAllBalancesAsync(debtorsAcc, creditorsAcc, cancellationToken);
        }
    }
}
