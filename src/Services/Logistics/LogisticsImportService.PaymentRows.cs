/*
 * Reconciles a local payment or receipt journal with the rows that the MySQL audittrans table
 * holds for the same transaction number. FetchPaymentRowsFromMySqlAsync reads those rows, first
 * filtered by account and then unfiltered if nothing matched. ResyncDisplacedPaymentOrReceiptAsync
 * uses the rows to correct the control line total of consolidated imports and to bring sub-ledger
 * allocations in line with the rows' linked invoice numbers. When no rows come back, it
 * re-allocates the caller-supplied displaced targets instead. Both branches adjust AllocatedAmount
 * on the payment line and on the target line together with each allocation change, and save
 * through the shared EF context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Logistics;

public partial class LogisticsImportService
{

    /// <summary>
    /// Returns an empty list for a blank connection string or transaction number, and also when the
    /// connection cannot be opened, which is logged rather than thrown. Errors after the connection
    /// is open, and cancellation, are thrown. Callers cannot tell "no rows" from "connect failed".
    /// </summary>
    protected virtual async Task<List<AuditTransRow>> FetchPaymentRowsFromMySqlAsync(string connStr, string tranNo, string tranType, string? accountCode, CancellationToken cancellationToken)
    {
        // The same list is returned on every path that does not throw, so the early exit and a
        // failed connect both yield it empty.
        var results = new List<AuditTransRow>();
        if (string.IsNullOrWhiteSpace(connStr) || string.IsNullOrWhiteSpace(tranNo))
            return results;

        // The catch filter reads this flag, so only failures raised before OpenAsync completes are
        // logged and swallowed; once it is true, query and read errors propagate.
        var opened = false;
        try
        {
            // Declared inside the try, so the connection is disposed before the catch runs or the
            // list is returned.
            await using var conn = new MySqlConnector.MySqlConnection(connStr);
            await conn.OpenAsync(cancellationToken);
            opened = true;
            // Values are bound as parameters rather than concatenated, and the rows must match
            // both the transaction number and the type exactly.
            string baseQuery = @"
                    SELECT AUTONO, SYSTEMTYPE, TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD,
                           DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, REASON, FINCODE, LINKEDINVNO
                    FROM audittrans
                    WHERE TRANNO = @tranNo AND TRANTYPE = @tranType";
            
            // The account clause is appended under the same blank check that adds the @account
            // parameter below; the two checks must stay identical, or the query will reference a
            // parameter that was never bound.
            if (!string.IsNullOrWhiteSpace(accountCode))
            {
                baseQuery += " AND ACCOUNT = @account";
            }

            await using (var cmd = new MySqlConnector.MySqlCommand(baseQuery, conn))
            {
                cmd.Parameters.AddWithValue("@tranNo", tranNo.Trim());
                cmd.Parameters.AddWithValue("@tranType", tranType.Trim());
                if (!string.IsNullOrWhiteSpace(accountCode))
                {
                    cmd.Parameters.AddWithValue("@account", accountCode.Trim());
                }

                // The braced using block disposes this reader before the fallback command runs on
                // the same connection, which MySqlConnector requires, since it allows one open
                // reader per connection.
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Only ACCOUNT, REASON, FINCODE and LINKEDINVNO are null-checked and mapped to
                    // string.Empty; a NULL in any other column makes the typed getter throw, and
                    // that exception propagates.
                    results.Add(new AuditTransRow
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

            // If no rows were found with the account code, try fetching without the account code
            if (results.Count == 0 && !string.IsNullOrWhiteSpace(accountCode))
            {
                // Same columns and filter as the base query, minus the account clause, so rows for
                // any account are accepted. Example: account C001 has no rows for P100, so every
                // P100 row of that type is returned.
                string fallbackQuery = @"
                        SELECT AUTONO, SYSTEMTYPE, TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD,
                               DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, REASON, FINCODE, LINKEDINVNO
                        FROM audittrans
                        WHERE TRANNO = @tranNo AND TRANTYPE = @tranType";
                
                // Runs only when the account-filtered query came back empty, so results cannot
                // hold rows from both queries.
                await using var cmd = new MySqlConnector.MySqlCommand(fallbackQuery, conn);
                cmd.Parameters.AddWithValue("@tranNo", tranNo.Trim());
                cmd.Parameters.AddWithValue("@tranType", tranType.Trim());

                await using var reader2 = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader2.ReadAsync(cancellationToken))
                {
                    results.Add(new AuditTransRow
                    {
                        AutoNo = reader2.GetInt32("AUTONO"),
                        SystemType = reader2.GetInt32("SYSTEMTYPE"),
                        TranType = reader2.GetString("TRANTYPE"),
                        TranNo = reader2.GetString("TRANNO"),
                        AccountCode = reader2.IsDBNull(reader2.GetOrdinal("ACCOUNT")) ? string.Empty : reader2.GetString("ACCOUNT"),
                        TranDate = reader2.GetDateTime("TRANDATE"),
                        TranPeriod = reader2.GetInt32("TRANPERIOD"),
                        DebitAmount = reader2.GetDecimal("DEBITAMOUNT"),
                        CreditAmount = reader2.GetDecimal("CREDITAMOUNT"),
                        Subtotal = reader2.GetDecimal("SUBTOTAL"),
                        VatAmount = reader2.GetDecimal("VATAMOUNT"),
                        Reason = reader2.IsDBNull(reader2.GetOrdinal("REASON")) ? string.Empty : reader2.GetString("REASON"),
                        FinCode = reader2.IsDBNull(reader2.GetOrdinal("FINCODE")) ? string.Empty : reader2.GetString("FINCODE"),
                        LinkedInvNo = reader2.IsDBNull(reader2.GetOrdinal("LINKEDINVNO")) ? string.Empty : reader2.GetString("LINKEDINVNO")
                    });
                }
            }
        }
        catch (Exception ex) when (!opened && ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not fetch payment/receipt rows from MySQL for {TranNo}.", tranNo);
        }
        return results;
    }

    /// <summary>
    /// Reconciles one payment or receipt control line with MySQL. isCustomer selects the debtors
    /// side, where receipts are credits and invoices are debits, or the creditors side, where the
    /// roles are reversed. When MySQL yields rows, this method removes, shrinks, tops up or creates
    /// allocations; otherwise it re-allocates displacedTargets. Messages are appended to logs when
    /// that list is given.
    /// </summary>
    private async Task ResyncDisplacedPaymentOrReceiptAsync(
        string connStr,
        JournalLine paymentControlLine,
        bool isCustomer,
        string? accountCode,
        ChartOfAccount? debtorsAcc,
        ChartOfAccount? creditorsAcc,
        List<(JournalLine OriginalTarget, decimal Displaced)>? displacedTargets,
        List<string>? logs,
        CancellationToken cancellationToken)
    {
        // Nothing is changed when the control account or the party id for the chosen side is
        // missing.
        var controlGlAcc = isCustomer ? debtorsAcc : creditorsAcc;
        var partyAccountId = isCustomer ? paymentControlLine.CustomerAccountId : paymentControlLine.SupplierAccountId;
        if (controlGlAcc == null || partyAccountId == null)
            return;

        // Load the payment/receipt journal when missing, then fetch related rows from MySQL
        if (paymentControlLine.Journal == null)
        {
            // Reloads the line with its Journal and the journal's Lines, so that the reference,
            // the description and the opposite line are available; if no row is found, the
            // passed-in line is kept.
            paymentControlLine = await _context.JournalLines
                .Include(l => l.Journal).ThenInclude(j => j.Lines)
                .FirstOrDefaultAsync(l => l.JournalLineId == paymentControlLine.JournalLineId, cancellationToken) ?? paymentControlLine;
        }
        var paymentRef = paymentControlLine.Journal?.Reference?.Trim() ?? string.Empty;
        // TRANTYPE codes: DE for customer receipts, CE for supplier payments.
        var expectedTranType = isCustomer ? "DE" : "CE";
        // A blank reference makes the fetch return an empty list, so control passes straight to
        // the displaced-targets fallback.
        var mysqlRows = await FetchPaymentRowsFromMySqlAsync(connStr, paymentRef, expectedTranType, accountCode, cancellationToken);

        // 1. Update the payment totals if it is a generated consolidated payment import
        if (mysqlRows.Count > 0)
        {
            // Each row counts its credit (customer) or debit (supplier) when that is positive, and
            // otherwise its Subtotal. Example: one row with credit 500 and another with credit 0
            // and subtotal 200 give 700.
            decimal mysqlTotal = mysqlRows.Sum(r => isCustomer ? (r.CreditAmount > 0 ? r.CreditAmount : r.Subtotal) : (r.DebitAmount > 0 ? r.DebitAmount : r.Subtotal));
            decimal localTotal = isCustomer ? paymentControlLine.Credit : paymentControlLine.Debit;

            // Differences of one cent or less are ignored, and a journal that could not be loaded
            // is never touched.
            if (mysqlTotal > 0 && Math.Abs(mysqlTotal - localTotal) > 0.01m && paymentControlLine.Journal != null)
            {
                // Only journals whose description contains "Payment Import", in any case, are
                // rewritten; other journals keep their local total.
                if (paymentControlLine.Journal.Description?.Contains("Payment Import", StringComparison.OrdinalIgnoreCase) == true)
                {
                    if (isCustomer)
                        paymentControlLine.Credit = mysqlTotal;
                    else
                        paymentControlLine.Debit = mysqlTotal;

                    // Also update the opposite line in the journal
                    var oppLine = paymentControlLine.Journal.Lines.FirstOrDefault(l => l.JournalLineId != paymentControlLine.JournalLineId);
                    // Only the first other line is set, to the opposite side, which keeps a
                    // two-line journal balanced.
                    if (oppLine != null)
                    {
                        if (isCustomer)
                            oppLine.Debit = mysqlTotal;
                        else
                            oppLine.Credit = mysqlTotal;
                    }

                    // The control line and the opposite line are changed in memory only here; they
                    // are persisted by the later SaveChangesAsync calls.
                    _logger.LogInformation(
                        "Updated consolidated payment/receipt {PaymentRef} total from {OldTotal:N2} to {NewTotal:N2} to match MySQL audittrans.",
                        paymentRef, localTotal, mysqlTotal);
                }
            }
        }

        // 2. Update LinkedInvNo on allocations
        if (mysqlRows.Count > 0)
        {
            // Rows are grouped by trimmed LinkedInvNo, ignoring case, and summed with the same
            // amount rule as the total. Example: "inv1" with 300 and "INV1 " with 200 become a
            // single key worth 500.
            var linkedPerSourceRef = mysqlRows
                .Where(r => !string.IsNullOrWhiteSpace(r.LinkedInvNo))
                .GroupBy(r => r.LinkedInvNo.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.Sum(r => isCustomer ? (r.CreditAmount > 0 ? r.CreditAmount : r.Subtotal) : (r.DebitAmount > 0 ? r.DebitAmount : r.Subtotal)),
                    StringComparer.OrdinalIgnoreCase);

            // Resolve target invoice/GRV lines
            var resolvedTargets = new Dictionary<Guid, (JournalLine Target, string SourceRef, decimal TotalAmount)>();
            foreach (var kvp in linkedPerSourceRef)
            {
                // A reference whose summed amount is zero or negative gets no target and no
                // allocation.
                if (kvp.Value <= 0) continue;
                // A reference that does not resolve to a line is dropped here, so any existing
                // allocation to its invoice is then treated as stale and removed below.
                var target = await FindTargetInvoiceControlLineAsync(kvp.Key, isCustomer, partyAccountId.Value, controlGlAcc.AccountId, cancellationToken);
                if (target != null)
                {
                    // Different references that resolve to the same line have their amounts
                    // summed, and the first reference is kept for messages.
                    if (resolvedTargets.TryGetValue(target.JournalLineId, out var existing))
                        resolvedTargets[target.JournalLineId] = (target, existing.SourceRef, existing.TotalAmount + kvp.Value);
                    else
                        resolvedTargets[target.JournalLineId] = (target, kvp.Key, kvp.Value);
                }
            }

            // Get existing allocations for this payment
            var existingAllocs = await _context.SubLedgerAllocations
                .Include(a => a.TargetLine).ThenInclude(l => l.Journal)
                .Where(a => a.SourceLineId == paymentControlLine.JournalLineId)
                .ToListAsync(cancellationToken);

            // Each existing allocation is either removed, when its target is no longer wanted, or
            // shrunk; increases are left to the top-up pass after the save.
            foreach (var alloc in existingAllocs)
            {
                // If this allocation's target is NOT in our desired target list, remove it
                if (!resolvedTargets.TryGetValue(alloc.TargetLineId, out var desiredInfo))
                {
                    // The removed amount is taken off both running totals, rounded to cents and
                    // floored at zero.
                    if (alloc.TargetLine != null)
                        alloc.TargetLine.AllocatedAmount = Math.Max(0, Math.Round(alloc.TargetLine.AllocatedAmount - alloc.Amount, 2));
                    paymentControlLine.AllocatedAmount = Math.Max(0, Math.Round(paymentControlLine.AllocatedAmount - alloc.Amount, 2));
                    _context.SubLedgerAllocations.Remove(alloc);

                    var sourceRefTxt = alloc.TargetLine?.Journal?.Reference ?? alloc.TargetLineId.ToString();
                    var unallocMsg = $"Unallocated stale allocation of {alloc.Amount:N2} on {paymentRef} from Invoice {sourceRefTxt} (no longer linked in Fleet).";
                    _logger.LogInformation(unallocMsg);
                    logs?.Add(unallocMsg);
                }
                else
                {
                    // If it exists, check if amount has changed
                    var desiredAmt = desiredInfo.TotalAmount;

                    // If new amount is lower, shrink allocation
                    if (alloc.Amount > desiredAmt + 0.005m)
                    {
                        // Shrinks only when the allocation exceeds the desired amount by more than
                        // half a cent. Example: 500 allocated and 300 desired give a shrink of 200
                        // on the allocation and on both lines.
                        var shrinkAmt = Math.Round(alloc.Amount - desiredAmt, 2);
                        alloc.Amount = desiredAmt;
                        if (alloc.TargetLine != null)
                            alloc.TargetLine.AllocatedAmount = Math.Max(0, Math.Round(alloc.TargetLine.AllocatedAmount - shrinkAmt, 2));
                        paymentControlLine.AllocatedAmount = Math.Max(0, Math.Round(paymentControlLine.AllocatedAmount - shrinkAmt, 2));
                    }
                }
            }

            // Persists the removals and shrinks before the top-up pass queries allocations again.
            await _context.SaveChangesAsync(cancellationToken);

            // Create new allocations or top-up existing ones to match MySQL desired
            foreach (var desiredInfo in resolvedTargets.Values)
            {
                var tgtLine = desiredInfo.Target;
                // This is queried per target; each target line appears at most once in
                // resolvedTargets, so an unsaved allocation added earlier in this loop is never
                // looked up again.
                var existingAlloc = await _context.SubLedgerAllocations
                    .FirstOrDefaultAsync(a => a.SourceLineId == paymentControlLine.JournalLineId && a.TargetLineId == tgtLine.JournalLineId, cancellationToken);

                var currentAllocated = existingAlloc?.Amount ?? 0m;
                // Example: desired 500 with 300 already allocated leaves 200 to add; an existing
                // allocation already at or above the desired amount is skipped.
                var toAdd = Math.Max(0, desiredInfo.TotalAmount - currentAllocated);
                if (toAdd <= 0.005m) continue;

                // The addition is capped by the invoice's open balance and by the payment's
                // unallocated amount. Example: invoice 1000 with 900 allocated leaves 100, payment
                // 700 with 650 allocated leaves 50, so a wanted 200 becomes 50.
                var tgtBalance = isCustomer ? tgtLine.Debit : tgtLine.Credit;
                var remainingOnInvoice = Math.Max(0, tgtBalance - tgtLine.AllocatedAmount);
                var remainingOnPayment = isCustomer ? paymentControlLine.Credit : paymentControlLine.Debit;
                var remainingPaymentLeft = Math.Max(0, remainingOnPayment - paymentControlLine.AllocatedAmount);
                var allocAmtToAdd = Math.Min(toAdd, Math.Min(remainingOnInvoice, remainingPaymentLeft));

                if (allocAmtToAdd > 0.005m)
                {
                    if (existingAlloc != null)
                    {
                        existingAlloc.Amount = Math.Round(existingAlloc.Amount + allocAmtToAdd, 2);
                    }
                    else
                    {
                        // The allocation is dated from the payment journal, or at the current UTC
                        // time when no journal is loaded, and only the party id for the active
                        // side is set.
                        _context.SubLedgerAllocations.Add(new SubLedgerAllocation
                        {
                            AllocationId = Guid.NewGuid(),
                            SourceLineId = paymentControlLine.JournalLineId,
                            TargetLineId = tgtLine.JournalLineId,
                            Amount = allocAmtToAdd,
                            CustomerAccountId = isCustomer ? partyAccountId.Value : (Guid?)null,
                            SupplierAccountId = isCustomer ? (Guid?)null : partyAccountId.Value,
                            DateAllocated = paymentControlLine.Journal?.JournalDate ?? DateTime.UtcNow
                        });
                    }
                    // Both totals are updated in memory right away, so the next target in the loop
                    // sees the reduced amount left on the payment.
                    paymentControlLine.AllocatedAmount = Math.Round(paymentControlLine.AllocatedAmount + allocAmtToAdd, 2);
                    tgtLine.AllocatedAmount = Math.Round(tgtLine.AllocatedAmount + allocAmtToAdd, 2);

                    var allocMsg = $"Allocated {allocAmtToAdd:N2} from {(isCustomer ? "Receipt" : "Payment")} {paymentRef} to Invoice {desiredInfo.SourceRef} during credit note re-sync.";
                    _logger.LogInformation(allocMsg);
                    logs?.Add(allocMsg);
                }
            }

            await _context.SaveChangesAsync(cancellationToken);
            // Returning here means the displaced-targets fallback runs only when MySQL produced no
            // rows.
            return;
        }

        // FALLBACK: If no MySQL rows were matched (e.g., test environment without MySQL connection),
        // run the automated logic if targets were supplied.
        if (displacedTargets != null && displacedTargets.Count > 0)
        {
            // Each pair asks to restore up to its displaced amount on the original target, capped
            // by the same invoice and payment limits as the MySQL path.
            foreach (var displaced in displacedTargets)
            {
                var origTarget = displaced.OriginalTarget;
                var dispAmt = displaced.Displaced;
                var tgtBalance = isCustomer ? origTarget.Debit : origTarget.Credit;
                var remainingOnInvoice = Math.Max(0, tgtBalance - origTarget.AllocatedAmount);
                var remainingOnPayment = isCustomer ? paymentControlLine.Credit : paymentControlLine.Debit;
                var remainingPaymentLeft = Math.Max(0, remainingOnPayment - paymentControlLine.AllocatedAmount);

                // Example: 150 displaced, 400 open on the invoice and 100 left on the payment give
                // 100 re-allocated.
                var toRealloc = Math.Min(dispAmt, Math.Min(remainingOnInvoice, remainingPaymentLeft));
                if (toRealloc > 0.005m)
                {
                    var existingAlloc = await _context.SubLedgerAllocations
                        .FirstOrDefaultAsync(a => a.SourceLineId == paymentControlLine.JournalLineId && a.TargetLineId == origTarget.JournalLineId, cancellationToken);

                    if (existingAlloc != null)
                    {
                        existingAlloc.Amount = Math.Round(existingAlloc.Amount + toRealloc, 2);
                    }
                    else
                    {
                        _context.SubLedgerAllocations.Add(new SubLedgerAllocation
                        {
                            AllocationId = Guid.NewGuid(),
                            SourceLineId = paymentControlLine.JournalLineId,
                            TargetLineId = origTarget.JournalLineId,
                            Amount = toRealloc,
                            CustomerAccountId = isCustomer ? partyAccountId.Value : (Guid?)null,
                            SupplierAccountId = isCustomer ? (Guid?)null : partyAccountId.Value,
                            DateAllocated = paymentControlLine.Journal?.JournalDate ?? DateTime.UtcNow
                        });
                    }

                    // The payment total grows as each pair is handled, so later pairs in this loop
                    // can receive less or nothing.
                    paymentControlLine.AllocatedAmount = Math.Round(paymentControlLine.AllocatedAmount + toRealloc, 2);
                    origTarget.AllocatedAmount = Math.Round(origTarget.AllocatedAmount + toRealloc, 2);

                    var jl = origTarget.Journal?.Reference ?? origTarget.JournalLineId.ToString();
                    var msg = $"Re-allocated remaining {toRealloc:N2} of {(isCustomer ? "Receipt" : "Payment")} {paymentRef} to Invoice {jl} after partial Credit Note.";
                    _logger.LogInformation(msg);
                    logs?.Add(msg);
                }
            }

            // All fallback changes are saved together here, once, after the loop.
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Membership ignores case, so "PTY", "Pty" and "pty" all match.
    /// </summary>
    private static readonly HashSet<string> StandardCompanySuffixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "pty", "ltd", "sa", "cc", "inc", "co", "corp", "proprietary", "limited"
    };
}
