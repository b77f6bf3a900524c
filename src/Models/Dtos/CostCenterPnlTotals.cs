using System;

namespace Talnomex.Backend.Models.Dtos;

/// <summary>
/// Cost-center P&amp;L section labels, in fixed display order: Revenue, Cost of Sales (COGS),
/// Other Income, Operating Expenses. Tags are matched by string equality so section mapping is
/// data-driven off whatever CostCenter rows the user has created — never a hardcoded list of cost centers.
/// </summary>
public static class CostCenterSections
{
    public const string Revenue = "Revenue";
    public const string OtherIncome = "Other Income";
    public const string CostOfSales = "Cost of Sales";
    public const string OperatingExpenses = "Operating Expenses";

    /// <summary>
    /// Display order differs from declaration order: Cost of Sales comes before Other Income, so
    /// the gross profit line sits under COGS.
    /// </summary>
    public static readonly string[] Ordered = new[] { Revenue, CostOfSales, OtherIncome, OperatingExpenses };
}

/// <summary>
/// Summary totals for cost-center revenue/expense P&amp;L — same formulas as the section totals
/// exported alongside the per-section lines.
/// </summary>
public class CostCenterPnlTotals
{
    public decimal Revenue { get; set; }
    public decimal CostOfSales { get; set; }
    public decimal GrossProfit => Math.Round(Revenue - CostOfSales, 2);
    public decimal OtherIncome { get; set; }
    public decimal OperatingExpenses { get; set; }
    /// <summary>
    /// Formula: Revenue 1000 - COGS 400 + Other 50 - Opex 300 = 350.
    /// </summary>
    public decimal NetProfit => Math.Round(Revenue - CostOfSales + OtherIncome - OperatingExpenses, 2);

    /// <summary>
    /// Rounding the stored inputs happens only when Round() is called; the computed properties
    /// round on every read.
    /// </summary>
    public void Round()
    {
        Revenue = Math.Round(Revenue, 2);
        CostOfSales = Math.Round(CostOfSales, 2);
        OtherIncome = Math.Round(OtherIncome, 2);
        OperatingExpenses = Math.Round(OperatingExpenses, 2);
    }
}
