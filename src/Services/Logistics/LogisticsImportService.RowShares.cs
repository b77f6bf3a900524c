/*
 * Splits a transaction row's subtotal into an own share and a subsidiaries share by reading the
 * source lines behind its invoice from MySQL, picking the table by row.SystemType (1 load, 2
 * diesel, 7 washbay); system type 6 instead returns misc lines from FetchMiscTransLinesAsync with
 * both shares left at zero. TranTypes DI/DC/DD read the C-prefixed invoice columns and CI/CC/CD
 * read the S-prefixed ones; otherwise the two branches run the same steps. Lines with subcode
 * "999999" or a blank subcode count as own and the rest as subsidiaries. Any other TranType
 * returns the defaults unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Services.Logistics;

public partial class LogisticsImportService
{
    /// <summary>
    /// Whenever a split is computed, OwnInvoicedSubtotal plus SubsidiariesSubtotal equals
    /// row.Subtotal exactly. Each call opens its own connection, so nothing is shared between
    /// calls.
    /// </summary>
    protected virtual async Task<(string Subcode, decimal OwnInvoicedSubtotal, decimal SubsidiariesSubtotal, List<MiscTransLine> MiscLines, string DepotName)> CalculateRowSharesAsync(string connStr, AuditTransRow row, CancellationToken cancellationToken)
    {
        // These defaults are what an unmatched TranType returns; on the misc path only miscLines
        // changes.
        string subcode = string.Empty;
        decimal ownShare = 0;
        decimal subsShare = 0;
        string depotName = string.Empty;
        List<MiscTransLine> miscLines = new();

        if (row.TranType == "DI" || row.TranType == "DC" || row.TranType == "DD")
        {
            // Shares stay at zero here, so callers get misc lines instead of a split for system
            // type 6.
            if (row.SystemType == 6)
            {
                // Misc (GL)
                miscLines = await FetchMiscTransLinesAsync(connStr, row, cancellationToken);
            }
            else
            {
                // One (subcode, amount) entry per source line found for the invoice.
                var transList = new List<(string Subcode, decimal ExclSubt)>();
                // The using declaration disposes the connection when this else block ends, after
                // all the queries below.
                using var conn = new MySqlConnection(connStr);
                await conn.OpenAsync(cancellationToken);

                // An invoice (DI) is looked up by its own number, while DC and DD rows are split
                // using the lines of the invoice they link to.
                string queryVal = row.TranType == "DI" ? row.TranNo : row.LinkedInvNo;
                
                if (row.SystemType == 1) // LOAD
                {
                    string sql = "SELECT SUBCODE, CINVSUBT FROM loadcons WHERE CINVOICENO = @queryVal";
                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@queryVal", queryVal);
                        using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            string sc = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                            decimal es = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                            transList.Add((sc, es));
                        }
                    }
                    
                    // The history table is read only when the live table returned no rows; rows
                    // are never merged from both.
                    if (transList.Count == 0)
                    {
                        string hist = "SELECT SUBCODE, CINVSUBT FROM loadconshist WHERE CINVOICENO = @queryVal";
                        using (var cmd = new MySqlCommand(hist, conn))
                        {
                            cmd.Parameters.AddWithValue("@queryVal", queryVal);
                            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                            while (await reader.ReadAsync(cancellationToken))
                            {
                                string sc = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                                decimal es = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                                transList.Add((sc, es));
                            }
                        }
                    }
                }
                else if (row.SystemType == 2) // DIESEL
                {
                    // A match on any of the three number columns brings in that row, so every
                    // matching row adds to the split.
                    string sql = "SELECT SUBCODE, SUBTOTAL FROM dieseltranshist WHERE INVOICENUMBER = @queryVal OR SYNCTRANNO = @queryVal OR CRE_INVNO = @queryVal";
                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@queryVal", queryVal);
                        using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            string sc = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                            decimal es = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                            transList.Add((sc, es));
                        }
                    }
                }
                else if (row.SystemType == 7) // WASHBAY
                {
                    // COALESCE takes the first non-empty depot name, from washbay_depots then from
                    // st_washbay_depots matched on depot and supplier, else an empty string; the
                    // left joins keep transactions that have no depot row.
                    string sql = @"
                                SELECT wt.SUBCODE, wt.CINVEXCL, wt.SINVEXCL,
                                       COALESCE(NULLIF(d.DEPOTNAME, ''), NULLIF(st.depotname, ''), '') AS DEPOTNAME
                                FROM washbaytrans wt
                                LEFT JOIN washbay_depots d ON d.DEPOTCODE = wt.DEPOTCODE
                                LEFT JOIN st_washbay_depots st ON st.depotcode = wt.DEPOTCODE AND st.supplier_code = wt.SUPPLIERCODE
                                WHERE wt.CINVNO = @queryVal OR wt.SINVNO = @queryVal";
                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@queryVal", queryVal);
                        using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            string sc = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                            // The amount falls back to the second amount column when the first is
                            // null, then to 0.
                            decimal es = !reader.IsDBNull(1) ? reader.GetDecimal(1) 
                                : !reader.IsDBNull(2) ? reader.GetDecimal(2) 
                                : 0m;
                            transList.Add((sc, es));
                            // COALESCE returns '' rather than null, so a row with no depot name
                            // leaves depotName empty and a later row can still fill it; once set
                            // it is not overwritten.
                            if (string.IsNullOrWhiteSpace(depotName) && reader.FieldCount > 3 && !reader.IsDBNull(3))
                            {
                                depotName = reader.GetString(3)?.Trim() ?? string.Empty;
                            }
                        }
                    }
                }

                if (transList.Count > 0)
                {
                    // The reported subcode is that of the first row read, and the queries set no
                    // ORDER BY.
                    subcode = transList.First().Subcode;
                    decimal sum1 = 0, sum2 = 0;
                    foreach (var t in transList)
                    {
                        // A blank or "999999" subcode marks an own line; any other subcode is a
                        // subsidiary line.
                        if (t.Subcode == "999999" || string.IsNullOrWhiteSpace(t.Subcode)) sum1 += t.ExclSubt;
                        else sum2 += t.ExclSubt;
                    }
                    decimal total = sum1 + sum2;
                    if (total > 0)
                    {
                        ownShare = Math.Round(row.Subtotal * (sum1 / total), 2, MidpointRounding.AwayFromZero);
                        subsShare = row.Subtotal - ownShare;
                    }
                    else if (subcode == "999999" || string.IsNullOrWhiteSpace(subcode))
                    {
                        ownShare = row.Subtotal;
                        subsShare = 0;
                    }
                    else
                    {
                        ownShare = 0;
                        subsShare = row.Subtotal;
                    }
                }
                else
                {
                    // With no source lines found (or a SystemType other than 1, 2 or 7), the whole
                    // subtotal is treated as own.
                    ownShare = row.Subtotal;
                    subsShare = 0;
                }
            } // End else (not MiscLines)
        }
        else if (row.TranType == "CI" || row.TranType == "CC" || row.TranType == "CD")
        {
            // Same misc handling as the debit branch: shares stay at zero.
            if (row.SystemType == 6)
            {
                // Misc (GL)
                miscLines = await FetchMiscTransLinesAsync(connStr, row, cancellationToken);
            }
            else
            {
                // Mirrors the debit branch step for step but reads the S-prefixed columns.
                var transList = new List<(string Subcode, decimal ExclSubt)>();
                using var conn = new MySqlConnection(connStr);
                await conn.OpenAsync(cancellationToken);

                // CI uses its own number; CC and CD use the linked invoice number.
                string queryVal = row.TranType == "CI" ? row.TranNo : row.LinkedInvNo;
                if (row.SystemType == 1) // LOAD
                {
                    string sql = "SELECT SUBCODE, SINVSUBT FROM loadcons WHERE SINVOICENO = @queryVal";
                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@queryVal", queryVal);
                        using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            string sc = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                            decimal es = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                            transList.Add((sc, es));
                        }
                    }
                    
                    // History fallback only when the live table returned nothing, as in the debit
                    // branch.
                    if (transList.Count == 0)
                    {
                        string hist = "SELECT SUBCODE, SINVSUBT FROM loadconshist WHERE SINVOICENO = @queryVal";
                        using (var cmd = new MySqlCommand(hist, conn))
                        {
                            cmd.Parameters.AddWithValue("@queryVal", queryVal);
                            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                            while (await reader.ReadAsync(cancellationToken))
                            {
                                string sc = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                                decimal es = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                                transList.Add((sc, es));
                            }
                        }
                    }
                }
                else if (row.SystemType == 2) // DIESEL
                {
                    // Identical to the debit diesel query, so diesel rows split the same way on
                    // both sides.
                    string sql = "SELECT SUBCODE, SUBTOTAL FROM dieseltranshist WHERE INVOICENUMBER = @queryVal OR SYNCTRANNO = @queryVal OR CRE_INVNO = @queryVal";
                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@queryVal", queryVal);
                        using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            string sc = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                            decimal es = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                            transList.Add((sc, es));
                        }
                    }
                }
                else if (row.SystemType == 7) // WASHBAY
                {
                    // The amount columns are swapped against the debit branch: SINVEXCL is
                    // preferred and CINVEXCL is the fallback, while the WHERE clause still matches
                    // either invoice number.
                    string sql = @"
                                SELECT wt.SUBCODE, wt.SINVEXCL, wt.CINVEXCL,
                                       COALESCE(NULLIF(d.DEPOTNAME, ''), NULLIF(st.depotname, ''), '') AS DEPOTNAME
                                FROM washbaytrans wt
                                LEFT JOIN washbay_depots d ON d.DEPOTCODE = wt.DEPOTCODE
                                LEFT JOIN st_washbay_depots st ON st.depotcode = wt.DEPOTCODE AND st.supplier_code = wt.SUPPLIERCODE
                                WHERE wt.CINVNO = @queryVal OR wt.SINVNO = @queryVal";
                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@queryVal", queryVal);
                        using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            string sc = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                            decimal es = !reader.IsDBNull(1) ? reader.GetDecimal(1) 
                                : !reader.IsDBNull(2) ? reader.GetDecimal(2) 
                                : 0m;
                            transList.Add((sc, es));
                            if (string.IsNullOrWhiteSpace(depotName) && reader.FieldCount > 3 && !reader.IsDBNull(3))
                            {
                                depotName = reader.GetString(3)?.Trim() ?? string.Empty;
                            }
                        }
                    }
                }

                // Same proportional split and tie-breaking rules as the debit branch.
                if (transList.Count > 0)
                {
                    subcode = transList.First().Subcode;
                    decimal sum1 = 0, sum2 = 0;
                    foreach (var t in transList)
                    {
                        if (t.Subcode == "999999" || string.IsNullOrWhiteSpace(t.Subcode)) sum1 += t.ExclSubt;
                        else sum2 += t.ExclSubt;
                    }
                    decimal total = sum1 + sum2;
                    if (total > 0)
                    {
                        ownShare = Math.Round(row.Subtotal * (sum1 / total), 2, MidpointRounding.AwayFromZero);
                        subsShare = row.Subtotal - ownShare;
                    }
                    else if (subcode == "999999" || string.IsNullOrWhiteSpace(subcode))
                    {
                        ownShare = row.Subtotal;
                        subsShare = 0;
                    }
                    else
                    {
                        ownShare = 0;
                        subsShare = row.Subtotal;
                    }
                }
                else
                {
                    ownShare = row.Subtotal;
                    subsShare = 0;
                }
            } // End else (not MiscLines)
        }

        // Results for TranTypes outside both groups also leave through here, with every value
        // still at its default.
        return (subcode, ownShare, subsShare, miscLines, depotName);
    }
}
