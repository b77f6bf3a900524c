/*
 * Imports credit note rows read from MySQL as posted journal entries in Postgres, then links them
 * to the invoices they credit. ProcessCreditNoteRowsAsync groups rows by transaction type, number
 * and account code, and handles each group in its own Postgres transaction. For each group it
 * checks for an earlier import, resolves the customer or supplier, totals gross, VAT and fleet
 * shares per row, and builds the control, revenue or cost, misc and VAT lines. It then saves the
 * journal, allocates it to linked invoices and writes a status back to each MySQL row.
 * FindTargetInvoiceControlLineAsync picks the invoice line, skipping lines that
 * IsCreditNoteJournalLineAsync classes as credit notes, and
 * EnsureInvoiceCapacityForCreditNoteAsync releases earlier allocations on that line and collects
 * the displaced payments for resyncing. On failure the group is rolled back, and the change
 * tracker, the passed customer and supplier lists and the misc account cache are returned to their
 * state before the group.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Npgsql;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Logistics;

public partial class LogisticsImportService
{
    
    // Import grouped credit note rows as journal entries and mark them in MySQL
    public async Task ProcessCreditNoteRowsAsync(
        string connStr, 
        List<AuditTransRow> creditNoteRows, 
        Func<int, FinancialPeriod?> getPeriodForTranPeriod,
        ChartOfAccount debtorsAcc,
        ChartOfAccount creditorsAcc,
        ChartOfAccount vatOutputAcc,
        ChartOfAccount vatInputAcc,
        ChartOfAccount ownFleetLoadsRevenueAcc,
        ChartOfAccount subsFleetLoadsRevenueAcc,
        ChartOfAccount subsFleetLoadsCosAcc,
        ChartOfAccount ownFleetFuelCosAcc,
        ChartOfAccount subsFleetFuelCosAcc,
        ChartOfAccount subsFleetFuelRevenueAcc,
        ChartOfAccount ownFleetWashbayCosAcc,
        ChartOfAccount subsFleetWashbayCosAcc,
        ChartOfAccount subsFleetWashbayRevenueAcc,
        List<CustomerAccount> customers,
        List<SupplierAccount> suppliers,
        Dictionary<string, ChartOfAccount> miscAccountCache,
        CancellationToken cancellationToken)
    {
        // Rows are grouped so that each journal covers one transaction type, number and account
        // code, compared trimmed and case-insensitively. A row with type "dc", number " cn12 " and
        // account "abc" gets the key "DC_CN12_ABC". A row with a blank number gets a key of its
        // own from its AutoNo, so unnumbered rows are never merged with one another.
        var groupedRows = creditNoteRows.GroupBy(r => {
            var key = r.TranNo?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key)) return $"EMPTY_{r.AutoNo}";
            var groupAccountCode = r.AccountCode?.Trim() ?? string.Empty;
            return $"{r.TranType.ToUpperInvariant()}_{key.ToUpperInvariant()}_{groupAccountCode.ToUpperInvariant()}";
        });

        foreach (var group in groupedRows)
        {
            // The first row of a group supplies the type, number, account code, date, period,
            // SystemType and Reason used for the whole journal. The other rows contribute only
            // amounts, depot names, misc lines and invoice links.
            var first = group.First();
            var tranType = first.TranType.ToUpperInvariant();
            var tranNo = first.TranNo.Trim();
            var accountCode = first.AccountCode?.Trim() ?? string.Empty;
            var tranDate = first.TranDate;
            
            var rows = group.ToList();

            // Each group runs in its own Postgres transaction, so a failing group is rolled back
            // alone while groups already committed stay committed.
            using var pgTx = await _context.Database.BeginTransactionAsync(cancellationToken);
            var newlyCreatedAccCodes = new List<string>();
            // The list sizes are taken before any party lookup. The catch block removes every
            // entry beyond these counts, so entries appended while the failed group ran do not
            // outlive it.
            int customerCount = customers.Count, supplierCount = suppliers.Count;
            try
            {
                // The reference check makes the import idempotent. A credit note already
                // journalled is only re-marked in MySQL and never posted twice. Only a journal of
                // this group's own side and account counts: a customer note's credit on debtors or
                // a supplier note's debit on creditors, for the party that the account code names
                // as the account lookup matches it. Another account's note or an invoice under the
                // same number is not this one.
                bool isCustNote = tranType == "DC";
                // With no control account the id is null and the check matches nothing; the branch
                // below then throws for the missing account.
                Guid? controlAccId = isCustNote ? debtorsAcc?.AccountId : creditorsAcc?.AccountId;
                // Codes are upper-cased on both sides, so the match ignores case. Account code
                // "abc" becomes "ABC" and matches a party named "Name (ABC)", one named "abc" or
                // one whose registration number is "ABC". A line with no party matches only when
                // the code is empty.
                string code = accountCode.ToUpper(), codeMark = "(" + code + ")";
                var existingEntry = await _context.JournalEntries.AnyAsync(j => j.Reference == tranNo && j.Lines.Any(l => l.AccountId == controlAccId && (isCustNote
                    ? l.Credit > 0 && (l.Customer == null ? code == "" : l.Customer.CustomerName.ToUpper().Contains(codeMark) || l.Customer.CustomerName.Trim().ToUpper() == code || l.Customer.RegistrationNumber!.Trim().ToUpper() == code)
                    : l.Debit > 0 && (l.Supplier == null ? code == "" : l.Supplier.SupplierName.ToUpper().Contains(codeMark) || l.Supplier.SupplierName.Trim().ToUpper() == code || l.Supplier.RegistrationNumber!.Trim().ToUpper() == code))), cancellationToken);
                // The duplicate branch commits the otherwise empty transaction and moves to the
                // next group without resolving parties or calculating shares.
                if (existingEntry)
                {
                    _logger.LogWarning("Journal Entry for credit note {TranNo} already exists in Postgres. Marking {Count} rows as exported in MySQL.", tranNo, rows.Count);
                    foreach (var r in rows)
                    {
                        await UpdateMySqlStatusAsync(connStr, r.AutoNo, "Y", "N", "Already imported (idempotency)", cancellationToken);
                    }
                    await pgTx.CommitAsync(cancellationToken);
                    continue;
                }

                CustomerAccount? matchedCust = null;
                SupplierAccount? matchedSupp = null;
                Guid? linkedCustomerAccountId = null;
                Guid? linkedSupplierAccountId = null;

                // Only "DC" is a customer note and any other type is handled as a supplier note. A
                // missing control account is thrown as an error, so the catch block marks every
                // row of the group as failed.
                if (tranType == "DC")
                {
                    if (debtorsAcc == null)
                    {
                        throw new Exception("Debtors Control account (1230) not found in PostgreSQL Chart of Accounts.");
                    }
                    // The customers list is passed in, so the match is shared with later groups.
                    // The matched record is kept for the balance change at the end.
                    matchedCust = await ResolveOrCreateCustomerAccountAsync(connStr, accountCode, customers, cancellationToken);
                    linkedCustomerAccountId = matchedCust?.CustomerAccountId;
                }
                else
                {
                    if (creditorsAcc == null)
                    {
                        throw new Exception("Creditors Control account (2100) not found in PostgreSQL Chart of Accounts.");
                    }
                    matchedSupp = await ResolveOrCreateSupplierAccountAsync(connStr, accountCode, suppliers, cancellationToken);
                    linkedSupplierAccountId = matchedSupp?.SupplierAccountId;
                }

                // The totals are summed over the group's rows and become the journal line amounts:
                // gross on the control line, VAT on the VAT line and the own and subsidiary shares
                // on the revenue or cost lines.
                decimal totalGross = 0;
                decimal totalVat = 0;
                decimal totalOwnShare = 0;
                decimal totalSubsShare = 0;
                // Misc lines carry their own GL account and amount, and replace the share lines
                // when the first row is SystemType 6.
                var miscLineItems = new List<(ChartOfAccount gl, decimal amount, string description)>();
                // Gross per row, keyed by AutoNo, lets each row's linked invoice receive at most
                // that row's part of the credit note during allocation.
                var rowGrossAmounts = new Dictionary<int, decimal>();

                // The first non-blank depot name among the rows replaces the journal description
                // and the narrations when the first row is SystemType 7.
                string firstDepotName = string.Empty;

                foreach (var row in rows)
                {
                    // Shares are calculated for every row before any filtering, so a depot name is
                    // captured even from rows that are left out below.
                    var shares = await CalculateRowSharesAsync(connStr, row, cancellationToken);
                    var ownShare = shares.OwnInvoicedSubtotal;
                    var subsShare = shares.SubsidiariesSubtotal;
                    var miscLines = shares.MiscLines;
                    
                    if (string.IsNullOrWhiteSpace(firstDepotName) && !string.IsNullOrWhiteSpace(shares.DepotName))
                    {
                        firstDepotName = shares.DepotName;
                    }
                    
                    // A customer note row of SystemType 2 or 7 with no subsidiary share is left
                    // out. Its gross is recorded as 0, so it adds nothing to the totals and is
                    // skipped during invoice allocation. If every row is left out, the total stays
                    // 0 and the group is marked as ignored below.
                    if (tranType == "DC" && (row.SystemType == 2 || row.SystemType == 7))
                    {
                        if (subsShare == 0)
                        {
                            _logger.LogInformation("Ignoring Own Fleet customer credit note line {TranNo} (SystemType {SysType}).", row.TranNo, row.SystemType);
                            rowGrossAmounts[row.AutoNo] = 0m;
                            continue;
                        }
                    }
                    
                    decimal vat = row.VatAmount;
                    decimal gross;
                    if (tranType == "DC")
                    {
                        // Customer notes prefer the credit amount, then the debit amount, then
                        // subtotal plus VAT. With both amounts 0, a subtotal of 100 and VAT of 15,
                        // gross is 115.
                        gross = row.CreditAmount > 0 ? row.CreditAmount : (row.DebitAmount > 0 ? row.DebitAmount : (row.Subtotal + row.VatAmount));
                        // When a SystemType 2 or 7 customer row is split between own and
                        // subsidiary shares, only the subsidiary part is posted. A subtotal of
                        // 100, a subsidiary share of 40 and VAT of 15 give a ratio of 0.4, VAT of
                        // 6.00 and gross of 46. The own share is zeroed, so it adds nothing to the
                        // own-share total.
                        if ((row.SystemType == 2 || row.SystemType == 7) && ownShare > 0 && subsShare > 0)
                        {
                            var subsRatio = subsShare / row.Subtotal;
                            vat = Math.Round(row.VatAmount * subsRatio, 2, MidpointRounding.AwayFromZero);
                            gross = subsShare + vat;
                            ownShare = 0;
                        }
                    }
                    else
                    {
                        // Supplier notes check the debit amount before the credit amount, which is
                        // the reverse of the customer order.
                        gross = row.DebitAmount > 0 ? row.DebitAmount : (row.CreditAmount > 0 ? row.CreditAmount : (row.Subtotal + row.VatAmount));
                    }

                    // Totals and per-row gross are taken after the split above, so the control
                    // line, the VAT line and the allocations all use the reduced figures.
                    rowGrossAmounts[row.AutoNo] = gross;
                    totalGross += gross;
                    totalVat += vat;
                    totalOwnShare += ownShare;
                    totalSubsShare += subsShare;
                    
                    // Misc lines are taken only from SystemType 6 rows. Their GL accounts are
                    // resolved with the customer flag, and newlyCreatedAccCodes is passed along so
                    // the catch block can evict the group's codes from the shared cache.
                    if (row.SystemType == 6)
                    {
                        foreach (var mLine in miscLines)
                        {
                            var gl = await ResolveOrCreateMiscGLAccountAsync(connStr, mLine.GlAccount, mLine.Description, tranType == "DC", miscAccountCache, newlyCreatedAccCodes, cancellationToken);
                            miscLineItems.Add((gl, mLine.Subtotal, string.IsNullOrWhiteSpace(mLine.Description) ? row.Reason : mLine.Description));
                        }
                    }
                }

                // A group whose gross sums to zero or less produces no journal. Its rows are still
                // marked in MySQL with an ignored message, and the transaction is committed.
                if (totalGross <= 0)
                {
                    _logger.LogWarning("Credit note {TranNo} has zero total gross amount. Marking as exported in MySQL.", tranNo);
                    foreach (var row in rows)
                    {
                        await UpdateMySqlStatusAsync(connStr, row.AutoNo, "Y", "N", "Ignored (Zero Gross / Own Fleet)", cancellationToken);
                    }
                    await pgTx.CommitAsync(cancellationToken);
                    continue;
                }

                // SystemType selects the module label. Values 1, 2 and 6 have their own labels,
                // and every other value is labelled as washbay.
                string moduleName = first.SystemType == 1 ? "Logistics" : (first.SystemType == 2 ? "Logistics Fuel" : (first.SystemType == 6 ? "Logistics Misc" : "Logistics Washbay"));
                string journalDesc;
                // For SystemType 7 with a depot name, the description is the depot name and the
                // number, for example "Depot A - CN12". Otherwise it names the module and the
                // side.
                if (first.SystemType == 7 && !string.IsNullOrWhiteSpace(firstDepotName))
                {
                    journalDesc = firstDepotName + " - " + tranNo;
                }
                else
                {
                    journalDesc = tranType == "DC" ? $"{moduleName} Customer Credit Note Import - {tranNo}" : $"{moduleName} Supplier Credit Note Import - {tranNo}";
                }

                // The MySQL period number is mapped to a financial period through the caller's
                // lookup.
                var period = getPeriodForTranPeriod(first.TranPeriod);
                if (period == null)
                {
                    _logger.LogError("Corresponding financial period for {TranPeriod} not found in PostgreSQL for credit note {TranNo}.", first.TranPeriod, tranNo);
                    // Without a period the group is skipped: no journal is added and no MySQL
                    // status is written. The using declaration disposes the uncommitted
                    // transaction when the iteration ends.
                    continue;
                }

                // The journal is created as already posted, dated by the first row's transaction
                // date and referenced by the credit note number, which is what the duplicate check
                // above searches for.
                var journal = new JournalEntry
                {
                    JournalDate = tranDate,
                    Reference = tranNo,
                    Description = journalDesc,
                    FinancialPeriodId = period.FinancialPeriodId,
                    IsPosted = true,
                    CreatedAt = DateTime.UtcNow
                };

                // The control line is kept in a variable because the allocations below are made
                // from it and update its allocated amount.
                JournalLine controlLine;
                if (tranType == "DC")
                {
                    // Customer Credit Note (Credit Debtors, Debit Revenue GL respectively)
                    controlLine = new JournalLine
                    {
                        AccountId = debtorsAcc.AccountId,
                        Debit = 0, 
                        Credit = totalGross, 
                        CustomerAccountId = linkedCustomerAccountId, 
                        Narration = first.SystemType == 7 && !string.IsNullOrWhiteSpace(firstDepotName) ? firstDepotName : (string.IsNullOrWhiteSpace(first.Reason) ? "Customer Credit Note " + tranNo : first.Reason)
                    };
                    // For customer notes, the debtors control line is credited with the full
                    // gross, and the revenue or misc lines and the VAT line are debited.
                    journal.Lines.Add(controlLine);

                    // Misc GL lines are used instead of share lines when the first row is
                    // SystemType 6 and at least one misc line was found. A SystemType 6 group with
                    // no misc lines falls back to the share lines.
                    if (first.SystemType == 6 && miscLineItems.Count > 0)
                    {
                        foreach (var (gl, amt, desc) in miscLineItems)
                        {
                            journal.Lines.Add(new JournalLine
                            {
                                AccountId = gl.AccountId,
                                Debit = amt,
                                Credit = 0,
                                Narration = desc
                            });
                        }
                    }
                    else
                    {
                        if (totalOwnShare > 0)
                        {
                            // Own revenue is debited only for SystemType 1. For any other type no
                            // account is chosen and the own share gets no line.
                            var creditOwnRevenueAcc = first.SystemType == 1 ? ownFleetLoadsRevenueAcc : null;
                            if (creditOwnRevenueAcc != null)
                            {
                                journal.Lines.Add(new JournalLine
                                {
                                    AccountId = creditOwnRevenueAcc.AccountId,
                                    Debit = totalOwnShare,
                                    Credit = 0,
                                    Narration = first.SystemType == 7 && !string.IsNullOrWhiteSpace(firstDepotName) ? firstDepotName : (string.IsNullOrWhiteSpace(first.Reason) ? "Own Fleet Revenue adjustment on " + tranNo : first.Reason)
                                });
                            }
                        }

                        if (totalSubsShare > 0)
                        {
                            // The subsidiary revenue account follows SystemType: 1 uses
                            // subsFleetLoadsRevenueAcc, 2 uses subsFleetFuelRevenueAcc, and any
                            // other value uses subsFleetWashbayRevenueAcc. A null account means no
                            // line is added.
                            var creditSubsRevenueAcc = first.SystemType == 1 ? subsFleetLoadsRevenueAcc : (first.SystemType == 2 ? subsFleetFuelRevenueAcc : subsFleetWashbayRevenueAcc);
                            if (creditSubsRevenueAcc != null)
                            {
                                journal.Lines.Add(new JournalLine
                                {
                                    AccountId = creditSubsRevenueAcc.AccountId,
                                    Debit = totalSubsShare,
                                    Credit = 0,
                                    Narration = first.SystemType == 7 && !string.IsNullOrWhiteSpace(firstDepotName) ? firstDepotName : (string.IsNullOrWhiteSpace(first.Reason) ? "Subs Fleet Revenue adjustment on " + tranNo : first.Reason)
                                });
                            }
                        }
                    }

                    // VAT on a customer note is debited to the output VAT account.
                    if (totalVat > 0)
                    {
                        journal.Lines.Add(new JournalLine
                        {
                            AccountId = vatOutputAcc.AccountId,
                            Debit = totalVat,
                            Credit = 0,
                            Narration = "VAT adjustment on " + tranNo
                        });
                    }
                }
                else
                {
                    // Supplier Credit Note (Debit Creditors, Credit COS/Expense GL respectively)
                    controlLine = new JournalLine
                    {
                        AccountId = creditorsAcc.AccountId,
                        Debit = totalGross, 
                        Credit = 0, 
                        SupplierAccountId = linkedSupplierAccountId, 
                        Narration = first.SystemType == 7 && !string.IsNullOrWhiteSpace(firstDepotName) ? firstDepotName : (string.IsNullOrWhiteSpace(first.Reason) ? "Supplier Credit Note " + tranNo : first.Reason)
                    };
                    // For supplier notes the sides are swapped. The creditors control line is
                    // debited with the gross, and the cost, misc and input VAT lines are credited.
                    journal.Lines.Add(controlLine);

                    if (first.SystemType == 6 && miscLineItems.Count > 0)
                    {
                        foreach (var (gl, amt, desc) in miscLineItems)
                        {
                            journal.Lines.Add(new JournalLine
                            {
                                AccountId = gl.AccountId,
                                Debit = 0,
                                Credit = amt,
                                Narration = desc
                            });
                        }
                    }
                    else
                    {
                        if (totalOwnShare > 0)
                        {
                            // SystemType 2 uses ownFleetFuelCosAcc and SystemType 7 uses
                            // ownFleetWashbayCosAcc. Every other type gets no own cost line.
                            var creditOwnCosAcc = first.SystemType == 2 ? ownFleetFuelCosAcc : (first.SystemType == 7 ? ownFleetWashbayCosAcc : null);
                            if (creditOwnCosAcc != null)
                            {
                                journal.Lines.Add(new JournalLine
                                {
                                    AccountId = creditOwnCosAcc.AccountId,
                                    Debit = 0,
                                    Credit = totalOwnShare,
                                    Narration = first.SystemType == 7 && !string.IsNullOrWhiteSpace(firstDepotName) ? firstDepotName : (string.IsNullOrWhiteSpace(first.Reason) ? "Own Fleet COS adjustment on " + tranNo : first.Reason)
                                });
                            }
                        }

                        if (totalSubsShare > 0)
                        {
                            // Subsidiary cost follows the same mapping as subsidiary revenue: 1
                            // for loads, 2 for fuel, and any other value for washbay.
                            var creditSubsCosAcc = first.SystemType == 1 ? subsFleetLoadsCosAcc : (first.SystemType == 2 ? subsFleetFuelCosAcc : subsFleetWashbayCosAcc);
                            if (creditSubsCosAcc != null)
                            {
                                journal.Lines.Add(new JournalLine
                                {
                                    AccountId = creditSubsCosAcc.AccountId,
                                    Debit = 0,
                                    Credit = totalSubsShare,
                                    Narration = first.SystemType == 7 && !string.IsNullOrWhiteSpace(firstDepotName) ? firstDepotName : (string.IsNullOrWhiteSpace(first.Reason) ? "Subs Fleet COS adjustment on " + tranNo : first.Reason)
                                });
                            }
                        }
                    }

                    // VAT on a supplier note is credited to the input VAT account.
                    if (totalVat > 0)
                    {
                        journal.Lines.Add(new JournalLine
                        {
                            AccountId = vatInputAcc.AccountId,
                            Debit = 0,
                            Credit = totalVat,
                            Narration = "VAT adjustment on " + tranNo
                        });
                    }
                }

                _context.JournalEntries.Add(journal);
                // The journal is saved inside pgTx before allocation, because allocation records
                // refer to controlLine's JournalLineId and the invoice lookups query the database.
                await _context.SaveChangesAsync(cancellationToken);

                // 8. Sync Sub-ledger allocations (Credit Note linking to Invoices)
                var displacedPayments = new Dictionary<Guid, (JournalLine payment, List<(JournalLine line, decimal amount)> allocations)>();
                // Allocation runs only when a party account was linked and the control account
                // exists, since invoice lines are matched by both.
                bool isCustCn = tranType == "DC";
                var partyIdForCn = isCustCn ? linkedCustomerAccountId : linkedSupplierAccountId;
                var controlGlAccForCn = isCustCn ? debtorsAcc : creditorsAcc;

                if (partyIdForCn.HasValue && controlGlAccForCn != null)
                {
                    foreach (var row in rows)
                    {
                        var linkedInvNo = row.LinkedInvNo?.Trim();
                        // Each row is allocated against its own linked invoice with its own gross.
                        // Rows with no link or a zero gross, such as left-out rows, are skipped.
                        var rowAmount = rowGrossAmounts.TryGetValue(row.AutoNo, out var val) ? val : 0m;
                        if (string.IsNullOrWhiteSpace(linkedInvNo) || rowAmount <= 0) continue;

                        // The target is the earliest line that is not a credit note, on the same
                        // control account and for the same party, whose journal reference equals
                        // the linked invoice number.
                        var targetLine = await FindTargetInvoiceControlLineAsync(linkedInvNo, isCustCn, partyIdForCn.Value, controlGlAccForCn.AccountId, cancellationToken);
                        if (targetLine != null)
                        {
                            // The credit note's remaining amount is its control amount less what
                            // earlier rows already allocated. A gross of 100 with 30 allocated
                            // leaves 70, so a row of 46 needs all 46.
                            decimal cnTotal = isCustCn ? controlLine.Credit : controlLine.Debit;
                            decimal cnRem = Math.Max(0, cnTotal - controlLine.AllocatedAmount);
                            
                            decimal needed = Math.Min(rowAmount, cnRem);
                            // Amounts of half a cent or less count as nothing, both here and for
                            // the final allocation.
                            if (needed > 0.005m)
                            {
                                // Room is freed on the invoice before allocating, by releasing
                                // earlier allocations on it. Payments released this way are
                                // collected in displacedPayments and resynced after the loop.
                                await EnsureInvoiceCapacityForCreditNoteAsync(targetLine, needed, isCustCn, tranNo, displacedPayments, null, cancellationToken);

                                decimal invTotals = isCustCn ? targetLine.Debit : targetLine.Credit;
                                decimal invNeeded = Math.Max(0, invTotals - targetLine.AllocatedAmount);
                                decimal cnRemNow = Math.Max(0, cnTotal - controlLine.AllocatedAmount);
                                // The allocation is the smallest of the row's gross, the invoice's
                                // open amount and the note's remaining amount, recomputed after
                                // room was freed. A row of 46, an invoice debit of 120 with 90
                                // allocated, and 70 left on the note give 30.
                                decimal toAlloc = Math.Min(rowAmount, Math.Min(invNeeded, cnRemNow));
                                
                                if (toAlloc > 0.005m)
                                {
                                    // Two rows linking the same invoice share one allocation
                                    // record, so an existing link between these two lines has its
                                    // amount increased instead of a second record being added.
                                    var existingSubLink = await _context.SubLedgerAllocations
                                        .FirstOrDefaultAsync(a => a.SourceLineId == controlLine.JournalLineId && a.TargetLineId == targetLine.JournalLineId, cancellationToken);
                                    
                                    if (existingSubLink != null)
                                    {
                                        existingSubLink.Amount += toAlloc;
                                    }
                                    else
                                    {
                                        _context.SubLedgerAllocations.Add(new SubLedgerAllocation
                                        {
                                            AllocationId = Guid.NewGuid(),
                                            SourceLineId = controlLine.JournalLineId,
                                            TargetLineId = targetLine.JournalLineId,
                                            Amount = toAlloc,
                                            CustomerAccountId = isCustCn ? partyIdForCn.Value : (Guid?)null,
                                            SupplierAccountId = isCustCn ? (Guid?)null : partyIdForCn.Value,
                                            DateAllocated = tranDate
                                        });
                                    }

                                    // Both lines' allocated amounts rise by the same amount, which
                                    // keeps them in step with the allocation records.
                                    controlLine.AllocatedAmount += toAlloc;
                                    targetLine.AllocatedAmount += toAlloc;

                                    _logger.LogInformation("Allocated {Amount} from {Side} Credit Note {TranNo} to Invoice {InvNo}.", toAlloc, isCustCn ? "Customer" : "Supplier", tranNo, linkedInvNo);
                                }
                            }
                        }
                        else
                        {
                            _logger.LogInformation("Linked invoice {InvNo} for {Side} {AccountCode} not found in financials. Leaving line unallocated on credit note {TranNo}.", linkedInvNo, isCustCn ? "customer" : "supplier", accountCode, tranNo);
                        }
                    }
                    // The allocations are saved, so they are in the database before the displaced
                    // payments are resynced.
                    await _context.SaveChangesAsync(cancellationToken);

                    // Each displaced payment or receipt is handed back with the amounts it lost
                    // per invoice line, once all of the group's rows have been allocated.
                    foreach (var dp in displacedPayments.Values)
                    {
                        await ResyncDisplacedPaymentOrReceiptAsync(connStr, dp.payment, isCustCn, accountCode, debtorsAcc!, creditorsAcc!, dp.allocations, null, cancellationToken);
                    }
                }

                // 9. Negative Balance adjustment for account master records
                if (tranType == "DC" && matchedCust != null)
                {
                    // The party's balance is reduced by the full gross, including rows that found
                    // no invoice to allocate against.
                    matchedCust.CurrentBalance -= totalGross;
                }
                else if (tranType == "CC" && matchedSupp != null)
                {
                    matchedSupp.CurrentBalance -= totalGross;
                }

                // The balance change is saved in the same transaction, and each MySQL row is then
                // marked as imported before the commit.
                await _context.SaveChangesAsync(cancellationToken);

                // Mark all rows in MySQL as imported successfully
                foreach (var row in rows)
                {
                    await UpdateMySqlStatusAsync(connStr, row.AutoNo, "Y", "N", "Imported successfully", cancellationToken);
                }

                // Committing last keeps the journal, the allocations and the balance changes of
                // the group together in one Postgres transaction.
                await pgTx.CommitAsync(cancellationToken);
                _logger.LogInformation("Successfully imported consolidated credit note: {TranNo} with {Count} detail lines, total {TotalGross}.", tranNo, rows.Count, totalGross);
            }
            catch (Exception ex)
            {
                // Rolling back undoes every Postgres write saved inside pgTx for this group,
                // including the journal, the allocations, the released payment allocations and the
                // balance changes.
                await pgTx.RollbackAsync(cancellationToken);
                _logger.LogError(ex, "Failed to import credit note group {TranNo}.", tranNo);

                // Entities this group added are dropped and all others are read back from the
                // database, so what the group saved before the rollback is not saved again by a
                // later group.
                foreach (var entry in _context.ChangeTracker.Entries().ToList())
                {
                    if (entry.State == EntityState.Added)
                    {
                        entry.State = EntityState.Detached;
                    }
                    else
                    {
                        await entry.ReloadAsync(cancellationToken);
                    }
                }

                // Entries appended to the shared lists during this group are removed by trimming
                // back to the counts taken before it began. With no additions the ranges are empty
                // and nothing is removed.
                customers.RemoveRange(customerCount, customers.Count - customerCount);
                suppliers.RemoveRange(supplierCount, suppliers.Count - supplierCount);

                // Misc GL accounts created by this group were rolled back, so their codes are
                // evicted from the cache shared with later groups.
                foreach (var code in newlyCreatedAccCodes)
                {
                    miscAccountCache.Remove(code);
                }

                // The error message is cut to its first 95 characters before it is written to each
                // row.
                var errMsg = ex.Message.Length > 95 ? ex.Message.Substring(0, 95) : ex.Message;
                foreach (var row in rows)
                {
                    // Each row's failure status is written in its own try block. One failed MySQL
                    // update is logged and does not stop the remaining rows or escape the group
                    // loop.
                    try
                    {
                        await UpdateMySqlStatusAsync(connStr, row.AutoNo, "N", "Y", errMsg, cancellationToken);
                    }
                    catch (Exception ex2)
                    {
                        _logger.LogError(ex2, "Failed to update error status in MySQL for AutoNo: {AutoNo}", row.AutoNo);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the invoice control line that a credit note should be allocated to, or null when the
    /// invoice has no matching line that is not a credit note.
    /// </summary>
    private async Task<JournalLine?> FindTargetInvoiceControlLineAsync(string linkedInvNo, bool isCustomer, Guid partyAccountId, Guid controlGlAccountId, CancellationToken cancellationToken)
    {
        // Candidates are lines on the given control account whose journal reference equals the
        // invoice number. Journal is included so the credit note test can read its description.
        var query = _context.JournalLines
            .Include(l => l.Journal)
            .Where(l => l.Journal != null && l.Journal.Reference == linkedInvNo && l.AccountId == controlGlAccountId);

        // A customer invoice debits the debtors account and a supplier invoice credits the
        // creditors account, so the side filter matches invoices and not credit notes posted
        // against them.
        if (isCustomer)
        {
            query = query.Where(l => l.CustomerAccountId == partyAccountId && l.Debit > 0);
        }
        else
        {
            query = query.Where(l => l.SupplierAccountId == partyAccountId && l.Credit > 0);
        }

        // Oldest journal first, so when several journals share the reference, the earliest one
        // that is not a credit note is used.
        var lines = await query.OrderBy(l => l.Journal!.CreatedAt).ToListAsync(cancellationToken);
        if (lines.Count == 0) return null;

        foreach (var line in lines)
        {
            var isCreditNote = await IsCreditNoteJournalLineAsync(line, isCustomer, cancellationToken);
            if (!isCreditNote)
            {
                return line;
            }
        }

        return null;
    }

    /// <summary>
    /// Decides whether a journal line belongs to a credit note or a return, first by its text and
    /// then by linked transaction records.
    /// </summary>
    private async Task<bool> IsCreditNoteJournalLineAsync(JournalLine sourceLine, bool isCustomer, CancellationToken cancellationToken)
    {
        var journalDesc = sourceLine.Journal?.Description ?? string.Empty;
        var lineNarration = sourceLine.Narration ?? string.Empty;

        // The text test ignores case. Journals posted by ProcessCreditNoteRowsAsync carry "Credit
        // Note" in their description, except the SystemType 7 depot form, which falls through to
        // the lookup below.
        if (journalDesc.Contains("Credit Note", StringComparison.OrdinalIgnoreCase) ||
            lineNarration.Contains("Credit Note", StringComparison.OrdinalIgnoreCase) ||
            journalDesc.Contains("Return to Supplier", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Without a text match, a customer line counts only when a CreditNote customer transaction
        // was posted with its journal, and a supplier line only when a ReturnToSupplier
        // transaction was.
        if (isCustomer)
        {
            return await _context.CustomerTransactions.AnyAsync(t => t.PostedJournalId == sourceLine.JournalId && t.DocumentType == SalesDocumentType.CreditNote, cancellationToken);
        }
        else
        {
            return await _context.SupplierTransactions.AnyAsync(t => t.PostedJournalId == sourceLine.JournalId && t.DocumentType == PurchaseDocumentType.ReturnToSupplier, cancellationToken);
        }
    }

    /// <summary>
    /// Frees room on an invoice control line until it can take requiredCreditNoteAmount on top of
    /// what is already allocated, releasing one earlier allocation per pass.
    /// </summary>
    private async Task EnsureInvoiceCapacityForCreditNoteAsync(
        JournalLine targetLine, 
        decimal requiredCreditNoteAmount,
        bool isCustomer,
        string creditNoteRef,
        Dictionary<Guid, (JournalLine payment, List<(JournalLine line, decimal amount)> allocations)> displacedPayments,
        List<string>? logs,
        CancellationToken cancellationToken)
    {
        // Room exists when the invoice total is at least the current allocation plus the
        // requirement. A debit of 100 with 80 allocated and 30 required gives 110, so allocations
        // must be released.
        decimal invoiceTotals = isCustomer ? targetLine.Debit : targetLine.Credit;
        decimal requiredTotal = targetLine.AllocatedAmount + requiredCreditNoteAmount;

        // An invoice that already has room is left untouched.
        if (invoiceTotals >= requiredTotal) return;

        // Each pass recomputes the requirement, reloads the allocations on the invoice, releases
        // the first one it can and starts over. The loop ends when there is room or a pass
        // releases nothing. With the figures above, releasing a receipt of 25 leaves 55 allocated
        // and 85 required, so the loop stops.
        while (true)
        {
            invoiceTotals = isCustomer ? targetLine.Debit : targetLine.Credit;
            requiredTotal = targetLine.AllocatedAmount + requiredCreditNoteAmount;
            if (invoiceTotals >= requiredTotal) break;

            // Allocations are read from the database on every pass, so records removed in earlier
            // passes are no longer seen.
            var subLines = await _context.SubLedgerAllocations
                .Where(a => a.TargetLineId == targetLine.JournalLineId)
                .ToListAsync(cancellationToken);

            bool foundAny = false;

            foreach (var sub in subLines)
            {
                // The source line is loaded with its journal and all of that journal's lines,
                // because releasing a payment reduces the allocated amount of every line in it.
                var sourceLine = await _context.JournalLines.Include(l => l.Journal).ThenInclude(j => j.Lines).FirstOrDefaultAsync(l => l.JournalLineId == sub.SourceLineId, cancellationToken);
                if (sourceLine == null) continue;

                bool isSourceCreditNote = await IsCreditNoteJournalLineAsync(sourceLine, isCustomer, cancellationToken);
                // A source that is not a credit note is treated as a payment or receipt, and its
                // allocation to this invoice is released.
                if (!isSourceCreditNote)
                {
                    // The displaced payment is recorded once per payment line. A repeat release
                    // adds its amount to that payment's entry for the same invoice line, or adds a
                    // new entry.
                    if (displacedPayments.TryGetValue(sourceLine.JournalLineId, out var existing))
                    {
                        var matchingAlloc = existing.allocations.FirstOrDefault(x => x.line.JournalLineId == targetLine.JournalLineId);
                        // A default tuple with a null line means there is no entry for this
                        // invoice yet. Tuples are values, so the entry is removed, increased and
                        // added back instead of being changed in place.
                        if (matchingAlloc.line != null)
                        {
                            existing.allocations.Remove(matchingAlloc);
                            matchingAlloc.amount += sub.Amount;
                            existing.allocations.Add(matchingAlloc);
                        }
                        else
                        {
                            existing.allocations.Add((targetLine, sub.Amount));
                        }
                        
                        displacedPayments[sourceLine.JournalLineId] = existing;
                    }
                    else
                    {
                        displacedPayments[sourceLine.JournalLineId] = (sourceLine, new List<(JournalLine line, decimal amount)> { (targetLine, sub.Amount) });
                    }

                    // The party named on the released allocation has its balance raised by the
                    // released amount.
                    if (isCustomer)
                    {
                        if (sub.CustomerAccountId != null)
                        {
                            var cust = await _context.CustomerAccounts.FirstOrDefaultAsync(c => c.CustomerAccountId == sub.CustomerAccountId, cancellationToken);
                            if (cust != null) cust.CurrentBalance += sub.Amount;
                        }
                    }
                    else
                    {
                        if (sub.SupplierAccountId != null)
                        {
                            var supp = await _context.SupplierAccounts.FirstOrDefaultAsync(s => s.SupplierAccountId == sub.SupplierAccountId, cancellationToken);
                            if (supp != null) supp.CurrentBalance += sub.Amount;
                        }
                    }

                    // Customer and supplier transactions posted with the payment's journal are
                    // both unlinked from it, and their allocated amount is reduced, never below 0.
                    // At 0.001 or less the amount is set to 0 and the last-payment fields are
                    // cleared.
                    var creditTxs = await _context.CustomerTransactions.Where(t => t.PostedJournalId == sourceLine.JournalId).ToListAsync(cancellationToken);
                    foreach (var ctx in creditTxs)
                    {
                        ctx.PostedJournalId = null;
                        ctx.AllocatedAmount = Math.Max(0, ctx.AllocatedAmount - sub.Amount);
                        if (ctx.AllocatedAmount <= 0.001m)
                        {
                            ctx.AllocatedAmount = 0;
                            ctx.LastPaymentDate = null;
                            ctx.LastPaymentAmount = null;
                            ctx.LastPaymentReferenceNumber = null;
                            ctx.LastPaymentJournalNo = null;
                        }
                    }

                    var creditSupTxs = await _context.SupplierTransactions.Where(t => t.PostedJournalId == sourceLine.JournalId).ToListAsync(cancellationToken);
                    foreach (var stx in creditSupTxs)
                    {
                        stx.PostedJournalId = null;
                        stx.AllocatedAmount = Math.Max(0, stx.AllocatedAmount - sub.Amount);
                        if (stx.AllocatedAmount <= 0.001m)
                        {
                            stx.AllocatedAmount = 0;
                            stx.LastPaymentDate = null;
                            stx.LastPaymentAmount = null;
                            stx.LastPaymentReferenceNumber = null;
                            stx.LastPaymentJournalNo = null;
                        }
                    }

                    // Every line of the payment's journal has its allocated amount reduced, never
                    // below 0, and so has the invoice line, which frees its room.
                    foreach (var line in sourceLine.Journal?.Lines ?? Enumerable.Empty<JournalLine>())
                    {
                        line.AllocatedAmount = Math.Max(0, line.AllocatedAmount - sub.Amount);
                    }
                    targetLine.AllocatedAmount = Math.Max(0, targetLine.AllocatedAmount - sub.Amount);

                    // The allocation record is removed and the changes are saved at once, because
                    // the next pass queries the database for allocations on the invoice.
                    _context.SubLedgerAllocations.Remove(sub);

                    await _context.SaveChangesAsync(cancellationToken);
                    foundAny = true;
                    logs?.Add($"• Unallocated {sub.Amount:C} from {(isCustomer ? "Receipt" : "Payment")} {sourceLine.Journal?.Reference} to free up allocation limit for {(isCustomer ? "Credit Note" : "Return")} {creditNoteRef} on Invoice {targetLine.Journal?.Reference}.");
                    // Only one allocation is released per pass, and the loop checks for room again
                    // before releasing another.
                    break;
                }
                else
                {
                    // A credit note source is not released from this invoice. Instead, an
                    // allocation that targets the credit note line itself is looked up and
                    // released, and the line that made that allocation has its balance and
                    // transaction restored.
                    var creditSource = await _context.SubLedgerAllocations.FirstOrDefaultAsync(a => a.TargetLineId == sourceLine.JournalLineId, cancellationToken);
                    if (creditSource != null)
                    {
                        var creditInvoice = await _context.JournalLines.FirstOrDefaultAsync(l => l.JournalLineId == creditSource.SourceLineId, cancellationToken);
                        if (creditInvoice != null)
                        {
                            // The party on that allocation has its balance raised by the released
                            // amount, as in the payment case.
                            _context.SubLedgerAllocations.Remove(creditSource);

                            if (isCustomer)
                            {
                                if (creditSource.CustomerAccountId != null)
                                {
                                    var cust = await _context.CustomerAccounts.FirstOrDefaultAsync(c => c.CustomerAccountId == creditSource.CustomerAccountId, cancellationToken);
                                    if (cust != null) cust.CurrentBalance += creditSource.Amount;
                                }
                            }
                            else
                            {
                                if (creditSource.SupplierAccountId != null)
                                {
                                    var supp = await _context.SupplierAccounts.FirstOrDefaultAsync(s => s.SupplierAccountId == creditSource.SupplierAccountId, cancellationToken);
                                    if (supp != null) supp.CurrentBalance += creditSource.Amount;
                                }
                            }

                            // The transaction to restore depends on the party the source line
                            // carries. A customer line restores the customer transaction posted
                            // with its journal; otherwise a supplier line restores the supplier
                            // transaction.
                            var isCustCN = creditInvoice.CustomerAccountId != null;
                            var isSupCN = creditInvoice.SupplierAccountId != null;

                            if (isCustCN)
                            {
                                var invoiceTx = await _context.CustomerTransactions.FirstOrDefaultAsync(t => t.PostedJournalId == creditInvoice.JournalId, cancellationToken);
                                if (invoiceTx != null)
                                {
                                    invoiceTx.AllocatedAmount = Math.Max(0, invoiceTx.AllocatedAmount - creditSource.Amount);
                                    if (invoiceTx.AllocatedAmount <= 0.001m)
                                    {
                                        invoiceTx.AllocatedAmount = 0;
                                        invoiceTx.LastPaymentDate = null;
                                        invoiceTx.LastPaymentAmount = null;
                                        invoiceTx.LastPaymentReferenceNumber = null;
                                        invoiceTx.LastPaymentJournalNo = null;
                                    }
                                }
                            }
                            else if (isSupCN)
                            {
                                var invoiceTx = await _context.SupplierTransactions.FirstOrDefaultAsync(t => t.PostedJournalId == creditInvoice.JournalId, cancellationToken);
                                if (invoiceTx != null)
                                {
                                    invoiceTx.AllocatedAmount = Math.Max(0, invoiceTx.AllocatedAmount - creditSource.Amount);
                                    if (invoiceTx.AllocatedAmount <= 0.001m)
                                    {
                                        invoiceTx.AllocatedAmount = 0;
                                        invoiceTx.LastPaymentDate = null;
                                        invoiceTx.LastPaymentAmount = null;
                                        invoiceTx.LastPaymentReferenceNumber = null;
                                        invoiceTx.LastPaymentJournalNo = null;
                                    }
                                }
                            }

                            // The source line's allocated amount is reduced, never below 0, and
                            // the removal is saved before the next pass.
                            creditInvoice.AllocatedAmount = Math.Max(0, creditInvoice.AllocatedAmount - creditSource.Amount);

                            await _context.SaveChangesAsync(cancellationToken);
                            foundAny = true;
                            logs?.Add($"• Unallocated {creditSource.Amount:C} from {(isCustCN ? "Credit Note" : "Debit Note")} {creditInvoice.Journal?.Reference} to free up allocation limit for {(isCustomer ? "Credit Note" : "Return")} {creditNoteRef} on Invoice {targetLine.Journal?.Reference}.");
                            break;
                        }
                    }
                }
            }

            // When no allocation could be released the loop stops and the invoice keeps whatever
            // room it has. The caller then allocates only up to that room.
            if (!foundAny) break;
        }
    }
}
