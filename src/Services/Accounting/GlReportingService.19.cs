using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Services;
using Talnomex.Backend.Services.Accounting;
using System.Text.Json;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class GlReportingService
    {
        /// <summary>
        /// Builds trial-balance rows for active posting accounts from posted, non-FX journal lines
        /// plus adjustments. Only non-group rows are returned.
        /// </summary>
        private async Task<List<TrialBalanceRow>> GetTrialBalanceInternalAsync(Guid? periodId, DateTime? startDate, DateTime? endDate)
        {
            // 1. Fetch Chart of Accounts with groupings
            var accounts = await _context.ChartOfAccounts
                .Include(c => c.Group)
                .Include(c => c.ParentAccount)
                    .ThenInclude(p => p!.ParentAccount)
                .Where(c => c.IsActive)
                .ToListAsync();

            // 2. Fetch Posted Journal Lines for the given period
            var query = _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Account)
                .Include(l => l.Currency)
                .Include(l => l.Customer)
                .Include(l => l.Supplier)
                .Where(l => l.Journal!.IsPosted && !l.IsFxAdjustment);

            // An explicit startDate takes precedence over periodId for the line filter. With only
            // a period, lines are bounded above by its end date, so balances run cumulatively from
            // inception.
            if (startDate.HasValue)
            {
                query = query.Where(l => l.Journal!.JournalDate >= startDate.Value);
            }
            else if (periodId.HasValue)
            {
                var period = await _context.FinancialPeriods.FindAsync(periodId.Value);
                // An unknown period id adds no bound, so every posted line is loaded.
                if (period != null)
                {
                    query = query.Where(l => l.Journal!.JournalDate <= period.EndDate);
                }
            }

            if (endDate.HasValue)
            {
                query = query.Where(l => l.Journal!.JournalDate <= endDate.Value);
            }

            var lines = await query.ToListAsync();

            // Adjustments use the opposite precedence: a periodId filters by period alone and
            // ignores the dates, and dates apply only when no period is given.
            var adjustmentsQuery = _context.Adjustments.AsQueryable();
            if (periodId.HasValue)
            {
                adjustmentsQuery = adjustmentsQuery.Where(a => a.FinancialPeriodId == periodId.Value);
            }
            else if (startDate.HasValue || endDate.HasValue)
            {
                if (startDate.HasValue)
                    adjustmentsQuery = adjustmentsQuery.Where(a => a.JournalDate >= startDate.Value);
                if (endDate.HasValue)
                    adjustmentsQuery = adjustmentsQuery.Where(a => a.JournalDate <= endDate.Value);
            }

            var adjustments = await adjustmentsQuery.ToListAsync();

            var accountDict = accounts.ToDictionary(a => a.ChartOfAccountId);
            var childrenGrouped = accounts.Where(a => a.ParentAccountId != null)
                .GroupBy(a => a.ParentAccountId!.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            var currentBalances = new Dictionary<Guid, decimal>();
            var previousBalances = new Dictionary<Guid, decimal>();
            var leafDescendants = new Dictionary<Guid, List<Guid>>();
            // Footer sales figure for the whole requested range. It is reused by the reversed
            // branch and the income correction below.
            var getFooterSales = await GetFooterSalesInclusiveAmountAsync(periodId, startDate, endDate);
            // Gross-up factor applied to footer sales for non-income accounts in the reversed
            // branch, e.g. 1000 of sales becomes 1150.
            const decimal defaultVatRate = 1.15m;

            // Only posting accounts get balances. Every leaf starts at zero, and its descendant
            // list holds just itself.
            var leafAccounts = accounts.Where(a => a.IsPostingAccount).ToList();
            foreach (var leaf in leafAccounts)
            {
                currentBalances[leaf.ChartOfAccountId] = 0m;
                previousBalances[leaf.ChartOfAccountId] = 0m;
                leafDescendants[leaf.ChartOfAccountId] = new List<Guid> { leaf.ChartOfAccountId };
            }

            var accountIds = leafAccounts.Select(a => a.ChartOfAccountId).ToList();

            // These diagnostics are logged at Critical level, so they appear on every call
            // wherever Critical is enabled.
            _logger.Log(LogLevel.Critical, "DIAGNOSTIC_DEBUG: Ran with accounts: {Accounts} and periods. Adjustments count: {AdjCount}, Lines count: {LinesCount}",
                JsonSerializer.Serialize(accountIds.Select(id => accountDict.ContainsKey(id) ? accountDict[id].AccountName + "/" + accountDict[id].AccountNumber : id.ToString()).ToList()),
                adjustments.Count, lines.Count);

            var targetLines = lines.Where(l => l.AccountId != null && accountIds.Contains(l.AccountId.Value)).ToList();
            _logger.Log(LogLevel.Critical, "DIAGNOSTIC_TARGET_LINES: Found {Count} target lines. Sum(Credit - Debit) = {Sum}. Sum(Debit) = {SumDebit}, Sum(Credit) = {SumCredit}. Adjustments: {AdjCount}",
                targetLines.Count, targetLines.Sum(l => l.Credit - l.Debit), targetLines.Sum(l => l.Debit), targetLines.Sum(l => l.Credit), adjustments.Count);

            // Detect and calculate cumulative balance sheet journals
            var lastDay = startDate.HasValue
                ? new DateTime(startDate.Value.Year, startDate.Value.Month, DateTime.DaysInMonth(startDate.Value.Year, startDate.Value.Month))
                : (DateTime?)null;

            // Last calendar day of the start month, e.g. startDate 2024-02-10 gives 2024-02-29.
            // Without a startDate there is no last day and both lists are empty.
            var lastDayLines = lastDay.HasValue ? lines.Where(l => l.Journal!.JournalDate.Date == lastDay.Value).ToList() : new List<JournalLine>();
            var lastDayAdjs = lastDay.HasValue ? adjustments.Where(a => a.JournalDate.Date == lastDay.Value).ToList() : new List<Adjustment>();

            // One match on any leaf switches every leaf to the reversed calculation, not just the
            // matching account.
            bool isReversed = false;
            foreach (var leaf in leafAccounts)
            {
                var lastDayLinesForLeaf = lastDayLines.Where(l => l.AccountId == leaf.ChartOfAccountId).ToList();
                var lastDayAdjsForLeaf = lastDayAdjs.Where(a => a.AccountId == leaf.ChartOfAccountId).ToList();

                // A leaf counts as a statement journal when exactly one line on the last day
                // carries reference "49". VAT-named accounts also match on a single adjustment
                // with that reference.
                bool statement49Match = lastDayLinesForLeaf.Count == 1 && lastDayLinesForLeaf[0].Reference == "49";
                bool vatMatch = leaf.AccountName.Contains("VAT", StringComparison.OrdinalIgnoreCase) && lastDayAdjsForLeaf.Count == 1 && lastDayAdjsForLeaf[0].Reference == "49";

                if (statement49Match || vatMatch)
                {
                    isReversed = true;
                    break;
                }
            }

            // Each leaf's balance is computed in this order: base amount, income correction, sign
            // flip for credit-side accounts, then the period adjustment and line totals.
            foreach (var leaf in leafAccounts)
            {
                // Reversed case: the cumulative balance up to the last day has the revenue already
                // counted in it removed, and the current footer sales are added back instead.
                if (isReversed)
                {
                    var collector = new List<JournalLine>();
                    var accumulated = GetAccumulatedBeforeDate(leaf.ChartOfAccountId, lastDay, lines, accountDict, childrenGrouped, collector);
                    // This awaits a database query per leaf inside the loop, so the cost grows
                    // with the number of posting accounts.
                    var prevFooterSales = await GetFooterSalesInclusiveAmountAsync(null, null, lastDay);

                    // Back-calculate revenue to prevent double-counting
                    decimal sumRevBefore = 0m;
                    // Income is identified by an account number starting with "41" or an Income
                    // group classification. The same test recurs below and must stay consistent.
                    if (leaf.AccountNumber.StartsWith("41") || leaf.Group?.Classification == AccountClassification.Income)
                    {
                        var subs = leaf.IsPostingAccount ? new List<Guid> { leaf.ChartOfAccountId } : GetChildrenIds(leaf.ChartOfAccountId, accountDict, childrenGrouped);
                        sumRevBefore = adjustments.Where(a => a.AccountId.HasValue && subs.Contains(a.AccountId.Value) && a.JournalDate.Date <= lastDay!.Value).Sum(a => a.CreditAmount - a.DebitAmount);
                    }

                    // Revenue already counted, e.g. current footer 1000, prior footer 800 and
                    // prior adjustments 50 give 250.
                    var revBefore = getFooterSales - prevFooterSales + sumRevBefore;
                    var origPortion = accumulated - revBefore;
                    // Income accounts get footer sales as they are. Other accounts get footer
                    // sales grossed up by the default VAT rate.
                    currentBalances[leaf.ChartOfAccountId] = origPortion + ((leaf.AccountNumber.StartsWith("41") || leaf.Group?.Classification == AccountClassification.Income) ? getFooterSales : defaultVatRate * getFooterSales);
                }
                else
                {
                    // Normal case: the period movement is the cumulative balance to endDate minus
                    // the cumulative balance before startDate.
                    var collector = new List<JournalLine>();
                    var selfAccumulated = GetAccumulatedBeforeDate(leaf.ChartOfAccountId, endDate, lines, accountDict, childrenGrouped, collector);
                    var priorAccumulated = GetAccumulatedBeforeDate(leaf.ChartOfAccountId, startDate, lines, accountDict, childrenGrouped);
                    currentBalances[leaf.ChartOfAccountId] = selfAccumulated - priorAccumulated;
                }

                // This income correction runs after either branch. Only the statement-49 case
                // below changes the balance, so the intermediate values here do not affect the
                // result otherwise.
                if (leaf.AccountNumber.StartsWith("41") || leaf.Group?.Classification == AccountClassification.Income)
                {
                    var prevRevT = getFooterSales; // Income is before T
                    var prevAdjsT = adjustments.Where(a => a.AccountId == leaf.ChartOfAccountId && (startDate == null || a.JournalDate < startDate)).ToList();
                    var prevRevT_Debits = prevAdjsT.Sum(a => a.DebitAmount);
                    var prevRevT_Credits = prevAdjsT.Sum(a => a.CreditAmount);
                    var prevRevT_Adj = prevRevT_Credits - prevRevT_Debits;

                    var selfBalT = currentBalances[leaf.ChartOfAccountId];
                    var tb_prevRevT_Sum = GetAccumulatedBeforeDate(leaf.ChartOfAccountId, startDate, lines, accountDict, childrenGrouped);

                    decimal sumRevBefore = prevRevT_Adj;
                    var subs = leaf.IsPostingAccount ? new List<Guid> { leaf.ChartOfAccountId } : GetChildrenIds(leaf.ChartOfAccountId, accountDict, childrenGrouped);
                    // This dereferences startDate unconditionally. With no startDate, the call
                    // throws for income accounts as soon as any adjustment reaches this filter.
                    sumRevBefore = adjustments.Where(a => a.AccountId.HasValue && subs.Contains(a.AccountId.Value) && a.JournalDate.Date <= startDate!.Value.Date.AddDays(-1)).Sum(a => a.CreditAmount - a.DebitAmount);

                    var origPortion = tb_prevRevT_Sum - (prevRevT + sumRevBefore);

                    bool isStatement49DoubleCount = false;
                    if (startDate.HasValue)
                    {
                        // Checks the day before startDate, i.e. the prior month's statement date
                        // when startDate is the 1st, for a single reference-49 entry on this
                        // account.
                        var lastDayLinesST = lines.Where(l => l.Journal?.JournalDate.Date == startDate.Value.Date.AddDays(-1) && l.AccountId == leaf.ChartOfAccountId).ToList();
                        var lastDayAdjsST = adjustments.Where(a => a.JournalDate.Date == startDate.Value.Date.AddDays(-1) && a.AccountId == leaf.ChartOfAccountId).ToList();
                        if ((lastDayLinesST.Count == 1 && lastDayLinesST[0].Reference == "49") || (leaf.AccountName.Contains("VAT", StringComparison.OrdinalIgnoreCase) && lastDayAdjsST.Count == 1 && lastDayAdjsST[0].Reference == "49"))
                        {
                            isStatement49DoubleCount = true;
                        }
                    }

                    if (isStatement49DoubleCount)
                    {
                        // Removes footer sales plus 15% VAT from the balance, e.g. 1000 of sales
                        // subtracts 1150.
                        currentBalances[leaf.ChartOfAccountId] = selfBalT - (getFooterSales + 0.15m * getFooterSales);
                    }
                }

                // Balances are computed as credit minus debit. Credit-side groups and accounts
                // numbered "2…" are negated so their natural balance is positive.
                if (leaf.Group?.DefaultBalanceSide == "Credit" || leaf.AccountNumber.StartsWith("2"))
                {
                    currentBalances[leaf.ChartOfAccountId] = -currentBalances[leaf.ChartOfAccountId];
                }

                // Adjustments within the date range are added on top of the balance. In the
                // reversed case they already sit in origPortion, so nothing is added.
                decimal collectAdjustmentTotal()
                {
                    if (isReversed)
                    {
                        // CASE 2: Unified shift portion (already includes prevFooterSales in origPortion)
                        return 0m;
                    }
                    else
                    {
                        // Current period VAT/Sales adjustments collected as period values
                        var current = adjustments.Where(a => a.AccountId == leaf.ChartOfAccountId &&
                                                           (startDate == null || a.JournalDate >= startDate) &&
                                                           (endDate == null || a.JournalDate <= endDate)).ToList();
                        var debits = current.Sum(a => a.DebitAmount);
                        var credits = current.Sum(a => a.CreditAmount);
                        // The sign follows the same credit-side rule as the flip above, so the
                        // adjustment adds in the same orientation as the balance.
                        return (leaf.Group?.DefaultBalanceSide == "Credit" || leaf.AccountNumber.StartsWith("2")) ? (debits - credits) : (credits - debits);
                    }
                }

                decimal collectLinesTotal()
                {
                    // Reversed case only: adds all loaded lines for the leaf except those dated on
                    // the last day, i.e. the excluded statement-day lines.
                    if (isReversed)
                    {
                        var leafLines = lines.Where(l => l.AccountId == leaf.ChartOfAccountId).ToList();
                        var prevLines = lastDay.HasValue ? lines.Where(l => l.Journal!.JournalDate.Date == lastDay.Value).ToList() : new List<JournalLine>();
                        var prevLineSum = prevLines.Where(l => l.AccountId == leaf.ChartOfAccountId).Sum(l => (leaf.Group?.DefaultBalanceSide == "Credit" || leaf.AccountNumber.StartsWith("2")) ? (l.Debit - l.Credit) : (l.Credit - l.Debit));
                        return leafLines.Sum(l => (leaf.Group?.DefaultBalanceSide == "Credit" || leaf.AccountNumber.StartsWith("2")) ? (l.Debit - l.Credit) : (l.Credit - l.Debit)) - prevLineSum;
                    }
                    return 0m;
                }

                currentBalances[leaf.ChartOfAccountId] += collectAdjustmentTotal() + collectLinesTotal();
            }

            // Group rows are built and then dropped, so callers receive only account-level rows.
            var rows = await BuildTrialBalanceRowsFromBalancesAsync(currentBalances, previousBalances, leafDescendants, accountDict, null, null, null, false, adjustments, periodId, startDate, endDate);
            var trialBalance = rows.Where(r => !r.IsGroup).ToList();

            return trialBalance;
        }

        /// <summary>
        /// Output and input VAT totals by month and by age. The range comes from explicit dates,
        /// else from a VAT submission, else from the span of the given periods.
        /// </summary>
        public async Task<VatDetailReportDto> GetVatDetailReportAsync(DateTime? startDate, DateTime? endDate, Guid[]? periodIds, Guid? submissionId)
        {
            var normalizedStartDate = startDate?.Date;
            var normalizedEndDate = endDate?.Date;
            // A submission is consulted only when no period ids are given and at least one date is
            // missing. It then replaces both dates and the period list.
            if ((periodIds == null || periodIds.Length == 0) && submissionId.HasValue && (!normalizedStartDate.HasValue || !normalizedEndDate.HasValue))
            {
                var submission = await _context.VatSubmissions.FirstOrDefaultAsync(s => s.VatSubmissionId == submissionId.Value);
                if (submission == null)
                {
                    throw new ArgumentException($"VAT submission {submissionId.Value} was not found.");
                }

                var submissionPeriods = await _context.VatSubmissionPeriods
                    .Where(sp => sp.VatSubmissionId == submissionId.Value)
                    .Select(sp => sp.FinancialPeriodId)
                    .ToListAsync();

                if (submissionPeriods.Count == 0)
                {
                    throw new ArgumentException($"VAT submission {submissionId.Value} has no linked periods.");
                }

                periodIds = submissionPeriods.ToArray();
                normalizedStartDate = submission.StartDate.Date;
                normalizedEndDate = submission.EndDate.Date;
            }

            // Empty GUIDs and duplicates are dropped. A null array becomes an empty list.
            var linkedPeriodIds = periodIds?
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList() ?? new List<Guid>();

            var linkedPeriods = linkedPeriodIds.Count == 0
                ? new List<FinancialPeriod>()
                : await _context.FinancialPeriods
                    .Where(p => linkedPeriodIds.Contains(p.FinancialPeriodId))
                    .ToListAsync();

            var effectiveStart = normalizedStartDate;
            var effectiveEnd = normalizedEndDate;
            if (!effectiveStart.HasValue || !effectiveEnd.HasValue)
            {
                if (linkedPeriods.Count == 0)
                {
                    throw new ArgumentException("Provide a valid date range or one or more existing financial period ids.");
                }

                // The span runs from the earliest period start to the latest period end, so gaps
                // between non-adjacent periods are included.
                effectiveStart = linkedPeriods.Min(p => p.StartDate.Date);
                effectiveEnd = linkedPeriods.Max(p => p.EndDate.Date);
            }

            if (effectiveStart!.Value.Date > effectiveEnd!.Value.Date)
            {
                throw new ArgumentException("Start date must be earlier than or equal to end date for VAT detail reports.");
            }

            // Output VAT comes from tax numbers 1A and 1B. Input VAT comes from 4A to 4D.
            var outputAccounts = await GetGlAccountsByTaxNumbersAsync(new[] { "1A", "1B" });
            var inputAccounts = await GetGlAccountsByTaxNumbersAsync(new[] { "4A", "4B", "4C", "4D" });

            var outputLines = await LoadJournalLinesForVatSectionAsync(
                outputAccounts,
                isOutput: true,
                startDate: effectiveStart.Value,
                endDate: effectiveEnd.Value,
                periodIds: linkedPeriodIds);

            var inputLines = await LoadJournalLinesForVatSectionAsync(
                inputAccounts,
                isOutput: false,
                startDate: effectiveStart.Value,
                endDate: effectiveEnd.Value,
                periodIds: linkedPeriodIds);

            // Monthly totals use only lines inside the range. The age maps below are built from
            // the full loaded sets.
            var outputCurrentLines = GetLinesInDateRange(outputLines, effectiveStart.Value, effectiveEnd.Value);
            var inputCurrentLines = GetLinesInDateRange(inputLines, effectiveStart.Value, effectiveEnd.Value);

            var outputAgeMap = await GetVatAgeBalancesAsync(outputLines, isOutput: true);
            var inputAgeMap = await GetVatAgeBalancesAsync(inputLines, isOutput: false);

            var report = new VatDetailReportDto
            {
                OutputMonthlyTotals = BuildMonthlyTotals(outputCurrentLines, isOutput: true),
                OutputAgeTotals = outputAgeMap,
                InputMonthlyTotals = BuildMonthlyTotals(inputCurrentLines, isOutput: false),
                InputAgeTotals = inputAgeMap
            };

            report.TotalOutputVat = report.OutputMonthlyTotals.Sum(t => t.TotalAmount);
            report.TotalInputVat = report.InputMonthlyTotals.Sum(t => t.TotalAmount);
            // Positive net VAT means output exceeds input.
            report.NetVat = report.TotalOutputVat - report.TotalInputVat;

            return report;
        }

        /// <summary>
        /// Any type other than "debtors", case-insensitively, is treated as creditors.
        /// </summary>
        public async Task<List<UnallocatedEntry>> GetUnallocatedEntriesAsync(string type)
        {
            var isDebtors = type.ToLower() == "debtors";
            var controlAccount = isDebtors ? "1230" : "2100";
            var lines = await _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Account)
                .Include(l => l.Customer)
                .Include(l => l.Supplier)
                .Include(l => l.Currency)
                .Where(l => l.Account!.AccountNumber == controlAccount && l.Journal!.IsPosted && !l.IsFxAdjustment)
                .ToListAsync();

            // Apply payment filter
            if (isDebtors)
            {
                // Debtor payments are credit lines on the control account, plus REC or TRN
                // journals regardless of side.
                lines = lines.Where(l => l.Credit > l.Debit || (l.Journal?.Reference != null && (l.Journal.Reference.StartsWith("REC") || l.Journal.Reference.StartsWith("TRN")))).ToList();
            }
            else
            {
                // Creditor payments are debit lines, plus PAY or TRN journals regardless of side.
                lines = lines.Where(l => l.Debit > l.Credit || (l.Journal?.Reference != null && (l.Journal.Reference.StartsWith("PAY") || l.Journal.Reference.StartsWith("TRN")))).ToList();
            }

            // Every allocation in the table is loaded and then scanned once per line.
            var allocations = await _context.SubLedgerAllocations
                .Select(a => new { a.SourceLineId, a.TargetLineId, a.Amount, a.ForeignAmount, a.RealizedFxGainLoss })
                .ToListAsync();

            var unallocated = new List<UnallocatedEntry>();

            foreach (var line in lines)
            {
                var allocatedLocal = allocations.Where(a => a.SourceLineId == line.JournalLineId).Sum(a => a.Amount);
                // Allocations with no positive foreign amount fall back to the local amount.
                var allocatedForeign = allocations.Where(a => a.SourceLineId == line.JournalLineId).Sum(a => a.ForeignAmount > 0 ? a.ForeignAmount : a.Amount);
                var originalLocal = Math.Abs(line.Debit - line.Credit);
                var remainingLocal = originalLocal - Math.Abs(allocatedLocal);

                // Anything at or below one cent remaining counts as fully allocated.
                if (remainingLocal > 0.01m)
                {
                    unallocated.Add(new UnallocatedEntry
                    {
                        JournalLineId = line.JournalLineId,
                        Date = line.Journal!.JournalDate,
                        Reference = line.Journal.Reference,
                        Description = line.Narration ?? line.Journal.Description,
                        ClientOrSupplierName = isDebtors ? (line.Customer?.CustomerName ?? "Unknown Customer") : (line.Supplier?.SupplierName ?? "Unknown Supplier"),
                        OriginalAmount = originalLocal,
                        AllocatedAmount = Math.Abs(allocatedLocal),
                        AccountName = isDebtors ? "Customer Payment" : "Supplier Payment",
                        CurrencyCode = line.Currency?.Code ?? "ZAR",
                        CurrencySymbol = line.Currency?.Symbol ?? "R",
                        ForeignOriginalAmount = line.ForeignAmount > 0 ? line.ForeignAmount : originalLocal,
                        ForeignRemainingAmount = Math.Max(0, (line.ForeignAmount > 0 ? line.ForeignAmount : originalLocal) - allocatedForeign)
                    });
                }
            }

            // Oldest entries come first.
            return unallocated.OrderBy(r => r.Date).ToList();
        }
    }
}
