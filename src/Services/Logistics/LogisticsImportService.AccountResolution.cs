/*
 * Links fleet account codes from a MySQL source to local customer and supplier accounts, and
 * separately rewrites washbay journal text using depot names read from MySQL. Both resolve methods
 * follow the same order: match the trimmed code against the caller's in-memory list, look up the
 * account's name in MySQL, tag an untagged account whose name matches, and otherwise create a new
 * account. Each saves through the shared `_context` as soon as it tags or creates an account.
 * Newly created accounts are added to the passed list, so a code that repeats later in the same
 * import resolves to that account instead of being created again. The washbay method builds a map
 * from invoice reference to depot name, then updates the matching journals and their lines with
 * one save at the end.
 */
using MySqlConnector;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Logistics
{
    public partial class LogisticsImportService
    {

        /// <summary>
        /// Returns null for a blank code. Otherwise it always returns an account, unless a database
        /// call throws outside the guarded name lookup. It may rename a matched account or insert a
        /// new one, and `customers` is both searched and extended.
        /// </summary>
        private async Task<CustomerAccount?> ResolveOrCreateCustomerAccountAsync(
            string connStr,
            string accountCode,
            List<CustomerAccount> customers,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(accountCode))
            {
                return null;
            }

            // The code is trimmed once here, so every later comparison, tag and stored
            // registration number uses the trimmed form: " AB12 " is handled as "AB12".
            accountCode = accountCode.Trim();

            // 1. Direct match by code in existing debtors
            var existing = customers.FirstOrDefault(c => 
                c.CustomerName.IndexOf("(" + accountCode + ")", StringComparison.OrdinalIgnoreCase) >= 0 || 
                string.Equals(c.CustomerName.Trim(), accountCode, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.RegistrationNumber?.Trim(), accountCode, StringComparison.OrdinalIgnoreCase));

            // Step 1 matches on any of three tests. The name contains the code in parentheses, so
            // "Acme Ltd (AB12)" matches "AB12". The whole trimmed name equals the code. Or the
            // registration number equals the code. All three ignore case, and the first list entry
            // that passes wins.
            if (existing != null)
            {
                return existing;
            }

            // 2. Fetch actual client name from the centralized 'clients' table using MySQL client code
            string clientName = string.Empty;
            try
            {
                // A separate connection is opened only for this lookup and is disposed when the
                // try block ends.
                using var nameConn = new MySqlConnection(connStr);
                await nameConn.OpenAsync(cancellationToken);
                // ExecuteScalarAsync yields the first column of the first row. If no row matches,
                // `nameObj` is null and `clientName` stays empty.
                using var nameCmd = new MySqlCommand("SELECT DEB_NAME FROM clients WHERE DEB_CODE = @code", nameConn);
                nameCmd.Parameters.AddWithValue("@code", accountCode);
                var nameObj = await nameCmd.ExecuteScalarAsync(cancellationToken);
                if (nameObj != null && nameObj != DBNull.Value)
                {
                    clientName = nameObj.ToString()?.Trim() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                // A failed lookup only logs a warning. `clientName` stays empty, so step 3 is
                // skipped and step 4 creates an account named with the bare code.
                _logger.LogWarning(ex, "Failed to fetch client name from MySQL for code {Code}", accountCode);
            }

            if (!string.IsNullOrWhiteSpace(clientName))
            {
                // 3. Match by name against accounts not yet linked to a fleet code
                string cleanTarget = CleanAccountName(clientName);
                var existingUnlinked = customers.FirstOrDefault(c =>
                {
                    // Accounts for which IsAccountLinkedToFleetSystem returns true are excluded,
                    // so only the remaining accounts can be renamed and tagged by this step.
                    if (IsAccountLinkedToFleetSystem(c.CustomerName)) return false;
                    string cleanExisting = CleanAccountName(c.CustomerName);
                    // An account matches when its trimmed name equals the MySQL name, ignoring
                    // case. It also matches when both cleaned forms are equal, but only if the
                    // cleaned target has more than two characters, which keeps very short cleaned
                    // names from matching.
                    return string.Equals(c.CustomerName.Trim(), clientName, StringComparison.OrdinalIgnoreCase) || 
                           (cleanTarget.Length > 2 && cleanExisting == cleanTarget);
                });

                if (existingUnlinked != null)
                {
                    _logger.LogInformation("Linking existing unlinked customer account '{ExistingName}' to fleet code '{AccountCode}'.", existingUnlinked.CustomerName, accountCode);
                    // The code is appended in parentheses, so "Acme Ltd" becomes "Acme Ltd
                    // (AB12)". Later calls with the same code then stop at the step 1 parenthesis
                    // test.
                    existingUnlinked.CustomerName = existingUnlinked.CustomerName.Trim() + " (" + accountCode + ")";
                    // An existing registration number is kept. The code is only written into an
                    // empty one.
                    if (string.IsNullOrWhiteSpace(existingUnlinked.RegistrationNumber))
                    {
                        existingUnlinked.RegistrationNumber = accountCode;
                    }
                    // SaveChangesAsync is called immediately, before returning, rather than being
                    // deferred to the caller.
                    await _context.SaveChangesAsync(cancellationToken);
                    return existingUnlinked;
                }
            }

            // 4. No existing match found: Create new
            string custDisplayName = !string.IsNullOrWhiteSpace(clientName) 
                ? $"{clientName} ({accountCode})" 
                : accountCode;

            // The display name combines the MySQL name and the code, e.g. "Acme Ltd (AB12)".
            // Without a name it is just "AB12", which step 1 still matches by exact name and
            // registration number.
            var newCustomer = new CustomerAccount
            {
                CustomerAccountId = Guid.NewGuid(),
                CustomerName = custDisplayName,
                RegistrationNumber = accountCode
            };

            _context.CustomerAccounts.Add(newCustomer);
            await _context.SaveChangesAsync(cancellationToken);
            
            // The new account is added to the caller's list only after the save succeeds, so the
            // list and the database stay in step.
            customers.Add(newCustomer);
            _logger.LogInformation("Created new customer account '{CustomerName}' for fleet code '{AccountCode}'.", custDisplayName, accountCode);

            return newCustomer;
        }

        /// <summary>
        /// Supplier counterpart of the customer resolver, with the same four steps, null result for
        /// a blank code and list mutation. The only difference is that the name comes from
        /// `subgeneralinfo` keyed by `CRNUMBER`.
        /// </summary>
        private async Task<SupplierAccount?> ResolveOrCreateSupplierAccountAsync(
            string connStr,
            string accountCode,
            List<SupplierAccount> suppliers,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(accountCode))
            {
                return null;
            }

            accountCode = accountCode.Trim();

            // Step 1 for suppliers: parenthesised code in the name, exact name, or exact
            // registration number, all ignoring case.
            var existing = suppliers.FirstOrDefault(s => 
                s.SupplierName.IndexOf("(" + accountCode + ")", StringComparison.OrdinalIgnoreCase) >= 0 || 
                string.Equals(s.SupplierName.Trim(), accountCode, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.RegistrationNumber?.Trim(), accountCode, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                return existing;
            }

            string suppName = string.Empty;
            try
            {
                using var nameConn = new MySqlConnection(connStr);
                await nameConn.OpenAsync(cancellationToken);
                // If no row matches or the query throws, `suppName` stays empty and the method
                // goes straight to creating an account named with the code.
                using var nameCmd = new MySqlCommand("SELECT CRNAME FROM subgeneralinfo WHERE CRNUMBER = @code", nameConn);
                nameCmd.Parameters.AddWithValue("@code", accountCode);
                var nameObj = await nameCmd.ExecuteScalarAsync(cancellationToken);
                if (nameObj != null && nameObj != DBNull.Value)
                {
                    suppName = nameObj.ToString()?.Trim() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fetch supplier name from MySQL for code {Code}", accountCode);
            }

            if (!string.IsNullOrWhiteSpace(suppName))
            {
                // 3. Match by name against accounts not yet linked to a fleet code
                string cleanTarget = CleanAccountName(suppName);
                // Only accounts that IsAccountLinkedToFleetSystem does not flag are candidates.
                // Matching is by exact trimmed name, or by cleaned name when the cleaned target is
                // longer than two characters.
                var existingUnlinked = suppliers.FirstOrDefault(s =>
                {
                    if (IsAccountLinkedToFleetSystem(s.SupplierName)) return false;
                    string cleanExisting = CleanAccountName(s.SupplierName);
                    return string.Equals(s.SupplierName.Trim(), suppName, StringComparison.OrdinalIgnoreCase) || 
                           (cleanTarget.Length > 2 && cleanExisting == cleanTarget);
                });

                if (existingUnlinked != null)
                {
                    _logger.LogInformation("Linking existing unlinked supplier account '{ExistingName}' to fleet code '{AccountCode}'.", existingUnlinked.SupplierName, accountCode);
                    // The tagged name, e.g. "Acme Supplies (CR9)", makes later lookups of "CR9"
                    // resolve in step 1.
                    existingUnlinked.SupplierName = existingUnlinked.SupplierName.Trim() + " (" + accountCode + ")";
                    if (string.IsNullOrWhiteSpace(existingUnlinked.RegistrationNumber))
                    {
                        existingUnlinked.RegistrationNumber = accountCode;
                    }
                    await _context.SaveChangesAsync(cancellationToken);
                    return existingUnlinked;
                }
            }

            // 4. No existing match found: Create new
            string suppDisplayName = !string.IsNullOrWhiteSpace(suppName) 
                ? $"{suppName} ({accountCode})" 
                : accountCode;

            var newSupplier = new SupplierAccount
            {
                SupplierAccountId = Guid.NewGuid(),
                SupplierName = suppDisplayName,
                RegistrationNumber = accountCode
            };

            // The new supplier is saved before being added to `suppliers`, mirroring the customer
            // path.
            _context.SupplierAccounts.Add(newSupplier);
            await _context.SaveChangesAsync(cancellationToken);
            
            suppliers.Add(newSupplier);
            _logger.LogInformation("Created new supplier account '{SupplierName}' for fleet code '{AccountCode}'.", suppDisplayName, accountCode);

            return newSupplier;
        }

        /// <summary>
        /// Returns how many journals had their description or at least one line narration changed.
        /// Any exception is logged and 0 is returned, the same value as when nothing needed
        /// changing.
        /// </summary>
        public async Task<int> UpdateExistingWashbayDescriptionsAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Starting retroactive update of washbay journal descriptions and line narrations...");

            try
            {
                var settings = await _context.SystemSettings.ToListAsync(cancellationToken);
                // Connection settings are read from the SystemSettings rows by key, and each
                // setting falls back to its inline default when its row is absent.
                string mysqlServer = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_SERVER")?.SettingValue ?? "mysql-host.example";
                string mysqlDb = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_DATABASE")?.SettingValue ?? "nwb_db";
                string mysqlUser = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_USERNAME")?.SettingValue ?? "root";
                string mysqlPass = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_PASSWORD")?.SettingValue ?? "<mysql-password>";

                var connBuilder = new MySqlConnectionStringBuilder
                {
                    Server = mysqlServer,
                    Database = mysqlDb,
                    UserID = mysqlUser,
                    Password = mysqlPass
                };
                string connStr = connBuilder.ConnectionString;

                var refToDepotMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using (var conn = new MySqlConnection(connStr))
                {
                    await conn.OpenAsync(cancellationToken);
                    // The depot name comes from `washbay_depots` first and from
                    // `st_washbay_depots` second. That second table is matched on both depot and
                    // supplier code, and NULLIF turns empty names into NULL so COALESCE skips
                    // them. Rows are limited to those with a supplier or customer invoice number.
                    string query = @"
                        SELECT wt.SINVNO, wt.CINVNO,
                               COALESCE(NULLIF(d.DEPOTNAME, ''), NULLIF(st.depotname, ''), '') AS DEPOTNAME
                        FROM washbaytrans wt
                        LEFT JOIN washbay_depots d ON d.DEPOTCODE = wt.DEPOTCODE
                        LEFT JOIN st_washbay_depots st ON st.depotcode = wt.DEPOTCODE AND st.supplier_code = wt.SUPPLIERCODE
                        WHERE (wt.SINVNO IS NOT NULL AND wt.SINVNO != '') OR (wt.CINVNO IS NOT NULL AND wt.CINVNO != '')";

                    using var cmd = new MySqlCommand(query, conn);
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        string? sinvNo = reader.IsDBNull(0) ? null : reader.GetString(0).Trim();
                        string? cinvNo = reader.IsDBNull(1) ? null : reader.GetString(1).Trim();
                        string depotName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim();

                        // Rows without a depot name add nothing to the map. The supplier and
                        // customer invoice numbers from one row both map to the same depot.
                        if (!string.IsNullOrWhiteSpace(depotName))
                        {
                            // The first row seen for a reference wins, and later rows with the
                            // same number are ignored. Lookups ignore case because of the map's
                            // comparer.
                            if (!string.IsNullOrWhiteSpace(sinvNo) && !refToDepotMap.ContainsKey(sinvNo))
                            {
                                refToDepotMap[sinvNo] = depotName;
                            }
                            if (!string.IsNullOrWhiteSpace(cinvNo) && !refToDepotMap.ContainsKey(cinvNo))
                            {
                                refToDepotMap[cinvNo] = depotName;
                            }
                        }
                    }
                }

                // With an empty map no journal could match, so the method returns before loading
                // any journals.
                if (refToDepotMap.Count == 0)
                {
                    _logger.LogWarning("No washbay depot mappings found in MySQL.");
                    return 0;
                }

                // Fetch relevant journals and include their lines
                var washbayJournals = await _context.JournalEntries
                    .Include(j => j.Lines)
                    .Where(j => j.Reference != null && (j.Reference.StartsWith("WIN") || j.Reference.StartsWith("CIN") || j.Description.Contains("Washbay")))
                    .ToListAsync(cancellationToken);

                int updatedCount = 0;

                foreach (var journal in washbayJournals)
                {
                    if (!string.IsNullOrWhiteSpace(journal.Reference))
                    {
                        string ref_val = journal.Reference.Trim();
                        // Only journals whose trimmed reference appears in the map are touched.
                        // For "WIN001" mapped to "North", the description becomes "North -
                        // WIN001".
                        if (refToDepotMap.TryGetValue(ref_val, out string? depotName) && !string.IsNullOrWhiteSpace(depotName))
                        {
                            bool journalUpdated = false;

                            // 1. Update Header Description
                            string newDescription = $"{depotName} - {ref_val}";
                            if (journal.Description != newDescription)
                            {
                                journal.Description = newDescription;
                                journalUpdated = true;
                            }

                            // 2. Update Individual Line Narrations
                            foreach (var line in journal.Lines)
                            {
                                // Skip VAT lines (usually have narration like "VAT on ...")
                                if (line.Narration != null && line.Narration.StartsWith("VAT on", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Lines whose narration starts with "VAT on" keep their text.
                                    // Every other line, including one with a null narration, is
                                    // set to the depot name.
                                    continue;
                                }

                                // Update the remaining lines
                                if (line.Narration != depotName)
                                {
                                    line.Narration = depotName;
                                    journalUpdated = true;
                                }
                            }

                            // A journal is counted once, however many of its fields changed. A
                            // journal that already has the target text is not counted, so repeated
                            // runs return 0.
                            if (journalUpdated)
                            {
                                updatedCount++;
                            }
                        }
                    }
                }

                // All changes are written in one SaveChangesAsync call, and only when at least one
                // journal changed.
                if (updatedCount > 0)
                {
                    await _context.SaveChangesAsync(cancellationToken);
                    _logger.LogInformation("Successfully updated {Count} washbay journals and lines with Depot Names.", updatedCount);
                }
                else
                {
                    _logger.LogInformation("No washbay journals required description/narration updates.");
                }

                return updatedCount;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update existing washbay descriptions and line narrations.");
                return 0;
            }
        }
    }
}
