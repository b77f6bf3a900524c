/*
 * Realigns PostgreSQL journal entries with the period in which their matching fleet transaction
 * sits in a MySQL audittrans table, and supplies helpers that total a credit-note gross from audit
 * rows and normalise account names. RealignFleetTransactionPeriodsAsync reads connection settings,
 * collects audit rows for the target period if one resolves, then looks up the remaining journal
 * references in batches. Each matched journal is mapped to the financial period whose start year
 * and month equal TRANPERIOD. Period, date and description edits are made in memory, saved in one
 * SaveChangesAsync call, and followed by a balance recalculation. IsAccountLinkedToFleetSystem and
 * CleanAccountName share one trailing parenthesised-code pattern and the StandardCompanySuffixes
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Npgsql;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Logistics
{
    public partial class LogisticsImportService
    {

        /// <summary>
        /// Returns how many journals changed and a log of every step. realignedCount also rises for
        /// each description rewrite, not only for period moves. Any exception is caught and logged,
        /// so callers get partial counts rather than a throw.
        /// </summary>
        public async Task<(int realignedCount, int dateAdjustedCount, List<string> logs)> RealignFleetTransactionPeriodsAsync(Guid? targetFinancialPeriodId = null, bool adjustDatesToPeriod = false, CancellationToken cancellationToken = default)
        {
            var logs = new List<string>();
            int realignedCount = 0;
            int dateAdjustedCount = 0;

            try
            {
                var settings = await _context.SystemSettings.ToListAsync(cancellationToken);
                // A missing key yields an empty string. If several rows share a key, the first one
                // loaded wins.
                string GetSetting(string key) => settings.FirstOrDefault(s => s.SettingKey == key)?.SettingValue ?? string.Empty;

                string server = GetSetting("LOGISTICS_MYSQL_SERVER");
                string database = GetSetting("LOGISTICS_MYSQL_DATABASE");
                string username = GetSetting("LOGISTICS_MYSQL_USERNAME");
                string password = GetSetting("LOGISTICS_MYSQL_PASSWORD");

                // Only server and database are required. Blank credentials still go into the
                // connection string. When this check fails, no journals are touched and balances
                // are not recalculated.
                if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database))
                {
                    logs.Add("MySQL connection settings not configured in SystemSettings.");
                    return (0, 0, logs);
                }

                var allPeriods = await _context.FinancialPeriods.ToListAsync(cancellationToken);
                // The key is year*100+month of the period start, e.g. a period starting March 2024
                // gives 202403, the same form as the fleet TRANPERIOD. When two periods start in the
                // same month, the first one listed is used.
                var periodLookupByYearMonth = allPeriods.GroupBy(p => (p.StartDate.Year * 100) + p.StartDate.Month).ToDictionary(g => g.Key, g => g.First());

                FinancialPeriod? selectedPeriod = null;
                int? targetTranPeriod = null;

                // If the id is given but matches no period, targetTranPeriod stays null and
                // nothing is logged. The first MySQL query is then skipped, and the candidate
                // filter below only keeps journals whose FinancialPeriodId already equals that id.
                if (targetFinancialPeriodId.HasValue && targetFinancialPeriodId.Value != Guid.Empty)
                {
                    selectedPeriod = allPeriods.FirstOrDefault(p => p.FinancialPeriodId == targetFinancialPeriodId.Value);
                    if (selectedPeriod != null)
                    {
                        targetTranPeriod = (selectedPeriod.StartDate.Year * 100) + selectedPeriod.StartDate.Month;
                        logs.Add($"Target financial period selected: {selectedPeriod.PeriodName} (Fleet TRANPERIOD {targetTranPeriod.Value}).");
                    }
                }
                else
                {
                    logs.Add("Scanning all fleet transactions across all financial periods...");
                }

                string connStr = $"Server={server};Database={database};Uid={username};Pwd={password};";
                // Keyed by trimmed TRANNO, case-insensitive, holding the first audit row seen for
                // each number. Later rows with the same TRANNO are ignored, so a number that
                // appears in several periods keeps whichever row arrived first.
                var mysqlFleetMap = new Dictionary<string, (int tranPeriod, DateTime tranDate, string tranType, string account)>(StringComparer.OrdinalIgnoreCase);
                // Every TRANNO booked in the target period. It pulls in journals that are
                // currently assigned to another period or to none.
                var targetPeriodFleetRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                using (var conn = new MySqlConnection(connStr))
                {
                    await conn.OpenAsync(cancellationToken);

                    // With no resolved target, the map starts empty and every journal reference
                    // goes through the batched lookup further down.
                    if (targetTranPeriod.HasValue)
                    {
                        string query = @"
                            SELECT TRANNO, TRANPERIOD, TRANDATE, TRANTYPE, ACCOUNT
                            FROM audittrans
                            WHERE TRANTYPE IN ('DI', 'CI', 'DE', 'CE', 'DC', 'DD', 'CC', 'CD')
                              AND TRANNO IS NOT NULL AND TRANNO != ''
                              AND TRANPERIOD = @period";

                        using (var cmd = new MySqlCommand(query, conn))
                        {
                            cmd.Parameters.AddWithValue("@period", targetTranPeriod.Value);
                            using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                            {
                                while (await reader.ReadAsync(cancellationToken))
                                {
                                    // Trimmed so it compares equal to the trimmed journal
                                    // Reference used for all lookups below. The WHERE clause
                                    // already excludes null and empty TRANNO.
                                    string tranNo = reader.GetString("TRANNO").Trim();
                                    int tranPeriod = reader.GetInt32("TRANPERIOD");
                                    DateTime tranDate = reader.GetDateTime("TRANDATE");
                                    string tranType = reader.IsDBNull(reader.GetOrdinal("TRANTYPE")) ? string.Empty : reader.GetString("TRANTYPE").Trim();
                                    string account = reader.IsDBNull(reader.GetOrdinal("ACCOUNT")) ? string.Empty : reader.GetString("ACCOUNT").Trim();

                                    // Duplicates are still added to targetPeriodFleetRefs, so the
                                    // set covers every TRANNO in the period even when the map
                                    // keeps only one row for it.
                                    if (!mysqlFleetMap.ContainsKey(tranNo))
                                    {
                                        mysqlFleetMap[tranNo] = (tranPeriod, tranDate, tranType, account);
                                    }
                                    targetPeriodFleetRefs.Add(tranNo);
                                }
                            }
                        }
                    }
                }

                // Every journal with a reference is loaded into memory and filtered there. Lines
                // are included for the narration update, and the period for the old period name in
                // the realignment log.
                var journalsQuery = _context.JournalEntries
                    .Include(j => j.FinancialPeriod)
                    .Include(j => j.Lines)
                    .Where(j => !string.IsNullOrEmpty(j.Reference));

                var journals = await journalsQuery.ToListAsync(cancellationToken);

                List<JournalEntry> candidateJournals;
                if (targetFinancialPeriodId.HasValue && targetFinancialPeriodId.Value != Guid.Empty)
                {
                    // Also process fleet journals of the target period that currently have a different PeriodID (or null).
                    candidateJournals = journals.Where(j => 
                        (j.FinancialPeriodId == targetFinancialPeriodId.Value) || 
                        (targetPeriodFleetRefs.Contains(j.Reference.Trim()))
                    ).ToList();
                }
                else
                {
                    // Without a target, every journal that has a reference is inspected.
                    candidateJournals = journals;
                }

                logs.Add($"Found {candidateJournals.Count} candidate journals in PostgreSQL to inspect.");

                // Look up the references not matched by the restricted period scan across all periods.
                var missingRefs = candidateJournals.Select(j => j.Reference.Trim()).Where(r => !mysqlFleetMap.ContainsKey(r)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (missingRefs.Count > 0)
                {
                    using (var conn = new MySqlConnection(connStr))
                    {
                        await conn.OpenAsync(cancellationToken);
                        // Each batch of up to 500 gets its own command. For example, 1,203
                        // references run as three queries of 500, 500 and 203, and parameter names
                        // restart at @ref0 in each one.
                        foreach (var chunk in missingRefs.Chunk(500))
                        {
                            // Builds only the placeholder list. The values are bound below in the
                            // same index order, so @ref0 carries the first reference of the chunk.
                            var inList = string.Join(",", chunk.Select((_, idx) => $"@ref{idx}"));
                            // Unlike the target-period query, this one has no period filter. A
                            // reference booked in several periods can return several rows, and
                            // only the first one read is kept.
                            string query = @"
                            SELECT TRANNO, TRANPERIOD, TRANDATE, TRANTYPE, ACCOUNT
                            FROM audittrans
                            WHERE TRANTYPE IN ('DI', 'CI', 'DE', 'CE', 'DC', 'DD', 'CC', 'CD')
                              AND TRANNO IN (" + inList + ")";

                            using (var cmd = new MySqlCommand(query, conn))
                            {
                                int idx = 0;
                                foreach (var r in chunk)
                                {
                                    cmd.Parameters.AddWithValue($"@ref{idx++}", r);
                                }
                                using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                                {
                                    while (await reader.ReadAsync(cancellationToken))
                                    {
                                        string tranNo = reader.GetString("TRANNO").Trim();
                                        int tranPeriod = reader.GetInt32("TRANPERIOD");
                                        DateTime tranDate = reader.GetDateTime("TRANDATE");
                                        string tranType = reader.IsDBNull(reader.GetOrdinal("TRANTYPE")) ? string.Empty : reader.GetString("TRANTYPE").Trim();
                                        string account = reader.IsDBNull(reader.GetOrdinal("ACCOUNT")) ? string.Empty : reader.GetString("ACCOUNT").Trim();
                                        if (!mysqlFleetMap.ContainsKey(tranNo))
                                        {
                                            mysqlFleetMap[tranNo] = (tranPeriod, tranDate, tranType, account);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The count includes target-period rows that have no matching journal, so it can
                // exceed the number of journals changed.
                logs.Add($"Matched {mysqlFleetMap.Count} fleet transaction references from MySQL audittrans.");

                // Looked up by account number. Either result may be null, and it is passed on
                // unchanged to RecalculateAllBalancesAsync.
                var debtorsAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230", cancellationToken);
                var creditorsAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100", cancellationToken);

                // Loaded once so the per-journal name matching below runs in memory.
                var customers = await _context.CustomerAccounts.ToListAsync(cancellationToken);
                var suppliers = await _context.SupplierAccounts.ToListAsync(cancellationToken);

                foreach (var journal in candidateJournals)
                {
                    // Journals whose reference has no audit row are skipped silently, with no log
                    // entry.
                    if (!string.IsNullOrWhiteSpace(journal.Reference) && mysqlFleetMap.TryGetValue(journal.Reference.Trim(), out var fleetInfo))
                    {
                        int tranPeriod = fleetInfo.tranPeriod;
                        DateTime tranDate = fleetInfo.tranDate;
                        string tranType = fleetInfo.tranType;
                        string fleetAccount = fleetInfo.account;

                        // TRANPERIOD is split back into year and month for a direct scan, e.g.
                        // 202403 gives pYear 2024 and pMonth 3.
                        if (!periodLookupByYearMonth.TryGetValue(tranPeriod, out var targetPeriod))
                        {
                            int pYear = tranPeriod / 100;
                            int pMonth = tranPeriod % 100;
                            targetPeriod = allPeriods.FirstOrDefault(p => p.StartDate.Year == pYear && p.StartDate.Month == pMonth);
                        }

                        // The journal is left as it is and counted nowhere. Only the warning
                        // records it.
                        if (targetPeriod == null)
                        {
                            logs.Add($"Warning: No PostgreSQL Financial Period found for TRANPERIOD {tranPeriod} (Journal {journal.Reference}).");
                            continue;
                        }

                        // 1. Realign Period
                        if (journal.FinancialPeriodId != targetPeriod.FinancialPeriodId)
                        {
                            // Read before FinancialPeriodId is reassigned. It shows "None" when
                            // the journal had no period loaded.
                            var oldPeriodName = journal.FinancialPeriod?.PeriodName ?? "None";
                            logs.Add($"Realigned {journal.Reference}: Period updated from '{oldPeriodName}' to '{targetPeriod.PeriodName}' (matches MySQL TRANPERIOD {tranPeriod}).");
                            journal.FinancialPeriodId = targetPeriod.FinancialPeriodId;
                            realignedCount++;
                        }

                        // 2. Adjust Date if boundaries are crossed
                        if (journal.JournalDate < targetPeriod.StartDate || journal.JournalDate > targetPeriod.EndDate)
                        {
                            if (adjustDatesToPeriod)
                            {
                                var oldDateStr = journal.JournalDate.ToString("yyyy-MM-dd");
                                if (journal.JournalDate < targetPeriod.StartDate)
                                {
                                    journal.JournalDate = targetPeriod.StartDate;
                                    logs.Add($"Adjusted {journal.Reference}: Date changed from {oldDateStr} to {journal.JournalDate:yyyy-MM-dd} (clamped to start of {targetPeriod.PeriodName}).");
                                }
                                else
                                {
                                    journal.JournalDate = targetPeriod.EndDate;
                                    logs.Add($"Adjusted {journal.Reference}: Date changed from {oldDateStr} to {journal.JournalDate:yyyy-MM-dd} (clamped to end of {targetPeriod.PeriodName}).");
                                }
                                dateAdjustedCount++;
                            }
                            else
                            {
                                // Without adjustment the date is only reported. dateAdjustedCount
                                // is unchanged, so a note alone does not trigger a save.
                                logs.Add($"Note: {journal.Reference} date {journal.JournalDate:yyyy-MM-dd} is outside period {targetPeriod.PeriodName} ({targetPeriod.StartDate:yyyy-MM-dd} to {targetPeriod.EndDate:yyyy-MM-dd}). Reporting is period-aware and includes it in {targetPeriod.PeriodName}.");
                            }
                        }

                        // 3. Supplement Description with Account Code for Payments and Receipts
                        if (tranType == "DE" || tranType == "CE" || journal.Description.Contains("Payment") || journal.Description.Contains("Receipt"))
                        {
                            if (!string.IsNullOrWhiteSpace(fleetAccount))
                            {
                                // Treated as a customer payment for DE or a description mentioning
                                // "Customer". Every other case, including CE, is matched against
                                // suppliers.
                                bool isCustomerPayment = tranType == "DE" || journal.Description.Contains("Customer");
                                // Picks the first customer or supplier whose name contains the
                                // fleet account code, ignoring case. If none matches, the result
                                // is empty.
                                string matchingAccountName = isCustomerPayment
                                    ? customers.FirstOrDefault(c => c.CustomerName.Contains(fleetAccount, StringComparison.OrdinalIgnoreCase))?.CustomerName ?? string.Empty
                                    : suppliers.FirstOrDefault(s => s.SupplierName.Contains(fleetAccount, StringComparison.OrdinalIgnoreCase))?.SupplierName ?? string.Empty;

                                // Uses the matched name if it contains the code, otherwise code
                                // plus name, and the bare code when nothing matched.
                                string displayAccName = !string.IsNullOrWhiteSpace(matchingAccountName)
                                    ? (matchingAccountName.Contains(fleetAccount, StringComparison.OrdinalIgnoreCase)
                                        ? matchingAccountName
                                        : fleetAccount + " - " + matchingAccountName)
                                    : fleetAccount;

                                // Once the description contains the account code, later runs skip
                                // this block. That stops repeated runs from rewriting descriptions
                                // and appending to narrations again.
                                if (!journal.Description.Contains(fleetAccount, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Keeps one of three known prefixes. Any other description is
                                    // rebuilt under the plain "Logistics" prefix.
                                    string accDesc = journal.Description.StartsWith("Logistics Washbay") ? "Logistics Washbay" :
                                                     journal.Description.StartsWith("Logistics Fuel") ? "Logistics Fuel" :
                                                     journal.Description.StartsWith("Logistics Misc") ? "Logistics Misc" :
                                                     "Logistics";

                                    // Example: a DE journal "Logistics Fuel Payment" with account
                                    // X1 and a customer named "X1 Transport" becomes "Logistics
                                    // Fuel Customer Payment Import - X1 Transport - " followed by
                                    // the reference.
                                    journal.Description = isCustomerPayment
                                        ? $"{accDesc} Customer Payment Import - {displayAccName} - {journal.Reference}"
                                        : $"{accDesc} Supplier Payment Import - {displayAccName} - {journal.Reference}";

                                    logs.Add($"Updated description for {journal.Reference} to include account {fleetAccount}: '{journal.Description}'");
                                    // Counting the rewrite here ensures the save below runs even
                                    // when the period and date were already correct.
                                    realignedCount++;

                                    // Only lines with a non-null narration that lacks the code get
                                    // the display name appended. Null narrations stay null.
                                    foreach (var line in journal.Lines)
                                    {
                                        if (line.Narration != null && !line.Narration.Contains(fleetAccount, StringComparison.OrdinalIgnoreCase))
                                        {
                                            line.Narration = line.Narration + " - " + displayAccName;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Skips the database round trip when nothing was counted.
                if (realignedCount > 0 || dateAdjustedCount > 0)
                {
                    await _context.SaveChangesAsync(cancellationToken);
                    logs.Add($"Saved changes to PostgreSQL: {realignedCount} periods realigned, {dateAdjustedCount} dates adjusted.");
                }
                else
                {
                    logs.Add("All inspected transactions are correctly aligned with MySQL fleet periods.");
                }

                logs.Add("Recalculating customer and supplier current balances...");
                // Runs whether or not anything was saved, so balances are refreshed on every call
                // that gets this far.
                await RecalculateAllBalancesAsync(debtorsAcc, creditorsAcc, cancellationToken);
                logs.Add("Balance recalculation completed.");

                return (realignedCount, dateAdjustedCount, logs);
            }
            catch (Exception ex)
            {
                // If the failure comes before SaveChangesAsync, the returned counts describe edits
                // this method never saved.
                _logger.LogError(ex, "Error realigning fleet transaction periods.");
                logs.Add("Error during realignment: " + ex.Message);
                return (realignedCount, dateAdjustedCount, logs);
            }
        }

        /// <summary>
        /// Sums a gross amount per audit row, calling CalculateRowSharesAsync for each row one at a
        /// time. An empty list returns 0.
        /// </summary>
        private async Task<decimal> ComputeExpectedCreditNoteGrossAsync(string connStr, string tranType, List<AuditTransRow> rows, CancellationToken cancellationToken)
        {
            decimal total = 0m;
            foreach (var row in rows)
            {
                // Only the second and third values of the returned tuple are used here.
                var (_, lineQtyTo, lineQtyPaid, _, _) = await CalculateRowSharesAsync(connStr, row, cancellationToken);
                // A zero paid share marks a later tranche. For DC rows with SystemType 2 or 7,
                // such a row contributes nothing.
                bool isSubsequentTranche = lineQtyPaid == decimal.Zero;
                if (tranType == "DC" && (row.SystemType == 2 || row.SystemType == 7) && isSubsequentTranche)
                {
                    continue;
                }

                decimal rowGross;
                if (tranType == "DC")
                {
                    // For DC, the credit amount takes precedence, then the debit amount, then
                    // subtotal plus VAT. For example, with both amounts 0, subtotal 100 and VAT 15
                    // give 115.
                    rowGross = row.CreditAmount > 0m ? row.CreditAmount : (row.DebitAmount > 0m ? row.DebitAmount : (row.Subtotal + row.VatAmount));
                    if ((row.SystemType == 2 || row.SystemType == 7) && lineQtyTo > 0m && lineQtyPaid > 0m && row.Subtotal != 0m)
                    {
                        // The paid share is scaled against the subtotal and the same share of VAT
                        // is added. Example: subtotal 1000, VAT 150 and paid 400 give a factor of
                        // 0.4 and 400 + 60 = 460. The subtotal check above prevents division by
                        // zero.
                        decimal trancheFactor = lineQtyPaid / row.Subtotal;
                        rowGross = lineQtyPaid + Math.Round(row.VatAmount * trancheFactor, 2, MidpointRounding.AwayFromZero);
                    }
                }
                else
                {
                    // Other types put the debit amount first, then the credit amount, then
                    // subtotal plus VAT.
                    rowGross = row.DebitAmount > 0m ? row.DebitAmount : (row.CreditAmount > 0m ? row.CreditAmount : (row.Subtotal + row.VatAmount));
                }
                total += rowGross;
            }
            return total;
        }

        /// <summary>
        /// Returns true when the trimmed name ends in a parenthesised code of letters, digits, _,
        /// -, . or /, with optional trailing whitespace, and that code is not in
        /// StandardCompanySuffixes. Null or blank names return false.
        /// </summary>
        public static bool IsAccountLinkedToFleetSystem(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var match = Regex.Match(name.Trim(), @"\((?<code>[A-Za-z0-9_\-\./]+)\)\s*$");
            if (!match.Success) return false;
            string suffix = match.Groups["code"].Value.Trim();
            if (StandardCompanySuffixes.Contains(suffix)) return false;
            return true;
        }

        /// <summary>
        /// Produces a lowercase comparison key. It drops a trailing fleet code, removes legal-form
        /// words, turns punctuation into spaces and collapses runs of spaces. Example: "Acme
        /// Haulage (Pty) Ltd (AH01)" becomes "acme haulage", provided "ah01" is not in
        /// StandardCompanySuffixes.
        /// </summary>
        public static string CleanAccountName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            string s = name.Trim().ToLowerInvariant();

            // The name is already lowercased here, so the code checked against
            // StandardCompanySuffixes is in lowercase too.
            var match = Regex.Match(s, @"\((?<code>[A-Za-z0-9_\-\./]+)\)\s*$");
            if (match.Success)
            {
                string suffix = match.Groups["code"].Value.Trim();
                if (!StandardCompanySuffixes.Contains(suffix))
                {
                    // Cutting at match.Index removes the code together with its parentheses and
                    // any trailing whitespace.
                    s = s.Substring(0, match.Index).Trim();
                }
            }

            // Longer forms come first, so "(pty) ltd" is removed as a whole before "(pty)" alone
            // could match part of it.
            s = s.Replace("(pty) ltd", " ")
                 .Replace("(pty) limited", " ")
                 .Replace("(pty)", " ")
                 .Replace("(ltd)", " ")
                 .Replace("(limited)", " ")
                 .Replace("(cc)", " ")
                 .Replace("(sa)", " ")
                 .Replace("(inc)", " ");
            // Word boundaries keep these words from matching inside longer words, so "sa" in
            // "salt" or "cc" in "accord" is left alone.
            s = Regex.Replace(s, @"\b(pty ltd|pty|ltd|limited|cc|sa|inc)\b", " ");

            var sb = new System.Text.StringBuilder();
            // Any character that is not a letter, digit or whitespace becomes a space, e.g. "a&b"
            // becomes "a b".
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append(' ');
                }
            }
            // RemoveEmptyEntries drops the empty pieces left by runs of spaces, so the result has
            // single spaces and no leading or trailing space.
            var words = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", words);
        }
    }
}
