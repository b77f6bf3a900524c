/*
 * Reads miscellaneous transaction lines for one audit row from a MySQL source and maps their GL
 * codes onto the local chart of accounts, creating accounts when nothing matches. It also writes
 * the export status back to that MySQL audit row. FetchMiscTransLinesAsync tries progressively
 * looser queries against stocktransmisc, falls back to one line built from the row header, drops
 * zero lines and forces the subtotals to add up to the header. ResolveOrCreateMiscGLAccountAsync
 * uses a cache and a created-codes list, both supplied by the caller. When a caller reuses them
 * across lines, a repeated code is resolved only once. New accounts are saved through the shared
 * EF context straight away, and UpdateMySqlStatusAsync opens its own connection on each call.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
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
        /// Never returns an empty list, because step 4 adds a line whenever nothing was found.
        /// After step 6 the line subtotals always add up to row.Subtotal. All queries share one
        /// connection and run in turn, and each later query runs only when the earlier ones
        /// returned no lines.
        /// </summary>
        private async Task<List<MiscTransLine>> FetchMiscTransLinesAsync(string connStr, AuditTransRow row, CancellationToken cancellationToken)
        {
            var lines = new List<MiscTransLine>();

            using (var conn = new MySqlConnection(connStr))
            {
                await conn.OpenAsync(cancellationToken);

                // 1. Try secondary lines by TRANNO + TRANTYPE + ACCOUNTCODE
                string sql2 = @"
                    SELECT glaccount, STOCKDESCRIPTION, SUBTOTAL, VATAMOUNT 
                    FROM stocktransmisc 
                    WHERE TRANNO = @tranNo AND TRANTYPE = @tranType AND ACCOUNTCODE = @accountCode";
                using (var cmd = new MySqlCommand(sql2, conn))
                {
                    cmd.Parameters.AddWithValue("@tranNo", row.TranNo);
                    cmd.Parameters.AddWithValue("@tranType", row.TranType);
                    cmd.Parameters.AddWithValue("@accountCode", row.AccountCode);
                    // The reader is disposed when its using block ends, before the next command
                    // runs on the same connection. MySqlConnector allows only one open reader per
                    // connection.
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        // Null columns become an empty string or zero, so these line fields are
                        // never null. Text is trimmed, and amounts are taken as stored.
                        lines.Add(new MiscTransLine
                        {
                            GlAccount = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                            Description = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                            Subtotal = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2),
                            VatAmount = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3)
                        });
                    }
                }

                // 2. Fallback: if no secondary lines, try finding by TRANTYPE + TRANNO match
                if (lines.Count == 0)
                {
                    // Drops the ACCOUNTCODE filter, so lines stored under any account for the same
                    // number and type are picked up.
                    string sql3 = @"
                        SELECT glaccount, STOCKDESCRIPTION, SUBTOTAL, VATAMOUNT 
                        FROM stocktransmisc 
                        WHERE TRANNO = @tranNo AND TRANTYPE = @tranType";
                    using (var cmd = new MySqlCommand(sql3, conn))
                    {
                        cmd.Parameters.AddWithValue("@tranNo", row.TranNo);
                        cmd.Parameters.AddWithValue("@tranType", row.TranType);
                        using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            lines.Add(new MiscTransLine
                            {
                                GlAccount = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                                Description = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                                Subtotal = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2),
                                VatAmount = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3)
                            });
                        }
                    }
                }

                // 3. Fallback by LinkedInvNo if provided
                if (lines.Count == 0 && !string.IsNullOrWhiteSpace(row.LinkedInvNo))
                {
                    // Matches TRANNO against the linked invoice number with no type filter, so
                    // lines of any transaction type that share that number are returned.
                    string sql4 = @"
                        SELECT glaccount, STOCKDESCRIPTION, SUBTOTAL, VATAMOUNT 
                        FROM stocktransmisc 
                        WHERE TRANNO = @linkedInvNo";
                    using (var cmd = new MySqlCommand(sql4, conn))
                    {
                        cmd.Parameters.AddWithValue("@linkedInvNo", row.LinkedInvNo);
                        using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            lines.Add(new MiscTransLine
                            {
                                GlAccount = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                                Description = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                                Subtotal = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2),
                                VatAmount = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3)
                            });
                        }
                    }
                }
            }

            // 4. Final fallback: generate single synthetic line using header
            if (lines.Count == 0)
            {
                // Example: FinCode " 5100 ", an empty Reason and TranNo 77 give GlAccount "5100"
                // and Description "Misc Transaction 77", with the header amounts. A blank FinCode
                // leaves GlAccount empty, which the resolver turns into its default code.
                lines.Add(new MiscTransLine
                {
                    GlAccount = !string.IsNullOrWhiteSpace(row.FinCode) ? row.FinCode.Trim() : string.Empty,
                    Description = !string.IsNullOrWhiteSpace(row.Reason) ? row.Reason : $"Misc Transaction {row.TranNo}",
                    Subtotal = row.Subtotal,
                    VatAmount = row.VatAmount
                });
            }

            // 5. If more than one line exists, drop zero-value lines when any non-zero line is present
            if (lines.Count > 1)
            {
                // A line counts as non-zero if either its subtotal or its VAT is non-zero. If
                // every line is zero, all lines are kept, so this step never empties the list.
                bool hasNonZeroLines = lines.Any(l => l.Subtotal != 0m || l.VatAmount != 0m);
                if (hasNonZeroLines)
                {
                    lines = lines.Where(l => l.Subtotal != 0m || l.VatAmount != 0m).ToList();
                }
            }

            // 6. Compensate sum with row.Subtotal
            decimal rowsSum = lines.Sum(l => l.Subtotal);
            // Example: a header subtotal of 100 with lines of 60 and 30 gives 10, which is added
            // to the first line, making it 70. Only subtotals are balanced; VAT amounts stay as
            // fetched. A synthetic header line already equals row.Subtotal, so it gets no
            // adjustment.
            decimal compensatingSubtotal = row.Subtotal - rowsSum;
            if (compensatingSubtotal != 0m && lines.Count > 0)
            {
                lines[0].Subtotal += compensatingSubtotal;
            }

            return lines;
        }

        /// <summary>
        /// Tries, in order: the cache, an exact account number, a dash-to-slash number or an
        /// account name equal to the code, an account name equal to the MySQL GL description, and
        /// finally creation. Every path that finds or creates an account stores it under the same
        /// cache key. Only the creation path adds to newlyCreatedAccCodes.
        /// </summary>
        private async Task<ChartOfAccount> ResolveOrCreateMiscGLAccountAsync(
            string connStr,
            string rawGlCode,
            string lineDesc,
            bool isRevenue,
            Dictionary<string, ChartOfAccount> miscAccountCache,
            List<string> newlyCreatedAccCodes,
            CancellationToken cancellationToken)
        {
            // A null or blank code becomes "4000" for revenue or "6000" for expense, and that
            // defaulted code is the cache key.
            string code = rawGlCode?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(code))
            {
                // Use default GL account if blank
                code = isRevenue ? "4000" : "6000";
            }

            if (miscAccountCache.TryGetValue(code, out var cachedAcc))
            {
                return cachedAcc;
            }

            // 1. Check by AccountNumber
            var accNum = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == code, cancellationToken);
            if (accNum != null)
            {
                miscAccountCache[code] = accNum;
                return accNum;
            }

            // 2. Check by normalized number (dashes to slashes) or by account name
            string normalizedCode = code.Replace("-", "/").Trim();
            string lowerCode = code.ToLower();
            var accNormalized = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == normalizedCode ||
                                                                                       a.AccountName.ToLower() == lowerCode, cancellationToken);
            if (accNormalized != null)
            {
                miscAccountCache[code] = accNormalized;
                return accNormalized;
            }

            // 3. Fetch GL name from MySQL (glaccounts table) to get true description
            string glDescription = string.Empty;
            // Any failure in this lookup is swallowed and leaves the description empty, so
            // resolution goes on using the line description instead.
            try
            {
                using var myConn = new MySqlConnection(connStr);
                await myConn.OpenAsync(cancellationToken);
                using var myCmd = new MySqlCommand("SELECT GLDESCRIPTION FROM glaccounts WHERE GLCODE = @code LIMIT 1", myConn);
                myCmd.Parameters.AddWithValue("@code", code);
                var nameObj = await myCmd.ExecuteScalarAsync(cancellationToken);
                // ExecuteScalarAsync gives null when no row matches and DBNull when the column is
                // null; both leave the description empty.
                if (nameObj != null && nameObj != System.DBNull.Value)
                {
                    glDescription = nameObj.ToString()?.Trim() ?? string.Empty;
                }
            }
            catch
            {
                // Ignore errors if MySQL table query fails, use fallback
            }

            // Check if a match exists by description in our database
            if (!string.IsNullOrEmpty(glDescription))
            {
                var lowerDesc = glDescription.ToLower();
                var accNameMatch = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountName.ToLower() == lowerDesc, cancellationToken);
                if (accNameMatch != null)
                {
                    miscAccountCache[code] = accNameMatch;
                    return accNameMatch;
                }
            }

            // 4. Auto-create if not found
            int categoryId = isRevenue
                ? (await _context.AccountCategories.FirstOrDefaultAsync(c => c.CategoryName == "Revenue" || c.CategoryId == AccountCategory.Revenue || c.CategoryId == 603, cancellationToken))?.CategoryId ?? AccountCategory.Revenue
                : (await _context.AccountCategories.FirstOrDefaultAsync(c => c.CategoryName == "Operating Expenses" || c.CategoryName == "Expenses" || c.CategoryId == AccountCategory.Expense || c.CategoryId == 604, cancellationToken))?.CategoryId ?? AccountCategory.Expense;

            // The parent is the existing "4000" or "6000" account, or null if that account is
            // absent. The category chosen above falls back to the AccountCategory constant when no
            // category row matches.
            Guid? parentId = isRevenue
                ? (await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "4000", cancellationToken))?.AccountId
                : (await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "6000", cancellationToken))?.AccountId;

            // The name prefers the MySQL description, then the line description, then a generated
            // label. Example: expense code "7010" with neither description yields "Misc Expense
            // (7010)".
            string accountName = string.IsNullOrWhiteSpace(glDescription)
                                    ? (string.IsNullOrWhiteSpace(lineDesc) ? $"Misc {(isRevenue ? "Revenue" : "Expense")} ({code})" : lineDesc)
                                    : glDescription;

            // Keeps only the first 255 characters.
            if (accountName.Length > 255)
            {
                accountName = accountName.Substring(0, 255);
            }

            // Only the stored number is cut to 20 characters; the cache key and the created-codes
            // entry keep the full code.
            string accountNumber = code.Length > 20 ? code.Substring(0, 20) : code;

            // Check if an account with this AccountNumber already exists in global chart (to respect unique indexes)
            var existingAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == accountNumber, cancellationToken);
            // Because of that truncation, a code longer than 20 characters can match an existing
            // account by its first 20 characters, and that account is then reused instead of a new
            // one being added.
            if (existingAcc != null)
            {
                miscAccountCache[code] = existingAcc;
                return existingAcc;
            }

            var newAccount = new ChartOfAccount
            {
                AccountId = Guid.NewGuid(),
                AccountNumber = accountNumber,
                AccountName = accountName,
                CategoryId = categoryId,
                ParentAccountId = parentId,
                IsActive = true,
                IsGroup = false
            };

            _context.ChartOfAccounts.Add(newAccount);
            // Saving at once means a later line with the same code finds the account in the cache.
            // Any other pending changes tracked by the shared context are saved along with it.
            await _context.SaveChangesAsync(cancellationToken);

            miscAccountCache[code] = newAccount;
            // Records the untrimmed-length code, not the possibly truncated account number.
            newlyCreatedAccCodes.Add(code);

            _logger.LogInformation("Auto-created GL Account {AccountNumber} - {AccountName} (Category: {Category}) for miscellaneous import.",
                accountNumber, accountName, categoryId);

            return newAccount;
        }

        /// <summary>
        /// Sets the export flag, error flag, result text and a timestamp on the audittrans row
        /// whose AUTONO matches. The affected-row count is ignored, so an unmatched AUTONO changes
        /// nothing and raises no error. Because it is protected and virtual, a subclass may
        /// override it.
        /// </summary>
        protected virtual async Task UpdateMySqlStatusAsync(
            string connStr,
            int autoNo,
            string exportFlag,
            string errorFlag,
            string result,
            CancellationToken cancellationToken)
        {
            using var conn = new MySqlConnection(connStr);
            await conn.OpenAsync(cancellationToken);

            string sql = @"
                    UPDATE audittrans
                    SET CACCOUNT_EXPORT = @export,
                        EXPORTERROR = @error,
                        exportresult = @result,
                        exportdatetime = @datetime
                    WHERE AUTONO = @autono";

            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@export", exportFlag);
            cmd.Parameters.AddWithValue("@error", errorFlag);
            cmd.Parameters.AddWithValue("@result", result);
            // DateTime.Now stores the server's local time, not UTC.
            cmd.Parameters.AddWithValue("@datetime", DateTime.Now);
            cmd.Parameters.AddWithValue("@autono", autoNo);
            
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
