/*
 * Carry the figures of two analytics results: one point per month of a twelve-month trend, and one
 * per period of a financial-year profit-and-loss forecast. Both types only hold settable values
 * and contain no logic. Strings start empty and numbers start at zero, so a point that is never
 * filled in reads as an empty, zero-valued month rather than null.
 */
namespace Talnomex.Backend.Services.Reporting;

/// <summary>
/// One month of the 12-month trend.
/// </summary>
public class TwelveMonthTrendPointDto
{
    public int MonthIndex { get; set; }
    /// <summary>
    /// PeriodId is nullable, so readers must handle a month that carries no financial period id.
    /// </summary>
    public Guid? PeriodId { get; set; }
    public string PeriodName { get; set; } = string.Empty;
    public string ShortMonth { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal CostOfSales { get; set; }
    public decimal OperatingExpenses { get; set; }
    public decimal TotalExpenses { get; set; }
    public decimal GrossProfit { get; set; }
    public decimal NetProfit { get; set; }
    public decimal GrossMarginPct { get; set; }
    public decimal NetMarginPct { get; set; }
    public decimal ExpenseToRevenueRatioPct { get; set; }
    public decimal RevenueMomChangePct { get; set; }
    public decimal ExpensesMomChangePct { get; set; }
    public decimal ProfitMomChangePct { get; set; }
    public decimal CumulativeRevenue { get; set; }
    public decimal CumulativeExpenses { get; set; }
    public decimal CumulativeProfit { get; set; }
    public decimal RevenueMovingAvg3M { get; set; }
    public decimal ExpensesMovingAvg3M { get; set; }
    public decimal ProfitMovingAvg3M { get; set; }
}

/// <summary>
/// One period of the financial-year P&amp;L forecast.
/// </summary>
public class FinancialYearPeriodForecastDto
{
    public int PeriodNumber { get; set; }
    public Guid? PeriodId { get; set; }
    public string PeriodName { get; set; } = string.Empty;
    public string ShortMonth { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    /// <summary>
    /// Status is free text; this type enforces no set of values.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Actual and forecasted-remaining amounts sit beside the totals as separate fields. Nothing in
    /// this type keeps a total equal to the sum of its parts, so that relation holds only if
    /// whoever fills the object maintains it.
    /// </summary>
    public decimal ActualRevenue { get; set; }
    public decimal ForecastedRemainingRevenue { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal ActualExpenses { get; set; }
    public decimal ForecastedRemainingExpenses { get; set; }
    public decimal CostOfSales { get; set; }
    public decimal OperatingExpenses { get; set; }
    public decimal TotalExpenses { get; set; }
    public decimal GrossProfit { get; set; }
    public decimal ActualNetProfit { get; set; }
    public decimal ForecastedRemainingNetProfit { get; set; }
    public decimal NetProfit { get; set; }
    public decimal GrossMarginPct { get; set; }
    public decimal NetMarginPct { get; set; }
    public decimal CumulativeRevenue { get; set; }
    public decimal CumulativeExpenses { get; set; }
    public decimal CumulativeNetProfit { get; set; }
}
