/*
 * Computes and posts period-end foreign exchange revaluations through one EF Core company context.
 * GetRevaluationPreviewAsync values each foreign-currency GL account at the period-end rate from
 * GetCurrentRateAsync. It does the same for each open customer and supplier balance on two control
 * accounts, and returns one RevaluationBalance for every difference of at least one cent.
 * ProcessRevaluationAsync reruns that preview, ensures the unrealized forex account exists through
 * EnsureForexAccountsAsync, posts a balanced journal dated at period end and adjusts cached
 * sub-ledger balances; for debtor and creditor rows it then posts an opposite journal on the next
 * day when an open period covers it. Every method shares the same context, so any SaveChangesAsync
 * also stores whatever else that context is already tracking.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// Keeps no state beyond the injected context, and each method looks up or seeds what it needs
    /// (home currency, forex accounts) itself, so callers need not run them in a set order.
    /// </summary>
    public class ForexService
    {
        /// <summary>
        /// Shared by every method; GetHomeCurrencyAsync and EnsureForexAccountsAsync may save new
        /// rows through it in the middle of a larger operation.
        /// </summary>
        private readonly CompanyDbContext _context;

        public ForexService(CompanyDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Retrieves or seeds the default Home Currency (ZAR).
        /// </summary>
        public async Task<Currency> GetHomeCurrencyAsync()
        {
            // Prefers any currency flagged IsHome; only when none exists does it take the first
            // with code ZAR, which is returned as found even if its IsHome flag is false.
            var home = await _context.Currencies.FirstOrDefaultAsync(c => c.IsHome)
                       ?? await _context.Currencies.FirstOrDefaultAsync(c => c.Code == "ZAR");
            
            // Reached only when both lookups find nothing; once the seeded row is saved, later
            // calls find it through the IsHome query.
            if (home == null)
            {
                // The seeded row uses a fixed CurrencyId, so the same key results wherever it is
                // created.
                home = new Currency
                {
                    CurrencyId = Guid.Parse("00000000-0000-0000-0000-000000000001"), // Default home ZAR
                    Code = "ZAR",
                    Symbol = "R",
                    Name = "South African Rand",
                    DecimalPlaces = 2,
                    IsActive = true,
                    IsHome = true
                };
                _context.Currencies.Add(home);
                // Saved at once so later queries, such as the preview's filters on the home
                // CurrencyId, see the row; other pending changes on the context are saved with it.
                await _context.SaveChangesAsync();
            }
            return home;
        }

        /// <summary>
        /// Gets the current exchange rate for a given currency on a particular date.
        /// </summary>
        public async Task<decimal> GetCurrentRateAsync(Guid? currencyId, DateTime? date = null)
        {
            // A missing or empty id is treated as home currency and valued one-for-one.
            if (currencyId == null || currencyId == Guid.Empty)
            {
                return 1.0m; // Home currency rate is 1.0
            }

            var currency = await _context.Currencies.FindAsync(currencyId.Value);
            // An id with no matching Currency row also yields 1.0 instead of an error, the same as
            // the home currency.
            if (currency == null || currency.IsHome)
            {
                return 1.0m;
            }

            // Falls back to the local clock, not UTC, when no date is given.
            var targetDate = (date ?? DateTime.Now).Date;
            // Moves the bound to the last tick of the day, so a date at 14:00 becomes
            // 23:59:59.9999999 and rates effective at any time that day still qualify for the
            // query below.
            targetDate = targetDate.AddDays(1).AddTicks(-1); // Full day bounds

            // Find most current exchange rate effective on or before date
            var exchangeRate = await _context.ExchangeRates
                .Where(r => r.CurrencyId == currencyId.Value && r.EffectiveDate <= targetDate)
                .OrderByDescending(r => r.EffectiveDate)
                .ThenByDescending(r => r.CreatedAt)
                .FirstOrDefaultAsync();

            // If not found, fallback to nearest future rate (e.g. seed rate effective later)
            if (exchangeRate == null)
            {
                // Reached only when every rate for the currency is dated after the target day;
                // takes the earliest, ordered by EffectiveDate alone, whereas the first query
                // breaks ties between rates on one date by the newest CreatedAt.
                exchangeRate = await _context.ExchangeRates
                    .Where(r => r.CurrencyId == currencyId.Value)
                    .OrderBy(r => r.EffectiveDate)
                    .FirstOrDefaultAsync();
            }

            // With no rate rows at all for the currency, the rate is 1.0 and amounts pass through
            // unchanged.
            return exchangeRate?.Rate ?? 1.0m;
        }

        /// <summary>
        /// Seeds/Ensures default forex P&amp;L accounts exist in the Chart of Accounts.
        /// </summary>
        public async Task<(ChartOfAccount Unrealized, ChartOfAccount Realized)> EnsureForexAccountsAsync()
        {
            // The account number comes from SystemSettings when set; a missing row or a null or
            // whitespace value falls back to 7050 here, as the realized one falls back to 7051
            // below.
            var setUnrealized = await _context.SystemSettings.FirstOrDefaultAsync(s => s.SettingKey == "UNREALIZED_FOREX_ACCOUNT_NO");
            string unrealizedNo = setUnrealized?.SettingValue;
            if (string.IsNullOrWhiteSpace(unrealizedNo)) unrealizedNo = "7050";

            var setRealized = await _context.SystemSettings.FirstOrDefaultAsync(s => s.SettingKey == "REALIZED_FOREX_ACCOUNT_NO");
            string realizedNo = setRealized?.SettingValue;
            if (string.IsNullOrWhiteSpace(realizedNo)) realizedNo = "7051";

            // Locate any general 'Expenses' category
            var cat = await _context.AccountCategories.FirstOrDefaultAsync(c => c.CategoryName == "Operating Expenses" || c.CategoryName == "Expenses") 
                      ?? await _context.AccountCategories.FirstOrDefaultAsync(c => !c.IsBalanceSheet);
            
            // Category order: one named Operating Expenses or Expenses, else the first
            // non-balance-sheet category, else the AccountCategory.Expense constant; both new
            // accounts get this category.
            int catId = cat?.CategoryId ?? AccountCategory.Expense; // Fallback defaults

            // Locate parent group
            var parentGroup = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.IsGroup && (a.AccountNumber == "6000" || a.AccountNumber == "7000"));

            // Existing accounts are returned as found, with name, category and parent left
            // unchanged. New ones take whichever group account numbered 6000 or 7000 the query
            // above returned first as parent, or a null ParentAccountId when neither exists.
            var unrealized = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == unrealizedNo);
            // Tracks whether anything was added, so the save below runs only when needed.
            bool changed = false;

            if (unrealized == null)
            {
                unrealized = new ChartOfAccount
                {
                    AccountNumber = unrealizedNo,
                    AccountName = "Unrealized Forex Gain/Loss",
                    CategoryId = catId,
                    ParentAccountId = parentGroup?.AccountId,
                    IsGroup = false,
                    IsActive = true
                };
                _context.ChartOfAccounts.Add(unrealized);
                changed = true;
            }

            // Looked up and created independently of the unrealized account, so either one may
            // already exist.
            var realized = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == realizedNo);
            if (realized == null)
            {
                realized = new ChartOfAccount
                {
                    AccountNumber = realizedNo,
                    AccountName = "Realized Forex Gain/Loss",
                    CategoryId = catId,
                    ParentAccountId = parentGroup?.AccountId,
                    IsGroup = false,
                    IsActive = true
                };
                _context.ChartOfAccounts.Add(realized);
                changed = true;
            }

            if (changed)
            {
                // One save covers both inserts.
                await _context.SaveChangesAsync();
            }

            // Both accounts are returned whether found or created; ProcessRevaluationAsync uses
            // only the unrealized one.
            return (unrealized, realized);
        }

        /// <summary>
        /// Calculates unrealized balance revaluation adjustments at period-end currency rates.
        /// </summary>
        public async Task<List<RevaluationBalance>> GetRevaluationPreviewAsync(Guid periodId)
        {
            var period = await _context.FinancialPeriods.FindAsync(periodId);
            // An unknown period gives an empty preview rather than an exception;
            // ProcessRevaluationAsync does its own period checks before calling this.
            if (period == null) return new List<RevaluationBalance>();

            var results = new List<RevaluationBalance>();
            // May seed and save the home currency as a side effect.
            var homeCurrency = await GetHomeCurrencyAsync();

            // All currencies keyed by id; used only by the debtor and creditor sections, to skip
            // currencies that are missing or flagged home and to read each row's code.
            var rates = await _context.Currencies
                .ToDictionaryAsync(c => c.CurrencyId);

            // Inclusive end of the period's last day, the cutoff for journal dates and allocation
            // dates; the rate lookups get period.EndDate and widen it themselves.
            var endOfPeriod = period.EndDate.Date.AddDays(1).AddTicks(-1);

            // 1. GL Bank and Cash Accounts having non-home currencies
            var glAccounts = await _context.ChartOfAccounts
                .Include(a => a.Currency)
                .Where(a => a.CurrencyId != null && a.CurrencyId != homeCurrency.CurrencyId && !a.IsGroup)
                .ToListAsync();

            foreach (var acc in glAccounts)
            {
                // The query already excludes the home currency's id; this also skips an account
                // whose currency is a different row flagged IsHome.
                if (acc.Currency != null && acc.Currency.IsHome) continue;

                // One rate query per account, at period end.
                decimal currentRate = await GetCurrentRateAsync(acc.CurrencyId, period.EndDate);

                // Loads every posted line on the account up to period end, including earlier
                // revaluation lines, which carry IsFxAdjustment.
                var lines = await _context.JournalLines
                    .Include(l => l.Journal)
                    .Where(l => l.AccountId == acc.AccountId 
                             && l.Journal != null && l.Journal.IsPosted
                             && l.Journal.JournalDate <= endOfPeriod)
                    .ToListAsync();

                // FX adjustment lines are left out of the foreign total, as the revaluation lines
                // this class writes carry ForeignAmount 0. ForeignAmount is treated as unsigned:
                // added for a debit line, subtracted otherwise.
                decimal totalForeignAmount = Math.Round(lines.Where(l => !l.IsFxAdjustment).Sum(l => l.ForeignAmount * (l.Debit > 0 ? 1 : -1)), 2);
                // Book value includes earlier adjustments, so an account already revalued at a
                // rate gives no new row when rerun at that same rate.
                decimal totalHomeAmount = Math.Round(lines.Sum(l => l.Debit - l.Credit), 2);

                decimal requiredHomeAmount = Math.Round(totalForeignAmount * currentRate, 2);
                // For 1000.00 foreign at 18.50 the required home value is 18500.00; against a book
                // value of 18200.00 the adjustment is +300.00, a gain that ProcessRevaluationAsync
                // debits to this account.
                decimal adjustment = Math.Round(requiredHomeAmount - totalHomeAmount, 2);

                // Differences under one cent are dropped, so balances already at the period-end
                // value produce no row.
                if (Math.Abs(adjustment) >= 0.01m)
                {
                    // GL rows are not auto-reversed; the adjustment stays on the account and
                    // counts in its book value next time.
                    results.Add(new RevaluationBalance
                    {
                        ItemType = "Bank / GL",
                        AccountId = acc.AccountId,
                        AccountName = acc.AccountNumber + " - " + acc.AccountName,
                        CurrencyId = acc.CurrencyId!.Value,
                        CurrencyCode = acc.Currency?.Code ?? "FX",
                        ForeignBalance = totalForeignAmount,
                        BookValueBase = totalHomeAmount,
                        MarketValueBase = requiredHomeAmount,
                        ExchangeRate = currentRate,
                        AdjustmentRequired = adjustment,
                        RequiresAutoReversal = false
                    });
                }
            }

            // 2. SL Debtor Balances (AR)
            var debtorsControl = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
            // Without an account numbered 1230 the whole debtor section is skipped.
            if (debtorsControl != null)
            {
                // Only lines on that control account tagged with a customer and a non-home
                // currency count; lines with no CurrencyId are left out here.
                var arLines = await _context.JournalLines
                    .Include(l => l.Journal)
                    .Include(l => l.Customer)
                    .Where(l => l.AccountId == debtorsControl.AccountId 
                             && l.CustomerAccountId != null 
                             && l.CurrencyId != null && l.CurrencyId != homeCurrency.CurrencyId
                             && l.Journal != null && l.Journal.IsPosted
                             && l.Journal.JournalDate <= endOfPeriod)
                    .ToListAsync();

                if (arLines.Any())
                {
                    // Allocations touching any of these lines on either side, dated up to period
                    // end, are loaded in one query and filtered in memory per line; later
                    // allocations leave the line open at period end.
                    var lineIds = arLines.Select(l => l.JournalLineId).ToList();
                    var allocations = await _context.SubLedgerAllocations
                        .Where(a => (lineIds.Contains(a.SourceLineId) || lineIds.Contains(a.TargetLineId)) && a.DateAllocated <= endOfPeriod)
                        .ToListAsync();

                    // Each customer and currency pair is revalued on its own, so a customer
                    // trading in two currencies can give two rows.
                    var arGroups = arLines.GroupBy(l => new { l.CustomerAccountId, l.CurrencyId });
                    foreach (var g in arGroups)
                    {
                        // Skips groups whose currency id has no Currency row or is flagged home;
                        // the null-forgiving operator rests on the query's CurrencyId != null
                        // filter.
                        if (!rates.TryGetValue(g.Key.CurrencyId!.Value, out var currency) || currency.IsHome) continue;
                        decimal currentRate = await GetCurrentRateAsync(g.Key.CurrencyId, period.EndDate);

                        decimal totalForeignTransacted = 0;
                        decimal bookValueBase = 0;

                        foreach (var l in g)
                        {
                            if (l.IsFxAdjustment)
                            {
                                // Earlier revaluation lines add only their home amount to book
                                // value, and only when their journal reference starts with
                                // FX-REVAL. That prefix also matches the FX-REVAL-REV reversal
                                // journals, so an adjustment and its reversal both posted by
                                // period end net to zero.
                                if (l.Journal != null && l.Journal.Reference.StartsWith("FX-REVAL"))
                                {
                                    bookValueBase += (l.Debit - l.Credit);
                                }
                                // Adjustment lines never add to the foreign total.
                                continue;
                            }
                            // Sums allocations in foreign units, falling back to Amount when an
                            // allocation has no positive ForeignAmount.
                            decimal allocatedForeignAmount = allocations
                                .Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId)
                                .Sum(a => a.ForeignAmount > 0 ? a.ForeignAmount : a.Amount);

                            // A line without a positive ForeignAmount uses its home debit or
                            // credit as the foreign amount.
                            decimal lineForeignAmount = l.ForeignAmount > 0 ? l.ForeignAmount : Math.Max(l.Debit, l.Credit);
                            // Over-allocation is clamped to zero rather than going negative.
                            decimal openForeignAmount = Math.Max(0, lineForeignAmount - allocatedForeignAmount);

                            // Fully settled lines and residues of half a cent or less add nothing.
                            if (openForeignAmount > 0.005m && lineForeignAmount > 0)
                            {
                                // Debits count as positive and credits as negative, matching the
                                // Debit − Credit used for adjustment lines.
                                decimal sign = l.Debit > 0 ? 1 : -1;
                                decimal total = Math.Max(l.Debit, l.Credit);
                                // Scales the home amount by the open share: a 1850.00 debit for
                                // 100.00 foreign with 40.00 allocated leaves 60.00 open and
                                // 1850.00 × 0.6 = 1110.00 of book value.
                                decimal openBase = Math.Round(total * (openForeignAmount / lineForeignAmount), 2);

                                totalForeignTransacted += sign * openForeignAmount;
                                bookValueBase += sign * openBase;
                            }
                        }

                        // Totals are rounded once, after every line's contribution is summed.
                        totalForeignTransacted = Math.Round(totalForeignTransacted, 2);
                        bookValueBase = Math.Round(bookValueBase, 2);

                        // Continuing the example, 60.00 open at a period-end rate of 19.00 gives
                        // 1140.00, and against 1110.00 of book value an adjustment of +30.00.
                        decimal marketValueBase = Math.Round(totalForeignTransacted * currentRate, 2);
                        decimal adjustment = Math.Round(marketValueBase - bookValueBase, 2);

                        if (Math.Abs(adjustment) >= 0.01m)
                        {
                            // The name comes from the group's first line; if that line has no
                            // loaded customer the row shows Debtor.
                            string customerName = g.First().Customer?.CustomerName ?? "Debtor";
                            // Sub-ledger rows are flagged for auto-reversal, which
                            // ProcessRevaluationAsync posts on the next day.
                            results.Add(new RevaluationBalance
                            {
                                ItemType = "Debtors (AR)",
                                AccountId = debtorsControl.AccountId,
                                CustomerAccountId = g.Key.CustomerAccountId,
                                AccountName = "AR: " + customerName,
                                CurrencyId = g.Key.CurrencyId!.Value,
                                CurrencyCode = currency.Code,
                                ForeignBalance = totalForeignTransacted,
                                BookValueBase = bookValueBase,
                                MarketValueBase = marketValueBase,
                                ExchangeRate = currentRate,
                                AdjustmentRequired = adjustment,
                                RequiresAutoReversal = true
                            });
                        }
                    }
                }
            }

            // 3. SL Creditor Balances (AP)
            var creditorsControl = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
            // Same calculation as the debtor section, on the account numbered 2100 with
            // supplier-tagged lines; skipped when that account does not exist.
            if (creditorsControl != null)
            {
                var apLines = await _context.JournalLines
                    .Include(l => l.Journal)
                    .Include(l => l.Supplier)
                    .Where(l => l.AccountId == creditorsControl.AccountId 
                             && l.SupplierAccountId != null 
                             && l.CurrencyId != null && l.CurrencyId != homeCurrency.CurrencyId
                             && l.Journal != null && l.Journal.IsPosted
                             && l.Journal.JournalDate <= endOfPeriod)
                    .ToListAsync();

                if (apLines.Any())
                {
                    var lineIds = apLines.Select(l => l.JournalLineId).ToList();
                    var allocations = await _context.SubLedgerAllocations
                        .Where(a => (lineIds.Contains(a.SourceLineId) || lineIds.Contains(a.TargetLineId)) && a.DateAllocated <= endOfPeriod)
                        .ToListAsync();

                    // Grouped per supplier and currency, so each pair gets its own row.
                    var apGroups = apLines.GroupBy(l => new { l.SupplierAccountId, l.CurrencyId });
                    foreach (var g in apGroups)
                    {
                        if (!rates.TryGetValue(g.Key.CurrencyId!.Value, out var currency) || currency.IsHome) continue;
                        decimal currentRate = await GetCurrentRateAsync(g.Key.CurrencyId, period.EndDate);

                        decimal totalForeignTransacted = 0;
                        decimal bookValueBase = 0;

                        foreach (var l in g)
                        {
                            if (l.IsFxAdjustment)
                            {
                                // As for debtors, earlier FX-REVAL lines, reversals included,
                                // change only book value.
                                if (l.Journal != null && l.Journal.Reference.StartsWith("FX-REVAL"))
                                {
                                    bookValueBase += (l.Debit - l.Credit);
                                }
                                continue;
                            }
                            decimal allocatedForeignAmount = allocations
                                .Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId)
                                .Sum(a => a.ForeignAmount > 0 ? a.ForeignAmount : a.Amount);

                            decimal lineForeignAmount = l.ForeignAmount > 0 ? l.ForeignAmount : Math.Max(l.Debit, l.Credit);
                            decimal openForeignAmount = Math.Max(0, lineForeignAmount - allocatedForeignAmount);

                            if (openForeignAmount > 0.005m && lineForeignAmount > 0)
                            {
                                // Credit lines enter negative, so a supplier balance owed usually
                                // gives a negative foreign total and book value.
                                decimal sign = l.Debit > 0 ? 1 : -1;
                                decimal total = Math.Max(l.Debit, l.Credit);
                                decimal openBase = Math.Round(total * (openForeignAmount / lineForeignAmount), 2);

                                totalForeignTransacted += sign * openForeignAmount;
                                bookValueBase += sign * openBase;
                            }
                        }

                        totalForeignTransacted = Math.Round(totalForeignTransacted, 2);
                        bookValueBase = Math.Round(bookValueBase, 2);

                        // With 200.00 open booked at a credit of 3700.00 and a rate of 19.00,
                        // market value is −3800.00 and the adjustment −100.00, which
                        // ProcessRevaluationAsync credits to the control account.
                        decimal marketValueBase = Math.Round(totalForeignTransacted * currentRate, 2);
                        decimal adjustment = Math.Round(marketValueBase - bookValueBase, 2);

                        if (Math.Abs(adjustment) >= 0.01m)
                        {
                            // If the group's first line has no loaded supplier the row shows
                            // Creditor.
                            string supplierName = g.First().Supplier?.SupplierName ?? "Creditor";
                            results.Add(new RevaluationBalance
                            {
                                ItemType = "Creditors (AP)",
                                AccountId = creditorsControl.AccountId,
                                SupplierAccountId = g.Key.SupplierAccountId,
                                AccountName = "AP: " + supplierName,
                                CurrencyId = g.Key.CurrencyId!.Value,
                                CurrencyCode = currency.Code,
                                ForeignBalance = totalForeignTransacted,
                                BookValueBase = bookValueBase,
                                MarketValueBase = marketValueBase,
                                ExchangeRate = currentRate,
                                AdjustmentRequired = adjustment,
                                RequiresAutoReversal = true
                            });
                        }
                    }
                }
            }

            // Rows come in order: GL accounts, then debtors, then creditors; an empty list means
            // nothing to post.
            return results;
        }

        /// <summary>
        /// Generates and posts the monthly forex revaluation journal, optionally with automatic opening reversal.
        /// </summary>
        public async Task ProcessRevaluationAsync(Guid periodId)
        {
            var period = await _context.FinancialPeriods.FindAsync(periodId);
            // Stops before anything is computed or saved when the period is missing.
            if (period == null) throw new InvalidOperationException("Financial period not found.");
            // Either closed flag blocks processing.
            if (period.IsClosed || period.IsGlClosed) throw new InvalidOperationException("Cannot process forex revaluation in a closed financial period.");

            // The preview is recalculated here rather than taken from the caller, so amounts
            // reflect the data at run time.
            var preview = await GetRevaluationPreviewAsync(periodId);
            // With nothing to adjust, no journal is created and EnsureForexAccountsAsync is not
            // called.
            if (!preview.Any()) return;

            // Ensure forex accounts exist
            var (unrealizedAccount, _) = await EnsureForexAccountsAsync();

            // Create main revaluation journal
            var journal = new JournalEntry
            {
                JournalDate = period.EndDate.Date,
                FinancialPeriodId = period.FinancialPeriodId,
                Reference = $"FX-REVAL-{period.EndDate:yyyyMM}",
                Description = $"Unrealized Forex Revaluation - {period.PeriodName}",
                IsPosted = true,
                CreatedAt = DateTime.UtcNow
            };

            // Each row adds two lines of equal amount, so the journal balances: a gain debits the
            // revalued account and credits the unrealized account, a loss does the reverse. The
            // reference FX-REVAL plus year and month is the prefix the preview matches on later
            // runs.
            foreach (var row in preview)
            {
                // Line amounts are always positive; the sign of AdjustmentRequired only picks
                // which side is debited.
                decimal absAdjustment = Math.Abs(row.AdjustmentRequired);
                
                // Debit/Credit rules based on the adjustment sign
                if (row.AdjustmentRequired > 0)
                {
                    // Gain: account balance increases
                    journal.Lines.Add(new JournalLine
                    {
                        AccountId = row.AccountId,
                        CustomerAccountId = row.CustomerAccountId,
                        SupplierAccountId = row.SupplierAccountId,
                        Debit = absAdjustment,
                        Credit = 0m,
                        CurrencyId = row.CurrencyId,
                        ForeignAmount = 0m,
                        AllocatedAmount = row.CustomerAccountId != null || row.SupplierAccountId != null ? absAdjustment : 0m,
                        ExchangeRate = row.ExchangeRate,
                        IsFxAdjustment = true,
                        Narration = $"Unrealized FX Gain ({row.CurrencyCode} @ {row.ExchangeRate:F4})"
                    });

                    // The unrealized account line carries no currency, customer or supplier tag.
                    journal.Lines.Add(new JournalLine
                    {
                        AccountId = unrealizedAccount.AccountId,
                        Debit = 0m,
                        Credit = absAdjustment,
                        IsFxAdjustment = true,
                        Narration = $"Unrealized FX Gain - {row.AccountName}"
                    });
                }
                else
                {
                    // Loss: account balance decreases
                    journal.Lines.Add(new JournalLine
                    {
                        AccountId = unrealizedAccount.AccountId,
                        Debit = absAdjustment,
                        Credit = 0m,
                        IsFxAdjustment = true,
                        Narration = $"Unrealized FX Loss - {row.AccountName}"
                    });

                    // On sub-ledger rows AllocatedAmount equals the adjustment; GL rows get 0.
                    journal.Lines.Add(new JournalLine
                    {
                        AccountId = row.AccountId,
                        CustomerAccountId = row.CustomerAccountId,
                        SupplierAccountId = row.SupplierAccountId,
                        Debit = 0m,
                        Credit = absAdjustment,
                        CurrencyId = row.CurrencyId,
                        ForeignAmount = 0m,
                        AllocatedAmount = row.CustomerAccountId != null || row.SupplierAccountId != null ? absAdjustment : 0m,
                        ExchangeRate = row.ExchangeRate,
                        IsFxAdjustment = true,
                        Narration = $"Unrealized FX Loss ({row.CurrencyCode} @ {row.ExchangeRate:F4})"
                    });
                }

                // Update SL Control Cached Balances directly if present
                if (row.CustomerAccountId != null)
                {
                    var cust = await _context.CustomerAccounts.FindAsync(row.CustomerAccountId.Value);
                    // The customer's cached balance moves by the signed adjustment, in step with
                    // the control account line.
                    if (cust != null) cust.CurrentBalance += row.AdjustmentRequired;
                }
                else if (row.SupplierAccountId != null)
                {
                    var supp = await _context.SupplierAccounts.FindAsync(row.SupplierAccountId.Value);
                    // The supplier's cached balance moves the opposite way, so a −100.00
                    // adjustment raises it by 100.00.
                    if (supp != null) supp.CurrentBalance -= row.AdjustmentRequired;
                }
            }

            _context.JournalEntries.Add(journal);
            // The journal and every cached balance change are saved in one call.
            await _context.SaveChangesAsync();

            // Prepare auto-reversal journal in the following day if period is open
            var reversibleRows = preview.Where(r => r.RequiresAutoReversal).ToList();
            // Only debtor and creditor rows are reversed; GL adjustments stay in place.
            if (reversibleRows.Any())
            {
                var nextDay = period.EndDate.Date.AddDays(1);
                // Uses whichever open period contains the day after period end; if none is found,
                // no reversal is posted and the cached balances keep the adjustment.
                var nextPeriod = await _context.FinancialPeriods
                    .FirstOrDefaultAsync(p => p.StartDate.Date <= nextDay && p.EndDate.Date >= nextDay && !p.IsClosed && !p.IsGlClosed);

                if (nextPeriod != null)
                {
                    // Its FX-REVAL-REV reference also starts with FX-REVAL, so the preview counts
                    // these lines as well; ReversalOfJournalId links it to the journal just saved.
                    var reversalJournal = new JournalEntry
                    {
                        JournalDate = nextDay,
                        FinancialPeriodId = nextPeriod.FinancialPeriodId,
                        Reference = $"FX-REVAL-REV-{nextDay:yyyyMM}",
                        Description = $"Auto-Reversal of {period.PeriodName} Sub-Ledger Unrealized FX Revaluation",
                        ReversalOfJournalId = journal.JournalId,
                        IsPosted = true,
                        CreatedAt = DateTime.UtcNow
                    };

                    // Each row gets the mirror image of its original pair, with the sub-ledger
                    // line's AllocatedAmount set to the full adjustment.
                    foreach (var row in reversibleRows)
                    {
                        decimal absAdjustment = Math.Abs(row.AdjustmentRequired);

                        // Reverse exactly opposite signs
                        if (row.AdjustmentRequired > 0)
                        {
                            reversalJournal.Lines.Add(new JournalLine
                            {
                                AccountId = unrealizedAccount.AccountId,
                                Debit = absAdjustment,
                                Credit = 0m,
                                IsFxAdjustment = true,
                                Narration = $"Reversal Unrealized FX Gain - {row.AccountName}"
                            });

                            reversalJournal.Lines.Add(new JournalLine
                            {
                                AccountId = row.AccountId,
                                CustomerAccountId = row.CustomerAccountId,
                                SupplierAccountId = row.SupplierAccountId,
                                Debit = 0m,
                                Credit = absAdjustment,
                                CurrencyId = row.CurrencyId,
                                ForeignAmount = 0m,
                                AllocatedAmount = absAdjustment,
                                ExchangeRate = row.ExchangeRate,
                                IsFxAdjustment = true,
                                Narration = $"Reversal Unrealized FX Gain ({row.CurrencyCode})"
                            });
                        }
                        else
                        {
                            reversalJournal.Lines.Add(new JournalLine
                            {
                                AccountId = row.AccountId,
                                CustomerAccountId = row.CustomerAccountId,
                                SupplierAccountId = row.SupplierAccountId,
                                Debit = absAdjustment,
                                Credit = 0m,
                                CurrencyId = row.CurrencyId,
                                ForeignAmount = 0m,
                                AllocatedAmount = absAdjustment,
                                ExchangeRate = row.ExchangeRate,
                                IsFxAdjustment = true,
                                Narration = $"Reversal Unrealized FX Loss ({row.CurrencyCode})"
                            });

                            reversalJournal.Lines.Add(new JournalLine
                            {
                                AccountId = unrealizedAccount.AccountId,
                                Debit = 0m,
                                Credit = absAdjustment,
                                IsFxAdjustment = true,
                                Narration = $"Reversal Unrealized FX Loss - {row.AccountName}"
                            });
                        }

                        // Reverse sub-ledger cache
                        if (row.CustomerAccountId != null)
                        {
                            var cust = await _context.CustomerAccounts.FindAsync(row.CustomerAccountId.Value);
                            // Undoes the cached change with the opposite sign, so after both
                            // journals a customer balance is back where it started.
                            if (cust != null) cust.CurrentBalance -= row.AdjustmentRequired;
                        }
                        else if (row.SupplierAccountId != null)
                        {
                            var supp = await _context.SupplierAccounts.FindAsync(row.SupplierAccountId.Value);
                            // Likewise for suppliers, reversing the earlier subtraction.
                            if (supp != null) supp.CurrentBalance += row.AdjustmentRequired;
                        }
                    }

                    _context.JournalEntries.Add(reversalJournal);
                    // Saved separately from the main journal, which is already stored if this save
                    // fails.
                    await _context.SaveChangesAsync();
                }
            }
        }
    }
}
