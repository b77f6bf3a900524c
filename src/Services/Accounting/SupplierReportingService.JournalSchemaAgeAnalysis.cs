/*
 * Builds a supplier age analysis. Each supplier's journal-line balances, net of allocations, are
 * spread across four day ranges counted back from a reference date, giving one row per supplier
 * and range. Suppliers are filtered by an active control account, an optional group and, in
 * account-currency mode, by having a non-base currency. Journal lines are limited to the journals
 * returned for the period and to suppliers in the same group. The lines are grouped by supplier,
 * ordered oldest first and aged range by range. A supplier whose rounded total is zero is dropped
 * unless zero balances are requested.
 */
using System.Linq.Expressions;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Microsoft.EntityFrameworkCore;
using MimeKit.Encodings;
using ChartOfAccount = Talnomex.Backend.Models.ChartOfAccount;

namespace Talnomex.Backend.Services.Accounting
    {
    public partial class SupplierReportingService
        {
    /// <summary>
    /// Returns the bucket labels and the rows. In account-currency mode each bucket amount is
    /// divided by the account currency's exchange rate to base before rounding.
    /// </summary>
    public async Task<AgeAnalysisReport> GetAgeAnalysisAsync(
        Guid? supplierGroupId,
        Guid? periodId,
        DateTime referenceDate,
        bool useAccountCurrency = false,
        bool includeZeroBalances = false
        )
        {
        // FirstAsync throws when no currency is flagged as base, so a base currency must exist.
        var homeCurrency = await context.Currencies.FirstAsync(c => c.IsBaseCurrency);

        // ÔöÇÔöÇ Bulk-fetch periods ÔöÇÔöÇ
        var allPeriods = await context.FinancialPeriods
            .Select(p => new FinancialPeriod
                {
                FinancialPeriodId = p.FinancialPeriodId,
                StartDate = p.StartDate,
                EndDate = p.EndDate
                })
            .ToListAsync();

        // The ranges are contiguous and do not overlap, so a line lands in at most one bucket, and
        // int.MaxValue makes "90 Days" open-ended. Every MaxDays is set, so a row's day key is the
        // upper limit: 29, 59, 89 or int.MaxValue.
        var buckets = new (string Label, int MinDays, int? MaxDays)[]
                  {
            ("Current",     0,  29),
            ("30 Days",     30, 59),
            ("60 Days",     60, 89),
            ("90 Days",     90, int.MaxValue),
                  };

        // ÔöÇÔöÇ Fetch all supplier accounts ÔöÇÔöÇ
        var supplierQuery = context.SupplierAccounts
            .Include(s => s.ControlAccount)
            .Where(s => s.ControlAccount.IsActive);

        if (supplierGroupId.HasValue)
            supplierQuery = supplierQuery.Where(s => s.SupplierGroupId == supplierGroupId.Value);

        // Only suppliers in this list produce bucket rows, so in this mode base-currency suppliers
        // are left out of the report.
        if (useAccountCurrency)
            supplierQuery = supplierQuery.Where(s => s.CurrencyId != null && s.AccountCurrency.CurrencyId != homeCurrency.CurrencyId);

        var suppliers = await supplierQuery.ToListAsync();

        // Pre-fetch all distinct account currencies in a single query to avoid N+1
        var distinctCurIds = suppliers.Where(s => s.CurrencyId.HasValue).Select(s => s.CurrencyId!.Value).Distinct().ToList();
        // Looks up each supplier's currency by id. A supplier with no currency, or with an id
        // missing from this map, falls back to the base currency.
        var curById = await context.Currencies.Where(c => distinctCurIds.Contains(c.CurrencyId))
                                  .ToDictionaryAsync(c => c.CurrencyId);

        // ÔöÇÔöÇ Fetch all credit lines across ALL periods ÔöÇÔöÇ
        var periodJournalIds = await LineJournalIdsInPeriod(periodId);

        // Applies the same active and group filter as the supplier query, but without the currency
        // condition. It supplies the id list for the line fetch.
        var orFilteredSupplierAccounts = await context.SupplierAccounts
            .AsNoTracking()
            .Where(s => s.ControlAccount.IsActive)
            .Where(s => !supplierGroupId.HasValue || s.SupplierGroupId == supplierGroupId.Value)
            .Select(s => s.SupplierAccountId)
            .ToListAsync();

        // Journal is included because dating, ordering and the report columns read from it.
        var lines = await context.JournalLines
            .Include(l => l.Journal)
            .Include(l => l.FxCurrency)
            .Where(l => periodJournalIds.Contains(l.JournalId) && l.SupplierAccountId.HasValue && orFilteredSupplierAccounts.Contains(l.SupplierAccountId.Value))

            .AsNoTracking()
            .ToListAsync();

        var grouped = lines
            .Where(l => l.SupplierAccountId.HasValue)
            .GroupBy(l => l.SupplierAccountId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        var rows = new List<AgeAnalysisRow>();

        // When zero balances are requested, each supplier whose stored SupplierBalance is exactly
        // zero gets one row with a zero day key and a zero amount. That supplier can still get its
        // bucket rows in the loop below.
        foreach (var r in suppliers.Where(r => includeZeroBalances && r.SupplierBalance == 0))
            {
            var cur = r.CurrencyId.HasValue && curById.TryGetValue(r.CurrencyId!.Value, out var c) ? c : homeCurrency;

            rows.Add(new(
                r.SupplierAccountId,
                r.Code,
                r.Name,
                decimal.Zero,
                decimal.Zero,
                new(cur.CurrencyId, cur.ShortName)));
            }

        foreach (var s in suppliers)
            {
            // A supplier with no fetched lines produces no bucket rows.
            grouped.TryGetValue(s.SupplierAccountId, out var lns);
            if (lns is null) continue;

            var cur = s.CurrencyId.HasValue ? (curById.TryGetValue(s.CurrencyId.Value, out var ac) ? ac : homeCurrency) : homeCurrency;

            // In account-currency mode, a non-adjustment line in the account's own currency is
            // valued as its absolute foreign amount, signed by whether Credit is positive, times
            // the rate, with a zero rate taken as 1. For example, a foreign credit of 100 at rate
            // 18.5 gives 1850, and the later division turns it back into 100. Every other line
            // uses Credit minus Debit.
            decimal BalanceOf(Journal j, JournalLine l)
                {
                // Always return signed net balance: positive = credit credited,
                // negative = debit. Age Analysis is a balance sheet report.
                var amount = useAccountCurrency && l.IsFxAdjustment == false && l.FxCurrencyId == cur.CurrencyId // specific account FX (e.g. USD), use foreign amounts
                    ? Math.Abs(l.ForeignOriginalAmount!.Value) * (l.Credit > decimal.Zero ? decimal.One : decimal.MinusOne) * (cur.ExchangeRateToBase == 0 ? 1 : cur.ExchangeRateToBase)  // foreign amount in base terms, divided back to foreign below (positive = credit, negative = debit)
                    : (l.Credit - l.Debit);
                return amount;
                }

            // Sorting by journal date, oldest first, is what allows the bucket loop to break
            // early.
            var transactions = lns!.OrderBy(l => l.Journal.JournalDate).Select(l =>
                {
                var bal = BalanceOf(l.Journal, l);

                // Each transaction runs its own allocation query through ToList while this Select
                // is enumerated. IsLinkedToSource is true only when the target journal has a
                // period, is dated on or before the reference date and lies between that period's
                // start and end dates.
                return new
                    {
                    Line = l,
                    l.Journal.JournalDate,
                    l.Journal.DocumentNumber,
                    l.Journal.Narration,
                    Balance = bal,

                    // Fetch existing allocations for this journal linr
                    Allocations = context.SubLedgerAllocations
                        .Where(a => a.SourceLineId == l.JournalLineId)
                        .Include(a => a.TargetLine)
                            .ThenInclude(tl => tl.Journal!)
                            .ThenInclude(sj => sj.FinancialPeriod)
                        .Select(a => new StatementLineAllocationDto
                            {
                            SourceLineId = a.SourceLineId,
                            TargetLineId = a.TargetLineId,
                            Amount = a.Amount,
                            IsLinkedToSource = a.TargetLine.Journal!.FinancialPeriod != null
                                  && a.TargetLine.Journal.JournalDate <= referenceDate
                                  && a.TargetLine.Journal.JournalDate >= a.TargetLine.Journal.FinancialPeriod.StartDate
                                  && a.TargetLine.Journal.JournalDate <= a.TargetLine.Journal.FinancialPeriod.EndDate
                            }).ToList(),
                    IsGLLine = !l.IsBaseSubLedger
                    };
                }).ToList();

            // A line counts in at most one bucket, so this running total equals the sum of the
            // bucket balances.
            decimal totalBalance = 0;
            var bucketBalances = new List<decimal>();
            // For every date range defined
            foreach (var bucket in buckets)
                {
                decimal bucketBalance = 0;

                foreach (var tx in transactions)
                    {
                    // Skips sub-ledger lines whose own balance is zero; they add nothing to the
                    // bucket, and the remaining lines are still aged.
                    if (tx.IsGLLine == false && tx.Balance == 0)
                        continue;

                    // Age is counted in whole days and ignores the time of day. A journal dated 30
                    // days before the reference date has age 30 and lands in "30 Days".
                    var ageInDays = (int)(referenceDate.Date - tx.JournalDate.Date).TotalDays;
                    // Transactions run oldest first, so ages fall as the loop goes on. Once one
                    // line is younger than the bucket minimum, all later lines are too. A journal
                    // dated after the reference date has a negative age and is never counted.
                    if (ageInDays < bucket.MinDays)
                        break;

                    // A line older than this bucket's limit is counted in a later bucket.
                    if (bucket.MaxDays.HasValue && ageInDays > bucket.MaxDays.Value)
                        continue;

                    var lineBalance = 0m;
                    // If there are no allocations, just add the balance
                    if (tx.Allocations.Any() == false)
                        {
                        lineBalance = tx.Balance;
                        }
                    else
                        {
                        // Subtract the allocated amount unless it exceeds the line balance
                        var allocatedAmount = tx.Allocations.Where(a => a.IsLinkedToSource).Sum(a => a.Amount);
                        lineBalance = tx.Balance;
                        // Linked allocations are subtracted only when their total magnitude does
                        // not exceed the line balance. A balance of 500 with 200 allocated gives
                        // 300, but 600 allocated leaves 500. Allocations that are not linked are
                        // ignored.
                        if (Math.Abs(allocatedAmount) <= Math.Abs(tx.Balance))
                            lineBalance = tx.Balance - allocatedAmount;
                        }

                    bucketBalance += lineBalance;
                    totalBalance += lineBalance;
                    }

                bucketBalances.Add(bucketBalance);
                }

            // Rounding to cents first means any sub-cent remainder counts as zero.
            if (decimal.Round(totalBalance, 2) == 0 && !includeZeroBalances)
                continue;

            // Adds one row per bucket for each supplier, in the same order as the labels.
            for (var i = 0; i < buckets.Length; i++)
                {
                var bucket = buckets[i];
                decimal amount = decimal.Round(bucketBalances[i], 2);
                // Divides the unrounded bucket sum by the rate, with zero taken as 1, and then
                // rounds. Lines that were summed as Credit minus Debit are divided as well.
                if (useAccountCurrency)
                    amount = decimal.Round(bucketBalances[i] / (cur.ExchangeRateToBase == 0 ? 1 : cur.ExchangeRateToBase), 2);

                rows.Add(new(
                    s.SupplierAccountId,
                    s.Code,
                    s.Name,
                    bucket.MaxDays ?? bucket.MinDays,
                    amount,
                    new(cur.CurrencyId, cur.ShortName)
                    ));
                }


            }

        // The order of the Buckets labels matches the order of the day keys on the rows.
        return new()
            {
            ReferenceDate = referenceDate,
            Buckets = buckets.Select(b => b.Label).ToList(),
            Rows = rows
            };
        }


    }
}
