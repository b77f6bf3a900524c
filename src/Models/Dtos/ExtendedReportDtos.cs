namespace Talnomex.Backend.Models.Dtos;

/// <summary>
/// Profit & Loss row with monthly/YTD breakdown
/// </summary>
public class PnLRow
{
    public string CategoryName { get; set; } = string.Empty;      // e.g., "Revenue", "Cost of Sales", "Administrative Expenses"
    public List<PnLAccountLine> Accounts { get; set; } = new();
    public decimal CategoryTotalCurrent { get; set; }
    public decimal CategoryTotalPrevious { get; set; }
}

/// <summary>
/// Cash flow statement with sections
/// </summary>
public class CashFlowStatement
{
    public string PeriodName { get; set; } = string.Empty;
    public List<CashFlowSection> Sections { get; set; } = new();
    public decimal NetIncreaseDecreaseInCash { get; set; }
    public decimal CashAtBeginningOfPeriod { get; set; }
    public decimal CashAtEndOfPeriod { get; set; }
}

/// <summary>
/// Cash flow section (Operating, Investing, Financing)
/// </summary>
public class CashFlowSection
{
    public string SectionName { get; set; } = string.Empty;  // "Operating", "Investing", "Financing"
    public List<CashFlowLine> Lines { get; set; } = new();
    public decimal SectionTotal { get; set; }
}

/// <summary>
/// Individual cash flow line item
/// </summary>
public class CashFlowLine
{
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public bool IsTotal { get; set; }   // For subtotal/total lines
    public bool IsBold { get; set; }     // For formatting
}

/// <summary>
/// Control account reconciliation to sub-ledger
/// </summary>
public class ControlAccountReconciliation
{
    public string ControlAccountName { get; set; } = string.Empty;      // e.g., "Trade Debtors Control"
    public string ControlAccountNumber { get; set; } = string.Empty;    // e.g., "1200"
    public decimal GlBalance { get; set; }
    public decimal SubLedgerTotal { get; set; }
    /// <summary>
    /// A positive difference means the general ledger holds more than the sub-ledger lines total;
    /// zero means they agree.
    /// </summary>
    public decimal Difference => GlBalance - SubLedgerTotal;
    public List<SubLedgerLine> Details { get; set; } = new();
}

/// <summary>
/// Management report row with variance analysis
/// </summary>
public class ManagementReportRow
{
    public string CategoryName { get; set; } = string.Empty;
    public List<ManagementAccountLine> Accounts { get; set; } = new();
    public decimal TotalActualCurrent { get; set; }
    public decimal TotalBudgetCurrent { get; set; }
    public decimal TotalVarianceCurrent { get; set; }
    public decimal TotalActualYtd { get; set; }
    public decimal TotalBudgetYtd { get; set; }
    public decimal TotalVarianceYtd { get; set; }
}

