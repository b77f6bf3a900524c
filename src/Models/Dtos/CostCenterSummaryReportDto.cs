/*
 * Summarises profit and loss across cost centers. Each row pairs a cost center's actual and budget
 * totals with a result label, margins, share of revenue and net-profit variance. Overall actual
 * and budget totals and a reconciliation difference sit beside the rows.
 */
namespace Talnomex.Backend.Models.Dtos;

public class CostCenterSummaryReportDto
{
    public CostCenterReportHeader Header { get; set; } = new();
    public List<CostCenterSummaryRowDto> Rows { get; set; } = new();
    public CostCenterPnlTotals Totals { get; set; } = new();
    public CostCenterPnlTotals BudgetTotals { get; set; } = new();
    public decimal ReconciliationDifference { get; set; }
}

public class CostCenterSummaryRowDto
{
    public CostCenterRef CostCenter { get; set; } = new();
    public CostCenterPnlTotals Actual { get; set; } = new();
    public CostCenterPnlTotals Budget { get; set; } = new();
    /// <summary>
    /// Result starts as "BreakEven", so a row whose builder never assigns it reports that label.
    /// </summary>
    public string Result { get; set; } = "BreakEven";
    public bool HasBudget { get; set; }
    public decimal GrossMarginPct { get; set; }
    public decimal NetMarginPct { get; set; }
    public decimal ShareOfRevenuePct { get; set; }
    public decimal NetProfitVariance { get; set; }
}
