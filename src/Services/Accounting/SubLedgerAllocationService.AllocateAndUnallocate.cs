/*
 * Matches credit and debit journal lines within one customer or supplier sub-ledger and records
 * each match as a SubLedgerAllocation row. When the matched part carries different home-currency
 * values on the two lines, it also posts a realized forex journal and adjusts the cached account
 * balance. The two public allocation methods orient and validate each requested pair, then hand it
 * to ExecuteSingleAllocationAsync, which sizes the match from both lines' open balances and saves
 * it. Open balances are computed from the allocation rows rather than from the lines' cached
 * allocated fields. UnallocateAsync undoes one row, releasing line amounts and deleting or
 * reversing its forex journal.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using BackendModels = Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting;

/// <summary>
/// Enterprise SUB-LEDGER Allocation service that executes explicit Cross-Currency Normalization 
/// and Realized Forex Gain/Loss calculations on Customer and Supplier Journals.
/// </summary>
public class SubLedgerAllocationService
{
    /// <summary>
    /// Shared by every method. Entities loaded through it are tracked, so in-memory changes to
    /// lines, balances and journals are written by the next SaveChangesAsync, whichever method
    /// calls it.
    /// </summary>
    private readonly CompanyDbContext _context;
    /// <summary>
    /// Supplies the home currency, the realized forex GL account and current exchange rates by
    /// date.
    /// </summary>
    private readonly ForexService _forexService;

    public SubLedgerAllocationService(CompanyDbContext context, ForexService forexService)
    {
        _context = context;
        _forexService = forexService;
    }


    /// <summary>
    /// Executes cross-currency allocations between specific debit and credit lines of customer journals.
    /// Supports both same-currency and cross-currency allocations, updates open balances,
    /// and posts a GL journal entry for Realized Forex Gain/Loss if the rates differ.
    /// </summary>
    public async Task<SubLedgerAllocationResult> AllocateCustomerTransactionsAsync(
        Guid customerAccountId,
        IEnumerable<SubLedgerAllocationItemRequest> matches,
        DateTime? allocationDate = null,
        Guid? preferredPeriodId = null)
    {
        // The tracked customer entity is kept across the loop, so each realized forex adjustment
        // to CurrentBalance accumulates on the same instance.
        var customer = await _context.CustomerAccounts.FindAsync(customerAccountId)
                       ?? throw new InvalidOperationException("Customer account not found.");

        // The debtors control account is looked up by its fixed number and becomes the control
        // account on any realized forex journal posted for this customer.
        var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230")
                             ?? throw new InvalidOperationException("Debtors Control account (1230) not found.");

        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        // Only the second account of the pair is used here; its id receives the profit-and-loss
        // side of each forex journal.
        var (_, realizedAccount) = await _forexService.EnsureForexAccountsAsync();

        // The time of day is dropped so period lookups and journal dates work on whole days; with
        // no date given, today is used.
        var effectiveDate = (allocationDate ?? DateTime.Today).Date;
        var result = new SubLedgerAllocationResult();

        foreach (var match in matches)
        {
            // A match is skipped only when it has no positive home amount and no positive foreign
            // amount, so a request with Amount 0 and ForeignAmount 50 still proceeds.
            if (match.Amount <= 0 && (match.ForeignAmount == null || match.ForeignAmount <= 0))
                continue;

            // Either id may be a journal line id or a posted document id, and LoadJournalLineAsync
            // resolves both forms. The request's source/target naming is not relied on; the lines
            // are re-oriented below.
            var lineA = await LoadJournalLineAsync(match.SourceLineId);
            var lineB = await LoadJournalLineAsync(match.TargetLineId);

            if (lineA == null || lineB == null)
                throw new InvalidOperationException("One or more journal lines for allocation could not be found.");

            // Source must be Credit, target must be Debit:
            // - For Customers: Credit = Receipt/Credit Note, Debit = Invoice/Debit Note
            BackendModels.JournalLine sourceLine;
            BackendModels.JournalLine targetLine;

            // For customers the credit line always becomes the source and the debit line the
            // target, whichever order the ids came in. Two debits or two credits are rejected.
            if (lineA.Credit > 0 && lineB.Debit > 0)
            {
                sourceLine = lineA;
                targetLine = lineB;
            }
            else if (lineA.Debit > 0 && lineB.Credit > 0)
            {
                sourceLine = lineB;
                targetLine = lineA;
            }
            else
            {
                throw new InvalidOperationException("Allocation requires one Debit item (Invoice/Debit Note) and one Credit item (Receipt/Credit Note).");
            }

            // Checked after orientation, so a line belonging to another customer cannot be cleared
            // through this account.
            if ((sourceLine.CustomerAccountId != customerAccountId) || (targetLine.CustomerAccountId != customerAccountId))
                throw new InvalidOperationException("Both journal lines must belong to the specified customer account.");

            // Each call saves its own allocation, so matches handled before a later exception in
            // this loop are already stored unless a caller's transaction surrounds this method.
            var allocation = await ExecuteSingleAllocationAsync(
                isCustomer: true,
                accountId: customerAccountId,
                controlGlAccountId: debtorsAccount.AccountId,
                realizedFxGlAccountId: realizedAccount.AccountId,
                accountName: customer.CustomerName,
                homeCurrency: homeCurrency,
                sourceLine: sourceLine,
                targetLine: targetLine,
                match: match,
                effectiveDate: effectiveDate,
                preferredPeriodId: preferredPeriodId
            );

            // A null result means one line was already settled or the computed match was zero; the
            // request is then skipped without affecting the totals.
            if (allocation != null)
            {
                result.Allocations.Add(allocation);
                result.TotalBaseTargetCleared += allocation.Amount;
                // For customers the realized amount is source base minus target base, so the
                // source base cleared is Amount plus the gain. For example, target 7,200 with a
                // gain of 200 means 7,400 cleared from the receipt.
                result.TotalBaseSourceCleared += (allocation.Amount + allocation.RealizedFxGainLoss);
                result.TotalRealizedFxGainLoss += allocation.RealizedFxGainLoss;

                // Adjust cached Customer balance with realized forex if significant
                if (Math.Abs(allocation.RealizedFxGainLoss) >= 0.01M)
                {
                    // Customer: Credit source reduces balance. Positive realized FX increases reduction => balance += gain
                    customer.CurrentBalance += allocation.RealizedFxGainLoss;
                }
            }
        }

        // Persists the balance adjustment made after the last allocation's own save, together with
        // anything else still pending on the context.
        await _context.SaveChangesAsync();
        return result;
    }

    /// <summary>
    /// Executes cross-currency allocations between specific Debit and Credit lines of supplier journals.
    /// </summary>
    public async Task<SubLedgerAllocationResult> AllocateSupplierTransactionsAsync(
        Guid supplierAccountId,
        IEnumerable<SubLedgerAllocationItemRequest> matches,
        DateTime? allocationDate = null,
        Guid? preferredPeriodId = null,
        bool allowRemittanceHeldInvoices = false)
    {
        // As in the customer path, the tracked supplier entity carries the accumulated balance
        // adjustments until the final save.
        var supplier = await _context.SupplierAccounts.FindAsync(supplierAccountId)
                       ?? throw new InvalidOperationException("Supplier account not found.");

        // The creditors control account, found by its fixed number, takes the control side of any
        // realized forex journal for this supplier.
        var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100")
                               ?? throw new InvalidOperationException("Creditors Control account (2100) not found.");

        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        var (_, realizedAccount) = await _forexService.EnsureForexAccountsAsync();

        var effectiveDate = (allocationDate ?? DateTime.Today).Date;
        var result = new SubLedgerAllocationResult();

        foreach (var match in matches)
        {
            if (match.Amount <= 0 && (match.ForeignAmount == null || match.ForeignAmount <= 0))
                continue;

            var lineA = await LoadJournalLineAsync(match.SourceLineId);
            var lineB = await LoadJournalLineAsync(match.TargetLineId);

            if (lineA == null || lineB == null)
                throw new InvalidOperationException("One or more journal lines for allocation could not be found.");

            // Determine which line is Debit/Credit based on user selection
            BackendModels.JournalLine sourceLine;
            BackendModels.JournalLine targetLine;

            // Supplier orientation mirrors the customer one: the debit line becomes the source and
            // the credit line the target, whichever order the ids came in.
            if (lineA.Debit > 0 && lineB.Credit > 0)
            {
                sourceLine = lineA;
                targetLine = lineB;
            }
            else if (lineA.Credit > 0 && lineB.Debit > 0)
            {
                sourceLine = lineB;
                targetLine = lineA;
            }
            else
            {
                throw new InvalidOperationException("Supplier allocation requires one Credit item (Invoice) and one Debit item (Payment/Credit Note).");
            }

            // Checked after orientation, so a line belonging to another supplier cannot be cleared
            // through this account.
            if (sourceLine.SupplierAccountId != supplierAccountId || targetLine.SupplierAccountId != supplierAccountId)
                throw new InvalidOperationException("Both journal lines must belong to the specified supplier account.");

            // Unless the caller opts out, a target that sits on an active payment remittance
            // cannot be allocated.
            if (!allowRemittanceHeldInvoices)
            {
                // Collects the documents posted by the target line's journal for this supplier, so
                // a remittance line can be matched by document as well as by journal line id.
                var targetDocIds = await _context.SupplierTransactions
                    .AsNoTracking()
                    .Where(t => t.PostedJournalId == targetLine.JournalId && t.SupplierAccountId == supplierAccountId)
                    .Select(t => t.DocumentId)
                    .ToListAsync();

                // Only remittances in Draft or TransferredForPayment status hold the target. The
                // remittance is included so its number can appear in the error message.
                var heldLine = await _context.SupplierPaymentRemittanceLines
                    .AsNoTracking()
                    .Include(rl => rl.Remittance)
                    .FirstOrDefaultAsync(rl =>
                        (rl.JournalLineId == targetLine.JournalLineId || targetDocIds.Contains(rl.InvoiceDocumentId)) &&
                        rl.Remittance != null &&
                        (rl.Remittance.Status == SupplierPaymentRemittanceStatus.Draft || rl.Remittance.Status == SupplierPaymentRemittanceStatus.TransferredForPayment));
                if (heldLine != null)
                {
                    throw new InvalidOperationException($"Invoice {heldLine.DocumentNumber} is currently on hold in Payment Remittance {heldLine.Remittance.RemittanceNumber}. Remove it from the remittance before allocating credits, debits, or payments.");
                }
            }

            // Same core routine as for customers; isCustomer false flips the sign of the realized
            // forex calculation and of the cleared-amount formulas.
            var allocation = await ExecuteSingleAllocationAsync(
                isCustomer: false,
                accountId: supplierAccountId,
                controlGlAccountId: creditorsAccount.AccountId,
                realizedFxGlAccountId: realizedAccount.AccountId,
                accountName: supplier.SupplierName,
                homeCurrency: homeCurrency,
                sourceLine: sourceLine,
                targetLine: targetLine,
                match: match,
                effectiveDate: effectiveDate,
                preferredPeriodId: preferredPeriodId
            );

            if (allocation != null)
            {
                result.Allocations.Add(allocation);
                // Target base cleared always equals allocation.Amount, because
                // ExecuteSingleAllocationAsync stores the target's base cleared there.
                result.TotalBaseTargetCleared += allocation.Amount;
                
                // For supplier, base amount cleared on the source line is (Allocation.Amount - RealizedFxGainLoss).
                result.TotalBaseSourceCleared += (allocation.Amount - allocation.RealizedFxGainLoss);
                result.TotalRealizedFxGainLoss += allocation.RealizedFxGainLoss;

                // Adjust cached Supplier balance with realized forex if significant
                if (Math.Abs(allocation.RealizedFxGainLoss) >= 0.01M)
                {
                    // Supplier: Positive realized FX (gain) => balance -= gain
                    supplier.CurrentBalance -= allocation.RealizedFxGainLoss;
                }
            }
        }

        // Writes the last supplier balance adjustment and any other pending changes.
        await _context.SaveChangesAsync();
        return result;
    }

    /// <summary>
    /// Safely reverses an allocation, releasing the allocated amounts and voiding or reversing the Realized FX journal.
    /// </summary>
    public async Task UnallocateAsync(Guid allocationId)
    {
        // Loads both lines and the forex journal with its lines, so the release and the reversal
        // can work on tracked entities and finish in one save.
        var alloc = await _context.SubLedgerAllocations
            .Include(a => a.SourceLine)
            .Include(a => a.TargetLine)
            .Include(a => a.RealizedFxJournal).ThenInclude(j => j.Lines)
            .FirstOrDefaultAsync(a => a.AllocationId == allocationId);

        // An unknown allocation id is ignored rather than reported.
        if (alloc == null) return;

        // The ledger is inferred from which account id the row carries; supplier rows have
        // CustomerAccountId null.
        bool isCustomer = alloc.CustomerAccountId != null;

        // 1. Release allocations on lines in base currency
        decimal releasedSourceBase = isCustomer ? (alloc.Amount + alloc.RealizedFxGainLoss) : (alloc.Amount - alloc.RealizedFxGainLoss);
        
        // The target always gets back exactly Amount. releasedSourceBase above repeats the
        // cleared-amount formula used at allocation, so a supplier row with Amount 1,000 and gain
        // 50 releases 950 from the payment line.
        if (alloc.TargetLine != null)
        {
            // Rounded and floored at zero, so a release can never leave a negative allocated
            // amount.
            alloc.TargetLine.AllocatedAmount = Math.Max(0, Math.Round(alloc.TargetLine.AllocatedAmount - alloc.Amount, 2));
            // When the row was made in the target's own currency, its recorded foreign amount is
            // released. Otherwise the target's foreign field was set equal to its base field at
            // allocation, so the base Amount is subtracted instead.
            if (alloc.ForeignAmount > 0 && alloc.TargetLine.CurrencyId != null && alloc.CurrencyId == alloc.TargetLine.CurrencyId)
            {
                alloc.TargetLine.ForeignAllocatedAmount = Math.Max(0, Math.Round(alloc.TargetLine.ForeignAllocatedAmount - alloc.ForeignAmount, 2));
            }
            else if (alloc.TargetLine.ForeignAllocatedAmount > 0)
            {
                alloc.TargetLine.ForeignAllocatedAmount = Math.Max(0, Math.Round(alloc.TargetLine.ForeignAllocatedAmount - alloc.Amount, 2));
            }
        }

        if (alloc.SourceLine != null)
        {
            alloc.SourceLine.AllocatedAmount = Math.Max(0, Math.Round(alloc.SourceLine.AllocatedAmount - releasedSourceBase, 2));
            // Same rule on the source side, with releasedSourceBase in place of Amount as the base
            // figure.
            if (alloc.ForeignAmount > 0 && alloc.SourceLine.CurrencyId != null && alloc.CurrencyId == alloc.SourceLine.CurrencyId)
            {
                alloc.SourceLine.ForeignAllocatedAmount = Math.Max(0, Math.Round(alloc.SourceLine.ForeignAllocatedAmount - alloc.ForeignAmount, 2));
            }
            else if (alloc.SourceLine.ForeignAllocatedAmount > 0)
            {
                alloc.SourceLine.ForeignAllocatedAmount = Math.Max(0, Math.Round(alloc.SourceLine.ForeignAllocatedAmount - releasedSourceBase, 2));
            }
        }

        // 2. Reverse or void realized forex journal
        if (alloc.RealizedFxJournalId != null && alloc.RealizedFxJournal != null)
        {
            // The balance reversal further down sits inside this block because allocation only
            // adjusted the cached balance when a forex journal was posted, that is when the gain
            // or loss was at least 0.01.
            var fxJournal = alloc.RealizedFxJournal;
            var period = fxJournal.FinancialPeriodId == null ? null : await _context.FinancialPeriods.FindAsync(fxJournal.FinancialPeriodId.Value);
            // A journal with no period, or whose period is open both overall and for this ledger,
            // counts as open. For example, a period closed only for suppliers still lets a
            // customer journal be deleted.
            bool isPeriodOpen = period == null || (!period.IsClosed && (isCustomer ? !period.IsCustomersClosed : !period.IsSuppliersClosed));

            if (isPeriodOpen)
            {
                // In an open period the forex journal is deleted outright, lines first.
                _context.JournalLines.RemoveRange(fxJournal.Lines);
                _context.JournalEntries.Remove(fxJournal);
            }
            else
            {
                // In a closed period the journal stays and a reversing entry dated today is added.
                // It goes into the open period covering today, or else the latest open period, and
                // the call throws if none is open.
                var resolvedPeriodId = await ResolveOpenPeriodIdAsync(DateTime.Today, null, isCustomer: isCustomer);
                // Posted immediately and linked to the original through ReversalOfJournalId.
                var reversalFx = new BackendModels.JournalEntry
                {
                    JournalId = Guid.NewGuid(),
                    JournalDate = DateTime.Today,
                    Reference = Truncate("REV-" + fxJournal.Reference, 100),
                    Description = Truncate($"Reversal of Realized FX on Unallocation ({fxJournal.Reference})", 500),
                    FinancialPeriodId = resolvedPeriodId,
                    IsPosted = true,
                    ReversalOfJournalId = fxJournal.JournalId
                };

                foreach (var l in fxJournal.Lines)
                {
                    // Each line is mirrored with debit and credit swapped, keeping account,
                    // sub-ledger account and currency. Forex adjustment lines get an allocated
                    // amount equal to their full value, as the original control line had.
                    reversalFx.Lines.Add(new BackendModels.JournalLine
                    {
                        AccountId = l.AccountId,
                        Debit = l.Credit,
                        Credit = l.Debit,
                        Narration = Truncate($"Reversal: {l.Narration}", 255),
                        CustomerAccountId = l.CustomerAccountId,
                        SupplierAccountId = l.SupplierAccountId,
                        CurrencyId = l.CurrencyId,
                        ForeignAmount = 0,
                        ExchangeRate = l.ExchangeRate,
                        IsFxAdjustment = l.IsFxAdjustment,
                        AllocatedAmount = l.IsFxAdjustment ? l.Credit + l.Debit : 0
                    });
                }
                _context.JournalEntries.Add(reversalFx);
            }

            // Revert balance adjustment in Account master
            if (isCustomer && alloc.CustomerAccountId != null)
            {
                var customer = await _context.CustomerAccounts.FindAsync(alloc.CustomerAccountId.Value);
                if (customer != null)
                {
                    // Undoes the += applied at allocation; for suppliers the sign is reversed
                    // below to match the -= used there.
                    customer.CurrentBalance -= alloc.RealizedFxGainLoss;
                }
            }
            else if (!isCustomer && alloc.SupplierAccountId != null)
            {
                var supplier = await _context.SupplierAccounts.FindAsync(alloc.SupplierAccountId.Value);
                if (supplier != null)
                {
                    supplier.CurrentBalance += alloc.RealizedFxGainLoss;
                }
            }
        }

        // Removing the row is what reopens both lines, since open balances are derived from the
        // remaining rows.
        _context.SubLedgerAllocations.Remove(alloc);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Computes the remaining open balance of a debit or credit line in Base Currency and in the line's own currency.
    /// Subtracts both raw allocations and realized forex gains/losses.
    /// </summary>
    public async Task<(decimal OpenBase, decimal OpenForeign, Guid CurrencyId, decimal ExchangeRate, bool IsForeign)> GetLineOpenBalanceAsync(
        BackendModels.JournalLine line,
        bool isCustomer,
        BackendModels.Currency? homeCurrency = null)
    {
        // The home currency may be passed in to avoid a lookup per call, as
        // ExecuteSingleAllocationAsync does.
        homeCurrency ??= await _forexService.GetHomeCurrencyAsync();

        // The debit if positive, otherwise the credit, is taken as the line's original home
        // amount.
        decimal origBase = line.Debit > 0 ? line.Debit : line.Credit;
        // A line counts as foreign only with a non-home currency and a positive foreign amount.
        // Anything else is treated as home currency, with a foreign amount equal to its base.
        bool isForeign = line.CurrencyId != null && 
                         line.CurrencyId != Guid.Empty && 
                         line.CurrencyId != homeCurrency.CurrencyId && 
                         line.ForeignAmount > 0;
        decimal origForeign = isForeign ? line.ForeignAmount : origBase;
        Guid currencyId = isForeign ? line.CurrencyId!.Value : homeCurrency.CurrencyId;
        // A stored rate wins. Without one the rate is implied by the amounts, for example 18,000
        // base over 1,000 foreign gives 18.000000; home lines use 1.
        decimal rate = isForeign 
            ? (line.ExchangeRate > 0 ? line.ExchangeRate : Math.Round(origBase / origForeign, 6)) 
            : 1.000000M;

        // Get all allocations where this line is Target (Invoice/Debit) or Source (Receipt/Credit)
        var allocs = await _context.SubLedgerAllocations
            .Where(a => a.TargetLineId == line.JournalLineId || a.SourceLineId == line.JournalLineId)
            .ToListAsync();

        decimal baseCleared = 0;
        decimal foreignCleared = 0;

        // Example: an invoice of 18,000 base for 1,000 foreign, with one row of Amount 9,000 and
        // ForeignAmount 500 in its currency, returns 9,000 open base and 500 open foreign.
        foreach (var a in allocs)
        {
            if (a.TargetLineId == line.JournalLineId)
            {
                baseCleared += a.Amount;
                if (isForeign)
                {
                    // The row's foreign amount is used only when it is in this line's currency.
                    // Otherwise the base amount is converted at the line's own rate, for example
                    // 3,600 / 18 = 200.
                    if (a.CurrencyId == currencyId && a.ForeignAmount > 0)
                    {
                        foreignCleared += a.ForeignAmount;
                    }
                    else
                    {
                        foreignCleared += Math.Round(a.Amount / rate, 2);
                    }
                }
                else
                {
                    foreignCleared += a.Amount;
                }
            }
            else if (a.SourceLineId == line.JournalLineId)
            {
                // Asymmetric base cleared:
                decimal cleared = isCustomer 
                    ? (a.Amount + a.RealizedFxGainLoss) 
                    : (a.Amount - a.RealizedFxGainLoss);

                // As source, the line gave up the target's base plus or minus the realized forex.
                // This must stay in step with the callers' totals and with releasedSourceBase in
                // UnallocateAsync.
                baseCleared += cleared;
                if (isForeign)
                {
                    if (a.CurrencyId == currencyId && a.ForeignAmount > 0)
                    {
                        foreignCleared += a.ForeignAmount;
                    }
                    else
                    {
                        foreignCleared += Math.Round(cleared / rate, 2);
                    }
                }
                else
                {
                    foreignCleared += cleared;
                }
            }
        }

        // Both results are rounded to cents and floored at zero, so over-allocation shows as 0
        // open rather than negative.
        return (Math.Max(0, Math.Round(origBase - baseCleared, 2)), 
                Math.Max(0, Math.Round(origForeign - foreignCleared, 2)), 
                currencyId, 
                rate, 
                isForeign);
    }

    /// <summary>
    /// Computes the remaining open balances for multiple lines in Base Currency and Foreign/Native Currency,
    /// along with their currency and exchange rate details, in a single efficient query.
    /// </summary>
    public async Task<Dictionary<Guid, (decimal OpenBase, decimal OpenForeign, Guid CurrencyId, decimal ExchangeRate, bool IsForeign)>> GetLinesOpenBalancesBatchAsync(
        IEnumerable<BackendModels.JournalLine> lines,
        bool isCustomer,
        BackendModels.Currency? homeCurrency = null)
    {
        // Null or empty input returns an empty dictionary without looking up the home currency or
        // querying allocations.
        var lineList = lines?.ToList() ?? new List<BackendModels.JournalLine>();
        var result = new Dictionary<Guid, (decimal, decimal, Guid, decimal, bool)>();

        if (!lineList.Any())
        {
            return result;
        }

        homeCurrency ??= await _forexService.GetHomeCurrencyAsync();

        // Distinct ids keep the Contains list short. A line passed twice is computed twice and
        // stored under the same key.
        var lineIds = lineList.Select(l => l.JournalLineId).Distinct().ToList();

        // One no-tracking query fetches every allocation touching any of the lines, instead of one
        // query per line.
        var allAllocs = await _context.SubLedgerAllocations
            .AsNoTracking()
            .Where(a => lineIds.Contains(a.TargetLineId) || lineIds.Contains(a.SourceLineId))
            .ToListAsync();

        // Grouped both ways because a line can be the target of some rows and the source of
        // others. Groups keyed by ids outside the input are simply never looked up.
        var targetAllocs = allAllocs.GroupBy(a => a.TargetLineId).ToDictionary(g => g.Key, g => g.ToList());
        var sourceAllocs = allAllocs.GroupBy(a => a.SourceLineId).ToDictionary(g => g.Key, g => g.ToList());

        // The per-line arithmetic repeats GetLineOpenBalanceAsync and must be changed together
        // with it so both report the same balances.
        foreach (var line in lineList)
        {
            decimal origBase = line.Debit > 0 ? line.Debit : line.Credit;
            bool isForeign = line.CurrencyId != null && 
                             line.CurrencyId != Guid.Empty && 
                             line.CurrencyId != homeCurrency.CurrencyId && 
                             line.ForeignAmount > 0;
            decimal origForeign = isForeign ? line.ForeignAmount : origBase;
            Guid currencyId = isForeign ? line.CurrencyId!.Value : homeCurrency.CurrencyId;
            decimal rate = isForeign 
                ? (line.ExchangeRate > 0 ? line.ExchangeRate : Math.Round(origBase / origForeign, 6)) 
                : 1.000000M;

            decimal baseCleared = 0;
            decimal foreignCleared = 0;

            // Target rows clear their full Amount in base, and their foreign clearing uses the
            // same currency test as the single-line method.
            if (targetAllocs.TryGetValue(line.JournalLineId, out var tAllocs))
            {
                foreach (var a in tAllocs)
                {
                    baseCleared += a.Amount;
                    if (isForeign)
                    {
                        if (a.CurrencyId == currencyId && a.ForeignAmount > 0)
                        {
                            foreignCleared += a.ForeignAmount;
                        }
                        else
                        {
                            foreignCleared += Math.Round(a.Amount / rate, 2);
                        }
                    }
                    else
                    {
                        foreignCleared += a.Amount;
                    }
                }
            }

            // Source rows use the ledger-dependent cleared formula, with Amount plus gain for
            // customers and Amount minus gain for suppliers.
            if (sourceAllocs.TryGetValue(line.JournalLineId, out var sAllocs))
            {
                foreach (var a in sAllocs)
                {
                    decimal cleared = isCustomer 
                        ? (a.Amount + a.RealizedFxGainLoss) 
                        : (a.Amount - a.RealizedFxGainLoss);

                    baseCleared += cleared;
                    if (isForeign)
                    {
                        if (a.CurrencyId == currencyId && a.ForeignAmount > 0)
                        {
                            foreignCleared += a.ForeignAmount;
                        }
                        else
                        {
                            foreignCleared += Math.Round(cleared / rate, 2);
                        }
                    }
                    else
                    {
                        foreignCleared += cleared;
                    }
                }
            }

            // Same rounding and zero floor as the single-line method.
            result[line.JournalLineId] = (
                Math.Max(0, Math.Round(origBase - baseCleared, 2)),
                Math.Max(0, Math.Round(origForeign - foreignCleared, 2)),
                currencyId,
                rate,
                isForeign
            );
        }

        return result;
    }

    // ---------------------------------------------------------------------
    // INTERNAL HELPERS
    // ---------------------------------------------------------------------

    /// <summary>
    /// Core logic to execute a single match allocation, compute realized FX gain/loss,
    /// update line open balances, save allocation, and post realized forex journal.
    /// </summary>
    private async Task<BackendModels.SubLedgerAllocation?> ExecuteSingleAllocationAsync(
        bool isCustomer,
        Guid accountId,
        Guid controlGlAccountId,
        Guid realizedFxGlAccountId,
        string accountName,
        BackendModels.Currency homeCurrency,
        BackendModels.JournalLine sourceLine,
        BackendModels.JournalLine targetLine,
        SubLedgerAllocationItemRequest match,
        DateTime effectiveDate,
        Guid? preferredPeriodId)
    {
        // 1. Get Open Balance States
        var (srcOpenBase, srcOpenForeign, srcCurrencyId, srcSpotRate, srcIsForeign) = 
            await GetLineOpenBalanceAsync(sourceLine, isCustomer, homeCurrency);

        // Both open balances are computed before this match is counted; the rates returned here
        // are stored on the new row.
        var (tgtOpenBase, tgtOpenForeign, tgtCurrencyId, tgtSpotRate, tgtIsForeign) = 
            await GetLineOpenBalanceAsync(targetLine, isCustomer, homeCurrency);

        // A line with under half a cent open in both measures counts as settled, and the match
        // yields null.
        if (srcOpenBase <= 0.005M && srcOpenForeign <= 0.005M) return null;
        if (tgtOpenBase <= 0.005M && tgtOpenForeign <= 0.005M) return null;

        // Original amounts feed the proportional base calculations below: clearing part of a
        // foreign line removes the same fraction of its original base.
        decimal srcOrigBase = sourceLine.Debit > 0 ? sourceLine.Debit : sourceLine.Credit;
        decimal tgtOrigBase = targetLine.Debit > 0 ? targetLine.Debit : targetLine.Credit;
        decimal srcOrigForeign = srcIsForeign ? sourceLine.ForeignAmount : srcOrigBase;
        decimal tgtOrigForeign = tgtIsForeign ? targetLine.ForeignAmount : tgtOrigBase;

        // Each case below sets these four values: the home amount removed from each line, the
        // amount matched in allocCurrencyId, and that currency.
        decimal targetBaseCleared;
        decimal sourceBaseCleared;
        decimal foreignMatched;
        Guid allocCurrencyId;

        // ---------------------------------------------------------
        // CASE 1: SAME CURRENCY ALLOCATION (Both ZAR, or Both same Foreign code)
        // ---------------------------------------------------------
        if (!srcIsForeign && !tgtIsForeign)
        {
            // Both lines are home currency here: Amount is used, or ForeignAmount when Amount is
            // not positive. For example, a request of 500 with source open 300 and target open
            // 1,000 clears 300 from both, so no realized forex arises.
            decimal requestedZar = match.Amount > 0 ? match.Amount : (match.ForeignAmount ?? 0);
            decimal maxCleared = Math.Min(requestedZar, Math.Min(srcOpenBase, tgtOpenBase));
            maxCleared = Math.Round(maxCleared, 2);

            if (maxCleared <= 0) return null;

            targetBaseCleared = maxCleared;
            sourceBaseCleared = maxCleared;
            foreignMatched = maxCleared;
            allocCurrencyId = homeCurrency.CurrencyId;
        }
        else if (srcCurrencyId == tgtCurrencyId)
        {
            // Reached only when both lines are foreign in the same currency, because a home line
            // reports the home currency id and a foreign line never does.
            allocCurrencyId = tgtCurrencyId;

            // ForeignAmount wins when positive. When it is present but not positive, Amount is
            // converted at the target's rate; when it is absent, Amount is taken as a foreign
            // figure unchanged.
            decimal requestedForeign = match.ForeignAmount is > 0
                ? match.ForeignAmount.Value
                : (match.ForeignAmount.HasValue ? Math.Round(match.Amount / tgtSpotRate, 2) : match.Amount);
            decimal maxCleared = Math.Min(requestedForeign, Math.Min(srcOpenForeign, tgtOpenForeign));
            maxCleared = Math.Round(maxCleared, 2);

            if (maxCleared <= 0) return null;

            // Clearing within 0.01 of the open foreign amount takes the whole open base, so
            // rounding leaves no residue. Otherwise base is the matched fraction of the original
            // base, at that line's own rate.
            bool isFullTarget = Math.Abs(maxCleared - tgtOpenForeign) <= 0.01M;
            targetBaseCleared = isFullTarget ? tgtOpenBase : Math.Min(tgtOpenBase, Math.Round(tgtOrigBase * (maxCleared / tgtOrigForeign), 2));

            bool isFullSource = Math.Abs(maxCleared - srcOpenForeign) <= 0.01M;
            // Example: invoice 1,000 at 18.00 (18,000), receipt 1,000 at 18.50 (18,500), match
            // 400. The target clears 7,200 and the source 7,400, a customer gain of 200.
            sourceBaseCleared = isFullSource ? srcOpenBase : Math.Min(srcOpenBase, Math.Round(srcOrigBase * (maxCleared / srcOrigForeign), 2));
            foreignMatched = maxCleared;
        }
        // ---------------------------------------------------------
        // CASE 2: SOURCE ZAR, TARGET FOREIGN
        // ---------------------------------------------------------
        else if (!srcIsForeign && tgtIsForeign)
        {
            // Source is home currency and target is foreign here, so the match is recorded in the
            // target's currency.
            allocCurrencyId = targetLine.CurrencyId!.Value;
            // A positive rate on the request overrides the service rate for the target currency on
            // the effective date. A non-positive result falls back to the target line's own rate.
            decimal spotRate = match.CrossCurrencyExchangeRate is > 0 
                ? match.CrossCurrencyExchangeRate.Value 
                : await _forexService.GetCurrentRateAsync(targetLine.CurrencyId!.Value, effectiveDate);
            if (spotRate <= 0) spotRate = tgtSpotRate;

            // The home-currency source caps how much foreign it can settle: 2,100 open at spot
            // 21.00 allows at most 100.
            decimal maxForeignByZar = Math.Round(srcOpenBase / spotRate, 2);
            decimal requestedForeign = match.ForeignAmount is > 0 ? match.ForeignAmount.Value : Math.Round(match.Amount / spotRate, 2);

            decimal maxCleared = Math.Min(requestedForeign, Math.Min(tgtOpenForeign, maxForeignByZar));
            maxCleared = Math.Round(maxCleared, 2);

            if (maxCleared <= 0) return null;

            bool isFullTarget = Math.Abs(maxCleared - tgtOpenForeign) <= 0.01M;
            targetBaseCleared = isFullTarget ? tgtOpenBase : Math.Min(tgtOpenBase, Math.Round(tgtOrigBase * (maxCleared / tgtOrigForeign), 2));

            // Amount is taken as the home figure when it is positive and not merely equal, within
            // 0.01, to ForeignAmount; it is scaled down if the foreign match was capped. Otherwise
            // the home figure is the matched foreign amount at spot.
            decimal requestedZar = match.Amount > 0 && (match.ForeignAmount == null || match.ForeignAmount <= 0 || Math.Abs(match.Amount - match.ForeignAmount.Value) > 0.01M) 
                                ? (maxCleared < requestedForeign ? Math.Round(match.Amount * maxCleared / requestedForeign, 2) : match.Amount) 
                                : Math.Round(maxCleared * spotRate, 2);

            // Example: target 100 at 20.00 (2,000), source 2,100, spot 21.00, Amount 2,100. Here
            // 100 is matched, the target clears 2,000, the source clears fully at 2,100 within the
            // 0.02 tolerance, a customer gain of 100.
            bool isFullSource = Math.Abs(requestedZar - srcOpenBase) <= 0.02M;
            sourceBaseCleared = isFullSource ? srcOpenBase : Math.Min(srcOpenBase, Math.Round(requestedZar, 2));
            foreignMatched = maxCleared;
        }
        // ---------------------------------------------------------
        // CASE 3/4: SOURCE FOREIGN (e.g. Foreign vs ZAR Target, or Foreign vs Foreign)
        // ---------------------------------------------------------
        else
        {
            // Source is foreign here. The spot rate is for the source currency, with the same
            // request override and a fallback to the source line's rate.
            decimal spotRate = match.CrossCurrencyExchangeRate is > 0
                ? match.CrossCurrencyExchangeRate.Value
                : await _forexService.GetCurrentRateAsync(sourceLine.CurrencyId!.Value, effectiveDate);
            if (spotRate <= 0) spotRate = srcSpotRate;

            // The source's remaining foreign amount valued at spot, which caps how much
            // home-currency debt it can settle.
            decimal srcOpenBaseAtSpot = Math.Round(srcOpenForeign * spotRate, 2);

            if (!tgtIsForeign)
            {
                // Target is ZAR: pays debt in ZAR
                allocCurrencyId = sourceLine.CurrencyId!.Value;
                // Same reading of Amount as in the previous case. When it falls back,
                // ForeignAmount is converted at spot; the caller's skip rule makes it positive
                // whenever Amount is not.
                decimal requestedZar = match.Amount > 0 && (match.ForeignAmount == null || match.ForeignAmount <= 0 || Math.Abs(match.Amount - match.ForeignAmount.Value) > 0.01M) 
                                    ? match.Amount 
                                    : Math.Round(match.ForeignAmount.GetValueOrDefault() * spotRate, 2);

                decimal maxCleared_Zar = Math.Min(requestedZar, Math.Min(tgtOpenBase, srcOpenBaseAtSpot));
                maxCleared_Zar = Math.Round(maxCleared_Zar, 2);

                if (maxCleared_Zar <= 0) return null;

                // The foreign amount taken from the source is the requested ForeignAmount, scaled
                // by the same factor if the home amount was capped, or else the home amount
                // converted back at spot. It never exceeds the source's open foreign.
                decimal maxForeignCleared = match.ForeignAmount is > 0
                    ? Math.Min(srcOpenForeign, maxCleared_Zar < requestedZar ? Math.Round(match.ForeignAmount.Value * maxCleared_Zar / requestedZar, 2) : match.ForeignAmount.Value)
                    : Math.Min(srcOpenForeign, Math.Round(maxCleared_Zar / spotRate, 2));

                // Example: receipt 100 at 18.00 (1,800), invoice 2,000 home, spot 19.00,
                // ForeignAmount 100. The invoice clears 1,900 and the receipt its full 1,800, a
                // customer loss of 100.
                bool isFullSource = Math.Abs(maxForeignCleared - srcOpenForeign) <= 0.01M;
                sourceBaseCleared = isFullSource ? srcOpenBase : Math.Min(srcOpenBase, Math.Round(srcOrigBase * (maxForeignCleared / srcOrigForeign), 2));

                targetBaseCleared = maxCleared_Zar; // Target is ZAR, cleared 1:1
                foreignMatched = maxForeignCleared;
            }
            else
            {
                // Both are Foreign
                decimal targetSpotRate = await _forexService.GetCurrentRateAsync(targetLine.CurrencyId!.Value, effectiveDate);
                // No request override applies to the target currency here; only the service rate
                // or the target line's own rate.
                if (targetSpotRate <= 0) targetSpotRate = tgtSpotRate;

                // The row is recorded in the target currency. So the source line's foreign
                // allocated field is not updated below, and its foreign open amount is later
                // derived from base at its own rate.
                allocCurrencyId = targetLine.CurrencyId!.Value;
                decimal requestedForeignInTarget = match.ForeignAmount is > 0 ? match.ForeignAmount.Value : match.Amount;

                decimal srcZarEquivalentOpen = Math.Round(srcOpenForeign * spotRate, 2);

                // The source's open value is converted to home at the source spot, then into the
                // target currency at the target spot, giving how much of the target it can clear.
                decimal maxCleared_ByTarget = Math.Min(requestedForeignInTarget, Math.Min(tgtOpenForeign, Math.Round(srcZarEquivalentOpen / targetSpotRate, 2)));
                maxCleared_ByTarget = Math.Round(maxCleared_ByTarget, 2);

                if (maxCleared_ByTarget <= 0) return null;

                // The target match goes back through home currency to the source currency. For
                // example, 50 at 20.00 is 1,000, which at a source spot of 12.50 uses 80 of the
                // source.
                decimal maxCleared_Zar = Math.Round(maxCleared_ByTarget * targetSpotRate, 2);
                decimal maxCleared_SourceForeign = Math.Min(srcOpenForeign, Math.Round(maxCleared_Zar / spotRate, 2));

                bool isFullTarget = Math.Abs(maxCleared_ByTarget - tgtOpenForeign) <= 0.01M;
                targetBaseCleared = isFullTarget ? tgtOpenBase : Math.Min(tgtOpenBase, Math.Round(tgtOrigBase * (maxCleared_ByTarget / tgtOrigForeign), 2));

                bool isFullSource = Math.Abs(maxCleared_SourceForeign - srcOpenForeign) <= 0.01M;
                sourceBaseCleared = isFullSource ? srcOpenBase : Math.Min(srcOpenBase, Math.Round(srcOrigBase * (maxCleared_SourceForeign / srcOrigForeign), 2));

                foreignMatched = maxCleared_ByTarget;
            }
        }

        // 3. Compute Realized FX Gain/Loss in Base Currency (ZAR)
        // Customer: Receipt (Credit, spotRateAtReceipt) vs Invoice (Debit, origRate)
        // Loss: Debt requires more ZAR to clear. Gain: Debt requires less ZAR to clear.
        decimal realizedFx = 0;
        // Customer sign: positive when more home value came off the receipt than off the invoice;
        // the supplier sign is the reverse. The journal sides, balance adjustments and cleared
        // totals all depend on this convention.
        if (isCustomer)
        {
            // sourceBaseCleared (Receipt Spot rate) - targetBaseCleared (Invoice Orig rate)
            realizedFx = Math.Round(sourceBaseCleared - targetBaseCleared, 2);
        }
        else
        {
            // Supplier: targetBaseCleared (Invoice Orig rate) - sourceBaseCleared (Payment Spot rate)
            realizedFx = Math.Round(targetBaseCleared - sourceBaseCleared, 2);
        }

        // 4. Update Line Properties
        // Update Target Line
        targetLine.AllocatedAmount = Math.Round(targetLine.AllocatedAmount + targetBaseCleared, 2);
        // Only a foreign target allocated in its own currency accumulates the foreign figure.
        // Otherwise its foreign field mirrors the base field, which UnallocateAsync relies on when
        // releasing.
        if (tgtIsForeign && allocCurrencyId == targetLine.CurrencyId)
        {
            targetLine.ForeignAllocatedAmount = Math.Round(targetLine.ForeignAllocatedAmount + foreignMatched, 2);
        }
        else
        {
            // If target is ZAR or Cross-currency, match foreign allocation to base if different currency
            targetLine.ForeignAllocatedAmount = targetLine.AllocatedAmount;
        }

        // Update Source Line
        sourceLine.AllocatedAmount = Math.Round(sourceLine.AllocatedAmount + sourceBaseCleared, 2);
        // A foreign source matched in another currency keeps its foreign field unchanged, while a
        // home source mirrors base.
        if (srcIsForeign && allocCurrencyId == sourceLine.CurrencyId)
        {
            sourceLine.ForeignAllocatedAmount = Math.Round(sourceLine.ForeignAllocatedAmount + foreignMatched, 2);
        }
        else if (!srcIsForeign)
        {
            sourceLine.ForeignAllocatedAmount = sourceLine.AllocatedAmount;
        }

        // 5. Post Realized FX Journal if significant (>= 0.01)
        Guid? realizedFxJournalId = null;
        // Differences below one cent post no journal, which leaves the id null and the callers'
        // cached balance untouched.
        if (Math.Abs(realizedFx) >= 0.01M)
        {
            // The absolute value is posted and the sign picks the sides. The period comes from the
            // preferred id, then the effective date, then the latest open period; if none is
            // found, an exception aborts the allocation.
            var fxAmount = Math.Abs(realizedFx);

            // Resolve open financial period for both Customers and Suppliers
            var periodId = await ResolveOpenPeriodIdAsync(effectiveDate, preferredPeriodId, isCustomer: isCustomer);

            // References fall back to fixed labels when the line's journal is not loaded or has no
            // reference.
            string srcRef = sourceLine.Journal?.Reference ?? "SRC";
            string tgtRef = targetLine.Journal?.Reference ?? "INV";

            var fxJournal = new BackendModels.JournalEntry
            {
                JournalId = Guid.NewGuid(),
                JournalDate = effectiveDate,
                Reference = Truncate($"FX-{srcRef}-{tgtRef}", 100),
                Description = Truncate($"Realized Forex {(realizedFx > 0 ? "Gain" : "Loss")} on {tgtRef} settled by {srcRef} ({accountName})", 500),
                FinancialPeriodId = periodId,
                IsPosted = true,
            };

            // Control Account Line (Debtors 1230 or Creditors 2100)
            // Gain => Debit on control account; Loss => Credit on control account.
            bool isCustomerGain = realizedFx > 0;
            // A positive amount debits the control account in both ledgers, raising a debtors
            // balance and lowering a creditors balance in step with the callers' CurrentBalance
            // changes. The line is marked fully allocated and flagged as a forex adjustment, so
            // LoadJournalLineAsync never selects it.
            fxJournal.Lines.Add(new BackendModels.JournalLine
            {
                AccountId = controlGlAccountId,
                Debit = isCustomerGain ? fxAmount : 0,
                Credit = isCustomerGain ? 0 : fxAmount,
                Narration = Truncate($"Realized FX {(isCustomerGain ? "Gain" : "Loss")}: {srcRef} -> {tgtRef}", 255),
                CustomerAccountId = isCustomer ? accountId : null,
                SupplierAccountId = !isCustomer ? accountId : null,
                CurrencyId = allocCurrencyId,
                ForeignAmount = 0,
                ExchangeRate = 1.000000M,
                AllocatedAmount = fxAmount,
                ForeignAllocatedAmount = 0,
                IsFxAdjustment = true
            });

            // Realized Forex P&L Line
            // Gain => Credit on P&L; Loss => Debit on P&L.
            fxJournal.Lines.Add(new BackendModels.JournalLine
            {
                AccountId = realizedFxGlAccountId,
                Debit = isCustomerGain ? 0 : fxAmount,
                Credit = isCustomerGain ? fxAmount : 0,
                Narration = Truncate($"Realized FX {(isCustomerGain ? "Gain" : "Loss")} ({accountName}): {srcRef} -> {tgtRef}", 255),
                CurrencyId = homeCurrency.CurrencyId,
                ForeignAmount = fxAmount,
                ExchangeRate = 1.000000M,
                IsFxAdjustment = false
            });

            // Only added here; the SaveChangesAsync that stores the allocation row also persists
            // the journal.
            _context.JournalEntries.Add(fxJournal);
            realizedFxJournalId = fxJournal.JournalId;
        }

        // Amount is the target's base cleared. The source's figure is not stored and is recomputed
        // from Amount and RealizedFxGainLoss wherever it is needed.
        var allocation = new BackendModels.SubLedgerAllocation
        {
            AllocationId = Guid.NewGuid(),
            SourceLineId = sourceLine.JournalLineId,
            TargetLineId = targetLine.JournalLineId,
            Amount = targetBaseCleared,
            CurrencyId = allocCurrencyId,
            ForeignAmount = foreignMatched,
            TargetExchangeRate = tgtSpotRate,
            SourceExchangeRate = srcSpotRate,
            RealizedFxGainLoss = realizedFx,
            RealizedFxJournalId = realizedFxJournalId,
            CustomerAccountId = isCustomer ? accountId : null,
            SupplierAccountId = !isCustomer ? accountId : null,
            DateAllocated = DateTime.Now,
            Notes = Truncate(match.Notes, 250)
        };

        _context.SubLedgerAllocations.Add(allocation);

        // Saving per match makes the new row visible to the database query in
        // GetLineOpenBalanceAsync when a later match in the caller's loop reads the same lines.
        await _context.SaveChangesAsync();

        return allocation;
    }

    /// <summary>
    /// Accepts either a journal line id or a document id and returns the matching line with its
    /// journal loaded, or null, on which the callers throw.
    /// </summary>
    private async Task<BackendModels.JournalLine?> LoadJournalLineAsync(Guid lineOrDocId)
    {
        // 1. Try to find by lineId
        var line = await _context.JournalLines
            .Include(l => l.Journal)
            .FirstOrDefaultAsync(l => l.JournalLineId == lineOrDocId);
        
        // A direct line-id match wins; document ids are tried only when no line has that id.
        if (line != null) return line;

        // 2. If not found, try to find by invoiceId/documentId
        // First try Customer Account
        var custDoc = await _context.CustomerTransactions
            .FirstOrDefaultAsync(t => t.DocumentId == lineOrDocId && t.PostedJournalId != null);
        
        // A posted customer document resolves to its journal's debtors-control line for that
        // customer, skipping forex adjustment lines. Once such a document is found and the debtors
        // account exists, that result is returned even if null, and suppliers are not tried.
        if (custDoc != null)
        {
            var debtors = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
            if (debtors != null)
            {
                return await _context.JournalLines
                    .Include(l => l.Journal)
                    .FirstOrDefaultAsync(l => l.JournalId == custDoc.PostedJournalId!.Value && 
                                             l.AccountId == debtors.AccountId && 
                                             l.CustomerAccountId == custDoc.CustomerAccountId &&
                                             !l.IsFxAdjustment);
            }
        }

        // Try Supplier Account
        var suppDoc = await _context.SupplierTransactions
            .FirstOrDefaultAsync(t => t.DocumentId == lineOrDocId && t.PostedJournalId != null);
        
        // Supplier documents resolve the same way, against the creditors control account.
        if (suppDoc != null)
        {
            var creditors = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
            if (creditors != null)
            {
                return await _context.JournalLines
                    .Include(l => l.Journal)
                    .FirstOrDefaultAsync(l => l.JournalId == suppDoc.PostedJournalId!.Value && 
                                             l.AccountId == creditors.AccountId && 
                                             l.SupplierAccountId == suppDoc.SupplierAccountId &&
                                             !l.IsFxAdjustment);
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves an open financial period, preferring a valid ambient context period.
    /// </summary>
    private async Task<Guid> ResolveOpenPeriodIdAsync(DateTime date, Guid? preferredPeriodId, bool isCustomer)
    {
        // 1. Try to match preferred/context period first if open
        if (preferredPeriodId != null && preferredPeriodId != Guid.Empty)
        {
            // A preferred period is used only if it exists and is open both overall and for the
            // requested ledger.
            var p = await _context.FinancialPeriods.FindAsync(preferredPeriodId.Value);
            if (p != null && !p.IsClosed && (isCustomer ? !p.IsCustomersClosed : !p.IsSuppliersClosed))
            {
                return p.FinancialPeriodId;
            }
        }

        // 2. Try to match period based on date
        var period = await _context.FinancialPeriods
            .FirstOrDefaultAsync(p => p.StartDate <= date && p.EndDate >= date &&
                                      !p.IsClosed && (isCustomer ? !p.IsCustomersClosed : !p.IsSuppliersClosed));
        // Otherwise the open period whose start and end dates include the date, with both ends
        // inclusive.
        if (period != null) return period.FinancialPeriodId;

        // 3. Fall back to most recent open period
        var fallback = await _context.FinancialPeriods
            .Where(p => !p.IsClosed && (isCustomer ? !p.IsCustomersClosed : !p.IsSuppliersClosed))
            .OrderByDescending(p => p.StartDate)
            .FirstOrDefaultAsync();
        // Last resort: the open period with the latest start date, even if it does not cover the
        // date.
        if (fallback != null) return fallback.FinancialPeriodId;

        throw new InvalidOperationException("No open financial period is available to post the Realized Forex Gain/Loss journal.");
    }

    /// <summary>
    /// Returns an empty string for null or empty input, which turns a null note into an empty one;
    /// longer text is cut to its first maxLen characters.
    /// </summary>
    private static string Truncate(string value, int maxLen)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Length > maxLen ? value[..maxLen] : value;
    }
}