/// <summary>
/// Unallocated accounting entries (orphaned income/expenses)
/// </summary>
public class UnallocatedEntry
{
    public Guid JournalLineId { get; set; }
    public DateTime Date { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal OriginalAmount { get; set; }
    public decimal AllocatedAmount { get; set; }
    /// <summary>
    /// Computed on each read from the original and allocated amounts; the foreign remaining amount
    /// is a separate stored value and is not derived this way.
    /// </summary>
    public decimal RemainingAmount => OriginalAmount - AllocatedAmount;
    public string AccountName { get; set; } = string.Empty;
    public string ClientOrSupplierName { get; set; } = string.Empty;
    public string CurrencyCode { get; set; } = "ZAR";
    public decimal ForeignOriginalAmount { get; set; }
    public decimal ForeignRemainingAmount { get; set; }
    public string CurrencySymbol { get; set; } = "R";
}

/// <summary>
/// Project profitability breakdown
/// </summary>
public class ProjectProfitabilitySummary
{
    public Guid? ProjectId { get; set; }
    /// <summary>
    /// These defaults label the bucket for entries with no project, which goes with a null
    /// ProjectId.
    /// </summary>
    public string ProjectCode { get; set; } = "UNASSIGNED";
    public string ProjectName { get; set; } = "Unassigned / General";
    public decimal Revenue { get; set; }
    public decimal CostOfSales { get; set; }
    /// <summary>
    /// Net profit below subtracts expenses from this, so cost of sales is counted once only.
    /// </summary>
    public decimal GrossProfit => Revenue - CostOfSales;
    public decimal Expenses { get; set; }
    public decimal NetProfit => GrossProfit - Expenses;
}

/// <summary>
/// Cost center comparative report showing costs across multiple cost centers
/// </summary>
public class CostCenterComparativeReport
{
    public List<CostCenterColumn> Columns { get; set; } = new();
    public List<CostCenterCategoryRow> Rows { get; set; } = new();
    /// <summary>
    /// Keys are cost center codes; a center with no costs may have no key, so look values up rather
    /// than index them.
    /// </summary>
    public Dictionary<string, decimal> GrandTotals { get; set; } = new(); // Cost Center Code -> Total
}

/// <summary>
/// Category row in cost center comparative report (grouped by expense category)
/// </summary>
public class CostCenterCategoryRow
{
    public string CategoryName { get; set; } = string.Empty;
    public List<CostCenterAccountRow> Accounts { get; set; } = new();
    /// <summary>
    /// Keyed by cost center code, the same way as the report's grand totals.
    /// </summary>
    public Dictionary<string, decimal> CategoryTotalCurrent { get; set; } = new(); // Cost Center Code -> Total
}

/// <summary>
/// Row for VAT 201 transaction detail - grouped by category
/// </summary>
public class VatDetailGroupDto
{
    public string GroupCode { get; set; } = string.Empty;      // ZR, STD, CG, GS, EXEMPT
    public string GroupName { get; set; } = string.Empty;      // "Total Sales - Zero Rated"
    public List<VatDetailTransactionRowDto> Transactions { get; set; } = new();
    public decimal TotalAmountExcl { get; set; }
    public decimal TotalAmountVat { get; set; }
    /// <summary>
    /// The inclusive total is computed on each read, so it always equals exclusive plus VAT.
    /// </summary>
    public decimal TotalAmountIncl => TotalAmountExcl + TotalAmountVat;
}

public class VatDetailReportDto
{
    public List<VatDetailGroupDto> Groups { get; set; } = new();
    public decimal TotalOutputVat { get; set; }                     // Sum of STD rate VAT
    public decimal TotalInputVat { get; set; }                      // Sum of CG + GS VAT
    /// <summary>
    /// A positive value means VAT is payable and a negative value means a refund is due.
    /// </summary>
    public decimal NetVatPayable => TotalOutputVat - TotalInputVat;
    public string PeriodRangeText { get; set; } = string.Empty;     // "2024/04/01 to 2024/04/30"
    public decimal GrandTotalExcl { get; set; }
    public decimal GrandTotalVat { get; set; }
    public decimal GrandTotalIncl => GrandTotalExcl + GrandTotalVat;
}

/// <summary>
/// Top-level totals report that can span multiple grid groups.
/// </summary>
public class TransactionTotalsReportDto
{
    public string Title { get; set; } = "Transaction Totals Report";
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string? PeriodName { get; set; }
    /// <summary>
    /// Although nullable, this starts as an empty string rather than null.
    /// </summary>
    public string? FilterSummary { get; set; } = string.Empty;
    public string TransactionTypeFilter { get; set; } = "ALL";
    /// <summary>
    /// This is an alias of TotalCount and always reads the same value; writes go through
    /// TotalCount.
    /// </summary>
    public int TotalRecords => TotalCount;
    public int TotalCount { get; set; }
    public decimal TotalExcl { get; set; }
    public decimal TotalVat { get; set; }
    public decimal TotalIncl { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public List<TransactionTotalGroupDto> Groups { get; set; } = new();
    /// <summary>
    /// Items returns the same list object as Rows, so adding to one shows in the other.
    /// </summary>
    public List<TransactionTotalItemDto> Items => Rows;
    public List<TransactionTotalItemDto> Rows { get; set; } = new();
}

public class TransactionTotalGroupDto
{
    public string TransactionType { get; set; } = string.Empty;
    public int TotalCount { get; set; }
    public decimal TotalExcl { get; set; }
    public decimal TotalVat { get; set; }
    public decimal TotalIncl { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public List<TransactionTotalItemDto> Rows { get; set; } = new();
}

/// <summary>
/// Project Summary Report Data Transfer Object
/// </summary>
public class ProjectReportSummaryDto
{
    public Guid? ProjectId { get; set; }
    public string ProjectCode { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public string StatusText => IsActive ? "Open" : "Closed";
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    
    // Budget summary
    public decimal Budget { get; set; }
    
    // Financials
    public decimal Revenue { get; set; }
    public decimal CostOfSales { get; set; }
    public decimal GrossProfit => Revenue - CostOfSales;
    
    public decimal Expenses { get; set; }
    public decimal TotalCosts => CostOfSales + Expenses;
    /// <summary>
    /// Both cost of sales and expenses are subtracted, so this matches GrossProfit minus Expenses.
    /// </summary>
    public decimal NetProfit => Revenue - TotalCosts;
    /// <summary>
    /// Zero revenue yields 0 rather than dividing by zero; e.g. revenue 200 and net profit 50 give
    /// 25.00, and a loss of 50 on the same revenue gives -25.00.
    /// </summary>
    public decimal ProfitMarginPercent => Revenue != 0 ? Math.Round((NetProfit / Revenue) * 100, 2) : 0;
    /// <summary>
    /// A band of half a cent either side of zero counts as BreakEven, so a net profit of 0.004 or
    /// -0.004 is not reported as a profit or a loss.
    /// </summary>
    public string ProfitStatus => NetProfit > 0.005m ? "Profit" : (NetProfit < -0.005m ? "Loss" : "BreakEven");
    
    // Commitments & Pipeline
    public decimal CommittedCosts { get; set; }
    public decimal QuotedPipelineRevenue { get; set; }
    
    /// <summary>
    /// Committed costs are added on top of booked costs, so exposure can pass the budget before any
    /// cost is posted.
    /// </summary>
    public decimal TotalCostExposure => TotalCosts + CommittedCosts;
    /// <summary>
    /// A negative result means costs plus commitments exceed the budget; e.g. budget 100 and
    /// exposure 120 give -20.
    /// </summary>
    public decimal BudgetVariance => Budget - TotalCostExposure;
    /// <summary>
    /// Only a positive budget is divided; a zero or negative budget reports 0 percent. Committed
    /// costs count, so exposure 120 on a budget of 100 gives 120.00.
    /// </summary>
    public decimal BudgetUtilizationPercent => Budget > 0 ? Math.Round((TotalCostExposure / Budget) * 100, 2) : 0;
    
    // Activity tracking
    public int TransactionCount { get; set; }
    public DateTime? LastTransactionDate { get; set; }
}

/// <summary>
/// Project Monthly Trend Analysis Data Transfer Object
/// </summary>
public class ProjectMonthlyTrendDto
{
    /// <summary>
    /// The year-month text sorts in date order as a plain string.
    /// </summary>
    public string YearMonth { get; set; } = string.Empty; // "YYYY-MM"
    public string PeriodLabel { get; set; } = string.Empty; // "April 2026"
    
    public decimal Revenue { get; set; }
    public decimal CostOfSales { get; set; }
    public decimal Expenses { get; set; }
    public decimal TotalCost => CostOfSales + Expenses;
    public decimal NetProfit => Revenue - TotalCost;
    
    /// <summary>
    /// Running total of net profit up to and including this month, filled in by the producer rather
    /// than derived here.
    /// </summary>
    public decimal CumulativeNetProfit { get; set; }
}
