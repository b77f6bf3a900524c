/*
 * Posts payment and receipt rows from the logistics source as balanced ledger journals, one
 * journal per group of rows that share a transaction type, number and account code. Each group
 * runs in its own database transaction: a duplicate check on the journal reference, then the
 * choice of bank or clearance account, then the customer or supplier lookup, then the journal
 * itself, allocations to linked invoices and the balance update. UpdateMySqlStatusAsync is called
 * for every row of the group with the outcome. If a group fails, it is rolled back and the tracked
 * entities and the shared customer and supplier lists are reset, so the next group starts from
 * stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Logistics
{
    public partial class LogisticsImportService
    {
        /// <summary>
        /// Handles each group on its own. An exception inside a group is caught, logged and written
        /// to that group's rows, and the next group is then processed. The customers and suppliers
        /// lists are shared across groups: the resolve calls may add to them, and they are trimmed
        /// back if a group fails. getPeriodForTranPeriod maps a row's TranPeriod to a ledger
        /// period, or returns null when no period matches.
        /// </summary>
        private async Task ImportPaymentReceiptsAsync(
            string connStr,
            List<AuditTransRow> paymentReceiptRows,
            ChartOfAccount? debtorsAcc,
            ChartOfAccount? creditorsAcc,
            ChartOfAccount? configuredBankClearanceAcc,
            Func<int, FinancialPeriod?> getPeriodForTranPeriod,
            List<CustomerAccount> customers,
            List<SupplierAccount> suppliers,
            CancellationToken cancellationToken)
        {
            // The key joins the upper-cased type, number and account code. For example, TranType
            // "de", TranNo " r100 " and AccountCode "c01" give "DE_R100_C01", so split rows of one
            // receipt for one account end up in one group.
            var groups = paymentReceiptRows.GroupBy(r =>
            {
                string tranNo = r.TranNo?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(tranNo))
                {
                    // A row with a blank TranNo is keyed by its AutoNo, so two such rows are never
                    // merged into one journal.
                    return $"EMPTY_{r.AutoNo}";
                }
                string accountCode = r.AccountCode?.Trim() ?? string.Empty;
                return $"{r.TranType.ToUpperInvariant()}_{tranNo.ToUpperInvariant()}_{accountCode.ToUpperInvariant()}";
            });

            foreach (var grp in groups)
            {
                // The header fields come from the first row of the group. FinCode and Reason come
                // from the first row that has a non-blank value, so a blank on the first row does
                // not hide a value on a later row.
                var first = grp.First();
                // These counts mark where the shared lists ended before this group. The failure
                // path removes anything appended after them.
                int customerCount = customers.Count, supplierCount = suppliers.Count;
                // A blank TranNo still needs a reference, because the duplicate check below looks
                // journals up by reference. The reference is built from AutoNo, so each such row
                // keeps a reference of its own. For example, AutoNo 42 gives "AUTO-42".
                string groupTranNo = string.IsNullOrWhiteSpace(first.TranNo?.Trim())
                    ? $"AUTO-{first.AutoNo}"
                    : first.TranNo!.Trim();

                var group = new PaymentReceiptGroup
                {
                    TranType = first.TranType,
                    TranNo = groupTranNo,
                    AccountCode = first.AccountCode?.Trim() ?? string.Empty,
                    SystemType = first.SystemType,
                    TranDate = first.TranDate,
                    TranPeriod = first.TranPeriod,
                    FinCode = grp.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.FinCode))?.FinCode?.Trim() ?? string.Empty,
                    Reason = grp.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Reason))?.Reason?.Trim() ?? string.Empty,
                    Rows = grp.ToList()
                };

                // For receipts ("DE") each row adds its credit amount, falling back to Subtotal
                // when the credit is not positive. For example, rows with credit 100 and with
                // credit 0 and subtotal 50 give a total of 150. Every other type adds the debit
                // amount in the same way.
                if (group.TranType == "DE")
                {
                    group.TotalAmount = grp.Sum(r => r.CreditAmount > 0m ? r.CreditAmount : r.Subtotal);
                }
                else
                {
                    group.TotalAmount = grp.Sum(r => r.DebitAmount > 0m ? r.DebitAmount : r.Subtotal);
                }

                // Each group commits or rolls back on its own, so a failure in one group leaves
                // the journals already posted for other groups in place.
                using (var transaction = await _context.Database.BeginTransactionAsync(cancellationToken))
                {
                    try
                    {
                        string tranRef = group.TranNo;

                        // The journal reference is the duplicate check. A group whose reference is
                        // already posted does not get a second journal, even if it is fed in
                        // again. Only a journal of this group's own side and account counts: a
                        // receipt's credit on debtors or a payment's debit on creditors, for the
                        // party that the account code names as the account lookup matches it. A
                        // payment of another account or type under the same number is not this one.
                        bool isReceipt = group.TranType == "DE";
                        // If the control account for this side was not found, controlAccId is
                        // null. The lookup below can then only match lines that have no account.
                        Guid? controlAccId = isReceipt ? debtorsAcc?.AccountId : creditorsAcc?.AccountId;
                        // Lines are matched to the party in three ways: the party's name contains
                        // "(C01)" for code "C01", the name equals the code, or the registration
                        // number equals the code. A line with no linked party matches only when
                        // the account code is empty.
                        string code = group.AccountCode.ToUpper(), codeMark = "(" + code + ")";
                        var existingJournal = await _context.JournalEntries
                            .Include(j => j.Lines)
                            .FirstOrDefaultAsync(j => j.Reference == tranRef && j.Lines.Any(l => l.AccountId == controlAccId && (isReceipt
                                ? l.Credit > 0m && (l.Customer == null ? code == "" : l.Customer.CustomerName.ToUpper().Contains(codeMark) || l.Customer.CustomerName.Trim().ToUpper() == code || l.Customer.RegistrationNumber!.Trim().ToUpper() == code)
                                : l.Debit > 0m && (l.Supplier == null ? code == "" : l.Supplier.SupplierName.ToUpper().Contains(codeMark) || l.Supplier.SupplierName.Trim().ToUpper() == code || l.Supplier.RegistrationNumber!.Trim().ToUpper() == code))), cancellationToken);

                        if (existingJournal != null)
                        {
                            _logger.LogWarning("Journal Entry for payment/receipt {TranRef} already exists in Postgres. Syncing allocations and marking {Count} rows as exported in MySQL.", tranRef, group.Rows.Count);

                            bool isCustExisting = group.TranType == "DE";
                            // This takes the first line of the found journal on the control
                            // account. It drops the side and party conditions used in the lookup
                            // above.
                            var existingControlLine = existingJournal.Lines.FirstOrDefault(l =>
                                l.AccountId == (isCustExisting ? debtorsAcc?.AccountId : creditorsAcc?.AccountId));

                            if (existingControlLine != null)
                            {
                                // The existing control line is passed on with this group's side
                                // and account code, so allocations are synced even though no new
                                // journal is written.
                                await ResyncDisplacedPaymentOrReceiptAsync(connStr, existingControlLine, isCustExisting, group.AccountCode, debtorsAcc, creditorsAcc, null, null, cancellationToken);
                            }

                            foreach (var row in group.Rows)
                            {
                                // The rows are marked with "Y"/"N" and an "already imported" note
                                // so they are not treated as failures.
                                await UpdateMySqlStatusAsync(connStr, row.AutoNo, "Y", "N", "Already imported (idempotency)", cancellationToken);
                            }

                            await transaction.CommitAsync(cancellationToken);
                            continue;
                        }

                        // A group whose total is zero or less gets no journal. Its rows are still
                        // marked with "Y"/"N", so they are settled rather than left pending.
                        if (group.TotalAmount <= 0m)
                        {
                            _logger.LogWarning("Payment/receipt {TranRef} has zero or negative total amount ({Amount}). Marking as exported.", tranRef, group.TotalAmount);

                            foreach (var row in group.Rows)
                            {
                                await UpdateMySqlStatusAsync(connStr, row.AutoNo, "Y", "N", "Zero or negative amount", cancellationToken);
                            }

                            await transaction.CommitAsync(cancellationToken);
                            continue;
                        }

                        ChartOfAccount? bankAcc = null;
                        string finCode = group.FinCode;

                        // FinCode is compared without regard to case, so "*cl*" or "cl" also
                        // selects the clearance route. The configured clearance account wins over
                        // a chart account numbered "CL" or "*CL*".
                        if (string.Equals(finCode, "*CL*", StringComparison.OrdinalIgnoreCase) || string.Equals(finCode, "CL", StringComparison.OrdinalIgnoreCase))
                        {
                            bankAcc = configuredBankClearanceAcc
                                ?? await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "CL" || a.AccountNumber == "*CL*", cancellationToken);

                            if (bankAcc == null)
                            {
                                // This throw, like the others in the try block, goes to the catch
                                // below. The group is rolled back and its rows get the first 95
                                // characters of the message.
                                throw new Exception("Clearance Account is not specified. The user must specify the Clearance Account (*CL*) in the Financial Import Setup (System Settings -> Logistics GL Mapping -> Financial Import Clearance Account).");
                            }
                        }
                        else if (string.Equals(finCode, "BANK", StringComparison.OrdinalIgnoreCase) || finCode.StartsWith("BANK", StringComparison.OrdinalIgnoreCase))
                        {
                            // Any account that meets one of these conditions qualifies, including
                            // any account flagged as a bank. No ordering is applied, so when
                            // several accounts match, the query does not fix which one is
                            // returned.
                            bankAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a =>
                                a.AccountNumber == finCode ||
                                a.AccountNumber == "1210" ||
                                a.AccountNumber == "BNK001" ||
                                a.AccountName.ToLower().Contains("standard bank") ||
                                a.IsBankAccount, cancellationToken);

                            if (bankAcc == null)
                            {
                                throw new Exception("Operating Bank Account is not configured. Please ensure a valid Bank Account (e.g. 1210 - Standard Bank) exists in the Chart of Accounts.");
                            }
                        }
                        else if (!string.IsNullOrEmpty(finCode))
                        {
                            // Tried in order: an account numbered exactly as the FinCode, then the
                            // configured clearance account, then account "1210" or any bank
                            // account.
                            bankAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == finCode, cancellationToken)
                                ?? configuredBankClearanceAcc
                                ?? await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1210" || a.IsBankAccount, cancellationToken);
                        }
                        else
                        {
                            // With no FinCode, the configured clearance account is used first,
                            // with the same bank fallback as above.
                            bankAcc = configuredBankClearanceAcc
                                ?? await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1210" || a.IsBankAccount, cancellationToken);
                        }

                        // Only the last two branches can reach here with a null account, since the
                        // first two branches throw on their own.
                        if (bankAcc == null)
                        {
                            throw new Exception("Bank/Clearance account not found in PostgreSQL for FINCODE: '" + finCode + "'. Please specify the Clearance Account in the Financial Import Setup.");
                        }

                        CustomerAccount? customer = null;
                        SupplierAccount? supplier = null;
                        Guid? linkedCustomerAccountId = null;
                        Guid? linkedSupplierAccountId = null;

                        if (group.TranType == "DE")
                        {
                            // The control account is checked before the party lookup, so no
                            // customer is resolved or created for a group that cannot be posted.
                            if (debtorsAcc == null)
                            {
                                throw new Exception("Debtors Control account (1230) not found in PostgreSQL Chart of Accounts.");
                            }

                            // The resolve call may return null. In that case the control line
                            // carries no customer and the allocation step below is skipped.
                            customer = await ResolveOrCreateCustomerAccountAsync(connStr, group.AccountCode, customers, cancellationToken);
                            linkedCustomerAccountId = customer?.CustomerAccountId;
                        }
                        else
                        {
                            if (creditorsAcc == null)
                            {
                                throw new Exception("Creditors Control account (2100) not found in PostgreSQL Chart of Accounts.");
                            }

                            supplier = await ResolveOrCreateSupplierAccountAsync(connStr, group.AccountCode, suppliers, cancellationToken);
                            linkedSupplierAccountId = supplier?.SupplierAccountId;
                        }

                        // Any SystemType other than 1, 2 or 6 falls to "Logistics Washbay". For
                        // example, SystemType 3 gives "Logistics Washbay".
                        string sourceLabel = group.SystemType == 1 ? "Logistics"
                            : group.SystemType == 2 ? "Logistics Fuel"
                            : group.SystemType == 6 ? "Logistics Misc"
                            : "Logistics Washbay";

                        string? accountName = group.TranType == "DE" ? customer?.CustomerName : supplier?.SupplierName;
                        string accountLabel;
                        if (!string.IsNullOrWhiteSpace(accountName))
                        {
                            // The code is left out when the name already contains it. Name "North
                            // Yard (C01)" with code "C01" stays as it is, while name "North Yard"
                            // becomes "C01 - North Yard".
                            accountLabel = accountName.Contains(group.AccountCode, StringComparison.OrdinalIgnoreCase)
                                ? accountName
                                : group.AccountCode + " - " + accountName;
                        }
                        else if (!string.IsNullOrWhiteSpace(group.AccountCode))
                        {
                            accountLabel = group.AccountCode;
                        }
                        else
                        {
                            accountLabel = "Unknown Account";
                        }

                        string description = group.TranType == "DE"
                            ? $"{sourceLabel} Customer Payment Import - {accountLabel} - {tranRef}"
                            : $"{sourceLabel} Supplier Payment Import - {accountLabel} - {tranRef}";

                        // The period is looked up before the journal is built. When no period
                        // matches, the group is skipped without a commit: the using block disposes
                        // the transaction, and no status is written for these rows.
                        var period = getPeriodForTranPeriod(group.TranPeriod);
                        if (period == null)
                        {
                            _logger.LogError("Corresponding financial period for {TranPeriod} not found in PostgreSQL for payment/receipt {TranNo}.", group.TranPeriod, tranRef);
                            continue;
                        }

                        // The journal is created as already posted, with the source transaction
                        // date and the group reference used by the duplicate check above.
                        var journal = new JournalEntry
                        {
                            JournalDate = group.TranDate,
                            Reference = tranRef,
                            Description = description,
                            FinancialPeriodId = period.FinancialPeriodId,
                            IsPosted = true,
                            CreatedAt = DateTime.UtcNow
                        };

                        JournalLine bankLine;
                        JournalLine controlLine;

                        // A receipt debits the bank and credits debtors. Every other type credits
                        // the bank and debits creditors. Both lines carry TotalAmount, so the
                        // journal balances. Only the control line is linked to the customer or
                        // supplier.
                        if (group.TranType == "DE")
                        {
                            bankLine = new JournalLine
                            {
                                AccountId = bankAcc.AccountId,
                                Debit = group.TotalAmount,
                                Credit = 0m,
                                Narration = string.IsNullOrWhiteSpace(group.Reason)
                                    ? "Customer Receipt " + group.TranNo + " - " + accountLabel
                                    : group.Reason + " (" + accountLabel + ")"
                            };
                            journal.Lines.Add(bankLine);

                            controlLine = new JournalLine
                            {
                                AccountId = debtorsAcc!.AccountId,
                                Debit = 0m,
                                Credit = group.TotalAmount,
                                CustomerAccountId = linkedCustomerAccountId,
                                Narration = string.IsNullOrWhiteSpace(group.Reason)
                                    ? "Receipt from " + accountLabel
                                    : group.Reason + " (" + accountLabel + ")"
                            };
                            journal.Lines.Add(controlLine);
                        }
                        else
                        {
                            controlLine = new JournalLine
                            {
                                AccountId = creditorsAcc!.AccountId,
                                Debit = group.TotalAmount,
                                Credit = 0m,
                                SupplierAccountId = linkedSupplierAccountId,
                                Narration = string.IsNullOrWhiteSpace(group.Reason)
                                    ? "Supplier Payment " + group.TranNo + " - " + accountLabel
                                    : group.Reason + " (" + accountLabel + ")"
                            };
                            journal.Lines.Add(controlLine);

                            bankLine = new JournalLine
                            {
                                AccountId = bankAcc.AccountId,
                                Debit = 0m,
                                Credit = group.TotalAmount,
                                Narration = string.IsNullOrWhiteSpace(group.Reason)
                                    ? "Payment to " + accountLabel + " - " + group.TranNo
                                    : group.Reason + " (" + accountLabel + ")"
                            };
                            journal.Lines.Add(bankLine);
                        }

                        _context.JournalEntries.Add(journal);
                        // The journal and its lines are saved before any allocation is built,
                        // because the allocations refer to controlLine.JournalLineId.
                        await _context.SaveChangesAsync(cancellationToken);

                        // Allocation runs only when the party was resolved. A type other than "DE"
                        // or "CE" gets a journal but no allocation.
                        if (group.TranType == "DE" && linkedCustomerAccountId.HasValue)
                        {
                            foreach (var row in group.Rows)
                            {
                                string? linkedInvNo = row.LinkedInvNo?.Trim();
                                // A row without a linked invoice number adds to the total but
                                // leaves its share unallocated.
                                if (string.IsNullOrWhiteSpace(linkedInvNo))
                                {
                                    continue;
                                }

                                // Each row uses the same amount rule as the group total, so the
                                // row amounts add up to the control line's credit.
                                decimal rowAmount = row.CreditAmount > 0m ? row.CreditAmount : row.Subtotal;
                                if (rowAmount <= 0m)
                                {
                                    continue;
                                }

                                // Looks for the earliest debit line on debtors for this customer
                                // whose journal reference equals the invoice number or starts with
                                // it plus "-", ignoring case. For example, "INV7" matches "inv7"
                                // and "INV7-2" but not "INV70".
                                var targetLine = await _context.JournalLines
                                    .Include(l => l.Journal)
                                    .Where(l => l.AccountId == debtorsAcc!.AccountId &&
                                                l.CustomerAccountId == linkedCustomerAccountId.Value &&
                                                l.Debit > 0m &&
                                                l.Journal != null &&
                                                (l.Journal.Reference.ToLower() == linkedInvNo.ToLower() ||
                                                 l.Journal.Reference.ToLower().StartsWith(linkedInvNo.ToLower() + "-")))
                                    .OrderBy(l => l.Journal.JournalDate)
                                    .FirstOrDefaultAsync(cancellationToken);

                                if (targetLine == null)
                                {
                                    // Fallback: a customer document with this number that has a
                                    // posted journal, whose debit line on debtors for the same
                                    // customer becomes the target.
                                    var custDoc = await _context.CustomerTransactions.FirstOrDefaultAsync(t =>
                                        t.DocumentNumber.ToLower() == linkedInvNo.ToLower() &&
                                        t.CustomerAccountId == linkedCustomerAccountId.Value &&
                                        t.PostedJournalId.HasValue, cancellationToken);

                                    if (custDoc != null)
                                    {
                                        targetLine = await _context.JournalLines.FirstOrDefaultAsync(l =>
                                            l.JournalId == custDoc.PostedJournalId!.Value &&
                                            l.AccountId == debtorsAcc!.AccountId &&
                                            l.CustomerAccountId == linkedCustomerAccountId.Value &&
                                            l.Debit > 0m, cancellationToken);
                                    }
                                }

                                if (targetLine != null)
                                {
                                    // The allocation is the smallest of the row amount, what is
                                    // still open on the invoice, and what is still open on the
                                    // receipt. For example, with row 300, invoice 500 of which 350
                                    // is allocated (150 open) and receipt 1000 with none
                                    // allocated, 150 is allocated.
                                    decimal targetRemaining = Math.Max(0m, targetLine.Debit - targetLine.AllocatedAmount);
                                    decimal sourceRemaining = Math.Max(0m, controlLine.Credit - controlLine.AllocatedAmount);
                                    decimal allocAmount = Math.Min(rowAmount, Math.Min(targetRemaining, sourceRemaining));

                                    if (allocAmount > 0m)
                                    {
                                        // An allocation already stored for this source and target
                                        // line pair is increased. Otherwise a new allocation is
                                        // added.
                                        var existingAlloc = await _context.SubLedgerAllocations.FirstOrDefaultAsync(a =>
                                            a.SourceLineId == controlLine.JournalLineId &&
                                            a.TargetLineId == targetLine.JournalLineId, cancellationToken);

                                        if (existingAlloc != null)
                                        {
                                            existingAlloc.Amount += allocAmount;
                                        }
                                        else
                                        {
                                            var allocation = new SubLedgerAllocation
                                            {
                                                AllocationId = Guid.NewGuid(),
                                                SourceLineId = controlLine.JournalLineId,
                                                TargetLineId = targetLine.JournalLineId,
                                                Amount = allocAmount,
                                                CustomerAccountId = linkedCustomerAccountId.Value,
                                                DateAllocated = group.TranDate
                                            };
                                            _context.SubLedgerAllocations.Add(allocation);
                                        }

                                        // Raising the receipt line's allocated amount lowers
                                        // sourceRemaining for the rows that follow, so the
                                        // allocations never add up to more than the receipt's
                                        // credit.
                                        controlLine.AllocatedAmount += allocAmount;
                                        targetLine.AllocatedAmount += allocAmount;
                                        _logger.LogInformation("Allocated {Amount} from Receipt {TranNo} to Customer Invoice {InvNo}.", allocAmount, group.TranNo, linkedInvNo);
                                    }
                                }
                                else
                                {
                                    _logger.LogInformation("Linked invoice {InvNo} for customer {CustCode} not found in ledger. Leaving portion unallocated.", linkedInvNo, group.AccountCode);
                                }
                            }

                            // All allocations and allocated amounts for the group are saved
                            // together after the loop.
                            await _context.SaveChangesAsync(cancellationToken);
                        }
                        else if (group.TranType == "CE" && linkedSupplierAccountId.HasValue)
                        {
                            // Mirrors the receipt branch for supplier payments. The row amount
                            // comes from the debit side, and the targets are credit lines on
                            // creditors for the same supplier.
                            foreach (var row in group.Rows)
                            {
                                string? linkedInvNo = row.LinkedInvNo?.Trim();
                                if (string.IsNullOrWhiteSpace(linkedInvNo))
                                {
                                    continue;
                                }

                                decimal rowAmount = row.DebitAmount > 0m ? row.DebitAmount : row.Subtotal;
                                if (rowAmount <= 0m)
                                {
                                    continue;
                                }

                                // Same reference rule as for customers: an exact match or the
                                // invoice number plus "-", ignoring case, earliest journal date
                                // first.
                                var targetLine = await _context.JournalLines
                                    .Include(l => l.Journal)
                                    .Where(l => l.AccountId == creditorsAcc!.AccountId &&
                                                l.SupplierAccountId == linkedSupplierAccountId.Value &&
                                                l.Credit > 0m &&
                                                l.Journal != null &&
                                                (l.Journal.Reference.ToLower() == linkedInvNo.ToLower() ||
                                                 l.Journal.Reference.ToLower().StartsWith(linkedInvNo.ToLower() + "-")))
                                    .OrderBy(l => l.Journal.JournalDate)
                                    .FirstOrDefaultAsync(cancellationToken);

                                if (targetLine == null)
                                {
                                    var suppDoc = await _context.SupplierTransactions.FirstOrDefaultAsync(t =>
                                        t.DocumentNumber.ToLower() == linkedInvNo.ToLower() &&
                                        t.SupplierAccountId == linkedSupplierAccountId.Value &&
                                        t.PostedJournalId.HasValue, cancellationToken);

                                    if (suppDoc != null)
                                    {
                                        targetLine = await _context.JournalLines.FirstOrDefaultAsync(l =>
                                            l.JournalId == suppDoc.PostedJournalId!.Value &&
                                            l.AccountId == creditorsAcc!.AccountId &&
                                            l.SupplierAccountId == linkedSupplierAccountId.Value &&
                                            l.Credit > 0m, cancellationToken);
                                    }
                                }

                                if (targetLine != null)
                                {
                                    decimal targetRemaining = Math.Max(0m, targetLine.Credit - targetLine.AllocatedAmount);
                                    decimal sourceRemaining = Math.Max(0m, controlLine.Debit - controlLine.AllocatedAmount);
                                    // The allocation is capped by the row amount, by the credit
                                    // still open on the supplier invoice, and by the debit still
                                    // open on this payment.
                                    decimal allocAmount = Math.Min(rowAmount, Math.Min(targetRemaining, sourceRemaining));

                                    if (allocAmount > 0m)
                                    {
                                        var existingAlloc = await _context.SubLedgerAllocations.FirstOrDefaultAsync(a =>
                                            a.SourceLineId == controlLine.JournalLineId &&
                                            a.TargetLineId == targetLine.JournalLineId, cancellationToken);

                                        if (existingAlloc != null)
                                        {
                                            existingAlloc.Amount += allocAmount;
                                        }
                                        else
                                        {
                                            var allocation = new SubLedgerAllocation
                                            {
                                                AllocationId = Guid.NewGuid(),
                                                SourceLineId = controlLine.JournalLineId,
                                                TargetLineId = targetLine.JournalLineId,
                                                Amount = allocAmount,
                                                SupplierAccountId = linkedSupplierAccountId.Value,
                                                DateAllocated = group.TranDate
                                            };
                                            _context.SubLedgerAllocations.Add(allocation);
                                        }

                                        controlLine.AllocatedAmount += allocAmount;
                                        targetLine.AllocatedAmount += allocAmount;
                                        _logger.LogInformation("Allocated {Amount} from Payment {TranNo} to Supplier Invoice {InvNo}.", allocAmount, group.TranNo, linkedInvNo);
                                    }
                                }
                                else
                                {
                                    _logger.LogInformation("Linked invoice {InvNo} for supplier {SuppCode} not found in ledger. Leaving portion unallocated.", linkedInvNo, group.AccountCode);
                                }
                            }

                            await _context.SaveChangesAsync(cancellationToken);
                        }

                        // Both sides lower the party balance by the whole total, including any
                        // portion left unallocated. For example, a receipt of 500 takes a customer
                        // balance of 1200 down to 700.
                        if (group.TranType == "DE" && customer != null)
                        {
                            customer.CurrentBalance -= group.TotalAmount;
                            await _context.SaveChangesAsync(cancellationToken);
                        }
                        else if (group.TranType == "CE" && supplier != null)
                        {
                            supplier.CurrentBalance -= group.TotalAmount;
                            await _context.SaveChangesAsync(cancellationToken);
                        }

                        foreach (var row in group.Rows)
                        {
                            // Rows are marked as imported before the commit. A failure after this
                            // point still reaches the catch, which writes the error status over
                            // these rows.
                            await UpdateMySqlStatusAsync(connStr, row.AutoNo, "Y", "N", "Imported successfully", cancellationToken);
                        }

                        await transaction.CommitAsync(cancellationToken);
                        _logger.LogInformation("Successfully imported consolidated payment/receipt: {TranNo} with {Count} split rows, total {TotalAmount}.", group.TranNo, group.Rows.Count, group.TotalAmount);
                    }
                    catch (Exception ex)
                    {
                        // Rolling back removes everything this group saved, including the journal,
                        // the allocations and the balance change.
                        await transaction.RollbackAsync(cancellationToken);

                        // Tracked entities are brought back to the stored state, so later groups
                        // do not build on this group's unsaved or rolled-back changes.
                        foreach (var entry in _context.ChangeTracker.Entries().ToList())
                        {
                            // Entities added during this group are detached rather than reloaded.
                            // They were never stored, so they would otherwise be saved again with
                            // a later group.
                            if (entry.State == EntityState.Added)
                            {
                                entry.State = EntityState.Detached;
                            }
                            else
                            {
                                // Modified and unchanged entities are reloaded from the database,
                                // so changes such as balance or allocated amounts from this group
                                // do not carry into the next group.
                                await entry.ReloadAsync(cancellationToken);
                            }
                        }
                        // Entries appended to the shared lists during this group are dropped. For
                        // example, a list with 10 customers before the group and 11 after loses
                        // its eleventh entry.
                        customers.RemoveRange(customerCount, customers.Count - customerCount);
                        suppliers.RemoveRange(supplierCount, suppliers.Count - supplierCount);

                        _logger.LogError(ex, "Failed to import payment/receipt group {TranNo}.", group.TranNo);

                        // The message is cut to its first 95 characters. A 120-character message
                        // keeps its first 95; a shorter one is kept whole.
                        string errorMsg = ex.Message.Length > 95 ? ex.Message.Substring(0, 95) : ex.Message;

                        foreach (var row in group.Rows)
                        {
                            // Each status update is guarded on its own, so one failed update
                            // neither stops the remaining rows nor escapes the catch block.
                            try
                            {
                                await UpdateMySqlStatusAsync(connStr, row.AutoNo, "N", "Y", errorMsg, cancellationToken);
                            }
                            catch (Exception updateEx)
                            {
                                _logger.LogError(updateEx, "Failed to update error status in MySQL for AutoNo: {AutoNo}", row.AutoNo);
                            }
                        }
                    }
                }
            }
        }
    }
}
