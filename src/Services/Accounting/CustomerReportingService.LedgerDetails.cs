/*
 * Builds a per-customer ledger report for a date range from posted journal lines on the debtors
 * control account, account number "1230". One query loads every matching line up to the end date.
 * The lines are grouped by customer and split at the start date: earlier lines make the opening
 * balance, later ones become report rows. Each ledger keeps a home-currency running balance and a
 * foreign running balance that skips FX adjustment lines, and shows one of them depending on
 * useAccountCurrency and the account's currency. Customer transactions matched by posted journal
 * id supply document links and fallback descriptions.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class CustomerReportingService
    {
        /// <summary>
        /// A null or Guid.Empty customerId reports all non-suspended customers; otherwise only that
        /// customer is reported, whether or not it is suspended. Throws if the control account or
        /// the requested customer cannot be found.
        /// </summary>
        public async Task<CustomerLedgerReport> GetLedgerDetailsAsync(
            Guid? customerId,
            DateTime start,
            DateTime end,
            bool useAccountCurrency)
        {
            // Auto-swap if start is after end
            if (start > end) (start, end) = (end, start);

            // Dropping the time means lines dated on the start day count as current, not opening.
            var startDate = start.Date;
            // Widens end to the last tick of its day, so an end at 15:30 still includes every
            // journal dated that day.
            var endDate = end.Date.AddDays(1).AddTicks(-1);

            // Used as the fallback when an account or line currency cannot be resolved, and as the
            // reference for deciding what is foreign.
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();

            // Cache currencies in a dictionary for fast lookup
            var currencies = await _context.Currencies
                .AsNoTracking()
                .ToDictionaryAsync(c => c.CurrencyId);

            // Load Debtors account
            var debtorsAccount = await _context.ChartOfAccounts
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.AccountNumber == "1230");

            // Every balance here depends on this account, so the report cannot be built without
            // it.
            if (debtorsAccount == null)
                throw new Exception("Debtors Control account (1230) not found.");

            var report = new CustomerLedgerReport { Title = "Customer Ledger Details" };

            // Load the target customer accounts
            List<CustomerAccount> targetCustomerAccounts;
            // Guid.Empty is treated the same as null here and in the two later checks.
            if (customerId.HasValue && customerId.Value != Guid.Empty)
            {
                var singleCustomer = await _context.CustomerAccounts
                    .AsNoTracking()
                    .Include(c => c.DefaultCurrency)
                    .FirstOrDefaultAsync(c => c.CustomerAccountId == customerId.Value);
                if (singleCustomer == null) throw new Exception("Customer not found.");
                targetCustomerAccounts = new List<CustomerAccount> { singleCustomer };
            }
            else
            {
                // The name ordering sets the order of ledgers in the report.
                targetCustomerAccounts = await _context.CustomerAccounts
                    .AsNoTracking()
                    .Include(c => c.DefaultCurrency)
                    .Where(c => !c.IsSuspended)
                    .OrderBy(c => c.CustomerName)
                    .ToListAsync();
            }

            // Query all journal lines for the debtors account and related customers
            var periodLinesQuery = _context.JournalLines
                .AsNoTracking()
                .Include(l => l.Journal)
                .Include(l => l.Currency)
                .Where(l => l.AccountId == debtorsAccount.AccountId
                         && l.CustomerAccountId != null
                         && l.Journal != null
                         && l.Journal.IsPosted
                         && l.Journal.JournalDate <= endDate);

            // Narrows the lines to the single requested customer, matching the account list above.
            if (customerId.HasValue && customerId.Value != Guid.Empty)
                periodLinesQuery = periodLinesQuery.Where(l => l.CustomerAccountId == customerId.Value);

            // This ordering is the order in which running balances accumulate; JournalLineId
            // breaks ties between lines sharing a date and reference.
            var periodLines = await periodLinesQuery
                .OrderBy(l => l.Journal.JournalDate)
                .ThenBy(l => l.Journal.Reference)
                .ThenBy(l => l.JournalLineId)
                .ToListAsync();

            // The null-forgiving access holds because the query excludes lines without a customer.
            // Groups for customers not in the target list are never read.
            var linesGrouped = periodLines.GroupBy(l => l.CustomerAccountId!.Value)
                                          .ToDictionary(g => g.Key, g => g.ToList());

            // Load original transactions for source document mapping
            List<Guid> periodJournalIds = periodLines.Where(l => l.Journal.JournalDate >= startDate).Select(l => l.JournalId).Distinct().ToList();
            // Only journals dated inside the period are looked up, because opening lines never
            // become report rows.
            Dictionary<Guid, CustomerTransaction> journalTransactions;
            // Skips the database round trip when no lines fall in the period.
            if (periodJournalIds.Count > 0)
            {
                var trans = await _context.CustomerTransactions
                    .AsNoTracking()
                    .Where(t => t.PostedJournalId != null && periodJournalIds.Contains(t.PostedJournalId.Value))
                    .ToListAsync();
                // If several transactions point at one journal, only the first one returned is
                // kept.
                journalTransactions = trans.GroupBy(t => t.PostedJournalId!.Value)
                                           .ToDictionary(g => g.Key, g => g.First());
            }
            else
            {
                journalTransactions = new Dictionary<Guid, CustomerTransaction>();
            }

            // Process each customer account
            foreach (var account in targetCustomerAccounts)
            {
                // Resolution order is the loaded navigation, then the cached currency by id, then
                // the home currency.
                var accountCurrency = account.DefaultCurrency
                    ?? (account.DefaultCurrencyId != null && currencies.TryGetValue(account.DefaultCurrencyId.Value, out var acCur)
                        ? acCur
                        : homeCurrency);

                // An account counts as foreign only if its currency is not flagged as home and
                // differs from the home currency id.
                bool isForeignAccount = !accountCurrency.IsHome &&
                                        accountCurrency.CurrencyId != homeCurrency.CurrencyId;
                // useAccountCurrency only affects foreign accounts; home-currency accounts always
                // show home amounts.
                bool showInAccountCurrency = useAccountCurrency && isForeignAccount;

                linesGrouped.TryGetValue(account.CustomerAccountId, out var accountPeriodLines);
                // Customers with no lines still get a ledger, with zero balances and no rows.
                if (accountPeriodLines == null) accountPeriodLines = new List<JournalLine>();

                var openingLines = accountPeriodLines.Where(l => l.Journal.JournalDate < startDate).ToList();
                var currentLines = accountPeriodLines.Where(l => l.Journal.JournalDate >= startDate).ToList();

                // For example, opening lines with a debit of 100 and a credit of 40 give an
                // opening balance of 60.
                var openingBalance = openingLines.Sum(l => l.Debit - l.Credit);
                // Each non-adjustment line adds its absolute foreign amount as a debit or
                // subtracts it as a credit, following the side its home amount is posted on.
                var foreignOpeningBalance = openingLines.Where(l => !l.IsFxAdjustment)
                    .Sum(l => (l.Debit > 0 ? GetLineForeignOriginalAbs(l, homeCurrency.CurrencyId) : 0)
                            - (l.Credit > 0 ? GetLineForeignOriginalAbs(l, homeCurrency.CurrencyId) : 0));

                // ClosingBalance starts at the opening value and is replaced once all current
                // lines have been processed.
                var ledger = new CustomerLedgerDto
                {
                    CustomerAccountId = account.CustomerAccountId,
                    CustomerName = account.CustomerName,
                    AccountNumber = account.CustomerAccountId.ToString().Substring(0, 8).ToUpper(),
                    VatNumber = account.VatNumber ?? string.Empty,
                    Address = account.AddressInformation ?? string.Empty,
                    CurrencyCode = showInAccountCurrency ? accountCurrency.Code : homeCurrency.Code,
                    CurrencySymbol = showInAccountCurrency ? accountCurrency.Symbol : homeCurrency.Symbol,

                    // Foreign balances exclude fx adjustment lines
                    OpeningBalance = showInAccountCurrency ? foreignOpeningBalance : openingBalance,
                    ForeignOpeningBalance = foreignOpeningBalance,

                    ClosingBalance = showInAccountCurrency ? foreignOpeningBalance : openingBalance,
                    ForeignClosingBalance = foreignOpeningBalance
                };

                // The home balance starts from the opening balance, which includes FX adjustments;
                // the foreign balance starts from the foreign opening, which does not.
                decimal runningBalance = openingBalance;
                decimal foreignRunningBalance = foreignOpeningBalance;
                decimal totalDebit = 0, totalCredit = 0;

                foreach (var line in currentLines)
                {
                    // In the account-currency view, adjustment lines produce no row and add
                    // nothing to the totals or to either running balance.
                    if (showInAccountCurrency && line.IsFxAdjustment)
                        continue;

                    // Determine the display currency
                    var lineCur = line.Currency
                        ?? (line.CurrencyId != null && currencies.TryGetValue(line.CurrencyId.Value, out var lc) ? lc : homeCurrency);

                    // Determine if this line represents a foreign transaction
                    bool isForeign = IsLineForeign(line, homeCurrency.CurrencyId);
                    // The foreign amount is placed on whichever side, debit or credit, carries the
                    // home amount.
                    var foreignOriginalAbs = GetLineForeignOriginalAbs(line, homeCurrency.CurrencyId);

                    var foreignDebit = line.Debit > 0 ? foreignOriginalAbs : 0;
                    var foreignCredit = line.Credit > 0 ? foreignOriginalAbs : 0;

                    // What we show in the ledger columns (foreign or home currency values)
                    var displayDebit = showInAccountCurrency ? foreignDebit : line.Debit;
                    // The displayed columns are either the foreign amounts or the posted home
                    // amounts, never a mix.
                    var displayCredit = showInAccountCurrency ? foreignCredit : line.Credit;

                    // The totals sum the displayed columns, so they are in the same currency as
                    // the balances shown.
                    totalDebit += displayDebit;
                    totalCredit += displayCredit;

                    // In the home view this includes adjustment lines, because they were not
                    // skipped.
                    runningBalance += (line.Debit - line.Credit);

                    // The foreign balance ignores adjustments in both views, matching how the
                    // foreign opening balance was calculated.
                    if (!line.IsFxAdjustment)
                    {
                        foreignRunningBalance += (foreignDebit - foreignCredit);
                    }

                    // sourceTrans stays null when no transaction was posted through this journal.
                    journalTransactions.TryGetValue(line.JournalId, out var sourceTrans);

                    // The description falls back from the line narration to the journal
                    // description, then to the source document, then to the journal reference, and
                    // finally to "Journal Entry".
                    string description = !string.IsNullOrWhiteSpace(line.Narration) ? line.Narration :
                                        (!string.IsNullOrWhiteSpace(line.Journal.Description) ? line.Journal.Description : "");

                    if (string.IsNullOrWhiteSpace(description))
                    {
                        description = sourceTrans != null ? $"{sourceTrans.DocumentType} {sourceTrans.DocumentNumber}" :
                                       (!string.IsNullOrWhiteSpace(line.Journal.Reference) ? $"Journal {line.Journal.Reference}" : "Journal Entry");
                    }

                    // The exchange rate is forced to 1.0 for lines that are not foreign.
                    ledger.Lines.Add(new LedgerLineDto
                    {
                        Date = line.Journal.JournalDate,
                        Reference = line.Journal.Reference,
                        Description = description,
                        Debit = displayDebit,
                        Credit = displayCredit,
                        RunningBalance = showInAccountCurrency ? foreignRunningBalance : runningBalance,
                        CurrencyCode = lineCur.Code,
                        CurrencySymbol = lineCur.Symbol,
                        ExchangeRate = isForeign ? line.ExchangeRate : 1.0m,
                        ForeignDebit = foreignDebit,
                        ForeignCredit = foreignCredit,
                        ForeignRunningBalance = foreignRunningBalance,
                        IsFxAdjustment = line.IsFxAdjustment,
                        DocumentId = sourceTrans?.DocumentId,
                        DocumentType = sourceTrans != null ? sourceTrans.DocumentType.ToString() : null
                    });
                }

                // These final values replace the placeholders set when the ledger was created.
                ledger.TotalDebit = totalDebit;
                ledger.TotalCredit = totalCredit;
                ledger.ClosingBalance = showInAccountCurrency ? foreignRunningBalance : runningBalance;
                ledger.ForeignClosingBalance = foreignRunningBalance;

                // In the all-customer view, customers with no rows and zero opening and closing
                // balances are left out. A requested single customer is always included.
                if (ledger.Lines.Count > 0 || ledger.OpeningBalance != 0 || ledger.ClosingBalance != 0 || (customerId.HasValue && customerId.Value != Guid.Empty))
                    report.Ledgers.Add(ledger);
            }

            // Ledgers appear in the order of the customer list.
            return report;
        }
    }
}
