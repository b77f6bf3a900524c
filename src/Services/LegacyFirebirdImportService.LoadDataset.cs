/*
 * Reads a legacy Firebird accounting data set from two database files into one in-memory
 * FbDataset. The masters file is opened first, and its debtor, creditor, ledger-account and
 * cost-centre tables are loaded into collections keyed by code, skipping rows without a code. That
 * connection is closed before the transactions file is opened. From the transactions file, debtor
 * and creditor transactions, line details and open items, plus general-ledger rows, are appended
 * in reader order with no filtering. Every text column is trimmed and NULL numbers and dates get
 * fixed defaults; any open, query or conversion failure propagates and no dataset is returned.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services
{
    public partial class LegacyFirebirdImportService
    {
        /// <summary>
        /// Takes the path of the transactions database and the masters database, builds each
        /// connection through CreateFirebirdConnection, and returns a fully populated dataset. It
        /// runs every query synchronously and holds every row in memory.
        /// </summary>
        private static FbDataset LoadFirebirdDataset(string transPath, string mastersPath)
        {
            // The dataset is filled in place by every block below and returned only after both
            // connections have been disposed.
            var ds = new FbDataset();

            // Read master file (Debtors)
            using (var conn = CreateFirebirdConnection(mastersPath))
            {
                // The masters connection stays open for all four master queries. Each reader is
                // disposed before the next command runs on it.
                conn.Open();
                using (var cmd = new FbCommand("SELECT DEB_CODE, DEB_NAME, DEB_REG_NO, DEB_VAT_NO, DEB_ADDRESS_1, DEB_ADDRESS_2, DEB_ADDRESS_3, DEB_TEL_1, DEB_CREDIT_LIMIT FROM DEBTORS", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // A NULL code reaches here as DBNull.Value, whose ToString gives an empty
                        // string, so NULL and whitespace-only codes both end up empty after Trim.
                        var code = r[0]?.ToString()?.Trim() ?? string.Empty;
                        // Rows without a usable code are dropped because the code is the key of
                        // the master collection. For example, a code of "   " trims to "" and is
                        // skipped.
                        if (string.IsNullOrEmpty(code)) continue;

                        // Joins only the non-blank address lines with ", ", so gaps do not leave
                        // stray separators. For example, lines "A", NULL and "C" give "A, C", and
                        // three blank lines give an empty string.
                        var address = string.Join(", ", new[] { r[4]?.ToString()?.Trim(), r[5]?.ToString()?.Trim(), r[6]?.ToString()?.Trim() }
                                                         .Where(s => !string.IsNullOrWhiteSpace(s)));

                        // Assignment goes through the indexer by trimmed code, not Add. When the
                        // collection is a dictionary, a later row with a repeated code replaces
                        // the earlier one instead of throwing.
                        ds.Debtors[code] = new FbDebtorMaster
                        {
                            Code = code,
                            Name = (r[1]?.ToString() ?? code).Trim(),
                            RegNo = r[2]?.ToString()?.Trim(),
                            VatNo = r[3]?.ToString()?.Trim(),
                            Address = address,
                            Tel = r[7]?.ToString()?.Trim(),
                            CreditLimit = r.IsDBNull(8) ? 0 : Convert.ToDecimal(r[8])
                        };
                    }
                }

                // Creditors master
                using (var cmd = new FbCommand("SELECT CRE_CODE, CRE_NAME, CRE_REG_NO, CRE_VAT_NO, CRE_ADDRESS_1, CRE_ADDRESS_2, CRE_ADDRESS_3, CRE_TEL_1, CRE_CREDIT_LIMIT FROM CREDITORS", conn))
                using (var r = cmd.ExecuteReader())
                {
                    // Mirrors the debtor loop column for column, against the creditor table. A
                    // change to one mapping usually needs the same change in the other.
                    while (r.Read())
                    {
                        // As with debtors, NULL or blank creditor codes trim to empty and the row
                        // is skipped.
                        var code = r[0]?.ToString()?.Trim() ?? string.Empty;
                        if (string.IsNullOrEmpty(code)) continue;

                        var address = string.Join(", ", new[] { r[4]?.ToString()?.Trim(), r[5]?.ToString()?.Trim(), r[6]?.ToString()?.Trim() }
                                                         .Where(s => !string.IsNullOrWhiteSpace(s)));

                        ds.Creditors[code] = new FbCreditorMaster
                        {
                            Code = code,
                            Name = (r[1]?.ToString() ?? code).Trim(),
                            RegNo = r[2]?.ToString()?.Trim(),
                            VatNo = r[3]?.ToString()?.Trim(),
                            Address = address,
                            Tel = r[7]?.ToString()?.Trim(),
                            CreditLimit = r.IsDBNull(8) ? 0 : Convert.ToDecimal(r[8])
                        };
                    }
                }

                // General ledger accounts
                using (var cmd = new FbCommand("SELECT GL_CODE, GL_DESCRIPTION, GL_GROUP, GL_TYPE FROM GENERALLED", conn))
                using (var r = cmd.ExecuteReader())
                {
                    // Ledger accounts are keyed by trimmed GL_CODE in the same way. NULL
                    // description and group become empty strings through DBNull's ToString before
                    // Trim.
                    while (r.Read())
                    {
                        var code = r[0]?.ToString()?.Trim() ?? string.Empty;
                        if (string.IsNullOrEmpty(code)) continue;
                        // When GL_TYPE is NULL, GlType takes a fixed default of 2. Otherwise
                        // Convert.ToInt32 is used, and it throws if the stored value cannot be
                        // converted.
                        ds.GlAccounts[code] = new FbGlMaster
                        {
                            Code = code,
                            Description = (r[1]?.ToString() ?? code).Trim(),
                            Group = (r[2]?.ToString() ?? string.Empty).Trim(),
                            GlType = r.IsDBNull(3) ? 2 : Convert.ToInt32(r[3])
                        };
                    }
                }

                // Costing centers
                using (var cmd = new FbCommand("SELECT COST_CODE, COST_DESC FROM COSTING", conn))
                using (var r = cmd.ExecuteReader())
                {
                    // Cost centres keep only code and description, with blank codes skipped as for
                    // the other masters.
                    while (r.Read())
                    {
                        var code = r[0]?.ToString()?.Trim() ?? string.Empty;
                        if (string.IsNullOrEmpty(code)) continue;
                        ds.CostCenters[code] = new FbCostCenterMaster
                        {
                            Code = code,
                            Description = (r[1]?.ToString() ?? code).Trim()
                        };
                    }
                }
            }

            // Read transaction file
            using (var conn = CreateFirebirdConnection(transPath))
            {
                // The transactions file is read only after the masters connection has been
                // disposed, so the two connections are never open together.
                conn.Open();

                // Debtors transactions
                using (var cmd = new FbCommand("SELECT TRAN_NO, TRAN_TYPE, TRAN_DATE, DEB_CODE, DEB_DEBIT, DEB_CREDIT, DEB_VAT, DEB_BALANCE, PERIOD, PERIOD_COMP, DEB_OUR_REF FROM DEBTCURR", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Transaction rows are appended without a code check, so a row with an
                        // empty TRAN_NO or account code still enters the list. NULL amounts,
                        // periods and dates become 0 or the fixed default date. TranType is
                        // trimmed and upper-cased with the invariant culture, so "inv " and "INV"
                        // both become "INV".
                        ds.DebtorTrans.Add(new FbSubledgerTran
                        {
                            TranNo = (r[0]?.ToString() ?? string.Empty).Trim(),
                            TranType = (r[1]?.ToString() ?? string.Empty).Trim().ToUpperInvariant(),
                            TranDate = r.IsDBNull(2) ? new DateTime(2026,3,1) : Convert.ToDateTime(r[2]),
                            Code = (r[3]?.ToString() ?? string.Empty).Trim(),
                            Debit = r.IsDBNull(4) ? 0 : Convert.ToDecimal(r[4]),
                            Credit = r.IsDBNull(5) ? 0 : Convert.ToDecimal(r[5]),
                            Vat = r.IsDBNull(6) ? 0 : Convert.ToDecimal(r[6]),
                            Balance = r.IsDBNull(7) ? 0 : Convert.ToDecimal(r[7]),
                            Period = r.IsDBNull(8) ? 0 : Convert.ToInt32(r[8]),
                            PeriodComp = r.IsDBNull(9) ? 0 : Convert.ToInt32(r[9]),
                            OrderNo = r[10]?.ToString()?.Trim()
                        });
                    }
                }

                // Debtors details
                using (var cmd = new FbCommand("SELECT AUTO_NR, TRAN_NO, GENLED_CODE, STOCK_DESC, ADD_DESC, QTY, STOCK_UNIT_PRICE, NETT_AMOUNT, VAT_AMOUNT, TOTAL_AMOUNT FROM DEBDETL", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Detail lines are linked to their transaction only by the trimmed TRAN_NO
                        // text; no join is done here. A NULL quantity becomes 1 rather than 0,
                        // while NULL price and amount columns become 0. The stored net, VAT and
                        // total amounts are copied as read and not recomputed from quantity and
                        // price.
                        ds.DebtorDetails.Add(new FbSubledgerDetail
                        {
                            AutoNr = r.IsDBNull(0) ? 0 : Convert.ToInt32(r[0]),
                            TranNo = (r[1]?.ToString() ?? string.Empty).Trim(),
                            GlCode = (r[2]?.ToString() ?? string.Empty).Trim(),
                            StockDesc = r[3]?.ToString()?.Trim(),
                            AddDesc = r[4]?.ToString()?.Trim(),
                            Qty = r.IsDBNull(5) ? 1 : Convert.ToDecimal(r[5]),
                            UnitPrice = r.IsDBNull(6) ? 0 : Convert.ToDecimal(r[6]),
                            NetAmount = r.IsDBNull(7) ? 0 : Convert.ToDecimal(r[7]),
                            VatAmount = r.IsDBNull(8) ? 0 : Convert.ToDecimal(r[8]),
                            TotalAmount = r.IsDBNull(9) ? 0 : Convert.ToDecimal(r[9])
                        });
                    }
                }

                // Debtors open items
                using (var cmd = new FbCommand("SELECT TRAN_NO, TRAN_TYPE, PERIOD, REF_NO, REF_TYPE, REF_PERIOD, DEB_CODE, OI_DEBIT, OI_CREDIT, OI_DATE FROM DEBOI", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // An open item carries both its own transaction number, type and period
                        // and a reference number, type and period. Both type codes are trimmed and
                        // upper-cased so they compare consistently. A NULL OI_DATE falls back to
                        // the same fixed default date used for transactions.
                        ds.DebtorOpenItems.Add(new FbOpenItem
                        {
                            TranNo = (r[0]?.ToString() ?? string.Empty).Trim(),
                            TranType = (r[1]?.ToString() ?? string.Empty).Trim().ToUpperInvariant(),
                            Period = r.IsDBNull(2) ? 0 : Convert.ToInt32(r[2]),
                            RefNo = (r[3]?.ToString() ?? string.Empty).Trim(),
                            RefType = (r[4]?.ToString() ?? string.Empty).Trim().ToUpperInvariant(),
                            RefPeriod = r.IsDBNull(5) ? 0 : Convert.ToInt32(r[5]),
                            Code = (r[6]?.ToString() ?? string.Empty).Trim(),
                            Debit = r.IsDBNull(7) ? 0 : Convert.ToDecimal(r[7]),
                            Credit = r.IsDBNull(8) ? 0 : Convert.ToDecimal(r[8]),
                            Date = r.IsDBNull(9) ? new DateTime(2026,3,1) : Convert.ToDateTime(r[9])
                        });
                    }
                }

                // Creditors transactions
                using (var cmd = new FbCommand("SELECT TRAN_NO, TRAN_TYPE, TRAN_DATE, CRE_CODE, CRE_DEBIT, CRE_CREDIT, CRE_VAT, CRE_BALANCE, PERIOD, PERIOD_COMP, CRE_OUR_REF FROM CRETCURR", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Uses the same FbSubledgerTran shape and defaults as the debtor
                        // transactions, read from the creditor table with CRE_ columns. Debtor and
                        // creditor rows are kept in separate lists.
                        ds.CreditorTrans.Add(new FbSubledgerTran
                        {
                            TranNo = (r[0]?.ToString() ?? string.Empty).Trim(),
                            TranType = (r[1]?.ToString() ?? string.Empty).Trim().ToUpperInvariant(),
                            TranDate = r.IsDBNull(2) ? new DateTime(2026,3,1) : Convert.ToDateTime(r[2]),
                            Code = (r[3]?.ToString() ?? string.Empty).Trim(),
                            Debit = r.IsDBNull(4) ? 0 : Convert.ToDecimal(r[4]),
                            Credit = r.IsDBNull(5) ? 0 : Convert.ToDecimal(r[5]),
                            Vat = r.IsDBNull(6) ? 0 : Convert.ToDecimal(r[6]),
                            Balance = r.IsDBNull(7) ? 0 : Convert.ToDecimal(r[7]),
                            Period = r.IsDBNull(8) ? 0 : Convert.ToInt32(r[8]),
                            PeriodComp = r.IsDBNull(9) ? 0 : Convert.ToInt32(r[9]),
                            OrderNo = r[10]?.ToString()?.Trim()
                        });
                    }
                }

                // Creditors details
                using (var cmd = new FbCommand("SELECT AUTO_NR, TRAN_NO, GENLED_CODE, STOCK_DESC, ADD_DESC, QTY, STOCK_UNIT_PRICE, NETT_AMOUNT, VAT_AMOUNT, TOTAL_AMOUNT FROM CREDETL", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Creditor detail lines follow the debtor detail mapping exactly,
                        // including the default quantity of 1 for NULL.
                        ds.CreditorDetails.Add(new FbSubledgerDetail
                        {
                            AutoNr = r.IsDBNull(0) ? 0 : Convert.ToInt32(r[0]),
                            TranNo = (r[1]?.ToString() ?? string.Empty).Trim(),
                            GlCode = (r[2]?.ToString() ?? string.Empty).Trim(),
                            StockDesc = r[3]?.ToString()?.Trim(),
                            AddDesc = r[4]?.ToString()?.Trim(),
                            Qty = r.IsDBNull(5) ? 1 : Convert.ToDecimal(r[5]),
                            UnitPrice = r.IsDBNull(6) ? 0 : Convert.ToDecimal(r[6]),
                            NetAmount = r.IsDBNull(7) ? 0 : Convert.ToDecimal(r[7]),
                            VatAmount = r.IsDBNull(8) ? 0 : Convert.ToDecimal(r[8]),
                            TotalAmount = r.IsDBNull(9) ? 0 : Convert.ToDecimal(r[9])
                        });
                    }
                }

                // Creditor open items
                using (var cmd = new FbCommand("SELECT TRAN_NO, TRAN_TYPE, PERIOD, REF_NO, REF_TYPE, REF_PERIOD, CRE_CODE, OI_DEBIT, OI_CREDIT, OI_DATE FROM CREOI", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Creditor open items follow the debtor open-item mapping, with the
                        // account code taken from CRE_CODE.
                        ds.CreditorOpenItems.Add(new FbOpenItem
                        {
                            TranNo = (r[0]?.ToString() ?? string.Empty).Trim(),
                            TranType = (r[1]?.ToString() ?? string.Empty).Trim().ToUpperInvariant(),
                            Period = r.IsDBNull(2) ? 0 : Convert.ToInt32(r[2]),
                            RefNo = (r[3]?.ToString() ?? string.Empty).Trim(),
                            RefType = (r[4]?.ToString() ?? string.Empty).Trim().ToUpperInvariant(),
                            RefPeriod = r.IsDBNull(5) ? 0 : Convert.ToInt32(r[5]),
                            Code = (r[6]?.ToString() ?? string.Empty).Trim(),
                            Debit = r.IsDBNull(7) ? 0 : Convert.ToDecimal(r[7]),
                            Credit = r.IsDBNull(8) ? 0 : Convert.ToDecimal(r[8]),
                            Date = r.IsDBNull(9) ? new DateTime(2026,3,1) : Convert.ToDateTime(r[9])
                        });
                    }
                }

                // General ledger rows (GENTCURR)
                using (var cmd = new FbCommand("SELECT AUTO_NR, GL_CODE, GL_TYPE, GL_TRAN_NO, GL_DESC, GL_PERIOD, GL_TDATE, GL_DEBIT, GL_CREDIT, REF_ACCOUNT, COST_CODE, GL_RECON, RECON_PERIOD FROM GENTCURR", conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // GL_TYPE is read into TranType here as an upper-cased string, not into
                        // the integer GlType used for accounts. RefAccount and CostCode become
                        // empty strings rather than null when the column is NULL. IsReconciled is
                        // true only for a trimmed, case-insensitive "Y": "y " gives true, while
                        // "N", NULL or "YES" give false.
                        ds.GlRows.Add(new FbGlRow
                        {
                            AutoNr = r.IsDBNull(0) ? 0 : Convert.ToInt32(r[0]),
                            GlCode = (r[1]?.ToString() ?? string.Empty).Trim(),
                            TranType = (r[2]?.ToString() ?? string.Empty).Trim().ToUpperInvariant(),
                            TranNo = (r[3]?.ToString() ?? string.Empty).Trim(),
                            Desc = (r[4]?.ToString() ?? string.Empty).Trim(),
                            Period = r.IsDBNull(5) ? 0 : Convert.ToInt32(r[5]),
                            TranDate = r.IsDBNull(6) ? new DateTime(2026,3,1) : Convert.ToDateTime(r[6]),
                            Debit = r.IsDBNull(7) ? 0 : Convert.ToDecimal(r[7]),
                            Credit = r.IsDBNull(8) ? 0 : Convert.ToDecimal(r[8]),
                            RefAccount = r[9]?.ToString()?.Trim(),
                            CostCode = r[10]?.ToString()?.Trim(),
                            IsReconciled = string.Equals(r[11]?.ToString()?.Trim(), "Y", StringComparison.OrdinalIgnoreCase),
                            ReconPeriod = r.IsDBNull(12) ? 0 : Convert.ToInt32(r[12])
                        });
                    }
                }
            }

            // Reached only if every query and conversion succeeded. An exception earlier leaves
            // the using blocks to close the connections and no partial dataset escapes.
            return ds;
        }
    }
}
