using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Services.Accounting;

namespace Talnomex.Backend.Services.Reporting;

public partial class AnalyticsService
{
    /// <summary>
    /// Expense account for profit-and-loss purposes. Cost-of-sales accounts are excluded first; after that an
    /// account counts as an expense when its number starts with "5", its name mentions cost of sales / goods,
    /// or its category is 500 or is named as cost of sales, cost of goods or direct cost.
    /// </summary>
    internal static bool IsExpensePnl(ChartOfAccount acc)
    {
        // This exclusion must stay first, because every later check can return true and would
        // otherwise let a cost-of-sales account through.
        if (IsCostOfSaleAccount(acc))
            return false;

        // 1. Account number prefix check
        if (acc.AccountNumber.StartsWith("5"))
            return true;

        // 2. Account name match
        if (acc.AccountName.Contains("Cost of Sales", StringComparison.OrdinalIgnoreCase) ||
            acc.AccountName.Contains("Cost of Goods", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // 3. Category-based detection (CategoryId + category name)
        if (acc.Category != null)
        {
            // Category 500 counts on its own, whatever the category's name.
            if (acc.Category.CategoryId == AccountCategory.CostOfSales)
                return true;

            // CategoryName is read without a null check, so a category must always carry a name
            // here.
            var catName = acc.Category.CategoryName;
            // The singular stems also match the plural forms, so "Cost of Sale" covers "Cost of
            // Sales" and "Cost of Good" covers "Cost of Goods".
            return catName.Contains("Cost of Sale", StringComparison.OrdinalIgnoreCase) ||
                   catName.Contains("Cost of Good", StringComparison.OrdinalIgnoreCase) ||
                   catName.Contains("Direct Cost", StringComparison.OrdinalIgnoreCase);
        }

        // An account with no category that failed the number and name checks is not an expense.
        return false;
    }

    /// <summary>
    /// A liquid / convertible-to-cash account, for forecasting USABLE cash. Thin wrapper over the shared
    /// <see cref="CashMovementClassifier.IsLiquidAccount"/> so cash-flow headers, month-end matching and the
    /// cash forecast all agree on exactly which accounts count as cash in hand / at bank.
    /// </summary>
    internal static bool IsLiquidAccount(ChartOfAccount a) => CashMovementClassifier.IsLiquidAccount(a);
}
