/*
 * Builds an aged-balance report of customer receivables from posted journal lines on chart account
 * 1230, for one financial period or for the current one. It loads the lines and every sub-ledger
 * allocation touching them, sums allocated amounts per line in home and foreign terms, then
 * spreads each line's unallocated remainder over five age buckets per customer. Matched
 * foreign-exchange adjustment journals are skipped so they do not reappear as open balances. Lines
 * with no known customer go into one extra home-currency row when no group filter and no
 * account-currency display is requested.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class CustomerReportingService
    {
        /// <summary>
        /// Returns one row per customer, ordered by name, and may add an unassigned row; a null
        /// periodId ages against today, and useAccountCurrency shows foreign customers in their own
        /// currency.
        /// </summary>
        public async Task<AgeAnalysisReport> GetAgeAnalysisAsync(
            Guid? periodId, 
            Guid? customerGroupId, 
            bool includeZeroBalances,
            bool useAccountCurrency)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            // Currencies keyed by id, used when a customer's DefaultCurrency navigation is not
            // loaded but its id is set.
            var currencyMap = await _context.Currencies.ToDictionaryAsync(c => c.CurrencyId);

            // Ordered by start date so LastOrDefault below picks the latest period when today
            // falls in none.
            var periods = await _context.FinancialPeriods
                .Include(p => p.FinancialYear)
                .OrderBy(p => p.StartDate)
                .ToListAsync();

            // If periodId is given but matches no period, selectedPeriod stays null, the title
            // reads "All Periods" and ageing still uses today.
            FinancialPeriod? selectedPeriod = null;
            DateTime referenceDate = DateTime.Today;

            if (periodId.HasValue)
            {
                selectedPeriod = periods.FirstOrDefault(p => p.FinancialPeriodId == periodId.Value);
                if (selectedPeriod != null)
                {
                    referenceDate = selectedPeriod.EndDate;
                }
            }
            else
            {
                // With no periodId, referenceDate stays today and only the period label and bucket
                // base change; no date filter is applied to lines.
                var currentPeriod = periods.FirstOrDefault(p => DateTime.Today >= p.StartDate && DateTime.Today <= p.EndDate);
                if (currentPeriod == null) currentPeriod = periods.LastOrDefault();
                selectedPeriod = currentPeriod;
            }

            // Fails before any line is read when no chart account numbered 1230 exists.
            var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
            if (debtorsAccount == null) throw new Exception("Debtors Control account (1230) not found.");

            var linesQuery = _context.JournalLines
                .Include(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
                .Include(l => l.Customer)
                .Where(l => l.AccountId == debtorsAccount.AccountId && l.Journal.IsPosted);

            // A journal counts as inside the range when its period starts on or before the
            // reference date, or, with no period, when its journal date does.
            if (periodId.HasValue)
                linesQuery = linesQuery.Where(l => l.Journal.FinancialPeriod != null ? l.Journal.FinancialPeriod.StartDate <= referenceDate : l.Journal.JournalDate <= referenceDate);
            
            if (customerGroupId.HasValue)
                linesQuery = linesQuery.Where(l => l.Customer != null && l.Customer.CustomerGroupId == customerGroupId.Value);

            var lines = await linesQuery.ToListAsync();
            // Restricts the allocation query to allocations touching at least one loaded line.
            var lineIds = lines.Select(l => l.JournalLineId).ToHashSet();

            // An allocation counts only if its source, target and any realized FX journal all fall
            // on or before the reference date, using the same period-start-or-journal-date rule as
            // the lines.
            var allocationsForAge = await _context.SubLedgerAllocations
                .Include(a => a.SourceLine).ThenInclude(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
                .Include(a => a.TargetLine).ThenInclude(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
                .Include(a => a.RealizedFxJournal).ThenInclude(j => j.FinancialPeriod)
                .Where(a => a.SourceLine != null && a.SourceLine.Journal != null && (a.SourceLine.Journal.FinancialPeriod != null ? a.SourceLine.Journal.FinancialPeriod.StartDate <= referenceDate : a.SourceLine.Journal.JournalDate <= referenceDate) &&
                            a.TargetLine != null && a.TargetLine.Journal != null && (a.TargetLine.Journal.FinancialPeriod != null ? a.TargetLine.Journal.FinancialPeriod.StartDate <= referenceDate : a.TargetLine.Journal.JournalDate <= referenceDate) &&
                            (a.RealizedFxJournal == null || (a.RealizedFxJournal.FinancialPeriod != null ? a.RealizedFxJournal.FinancialPeriod.StartDate <= referenceDate : a.RealizedFxJournal.JournalDate <= referenceDate)) &&
                            (lineIds.Contains(a.SourceLineId) || lineIds.Contains(a.TargetLineId)))
                .ToListAsync();

            // Sums per line id; a line can be source in some allocations and target in others, so
            // both sides add up into one entry.
            var allocatedByLine = new Dictionary<Guid, decimal>(); 
            var allocatedForeignByLine = new Dictionary<Guid, decimal>(); 
            var hasRealizedFxJournalForLine = new HashSet<Guid>();

            foreach (var alloc in allocationsForAge)
            {
                // The source side absorbs the realized gain or loss while the target gets the
                // plain amount, e.g. Amount 100 with gain 5 adds 105 to the source and 100 to the
                // target.
                var homeSettle = alloc.Amount + alloc.RealizedFxGainLoss;
                allocatedByLine[alloc.SourceLineId] = allocatedByLine.GetValueOrDefault(alloc.SourceLineId) + homeSettle;
                allocatedByLine[alloc.TargetLineId] = allocatedByLine.GetValueOrDefault(alloc.TargetLineId) + alloc.Amount;

                // A ForeignAmount of zero or less falls back to the home figures, so home-currency
                // allocations still reduce the foreign tallies.
                decimal sFor = alloc.ForeignAmount > 0 ? alloc.ForeignAmount : homeSettle;
                decimal tFor = alloc.ForeignAmount > 0 ? alloc.ForeignAmount : alloc.Amount;

                allocatedForeignByLine[alloc.SourceLineId] = allocatedForeignByLine.GetValueOrDefault(alloc.SourceLineId) + sFor;
                allocatedForeignByLine[alloc.TargetLineId] = allocatedForeignByLine.GetValueOrDefault(alloc.TargetLineId) + tFor;
            
                // Holds realized FX journal ids, compared later with a line's JournalId to skip FX
                // adjustment lines posted by those journals.
                if (alloc.RealizedFxJournalId.HasValue)
                {
                    hasRealizedFxJournalForLine.Add(alloc.RealizedFxJournalId.Value);
                }
            }

            // An FX adjustment journal that reverses another journal also present in the loaded
            // lines marks both ids, e.g. journal B reversing A puts A and B in the set, so the
            // pair cancels by being left out.
            var relevantJournalIds = lines.Select(l => l.JournalId).ToHashSet();
            var fxAdjustmentJournalIds = new HashSet<Guid>();
            foreach (var line in lines.Where(l => l.IsFxAdjustment))
            {
                if (line.Journal?.ReversalOfJournalId.HasValue == true && relevantJournalIds.Contains(line.Journal.ReversalOfJournalId.Value))
                {
                    fxAdjustmentJournalIds.Add(line.JournalId);
                    fxAdjustmentJournalIds.Add(line.Journal.ReversalOfJournalId.Value);
                }
            }


            // Build Report
            var companyInfo = await _context.CompanyInformation.FirstOrDefaultAsync();
            // A blank or missing company name falls back to the fixed name.
            var result = new AgeAnalysisReport
            {
                Title = "Customer Age Analysis",
                CompanyName = string.IsNullOrWhiteSpace(companyInfo?.CompanyName) ? "TalnoMex Solutions (PTY) LTD" : companyInfo.CompanyName,
                PeriodName = selectedPeriod == null ? "All Periods" : $"{(selectedPeriod.FinancialYear != null ? $"{selectedPeriod.FinancialYear.YearName} - " : "")}{selectedPeriod.PeriodName} (P{selectedPeriod.PeriodNumber})",
                CurrencyMode = useAccountCurrency ? "Account" : "Base",
                CurrencyCode = homeCurrency.Code,
                CurrencySymbol = homeCurrency.Symbol
            };

            var customersQuery = _context.CustomerAccounts.Include(c => c.CustomerGroup).Include(c => c.DefaultCurrency).AsQueryable();
            if (customerGroupId.HasValue) customersQuery = customersQuery.Where(c => c.CustomerGroupId == customerGroupId.Value);

            var customers = await customersQuery.OrderBy(c => c.CustomerName).ToListAsync();

            // Lines without a customer id are keyed under Guid.Empty; they are reported only
            // through the unassigned row.
            var linesByCustomer = lines
                .GroupBy(l => l.CustomerAccountId)
                .ToDictionary(g => g.Key ?? Guid.Empty, g => g.ToList());

            var knownCustomerIds = new HashSet<Guid>(customers.Select(c => c.CustomerAccountId));

            foreach (var customer in customers)
            {
                // Currency comes from the navigation, then the id lookup, then home currency.
                var custCurrency = customer.DefaultCurrency ?? (customer.DefaultCurrencyId.HasValue && currencyMap.TryGetValue(customer.DefaultCurrencyId.Value, out var c) ? c : homeCurrency);
                // Either a home flag or a matching id keeps a currency home.
                bool isForeignCurrency = !custCurrency.IsHome && custCurrency.CurrencyId != homeCurrency.CurrencyId;

                // In base mode a foreign customer keeps its own code but the home symbol.
                var subRow = new AgeAnalysisRow
                {
                    AccountId = customer.CustomerAccountId,
                    AccountName = customer.CustomerName,
                    GroupName = customer.CustomerGroup != null ? customer.CustomerGroup.GroupName : "No Group",
                    GroupSortOrder = customer.CustomerGroup?.SortOrder ?? int.MaxValue,
                    CurrencyCode = useAccountCurrency ? custCurrency.Code : (isForeignCurrency ? custCurrency.Code : homeCurrency.Code),
                    CurrencySymbol = useAccountCurrency ? custCurrency.Symbol : homeCurrency.Symbol
                };

                bool hasBalance = false;
                decimal foreignTotalForCustomer = 0;

                if (linesByCustomer.TryGetValue(customer.CustomerAccountId, out var custLines))
                {
                    foreach (var line in custLines)
                    {
                        // Skips FX adjustment lines already covered by a realized FX journal or by
                        // a reversal pair.
                        if (line.IsFxAdjustment && (hasRealizedFxJournalForLine.Contains(line.JournalId) || fxAdjustmentJournalIds.Contains(line.JournalId))) continue;

                        var allocated = allocatedByLine.GetValueOrDefault(line.JournalLineId);
                        var netAmt = line.Debit - line.Credit; 
                        // Allocations are unsigned, so they move the net toward zero in either
                        // direction: a debit of 1000 with 400 allocated leaves 600; a credit of
                        // 300 fully allocated leaves 0.
                        var remainingNetAmt = netAmt >= 0 ? netAmt - allocated : netAmt + allocated;
                        decimal displayAmt = 0;
                        decimal staticUnallocatedOrig = 0;

                        if (!line.IsFxAdjustment)
                        {
                            // The helper's result is treated as an unsigned original amount;
                            // clamping at zero keeps over-allocation from flipping the sign.
                            var allocFor = allocatedForeignByLine.GetValueOrDefault(line.JournalLineId);
                            var origFor = GetLineForeignOriginalAbs(line, homeCurrency.CurrencyId);
                            var unallocatedForAbs = Math.Max(0m, origFor - allocFor);
                            staticUnallocatedOrig = netAmt >= 0 ? unallocatedForAbs : -unallocatedForAbs;

                            // The foreign total gathers only lines booked in the customer's own
                            // currency, whatever display mode is chosen.
                            if (isForeignCurrency && line.CurrencyId == custCurrency.CurrencyId)
                            {
                                foreignTotalForCustomer += staticUnallocatedOrig;
                            }
                        }

                        if (useAccountCurrency && isForeignCurrency)
                        {
                            // FX adjustment lines have no foreign amount to show, so
                            // account-currency display drops them.
                            if (line.IsFxAdjustment) continue;

                            // Lines in the customer's currency show the unallocated original
                            // foreign amount rather than a converted figure.
                            if (line.CurrencyId == custCurrency.CurrencyId && line.ForeignAmount > 0)
                            {
                                displayAmt = staticUnallocatedOrig;
                            }
                            else
                            {
                                // Other lines convert the home remainder at the line's rate, e.g.
                                // 1850 at 18.5 shows 100.00; a missing rate leaves the amount
                                // unchanged.
                                var rate = line.ExchangeRate > 0 ? line.ExchangeRate : 1m;
                                displayAmt = rate > 0 ? Math.Round(remainingNetAmt / rate, 2) : remainingNetAmt;
                            }
                        }
                        else
                        {
                            displayAmt = remainingNetAmt;
                        }

                        // Remainders that round to zero at two decimals, such as 0.004, are
                        // dropped before bucketing.
                        if (Math.Round(displayAmt, 2) == 0) continue;

                        hasBalance = true;

                        // Bucket 0 is current and 1 to 3 are the 30, 60 and 90 columns; any other
                        // value lands in 120-plus.
                        var bucket = GetAgingBucket(periods, selectedPeriod, referenceDate, line.Journal?.FinancialPeriodId, line.Journal?.JournalDate ?? DateTime.Today);
                        if (bucket == 0) subRow.Current += displayAmt;
                        else if (bucket == 1) subRow.Days30 += displayAmt;
                        else if (bucket == 2) subRow.Days60 += displayAmt;
                        else if (bucket == 3) subRow.Days90 += displayAmt;
                        else subRow.Days120Plus += displayAmt;
                    }
                }
                
                subRow.Total = subRow.Current + subRow.Days30 + subRow.Days60 + subRow.Days90 + subRow.Days120Plus;
                // For foreign customers this total comes from original foreign amounts and can
                // differ from the bucket Total.
                subRow.ForeignTotal = isForeignCurrency ? Math.Round(foreignTotalForCustomer, 2) : subRow.Total;

                // Any bucket or the total rounding to a non-zero cent keeps the row when zero
                // balances are excluded.
                var hasNonZeroBuckets = Math.Round(subRow.Current, 2) != 0 || Math.Round(subRow.Days30, 2) != 0 || 
                                        Math.Round(subRow.Days60, 2) != 0 || Math.Round(subRow.Days90, 2) != 0 || Math.Round(subRow.Days120Plus, 2) != 0 || 
                                        Math.Round(subRow.Total, 2) != 0;

                if (includeZeroBalances || hasNonZeroBuckets) 
                {
                    result.Rows.Add(subRow);
                }
            }

            // Unassigned lines have no account currency, so the row is built only in base mode,
            // and only without a group filter, since with one the customer filter already excluded
            // such lines.
            if (!customerGroupId.HasValue && !useAccountCurrency)
            {
                // Covers lines with no customer and lines whose customer was not loaded.
                var unassignedLines = lines.Where(l => l.CustomerAccountId == null || !knownCustomerIds.Contains(l.CustomerAccountId.Value)).ToList();
                if (unassignedLines.Any())
                {
                    var unassignedRow = new AgeAnalysisRow
                    {
                        AccountName = "Unassigned / General Journal Entries",
                        GroupName = "System Adjustments",
                        CurrencyCode = homeCurrency.Code,
                        CurrencySymbol = homeCurrency.Symbol
                    };

                    bool hasBal = false;
                    foreach (var line in unassignedLines)
                    {
                        if (line.IsFxAdjustment && (hasRealizedFxJournalForLine.Contains(line.JournalId) || fxAdjustmentJournalIds.Contains(line.JournalId))) continue;

                        var allocated = allocatedByLine.GetValueOrDefault(line.JournalLineId);
                        var netAmt = line.Debit - line.Credit;
                        var remainingNetAmt = netAmt >= 0 ? netAmt - allocated : netAmt + allocated;

                        // Same allocation and rounding rules as customer lines, always in home
                        // currency.
                        if (Math.Round(remainingNetAmt, 2) == 0) continue;

                        hasBal = true;
                        var bucket = GetAgingBucket(periods, selectedPeriod, referenceDate, line.Journal?.FinancialPeriodId, line.Journal?.JournalDate ?? DateTime.Today);
                        if (bucket == 0) unassignedRow.Current += remainingNetAmt;
                        else if (bucket == 1) unassignedRow.Days30 += remainingNetAmt;
                        else if (bucket == 2) unassignedRow.Days60 += remainingNetAmt;
                        else if (bucket == 3) unassignedRow.Days90 += remainingNetAmt;
                        else unassignedRow.Days120Plus += remainingNetAmt;
                    }

                    unassignedRow.Total = unassignedRow.Current + unassignedRow.Days30 + unassignedRow.Days60 + unassignedRow.Days90 + unassignedRow.Days120Plus;
                    unassignedRow.ForeignTotal = unassignedRow.Total;
                    // includeZeroBalances is not consulted here; the row appears only with a
                    // non-zero remainder or total.
                    if (hasBal || Math.Round(unassignedRow.Total, 2) != 0) result.Rows.Add(unassignedRow);
                }
            }

            return result;
        }
    }
}
