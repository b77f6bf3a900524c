/*
 * Builds a supplier ledger report from posted journal lines on the creditors control account
 * (number "2100"), for one supplier or for every non-suspended supplier. It loads currencies, the
 * control account, the supplier accounts and all matching lines up to the period end in a few
 * queries. It then groups the lines by supplier and splits them into pre-period lines, which give
 * the opening balance, and in-period rows. Supplier transactions found by posted journal id supply
 * row labels and document links. Balances are kept in home currency and in account currency, and
 * FX adjustment rows are left out of the account-currency figures.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class SupplierReportingService
    {
        /// <summary>
        /// Get Supplier Ledger Report directly from the General Ledger lines.
        /// </summary>
        public async Task<SupplierLedgerReport> GetLedgerDetailsAsync(Guid? supplierId, DateTime start, DateTime end, bool useAccountCurrency = true)
        {
            // A reversed range is swapped rather than rejected, so a start of the 31st with an end
            // of the 1st reports the 1st to the 31st.
            if (start > end)
            {
                var temp = end;
                end = start;
                start = temp;
            }

            var startDate = start.Date;
            // Moves the end to the last tick of the end day, so lines with a time part on that day
            // still count; an end of 09:00 on the 31st becomes 23:59:59.9999999 on the 31st.
            var endDate = end.Date.AddDays(1).AddTicks(-1);

            var homeCurrency = await _forexService.GetHomeCurrencyAsync();

            // Lookup by currency id, used below only when a loaded account or line has no currency
            // navigation attached.
            var currencyCache = await _context.Currencies
                .AsNoTracking()
                .ToDictionaryAsync(c => c.CurrencyId);

            // 2. Pre-fetch Creditors Control Account
            var creditorsAccount = await _context.ChartOfAccounts
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.AccountNumber == "2100");
            // Without the control account no lines can be selected, so the method throws instead
            // of returning an empty report.
            if (creditorsAccount == null)
            {
                throw new Exception("Creditors Control account (2100) not found.");
            }

            var report = new SupplierLedgerReport { Title = "Supplier Ledger Details" };

            // 3. Get the supplier account(s) to report on
            List<SupplierAccount> supplierAccounts;
            // A Guid.Empty id is treated the same as no id and selects the all-suppliers report.
            if (supplierId.HasValue && supplierId.Value != Guid.Empty)
            {
                // Single-supplier report.
                var single = await _context.SupplierAccounts
                    .AsNoTracking()
                    .Include(s => s.DefaultCurrency)
                    .FirstOrDefaultAsync(s => s.SupplierAccountId == supplierId.Value);
                // An unknown supplier id throws instead of producing an empty ledger.
                if (single == null) throw new Exception("Supplier not found.");
                supplierAccounts = new List<SupplierAccount> { single };
            }
            else
            {
                // All-suppliers report — every supplier account except suspended ones.
                supplierAccounts = await _context.SupplierAccounts
                    .AsNoTracking()
                    .Include(s => s.DefaultCurrency)
                    .Where(s => !s.IsSuspended)
                    .OrderBy(s => s.SupplierName)
                    .ToListAsync();
            }

            // 5. Fetch all creditors control journals up to the end of the period
            var query = _context.JournalLines
                .AsNoTracking()
                .Include(l => l.Journal)
                .Include(l => l.Currency)
                .Where(l =>
                    l.AccountId == creditorsAccount.AccountId &&
                    l.SupplierAccountId.HasValue &&
                    l.Journal != null &&
                    l.Journal.IsPosted &&
                    l.Journal.JournalDate <= endDate);

            // In all-suppliers mode, lines of suspended suppliers are still fetched, but they are
            // never read because the loop below covers only the loaded accounts.
            if (supplierId.HasValue && supplierId.Value != Guid.Empty)
            {
                query = query.Where(l => l.SupplierAccountId == supplierId.Value);
            }

            // Date, then reference, then line id gives a fixed row order, so the running balances
            // come out the same on every run.
            var lines = await query
                .OrderBy(l => l.Journal.JournalDate)
                .ThenBy(l => l.Journal.Reference)
                .ThenBy(l => l.JournalLineId)
                .ToListAsync();

            // The query already requires SupplierAccountId to have a value, so the null-forgiving
            // access cannot fail here.
            var linesBySupplier = lines.GroupBy(l => l.SupplierAccountId!.Value).ToDictionary(g => g.Key, g => g.ToList());

            // Only in-period journals need transaction lookups, because pre-period lines feed the
            // opening balances and never become rows.
            var periodJournalIds = lines
                .Where(l => l.Journal.JournalDate >= startDate)
                .Select(l => l.JournalId)
                .Distinct()
                .ToList();

            // With no in-period journals the transaction query is skipped and an empty list is
            // used.
            var txMap = periodJournalIds.Count > 0 ? await _context.SupplierTransactions
                .AsNoTracking()
                .Where(t => t.PostedJournalId.HasValue && periodJournalIds.Contains(t.PostedJournalId.Value))
                .ToListAsync() : [];
            // Group by JournalId — co-journaled transactions share the same journal;
            // the first transaction of each journal is used.
            var txByJournal = txMap
                .GroupBy(t => t.PostedJournalId!.Value)
                .ToDictionary(g => g.Key, g => g.First());

            // 6. Build the report per supplier account.
            //    Accounts without movements and with zero balances are only shown
            //    in a single-account report.

            foreach (var account in supplierAccounts)
            {
                // The account currency comes from the loaded navigation, then from the cache by
                // id, and finally falls back to home currency.
                var accCurrency = account.DefaultCurrency ?? 
                                  (account.DefaultCurrencyId.HasValue && currencyCache.TryGetValue(account.DefaultCurrencyId.Value, out var dbCurr) ? dbCurr : homeCurrency);
                
                bool isForeignAccount = !accCurrency.IsHome && accCurrency.CurrencyId != homeCurrency.CurrencyId;
                // For a home-currency account useAccountCurrency changes nothing, and the ledger
                // is shown in home currency.
                bool showInAccountCurrency = useAccountCurrency && isForeignAccount;

                // Retrieve journal lines for this account; empty list when none exist.
                linesBySupplier.TryGetValue(account.SupplierAccountId, out var accountLines);
                // TryGetValue leaves the list null for a supplier with no lines, so an empty list
                // stands in and the balances stay zero.
                accountLines ??= new List<JournalLine>();

                // Lines dated before midnight of the start day feed only the opening balances, and
                // the rest become ledger rows.
                var preLines = accountLines.Where(l => l.Journal.JournalDate < startDate).ToList();
                var periodLines = accountLines.Where(l => l.Journal.JournalDate >= startDate).ToList();

                // Credit minus debit makes money owed to the supplier positive; credits of 1000
                // and debits of 400 give 600. FX adjustment lines are included in this home
                // figure.
                decimal homeOpeningBalance = preLines.Sum(l => l.Credit - l.Debit);
                // Foreign opening balance should not include fx adjustment rows.
                decimal foreignOpeningBalance = preLines
                    .Where(l => !l.IsFxAdjustment)
                    .Sum(l => (l.Credit > 0 ? GetLineForeignOriginalAbs(l, homeCurrency.CurrencyId) : 0m)
                            - (l.Debit > 0 ? GetLineForeignOriginalAbs(l, homeCurrency.CurrencyId) : 0m));

                // AccountNumber is the first eight characters of the account GUID in upper case.
                // The closing balances start equal to the opening ones and are replaced after the
                // row loop.
                var sLedger = new SupplierLedgerDto
                {
                    SupplierAccountId = account.SupplierAccountId,
                    SupplierName = account.SupplierName,
                    AccountNumber = account.SupplierAccountId.ToString().Substring(0, 8).ToUpper(),
                    VatNumber = account.VatNumber ?? string.Empty,
                    Address = account.AddressInformation ?? string.Empty,
                    CurrencyCode = showInAccountCurrency ? accCurrency.Code : homeCurrency.Code,
                    CurrencySymbol = showInAccountCurrency ? accCurrency.Symbol : homeCurrency.Symbol,
                    OpeningBalance = showInAccountCurrency ? foreignOpeningBalance : homeOpeningBalance,
                    ForeignOpeningBalance = foreignOpeningBalance,
                    ClosingBalance = showInAccountCurrency ? foreignOpeningBalance : homeOpeningBalance,
                    ForeignClosingBalance = foreignOpeningBalance
                };

                // Track opening and closing balances across all rows.
                // homeRunningBalance tracks the full home-currency balance (including FX revaluation rows).
                // foreignRunningBalance tracks the foreign-currency balance (excluding revaluation rows).
                decimal homeRunningBalance = homeOpeningBalance;
                // Both running balances start from their opening values, so every row shows a
                // cumulative balance.
                decimal foreignRunningBalance = foreignOpeningBalance;
                // These totals count only the rows that are actually added, in the currency being
                // displayed.
                decimal displayedTotalDebit = 0m;
                decimal displayedTotalCredit = 0m;

                foreach (var line in periodLines)
                {
                    // When using account-currency mode, skip FX revaluation rows.
                    if (showInAccountCurrency && line.IsFxAdjustment)
                        continue;

                    // Resolves the line currency in the same order as the account currency, for
                    // the row's code and symbol.
                    var lCurrency = line.Currency ?? (line.CurrencyId.HasValue && currencyCache.TryGetValue(line.CurrencyId.Value, out var dbLineCurr) ? dbLineCurr : homeCurrency);
                    bool isForeignLine = IsLineForeign(line, homeCurrency.CurrencyId);
                    decimal foreignOriginalAmount = GetLineForeignOriginalAbs(line, homeCurrency.CurrencyId);

                    // The foreign amount from GetLineForeignOriginalAbs goes to whichever side has
                    // a positive home amount; a line with both sides zero shows zero on both.
                    decimal displayForeignDebit = line.Debit > 0 ? foreignOriginalAmount : 0m;
                    decimal displayForeignCredit = line.Credit > 0 ? foreignOriginalAmount : 0m;

                    decimal displayDebit = showInAccountCurrency ? displayForeignDebit : line.Debit;
                    decimal displayCredit = showInAccountCurrency ? displayForeignCredit : line.Credit;
                    displayedTotalDebit  += displayDebit;
                    displayedTotalCredit += displayCredit;

                    // In home mode FX adjustment rows move this balance, because they are not
                    // skipped there.
                    homeRunningBalance += (line.Credit - line.Debit);

                    // Only update foreign tracking for standard transaction rows, not FX revaluation.
                    if (!line.IsFxAdjustment)
                    {
                        // Uses the same credit-minus-debit sign as the opening balance, so foreign
                        // rows continue the foreign opening figure.
                        foreignRunningBalance += (displayForeignCredit - displayForeignDebit);
                    }

                    // exactTx stays null when no supplier transaction was posted with this
                    // journal.
                    txByJournal.TryGetValue(line.JournalId, out var exactTx);

                    // The description comes from the line narration first and then from the
                    // journal description.
                    string description = !string.IsNullOrWhiteSpace(line.Narration)
                        ? line.Narration
                        : !string.IsNullOrWhiteSpace(line.Journal.Description)
                            ? line.Journal.Description
                            : "";

                    if (string.IsNullOrWhiteSpace(description))
                    {
                        // With neither text present, the matched document type and number are
                        // used, then the journal reference, then a fixed label.
                        description = exactTx != null
                            ? $"{exactTx.DocumentType} {exactTx.DocumentNumber}"
                            : !string.IsNullOrWhiteSpace(line.Journal.Reference)
                                ? $"Journal {line.Journal.Reference}"
                                : "Journal Entry";
                    }

                    // RunningBalance follows the display currency, while ForeignRunningBalance
                    // always holds the foreign figure.
                    sLedger.Lines.Add(new LedgerLineDto
                    {
                        Date = line.Journal.JournalDate,
                        Reference = line.Journal.Reference,
                        Description = description,
                        Debit = displayDebit,
                        Credit = displayCredit,
                        RunningBalance = showInAccountCurrency ? foreignRunningBalance : homeRunningBalance,
                        CurrencyCode = lCurrency.Code,
                        CurrencySymbol = lCurrency.Symbol,
                        ExchangeRate = isForeignLine ? line.ExchangeRate : 1m,
                        ForeignDebit = displayForeignDebit,
                        ForeignCredit = displayForeignCredit,
                        ForeignRunningBalance = foreignRunningBalance,
                        IsFxAdjustment = line.IsFxAdjustment,
                        DocumentId = exactTx?.DocumentId,
                        DocumentType = exactTx != null ? exactTx.DocumentType.ToString() : null
                    });
                }

                // Final summary calculations
                sLedger.TotalDebit = displayedTotalDebit;
                // The closing balances overwrite the values set at construction, and with no rows
                // they equal the opening balances.
                sLedger.TotalCredit = displayedTotalCredit;
                sLedger.ClosingBalance = showInAccountCurrency ? foreignRunningBalance : homeRunningBalance;
                sLedger.ForeignClosingBalance = foreignRunningBalance;

                // Include the supplier account in the report if:
                //   a) It has movements in the period, OR
                //   b) It has a non-zero opening or closing balance, OR
                //   c) We are generating a single-account report (always include the named account).
                bool isSingleAccountReport = supplierId.HasValue && supplierId.Value != Guid.Empty;
                // Opening and closing here are the displayed figures, so in account-currency mode
                // a foreign account with a zero foreign balance but a nonzero home balance and no
                // rows is left out.
                bool hasBalance = sLedger.Lines.Count > 0
                               || sLedger.OpeningBalance != 0m
                               || sLedger.ClosingBalance != 0m;

                // A single-supplier report always returns its one ledger, even when it has no rows
                // and zero balances.
                if (hasBalance || isSingleAccountReport)
                {
                    report.Ledgers.Add(sLedger);
                }
            }

            // In the all-suppliers report the ledgers keep the supplier-name order of the account
            // query.
            return report;
        }
    }
}
