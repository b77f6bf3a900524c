/*
 * Repairs historical credit notes by reading debit (DC) and credit (CC) note rows from a MySQL
 * audit table and reconciling them with journal entries held through the EF Core context. Rows are
 * grouped per note number and account. For each group the code resolves a financial period, the
 * expected gross and the customer or supplier party, then compares that with the journals already
 * recorded. Missing or mismatched notes are deleted and re-imported through
 * ProcessCreditNoteRowsAsync. Notes that already match are instead allocated retroactively against
 * their linked invoices. After all groups, allocations are rebuilt and every customer and supplier
 * balance is recalculated.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Logistics
{
    public partial class LogisticsImportService
    {
        /// <summary>
        /// Returns the number of note groups imported, the number of retroactive allocation steps
        /// made, and a log of each decision. When targetPeriod is null the period comes from
        /// settings, and if that does not parse too, every period is read.
        /// </summary>
        public async Task<(int InsertedCount, int RetroactiveCount, List<string> Logs)> RepairHistoricalCreditNotesAsync(
            int? targetPeriod = null,
            CancellationToken cancellationToken = default)
        {
            var logs = new List<string>();
            int inserted = 0;
            int retroactiveCount = 0;
            // Everything runs inside one try, so any exception ends the run early and returns the
            // counts reached so far. Changes already saved stay in place.
            try
            {
                // Settings are loaded once. Get takes the first row with a matching key and trims
                // its value, returning an empty string when the key or its value is missing.
                var settings = await _context.SystemSettings.ToListAsync(cancellationToken);
                string Get(string key) => settings.FirstOrDefault(s => s.SettingKey == key)?.SettingValue?.Trim() ?? string.Empty;

                string server = Get("LOGISTICS_MYSQL_SERVER");
                string database = Get("LOGISTICS_MYSQL_DATABASE");
                string user = Get("LOGISTICS_MYSQL_USERNAME");
                string password = Get("LOGISTICS_MYSQL_PASSWORD");

                // Only server and database are required. Empty user or password values still go
                // into the connection string.
                if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database))
                {
                    logs.Add("MySQL connection settings not configured in SystemSettings.");
                    return (0, 0, logs);
                }

                // An explicit targetPeriod takes precedence. An unparsable setting leaves it null,
                // which drops the period filter below.
                if (!targetPeriod.HasValue)
                {
                    var rawPeriod = Get("LOGISTICS_MYSQL_IMPORT_TARGET_PERIOD");
                    if (int.TryParse(rawPeriod, out var p))
                    {
                        targetPeriod = p;
                    }
                }

                // Control accounts are found by fixed account numbers. The customer deposit
                // account falls back from 2150 to 2600, and the supplier deposit account falls
                // back to whichever customer deposit account was found.
                var debtorsAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230", cancellationToken);
                var creditorsAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100", cancellationToken);
                var customerDepAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2150", cancellationToken)
                                     ?? await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2600", cancellationToken);
                var supplierDepAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2151", cancellationToken) ?? customerDepAcc;

                // Each of these optional accounts stays null unless its setting parses as a Guid
                // and FindAsync returns a row. All of them are handed unchanged to
                // ProcessCreditNoteRowsAsync.
                ChartOfAccount ownRevAcc = null;
                ChartOfAccount subsRevAcc = null;
                ChartOfAccount subsLoadsCosAcc = null;
                ChartOfAccount ownFuelCosAcc = null;
                ChartOfAccount subsFuelCosAcc = null;
                ChartOfAccount subsFuelRevAcc = null;
                ChartOfAccount ownWashCosAcc = null;
                ChartOfAccount subsWashCosAcc = null;
                ChartOfAccount subsWashRevAcc = null;

                if (Guid.TryParse(Get("LOGISTICS_OWN_FLEET_LOADS_REVENUE_ACC_ID"), out var ownLoadRev))
                    ownRevAcc = await _context.ChartOfAccounts.FindAsync(new object[] { ownLoadRev });
                if (Guid.TryParse(Get("LOGISTICS_SUBS_FLEET_LOADS_REVENUE_ACC_ID"), out var subsLoadRev))
                    subsRevAcc = await _context.ChartOfAccounts.FindAsync(new object[] { subsLoadRev });
                if (Guid.TryParse(Get("LOGISTICS_SUBS_FLEET_LOADS_COS_ACC_ID"), out var subsLoadCos))
                    subsLoadsCosAcc = await _context.ChartOfAccounts.FindAsync(new object[] { subsLoadCos });
                if (Guid.TryParse(Get("LOGISTICS_OWN_FLEET_FUEL_COS_ACC_ID"), out var ownFuelCos))
                    ownFuelCosAcc = await _context.ChartOfAccounts.FindAsync(new object[] { ownFuelCos });
                if (Guid.TryParse(Get("LOGISTICS_SUBS_FLEET_FUEL_COS_ACC_ID"), out var subsFuelCos))
                    subsFuelCosAcc = await _context.ChartOfAccounts.FindAsync(new object[] { subsFuelCos });
                if (Guid.TryParse(Get("LOGISTICS_SUBS_FLEET_FUEL_REVENUE_ACC_ID"), out var subsFuelRev))
                    subsFuelRevAcc = await _context.ChartOfAccounts.FindAsync(new object[] { subsFuelRev });
                if (Guid.TryParse(Get("LOGISTICS_OWN_FLEET_WASHBAY_COS_ACC_ID"), out var ownWashCos))
                    ownWashCosAcc = await _context.ChartOfAccounts.FindAsync(new object[] { ownWashCos });
                if (Guid.TryParse(Get("LOGISTICS_SUBS_FLEET_WASHBAY_COS_ACC_ID"), out var subsWashCos))
                    subsWashCosAcc = await _context.ChartOfAccounts.FindAsync(new object[] { subsWashCos });
                if (Guid.TryParse(Get("LOGISTICS_SUBS_FLEET_WASHBAY_REVENUE_ACC_ID"), out var subsWashRev))
                    subsWashRevAcc = await _context.ChartOfAccounts.FindAsync(new object[] { subsWashRev });

                // Party lists are loaded once and shared by every group. The resolve helpers and
                // the import receive the same list instances, and customerIdToAccount is likewise
                // one dictionary reused across all imports.
                var customerAccounts = await _context.CustomerAccounts.ToListAsync(cancellationToken);
                var supplierAccounts = await _context.SupplierAccounts.ToListAsync(cancellationToken);
                var customerIdToAccount = new Dictionary<string, ChartOfAccount>();

                // The same connection string is passed to every helper that goes back to MySQL for
                // further data.
                string connectionString = $"Server={server};Database={database};Uid={user};Pwd={password};";
                var creditNotes = new List<AuditTransRow>();

                using (var connection = new MySqlConnection(connectionString))
                {
                    await connection.OpenAsync(cancellationToken);
                    // Only DC and CC transaction types are selected. The column order here must
                    // match the ordinals used by the reader below.
                    string sql = @"
                        SELECT AUTONO, SYSTEMTYPE, TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, 
                               DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, REASON, FINCODE, LINKEDINVNO
                        FROM audittrans
                        WHERE TRANTYPE IN ('DC', 'CC')";

                    // The period is bound as a parameter instead of being concatenated into the
                    // SQL text.
                    if (targetPeriod.HasValue)
                    {
                        sql += " AND TRANPERIOD = @period";
                    }

                    using (var command = new MySqlCommand(sql, connection))
                    {
                        if (targetPeriod.HasValue)
                        {
                            command.Parameters.AddWithValue("@period", targetPeriod.Value);
                        }

                        // Columns are read by ordinal. ACCOUNT, REASON, FINCODE and LINKEDINVNO
                        // map null to an empty string, while the other columns are read without a
                        // null check.
                        using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                        {
                            while (await reader.ReadAsync(cancellationToken))
                            {
                                creditNotes.Add(new AuditTransRow
                                {
                                    AutoNo = reader.GetInt32(0),
                                    SystemType = reader.GetInt32(1),
                                    TranType = reader.GetString(2),
                                    TranNo = reader.GetString(3),
                                    AccountCode = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                    TranDate = reader.GetDateTime(5),
                                    TranPeriod = reader.GetInt32(6),
                                    DebitAmount = reader.GetDecimal(7),
                                    CreditAmount = reader.GetDecimal(8),
                                    Subtotal = reader.GetDecimal(9),
                                    VatAmount = reader.GetDecimal(10),
                                    Reason = reader.IsDBNull(11) ? string.Empty : reader.GetString(11),
                                    FinCode = reader.IsDBNull(12) ? string.Empty : reader.GetString(12),
                                    LinkedInvNo = reader.IsDBNull(13) ? string.Empty : reader.GetString(13)
                                });
                            }
                        }
                    }
                }

                // Nothing to reconcile, so the final rebuild and recalculation are not run either.
                if (creditNotes.Count == 0)
                {
                    logs.Add("No credit note transactions found in MySQL audittrans for the specified criteria.");
                    return (0, 0, logs);
                }

                // The distinct count uses TranNo as read, so a DC and a CC note sharing a number
                // count as one here.
                logs.Add($"Found {creditNotes.Count} total credit note rows in MySQL audittrans across {creditNotes.Select(r => r.TranNo).Distinct().Count()} distinct credit notes.");

                // The key combines type, trimmed number and trimmed account, all upper-cased. For
                // example, "dc", " 123 ", "abc" and "DC", "123", "ABC" both become DC_123_ABC. The
                // same number posted to two accounts forms two separate groups.
                var groups = creditNotes.GroupBy(r =>
                {
                    string tNo = r.TranNo?.Trim() ?? string.Empty;
                    string acc = r.AccountCode?.Trim() ?? string.Empty;
                    return $"{r.TranType.ToUpperInvariant()}_{tNo.ToUpperInvariant()}_{acc.ToUpperInvariant()}";
                });

                foreach (var group in groups)
                {
                    // The first row supplies the type, number, account and period for the whole
                    // group.
                    var firstRow = group.First();
                    string tranType = firstRow.TranType.ToUpperInvariant();
                    string tranNo = firstRow.TranNo.Trim();
                    string mysqlAcc = firstRow.AccountCode.Trim();
                    var rows = group.ToList();

                    // TranPeriod is split as YYYYMM. For example, 202403 gives year 2024 and month
                    // 3.
                    int periodYear = firstRow.TranPeriod / 100;
                    int periodMonth = firstRow.TranPeriod % 100;

                    // A period is matched by the year and month of its StartDate. If none matches,
                    // the latest period is used, and the group is skipped only when no period
                    // exists at all.
                    var postgresPeriod = await _context.FinancialPeriods
                        .FirstOrDefaultAsync(p => p.StartDate.Year == periodYear && p.StartDate.Month == periodMonth, cancellationToken);

                    if (postgresPeriod == null)
                    {
                        postgresPeriod = await _context.FinancialPeriods
                            .OrderByDescending(p => p.StartDate)
                            .FirstOrDefaultAsync(cancellationToken);
                    }

                    if (postgresPeriod == null)
                    {
                        logs.Add($"Financial period not found in PostgreSQL for credit note {tranNo} (period {firstRow.TranPeriod}). Skipping.");
                        continue;
                    }

                    // The expected gross is computed from MySQL before the party is resolved. The
                    // check at the expectedAmount test below skips the group when this is zero or
                    // negative.
                    decimal expectedAmount = await ComputeExpectedCreditNoteGrossAsync(connectionString, tranType, rows, cancellationToken);
                    Guid? groupCustId = null;
                    Guid? groupSuppId = null;
                    // DC notes resolve a customer and all other types resolve a supplier, leaving
                    // the other id null. If the resolver returns null, both ids are null and the
                    // journal query below matches lines that carry no party.
                    if (tranType == "DC")
                    {
                        var ca = await ResolveOrCreateCustomerAccountAsync(connectionString, mysqlAcc, customerAccounts, cancellationToken);
                        groupCustId = ca?.CustomerAccountId;
                    }
                    else
                    {
                        var sa = await ResolveOrCreateSupplierAccountAsync(connectionString, mysqlAcc, supplierAccounts, cancellationToken);
                        groupSuppId = sa?.SupplierAccountId;
                    }

                    // Only journals with a line for this group's own party are its entries, so a
                    // note of another account under the same number is not taken for this one.
                    var existingJes = await _context.JournalEntries
                        .Include(j => j.Lines)
                        .Where(j => j.Reference == tranNo && j.Lines.Any(l => l.CustomerAccountId == groupCustId && l.SupplierAccountId == groupSuppId))
                        .ToListAsync(cancellationToken);

                    // Only entries whose reference or description matches the credit note
                    // pattern are compared. Other journals that share the same Reference are left
                    // alone.
                    var entries = existingJes.Where(j => IsCreditNoteReference(j.Description, "CC", "DC") || IsCreditNoteReference(j.Reference, "CC", "DC")).ToList();

                    // Stays false when the recorded journal already agrees with MySQL, which
                    // routes the group to retroactive linking instead.
                    bool needsImport = false;
                    if (expectedAmount <= 0)
                    {
                        logs.Add($"Credit note {tranNo} has zero importable gross (own fleet / ignored). Skipping.");
                        continue;
                    }

                    // No matching journal exists, so the whole group is imported.
                    if (entries.Count == 0)
                    {
                        needsImport = true;
                        logs.Add($"Credit note {tranNo} missing in financials. Scheduling full import ({rows.Count} lines, total {expectedAmount:N2}).");
                    }
                    else
                    {
                        // Sums the first control-account line of each entry: the credit on the
                        // debtors line for DC, or the debit on the creditors line for CC. Entries
                        // without such a line add nothing.
                        decimal recordedAmount = 0;
                        foreach (var je in entries)
                        {
                            var control = je.Lines.FirstOrDefault(l => tranType == "DC" ? l.AccountId == debtorsAcc.AccountId : l.AccountId == creditorsAcc.AccountId);
                            if (control != null)
                            {
                                recordedAmount += tranType == "DC" ? control.Credit : control.Debit;
                            }
                        }

                        // A difference above 0.05 forces a re-import. For example, recorded
                        // 1149.97 against expected 1150.00 differs by 0.03 and is kept, while
                        // 1149.90 differs by 0.10 and is re-imported. More than one entry also
                        // forces a re-import even when the totals agree.
                        if (Math.Abs(recordedAmount - expectedAmount) > 0.05m || entries.Count > 1)
                        {
                            needsImport = true;
                            logs.Add($"Credit note {tranNo} amount mismatch in financials (Recorded: {recordedAmount:N2}, Expected: {expectedAmount:N2}). Removing partial entry and re-importing...");

                            foreach (var je in entries)
                            {
                                // Before deleting an entry, every allocation touching any of its
                                // lines is found. This lets lines outside the entry give back the
                                // allocated amount.
                                var lineIds = je.Lines.Select(l => l.JournalLineId).ToList();

                                var allocs = await _context.SubLedgerAllocations
                                    .Where(a => lineIds.Contains(a.SourceLineId) || lineIds.Contains(a.TargetLineId))
                                    .ToListAsync(cancellationToken);

                                foreach (var alloc in allocs)
                                {
                                    // Only the counterpart line outside the entry is adjusted,
                                    // floored at zero. For example, a line with 500 allocated
                                    // loses a 200 allocation and drops to 300, while a 600
                                    // allocation would floor it at 0.
                                    Guid otherId = lineIds.Contains(alloc.SourceLineId) ? alloc.TargetLineId : alloc.SourceLineId;
                                    if (!lineIds.Contains(otherId))
                                    {
                                        var otherLine = await _context.JournalLines.FirstOrDefaultAsync(l => l.JournalLineId == otherId, cancellationToken);
                                        if (otherLine != null)
                                        {
                                            otherLine.AllocatedAmount = Math.Max(0, otherLine.AllocatedAmount - alloc.Amount);
                                        }
                                    }
                                }

                                // Allocations are removed before lines and entry, so nothing is
                                // left pointing at deleted lines.
                                _context.SubLedgerAllocations.RemoveRange(allocs);
                                _context.JournalLines.RemoveRange(je.Lines);
                                _context.JournalEntries.Remove(je);
                            }

                            // A single save commits all deletions and counterpart adjustments
                            // before the re-import adds new rows.
                            await _context.SaveChangesAsync(cancellationToken);
                        }
                    }

                    if (needsImport)
                    {
                        // Every row is mapped to the one period resolved for this group.
                        await ProcessCreditNoteRowsAsync(
                            connectionString,
                            rows,
                            _ => postgresPeriod,
                            debtorsAcc,
                            creditorsAcc,
                            customerDepAcc,
                            supplierDepAcc,
                            ownRevAcc,
                            subsRevAcc,
                            subsLoadsCosAcc,
                            ownFuelCosAcc,
                            subsFuelCosAcc,
                            subsFuelRevAcc,
                            ownWashCosAcc,
                            subsWashCosAcc,
                            subsWashRevAcc,
                            customerAccounts,
                            supplierAccounts,
                            customerIdToAccount,
                            cancellationToken);
                        // Counts imported groups, not the MySQL rows inside them.
                        inserted++;
                        logs.Add($"Successfully consolidated and imported credit note {tranNo} ({rows.Count} detail lines).");
                    }
                    else
                    {
                        // Retroactive linking: allocate this credit note's control line to its linked invoices where unallocated capacity remains.
                        var ctrlLine = entries.First().Lines.FirstOrDefault(l => tranType == "DC" ? l.AccountId == debtorsAcc.AccountId : l.AccountId == creditorsAcc.AccountId);
                        // Only one entry can reach this branch, because more than one would have
                        // forced a re-import. Without a control line, nothing is linked.
                        if (ctrlLine != null)
                        {
                            // Keyed by a Guid and passed to
                            // EnsureInvoiceCapacityForCreditNoteAsync, which can fill it. Each
                            // value is resynced after this group's allocations are saved.
                            var displacedLinesMap = new Dictionary<Guid, (JournalLine targetLine, List<(JournalLine ctrlLine, decimal amount)> allocations)>();
                            bool isDebit = tranType == "DC";
                            // The party id comes from the control line itself. DC uses the
                            // customer id with the debtors account, and CC uses the supplier id
                            // with the creditors account.
                            var ctrlAccId = isDebit ? ctrlLine.CustomerAccountId : ctrlLine.SupplierAccountId;
                            var ctrlAcc = isDebit ? debtorsAcc : creditorsAcc;

                            if (ctrlAccId.HasValue && ctrlAcc != null)
                            {
                                foreach (var row in rows)
                                {
                                    // Rows without a linked invoice number cannot be allocated and
                                    // are skipped.
                                    string invNo = row.LinkedInvNo?.Trim() ?? string.Empty;
                                    if (string.IsNullOrWhiteSpace(invNo)) continue;

                                    // The amount is the positive debit, else the positive credit,
                                    // else subtotal plus VAT, taken as an absolute value. For
                                    // example, debit 0, credit 0, subtotal -100 and VAT -15 give
                                    // -115, which becomes 115.
                                    decimal amt = row.DebitAmount > 0 ? row.DebitAmount : (row.CreditAmount > 0 ? row.CreditAmount : (row.Subtotal + row.VatAmount));
                                    decimal absAmt = Math.Abs(amt);
                                    if (absAmt <= 0) continue;

                                    // The invoice's control line is looked up by invoice number,
                                    // direction, party id and control account.
                                    var targetLine = await FindTargetInvoiceControlLineAsync(invNo, isDebit, ctrlAccId.Value, ctrlAcc.AccountId, cancellationToken);
                                    if (targetLine != null)
                                    {
                                        // Any amount already allocated between this pair is
                                        // subtracted. For example, 115 wanted with 40 already
                                        // allocated leaves 75 needed.
                                        var existingAlloc = await _context.SubLedgerAllocations.FirstOrDefaultAsync(a => a.SourceLineId == ctrlLine.JournalLineId && a.TargetLineId == targetLine.JournalLineId, cancellationToken);
                                        decimal currentAlloc = existingAlloc?.Amount ?? 0;
                                        decimal needed = Math.Max(0, absAmt - currentAlloc);

                                        if (needed > 0.005m)
                                        {
                                            // The note's free capacity is its control-side total
                                            // minus its allocated amount. For example, 115 total
                                            // with 60 allocated leaves 55, so allocAmt is min(75,
                                            // 55) = 55.
                                            decimal ctrlTotal = isDebit ? ctrlLine.Credit : ctrlLine.Debit;
                                            decimal ctrlRemaining = Math.Max(0, ctrlTotal - ctrlLine.AllocatedAmount);
                                            decimal allocAmt = Math.Min(needed, ctrlRemaining);

                                            if (allocAmt > 0.005m)
                                            {
                                                // This call may change allocated amounts and fill
                                                // displacedLinesMap, so both remaining capacities
                                                // are read again afterwards.
                                                await EnsureInvoiceCapacityForCreditNoteAsync(
                                                    targetLine,
                                                    allocAmt,
                                                    isDebit,
                                                    tranNo,
                                                    displacedLinesMap,
                                                    logs,
                                                    cancellationToken);

                                                decimal targetTotal = isDebit ? targetLine.Debit : targetLine.Credit;
                                                decimal targetRemaining = Math.Max(0, targetTotal - targetLine.AllocatedAmount);
                                                ctrlRemaining = Math.Max(0, ctrlTotal - ctrlLine.AllocatedAmount);

                                                // The final amount is capped by need, invoice
                                                // capacity and note capacity. For example, an
                                                // invoice of 200 with 180 allocated leaves 20, so
                                                // min(75, min(20, 55)) gives 20. Amounts at or below
                                                // 0.005 are treated as nothing.
                                                decimal maxAlloc = Math.Min(needed, Math.Min(targetRemaining, ctrlRemaining));
                                                if (maxAlloc > 0.005m)
                                                {
                                                    // An existing pair is topped up instead of adding a
                                                    // second allocation. A new allocation carries only
                                                    // the party id matching the direction, dated with
                                                    // the MySQL row's date.
                                                    if (existingAlloc != null)
                                                    {
                                                        existingAlloc.Amount += maxAlloc;
                                                    }
                                                    else
                                                    {
                                                        _context.SubLedgerAllocations.Add(new SubLedgerAllocation
                                                        {
                                                            AllocationId = Guid.NewGuid(),
                                                            SourceLineId = ctrlLine.JournalLineId,
                                                            TargetLineId = targetLine.JournalLineId,
                                                            Amount = maxAlloc,
                                                            CustomerAccountId = isDebit ? ctrlAccId.Value : (Guid?)null,
                                                            SupplierAccountId = isDebit ? (Guid?)null : ctrlAccId.Value,
                                                            DateAllocated = row.TranDate
                                                        });
                                                    }

                                                    // Both lines' AllocatedAmount values are raised by
                                                    // the same amount, keeping them in step with the
                                                    // allocation table. Each allocation made counts once
                                                    // toward retroactiveCount.
                                                    ctrlLine.AllocatedAmount += maxAlloc;
                                                    targetLine.AllocatedAmount += maxAlloc;
                                                    retroactiveCount++;
                                                    logs.Add($"Retroactively allocated {maxAlloc:N2} from Credit Note {tranNo} to Invoice {invNo}.");
                                                }
                                            }
                                        }
                                    }
                                }
                                // Allocations for this group are saved before displaced payments
                                // or receipts are resynced, so each resync sees them.
                                await _context.SaveChangesAsync(cancellationToken);

                                // Resync any displaced payments/receipts
                                foreach (var kvp in displacedLinesMap.Values)
                                {
                                    await ResyncDisplacedPaymentOrReceiptAsync(
                                        connectionString,
                                        kvp.targetLine,
                                        isDebit,
                                        mysqlAcc,
                                        debtorsAcc,
                                        creditorsAcc,
                                        kvp.allocations,
                                        logs,
                                        cancellationToken);
                                }
                            }
                        }
                    }
                }

                // Runs after every group, whether or not anything changed. It is skipped only when
                // an exception or an early return ends the run first.
                await RebuildAllocationsAsync(debtorsAcc, creditorsAcc, logs, cancellationToken);
                await RecalculateAllBalancesAsync(debtorsAcc, creditorsAcc, cancellationToken);
                logs.Add("Recalculated all customer and supplier current balances to match GL control accounts.");
            }
            catch (Exception ex)
            {
                // The message is added to the returned log as well as written to the logger with
                // its full exception.
                logs.Add($"Error during credit notes repair: {ex.Message}");
                _logger.LogError(ex, "Failed to repair historical credit notes.");
            }

            // On an exception, these counts reflect only the groups completed before it.
            return (inserted, retroactiveCount, logs);
        }

        // A credit note journal carries its type code (CC/DC) at the start of its text, or names
        // a credit note, as the Description written by ProcessCreditNoteRowsAsync does.
        private static bool IsCreditNoteReference(string? text, params string[] typeCodes) =>
            !string.IsNullOrWhiteSpace(text) && (typeCodes.Any(c => text.StartsWith(c, StringComparison.OrdinalIgnoreCase)) || text.Contains("Credit Note", StringComparison.OrdinalIgnoreCase));
    }
}
