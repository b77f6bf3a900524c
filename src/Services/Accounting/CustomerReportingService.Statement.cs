/*
 * Builds an open-item customer statement from posted journal lines on the debtors control account
 * with account number "1230", dated up to the end date. It loads those lines and the sub-ledger
 * allocations that touch them, and sums how much of each line is allocated in home and in foreign
 * terms. It then keeps lines that still have an open balance or saw activity inside the reporting
 * window. It skips FX adjustment lines tied to realized-FX or reversal journals. The kept lines
 * feed a flat report list with one running balance across every customer, and then per-customer
 * statements with their own running balance, aging buckets, allocation traces and totals. Amounts
 * are shown in the customer's own currency only when useAccountCurrency is set and that currency
 * differs from home.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class CustomerReportingService
    {
        /// <summary>
        /// A null or Guid.Empty customerId means every customer. The end date limits which journals
        /// and allocations are read. The start date only decides whether fully settled lines are
        /// still shown. includeZeroBalances keeps customer statements that have no lines and a zero
        /// balance. Throws if the debtors account or the selected customer cannot be found.
        /// </summary>
        public async Task<StatementReport> GetStatementAsync(
            Guid? customerId,
            DateTime start,
            DateTime end,
            bool includeZeroBalances = false,
            bool useAccountCurrency = true)
        {
            // 1. Fetch configuration and parent objects
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();

            // Keyed by CurrencyId, this gives a fallback lookup when a customer's or line's
            // currency navigation property has not been loaded.
            var allCurrencyIds = await _context.Currencies
                .ToDictionaryAsync(c => c.CurrencyId);

            // The control account is found by its account number, and only journal lines posted to
            // it are read below.
            var debtorsAccount = await _context.ChartOfAccounts
                .FirstOrDefaultAsync(a => a.AccountNumber == "1230");

            // Without the control account there is nothing to report, so this fails rather than
            // returning an empty report.
            if (debtorsAccount == null) throw new Exception("Debtors Control account (1230) not found.");

            // Starts in home currency. The code and symbol are replaced later only for a single
            // selected customer shown in its foreign account currency.
            var report = new StatementReport
            {
                CurrencyCode = homeCurrency.Code,
                CurrencySymbol = homeCurrency.Symbol,
                UseAccountCurrency = useAccountCurrency
            };

            // Fetch all fiscal periods so we can properly resolve period names (including adjustment periods)
            var allPeriods = await _context.FinancialPeriods.OrderBy(p => p.StartDate).ToListAsync();
            // Dates are compared by day, so the time part of end is ignored. This period is handed
            // to GetAgingBucket as the reference for aging.
            var currentPeriod = allPeriods.FirstOrDefault(p => p.StartDate.Date <= end.Date && p.EndDate.Date >= end.Date);
            // When end falls outside every period, this takes the period with the latest start
            // date, because allPeriods is sorted by StartDate. It stays null when no periods
            // exist.
            if (currentPeriod == null)
            {
                currentPeriod = allPeriods.LastOrDefault();
            }

            // 2. Fetch relevant journal lines on the debtors account up to end date.
            var query = _context.JournalLines
                .Include(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
                .Include(l => l.Customer)
                .Include(l => l.Currency)
                .Where(l => l.AccountId == debtorsAccount.AccountId
                            && l.Journal.IsPosted
                            && (l.Journal.FinancialPeriod == null || l.Journal.FinancialPeriod.StartDate <= end)
                            && (l.Journal.JournalDate <= end || (l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate <= end)));

            // Guid.Empty counts as no filter. Filtering here also narrows lineIds, and therefore
            // the allocations loaded below, to this customer.
            if (customerId.HasValue && customerId.Value != Guid.Empty)
            {
                query = query.Where(l => l.CustomerAccountId == customerId.Value);
            }

            // Ordering by journal date here also fixes the order of initialPeriodLines, and so the
            // order of the running balance in report.Lines.
            var lines = await query.OrderBy(l => l.Journal.JournalDate).ToListAsync();

            // 3. Fetch allocations matching these lines.
            // A journal is dated by its financial period when it has one, otherwise by its journal date.
            var lineIds = lines.Select(l => l.JournalLineId).ToHashSet();

            // Both sides of an allocation, and its realized FX journal if it has one, must be
            // dated on or before end. Each is dated by its period's start when a period exists,
            // otherwise by its journal date. At least one side must be a loaded line, so an
            // allocation against a line of another account or customer can still appear.
            var allocQuery = _context.SubLedgerAllocations
                .Include(a => a.SourceLine).ThenInclude(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
                .Include(a => a.TargetLine).ThenInclude(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
                .Include(a => a.RealizedFxJournal).ThenInclude(j => j.FinancialPeriod)
                .Where(a => a.SourceLine != null && a.SourceLine.Journal != null &&
                            (a.SourceLine.Journal.FinancialPeriod != null ? a.SourceLine.Journal.FinancialPeriod.StartDate <= end : a.SourceLine.Journal.JournalDate <= end) &&
                            a.TargetLine != null && a.TargetLine.Journal != null &&
                            (a.TargetLine.Journal.FinancialPeriod != null ? a.TargetLine.Journal.FinancialPeriod.StartDate <= end : a.TargetLine.Journal.JournalDate <= end) &&
                            (a.RealizedFxJournal == null ||
                             (a.RealizedFxJournal.FinancialPeriod != null ? a.RealizedFxJournal.FinancialPeriod.StartDate <= end : a.RealizedFxJournal.JournalDate <= end)) &&
                            (lineIds.Contains(a.SourceLineId) || lineIds.Contains(a.TargetLineId)));

            var allocations = await allocQuery.ToListAsync();

            // Home amount allocated per journal line, summed over all of that line's allocations
            // on either side.
            var allocatedByLine = new Dictionary<Guid, decimal>();
            // Foreign amount allocated per line. It uses the allocation's foreign amount when
            // positive, otherwise the same home figure as above.
            var allocatedForeignByLine = new Dictionary<Guid, decimal>();
            // Allocations grouped by the line they settle. Used to find when a settled debit was
            // last paid.
            var allocationsByTargetLine = new Dictionary<Guid, List<SubLedgerAllocation>>();
            var allocationsBySourceLine = new Dictionary<Guid, List<SubLedgerAllocation>>();
            // Realized FX journal ids. FX adjustment lines posted in these journals are excluded
            // from the statement.
            var allocationJournalIds = new HashSet<Guid>();
            foreach (var alloc in allocations)
            {
                // The source side carries the realized FX gain or loss and the target side does
                // not. For example, Amount 100 with RealizedFxGainLoss 5 adds 105 to the source
                // line and 100 to the target line.
                var homeAllocated = alloc.Amount + alloc.RealizedFxGainLoss;
                allocatedByLine[alloc.SourceLineId] = allocatedByLine.GetValueOrDefault(alloc.SourceLineId) + homeAllocated;
                allocatedByLine[alloc.TargetLineId] = allocatedByLine.GetValueOrDefault(alloc.TargetLineId) + alloc.Amount;

                // Foreign amounts tracking:
                // If a foreign amount is available, we use it; otherwise we fallback to home currency amounts.
                decimal foreignSourceAmount = alloc.ForeignAmount > 0m ? alloc.ForeignAmount : homeAllocated;
                // A zero or negative ForeignAmount falls back to the home amounts, so a
                // home-currency allocation counts equally in both dictionaries.
                decimal foreignTargetAmount = alloc.ForeignAmount > 0m ? alloc.ForeignAmount : alloc.Amount;
                allocatedForeignByLine[alloc.SourceLineId] = allocatedForeignByLine.GetValueOrDefault(alloc.SourceLineId) + foreignSourceAmount;
                allocatedForeignByLine[alloc.TargetLineId] = allocatedForeignByLine.GetValueOrDefault(alloc.TargetLineId) + foreignTargetAmount;
                // Allocation lists are created on first use per line id.
                if (!allocationsByTargetLine.ContainsKey(alloc.TargetLineId))
                    allocationsByTargetLine[alloc.TargetLineId] = new List<SubLedgerAllocation>();
                allocationsByTargetLine[alloc.TargetLineId].Add(alloc);

                if (!allocationsBySourceLine.ContainsKey(alloc.SourceLineId))
                    allocationsBySourceLine[alloc.SourceLineId] = new List<SubLedgerAllocation>();
                allocationsBySourceLine[alloc.SourceLineId].Add(alloc);

                // Only allocations that produced a realized FX journal contribute here.
                if (alloc.RealizedFxJournalId != null)
                    allocationJournalIds.Add(alloc.RealizedFxJournalId.Value);
            }

            // 4. Find FX adjustment journal entries that reverse journals within these lines
            var allocationJournalEntryIds = lines.Select(l => l.JournalId).ToHashSet();
            // Holds journal ids, not line ids: each FX adjustment journal that reverses another
            // loaded journal, together with the journal it reverses.
            var fxReversingLineIds = new HashSet<Guid>();

            foreach (var l in lines)
            {
                // The reversed journal must itself be among the loaded lines' journals for the
                // pair to be recorded.
                if (l.IsFxAdjustment && l.Journal?.ReversalOfJournalId != null &&
                    allocationJournalEntryIds.Contains(l.Journal.ReversalOfJournalId.Value))
                {
                    // Both journals are recorded. Later only their FX adjustment lines are
                    // skipped, so ordinary lines in the reversed journal stay.
                    fxReversingLineIds.Add(l.JournalId);
                    fxReversingLineIds.Add(l.Journal.ReversalOfJournalId.Value);
                }
            }

            // 5. Process the lines and filter out those with 0 open balance
            var includedLineIds = new HashSet<Guid>();
            // Debit lines first. A line with both sides positive passes through both loops, but
            // includedLineIds is a set, so it is added once.
            foreach (var l in lines.Where(l => l.Debit > 0))
            {
                if (l.IsFxAdjustment && (allocationJournalIds.Contains(l.JournalId) || fxReversingLineIds.Contains(l.JournalId)))
                    continue;

                allocatedByLine.TryGetValue(l.JournalLineId, out var allocated);
                // The remaining amount can go negative when a debit is over-allocated. Math.Abs
                // below keeps such lines as open too.
                var remaining = l.Debit - allocated;
                // Differences up to half a cent count as settled. For example, debit 100.00 with
                // 99.996 allocated leaves 0.004, so the line is treated as settled.
                if (Math.Abs(remaining) > 0.005m)
                {
                    includedLineIds.Add(l.JournalLineId);
                }
                else
                {
                    // Settled FX adjustment debits are dropped outright. Other settled debits are
                    // kept only if they saw activity in the window.
                    if (!l.IsFxAdjustment)
                    {
                        var lastActivityDate = l.Journal.JournalDate;
                        if (allocationsByTargetLine.TryGetValue(l.JournalLineId, out var targetAllocations) && targetAllocations.Any())
                        {
                            // Last activity is the latest journal date of the lines that paid this
                            // debit, or the allocation date when that journal is missing. An
                            // invoice dated before start but paid inside the period is therefore
                            // still shown.
                            lastActivityDate = targetAllocations.Max(a => a.SourceLine?.Journal?.JournalDate ?? a.DateAllocated);
                        }

                        // The line is also kept when its own journal date, or its period's start,
                        // is on or after start.
                        if (lastActivityDate >= start || l.Journal.JournalDate >= start || (l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate >= start))
                        {
                            includedLineIds.Add(l.JournalLineId);
                        }
                    }
                }
            }

            // Credit lines follow the same tolerance. A settled credit is kept only if it was used
            // as an allocation source, and only if one of those allocations is dated within start
            // to end.
            foreach (var l in lines.Where(l => l.Credit > 0))
            {
                if (l.IsFxAdjustment && (allocationJournalIds.Contains(l.JournalId) || fxReversingLineIds.Contains(l.JournalId)))
                    continue;

                allocatedByLine.TryGetValue(l.JournalLineId, out var allocated);
                var remaining = l.Credit - allocated;
                if (Math.Abs(remaining) > 0.005m)
                {
                    includedLineIds.Add(l.JournalLineId);
                }
                else if (!l.IsFxAdjustment && allocationsBySourceLine.TryGetValue(l.JournalLineId, out var sourceAllocations) && sourceAllocations.Any())
                {
                    // If this opening credit was drawn down during the reporting period
                    if (sourceAllocations.Any(a => a.DateAllocated >= start && a.DateAllocated <= end))
                    {
                        includedLineIds.Add(l.JournalLineId);
                    }
                }
            }

            // The included lines keep the journal-date order of lines.
            var initialPeriodLines = lines.Where(l => includedLineIds.Contains(l.JournalLineId)).ToList();

            // 7. Resolve the selected customer and its currency
            CustomerAccount? selectedCustomer = null;
            // Defaults to home currency for the all-customers case and for customers without a
            // currency.
            Currency? targetCurrency = homeCurrency!;
            bool customerForeignCurrency = false;
            List<CustomerAccount> customersToCompile;

            if (customerId.HasValue && customerId.Value != Guid.Empty)
            {
                selectedCustomer = await _context.CustomerAccounts
                    .Include(c => c.DefaultCurrency)
                    .FirstOrDefaultAsync(c => c.CustomerAccountId == customerId.Value);

                if (selectedCustomer == null) throw new Exception("Customer not found.");

                // Determine the customer account currency
                Currency? custCurrency = selectedCustomer!.DefaultCurrency;
                // Falls back to the preloaded currency dictionary when the navigation property is
                // null but an id is set.
                if (custCurrency == null && selectedCustomer.DefaultCurrencyId.HasValue && allCurrencyIds.TryGetValue(selectedCustomer.DefaultCurrencyId.Value, out var defaultCurrency))
                {
                    custCurrency = defaultCurrency;
                }
                targetCurrency = custCurrency ?? homeCurrency!;
                // A currency counts as foreign only if it is not flagged as home and its id
                // differs from the home currency id.
                customerForeignCurrency = !targetCurrency.IsHome && targetCurrency.CurrencyId != homeCurrency!.CurrencyId;

                report.Title = "Customer Statement (Open Item)";
                report.AccountName = selectedCustomer!.CustomerName;
                // The displayed account number is the first eight hex characters of the customer
                // Guid, uppercased.
                report.AccountNumber = selectedCustomer.CustomerAccountId.ToString().Substring(0, 8).ToUpper();

                // The report header switches currency only in account-currency mode for a foreign
                // customer. Otherwise it stays in home currency.
                if (useAccountCurrency && customerForeignCurrency)
                {
                    report.CurrencyCode = targetCurrency.Code;
                    report.CurrencySymbol = targetCurrency.Symbol;
                }
            }
            else
            {
                report.Title = "Customer Statement (All Accounts)";
                report.AccountName = "All Customer Accounts";
                report.AccountNumber = "ALL";
            }

            // 8. Eager-load journal transactions
            var journalIds = initialPeriodLines.Select(l => l.JournalId).Distinct().ToList();

            // Transactions are keyed by posted journal id. At most one customer transaction per
            // journal is expected, because a repeated key makes the dictionary build throw.
            var transactions = await _context.CustomerTransactions
                .Where(t => t.PostedJournalId.HasValue && journalIds.Contains(t.PostedJournalId.Value))
                .ToDictionaryAsync(t => t.PostedJournalId!.Value);

            // A single running balance across all included lines and all customers, in date order.
            decimal runningBalance = 0m;

            foreach (var l in initialPeriodLines)
            {
                // In foreign account-currency mode for a selected customer, FX adjustment lines
                // are left out of the flat list.
                if (useAccountCurrency && selectedCustomer != null && customerForeignCurrency && l.IsFxAdjustment)
                    continue;

                // The line currency comes from the navigation property, then the id lookup, then
                // home currency.
                var lineCurrency = l.Currency ?? (l.CurrencyId.HasValue && allCurrencyIds.TryGetValue(l.CurrencyId.Value, out var mappedCurrency) ? mappedCurrency : homeCurrency!);
                bool isForeign = IsLineForeign(l, homeCurrency.CurrencyId);

                allocatedByLine.TryGetValue(l.JournalLineId, out var allocatedHome);
                allocatedForeignByLine.TryGetValue(l.JournalLineId, out var allocatedForeign);

                // This is the line's non-zero side minus the home amount allocated, clamped at
                // zero. For example, credit 50 with 60 allocated gives 0.
                var remainingHome = Math.Max(0m, (l.Debit > 0m ? l.Debit : l.Credit) - allocatedHome);
                var foreignOriginal = GetLineForeignOriginalAbs(l, homeCurrency.CurrencyId);
                var remainingForeign = Math.Max(0m, foreignOriginal - allocatedForeign);

                decimal debit, credit;
                // In foreign mode, debit and credit show the line's original foreign amount as
                // returned by GetLineForeignOriginalAbs, on the same side as the home figure.
                if (useAccountCurrency && selectedCustomer != null && customerForeignCurrency)
                {
                    debit = l.Debit > 0 ? foreignOriginal : 0;
                    credit = l.Credit > 0 ? foreignOriginal : 0;
                }
                else
                {
                    debit = l.Debit;
                    credit = l.Credit;
                }

                // The unallocated figure uses the remainder that matches the currency the amounts
                // are shown in.
                var unallocated = useAccountCurrency && selectedCustomer != null && customerForeignCurrency ? remainingForeign : remainingHome;

                runningBalance += debit - credit;

                // The journal's own period id is preferred, which resolves adjustment periods that
                // share dates with normal ones. Failing that, the period containing the journal
                // date is used.
                var recordedPeriod = l.Journal.FinancialPeriodId.HasValue
                    ? allPeriods.FirstOrDefault(p => p.FinancialPeriodId == l.Journal.FinancialPeriodId.Value)
                    : null;

                if (recordedPeriod == null)
                {
                    recordedPeriod = allPeriods.FirstOrDefault(p =>
                        l.Journal.JournalDate >= p.StartDate && l.Journal.JournalDate <= p.EndDate);
                }

                // Produces a label such as "name (P3)", or "Other Period" when no period matches.
                var periodDisplayName = recordedPeriod != null
                    ? $"{recordedPeriod.PeriodName} (P{recordedPeriod.PeriodNumber})"
                    : "Other Period";

                transactions.TryGetValue(l.JournalId, out var txn);
                // The description falls back in order through the narration, the journal
                // description, the document type and number, "Journal" plus the reference, and
                // finally "Journal Entry".
                string desc = !string.IsNullOrWhiteSpace(l.Narration) ? l.Narration : (!string.IsNullOrWhiteSpace(l.Journal.Description) ? l.Journal.Description : "");
                if (string.IsNullOrWhiteSpace(desc))
                {
                    desc = txn != null ? $"{txn.DocumentType} {txn.DocumentNumber}" : (!string.IsNullOrWhiteSpace(l.Journal.Reference) ? $"Journal {l.Journal.Reference}" : "Journal Entry");
                }

                // In all-customers mode, each description is prefixed with the customer name, or
                // "Unknown" when the line has no customer loaded.
                report.Lines.Add(new StatementLine
                {
                    JournalLineId = l.JournalLineId,
                    Date = l.Journal.JournalDate,
                    Reference = l.Journal.Reference,
                    Description = customerId.HasValue && customerId.Value != Guid.Empty
                        ? desc
                        : $"{(l.Customer != null ? l.Customer.CustomerName : "Unknown")} - {desc}",
                    Debit = debit,
                    Credit = credit,
                    UnallocatedAmount = unallocated,
                    RunningBalance = runningBalance,
                    CurrencyCode = lineCurrency.Code,
                    CurrencySymbol = lineCurrency.Symbol,
                    ExchangeRate = isForeign ? l.ExchangeRate : 1m,
                    ForeignDebit = l.Debit > 0 ? foreignOriginal : 0m,
                    ForeignCredit = l.Credit > 0 ? foreignOriginal : 0m,
                    ForeignUnallocatedAmount = remainingForeign,
                    IsFxAdjustment = l.IsFxAdjustment,
                    PeriodName = periodDisplayName,
                    DocumentId = txn?.DocumentId,
                    DocumentType = txn?.DocumentType.ToString()
                });
            }

            // Sum totals
            report.BaseTotalDue = lines.Sum(l => l.Debit - l.Credit);
            // BaseTotalDue above nets every loaded line, settled ones included. In foreign mode
            // the due total signs each non-FX line's ForeignAmount by its side, and uses the home
            // net for lines without a foreign amount.
            if (useAccountCurrency && selectedCustomer != null && customerForeignCurrency)
                report.TotalDue = lines.Where(l => !l.IsFxAdjustment).Sum(l => l.ForeignAmount > 0 ? (l.Debit > 0 ? l.ForeignAmount : -l.ForeignAmount) : l.Debit - l.Credit);
            else
                report.TotalDue = report.BaseTotalDue;

            // 9. Group by customer and compile
            var groupedByCustomer = initialPeriodLines.GroupBy(l => l.CustomerAccountId)
                                         .ToDictionary(g => g.Key ?? Guid.Empty, g => g.ToList());

            // A selected customer is compiled alone. Otherwise all non-suspended customers are
            // compiled, ordered by name, so lines of suspended customers appear in report.Lines
            // but get no statement.
            if (selectedCustomer != null)
            {
                customersToCompile = new List<CustomerAccount> { selectedCustomer };
            }
            else
            {
                customersToCompile = await _context.CustomerAccounts
                    .Include(c => c.DefaultCurrency)
                    .Where(c => !c.IsSuspended)
                    .OrderBy(c => c.CustomerName)
                    .ToListAsync();
            }

            // Each customer gets its own currency basis, running balance and aging, separate from
            // the flat list above.
            foreach (var customer in customersToCompile)
            {
                // Per-customer transaction currency basis
                Currency? custCurr = customer.DefaultCurrency;
                if (custCurr == null && customer.DefaultCurrencyId.HasValue && allCurrencyIds.TryGetValue(customer.DefaultCurrencyId.Value, out var mappedCustomerCurrency))
                {
                    custCurr = mappedCustomerCurrency;
                }
                // Customers with no resolvable currency are treated as home currency.
                custCurr ??= homeCurrency!;

                bool isForeignCust = !custCurr.IsHome && custCurr.CurrencyId != homeCurrency!.CurrencyId;
                // Foreign rendering is decided per customer, even when no single customer was
                // selected.
                bool renderForeign = useAccountCurrency && isForeignCust;

                // Customers without included lines get an empty list. They still get a statement
                // if their balance is non-zero or includeZeroBalances is set.
                groupedByCustomer.TryGetValue(customer.CustomerAccountId, out var customerLines);
                if (customerLines == null) customerLines = new List<JournalLine>();

                // Calculate base balance from all period lines
                var custPeriodLines = lines.Where(li => li.CustomerAccountId == customer.CustomerAccountId).ToList();
                // The home balance nets all loaded lines of the customer, including settled lines
                // that were excluded from display.
                var customerHomeBalance = custPeriodLines.Sum(li => li.Debit - li.Credit);

                // Translate/Sum closing balance in custom currency using unallocated remaining amounts
                decimal customerForeignBalance = 0m;
                // The foreign balance is the signed sum of the remaining amounts on non-FX lines,
                // with debits positive and credits negative.
                if (renderForeign)
                {
                    foreach (var line in custPeriodLines.Where(x => !x.IsFxAdjustment))
                    {
                        allocatedByLine.TryGetValue(line.JournalLineId, out var allocatedHome);
                        allocatedForeignByLine.TryGetValue(line.JournalLineId, out var allocatedForeign);

                        // Calculate the true original foreign amount from home currency parameters
                        var forAmount = GetLineForeignOriginalAbs(line, homeCurrency!.CurrencyId);
                        var remAmount = Math.Max(0m, forAmount - allocatedForeign);

                        // Lines booked in the customer's currency with a positive foreign amount
                        // use their foreign remainder directly.
                        if (line.CurrencyId != null && line.CurrencyId == custCurr!.CurrencyId && line.ForeignAmount > 0)
                        {
                            customerForeignBalance += (line.Debit > 0 ? 1m : -1m) * remAmount;
                        }
                        else
                        {
                            // Other lines convert their home remainder by the line's rate, rounded
                            // to 2 places. For example, 110 at rate 1.1 gives 100.00, negated for
                            // a credit. A rate of zero or below is replaced with 1, so the home
                            // amount is used.
                            var remHome = Math.Max(0m, (line.Debit > 0 ? line.Debit : line.Credit) - allocatedHome);
                            var clr = line.ExchangeRate > 0 ? line.ExchangeRate : 1m;
                            customerForeignBalance += (line.Debit > 0 ? 1m : -1m) * (clr > 0 ? Math.Round(remHome / clr, 2) : remHome);
                        }
                    }
                    // The accumulated sum is rounded once more, after adding the individually
                    // rounded parts.
                    customerForeignBalance = Math.Round(customerForeignBalance, 2);
                }
                else
                {
                    // Without foreign rendering, the customer's total due is simply the home
                    // balance.
                    customerForeignBalance = customerHomeBalance;
                }

                var customerRunningBalance = 0m;
                var lineItems = new List<StatementLine>();

                // These are signed unallocated amounts per aging bucket, so credits reduce the
                // bucket they fall into.
                decimal ageCurrent = 0m, age30 = 0m, age60 = 0m, age90 = 0m, age120Plus = 0m;

                // The customer's lines are re-sorted by journal date, which sets the order of the
                // per-customer running balance.
                foreach (var l in customerLines.OrderBy(l => l.Journal.JournalDate))
                {
                    // Foreign rendering drops FX adjustment lines here, just as the flat list does
                    // for a selected foreign customer.
                    if (renderForeign && l.IsFxAdjustment)
                        continue;

                    var lineCurrency = l.Currency ?? (l.CurrencyId.HasValue && allCurrencyIds.TryGetValue(l.CurrencyId.Value, out var mappedLineCurrency) ? mappedLineCurrency : homeCurrency!);
                    bool isForeign = IsLineForeign(l, homeCurrency.CurrencyId);

                    allocatedByLine.TryGetValue(l.JournalLineId, out var allocatedHome);
                    allocatedForeignByLine.TryGetValue(l.JournalLineId, out var allocatedForeign);

                    var remainingHome = Math.Max(0m, (l.Debit > 0m ? l.Debit : l.Credit) - allocatedHome);
                    var foreignOriginal = GetLineForeignOriginalAbs(l, homeCurrency.CurrencyId);
                    var remainingForeign = Math.Max(0m, foreignOriginal - allocatedForeign);

                    decimal debit = renderForeign ? (l.Debit > 0 ? foreignOriginal : 0) : l.Debit;
                    decimal credit = renderForeign ? (l.Credit > 0 ? foreignOriginal : 0) : l.Credit;
                    decimal unallocated = renderForeign ? remainingForeign : remainingHome;

                    customerRunningBalance += (debit - credit);

                    // Unlike the flat list, the period here is matched only by journal date, so a
                    // line in an adjustment period may show a different period name.
                    var recPeriod = allPeriods.FirstOrDefault(p => l.Journal.JournalDate >= p.StartDate && l.Journal.JournalDate <= p.EndDate);
                    var pName = recPeriod != null ? $"{recPeriod.PeriodName} (P{recPeriod.PeriodNumber})" : "Other Period";

                    transactions.TryGetValue(l.JournalId, out var txn);
                    string desc = !string.IsNullOrWhiteSpace(l.Narration) ? l.Narration : (!string.IsNullOrWhiteSpace(l.Journal.Description) ? l.Journal.Description : "");
                    if (string.IsNullOrWhiteSpace(desc))
                    {
                        desc = txn != null ? $"{txn.DocumentType} {txn.DocumentNumber}" : (!string.IsNullOrWhiteSpace(l.Journal.Reference) ? $"Journal {l.Journal.Reference}" : "Journal Entry");
                    }

                    lineItems.Add(new StatementLine
                    {
                        JournalLineId = l.JournalLineId,
                        Date = l.Journal.JournalDate,
                        Reference = l.Journal.Reference,
                        Description = desc,
                        Debit = debit,
                        Credit = credit,
                        UnallocatedAmount = unallocated,
                        RunningBalance = customerRunningBalance,
                        CurrencyCode = lineCurrency.Code,
                        CurrencySymbol = lineCurrency.Symbol,
                        ExchangeRate = isForeign ? l.ExchangeRate : 1m,
                        ForeignDebit = l.Debit > 0 ? foreignOriginal : 0m,
                        ForeignCredit = l.Credit > 0 ? foreignOriginal : 0m,
                        ForeignUnallocatedAmount = remainingForeign,
                        IsFxAdjustment = l.IsFxAdjustment,
                        PeriodName = pName,
                        DocumentId = txn?.DocumentId,
                        DocumentType = txn?.DocumentType.ToString()
                    });

                    // Bucketing (aging)
                    var bucket = GetAgingBucket(allPeriods, currentPeriod, end, l.Journal?.FinancialPeriodId, l.Journal?.JournalDate ?? DateTime.Today);
                    // The bucket value is the unallocated amount in display currency, negative for
                    // credits. A fully allocated line adds 0.
                    var buckVal = (l.Debit > 0 ? 1m : -1m) * unallocated;
                    // Bucket 0 is current and 1 to 3 are the next bands. Any other value returned
                    // by GetAgingBucket lands in the 120-plus bucket.
                    if (bucket == 0) ageCurrent += buckVal;
                    else if (bucket == 1) age30 += buckVal;
                    else if (bucket == 2) age60 += buckVal;
                    else if (bucket == 3) age90 += buckVal;
                    else age120Plus += buckVal;
                }

                // Filter out zero balances if configured
                if (!includeZeroBalances && lineItems.Count == 0 && Math.Round(customerForeignBalance, 2) == 0) continue;

                // Reached only when the customer has lines, a non-zero rounded balance, or
                // includeZeroBalances is set.
                var custDto = new CustomerStatementDto
                {
                    CustomerAccountId = customer.CustomerAccountId,
                    CustomerName = customer.CustomerName,
                    AccountNumber = customer.CustomerAccountId.ToString().Substring(0, 8).ToUpper(),
                    VatNumber = customer.VatNumber ?? string.Empty,
                    Address = customer.AddressInformation ?? string.Empty,
                    Email = string.Empty, // Fetched below
                    CurrencyCode = renderForeign ? custCurr.Code : homeCurrency!.Code,
                    CurrencySymbol = renderForeign ? custCurr.Symbol : homeCurrency!.Symbol,
                    CurrencyDecimalPlaces = renderForeign ? custCurr.DecimalPlaces : homeCurrency!.DecimalPlaces,
                    IsForeignCurrency = isForeignCust,
                    Lines = lineItems,
                    // Attach Open-Item source/target trace breakdowns for every allocation involving this customer
                    Allocations = allocations
                        .Where(a => a.CustomerAccountId == customer.CustomerAccountId)
                        .Select(a =>
                        {
                            // A non-positive foreign amount falls back to the home amount. The
                            // trace's Amount follows the customer's display currency.
                            decimal alForeignAmt = a.ForeignAmount > 0m ? a.ForeignAmount : a.Amount;
                            return new StatementLineAllocationDto
                            {
                                SourceLineId = a.SourceLineId,
                                TargetLineId = a.TargetLineId,
                                Amount = renderForeign ? alForeignAmt : a.Amount,
                                ForeignAmount = alForeignAmt,
                                RealizedFxGainLoss = a.RealizedFxGainLoss
                            };
                        }).ToList(),
                    TotalDue = customerForeignBalance,
                    BaseTotalDue = customerHomeBalance,
                    AgeCurrent = ageCurrent,
                    Age30 = age30,
                    Age60 = age60,
                    Age90 = age90,
                    Age120Plus = age120Plus
                };

                // Fetch email
                var emailEntry = await _context.CustomerEmails.FirstOrDefaultAsync(e => e.CustomerAccountId == customer.CustomerAccountId);
                // The first email row found for the customer is used. This runs one query per
                // compiled customer.
                if (emailEntry != null) custDto.Email = emailEntry.EmailAddress;

                // Statements are added in the order of customersToCompile.
                report.Statements.Add(custDto);
            }

            // Handle individual account reporting overrides
            if (selectedCustomer != null && report.Statements.Count == 1)
            {
                // For a single customer, the report total is replaced by that statement's total.
                // If the statement was filtered out, the total computed earlier stays.
                var cust = report.Statements[0];
                report.TotalDue = cust.TotalDue;
            }

            // The report holds the flat line list, the per-customer statements and the totals.
            return report;
        }
    }
}
