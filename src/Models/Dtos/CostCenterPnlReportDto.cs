/*
 * Holds one cost center's profit and loss report: sectioned lines, actual and budget totals of the
 * shared totals type, variance and margin figures, and a monthly trend. Each trend point pairs a
 * financial period's income, costs and net profit with its budgeted net profit and variance.
 */
namespace Talnomex.Backend.Models.Dtos;

public class CostCenterPnlReportDto
{
    public CostCenterReportHeader Header { get; set; } = new();
    public CostCenterRef CostCenter { get; set; } = new();
    public List<CostCenterPnlSectionDto> Sections { get; set; } = new();
    public CostCenterPnlTotals Actual { get; set; } = new();
    public CostCenterPnlTotals Budget { get; set; } = new();
    public bool HasBudget { get; set; }

    public decimal GrossProfitVariance { get; set; }
    public decimal NetProfitVariance { get; set; }
    public decimal GrossMarginPct { get; set; }
    public decimal NetMarginPct { get; set; }
    public List<CostCenterTrendPointDto> MonthlyTrend { get; set; } = new();
}

public class CostCenterTrendPointDto
{
    public Guid PeriodId { get; set; }
    public string PeriodName { get; set; } = string.Empty;
    public decimal Income { get; set; }
    public decimal Costs { get; set; }
    public decimal NetProfit { get; set; }
    public decimal BudgetNetProfit { get; set; }
    public decimal Variance { get; set; }
}
