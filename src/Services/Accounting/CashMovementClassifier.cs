/*
 * Decides which chart-of-account entries count as cash or bank accounts and splits each journal's
 * cash movement into named cash-flow buckets. CreateAsync loads the chart of accounts and the
 * liability accounts linked from fixed assets, and the constructor works out the liquid set once
 * using IsLiquidAccount. ClassifyJournal separates a journal's liquid legs from its
 * counter-entries. Allocate spreads cash in across the credit-side legs and cash out across the
 * debit-side legs, in proportion to their net amounts. BucketFor names each leg's bucket; inflows
 * are added as positive amounts and outflows as negative ones in the returned dictionary.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting;

/// <summary>
/// Buckets journal lines into the cash-flow categories.
///
/// Every figure comes from journals that exist in the database: the cash legs
/// of each journal are split across its counter-entries in proportion.
/// </summary>
public sealed class CashMovementClassifier
{
    /// <summary>
    /// Accounts keyed by id; BucketFor and IsVatAccount treat an id missing from here as an unknown
    /// account.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, ChartOfAccount> _accounts;
    /// <summary>
    /// Taken once at construction, so accounts added to the dictionary afterwards are never counted
    /// as liquid.
    /// </summary>
    private readonly HashSet<Guid> _liquidIds;
    /// <summary>
    /// Liability accounts that fixed assets point to; BucketFor sends these to debt buckets
    /// whatever their name or category says. A null argument gives an empty set.
    /// </summary>
    private readonly HashSet<Guid> _financedLiabilityIds;

    public CashMovementClassifier(
        IReadOnlyDictionary<Guid, ChartOfAccount> accounts,
        IEnumerable<Guid>? financedLiabilityAccountIds = null)
    {
        _accounts = accounts;
        _liquidIds = accounts.Values.Where(IsLiquidAccount).Select(a => a.AccountId).ToHashSet();
        _financedLiabilityIds = financedLiabilityAccountIds?.ToHashSet() ?? new HashSet<Guid>();
    }

    public IReadOnlyCollection<Guid> LiquidAccountIds => _liquidIds;
    public bool IsLiquid(Guid accountId) => _liquidIds.Contains(accountId);

    public static async Task<CashMovementClassifier> CreateAsync(CompanyDbContext context)
    {
        var accounts = await context.ChartOfAccounts.AsNoTracking()
            .ToDictionaryAsync(a => a.AccountId);

        // Null liability ids are filtered out before .Value is read, and Distinct keeps each
        // account once.
        var financed = await context.FixedAssets.AsNoTracking()
            .Where(a => a.LiabilityAccountId != null)
            .Select(a => a.LiabilityAccountId!.Value)
            .Distinct()
            .ToListAsync();

        return new CashMovementClassifier(accounts, financed);
    }

    /// <summary>True only for real cash / bank accounts from the chart of
    /// accounts — source of truth for every figure in the report.</summary>
    public static bool IsLiquidAccount(ChartOfAccount a)
    {
        // Header accounts never hold postings of their own, so they are never liquid.
        if (a.IsGroup)
        {
            return false;
        }

        // Income, costs and charges are movements in other buckets, even if
        // their names contain "bank".
        if (a.CategoryId is AccountCategory.Revenue or AccountCategory.CostOfSales or AccountCategory.Expense)
        {
            return false;
        }

        if (a.AccountNumber == "1230" || a.AccountNumber == "1250")
        {
            return false; // trade debtors / stock are not cash
        }

        var name = (a.AccountName ?? string.Empty).ToLowerInvariant();
        // Checked before the IsBankAccount flag, so an account flagged as a bank account but named
        // like a loan is still excluded.
        if (a.AccountNumber.StartsWith("BNK007", StringComparison.OrdinalIgnoreCase) || name.Contains("loan"))
        {
            return false; // loan principal is not cash
        }

        // The bank flag overrides the liability-category and number-prefix rules that follow.
        if (a.IsBankAccount)
        {
            return true;
        }

        if (a.CategoryId is AccountCategory.Equity or AccountCategory.NonCurrentLiability or AccountCategory.CurrentLiability)
        {
            return false;
        }

        if (a.AccountNumber.StartsWith("2") || a.AccountNumber.StartsWith("4") || a.AccountNumber.StartsWith("5") || a.AccountNumber.StartsWith("6") || a.AccountNumber.StartsWith("7"))
        {
            return false; // liabilities & P&L have no business in the cash accounts
        }

        if (name.Contains("charge") || name.Contains("fee") || name.Contains("clearing")
            || name.Contains("clearance") || name.Contains("control") || name.Contains("suspense"))
        {
            return false; // bank charges are costs, not cash balances
        }

        // A BNK-prefixed account only gets here if its name passed the charge, fee and clearing
        // filter above.
        if (a.AccountNumber.StartsWith("BNK", StringComparison.OrdinalIgnoreCase) || a.AccountNumber == "1210" || a.AccountNumber == "1220")
        {
            return true;
        }

        // The category test binds tighter than &&, so both a null, current-asset or
        // non-current-asset category and a matching name are required. For example, "Fixed
        // deposit" passes, while "Rental deposit" fails.
        return a.CategoryId is null or AccountCategory.CurrentAsset or AccountCategory.NonCurrentAsset
               && (name.Contains("bank") || name.Contains("cash") || name.Contains("petty")
                   || name.Contains("call account") || name.Contains("notice")
                   || name.Contains("money market")
                   || (name.Contains("deposit") && !name.Contains("deposits paid")
                       && !name.Contains("rental deposit")));
    }

    /// <summary>Split the net cash movement of one journal into buckets.</summary>
    public Dictionary<string, decimal> ClassifyJournal(IReadOnlyList<JournalLine> journalLines)
    {
        var result = new Dictionary<string, decimal>();
        // A journal with no liquid leg moves no cash and returns an empty dictionary.
        var bankLines = journalLines.Where(l => _liquidIds.Contains(l.AccountId)).ToList();
        if (bankLines.Count == 0)
        {
            return result;
        }

        // Each bank line counts only its net amount: a line with a debit of 100 and a credit of 30
        // adds 70 to cashIn and nothing to cashOut.
        var cashIn = bankLines.Sum(l => Math.Max(0m, l.Debit - l.Credit));
        var cashOut = bankLines.Sum(l => Math.Max(0m, l.Credit - l.Debit));

        var creditSide = journalLines
            .Where(l => !_liquidIds.Contains(l.AccountId) && l.Credit - l.Debit > 0m)
            .ToList();
        var debitSide = journalLines
            .Where(l => !_liquidIds.Contains(l.AccountId) && l.Debit - l.Credit > 0m)
            .ToList();
        // Narration and journal text from the bank legs, lowercased so BucketFor's lowercase
        // keyword tests can match. A missing Journal contributes empty text.
        var bankText = string.Join(" ", bankLines.Select(b => $"{b.Narration} {b.Journal?.Description} {b.Journal?.Reference}"))
            .ToLowerInvariant();

        // Cash is capped at the counter-side total, so a transfer between two liquid accounts
        // allocates nothing. If cashIn is 1,000 but the credit legs total 800, only 800 is spread.
        Allocate(result, Math.Min(cashIn, creditSide.Sum(c => c.Credit - c.Debit)), creditSide, isInflow: true, bankText);
        Allocate(result, Math.Min(cashOut, debitSide.Sum(d => d.Debit - d.Credit)), debitSide, isInflow: false, bankText);
        return result;
    }

    private void Allocate(Dictionary<string, decimal> result, decimal cash, List<JournalLine> sideLines, bool isInflow, string text)
    {
        // Zero cash or no counter legs leaves the result untouched.
        if (cash <= 0m || sideLines.Count == 0)
        {
            return;
        }

        var allocable = sideLines;
        var nonVat = sideLines.Where(l => !IsVatAccount(l.AccountId)).ToList();
        // VAT legs are dropped only when at least one non-VAT leg remains. The remaining legs then
        // absorb the VAT share of the cash, and a side made up only of VAT legs is allocated as it
        // is.
        if (nonVat.Count > 0 && nonVat.Count < sideLines.Count)
        {
            allocable = nonVat; // VAT legs ride along with the real activity
        }

        // This is the sum of each leg's net size, so every leg's share is its net amount divided
        // by this total.
        var basis = allocable.Sum(l => Math.Abs(l.Debit - l.Credit));
        if (basis <= 0m)
        {
            return;
        }

        decimal allocated = 0m;
        for (var i = 0; i < allocable.Count; i++)
        {
            var line = allocable[i];
            // For example, 100 split over three equal legs gives 33.33 and 33.33, and the last leg
            // takes 100 − 66.66 = 33.34.
            var share = i == allocable.Count - 1
                ? cash - allocated // last line absorbs rounding so the split reconciles to the cent
                : Math.Round(cash * Math.Abs(line.Debit - line.Credit) / basis, 2);
            allocated += share;

            var bucket = BucketFor(line, isInflow, text);
            // Outflows are stored as negative amounts, and legs that land in the same bucket add
            // together.
            result[bucket] = result.GetValueOrDefault(bucket) + (isInflow ? share : -share);
        }
    }

    private bool IsVatAccount(Guid accountId)
    {
        // An unknown account is never treated as VAT, so it stays in the allocation.
        if (!_accounts.TryGetValue(accountId, out var a))
        {
            return false;
        }

        var name = a.AccountName.ToLowerInvariant();
        return a.AccountNumber.StartsWith("215") || a.AccountNumber == "2400" || name.Contains("vat");
    }

    /// <summary>Maps a chart-of-account line to a business cash-flow bucket.
    /// Account category is established from the chart of accounts, not assumed.</summary>
    public string BucketFor(JournalLine cp, bool isInflow, string bankText = "")
    {
        // Without an account record there is no category or name to go on.
        if (!_accounts.TryGetValue(cp.AccountId, out var acct))
        {
            // With no account we can only go by the direction of the cash.
            return isInflow ? "Interest & Other Income" : "Overheads & Facilities";
        }

        var name = acct.AccountName.ToLowerInvariant();
        var num = acct.AccountNumber;
        var cat = acct.CategoryId;

        // 1) Finance / interest (income first — it is its own category).
        if (name.Contains("interest received") || name.Contains("interest income")
            || (cat == AccountCategory.Revenue && name.Contains("interest")))
        {
            return "Interest & Other Income";
        }
        // Interest on a liability account is still a finance cost. Other fee or charge matches on
        // a liability account are treated as debt movements instead.
        if (cat != AccountCategory.Revenue && (name.Contains("interest")
            || name.Contains("finance charge") || name.Contains("finance cost")
            || name.Contains("bank charge") || name.Contains("bank fee")
            || name.Contains("service fee") || num == "6400"))
        {
            return cat is not (AccountCategory.NonCurrentLiability or AccountCategory.CurrentLiability) || name.Contains("interest")
                ? "Finance Costs (Interest & Fees)"
                : DebtOrFinancing(isInflow);
        }

        // 2) Trade customers & suppliers (control accounts and their openings).
        if (cp.CustomerAccountId.HasValue || num == "1230" || name.Contains("debtor") || name.Contains("receivable"))
        {
            return "Customer Collections";
        }
        if (cp.SupplierAccountId.HasValue || num == "2100" || num == "2500"
            || name.Contains("creditor") || name.Contains("payable"))
        {
            return "Suppliers & Direct Costs";
        }

        // 3) Payroll & benefits.
        if (num == "2200" || num.StartsWith("6000") || name.Contains("salar") || name.Contains("wage")
            || name.Contains("payroll") || name.Contains("staff") || name.Contains("pension")
            || name.Contains("provident") || name.Contains("medical aid") || name.Contains("bonus"))
        {
            return "Payroll & Benefits";
        }

        // 4) Taxes & compliance (VAT control, PAYE / UIF / SDL, provisional tax).
        if (num.StartsWith("215") || num.StartsWith("221") || num == "2400"
            || name.Contains("vat") || name.Contains("paye") || name.Contains("uif")
            || name.Contains("sdl") || name.Contains("emp201") || name.Contains("sars")
            || name.Contains("income tax") || name.Contains("provisional tax") || name.Contains("taxation"))
        {
            return "Taxes & Compliance (SARS)";
        }

        // 5) Debt / credit facilities / directors' loans.
        if (_financedLiabilityIds.Contains(acct.AccountId) || cat == AccountCategory.NonCurrentLiability
            || num.StartsWith("23") || name.Contains("loan") || name.Contains("hire purchase")
            || name.Contains("instalment") || name.Contains("installment") || name.Contains("wesbank")
            || name.Contains("mfc") || name.Contains("lease liability") || name.Contains("overdraft"))
        {
            return DebtOrFinancing(isInflow);
        }

        // 6) Drawings / dividends / share capital.
        if (cat == AccountCategory.Equity || name.Contains("drawing") || name.Contains("dividend")
            || (cat != AccountCategory.NonCurrentAsset && name.Contains("share capital")))
        {
            return isInflow ? "Financing & Capital Inflows" : "Dividends & Drawings";
        }

        // 7) Fixed assets / capex.
        if (cat == AccountCategory.NonCurrentAsset)
        {
            return isInflow ? "Financing & Capital Inflows" : "CAPEX (Asset Purchases)";
        }

        // 8) Working capital by category.
        if (cat == AccountCategory.Revenue)
        {
            return "Customer Collections";
        }
        if (cat == AccountCategory.CostOfSales || num == "1250" || name.Contains("inventory")
            || name.Contains("stock") || name.Contains("purchase") || name.Contains("fuel")
            || name.Contains("diesel"))
        {
            return "Suppliers & Direct Costs";
        }
        if (cat == AccountCategory.Expense)
        {
            return "Overheads & Facilities";
        }

        // 9) Transitional / clearing accounts — surfaced explicitly for review, never swept in.
        if (name.Contains("suspense") || name.Contains("clearing") || name.Contains("clearance")
            || name.Contains("transfer"))
        {
            return "Clearing & Suspense (Unclassified)";
        }

        // 10) Last resort: derive from the bank statement narration (recorded client data).
        if (isInflow)
        {
            return bankText.Contains("customer") || bankText.Contains("debtor") || bankText.Contains("receipt") || bankText.Contains("inv")
                ? "Customer Collections"
                : "Interest & Other Income";
        }
        if (bankText.Contains("salar") || bankText.Contains("wage"))
        {
            return "Payroll & Benefits";
        }
        if (bankText.Contains("sars"))
        {
            return "Taxes & Compliance (SARS)";
        }

        // Unmatched current-liability outflows default to suppliers, and everything else defaults
        // to overheads.
        return cat == AccountCategory.CurrentLiability ? "Suppliers & Direct Costs" : "Overheads & Facilities";
    }

    /// <summary>
    /// Shared by the finance-cost and debt rules, so liability inflows and outflows use the same
    /// two bucket names.
    /// </summary>
    private static string DebtOrFinancing(bool isInflow)
        => isInflow ? "Financing & Capital Inflows" : "Debt Principal Repayments";
}
