/*
 * Builds a supplier remittance advice, for one supplier or for every non-suspended supplier, from
 * posted journal lines on the creditors control account. It loads every such line whose period
 * starts, or whose date falls, on or before the end date, plus the sub-ledger allocations that
 * touch those lines. It then sums the allocated amounts per line in base and foreign terms, and
 * those sums decide which lines are still open or were settled from the start date on. The chosen
 * lines become a flat list of statement lines with a running balance. They are then regrouped per
 * supplier into remittance entries, each with its own running balance, allocations, totals and
 * aging buckets. When the account currency is requested and is foreign, amounts are shown in that
 * currency while the base totals stay in home currency.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class SupplierReportingService
    {
        /// <summary>
        /// A null supplierId or Guid.Empty selects all suppliers. The start date only decides
        /// whether settled lines are kept. The end date bounds the loaded history and drives aging.
        /// includeZeroBalances keeps suppliers with no lines and a zero balance, and
        /// useAccountCurrency switches foreign suppliers to their own currency. A plain Exception
        /// is thrown when the control account or the requested supplier is not found.
        /// </summary>
        public async Task<StatementReport> GetRemittanceAsync(
            Guid? supplierId,
            DateTime start,
            DateTime end,
            bool includeZeroBalances = false,
            bool useAccountCurrency = true)
        {
            // The home currency gives the default header code and symbol. It is also the last
            // fallback wherever a line or supplier currency cannot be resolved.
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            // Keyed by CurrencyId, so a currency can be resolved by id when a line's or supplier's
            // navigation property was not loaded.
            var currencyDict = await _context.Currencies.ToDictionaryAsync(c => c.CurrencyId);
            
            // Every journal line read below is limited to this account, so only creditor postings
            // reach the report.
            var creditorsAccount = await _context.ChartOfAccounts
                .FirstOrDefaultAsync(a => a.AccountNumber == "2100"); 

            // Without the control account no lines can be filtered, so the method stops with an
            // exception instead of returning an empty report.
            if (creditorsAccount == null)
                throw new Exception("Creditors Control account (2100) not found.");

            // The header starts in home currency and is only overwritten later for a single
            // foreign supplier in account-currency mode.
            var report = new StatementReport
            {
                CurrencyCode = homeCurrency.Code,
                CurrencySymbol = homeCurrency.Symbol,
                UseAccountCurrency = useAccountCurrency
            };

            // ─── Preload CF/Financial Periods to avoid N+1 queries ───
            var financialPeriods = await _context.FinancialPeriods.OrderBy(p => p.StartDate).ToListAsync();
            // The selected period is the first period by start date that covers the whole
            // start–end range. If none covers it, the latest-starting period is used, and with no
            // periods at all it is null. For example, 1–31 March inside a March period picks
            // March, while 15 March to 15 April falls back to the last period unless a longer
            // period spans both. It is passed on to the aging calculation.
            var selectedPeriod = financialPeriods.FirstOrDefault(p => p.StartDate <= start && p.EndDate >= end) ?? financialPeriods.LastOrDefault();

            // There is no lower date bound, because the full history is needed for balances and
            // allocation sums. A journal with a period is tested on its period start, so its own
            // date may lie after the end date and it is still included.
            var linesQuery = _context.JournalLines
                .Include(l => l.Journal)
                    .ThenInclude(j => j.FinancialPeriod)
                .Include(l => l.Supplier)
                .Include(l => l.Currency)
                .Where(l => l.AccountId == creditorsAccount.AccountId && l.Journal.IsPosted &&
                          (l.Journal.FinancialPeriod != null ? l.Journal.FinancialPeriod.StartDate <= end : l.Journal.JournalDate <= end));

            // Guid.Empty is handled the same as null, so the query stays unfiltered and covers all
            // suppliers.
            if (supplierId.HasValue && supplierId.Value != Guid.Empty)
            {
                linesQuery = linesQuery.Where(l => l.SupplierAccountId == supplierId.Value);
            }

            // The flat running balance later follows this journal-date order.
            var lines = await linesQuery.OrderBy(l => l.Journal.JournalDate).ToListAsync();
            // The set of loaded line ids limits the allocations to those with at least one side
            // among these lines.
            var lineIds = lines.Select(l => l.JournalLineId).ToHashSet();

            // ─── Preload Allocations to calculate Historical Opening Balances ───
            var allocationsQuery = _context.SubLedgerAllocations
                .Include(a => a.SourceLine).ThenInclude(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
                .Include(a => a.TargetLine).ThenInclude(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
                .Include(a => a.RealizedFxJournal).ThenInclude(j => j.FinancialPeriod)
                .Where(a => a.SourceLine != null && a.SourceLine.Journal != null &&
                          (a.SourceLine.Journal.FinancialPeriod != null ? a.SourceLine.Journal.FinancialPeriod.StartDate <= end : a.SourceLine.Journal.JournalDate <= end) &&
                          a.TargetLine != null && a.TargetLine.Journal != null &&
                          (a.TargetLine.Journal.FinancialPeriod != null ? a.TargetLine.Journal.FinancialPeriod.StartDate <= end : a.TargetLine.Journal.JournalDate <= end) &&
                          (a.RealizedFxJournal == null || (a.RealizedFxJournal.FinancialPeriod != null ? a.RealizedFxJournal.FinancialPeriod.StartDate <= end : a.RealizedFxJournal.JournalDate <= end)));

            // An allocation is kept only when both of its sides, and any realized FX journal, fall
            // within the end date by the same period-or-date rule used for lines, and when its
            // source or target is a loaded line.
            var allocations = await allocationsQuery.Where(a => lineIds.Contains(a.SourceLineId) || lineIds.Contains(a.TargetLineId)).ToListAsync();

            // Allocated base amount per line id, summed over every allocation that touches the
            // line. A line missing from the dictionary has nothing allocated.
            var allocatedAmounts = new Dictionary<Guid, decimal>();
            // Allocated amount per line id in foreign terms, falling back to base figures when an
            // allocation stores no foreign amount.
            var foreignAllocatedAmounts = new Dictionary<Guid, decimal>();
            // Keyed by the id returned as the debit-side line of each allocation, and holds the
            // allocations that touch it.
            var targetToCredits = new Dictionary<Guid, List<SubLedgerAllocation>>();
            // Keyed by the id returned as the credit-side line of each allocation, and holds the
            // allocations that touch it.
            var sourceToDebits = new Dictionary<Guid, List<SubLedgerAllocation>>();
            // Realized FX journals created by allocations. FX adjustment lines inside them are
            // left out of the line selection.
            var fxJournalIds = new HashSet<Guid>();

            foreach (var alloc in allocations)
            {
                // ResolveSupplierAllocationPolarity orders the allocation's two line ids into the
                // credit-side id and the debit-side id that the sums below rely on.
                var (creditLineId, debitLineId) = ResolveSupplierAllocationPolarity(alloc);

                decimal baseAmount = alloc.Amount - alloc.RealizedFxGainLoss;
                decimal foreignAmount = alloc.Amount;

                // Each allocation adds to the running sums, so a line settled in several pieces
                // ends up with their total.
                allocatedAmounts[creditLineId] = allocatedAmounts.GetValueOrDefault(creditLineId) + baseAmount;
                allocatedAmounts[debitLineId] = allocatedAmounts.GetValueOrDefault(debitLineId) + foreignAmount;

                // A stored positive ForeignAmount is credited to both sides. Otherwise each side
                // reuses its base figure: with ForeignAmount 0 the earlier example gives 980 and
                // 1000, and with ForeignAmount 55 both sides get 55.
                decimal creditForeignAmount = alloc.ForeignAmount > 0 ? alloc.ForeignAmount : baseAmount;
                decimal debitForeignAmount = alloc.ForeignAmount > 0 ? alloc.ForeignAmount : foreignAmount;

                foreignAllocatedAmounts[creditLineId] = foreignAllocatedAmounts.GetValueOrDefault(creditLineId) + creditForeignAmount;
                foreignAllocatedAmounts[debitLineId] = foreignAllocatedAmounts.GetValueOrDefault(debitLineId) + debitForeignAmount;

                // The allocation list per line is kept so later selection can read the dates of
                // the allocations.
                if (!targetToCredits.ContainsKey(debitLineId)) targetToCredits[debitLineId] = new List<SubLedgerAllocation>();
                targetToCredits[debitLineId].Add(alloc);

                if (!sourceToDebits.ContainsKey(creditLineId)) sourceToDebits[creditLineId] = new List<SubLedgerAllocation>();
                sourceToDebits[creditLineId].Add(alloc);

                // An allocation without a realized FX journal adds nothing here.
                if (alloc.RealizedFxJournalId.HasValue) fxJournalIds.Add(alloc.RealizedFxJournalId.Value);
            }

            // Journals that contributed at least one loaded line. Only reversals of these journals
            // are paired below.
            var baseSeedJournalIds = lines.Select(l => l.JournalId).ToHashSet();
            var fxReversalJournalIds = new HashSet<Guid>();
            // An FX adjustment line whose journal reverses a loaded journal marks both the
            // reversing and the reversed journal. FX adjustment lines in either journal are then
            // skipped together, so the pair cancels out of the selection.
            foreach (var l in lines)
            {
                if (l.IsFxAdjustment && l.Journal?.ReversalOfJournalId != null)
                {
                    if (baseSeedJournalIds.Contains(l.Journal.ReversalOfJournalId.Value))
                    {
                        fxReversalJournalIds.Add(l.JournalId);
                        fxReversalJournalIds.Add(l.Journal.ReversalOfJournalId.Value);
                    }
                }
            }

            // ─── Determine valid line IDs to include in the selected report window ───
            var validLineIds = new HashSet<Guid>();

            // 1. Original base lines: Include them if they still have ANY open unallocated balance 
            // OR if they were fully allocated after the period start (i.e. they generated an aging alibi).
            foreach (var l in lines.Where(l => l.Credit > 0))
            {
                // FX adjustment lines from realized FX journals or from reversal pairs never enter
                // the report lines, though they still count in the totals built from all loaded
                // lines.
                if (l.IsFxAdjustment && (fxJournalIds.Contains(l.JournalId) || fxReversalJournalIds.Contains(l.JournalId)))
                    continue;

                // TryGetValue leaves allocated at zero for a line with no allocations, so such a
                // line stays fully open.
                allocatedAmounts.TryGetValue(l.JournalLineId, out decimal allocated);
                decimal unallocated = l.Credit - allocated;
                // Differences within 0.005 either way count as settled. For example, Credit 500
                // with 499.998 allocated is settled, while 499.99 allocated leaves 0.01 open.
                // Math.Abs makes over-allocation count as open too.
                if (Math.Abs(unallocated) > 0.005m)
                {
                    validLineIds.Add(l.JournalLineId);
                }
                else if (!l.IsFxAdjustment)
                {
                    // The line's own journal date is the default when no allocation list is found
                    // for it.
                    var maxAllocDate = l.Journal.JournalDate;
                    if (targetToCredits.TryGetValue(l.JournalLineId, out var activeAllocs) && activeAllocs.Any())
                    {
                        // For each allocation, the date of the journal on the other side is taken,
                        // falling back to DateAllocated when that line or its journal was not
                        // loaded. The latest of these dates wins.
                        maxAllocDate = activeAllocs.Max(a => {
                            var tLine = a.SourceLineId == l.JournalLineId ? a.TargetLine : a.SourceLine;
                            return tLine?.Journal?.JournalDate ?? a.DateAllocated;
                        });
                    }
                    // A settled credit stays if its latest settlement, its own date, or its period
                    // start is on or after the start date. For example, a 10 January invoice with
                    // an allocation list whose latest other-side journal is dated 5 February is
                    // kept for a report starting 1 February.
                    if (maxAllocDate >= start || l.Journal.JournalDate >= start || (l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate >= start))
                    {
                        validLineIds.Add(l.JournalLineId);
                    }
                }
            }

            // Debit lines use the same open-balance test. A fully allocated debit is kept only
            // when an allocation listed under its id has DateAllocated on or after the start date,
            // and the other side's journal date is not used here.
            foreach (var l in lines.Where(l => l.Debit > 0))
            {
                if (l.IsFxAdjustment && (fxJournalIds.Contains(l.JournalId) || fxReversalJournalIds.Contains(l.JournalId)))
                    continue;

                allocatedAmounts.TryGetValue(l.JournalLineId, out decimal allocated);
                decimal unallocated = l.Debit - allocated;
                if (Math.Abs(unallocated) > 0.005m)
                {
                    validLineIds.Add(l.JournalLineId);
                }
                else if (!l.IsFxAdjustment && sourceToDebits.TryGetValue(l.JournalLineId, out var activeAllocs) && activeAllocs.Any(a => a.DateAllocated >= start))
                {
                    validLineIds.Add(l.JournalLineId);
                }
            }

            // 2. Filter lines to only those selected above.
            var reportLines = lines.Where(l => validLineIds.Contains(l.JournalLineId)).ToList();

            // These defaults describe the all-suppliers case: no root supplier, and home currency
            // for the header.
            SupplierAccount? rootSupplier = null;
            Currency reportCurrency = homeCurrency;
            bool reportIsForeign = false;

            if (supplierId.HasValue && supplierId.Value != Guid.Empty)
            {
                // The supplier is loaded on its own, after its lines, to read its name and default
                // currency. A missing supplier throws even when lines were found.
                var sAccount = await _context.SupplierAccounts
                    .Include(s => s.DefaultCurrency)
                    .FirstOrDefaultAsync(s => s.SupplierAccountId == supplierId.Value);
                if (sAccount == null) throw new Exception("Supplier not found.");
                rootSupplier = sAccount;

                // The currency is resolved from the navigation property first, then from the
                // preloaded dictionary by id, and then falls back to home currency.
                var sCurrency = rootSupplier.DefaultCurrency ?? (rootSupplier.DefaultCurrencyId.HasValue && currencyDict.TryGetValue(rootSupplier.DefaultCurrencyId.Value, out var raw) ? raw : homeCurrency);
                reportCurrency = sCurrency;
                // A currency counts as foreign only if it is not flagged as home and its id also
                // differs from the home currency id.
                reportIsForeign = (!reportCurrency.IsHome && reportCurrency.CurrencyId != homeCurrency.CurrencyId);
            }

            if (rootSupplier != null)
            {
                report.Title = "Remittance Advice (Open Item)";
                report.AccountName = rootSupplier.SupplierName;
                // The display account number is the first eight hex characters of the supplier
                // Guid, upper-cased.
                report.AccountNumber = rootSupplier.SupplierAccountId.ToString().Substring(0, 8).ToUpper();

                // The header switches currency only in account-currency mode for a foreign
                // supplier, which matches the condition that converts the flat lines below.
                if (useAccountCurrency && reportIsForeign)
                {
                    report.CurrencyCode = reportCurrency.Code;
                    report.CurrencySymbol = reportCurrency.Symbol;
                }
            }
            else
            {
                report.Title = "Remittance Advice (All Accounts)";
                report.AccountName = "All Supplier Accounts";
                report.AccountNumber = "ALL";
            }

            // Only journals behind the selected lines are looked up for document labels.
            var journalIds = reportLines.Select(l => l.JournalId).Distinct().ToList();
            // ToDictionaryAsync throws if two supplier transactions share one PostedJournalId.
            // Journals with no transaction simply have no entry.
            var transactions = await _context.SupplierTransactions
                .Where(t => t.PostedJournalId.HasValue && journalIds.Contains(t.PostedJournalId.Value))
                .ToDictionaryAsync(t => t.PostedJournalId!.Value);

            // Credits raise the flat running balance and debits lower it. In all-suppliers mode
            // one balance runs across every supplier in date order.
            decimal runningBalance = 0;
            foreach (var l in reportLines)
            {
                // In single-supplier foreign mode, FX adjustment lines are hidden, because their
                // base-only effect has no counterpart in the native amounts shown.
                if ((useAccountCurrency && rootSupplier != null) && reportIsForeign && l.IsFxAdjustment) continue;

                // The line currency uses the same resolution chain as the supplier currency.
                var currency = l.Currency ?? (l.CurrencyId.HasValue && currencyDict.TryGetValue(l.CurrencyId.Value, out var raw) ? raw : homeCurrency);
                bool isForeignLine = IsLineForeign(l, homeCurrency.CurrencyId);

                // Open (unallocated) amount in HOME currency. Unchanged — the base legder figure
                // is sacred and is never altered by the foreign view.
                allocatedAmounts.TryGetValue(l.JournalLineId, out decimal totalAllocatedBase);
                // Clamped at zero, so an over-allocated line shows nothing open. For example,
                // Credit 1000 with 980 allocated leaves 20.
                decimal unallocatedAmount = Math.Max(0, (l.Credit > 0 ? l.Credit : l.Debit) - totalAllocatedBase);

                // Original amount + open amount in the FOREIGN currency the ledger captured
                // natively (debit here == ForeignAmount × ExchangeRate, fixed at capture).
                decimal lineForeignAbs = GetLineForeignOriginalAbs(l, homeCurrency.CurrencyId);
                foreignAllocatedAmounts.TryGetValue(l.JournalLineId, out decimal accountAllocated);
                // For example, a native original of 60000 with 59000 allocated in foreign terms
                // leaves 1000 open. A home-currency line has a zero original, so its foreign open
                // amount is zero.
                decimal foreignUnallocatedAmount = Math.Max(0, lineForeignAbs - accountAllocated);

                // Foreign render = genuine original-currency amount (what the ledger captured, e.g.
                // USD 60000.00) + open balance + running balance, ALL in that one currency. This
                // is what proves foreign transactions retained their native amount in the report
                // rather than re-deriving it as a converted figure.
                decimal displayDebit = (useAccountCurrency && rootSupplier != null && reportIsForeign) ? (l.Debit > 0 ? lineForeignAbs : 0) : l.Debit;
                decimal displayCredit = (useAccountCurrency && rootSupplier != null && reportIsForeign) ? (l.Credit > 0 ? lineForeignAbs : 0) : l.Credit;
                decimal displayUnallocated = (useAccountCurrency && rootSupplier != null && reportIsForeign) ? foreignUnallocatedAmount : unallocatedAmount;
                // The running balance uses the displayed figures, so it stays in the same currency
                // as the columns beside it.
                runningBalance += (displayCredit - displayDebit);

                // The label prefers the period stored on the journal and falls back to the period
                // whose date range contains the journal date.
                var period = l.Journal.FinancialPeriodId != null
                    ? financialPeriods.FirstOrDefault(p => p.FinancialPeriodId == l.Journal.FinancialPeriodId.Value)
                    : null;

                if (period == null)
                {
                    period = financialPeriods.FirstOrDefault(p => l.Journal.JournalDate >= p.StartDate && l.Journal.JournalDate <= p.EndDate);
                }

                // Lines that match no period are labelled "Other Period".
                var cf_Code = period != null ? $"{period.PeriodName} (P{period.PeriodNumber})" : "Other Period";

                // ─── Preload Transaction details for labeling to avoid N+1 queries ───
                transactions.TryGetValue(l.JournalId, out var transaction);

                // The description is taken from the first non-blank of these: line narration,
                // journal description, the transaction's document type and number, "Journal" plus
                // the journal reference, and finally "Journal Entry".
                var description = !string.IsNullOrWhiteSpace(l.Narration)
                    ? l.Narration
                    : (!string.IsNullOrWhiteSpace(l.Journal.Description) ? l.Journal.Description : "");

                if (string.IsNullOrWhiteSpace(description))
                {
                    description = transaction != null
                        ? $"{transaction.DocumentType} {transaction.DocumentNumber}"
                        : (!string.IsNullOrWhiteSpace(l.Journal.Reference) 
                            ? $"Journal {l.Journal.Reference}" 
                            : "Journal Entry");
                }

                // In all-suppliers mode each description is prefixed with the supplier name, or
                // "Unknown" when no supplier is loaded. The Foreign* fields always carry native
                // amounts whatever mode is used, and home lines report an exchange rate of 1.
                report.Lines.Add(new StatementLine
                {
                    JournalLineId = l.JournalLineId,
                    Date = l.Journal.JournalDate,
                    Reference = l.Journal.Reference,
                    Description = supplierId.HasValue && supplierId.Value != Guid.Empty ? description : $"{(l.Supplier != null ? l.Supplier.SupplierName : "Unknown")} - {description}",
                    Debit = displayDebit,
                    Credit = displayCredit,
                    UnallocatedAmount = displayUnallocated,
                    RunningBalance = runningBalance,
                    CurrencyCode = currency.Code,
                    CurrencySymbol = currency.Symbol,
                    ExchangeRate = isForeignLine ? l.ExchangeRate : 1m,
                    ForeignDebit = l.Debit > 0 ? lineForeignAbs : 0,
                    ForeignCredit = l.Credit > 0 ? lineForeignAbs : 0,
                    ForeignUnallocatedAmount = foreignUnallocatedAmount,
                    IsFxAdjustment = l.IsFxAdjustment,
                    PeriodName = cf_Code,
                    DocumentId = transaction?.DocumentId,
                    DocumentType = transaction?.DocumentType.ToString()
                });
            }

            // The base total covers every loaded line, settled, unselected and FX adjustment lines
            // included, as credits minus debits.
            report.BaseTotalDue = lines.Sum(l => l.Credit - l.Debit);

            // The foreign total nets the native originals of all non-FX lines, not their open
            // amounts. For example, a 60000 invoice and a 20000 payment give 40000.
            report.TotalDue = (useAccountCurrency && rootSupplier != null && reportIsForeign)
                ? lines.Where(l => !l.IsFxAdjustment).Sum(l => GetLineForeignOriginalAbs(l, homeCurrency.CurrencyId) * (l.Credit > 0 ? 1 : -1))
                : report.BaseTotalDue;

            // Lines without a supplier are grouped under Guid.Empty.
            var grouped = reportLines.GroupBy(l => l.SupplierAccountId);
            var perSupplierValidLines = grouped.ToDictionary(g => g.Key ?? Guid.Empty, g => g.ToList());

            // In single-supplier mode the already-loaded supplier is reused, while all-suppliers
            // mode lists non-suspended suppliers by name. Lines of suspended suppliers therefore
            // appear in the flat list but get no remittance entry.
            List<SupplierAccount> getSuppliers;
            if (rootSupplier != null)
            {
                getSuppliers = new List<SupplierAccount> { rootSupplier };
            }
            else
            {
                getSuppliers = await _context.SupplierAccounts
                    .Include(s => s.DefaultCurrency)
                    .Where(s => !s.IsSuspended)
                    .OrderBy(s => s.SupplierName)
                    .ToListAsync();
            }

            // Each supplier becomes one remittance entry, unless the zero-balance rule below skips
            // it.
            foreach (var supplier in getSuppliers)
            {
                var sCurrency = supplier.DefaultCurrency ?? (supplier.DefaultCurrencyId.HasValue && currencyDict.TryGetValue(supplier.DefaultCurrencyId.Value, out var supplierRaw) ? supplierRaw : homeCurrency);
                bool sIsForeign = (!sCurrency.IsHome && sCurrency.CurrencyId != homeCurrency.CurrencyId);
                // Unlike the flat list, this check does not need a root supplier, so in
                // all-suppliers mode each foreign supplier is still rendered in its own currency.
                bool renderForeign = useAccountCurrency && sIsForeign;

                // When rendering foreign, the supplier total is the sum of the open balance of each
                // of the supplier's lines in the supplier's currency. Base remains unchanged and
                // spans ALL history.
                perSupplierValidLines.TryGetValue(supplier.SupplierAccountId, out var rawSupplierLines);
                rawSupplierLines ??= new List<JournalLine>();
                // All loaded lines of the supplier are used here, not only the selected ones, so
                // the summary balances span full history.
                var debtorLines = lines.Where(li => li.SupplierAccountId == supplier.SupplierAccountId).ToList();
                // The base balance is credits minus debits over that history.
                var baseSummaryBalance = debtorLines.Sum(li => li.Credit - li.Debit);

                decimal displaySummaryBalance;
                if (renderForeign)
                {
                    displaySummaryBalance = 0;
                    // The foreign summary adds the signed open amount of each non-FX line, with
                    // credits positive and debits negative.
                    foreach (var li in debtorLines.Where(x => !x.IsFxAdjustment))
                    {
                        allocatedAmounts.TryGetValue(li.JournalLineId, out decimal liAllocatedBase);
                        foreignAllocatedAmounts.TryGetValue(li.JournalLineId, out decimal liAllocatedForeign);
                        decimal liForeignAbs = GetLineForeignOriginalAbs(li, homeCurrency.CurrencyId);
                        decimal liForeignOpen = Math.Max(0, liForeignAbs - liAllocatedForeign);
                        decimal sign = li.Credit > 0 ? 1 : -1;

                        // A line captured in the supplier's currency with a positive ForeignAmount
                        // adds its native open amount directly.
                        if (li.CurrencyId == sCurrency.CurrencyId && li.ForeignAmount > 0)
                        {
                            displaySummaryBalance += sign * liForeignOpen;
                        }
                        else
                        {
                            // Lines not captured in the supplier's currency are converted from
                            // their open base amount at the line's own rate.
                            decimal liBaseOpen = Math.Max(0, (li.Credit > 0 ? li.Credit : li.Debit) - liAllocatedBase);
                            // A non-positive exchange rate is treated as 1, leaving the base open
                            // amount unchanged. Otherwise the base open amount is divided by the
                            // rate: base open 1800 at rate 18 adds 100.
                            decimal liRate = li.ExchangeRate > 0 ? li.ExchangeRate : 1m;
                            displaySummaryBalance += sign * (liRate > 0 ? Math.Round(liBaseOpen / liRate, 2) : liBaseOpen);
                        }
                    }
                    // The rounding is applied again after summing, so the supplier total carries
                    // two decimals.
                    displaySummaryBalance = Math.Round(displaySummaryBalance, 2);
                }
                else
                {
                    // Outside foreign rendering, the summary is the full-history base balance.
                    displaySummaryBalance = baseSummaryBalance;
                }

                // These are per-supplier accumulators: the lines, the running balance, and the
                // current, 30, 60, 90 and 120+ aging buckets.
                List<StatementLine> supplierLines = new List<StatementLine>();
                decimal supplierRunningBalance = 0;
                decimal current = 0, d30 = 0, d60 = 0, d90 = 0, d120 = 0;

                // Each supplier's lines are re-sorted by date, so this running balance starts at
                // zero per supplier.
                foreach (var l in rawSupplierLines.OrderBy(li => li.Journal.JournalDate))
                {
                    // FX adjustment lines are hidden whenever this supplier renders in its own
                    // currency.
                    if (renderForeign && l.IsFxAdjustment) continue;

                    var currency = l.Currency ?? (l.CurrencyId.HasValue && currencyDict.TryGetValue(l.CurrencyId.Value, out var raw) ? raw : homeCurrency);
                    bool isForeignLine = IsLineForeign(l, homeCurrency.CurrencyId);

                    allocatedAmounts.TryGetValue(l.JournalLineId, out decimal totalAllocatedBase);
                    foreignAllocatedAmounts.TryGetValue(l.JournalLineId, out decimal accountAllocated);

                    // Open (unallocated) amount in HOME currency.
                    decimal unallocatedBase = Math.Max(0, (l.Credit > 0 ? l.Credit : l.Debit) - totalAllocatedBase);

                    // Open (unallocated) amount in the FOREIGN currency: the native original minus
                    // what has been allocated against it. Local lines: lineForeignAbs == 0.
                    decimal lineForeignAbs = GetLineForeignOriginalAbs(l, homeCurrency.CurrencyId);
                    decimal foreignUnallocatedAmount = Math.Max(0, lineForeignAbs - accountAllocated);

                    // Foreign render = genuine original-currency amount (e.g., USD 60000.00)
                    // + open balance in that one currency.
                    decimal displayDebit = renderForeign ? (l.Debit > 0 ? lineForeignAbs : 0) : l.Debit;
                    decimal displayCredit = renderForeign ? (l.Credit > 0 ? lineForeignAbs : 0) : l.Credit;
                    decimal displayUnallocated = renderForeign ? foreignUnallocatedAmount : unallocatedBase;
                    supplierRunningBalance += (displayCredit - displayDebit);

                    // The period is found only by journal date here, so a journal posted into a
                    // period other than the one its date falls in may be labelled differently from
                    // the flat list.
                    var period = financialPeriods.FirstOrDefault(p => l.Journal.JournalDate >= p.StartDate && l.Journal.JournalDate <= p.EndDate);
                    var cf_Code = period != null ? $"{period.PeriodName} (P{period.PeriodNumber})" : "Other Period";

                    // The same transaction lookup and description precedence as the flat list give
                    // both lists matching labels.
                    transactions.TryGetValue(l.JournalId, out var transaction);

                    var description = !string.IsNullOrWhiteSpace(l.Narration)
                        ? l.Narration
                        : (!string.IsNullOrWhiteSpace(l.Journal.Description) ? l.Journal.Description : "");

                    if (string.IsNullOrWhiteSpace(description))
                    {
                        description = transaction != null
                            ? $"{transaction.DocumentType} {transaction.DocumentNumber}"
                            : (!string.IsNullOrWhiteSpace(l.Journal.Reference)
                                ? $"Journal {l.Journal.Reference}"
                                : "Journal Entry");
                    }

                    // The per-supplier line leaves out the supplier-name prefix, but otherwise
                    // mirrors the flat statement line.
                    supplierLines.Add(new StatementLine
                    {
                        JournalLineId = l.JournalLineId,
                        Date = l.Journal.JournalDate,
                        Reference = l.Journal.Reference,
                        Description = description,
                        Debit = displayDebit,
                        Credit = displayCredit,
                        UnallocatedAmount = displayUnallocated,
                        RunningBalance = supplierRunningBalance,
                        CurrencyCode = currency.Code,
                        CurrencySymbol = currency.Symbol,
                        ExchangeRate = isForeignLine ? l.ExchangeRate : 1m,
                        ForeignDebit = l.Debit > 0 ? lineForeignAbs : 0,
                        ForeignCredit = l.Credit > 0 ? lineForeignAbs : 0,
                        ForeignUnallocatedAmount = foreignUnallocatedAmount,
                        IsFxAdjustment = l.IsFxAdjustment,
                        PeriodName = cf_Code,
                        DocumentId = transaction?.DocumentId,
                        DocumentType = transaction?.DocumentType.ToString()
                    });

                    // Aging banding uses the displayed open amount of the line.
                    decimal bucketAmount = (l.Credit > 0 ? 1 : -1) * displayUnallocated;

                    // Aging is classified on the transaction date (JournalDate).
                    int cf_Age = this.GetAgingBucket(
                        financialPeriods, selectedPeriod, end,
                        l.Journal?.FinancialPeriodId, l.Journal?.JournalDate ?? DateTime.Today
                    );

                    // Aging bucket 0 adds to current and 1 to 3 add to the 30, 60 and 90 buckets.
                    // Any other value, including a negative one, goes to 120+. Because open debits
                    // are negative, an open payment of 200 and an open invoice of 500 in one
                    // bucket net to 300.
                    switch (cf_Age)
                    {
                        case 0: current += bucketAmount; break;
                        case 1: d30 += bucketAmount; break;
                        case 2: d60 += bucketAmount; break;
                        case 3: d90 += bucketAmount; break;
                        default: d120 += bucketAmount; break;
                    }
                }

                // A supplier is skipped only when zero balances are excluded, it has no lines and
                // its rounded balance is zero. A supplier with lines that net to zero is still
                // listed.
                if (!includeZeroBalances && supplierLines.Count == 0 && Math.Round(displaySummaryBalance, 2) == 0)
                    continue;

                // The entry's currency fields follow the same render decision as its lines and
                // totals.
                var remitvalue = new SupplierRemittanceDto
                {
                    SupplierAccountId = supplier.SupplierAccountId,
                    SupplierName = supplier.SupplierName,
                    AccountNumber = supplier.SupplierAccountId.ToString().Substring(0, 8).ToUpper(),
                    VatNumber = supplier.VatNumber ?? string.Empty,
                    Address = supplier.AddressInformation ?? string.Empty,
                    Email = string.Empty,
                    CurrencyCode = renderForeign ? sCurrency.Code : homeCurrency.Code,
                    CurrencySymbol = renderForeign ? sCurrency.Symbol : homeCurrency.Symbol,
                    CurrencyDecimalPlaces = renderForeign ? sCurrency.DecimalPlaces : homeCurrency.DecimalPlaces,
                    IsForeignCurrency = sIsForeign,
                    Lines = supplierLines,
                    Allocations = allocations.Where(a => a.SupplierAccountId == supplier.SupplierAccountId).Select(a => {
                        // If a foreign amount is stored it is used; otherwise, we treat the
                        // base-ledger allocation amount as the source amount.
                        decimal finalForeignAmount = a.ForeignAmount > 0 ? a.ForeignAmount : a.Amount;
                        // The allocations listed are those whose own SupplierAccountId matches,
                        // showing the foreign amount (or the base fallback) when rendering
                        // foreign, and the base amount otherwise.
                        return new StatementLineAllocationDto
                        {
                            SourceLineId = a.SourceLineId,
                            TargetLineId = a.TargetLineId,
                            Amount = renderForeign ? finalForeignAmount : a.Amount,
                            ForeignAmount = finalForeignAmount,
                            RealizedFxGainLoss = a.RealizedFxGainLoss
                        };
                    }).ToList(),
                    TotalDue = displaySummaryBalance,
                    BaseTotalDue = baseSummaryBalance,
                    AgeCurrent = current,
                    Age30 = d30,
                    Age60 = d60,
                    Age90 = d90,
                    Age120Plus = d120
                };

                // The email is looked up once per supplier, taking the first match. Email stays
                // empty when the supplier has none.
                var supplierEmail = await _context.SupplierEmails
                    .FirstOrDefaultAsync(e => e.SupplierAccountId == supplier.SupplierAccountId);
                if (supplierEmail != null)
                {
                    remitvalue.Email = supplierEmail.EmailAddress;
                }

                // Entries are added in supplier-name order in all-suppliers mode.
                report.Remittances.Add(remitvalue);
            }

            // ─── Set Grand Total Footer (100% reconciliation) ───
            // Only elevate Grand Total to the single supplier's balance if they have open lines!
            if (rootSupplier != null && report.Remittances.Count == 1)
            {
                // When the single supplier produced an entry, the report total becomes that
                // entry's summary balance, which is open-amount based in foreign mode, instead of
                // the net of originals. If the supplier was skipped, the earlier total stays.
                report.TotalDue = report.Remittances[0].TotalDue;
            }

            // The header, the flat lines and the per-supplier remittances are all returned
            // together in one report.
            return report;
        }
    }
}
