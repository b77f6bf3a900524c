/*
 * Merges split customer-receipt and supplier-payment journals, whose references take the form
 * base-company, into one posted voucher per base reference. The method loads every candidate split
 * journal once, groups them by base reference and direction, and handles each group in its own
 * database transaction. Each group builds a new voucher or adds to an existing one, links the
 * voucher's control line to earlier company documents through sub-ledger allocations, deletes the
 * split journals, then commits. A failed group is rolled back, and the shared change tracker is
 * reset so that the next group's saves write none of its pending changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Logistics
{
    public partial class LogisticsImportService
    {
        /// <summary>
        /// Returns how many groups were committed; groups that are skipped or fail add nothing to
        /// the count. It works on the shared _context, so the split journals loaded at the start
        /// stay tracked across every group's transaction.
        /// </summary>
        public async Task<int> ConsolidateSplitPaymentReceiptEntriesAsync(CancellationToken cancellationToken = default)
        {
            // An exception outside any group's own try block, such as during the initial queries,
            // is logged, and the method then returns 0.
            try
            {
                // 1. Fetch all split journals whose description contains Customer Payment or Supplier Payment
                var journalsToImport = await _context.JournalEntries
                    .Include(j => j.Lines)
                    .Where(j => j.Reference.Contains("-") &&
                                (j.Description.Contains("Customer Payment") || j.Description.Contains("Supplier Payment")))
                    .ToListAsync(cancellationToken);

                // With no matching split journals there is nothing to group, so the method returns
                // before any account lookups or transactions.
                if (journalsToImport.Count == 0) return 0;

                // The count logged here is of split journals, not of the groups they will form.
                _logger.LogInformation("Found {Count} split payment/receipt entries to consolidate.", journalsToImport.Count);

                // 2. Resolve Control Accounts
                var debtorsAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230", cancellationToken);
                // Both control accounts are looked up by a fixed account number. If either is
                // missing, only the allocation step for that side is skipped; consolidation and
                // deletion still go ahead.
                var creditorsAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100", cancellationToken);

                // Both name maps are loaded in full without tracking and are used only to build
                // descriptions and narrations. A missing id gives a blank name rather than an
                // error.
                var customerNames = await _context.CustomerAccounts.AsNoTracking().ToDictionaryAsync(c => c.CustomerAccountId, c => c.CustomerName, cancellationToken);
                var supplierNames = await _context.SupplierAccounts.AsNoTracking().ToDictionaryAsync(s => s.SupplierAccountId, s => s.SupplierName, cancellationToken);

                // 3. Group resulting entries by Base Transaction Number (e.g. "697651108")
                var grouped = journalsToImport.GroupBy(j =>
                {
                    // The base is the text before the first dash. A reference that starts with a
                    // dash (dashIdx 0) is kept whole as its own base, for example "-X" stays "-X".
                    int dashIdx = j.Reference.IndexOf('-');
                    string baseTranNo = dashIdx > 0 ? j.Reference.Substring(0, dashIdx).Trim() : j.Reference.Trim();
                    // The direction check ignores case. A description that matches both phrases
                    // counts as a customer group, so "697651108" can form two groups, one for each
                    // direction.
                    bool isCustomer = j.Description.IndexOf("Customer Payment", StringComparison.OrdinalIgnoreCase) >= 0;
                    return (baseTranNo, isCustomer);
                });

                // Incremented only after a group's transaction commits.
                int mergedCount = 0;

                // Each group is independent: a failure in one is rolled back and logged, and the
                // loop goes on to the next group.
                foreach (var group in grouped)
                {
                    // baseTranNo becomes the consolidated voucher's Reference, and isCustomer
                    // picks the debit and credit sides used throughout the group.
                    var (baseTranNo, isCustomer) = group.Key;
                    var splitEntries = group.ToList();

                    // A new transaction per group means the voucher, the allocations and the
                    // deletion of the splits are committed or rolled back together. The using
                    // declaration disposes it at the end of each iteration.
                    using var trans = await _context.Database.BeginTransactionAsync(cancellationToken);
                    try
                    {
                        // Find or construct the consolidated voucher
                        var existingVoucher = await _context.JournalEntries
                            .Include(j => j.Lines)
                            .FirstOrDefaultAsync(j => j.Reference == baseTranNo, cancellationToken);

                        // The date and financial period of the group's first split journal are
                        // used for a new voucher and for every allocation's DateAllocated, even if
                        // later splits carry other dates.
                        var firstJournal = splitEntries.First();
                        var targetDate = firstJournal.JournalDate;
                        var finPeriodId = firstJournal.FinancialPeriodId;

                        // These accumulate across the group's splits. The bank account keeps the
                        // first one found, while the control account and the customer or supplier
                        // id are overwritten by each split that has a matching line, so the last
                        // such split wins.
                        Guid? cashOrBankAccountId = null;
                        Guid? controlAccountId = null;
                        Guid? entityId = null;
                        decimal totalSplitAmount = 0;
                        // Each entry pairs the company text taken from a split's reference with
                        // that split's control-line amount; step 4 uses them to find allocation
                        // targets.
                        var splits = new List<(string CompanyName, decimal Amount)>();

                        foreach (var split in splitEntries)
                        {
                            // Unlike the grouping key, a dash at index 0 still splits here, so
                            // "-ABC" gives company "ABC".
                            int dashIdx = split.Reference.IndexOf('-');
                            // Everything after the first dash is taken, so "697651108-ABC-2" gives
                            // company "ABC-2". A reference with no dash gives an empty company,
                            // and that split is later left out of allocation.
                            string companyName = dashIdx >= 0 ? split.Reference.Substring(dashIdx + 1).Trim() : "";

                            // The sides chosen here must mirror those used when the voucher lines
                            // are built or updated below, because the existing-voucher path finds
                            // its control line by the same sign.
                            if (isCustomer)
                            {
                                // Customer Payment: Credit Customer (Control), Debit Bank (Cash)
                                var customerLine = split.Lines.FirstOrDefault(l => l.Credit > 0 && l.CustomerAccountId.HasValue);
                                // The bank line is simply the first debit line of any account, so
                                // it could be the same line as the customer line if that line also
                                // had a debit.
                                var bankLine = split.Lines.FirstOrDefault(l => l.Debit > 0);

                                // A split with no credit line carrying a customer id adds nothing
                                // to the total or the splits list, yet it is still deleted with
                                // the group at step 5.
                                if (customerLine != null)
                                {
                                    controlAccountId = customerLine.AccountId;
                                    entityId = customerLine.CustomerAccountId;
                                    // Example: splits crediting 300 and 200 give a total of 500,
                                    // which becomes the single bank debit and control credit.
                                    totalSplitAmount += customerLine.Credit;
                                    splits.Add((companyName, customerLine.Credit));
                                }
                                // Only the first bank account found is kept, so splits paid
                                // through different bank accounts are all posted to that one
                                // account.
                                if (bankLine != null && cashOrBankAccountId == null)
                                {
                                    cashOrBankAccountId = bankLine.AccountId;
                                }
                            }
                            else
                            {
                                // Supplier Payment: Debit Supplier (Control), Credit Bank (Cash)
                                var supplierLine = split.Lines.FirstOrDefault(l => l.Debit > 0 && l.SupplierAccountId.HasValue);
                                // Mirrors the customer case with the sides reversed: the supplier
                                // line is a debit and the bank line is the first credit line.
                                var bankLine = split.Lines.FirstOrDefault(l => l.Credit > 0);

                                if (supplierLine != null)
                                {
                                    controlAccountId = supplierLine.AccountId;
                                    entityId = supplierLine.SupplierAccountId;
                                    // The supplier total sums the control-side debits, just as the
                                    // customer total sums credits.
                                    totalSplitAmount += supplierLine.Debit;
                                    splits.Add((companyName, supplierLine.Debit));
                                }
                                // As for customers, only the first bank account found is kept.
                                if (bankLine != null && cashOrBankAccountId == null)
                                {
                                    cashOrBankAccountId = bankLine.AccountId;
                                }
                            }
                        }

                        // Without a positive total, a bank account and a control account, no
                        // balanced voucher can be built. Nothing has been written at this point,
                        // so the group is rolled back and its split journals stay in place.
                        if (totalSplitAmount <= 0 || cashOrBankAccountId == null || controlAccountId == null)
                        {
                            await trans.RollbackAsync(cancellationToken);
                            continue;
                        }

                        JournalEntry consolidatedJournal;
                        JournalLine controlLine;

                        // No journal has exactly the base reference yet, so a new two-line posted
                        // voucher is built; otherwise the existing one is added to.
                        if (existingVoucher == null)
                        {
                            // Determine prefix area
                            string areaPrefix = firstJournal.Description.StartsWith("Logistics Washbay") ? "Logistics Washbay" :
                                               firstJournal.Description.StartsWith("Logistics Fuel") ? "Logistics Fuel" :
                                               firstJournal.Description.StartsWith("Logistics Misc") ? "Logistics Misc" : "Logistics";

                            // TryGetValue sets the out value to null when the id is missing, which
                            // the next null-coalescing step turns back into an empty string.
                            var customerOrSupplierName = string.Empty;
                            if (entityId.HasValue)
                            {
                                if (isCustomer)
                                    customerNames.TryGetValue(entityId.Value, out customerOrSupplierName);
                                else
                                    supplierNames.TryGetValue(entityId.Value, out customerOrSupplierName);
                            }
                            customerOrSupplierName ??= string.Empty;

                            // Example: a customer group "697651108" whose first description starts
                            // with "Logistics Fuel" and whose name is found gives "Logistics Fuel
                            // Customer Payment Import - <name> - 697651108". Without a name, the "
                            // - <name>" part is left out.
                            var consolidatedDescription = isCustomer
                                ? (!string.IsNullOrWhiteSpace(customerOrSupplierName)
                                    ? $"{areaPrefix} Customer Payment Import - {customerOrSupplierName} - {baseTranNo}"
                                    : $"{areaPrefix} Customer Payment Import - {baseTranNo}")
                                : (!string.IsNullOrWhiteSpace(customerOrSupplierName)
                                    ? $"{areaPrefix} Supplier Payment Import - {customerOrSupplierName} - {baseTranNo}"
                                    : $"{areaPrefix} Supplier Payment Import - {baseTranNo}");

                            // The voucher is created already posted, with CreatedAt in UTC, and
                            // uses the first split's date and period.
                            consolidatedJournal = new JournalEntry
                            {
                                Reference = baseTranNo,
                                Description = consolidatedDescription,
                                JournalDate = targetDate,
                                FinancialPeriodId = finPeriodId,
                                IsPosted = true,
                                CreatedAt = DateTime.UtcNow
                            };

                            // Both lines carry the same total, so the voucher balances. Only the
                            // control line records the customer id that the allocation step and
                            // later runs rely on.
                            if (isCustomer)
                            {
                                // Debit the Bank/Cash Account
                                var bankLine = new JournalLine
                                {
                                    AccountId = cashOrBankAccountId.Value,
                                    Debit = totalSplitAmount,
                                    Credit = 0,
                                    Narration = !string.IsNullOrWhiteSpace(customerOrSupplierName)
                                        ? $"Customer Receipt {baseTranNo} - {customerOrSupplierName}"
                                        : $"Customer Payment Receipt {baseTranNo}"
                                };

                                // Credit the Customer Control Account
                                controlLine = new JournalLine
                                {
                                    AccountId = controlAccountId.Value,
                                    Debit = 0,
                                    Credit = totalSplitAmount,
                                    CustomerAccountId = entityId,
                                    Narration = !string.IsNullOrWhiteSpace(customerOrSupplierName)
                                        ? $"Receipt from {customerOrSupplierName} ({baseTranNo})"
                                        : $"Receipt from Customer ({baseTranNo})"
                                };

                                // For customers the bank debit is added before the control credit;
                                // the supplier branch adds them in the opposite order.
                                consolidatedJournal.Lines.Add(bankLine);
                                consolidatedJournal.Lines.Add(controlLine);
                            }
                            else
                            {
                                // Debit the Supplier Control Account
                                controlLine = new JournalLine
                                {
                                    AccountId = controlAccountId.Value,
                                    Debit = totalSplitAmount,
                                    Credit = 0,
                                    SupplierAccountId = entityId,
                                    Narration = !string.IsNullOrWhiteSpace(customerOrSupplierName)
                                        ? $"Supplier Payment {baseTranNo} - {customerOrSupplierName}"
                                        : $"Supplier Payment {baseTranNo}"
                                };

                                // Credit the Bank/Cash Account
                                var bankLine = new JournalLine
                                {
                                    AccountId = cashOrBankAccountId.Value,
                                    Debit = 0,
                                    Credit = totalSplitAmount,
                                    Narration = !string.IsNullOrWhiteSpace(customerOrSupplierName)
                                        ? $"Payment to {customerOrSupplierName} - {baseTranNo}"
                                        : $"Payment via Bank ({baseTranNo})"
                                };

                                // The supplier control line is the debit and is added first,
                                // followed by the bank credit.
                                consolidatedJournal.Lines.Add(controlLine);
                                consolidatedJournal.Lines.Add(bankLine);
                            }

                            // The voucher is saved inside the group transaction before step 4, so
                            // its lines exist in the database when allocations point at the
                            // control line's id.
                            _context.JournalEntries.Add(consolidatedJournal);
                            await _context.SaveChangesAsync(cancellationToken);
                        }
                        else
                        {
                            // When a voucher with this base reference already exists, its lines
                            // are increased rather than a second voucher being created, so
                            // repeated imports of the same base add up on one voucher.
                            consolidatedJournal = existingVoucher;
                            // First throws if the existing voucher has no line for this customer
                            // or supplier on the expected side. The group's catch then rolls back,
                            // and the splits stay in place.
                            controlLine = isCustomer
                                ? consolidatedJournal.Lines.First(l => l.CustomerAccountId == entityId && l.Credit > 0)
                                : consolidatedJournal.Lines.First(l => l.SupplierAccountId == entityId && l.Debit > 0);
                            // The bank line is matched by account and side, so a different bank
                            // account from these splits adds a further line instead of changing
                            // the old one.
                            var existingBankLine = isCustomer
                                ? consolidatedJournal.Lines.FirstOrDefault(l => l.AccountId == cashOrBankAccountId.Value && l.Debit > 0)
                                : consolidatedJournal.Lines.FirstOrDefault(l => l.AccountId == cashOrBankAccountId.Value && l.Credit > 0);
                            // A new bank line starts at zero and gets its amount from the
                            // increments below. Without a customer or supplier name in its
                            // narration, it differs from the lines built for a new voucher.
                            if (existingBankLine == null)
                            {
                                existingBankLine = new JournalLine
                                {
                                    AccountId = cashOrBankAccountId.Value,
                                    Narration = isCustomer ? $"Customer Payment Receipt {baseTranNo}" : $"Payment via Bank ({baseTranNo})"
                                };
                                consolidatedJournal.Lines.Add(existingBankLine);
                            }
                            // The same total goes onto both lines, so the existing voucher stays
                            // balanced. Example: an existing 1000/1000 voucher plus a 500 group
                            // becomes 1500/1500.
                            if (isCustomer)
                            {
                                existingBankLine.Debit += totalSplitAmount;
                                controlLine.Credit += totalSplitAmount;
                            }
                            else
                            {
                                existingBankLine.Credit += totalSplitAmount;
                                controlLine.Debit += totalSplitAmount;
                            }
                        }

                        // 4. Create sub-ledger allocations for each company/subsystem payment split
                        foreach (var split in splits)
                        {
                            // Splits with a blank company, no customer or supplier id, or a
                            // non-positive amount are not allocated, but they still count in the
                            // voucher total.
                            if (string.IsNullOrWhiteSpace(split.CompanyName) || entityId == null || split.Amount <= 0) continue;

                            // The customer side needs the debtors control account. When it is
                            // missing, the supplier branch is not taken either, because that
                            // branch also requires !isCustomer.
                            if (isCustomer && debtorsAcc != null)
                            {
                                // Find seeded debit line on Debtors Control for this company
                                var targetLine = await _context.JournalLines
                                    .Include(l => l.Journal)
                                    .Where(l => l.AccountId == debtorsAcc.AccountId &&
                                                l.CustomerAccountId == entityId.Value &&
                                                l.Debit > 0 &&
                                                l.Journal != null &&
                                                (l.Journal.Reference.ToLower() == split.CompanyName.ToLower() ||
                                                 l.Journal.Reference.ToLower().StartsWith(split.CompanyName.ToLower() + "-")))
                                    .OrderBy(l => l.Journal!.JournalDate)
                                    .FirstOrDefaultAsync(cancellationToken);

                                // Fallback to historical DB transaction record if not found in JournalLines
                                if (targetLine == null)
                                {
                                    // The fallback matches a customer transaction whose document
                                    // number equals the company text, ignoring case, and that has
                                    // been posted. It then uses that posting's debtors debit line
                                    // for the same customer.
                                    var custDoc = await _context.CustomerTransactions
                                        .FirstOrDefaultAsync(t => t.DocumentNumber.ToLower() == split.CompanyName.ToLower() &&
                                                                  t.CustomerAccountId == entityId.Value &&
                                                                  t.PostedJournalId.HasValue, cancellationToken);
                                    if (custDoc != null)
                                    {
                                        // PostedJournalId was required to have a value in the
                                        // query above, so the null-forgiving access is backed by
                                        // that filter.
                                        var histLine = await _context.JournalLines.FirstOrDefaultAsync(l =>
                                            l.JournalId == custDoc.PostedJournalId!.Value &&
                                            l.AccountId == debtorsAcc.AccountId &&
                                            l.CustomerAccountId == entityId.Value &&
                                            l.Debit > 0, cancellationToken);

                                        if (histLine != null)
                                        {
                                            targetLine = histLine;
                                        }
                                    }
                                }

                                if (targetLine != null)
                                {
                                    // Both free balances are floored at zero, so over-allocated
                                    // lines never produce a negative amount.
                                    decimal targetAvailable = Math.Max(0, targetLine.Debit - targetLine.AllocatedAmount);
                                    decimal sourceAvailable = Math.Max(0, controlLine.Credit - controlLine.AllocatedAmount);

                                    // Example: split 500, target debit 800 with 600 already
                                    // allocated (200 free), control credit 1000 with 0 allocated:
                                    // allocAmt = min(500, min(200, 1000)) = 200. The remaining 300
                                    // of the split is not allocated anywhere.
                                    decimal allocAmt = Math.Min(split.Amount, Math.Min(targetAvailable, sourceAvailable));

                                    if (allocAmt > 0)
                                    {
                                        // At most one allocation is made per control line and
                                        // target line pair. If that pair already exists, even with
                                        // a smaller amount, nothing is added, so several splits
                                        // naming the same company allocate only once.
                                        var allocationExists = await _context.SubLedgerAllocations.AnyAsync(a =>
                                            a.SourceLineId == controlLine.JournalLineId &&
                                            a.TargetLineId == targetLine.JournalLineId, cancellationToken);

                                        if (!allocationExists)
                                        {
                                            // The allocation is dated with the first split's date,
                                            // not the current time.
                                            var alloc = new SubLedgerAllocation
                                            {
                                                AllocationId = Guid.NewGuid(),
                                                SourceLineId = controlLine.JournalLineId,
                                                TargetLineId = targetLine.JournalLineId,
                                                Amount = allocAmt,
                                                CustomerAccountId = entityId,
                                                DateAllocated = targetDate
                                            };
                                            // The allocation is only added to the context here and
                                            // is written by the save at step 5.
                                            _context.SubLedgerAllocations.Add(alloc);
                                            // Both lines' AllocatedAmount rise together, so the
                                            // free balances used by later splits in this loop
                                            // already include this allocation.
                                            controlLine.AllocatedAmount += allocAmt;
                                            targetLine.AllocatedAmount += allocAmt;
                                        }
                                    }
                                }
                            }
                            else if (!isCustomer && creditorsAcc != null)
                            {
                                // Find seeded credit line on Creditors Control for this company
                                var targetLine = await _context.JournalLines
                                    .Include(l => l.Journal)
                                    .Where(l => l.AccountId == creditorsAcc.AccountId &&
                                                l.SupplierAccountId == entityId.Value &&
                                                l.Credit > 0 &&
                                                l.Journal != null &&
                                                (l.Journal.Reference.ToLower() == split.CompanyName.ToLower() ||
                                                 l.Journal.Reference.ToLower().StartsWith(split.CompanyName.ToLower() + "-")))
                                    .OrderBy(l => l.Journal!.JournalDate)
                                    .FirstOrDefaultAsync(cancellationToken);

                                // Fallback to historical DB transaction record if not found in JournalLines
                                if (targetLine == null)
                                {
                                    // The fallback matches a posted supplier transaction by
                                    // document number, ignoring case, then takes that posting's
                                    // creditors credit line for the same supplier.
                                    var suppDoc = await _context.SupplierTransactions
                                        .FirstOrDefaultAsync(t => t.DocumentNumber.ToLower() == split.CompanyName.ToLower() &&
                                                                  t.SupplierAccountId == entityId.Value &&
                                                                  t.PostedJournalId.HasValue, cancellationToken);
                                    if (suppDoc != null)
                                    {
                                        var histLine = await _context.JournalLines.FirstOrDefaultAsync(l =>
                                            l.JournalId == suppDoc.PostedJournalId!.Value &&
                                            l.AccountId == creditorsAcc.AccountId &&
                                            l.SupplierAccountId == entityId.Value &&
                                            l.Credit > 0, cancellationToken);

                                        if (histLine != null)
                                        {
                                            targetLine = histLine;
                                        }
                                    }
                                }

                                if (targetLine != null)
                                {
                                    // Free balances here are measured on the credit side of the
                                    // target and the debit side of the voucher's control line,
                                    // floored at zero.
                                    decimal targetAvailable = Math.Max(0, targetLine.Credit - targetLine.AllocatedAmount);
                                    decimal sourceAvailable = Math.Max(0, controlLine.Debit - controlLine.AllocatedAmount);

                                    // Capped the same way as for customers: split amount, target
                                    // free credit and source free debit, whichever is smallest.
                                    decimal allocAmt = Math.Min(split.Amount, Math.Min(targetAvailable, sourceAvailable));

                                    if (allocAmt > 0)
                                    {
                                        // The same one-allocation-per-pair rule applies to
                                        // suppliers.
                                        var allocationExists = await _context.SubLedgerAllocations.AnyAsync(a =>
                                            a.SourceLineId == controlLine.JournalLineId &&
                                            a.TargetLineId == targetLine.JournalLineId, cancellationToken);

                                        if (!allocationExists)
                                        {
                                            // Records the supplier id instead of a customer id;
                                            // the source and target lines are the same kind as in
                                            // the customer branch.
                                            var alloc = new SubLedgerAllocation
                                            {
                                                AllocationId = Guid.NewGuid(),
                                                SourceLineId = controlLine.JournalLineId,
                                                TargetLineId = targetLine.JournalLineId,
                                                Amount = allocAmt,
                                                SupplierAccountId = entityId,
                                                DateAllocated = targetDate
                                            };
                                            // Both AllocatedAmount updates below are saved with
                                            // this allocation at step 5.
                                            _context.SubLedgerAllocations.Add(alloc);
                                            controlLine.AllocatedAmount += allocAmt;
                                            targetLine.AllocatedAmount += allocAmt;
                                        }
                                    }
                                }
                            }
                        }

                        // 5. Remove the split journals and clean up
                        await _context.SaveChangesAsync(cancellationToken);
                        // Every split journal in the group is removed, including any that added
                        // nothing to the total.
                        _context.JournalEntries.RemoveRange(splitEntries);
                        await _context.SaveChangesAsync(cancellationToken);

                        // Only after this commit is the group counted. If the commit fails, the
                        // catch below rolls back and resets tracking.
                        await trans.CommitAsync(cancellationToken);
                        mergedCount++;

                        // Logs the number of split journals in the group, the voucher reference
                        // and the combined amount.
                        _logger.LogInformation("Consolidated {Count} split entries into single voucher {BaseTranNo} with total {TotalAmount}.",
                            splitEntries.Count, baseTranNo, totalSplitAmount);
                    }
                    catch (Exception ex)
                    {
                        // The catch rolls back the voucher, the allocations and the deletes.
                        // Tracked entities from this group are then detached or reset so that a
                        // later group's save does not write them.
                        await trans.RollbackAsync(cancellationToken);
                        // Only the split journals loaded at the start and their lines are kept,
                        // reset to Unchanged. The new or existing voucher, its lines, target
                        // lines, allocations and the control accounts looked up above are detached
                        // from tracking.
                        var kept = new HashSet<object>(journalsToImport.Cast<object>().Concat(journalsToImport.SelectMany(j => j.Lines)));
                        foreach (var entry in _context.ChangeTracker.Entries().ToList())
                        {
                            if (!kept.Contains(entry.Entity))
                                entry.State = EntityState.Detached;
                            else if (entry.State != EntityState.Detached)
                                entry.State = EntityState.Unchanged;
                        }
                        // The group's split journals stay in the database and can be picked up
                        // again on a later run.
                        _logger.LogError(ex, "Failed to consolidate split entries for {BaseTranNo}.", baseTranNo);
                    }
                }

                // The returned count includes only the groups that were committed, not skipped or
                // failed groups, nor the number of split journals removed.
                return mergedCount;
            }
            catch (Exception ex)
            {
                // This returns 0 even if earlier groups in this run were already committed, since
                // their transactions are independent of this catch.
                _logger.LogError(ex, "Error while running split payment consolidation.");
                return 0;
            }
        }
    }
}
