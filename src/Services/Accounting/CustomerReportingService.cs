using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class CustomerReportingService
{
    private readonly CompanyDbContext _context;
    private readonly ForexService _forexService;
    private readonly SubLedgerAllocationService _allocationService;

    public CustomerReportingService(CompanyDbContext context, ForexService? forexService = null, SubLedgerAllocationService? allocationService = null)
    {
        _context = context;
        _forexService = forexService ?? new ForexService(context);
        _allocationService = allocationService ?? new SubLedgerAllocationService(context, _forexService);
    }

    /// <summary>
    /// Returns how many periods (or months) older a document is than the reference point: 0 for the
    /// current or a future period, 1 for the period before it, and so on. Periods must be sorted by
    /// StartDate, because the result is a difference of list positions.
    /// </summary>
    private int GetAgingBucket(List<FinancialPeriod> periods, FinancialPeriod? referencePeriod, DateTime referenceDate, Guid? linePeriodId, DateTime docDate)
    {
        FinancialPeriod? linePeriod = null;

        if (linePeriodId.HasValue)
        {
            linePeriod = periods.FirstOrDefault(p => p.FinancialPeriodId == linePeriodId.Value);
        }

        // When the line's own period id is missing or isn't in the list, the period whose date
        // range holds the document date is used. Both ends of the range are inclusive.
        if (linePeriod == null)
        {
            linePeriod = periods.FirstOrDefault(p => docDate >= p.StartDate && docDate <= p.EndDate);
        }

        if (referencePeriod != null && linePeriod != null)
        {
            int refIdx = periods.IndexOf(referencePeriod);
            int lineIdx = periods.IndexOf(linePeriod);
            
            // IndexOf uses reference equality, so referencePeriod must be an instance taken from
            // this same list. An equal copy loaded separately gives -1 and falls through to the
            // month count below.
            if (refIdx >= 0 && lineIdx >= 0)
            {
                // A document dated in a later period than the reference would give a negative gap;
                // this is clamped to 0 so it lands in the current bucket.
                return Math.Max(0, refIdx - lineIdx);
            }
        }

        // Fallback: Calculate months difference from reference date or period start date
        int monthsDiff;
        // With a reference period, months are counted from its start date, so a document dated in
        // that period's first month scores 0. For example, a reference start of 2024-03-01 and a
        // document of 2023-12-15 give (2024-2023)*12 + (3-12) = 3.
        if (referencePeriod != null)
        {
            monthsDiff = (referencePeriod.StartDate.Year - docDate.Year) * 12 + (referencePeriod.StartDate.Month - docDate.Month);
        }
        else
        {
            // This counts calendar months only and ignores the day. A document on 31 Jan measured
            // against 1 Feb still scores 1.
            monthsDiff = (referenceDate.Year - docDate.Year) * 12 + (referenceDate.Month - docDate.Month);
        }
        
        return Math.Max(0, monthsDiff);
    }

    /// <summary>
    /// A line counts as foreign only when it has a non-empty currency other than home and a
    /// positive ForeignAmount. A foreign-currency line with a zero ForeignAmount is treated as
    /// home.
    /// </summary>
    private static bool IsLineForeign(JournalLine line, Guid homeCurrencyId)
    {
        if (line.CurrencyId.HasValue && line.CurrencyId.Value != Guid.Empty && line.CurrencyId.Value != homeCurrencyId)
        {
            return line.ForeignAmount > 0m;
        }
        return false;
    }

    /// <summary>
    /// Gives the line's original unsigned size in its account currency. FX adjustment lines return
    /// 0 so that revaluation never adds to an open balance.
    /// </summary>
    private static decimal GetLineForeignOriginalAbs(JournalLine line, Guid homeCurrencyId)
    {
        if (line.IsFxAdjustment)
        {
            return 0m;
        }

        // For home lines the debit wins when it is positive; otherwise the credit is used. A line
        // with both fields set reports only its debit.
        decimal homeAbs = line.Debit > 0 ? line.Debit : line.Credit;
        if (!IsLineForeign(line, homeCurrencyId))
        {
            return homeAbs;
        }

        return line.ForeignAmount;
    }

    /// <summary>
    /// Builds the aging report. Each active customer gets one row per currency, and each row's
    /// detail lines are put into 30-day-style buckets, where the bucket is the number of periods
    /// between the document and the target period.
    /// </summary>
    public async Task<AgeAnalysisReport> GetAgeAnalysisAsync(Guid? periodId, Guid? customerGroupId, bool includeZeroBalances = false, bool useAccountCurrency = false)
    {
        var periods = await _context.FinancialPeriods
            .AsNoTracking()
            .OrderBy(p => p.StartDate)
            .ToListAsync();

        FinancialPeriod? targetPeriod = null;
        if (periodId.HasValue)
        {
            targetPeriod = periods.FirstOrDefault(p => p.FinancialPeriodId == periodId.Value);
        }
        else
        {
            // Default to the latest period
            targetPeriod = periods.OrderByDescending(p => p.EndDate).FirstOrDefault();
        }

        var customersQuery = _context.CustomerAccounts
            .AsNoTracking()
            .Where(c => c.IsActive);

        if (customerGroupId.HasValue)
        {
            customersQuery = customersQuery.Where(c => c.CustomerGroupId == customerGroupId.Value);
        }

        var customers = await customersQuery.OrderBy(c => c.CustomerName).ToListAsync();

        // Journals, allocations and transactions dated after this cut-off are ignored throughout.
        var asOfDate = targetPeriod?.EndDate ?? DateTime.UtcNow;

        // Load allocations to compute remaining balances
        var allAllocations = await _context.SubLedgerAllocations
            .Include(a => a.SourceLine).ThenInclude(l => l.Journal)
            .Include(a => a.TargetLine)
            .Where(a => a.SourceLine.Journal.JournalDate <= asOfDate && a.TargetLine.Journal.JournalDate <= asOfDate)
            .AsNoTracking()
            .ToListAsync();

        // Allocations are keyed on the unordered pair of line ids, sorting the two ids so that A→B
        // and B→A share one key. GuidSequenceComparer is needed because arrays compare by
        // reference by default.
        var allocGroups = allAllocations.GroupBy(a => new Guid[] { a.SourceLineId, a.TargetLineId }.OrderBy(id => id).ToArray(), new GuidSequenceComparer())
            .Select(g => new
            {
                Ids = g.Key,
                TotalDomestic = g.Sum(a => a.Amount),
                TotalForeign = g.Sum(a => a.ForeignAmount)
            })
            .ToDictionary(g => g.Ids, new GuidSequenceComparer());

        // These filters must stay the same as the statement, ledger and candidate queries, so that
        // every report sees the same set of customer lines. FX adjustment lines are left out here
        // and only here affect nothing.
        var allLines = await _context.JournalLines
            .Include(l => l.Journal)
            .Include(l => l.Currency)
            .Where(l => l.Journal.JournalDate <= asOfDate &&
                        l.CustomerAccountId != null &&
                        l.Journal.Status == JournalStatus.Posted &&
                        l.Control == null &&
                        l.AllocationColumn == null &&
                        l.AccountCodeId != null &&
                        !l.IsFxAdjustment)
            .OrderBy(l => l.Journal.JournalDate)
            .ToListAsync();

        var groupedLines = allLines.GroupBy(l => l.CustomerAccountId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        var customerTransactions = await _context.CustomerTransactions
            .Include(t => t.Customer)
            .Include(t => t.Currency)
            .Where(t => t.Status == SalesDocumentStatus.Active && t.DocumentDate <= asOfDate)
            .ToListAsync();
        var groupedCustomerTransactions = customerTransactions.GroupBy(t => t.CustomerAccountId).ToDictionary(g => g.Key, g => g.ToList());

        // Journals whose lines don't net to zero within some currency group are dropped from aging
        // completely. Every line of each journal is reloaded, not just the customer lines, so that
        // the check covers the whole journal.
        var journalIds = allLines.Select(l => l.JournalId).Distinct().ToList();
        var unbalancedJournalIds = new HashSet<Guid>();
        if (journalIds.Any())
        {
            var journalLinesGrouped = await _context.JournalLines
                .Where(l => journalIds.Contains(l.JournalId))
                .GroupBy(l => new { l.JournalId, CurrencyId = l.CurrencyId ?? Guid.Empty })
                .Select(g => new
                {
                    g.Key.JournalId,
                    g.Key.CurrencyId,
                    Debit = g.Sum(l => l.Debit),
                    Credit = g.Sum(l => l.Credit),
                    ForeignDebit = g.Sum(l => l.ForeignDebit),
                    ForeignCredit = g.Sum(l => l.ForeignCredit)
                })
                .AsNoTracking()
                .ToListAsync();

            // Home, empty and sub-ledger currency groups are tested on their domestic debit and
            // credit; other currencies are tested on their foreign amounts. Any difference other
            // than an exact zero marks the journal as unbalanced, so rounding residue also
            // excludes it.
            var unbalancedGroups = journalLinesGrouped
                .Where(g => g.CurrencyId == Guid.Empty || IsSubLedgerCurrency(HomeCurrencyId.HasValue ? HomeCurrencyId.Value : Guid.Empty, g.CurrencyId) ? (g.Debit - g.Credit != 0) : (g.ForeignDebit - g.ForeignCredit != 0))
                .Select(g => g.JournalId)
                .ToList();
            unbalancedJournalIds = new HashSet<Guid>(unbalancedGroups);
        }

        var report = new AgeAnalysisReport
        {
            PeriodName = targetPeriod?.PeriodName ?? "Latest",
            AsOfDate = asOfDate
        };

        var homeCurrency = await _forexService.GetHomeCurrencyAsync();

        foreach (var customer in customers)
        {
            // Step 1: Group by Currency
            var currencyGroups = new Dictionary<Guid, List<JournalLine>>();

            if (groupedLines.TryGetValue(customer.CustomerAccountId, out var custLines))
            {
                foreach (var line in custLines)
                {
                    // Unbalanced journals are skipped here, before grouping, so that none of their
                    // lines feeds a balance in any branch below.
                    if (unbalancedJournalIds.Contains(line.JournalId)) continue;
                    Guid curId = line.CurrencyId ?? Guid.Empty;
                    if (!currencyGroups.ContainsKey(curId)) currencyGroups[curId] = new List<JournalLine>();
                    currencyGroups[curId].Add(line);
                }
            }

            var txByCurrency = new Dictionary<Guid, List<CustomerTransaction>>();
            if (groupedCustomerTransactions.TryGetValue(customer.CustomerAccountId, out var custTxs))
            {
                txByCurrency = custTxs.GroupBy(t => t.CurrencyId ?? Guid.Empty).ToDictionary(g => g.Key, g => g.ToList());
            }

            // Currencies that have transactions but no surviving journal lines still get a group.
            // Their line list is empty, so only transaction-driven details can come out of such a
            // group.
            foreach (var currencyId in txByCurrency.Keys)
            {
                if (!currencyGroups.ContainsKey(currencyId))
                {
                    currencyGroups[currencyId] = new List<JournalLine>();
                }
            }

            foreach (var kvp in currencyGroups)
            {
                Guid currencyId = kvp.Key;
                var lines = kvp.Value;
                txByCurrency.TryGetValue(currencyId, out var currentTxs);

                var customerRow = new AgeAnalysisRow
                {
                    CustomerAccountId = customer.CustomerAccountId,
                    CustomerName = customer.CustomerName
                };

                bool processedFifo = false;

                // When the report is in account currency and this currency is a sub-ledger one,
                // amounts come from foreign totals. Every other case is handled in the
                // home-currency branch further down.
                if (useAccountCurrency && IsSubLedgerCurrency(homeCurrency.CurrencyId, currencyId))
                {
                    if (currentTxs != null && currentTxs.Any())
                    {
                        foreach (var tx in currentTxs)
                        {
                            if (!tx.PostedJournalId.HasValue) continue;
                            // The journal id is used as the allocation lookup key here, so
                            // allocations match only when a line id equals a journal id.
                            Guid sourceLineId = tx.PostedJournalId.Value;

                            // Only the debit-side lines of the posted journal make up the invoice
                            // total. Because Debit > 0 is required, the net can be negative only
                            // when a line carries both a debit and a larger credit.
                            decimal lineTotalAbs = lines.Where(l => l.Debit > 0 && l.JournalId == tx.PostedJournalId.Value)
                                                        .Sum(l => l.Debit - l.Credit);

                            decimal allocatedLocal = 0m;
                            decimal allocatedForeign = 0m;

                            var applicableGroups = allocGroups
                                .Where(kvpG => kvpG.Key[0] == sourceLineId || kvpG.Key[1] == sourceLineId)
                                .ToList();

                            foreach (var kvpG in applicableGroups)
                            {
                                allocatedLocal += kvpG.Value.TotalDomestic;
                                allocatedForeign += kvpG.Value.TotalForeign;
                            }

                            decimal remainingLocalAbs = lineTotalAbs - allocatedLocal;
                            decimal remainingForeignAbs = 0m;

                            // The foreign amount is the full document total, not reduced by
                            // foreign allocations. It is filled in only while some domestic amount
                            // is still open.
                            if (remainingLocalAbs > 0.005m)
                            {
                                remainingForeignAbs = tx.ForeignTotalNet + tx.ForeignTotalVat + tx.ForeignTotalCharges + tx.ForeignTotalAddSubs;
                            }

                            if (remainingForeignAbs <= 0.005m && remainingLocalAbs > 0.005m)
                            {
                                remainingForeignAbs = 0m;
                            }

                            // A document that is settled to within half a cent is dropped, which
                            // also leaves processedFifo unchanged.
                            if (remainingLocalAbs <= 0.005m) continue;
                            processedFifo = true;

                            bool lineIsCreditBalance = false;
                            foreach (var l in lines.Where(l => l.JournalId == tx.PostedJournalId.Value && l.Debit > 0))
                            {
                                if (l.Credit > l.Debit) lineIsCreditBalance = true;
                            }

                            // The sign is flipped only when one of the journal's debit lines also
                            // has a larger credit on the same line.
                            decimal signedLocal = lineIsCreditBalance ? -remainingLocalAbs : remainingLocalAbs;
                            decimal signedForeign = lineIsCreditBalance ? -remainingForeignAbs : remainingForeignAbs;

                            var aging = new AgeAnalysisAging();

                            int monthsDiff = GetAgingBucket(periods, targetPeriod, asOfDate, tx.FinancialPeriodId, tx.DocumentDate);

                            if (monthsDiff <= 0) aging.M0_30 = useAccountCurrency ? signedForeign : signedLocal;
                            else if (monthsDiff == 1) aging.M31_60 = useAccountCurrency ? signedForeign : signedLocal;
                            else if (monthsDiff == 2) aging.M61_90 = useAccountCurrency ? signedForeign : signedLocal;
                            else if (monthsDiff == 3) aging.M91_120 = useAccountCurrency ? signedForeign : signedLocal;
                            else if (monthsDiff == 4) aging.M121_150 = useAccountCurrency ? signedForeign : signedLocal;
                            else if (monthsDiff == 5) aging.M151_180 = useAccountCurrency ? signedForeign : signedLocal;
                            else aging.OlderThan180 = useAccountCurrency ? signedForeign : signedLocal;

                            customerRow.Rows.Add(new AgeAnalysisRowDetail
                            {
                                DateAllocated = asOfDate,
                                DocumentReference = $"Inv {tx.DocumentNumber}",
                                DocumentDate = tx.DocumentDate,
                                Amount = useAccountCurrency ? (lineIsCreditBalance ? -remainingForeignAbs : remainingForeignAbs) : (lineIsCreditBalance ? -remainingLocalAbs : remainingLocalAbs),
                                Aging = aging
                            });
                        }

                        // This second pass picks up journal lines that no transaction accounts
                        // for, such as manual journals or receipts, so they age on their own.
                        foreach (var l in lines)
                        {
                            if (l.Control != null || l.AllocationColumn != null || l.AccountCodeId == null) continue;
                            if (currentTxs.Any(t => t.PostedJournalId == l.JournalId)) continue;

                            decimal allocatedAmt = allAllocations.Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId).Sum(a => a.Amount);
                            decimal allocatedForeignAmt = allAllocations.Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId).Sum(a => a.ForeignAmount);
                            decimal balanceDomestic = (l.Debit - l.Credit) - allocatedAmt;
                            decimal balance = (l.ForeignDebit - l.ForeignCredit) - allocatedForeignAmt;
                            // Whether a line is still open is decided on the domestic balance, but
                            // it is reported and aged on the foreign balance.
                            if (Math.Abs(balanceDomestic) <= 0.005m) continue;
                            processedFifo = true;

                            var aging = new AgeAnalysisAging();

                            int monthsDiff = GetAgingBucket(periods, targetPeriod, asOfDate, l.FinancialPeriodId, l.Journal.JournalDate);

                            if (monthsDiff <= 0) aging.M0_30 = balance;
                            else if (monthsDiff == 1) aging.M31_60 = balance;
                            else if (monthsDiff == 2) aging.M61_90 = balance;
                            else if (monthsDiff == 3) aging.M91_120 = balance;
                            else if (monthsDiff == 4) aging.M121_150 = balance;
                            else if (monthsDiff == 5) aging.M151_180 = balance;
                            else aging.OlderThan180 = balance;

                            customerRow.Rows.Add(new AgeAnalysisRowDetail
                            {
                                DateAllocated = asOfDate,
                                DocumentReference = l.Memo ?? l.Description ?? "Journal Entry",
                                DocumentDate = l.Journal.JournalDate,
                                Amount = balance,
                                Aging = aging
                            });
                        }
                    }
                    else
                    {
                        // With no transactions in this currency, every open line is aged
                        // individually at its foreign size. The foreign sign is taken from the
                        // remaining domestic balance.
                        foreach (var l in lines)
                        {
                            decimal allocatedAmt = allAllocations.Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId).Sum(a => a.Amount);
                            decimal balanceDomestic = (l.Debit - l.Credit) - allocatedAmt;
                            if (Math.Abs(balanceDomestic) <= 0.005m) continue;
                            
                            decimal originalAbs = GetLineForeignOriginalAbs(l, homeCurrency.CurrencyId);
                            decimal allocatedForeignAmt = allAllocations.Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId).Sum(a => a.ForeignAmount);

                            // For example, an original of 1,000 foreign with 400 allocated and a
                            // negative domestic remainder gives -600.
                            decimal balanceForeign = Math.Sign(balanceDomestic) * (originalAbs - allocatedForeignAmt);

                            var aging = new AgeAnalysisAging();

                            int monthsDiff = GetAgingBucket(periods, targetPeriod, asOfDate, l.FinancialPeriodId, l.Journal.JournalDate);

                            if (monthsDiff <= 0) aging.M0_30 = useAccountCurrency ? balanceForeign : balanceDomestic;
                            else if (monthsDiff == 1) aging.M31_60 = useAccountCurrency ? balanceForeign : balanceDomestic;
                            else if (monthsDiff == 2) aging.M61_90 = useAccountCurrency ? balanceForeign : balanceDomestic;
                            else if (monthsDiff == 3) aging.M91_120 = useAccountCurrency ? balanceForeign : balanceDomestic;
                            else if (monthsDiff == 4) aging.M121_150 = useAccountCurrency ? balanceForeign : balanceDomestic;
                            else if (monthsDiff == 5) aging.M151_180 = useAccountCurrency ? balanceForeign : balanceDomestic;
                            else aging.OlderThan180 = useAccountCurrency ? balanceForeign : balanceDomestic;

                            customerRow.Rows.Add(new AgeAnalysisRowDetail
                            {
                                DateAllocated = asOfDate,
                                DocumentReference = l.Memo ?? l.Description ?? "Journal Entry",
                                DocumentDate = l.Journal.JournalDate,
                                Amount = balanceDomestic,
                                Aging = aging
                            });
                        }
                    }
                }
                else
                {
                    // This is the home-currency path, or the account-currency path for a currency
                    // that isn't a sub-ledger one.
                    if (currentTxs != null && currentTxs.Any())
                    {
                    foreach (var tx in currentTxs)
                    {
                        if (!tx.PostedJournalId.HasValue) continue;
                        Guid sourceLineId = tx.PostedJournalId.Value;

                        decimal lineTotal = lines.Where(l => l.Debit > 0 && l.JournalId == tx.PostedJournalId.Value)
                                                  .Sum(l => l.Debit - l.Credit);

                        decimal allocatedLocal = 0m;
                        decimal allocatedForeign = 0m;

                        var applicableGroups = allocGroups
                            .Where(kvpG => kvpG.Key[0] == sourceLineId || kvpG.Key[1] == sourceLineId)
                            .ToList();

                        foreach (var kvpG in applicableGroups)
                        {
                            allocatedLocal += kvpG.Value.TotalDomestic;
                            allocatedForeign += kvpG.Value.TotalForeign;
                        }

                        // The open amount is worked out on magnitudes and the sign of the original
                        // total is reapplied afterwards. For example, a total of -500 with 200
                        // allocated leaves 300, which becomes -300.
                        decimal lineSignMultiplier = lineTotal < 0 ? -1m : 1m;

                        decimal remainingLocalAbs = Math.Abs(lineTotal) - allocatedLocal;
                        decimal remainingForeignAbs = 0m;

                        if (remainingLocalAbs > 0.005m)
                        {
                            remainingForeignAbs = tx.ForeignTotalNet + tx.ForeignTotalVat + tx.ForeignTotalCharges + tx.ForeignTotalAddSubs;
                        }

                        if (remainingForeignAbs <= 0.005m && remainingLocalAbs > 0.005m)
                        {
                            remainingForeignAbs = 0m;
                        }

                        if (remainingLocalAbs <= 0.005m) continue;
                        processedFifo = true;

                        decimal remainingLocal = remainingLocalAbs * lineSignMultiplier;
                        decimal remainingForeign = remainingForeignAbs * lineSignMultiplier;

                        bool lineIsCreditBalance = lineSignMultiplier < 0;
                        {
                            decimal txAmountRemaining = useAccountCurrency ? remainingForeign : remainingLocal;
                            if (lineIsCreditBalance)
                            {
                                txAmountRemaining = -Math.Abs(txAmountRemaining);
                            }

                            var aging = new AgeAnalysisAging();

                            int monthsDiff = GetAgingBucket(periods, targetPeriod, asOfDate, tx.FinancialPeriodId, tx.DocumentDate);

                            if (monthsDiff <= 0) aging.M0_30 = txAmountRemaining;
                            else if (monthsDiff == 1) aging.M31_60 = txAmountRemaining;
                            else if (monthsDiff == 2) aging.M61_90 = txAmountRemaining;
                            else if (monthsDiff == 3) aging.M91_120 = txAmountRemaining;
                            else if (monthsDiff == 4) aging.M121_150 = txAmountRemaining;
                            else if (monthsDiff == 5) aging.M151_180 = txAmountRemaining;
                            else aging.OlderThan180 = txAmountRemaining;

                            customerRow.Rows.Add(new AgeAnalysisRowDetail
                            {
                                DateAllocated = asOfDate,
                                DocumentReference = $"Inv {tx.DocumentNumber}",
                                DocumentDate = tx.DocumentDate,
                                Amount = txAmountRemaining,
                                Aging = aging
                            });
                        }
                    }

                    foreach (var l in lines)
                    {
                        if (l.Control != null || l.AllocationColumn != null || l.AccountCodeId == null) continue;
                        // currentTxs is non-null and non-empty inside this branch, so this Any
                        // call can't throw.
                        if (currentTxs.Any(t => t.PostedJournalId == l.JournalId)) continue;

                        decimal allocatedAmt = allAllocations.Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId).Sum(a => a.Amount);
                        decimal allocatedForeignAmt = allAllocations.Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId).Sum(a => a.ForeignAmount);
                        
                        decimal totalDomestic = l.Debit - l.Credit;
                        decimal balanceDomestic = totalDomestic - allocatedAmt;

                        // For home lines the foreign base is the unsigned debit-or-credit, while
                        // foreign lines use the signed foreign net. The multiplier therefore flips
                        // foreign lines that were already negative.
                        decimal signMultiplier = totalDomestic < 0 ? -1m : 1m;
                        decimal balanceForeign = (IsLineForeign(l, homeCurrency.CurrencyId)
                            ? (l.ForeignDebit - l.ForeignCredit)
                            : (l.Debit > 0 ? l.Debit : l.Credit)) - allocatedForeignAmt;
                        balanceForeign *= signMultiplier;

                        var aging = new AgeAnalysisAging();

                        int monthsDiff = GetAgingBucket(periods, targetPeriod, asOfDate, l.FinancialPeriodId, l.Journal.JournalDate);

                        if (monthsDiff <= 0) aging.M0_30 = useAccountCurrency ? balanceForeign : balanceDomestic;
                        else if (monthsDiff == 1) aging.M31_60 = useAccountCurrency ? balanceForeign : balanceDomestic;
                        else if (monthsDiff == 2) aging.M61_90 = useAccountCurrency ? balanceForeign : balanceDomestic;
                        else if (monthsDiff == 3) aging.M91_120 = useAccountCurrency ? balanceForeign : balanceDomestic;
                        else if (monthsDiff == 4) aging.M121_150 = useAccountCurrency ? balanceForeign : balanceDomestic;
                        else if (monthsDiff == 5) aging.M151_180 = useAccountCurrency ? balanceForeign : balanceDomestic;
                        else aging.OlderThan180 = useAccountCurrency ? balanceForeign : balanceDomestic;

                        customerRow.Rows.Add(new AgeAnalysisRowDetail
                        {
                            DateAllocated = asOfDate,
                            DocumentReference = l.Memo ?? l.Description ?? "Journal Entry",
                            DocumentDate = l.Journal.JournalDate,
                            Amount = balanceDomestic,
                            Aging = aging
                        });
                    }
                    }
                    else
                    {
                        // The customer's whole net for this currency is checked first, so that a
                        // group whose open lines cancel each other produces no details at all.
                        decimal networkNet = lines.Sum(l => (l.Debit - l.Credit) - allAllocations
                            .Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId)
                            .Sum(a => a.Amount));

                        if (Math.Abs(networkNet) <= 0.005m)
                        {
                            continue;
                        }

                        processedFifo = true;

                        var allDetailLines = new List<AgeAnalysisRowDetail>();

                        foreach (var l in lines)
                        {
                            decimal allocatedAmt = allAllocations.Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId).Sum(a => a.Amount);
                            decimal allocatedForeignAmt = allAllocations.Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId).Sum(a => a.ForeignAmount);
                            
                            decimal totalDomestic = l.Debit - l.Credit;
                            decimal balanceDomestic = totalDomestic - allocatedAmt;
                            if (Math.Abs(balanceDomestic) <= 0.005m) continue;

                            decimal signMultiplier = totalDomestic < 0 ? -1m : 1m;
                            decimal originalAbs = GetLineForeignOriginalAbs(l, homeCurrency.CurrencyId);
                            decimal balanceForeign = signMultiplier * (originalAbs - allocatedForeignAmt);

                            // Lines that share a reference text are merged into one detail. The
                            // merged detail keeps the earliest journal date, and that date alone
                            // picks its bucket.
                            var detail = allDetailLines.FirstOrDefault(d => d.DateAllocated == asOfDate && d.DocumentReference == (l.Memo ?? l.Description ?? "Journal Entry"));
                            if (detail == null)
                            {
                                detail = new AgeAnalysisRowDetail
                                {
                                    DateAllocated = asOfDate,
                                    DocumentReference = l.Memo ?? l.Description ?? "Journal Entry",
                                    DocumentDate = l.Journal.JournalDate
                                };
                                allDetailLines.Add(detail);
                            }
                            else if (l.Journal.JournalDate < detail.DocumentDate)
                            {
                                detail.DocumentDate = l.Journal.JournalDate;
                            }

                            if (useAccountCurrency)
                            {
                                detail.Amount += balanceForeign;
                            }
                            else
                            {
                                detail.Amount += balanceDomestic;
                            }
                        }

                        foreach (var detail in allDetailLines)
                        {
                            var aging = new AgeAnalysisAging();
                            // A null period id is passed so that the bucket comes from the merged
                            // date rather than from any one line's period.
                            int monthsDiff = GetAgingBucket(periods, targetPeriod, asOfDate, null, detail.DocumentDate);

                            decimal amountForAging = detail.Amount;
                            if (monthsDiff <= 0) aging.M0_30 = amountForAging;
                            else if (monthsDiff == 1) aging.M31_60 = amountForAging;
                            else if (monthsDiff == 2) aging.M61_90 = amountForAging;
                            else if (monthsDiff == 3) aging.M91_120 = amountForAging;
                            else if (monthsDiff == 4) aging.M121_150 = amountForAging;
                            else if (monthsDiff == 5) aging.M151_180 = amountForAging;
                            else aging.OlderThan180 = amountForAging;

                            customerRow.Rows.Add(new AgeAnalysisRowDetail
                            {
                                DateAllocated = detail.DateAllocated,
                                DocumentReference = detail.DocumentReference,
                                DocumentDate = detail.DocumentDate,
                                Amount = detail.Amount,
                                Aging = aging
                            });
                        }
                    }
                }

                // This catches a nonzero net that no earlier pass reported, for instance when
                // every invoice was settled but unmatched lines remain. The net is shown as one
                // unapplied amount.
                if (!processedFifo)
                {
                    decimal netGlBalance = lines.Sum(l => (l.Debit - l.Credit) - allAllocations
                        .Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId)
                        .Sum(a => a.Amount));

                    if (Math.Abs(netGlBalance) > 0.005m)
                    {
                        var earliestDate = lines.Min(l => (DateTime?)l.Journal.JournalDate) ?? asOfDate;
                        if (currentTxs != null && currentTxs.Any())
                        {
                            earliestDate = currentTxs.Min(t => (DateTime?)t.DocumentDate) ?? earliestDate;
                        }

                        var placeholderTx = currentTxs?.FirstOrDefault();
                        // The bucket uses the first transaction's period and date, falling back to
                        // the earliest line date. The DocumentDate shown is the earliest date
                        // across lines and transactions, so the two can differ.
                        int monthsDiff = GetAgingBucket(periods, targetPeriod, asOfDate, placeholderTx?.FinancialPeriodId, placeholderTx?.DocumentDate ?? earliestDate);

                        var aging = new AgeAnalysisAging();
                        if (monthsDiff <= 0) aging.M0_30 = netGlBalance;
                        else if (monthsDiff == 1) aging.M31_60 = netGlBalance;
                        else if (monthsDiff == 2) aging.M61_90 = netGlBalance;
                        else if (monthsDiff == 3) aging.M91_120 = netGlBalance;
                        else if (monthsDiff == 4) aging.M121_150 = netGlBalance;
                        else if (monthsDiff == 5) aging.M151_180 = netGlBalance;
                        else aging.OlderThan180 = netGlBalance;

                        customerRow.Rows.Add(new AgeAnalysisRowDetail
                        {
                            DateAllocated = asOfDate,
                            DocumentReference = useAccountCurrency && IsSubLedgerCurrency(homeCurrency.CurrencyId, currencyId) ? "Unapplied Net Balance (Account)" : "Unapplied Net Balance",
                            DocumentDate = earliestDate,
                            Amount = netGlBalance,
                            Aging = aging
                        });
                    }
                }

                // A row with no details is still added when zero balances are asked for, so a
                // customer can appear once for each currency it has.
                if (customerRow.Rows.Any() || includeZeroBalances)
                {
                    report.Customers.Add(customerRow);
                }
            }
        }

        return report;
    }

    /// <summary>
    /// Builds one statement per customer and currency: an opening balance, period journal lines
    /// with their allocations shown inline, sales documents, and journals that have no document.
    /// </summary>
    public async Task<StatementReport> GetStatementAsync(Guid? customerId, DateTime start, DateTime end, bool includeZeroBalances = false, bool useAccountCurrency = true)
    {
        var report = new StatementReport { StartDate = start, EndDate = end };

        var query = _context.JournalLines
            .Include(l => l.Account)
            .Include(l => l.CustomerAccount)
            .Include(l => l.Journal)
            .Include(l => l.Currency)
            .Where(l => l.Journal.Status == JournalStatus.Posted &&
                        l.Control == null &&
                        l.AllocationColumn == null &&
                        l.AccountCodeId != null &&
                        !l.IsFxAdjustment); // Exclude FX revaluation lines from statements

        if (customerId.HasValue)
        {
            query = query.Where(l => l.CustomerAccountId == customerId.Value);
        }
        else
        {
            query = query.Where(l => l.CustomerAccountId != null);
        }

        var lines = await query.OrderBy(l => l.Journal!.JournalDate).ToListAsync();

        var grouped = lines.GroupBy(l => l.CustomerAccountId).OrderBy(g => g.Key);
        var homeCurrency = await _forexService.GetHomeCurrencyAsync();

        foreach (var group in grouped)
        {
            // A null key is possible only when customerId is given. It is skipped so that the
            // Value below can't throw.
            if (group.Key == null) continue;
            var custLines = group.ToList();
            var customerName = custLines.First().CustomerAccount?.CustomerName ?? "Unknown";

            var customerRow = new StatementCustomerRow
            {
                CustomerAccountId = group.Key.Value,
                CustomerName = customerName
            };

            var currencyGroups = custLines.GroupBy(l => l.CurrencyId ?? Guid.Empty);

            foreach (var currencyGroup in currencyGroups)
            {
                var currencyLines = currencyGroup.ToList();
                var firstLine = currencyLines.First();

                // Skip unbalanced journals
                var jIds = currencyLines.Select(l => l.JournalId).Distinct().ToList();
                // This check runs one query per customer-currency group; the aging report batches
                // the same test into one query.
                var jLinesGrouped = await _context.JournalLines
                    .Where(l => jIds.Contains(l.JournalId))
                    .GroupBy(l => new { l.JournalId, CurrencyId = l.CurrencyId ?? Guid.Empty })
                    .Select(g => new
                    {
                        g.Key.JournalId,
                        g.Key.CurrencyId,
                        Debit = g.Sum(l => l.Debit),
                        Credit = g.Sum(l => l.Credit),
                        ForeignDebit = g.Sum(l => l.ForeignDebit),
                        ForeignCredit = g.Sum(l => l.ForeignCredit)
                    })
                    .AsNoTracking()
                    .ToListAsync();

                var unbalancedJIds = jLinesGrouped
                    .Where(g => g.CurrencyId == Guid.Empty || IsSubLedgerCurrency(HomeCurrencyId.HasValue ? HomeCurrencyId.Value : Guid.Empty, g.CurrencyId) ? (g.Debit - g.Credit != 0) : (g.ForeignDebit - g.ForeignCredit != 0))
                    .Select(g => g.JournalId)
                    .ToList();
                var unbalancedJournalIds = new HashSet<Guid>(unbalancedJIds);

                var filteredLines = currencyLines.Where(l => !unbalancedJournalIds.Contains(l.JournalId)).ToList();
                if (!filteredLines.Any())
                {
                    continue;
                }

                var customerCurrencyCode = useAccountCurrency && IsSubLedgerCurrency(homeCurrency.CurrencyId, firstLine.CurrencyId) && firstLine.Currency != null
                    ? firstLine.Currency.Code
                    : homeCurrency.Code;
                var foreignSymbol = firstLine.Currency?.Symbol ?? customerCurrencyCode;

                var currencyRow = new StatementCurrencyGroup
                {
                    CurrencyId = currencyGroup.Key,
                    CurrencyCode = customerCurrencyCode,
                    CurrencySymbol = foreignSymbol
                };

                // Compute opening balance up to StartDate
                decimal openDomestic = 0m;
                decimal openForeign = 0m;
                // The Account is loaded with the line and only the first line's account is
                // checked. Non-balance-sheet groups show no opening, no running movement and no
                // allocations.
                bool isBalanceSheet = firstLine.Account != null && 
                                       (firstLine.Account.Type == AccountType.Asset || 
                                        firstLine.Account.Type == AccountType.Liability || 
                                        firstLine.Account.Type == AccountType.Equity);

                if (isBalanceSheet)
                {
                    var openLines = filteredLines.Where(l => l.Journal!.JournalDate < start);
                    openDomestic += openLines.Sum(l => l.Debit - l.Credit);
                    if (useAccountCurrency && IsSubLedgerCurrency(homeCurrency.CurrencyId, firstLine.CurrencyId))
                    {
                        openForeign += openLines.Where(l => IsLineForeign(l, homeCurrency.CurrencyId))
                                   .Sum(l => l.ForeignDebit - l.ForeignCredit);
                    }
                    else
                    {
                        // When the report isn't in account currency, the foreign opening mirrors
                        // the domestic one.
                        openForeign += openDomestic;
                    }
                }

                // Also query active sales documents dated before the start date
                var custTransactionsBeforeStart = await _context.CustomerTransactions
                    .Where(t => t.CustomerAccountId == group.Key && t.Status == SalesDocumentStatus.Active && t.DocumentDate < start)
                    .ToListAsync();
                if (isBalanceSheet)
                {
                    foreach (var t in custTransactionsBeforeStart)
                    {
                        decimal d = t.TotalNet + t.VatAmount;
                        decimal f = t.ForeignTotalNet + t.ForeignTotalVat;
                        if (t.DocumentType == SalesDocumentType.Invoice)
                        {
                            openDomestic += d;
                            openForeign += f;
                        }
                        else if (t.DocumentType == SalesDocumentType.NoteCredit)
                        {
                            openDomestic -= d;
                            openForeign -= f;
                        }
                        else if (t.DocumentType == SalesDocumentType.NoteDebit)
                        {
                            openDomestic += d;
                            openForeign += f;
                        }
                    }
                }

                var allocations = await _context.SubLedgerAllocations
                    .Include(a => a.SourceLine).ThenInclude(l => l.Journal)
                    .Include(a => a.TargetLine).ThenInclude(l => l.Journal)
                    .Where(a => a.SourceLine.CustomerAccountId == group.Key && a.TargetLine.Journal!.JournalDate < start)
                    .ToListAsync();

                if (isBalanceSheet)
                {
                    foreach (var alloc in allocations)
                    {
                        openDomestic -= alloc.Amount;
                        openForeign -= alloc.ForeignAmount;
                    }
                }

                currencyRow.OpeningBalanceDomestic = openDomestic;
                currencyRow.OpeningBalanceForeign = openForeign;
                currencyRow.RunningBalanceDomestic = openDomestic;
                currencyRow.RunningBalanceForeign = openForeign;

                // Insert opening balance entry
                currencyRow.Entries.Add(new StatementEntry
                {
                    Date = start,
                    Reference = "OPENING",
                    Description = isBalanceSheet ? "Opening Balance" : "Pre-Period Balance",
                    DebitDomestic = 0,
                    DebitForeign = 0,
                    CreditDomestic = 0,
                    CreditForeign = 0,
                    RunningBalanceDomestic = openDomestic,
                    RunningBalanceForeign = openForeign
                });

                var periodLines = filteredLines.Where(l => l.Journal!.JournalDate >= start && l.Journal!.JournalDate <= end).ToList();

                var periodAllocations = await _context.SubLedgerAllocations
                    .Include(a => a.SourceLine).ThenInclude(l => l.Journal)
                    .Include(a => a.TargetLine).ThenInclude(l => l.Journal)
                    .Where(a => a.SourceLine.CustomerAccountId == group.Key && a.TargetLine.Journal!.JournalDate >= start && a.TargetLine.Journal!.JournalDate <= end)
                    .ToListAsync();

                var periodTransactions = new List<CustomerTransaction>();

                // The running balance moves first and the entry records that state before this
                // line's allocations are subtracted. The allocations then show up in the next
                // entry's balance.
                foreach (var line in periodLines)
                {
                    decimal deb = line.Debit;
                    decimal cred = line.Credit;
                    decimal debF = line.ForeignDebit;
                    decimal credF = line.ForeignCredit;

                    if (isBalanceSheet)
                    {
                        // In home mode RunningBalanceForeign isn't advanced here even though it
                        // started equal to the domestic opening.
                        if (useAccountCurrency && IsSubLedgerCurrency(homeCurrency.CurrencyId, firstLine.CurrencyId))
                        {
                            currencyRow.RunningBalanceForeign += (debF - credF);
                        }
                        currencyRow.RunningBalanceDomestic += (deb - cred);
                    }

                    // This repeats the query above once per line; its only effect is to refresh
                    // the list used to build postedTxIds.
                    custTransactionsBeforeStart = await _context.CustomerTransactions
                        .Where(t => t.CustomerAccountId == group.Key && t.Status == SalesDocumentStatus.Active && t.DocumentDate < start)
                        .ToListAsync();

                    var custTransactions = await _context.CustomerTransactions
                        .Where(t => t.CustomerAccountId == group.Key && t.Status == SalesDocumentStatus.Active && t.PostedJournalId == line.JournalId)
                        .ToListAsync();
                    periodTransactions.AddRange(custTransactions);

                    var entry = new StatementEntry
                    {
                        Date = line.Journal!.JournalDate,
                        Reference = line.Journal.BatchNo ?? line.Journal.JournalId.ToString().Substring(0, 8),
                        Description = line.Memo ?? line.Description,
                        DebitDomestic = deb,
                        CreditDomestic = cred,
                        DebitForeign = IsLineForeign(line, homeCurrency.CurrencyId) ? line.ForeignDebit : deb,
                        CreditForeign = IsLineForeign(line, homeCurrency.CurrencyId) ? line.ForeignCredit : cred,
                        RunningBalanceDomestic = currencyRow.RunningBalanceDomestic,
                        RunningBalanceForeign = currencyRow.RunningBalanceForeign
                    };

                    if (isBalanceSheet)
                    {
                        foreach (var alloc in periodAllocations.Where(a => a.SourceLineId == line.JournalLineId || a.TargetLineId == line.JournalLineId))
                        {
                            currencyRow.RunningBalanceDomestic -= alloc.Amount;
                            currencyRow.RunningBalanceForeign -= alloc.ForeignAmount;
                        }
                    }

                    // Entries are applied in DateAllocated order, so the last allocation wins for
                    // the reference, rate and currency code while the amounts add up.
                    foreach (var alloc in periodAllocations.Where(a => a.SourceLineId == line.JournalLineId || a.TargetLineId == line.JournalLineId).OrderBy(a => a.DateAllocated).ThenBy(a => a.SubLedgerAllocationId))
                    {
                        entry.Reference = alloc.Reference ?? alloc.PaymentType ?? entry.Reference;
                        entry.ExchangeRate = alloc.SourceExchangeRate != null && alloc.SourceExchangeRate != 0
                            ? alloc.SourceExchangeRate ?? 0m
                            : (deb > 0 && debF > 0 ? debF / deb : 0m);
                        entry.DocumentCurrencyCode = alloc.Currency?.Code;

                        bool isDebiting = line.Debit > 0;

                        if (isDebiting)
                        {
                            entry.CreditDomestic += alloc.Amount;
                            entry.CreditForeign += alloc.ForeignAmount;
                        }
                        else
                        {
                            entry.DebitDomestic += alloc.Amount;
                            entry.DebitForeign += alloc.ForeignAmount;
                        }
                    }

                    currencyRow.Entries.Add(entry);

                    foreach (var tx in custTransactions)
                    {
                        var txDebitLines = filteredLines.Where(fl => fl.JournalId == tx.PostedJournalId && fl.Debit > 0);
                        decimal totalDebitDomestic = txDebitLines.Sum(fl => fl.Debit);
                        decimal totalDebitForeign = IsSubLedgerCurrency(homeCurrency.CurrencyId, firstLine.CurrencyId) 
                                                  ? txDebitLines.Where(fl => IsLineForeign(fl, homeCurrency.CurrencyId)).Sum(fl => fl.ForeignDebit)
                                                  : totalDebitDomestic;

                        decimal docTotalDomestic = tx.TotalNet + tx.VatAmount;
                        decimal docTotalForeign = tx.ForeignTotalNet + tx.ForeignTotalVat;

                        // The journal's debit total is preferred; the document's own net plus VAT
                        // is used only when no debit line survived filtering. A credit note's
                        // debit-side figures are shown as a credit.
                        decimal finalDebitDomestic = totalDebitDomestic > 0 ? totalDebitDomestic : docTotalDomestic;
                        decimal finalDebitForeign = totalDebitForeign > 0 ? totalDebitForeign : docTotalForeign;

                        var custEntry = new StatementEntry
                        {
                            Date = tx.DocumentDate,
                            Reference = $"{tx.DocumentType}-{tx.DocumentNumber}",
                            Description = tx.Reference ?? $"{tx.DocumentType} Document",
                            ExchangeRate = tx.ExchangeRate,
                            DocumentCurrencyCode = tx.Currency?.Code,
                            DebitDomestic = 0m,
                            CreditDomestic = 0m,
                            DebitForeign = 0m,
                            CreditForeign = 0m,
                            RunningBalanceDomestic = currencyRow.RunningBalanceDomestic,
                            RunningBalanceForeign = currencyRow.RunningBalanceForeign
                        };

                        if (tx.DocumentType == SalesDocumentType.Invoice || tx.DocumentType == SalesDocumentType.NoteDebit)
                        {
                            custEntry.DebitDomestic = finalDebitDomestic;
                            custEntry.DebitForeign = finalDebitForeign;
                        }
                        else if (tx.DocumentType == SalesDocumentType.NoteCredit)
                        {
                            custEntry.CreditDomestic = finalDebitDomestic;
                            custEntry.CreditForeign = finalDebitForeign;
                        }

                        currencyRow.Entries.Add(custEntry);
                    }
                }

                // Fallback check: Detect posted accounting postings that are missing customer transaction records (Raw General Journals)
                var postedTxIds = new HashSet<Guid>(custTransactionsBeforeStart.Concat(periodTransactions).Where(t => t.PostedJournalId != null).Select(t => t.PostedJournalId!.Value));

                var unpostedJournalLines = currencyLines
                    .Where(l => !postedTxIds.Contains(l.JournalId))
                    .GroupBy(l => l.JournalId);

                foreach (var postGroup in unpostedJournalLines)
                {
                    var jIdKey = postGroup.Key;
                    var jLines = postGroup.ToList();
                    var firstJl = jLines.First();
                    DateTime jDate = firstJl.Journal!.JournalDate;
                    string jRef = firstJl.Journal.BatchNo ?? jIdKey.ToString().Substring(0, 8);
                    string jDesc = firstJl.Journal.Description ?? firstJl.Memo ?? "Manual Journal Entry";

                    // A start of MinValue means "from the beginning", so nothing is folded into
                    // the opening.
                    if (start.Date != DateTime.MinValue.Date && jDate.Date < start.Date)
                    {
                        if (isBalanceSheet)
                        {
                            decimal jOpenDomestic = jLines.Sum(l => l.Debit - l.Credit);
                            decimal jOpenForeign = useAccountCurrency && IsSubLedgerCurrency(homeCurrency.CurrencyId, firstJl.CurrencyId)
                                ? jLines.Where(l => IsLineForeign(l, homeCurrency.CurrencyId))
                                      .Sum(l => l.ForeignDebit - l.ForeignCredit)
                                : jOpenDomestic;
                            currencyRow.OpeningBalanceDomestic += jOpenDomestic;
                            currencyRow.OpeningBalanceForeign += jOpenForeign;
                            currencyRow.RunningBalanceDomestic += jOpenDomestic;
                            currencyRow.RunningBalanceForeign += jOpenForeign;
                            // The opening entry is always first at this point, so its balances are
                            // rewritten to include journals folded in late. Entries added earlier
                            // keep the older running balances.
                            if (currencyRow.Entries.Count > 0 && currencyRow.Entries[0].Reference == "OPENING")
                            {
                                currencyRow.Entries[0].RunningBalanceDomestic = currencyRow.OpeningBalanceDomestic;
                                currencyRow.Entries[0].RunningBalanceForeign = currencyRow.OpeningBalanceForeign;
                            }
                        }
                    }
                    else
                    {
                        decimal jDebit = jLines.Sum(l => l.Debit);
                        decimal jCredit = jLines.Sum(l => l.Credit);
                        decimal jDebitF = IsSubLedgerCurrency(homeCurrency.CurrencyId, firstJl.CurrencyId) 
                                        ? jLines.Where(l => IsLineForeign(l, homeCurrency.CurrencyId)).Sum(l => l.ForeignDebit)
                                        : jDebit;
                        decimal jCreditF = IsSubLedgerCurrency(homeCurrency.CurrencyId, firstJl.CurrencyId) 
                                         ? jLines.Where(l => IsLineForeign(l, homeCurrency.CurrencyId)).Sum(l => l.ForeignCredit)
                                         : jCredit;

                        if (isBalanceSheet)
                        {
                            if (useAccountCurrency && IsSubLedgerCurrency(homeCurrency.CurrencyId, firstJl.CurrencyId))
                            {
                                currencyRow.RunningBalanceForeign += (jDebitF - jCreditF);
                            }
                            currencyRow.RunningBalanceDomestic += (jDebit - jCredit);
                        }

                        currencyRow.Entries.Add(new StatementEntry
                        {
                            Date = jDate,
                            Reference = jRef,
                            Description = jDesc,
                            DebitDomestic = jDebit,
                            DebitForeign = jDebitF,
                            CreditDomestic = jCredit,
                            CreditForeign = jCreditF,
                            RunningBalanceDomestic = currencyRow.RunningBalanceDomestic,
                            RunningBalanceForeign = currencyRow.RunningBalanceForeign
                        });
                    }
                }

                // Sort the currency row entries chronologically
                currencyRow.Entries = currencyRow.Entries.OrderBy(e => e.Date).ThenBy(e => e.Reference == "OPENING" ? 0 : (e.Reference.StartsWith("Alloc") ? 2 : 1)).ToList();

                if (currencyRow.Entries.Any() || includeZeroBalances)
                {
                    // Period totals are left at zero when the statement runs from the beginning of
                    // time.
                    customerRow.TotalDebitDomestic += start.Date == DateTime.MinValue.Date ? 0m : periodLines.Sum(l => l.Debit);
                    customerRow.TotalCreditDomestic += start.Date == DateTime.MinValue.Date ? 0m : periodLines.Sum(l => l.Credit);
                    customerRow.TotalDebitForeign += start.Date == DateTime.MinValue.Date ? 0m : periodLines.Sum(l => IsLineForeign(l, homeCurrency.CurrencyId) ? l.ForeignDebit : l.Debit);
                    customerRow.TotalCreditForeign += start.Date == DateTime.MinValue.Date ? 0m : periodLines.Sum(l => IsLineForeign(l, homeCurrency.CurrencyId) ? l.ForeignCredit : l.Credit);
                    customerRow.ClosingBalanceDomestic += currencyRow.RunningBalanceDomestic;
                    customerRow.ClosingBalanceForeign += currencyRow.RunningBalanceForeign;

                    customerRow.Currencies.Add(currencyRow);
                }
            }

            if (customerRow.Currencies.Any() || includeZeroBalances)
            {
                report.Customers.Add(customerRow);
            }
        }

        return report;
    }

    /// <summary>
    /// Lists the customer's lines that are still open for matching, adding sales document details
    /// where there are any. Documents whose posted journal produced no open candidate are added at
    /// their full unallocated amount.
    /// </summary>
    public async Task<List<AllocationCandidate>> GetAllocationCandidatesAsync(Guid customerId)
    {
        var allAllocations = await _context.SubLedgerAllocations
            .Where(a => a.CustomerAccountId == customerId)
            .AsNoTracking()
            .ToListAsync();

        var allLines = await _context.JournalLines
            .Include(l => l.Journal)
            .Include(l => l.Currency)
            .Where(l => l.CustomerAccountId == customerId &&
                        l.Journal!.Status == JournalStatus.Posted &&
                        l.Control == null &&
                        l.AllocationColumn == null &&
                        l.AccountCodeId != null &&
                        !l.IsFxAdjustment && // Exclude FX revaluation lines
                        (l.Debit > 0 || l.Credit > 0))
            .OrderBy(l => l.Journal!.JournalDate)
            .ToListAsync();

        var journalIds = allLines.Select(l => l.JournalId).Distinct().ToList();
        var unbalancedJournalIds = new HashSet<Guid>();
        if (journalIds.Any())
        {
            var journalLinesGrouped = await _context.JournalLines
                .Where(l => journalIds.Contains(l.JournalId))
                .GroupBy(l => new { l.JournalId, CurrencyId = l.CurrencyId ?? Guid.Empty })
                .Select(g => new
                {
                    g.Key.JournalId,
                    g.Key.CurrencyId,
                    Debit = g.Sum(l => l.Debit),
                    Credit = g.Sum(l => l.Credit),
                    ForeignDebit = g.Sum(l => l.ForeignDebit),
                    ForeignCredit = g.Sum(l => l.ForeignCredit)
                })
                .AsNoTracking()
                .ToListAsync();

            var unbalancedGroups = journalLinesGrouped
                .Where(g => g.CurrencyId == Guid.Empty || IsSubLedgerCurrency(HomeCurrencyId.HasValue ? HomeCurrencyId.Value : Guid.Empty, g.CurrencyId) ? (g.Debit - g.Credit != 0) : (g.ForeignDebit - g.ForeignCredit != 0))
                .Select(g => g.JournalId)
                .ToList();
            unbalancedJournalIds = new HashSet<Guid>(unbalancedGroups);
        }

        var filteredLines = allLines.Where(l => !unbalancedJournalIds.Contains(l.JournalId)).ToList();

        var customerTransactions = await _context.CustomerTransactions
            .Include(t => t.Currency)
            .Where(t => t.CustomerAccountId == customerId && t.Status == SalesDocumentStatus.Active)
            .ToListAsync();

        var txByPostedJournalId = customerTransactions.Where(t => t.PostedJournalId != null).GroupBy(t => t.PostedJournalId!.Value).ToDictionary(g => g.Key, g => g.ToList());
        var candidates = new List<AllocationCandidate>();
        var homeCurrency = await _forexService.GetHomeCurrencyAsync();

        foreach (var line in filteredLines)
        {
            var allocatedAmt = allAllocations.Where(a => a.SourceLineId == line.JournalLineId || a.TargetLineId == line.JournalLineId).Sum(a => a.Amount);
            var allocatedForeignAmt = allAllocations.Where(a => a.SourceLineId == line.JournalLineId || a.TargetLineId == line.JournalLineId).Sum(a => a.ForeignAmount);

            decimal totalDomestic = line.Debit - line.Credit;
            decimal remainingDomestic = totalDomestic - allocatedAmt;

            decimal signMultiplier = totalDomestic < 0 ? -1m : 1m;
            // Only lines whose currency id is home use their home size. Lines with a null currency
            // fall to ForeignAmount, which IsLineForeign would treat differently.
            decimal originalAbs = line.CurrencyId.HasValue && line.CurrencyId.Value == homeCurrency.CurrencyId ? (line.Debit > 0 ? line.Debit : line.Credit) : line.ForeignAmount;
            decimal remainingForeign = signMultiplier * (originalAbs - allocatedForeignAmt);

            // A line is dropped only when both the domestic and the foreign remainder are within
            // half a cent.
            if (Math.Abs(remainingDomestic) <= 0.005m && Math.Abs(remainingForeign) <= 0.005m) continue;

            var cand = new AllocationCandidate
            {
                JournalLineId = line.JournalLineId,
                TransactionId = null,
                DocumentNumber = line.Journal!.BatchNo ?? line.Description ?? "Journal",
                DocumentDate = line.Journal.JournalDate,
                Reference = line.Journal.JournalId.ToString().Substring(0, 8),
                CurrencyCode = line.Currency?.Code ?? homeCurrency.Code,
                ExchangeRate = line.ExchangeRate > 0 ? line.ExchangeRate : 1m,
                TotalAmount = totalDomestic,
                ForeignTotalAmount = line.IsBaseCurrency ? totalDomestic : line.CurrencyAmount,
                RemainingAmount = remainingDomestic,
                ForeignRemainingAmount = remainingForeign
            };

            if (txByPostedJournalId.TryGetValue(line.JournalId, out var txs))
            {
                var tx = txs.FirstOrDefault(t => t.PostedJournalId == line.JournalId);
                if (tx != null)
                {
                    cand.TransactionId = tx.DocumentId;
                    cand.DocumentNumber = tx.DocumentNumber;
                    cand.IsCancelled = tx.Status == SalesDocumentStatus.Void || tx.Status == SalesDocumentStatus.Cancelled;
                    cand.CancellationReason = tx.CancellationReason;
                    cand.Reference = tx.Reference ?? tx.DocumentNumber;
                    cand.CurrencyCode = tx.Currency?.Code ?? cand.CurrencyCode;
                    cand.ExchangeRate = tx.ExchangeRate > 0 ? tx.ExchangeRate : cand.ExchangeRate;
                    // ForeignTotalAmount is replaced by the document total including charges and
                    // add-subs, but ForeignRemainingAmount keeps the line-based figure.
                    cand.ForeignTotalAmount = tx.ForeignTotalNet + tx.ForeignTotalVat + tx.ForeignTotalCharges + tx.ForeignTotalAddSubs;
                }
            }

            candidates.Add(cand);
        }

        var txJournalIds = customerTransactions.Where(t => t.PostedJournalId != null).Select(t => t.PostedJournalId!.Value).Distinct().ToList();
        var txLines = txJournalIds.Any() ? await _context.JournalLines
            .Include(l => l.Journal)
            .Where(l => txJournalIds.Contains(l.JournalId) && l.Debit > 0)
            .AsNoTracking()
            .ToListAsync() : new List<JournalLine>();

        var debitLinesByJournalId = txLines.GroupBy(l => l.JournalId).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var tx in customerTransactions.Where(t => t.PostedJournalId != null))
        {
            // A transaction already attached to an open line is skipped. A fully settled
            // transaction has no candidate, so it comes back here as open at full value.
            if (candidates.Any(c => c.TransactionId == tx.DocumentId)) continue;

            if (debitLinesByJournalId.TryGetValue(tx.PostedJournalId!.Value, out var fallbackLines))
            {
                decimal fallbackTotalDomestic = fallbackLines.Sum(l => l.Debit);
                decimal fallbackTotalForeign = fallbackLines.Sum(l => l.IsBaseCurrency ? l.Debit : l.CurrencyAmount);

                candidates.Add(new AllocationCandidate
                {
                    JournalLineId = fallbackLines.First().JournalLineId,
                    TransactionId = tx.DocumentId,
                    DocumentNumber = tx.DocumentNumber,
                    DocumentDate = tx.DocumentDate,
                    IsCancelled = tx.Status == SalesDocumentStatus.Void || tx.Status == SalesDocumentStatus.Cancelled,
                    CancellationReason = tx.CancellationReason,
                    Reference = tx.Reference ?? tx.DocumentNumber,
                    CurrencyCode = tx.Currency?.Code ?? homeCurrency.Code,
                    ExchangeRate = tx.ExchangeRate > 0 ? tx.ExchangeRate : 1m,
                    TotalAmount = fallbackTotalDomestic,
                    ForeignTotalAmount = tx.ForeignTotalNet + tx.ForeignTotalVat + tx.ForeignTotalCharges + tx.ForeignTotalAddSubs,
                    RemainingAmount = fallbackTotalDomestic,
                    ForeignRemainingAmount = tx.ForeignTotalNet + tx.ForeignTotalVat + tx.ForeignTotalCharges + tx.ForeignTotalAddSubs
                });
            }
        }

        return candidates;
    }

    /// <summary>
    /// Takes the matches from the request and hands them to the allocation service. Request
    /// validation and the posting of realized FX are both done there.
    /// </summary>
    public async Task AllocateTransactionsAsync(CreateAllocationRequest request)
    {
        // The customer id is required so that every match is recorded against one customer.
        var customerAccountId = request.CustomerAccountId ?? throw new Exception("Customer ID required.");
        var allocations = request.Matches.Select(m => new SubLedgerAllocationItemRequest
        {
            SourceLineId = m.SourceLineId,
            TargetLineId = m.TargetLineId,
            Amount = m.Amount,
            ForeignAmount = m.ForeignAmount,
            Notes = m.Notes
        }).ToList();

        await _allocationService.AllocateCustomerTransactionsAsync(
            customerAccountId,
            allocations,
            request.AllocationDate
        );
    }

    /// <summary>
    /// Like the statement but with no sales-document rows. The opening is always computed, and a
    /// start of MinValue puts every line in the period.
    /// </summary>
    public async Task<CustomerLedgerReport> GetLedgerDetailsAsync(Guid? customerId, DateTime start, DateTime end, bool useAccountCurrency = false)
    {
        var report = new CustomerLedgerReport { StartDate = start, EndDate = end, IsAccountCurrency = useAccountCurrency };

        var query = _context.JournalLines
            .Include(l => l.Account)
            .Include(l => l.CustomerAccount)
            .Include(l => l.Journal)
            .Include(l => l.Currency)
            .Where(l => l.Journal.Status == JournalStatus.Posted &&
                        l.Control == null &&
                        l.AllocationColumn == null &&
                        l.AccountCodeId != null &&
                        !l.IsFxAdjustment); // Exclude FX revaluation lines from ledger details

        if (customerId.HasValue)
        {
            query = query.Where(l => l.CustomerAccountId == customerId.Value);
        }
        else
        {
            query = query.Where(l => l.CustomerAccountId != null);
        }

        var lines = await query.OrderBy(l => l.Journal!.JournalDate).ToListAsync();
        var grouped = lines.GroupBy(l => l.CustomerAccountId).OrderBy(g => g.Key);
        var homeCurrency = await _forexService.GetHomeCurrencyAsync();

        foreach (var group in grouped)
        {
            if (group.Key == null) continue;
            var custLines = group.ToList();
            var customerName = custLines.First().CustomerAccount?.CustomerName ?? "Unknown";

            var customerRow = new CustomerLedgerRowGroup
            {
                CustomerAccountId = group.Key.Value,
                CustomerName = customerName
            };

            var currencyGroups = custLines.GroupBy(l => l.CurrencyId ?? Guid.Empty);

            foreach (var currencyGroup in currencyGroups)
            {
                var currencyLines = currencyGroup.ToList();
                var firstLine = currencyLines.First();

                // Skip unbalanced journals
                var jIds = currencyLines.Select(l => l.JournalId).Distinct().ToList();
                var jLinesGrouped = await _context.JournalLines
                    .Where(l => jIds.Contains(l.JournalId))
                    .GroupBy(l => new { l.JournalId, CurrencyId = l.CurrencyId ?? Guid.Empty })
                    .Select(g => new
                    {
                        g.Key.JournalId,
                        g.Key.CurrencyId,
                        Debit = g.Sum(l => l.Debit),
                        Credit = g.Sum(l => l.Credit),
                        ForeignDebit = g.Sum(l => l.ForeignDebit),
                        ForeignCredit = g.Sum(l => l.ForeignCredit)
                    })
                    .AsNoTracking()
                    .ToListAsync();

                var unbalancedJIds = jLinesGrouped
                    .Where(g => g.CurrencyId == Guid.Empty || IsSubLedgerCurrency(HomeCurrencyId.HasValue ? HomeCurrencyId.Value : Guid.Empty, g.CurrencyId) ? (g.Debit - g.Credit != 0) : (g.ForeignDebit - g.ForeignCredit != 0))
                    .Select(g => g.JournalId)
                    .ToList();
                var unbalancedJournalIds = new HashSet<Guid>(unbalancedJIds);

                var filteredLines = currencyLines.Where(l => !unbalancedJournalIds.Contains(l.JournalId)).ToList();
                if (!filteredLines.Any())
                {
                    continue;
                }

                var customerCurrencyCode = useAccountCurrency && IsSubLedgerCurrency(homeCurrency.CurrencyId, firstLine.CurrencyId) && firstLine.Currency != null
                    ? firstLine.Currency.Code
                    : homeCurrency.Code;
                var foreignSymbol = firstLine.Currency?.Symbol ?? customerCurrencyCode;

                var currencyRow = new CustomerLedgerCurrencyGroup
                {
                    CurrencyId = currencyGroup.Key,
                    CurrencyCode = customerCurrencyCode,
                    CurrencySymbol = foreignSymbol
                };

                // Compute opening balance
                decimal openDomestic = 0m;
                decimal openForeign = 0m;

                // The line opening is skipped for MinValue, but documents and allocations before
                // the start are still applied below. None exist before MinValue.
                if (start.Date != DateTime.MinValue.Date)
                {
                    var openLines = filteredLines.Where(l => l.Journal!.JournalDate < start);
                    openDomestic += openLines.Sum(l => l.Debit - l.Credit);
                    if (useAccountCurrency && IsSubLedgerCurrency(homeCurrency.CurrencyId, firstLine.CurrencyId))
                    {
                        openForeign += openLines.Where(l => IsLineForeign(l, homeCurrency.CurrencyId))
                                   .Sum(l => l.ForeignDebit - l.ForeignCredit);
                    }
                    else
                    {
                        openForeign += openDomestic;
                    }
                }

                // Query active sales documents dated before the start date
                var custTransactionsBeforeStart = await _context.CustomerTransactions
                    .Where(t => t.CustomerAccountId == group.Key && t.Status == SalesDocumentStatus.Active && t.DocumentDate < start)
                    .ToListAsync();

                foreach (var t in custTransactionsBeforeStart)
                {
                    decimal d = t.TotalNet + t.VatAmount;
                    decimal f = t.ForeignTotalNet + t.ForeignTotalVat;
                    if (t.DocumentType == SalesDocumentType.Invoice)
                    {
                        openDomestic += d;
                        openForeign += f;
                    }
                    else if (t.DocumentType == SalesDocumentType.NoteCredit)
                    {
                        openDomestic -= d;
                        openForeign -= f;
                    }
                    else if (t.DocumentType == SalesDocumentType.NoteDebit)
                    {
                        openDomestic += d;
                        openForeign += f;
                    }
                }

                var allocations = await _context.SubLedgerAllocations
                    .Include(a => a.SourceLine).ThenInclude(l => l.Journal)
                    .Include(a => a.TargetLine).ThenInclude(l => l.Journal)
                    .Where(a => a.SourceLine.CustomerAccountId == group.Key && a.TargetLine.Journal!.JournalDate < start)
                    .ToListAsync();

                foreach (var alloc in allocations)
                {
                    openDomestic -= alloc.Amount;
                    openForeign -= alloc.ForeignAmount;
                }

                currencyRow.OpeningBalanceDomestic = openDomestic;
                currencyRow.OpeningBalanceForeign = openForeign;
                currencyRow.RunningBalanceDomestic = openDomestic;
                currencyRow.RunningBalanceForeign = openForeign;

                // Insert opening balance entry
                currencyRow.Entries.Add(new CustomerLedgerEntry
                {
                    Date = start,
                    Reference = "OPENING",
                    Description = "Pre-Period Balance",
                    DebitDomestic = 0,
                    DebitForeign = 0,
                    CreditDomestic = 0,
                    CreditForeign = 0,
                    RunningBalanceDomestic = openDomestic,
                    RunningBalanceForeign = openForeign
                });

                // With a MinValue start, every line counts regardless of the end date.
                var periodLines = filteredLines.Where(l => start.Date == DateTime.MinValue.Date || (l.Journal!.JournalDate >= start && l.Journal!.JournalDate <= end)).ToList();

                var periodAllocations = await _context.SubLedgerAllocations
                    .Include(a => a.SourceLine).ThenInclude(l => l.Journal)
                    .Include(a => a.TargetLine).ThenInclude(l => l.Journal)
                    .Where(a => a.SourceLine.CustomerAccountId == group.Key && start.Date != DateTime.MinValue.Date && a.TargetLine.Journal!.JournalDate >= start && a.TargetLine.Journal!.JournalDate <= end)
                    .ToListAsync();

                foreach (var line in periodLines)
                {
                    decimal deb = line.Debit;
                    decimal cred = line.Credit;

                    if (useAccountCurrency && IsSubLedgerCurrency(homeCurrency.CurrencyId, firstLine.CurrencyId))
                    {
                        currencyRow.RunningBalanceForeign += (line.ForeignDebit - line.ForeignCredit);
                    }
                    else
                    {
                        currencyRow.RunningBalanceForeign += (deb - cred);
                    }
                    currencyRow.RunningBalanceDomestic += (deb - cred);

                    foreach (var alloc in periodAllocations.Where(a => a.SourceLineId == line.JournalLineId || a.TargetLineId == line.JournalLineId))
                    {
                        currencyRow.RunningBalanceDomestic -= alloc.Amount;
                        currencyRow.RunningBalanceForeign -= alloc.ForeignAmount;
                    }

                    currencyRow.Entries.Add(new CustomerLedgerEntry
                    {
                        Date = line.Journal!.JournalDate,
                        Reference = line.Journal.BatchNo ?? line.Journal.JournalId.ToString().Substring(0, 8),
                        Description = line.Memo ?? line.Description,
                        DebitDomestic = deb,
                        CreditDomestic = cred,
                        DebitForeign = IsLineForeign(line, homeCurrency.CurrencyId) ? line.ForeignDebit : deb,
                        CreditForeign = IsLineForeign(line, homeCurrency.CurrencyId) ? line.ForeignCredit : cred,
                        RunningBalanceDomestic = currencyRow.RunningBalanceDomestic,
                        RunningBalanceForeign = currencyRow.RunningBalanceForeign
                    });
                }

                currencyRow.Entries = currencyRow.Entries.OrderBy(e => e.Date).ThenBy(e => e.Reference == "OPENING" ? 0 : (e.Reference.StartsWith("Alloc") ? 2 : 1)).ToList();

                if (currencyRow.Entries.Any())
                {
                    customerRow.TotalDebitDomestic += start.Date == DateTime.MinValue.Date ? 0m : periodLines.Sum(l => l.Debit);
                    customerRow.TotalCreditDomestic += start.Date == DateTime.MinValue.Date ? 0m : periodLines.Sum(l => l.Credit);
                    customerRow.TotalDebitForeign += start.Date == DateTime.MinValue.Date ? 0m : periodLines.Sum(l => IsLineForeign(l, homeCurrency.CurrencyId) ? l.ForeignDebit : l.Debit);
                    customerRow.TotalCreditForeign += start.Date == DateTime.MinValue.Date ? 0m : periodLines.Sum(l => IsLineForeign(l, homeCurrency.CurrencyId) ? l.ForeignCredit : l.Credit);
                    // These are overwritten rather than added, so for a multi-currency customer
                    // the closing balance is the last currency group's.
                    customerRow.ClosingBalanceDomestic = currencyRow.RunningBalanceDomestic;
                    customerRow.ClosingBalanceForeign = currencyRow.RunningBalanceForeign;
                    customerRow.Currencies.Add(currencyRow);
                }
            }

            if (customerRow.Currencies.Any())
            {
                report.Customers.Add(customerRow);
            }
        }

        return report;
    }

    public async Task<List<SubLedgerAllocation>> GetAllocationsAsync(Guid customerId)
    {
        return await _context.SubLedgerAllocations
            .Include(a => a.SourceLine).ThenInclude(l => l.Journal)
            .Include(a => a.SourceLine).ThenInclude(l => l.Currency)
            .Include(a => a.TargetLine).ThenInclude(l => l.Journal)
            .Include(a => a.TargetLine).ThenInclude(l => l.Currency)
            .Include(a => a.Currency)
            .Include(a => a.RealizedFxJournal)
            .Where(a => a.CustomerAccountId == customerId)
            .OrderByDescending(a => a.DateAllocated)
            .ToListAsync();
    }

    /// <summary>
    /// Removes one allocation by id. Any reversal of realized FX is handled by the allocation
    /// service.
    /// </summary>
    public async Task UnallocateTransactionAsync(Guid allocationId)
    {
        await _allocationService.UnallocateAsync(allocationId);
    }

    /// <summary>
    /// Lists invoices that are neither void nor cancelled. "Draft" keeps drafts only, "Posted"
    /// keeps every other status, and any other text filters nothing.
    /// </summary>
    public async Task<CustomerInvoiceReportDto> GetCustomerInvoicesReportAsync(Guid? periodId, Guid? customerId = null, string? status = null)
    {
        var homeCurrency = await _forexService.GetHomeCurrencyAsync();

        FinancialPeriod? period = null;
        // An empty Guid is treated the same as no period.
        if (periodId.HasValue && periodId.Value != Guid.Empty)
        {
            period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId.Value);
        }

        var query = _context.CustomerTransactions
            .Include(t => t.Customer)
            .Include(t => t.FinancialPeriod)
            .Include(t => t.Currency)
            .Where(t => t.DocumentType == SalesDocumentType.Invoice && 
                        t.Status != SalesDocumentStatus.Void && 
                        t.Status != SalesDocumentStatus.Cancelled);

        bool isDraftOnly = false;
        if (!string.IsNullOrWhiteSpace(status))
        {
            if (status.Equals("Draft", StringComparison.OrdinalIgnoreCase))
            {
                isDraftOnly = true;
                query = query.Where(t => t.Status == SalesDocumentStatus.Draft);
            }
            else if (status.Equals("Posted", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(t => t.Status != SalesDocumentStatus.Draft);
            }
        }

        if (period != null)
        {
            var pId = period.FinancialPeriodId;
            var startDate = period.StartDate;
            var endDate = period.EndDate;
            // An invoice counts as in the period when it is tagged with the period or dated within
            // it, so mis-tagged invoices still show up.
            query = query.Where(t => t.FinancialPeriodId == pId || (t.DocumentDate >= startDate && t.DocumentDate <= endDate));
        }

        if (customerId.HasValue && customerId.Value != Guid.Empty)
        {
            query = query.Where(t => t.CustomerAccountId == customerId.Value);
        }

        var transactions = await query.OrderBy(t => t.Customer != null ? t.Customer.CustomerName : "")
                                      .ThenBy(t => t.DocumentDate)
                                      .ThenBy(t => t.DocumentNumber)
                                      .ToListAsync();

        var rows = transactions.Select(t =>
        {
            var curr = t.Currency ?? homeCurrency;
            // Foreign figures are used only for a non-home currency whose values are positive;
            // otherwise the home totals are shown with a rate of 1.
            bool isFx = !curr.IsHome && curr.CurrencyId != homeCurrency.CurrencyId;

            return new CustomerInvoiceReportRow
            {
                DocumentId = t.DocumentId,
                CustomerAccountId = t.CustomerAccountId,
                CustomerName = t.Customer != null ? t.Customer.CustomerName : "Unknown Customer",
                DocumentDate = t.DocumentDate,
                DocumentNumber = t.DocumentNumber,
                Reference = t.Reference,
                CurrencyCode = curr.Code,
                CurrencySymbol = curr.Symbol,
                ExchangeRate = isFx && t.ExchangeRate > 0 ? t.ExchangeRate : 1m,
                ForeignTotalNet = isFx && t.ForeignTotalNet > 0 ? t.ForeignTotalNet : t.TotalNet,
                ForeignTotalVat = isFx && t.ForeignTotalVat > 0 ? t.ForeignTotalVat : t.TotalVat,
                ForeignTotalGross = isFx && t.ForeignTotalGross > 0 ? t.ForeignTotalGross : t.TotalGross,
                TotalGross = t.TotalGross,
                TotalNet = t.TotalNet,
                TotalVat = t.TotalVat,
                Status = t.Status.ToString()
            };
        }).ToList();

        return new CustomerInvoiceReportDto
        {
            Title = isDraftOnly ? "Customer Draft Invoices Report" : "Customer Invoices Report",
            PeriodName = period != null ? $"{period.PeriodName} (P{period.PeriodNumber})" : "All Periods",
            StartDate = period?.StartDate,
            EndDate = period?.EndDate,
            Rows = rows,
            TotalNet = rows.Sum(r => r.TotalNet),
            TotalVat = rows.Sum(r => r.TotalVat),
            TotalGross = rows.Sum(r => r.TotalGross)
        };
    }
}
