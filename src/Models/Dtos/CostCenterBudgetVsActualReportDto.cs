/*
 * Holds a cost-center budget-versus-actual report: a header, a list of rows each tied to a cost
 * center, and a totals row. Each row carries income, cost and net figures as actual, budget and
 * variance, plus percentage, status and budget-present fields.
 */
namespace Talnomex.Backend.Models.Dtos;

public class CostCenterBudgetVsActualReportDto
{
    public CostCenterReportHeader Header { get; set; } = new();
    public List<CostCenterBudgetRowDto> Rows { get; set; } = new();
    /// <summary>
    /// Totals reuses the row type, so its CostCenter reference keeps its empty default unless one
    /// is assigned.
    /// </summary>
    public CostCenterBudgetRowDto Totals { get; set; } = new();
}

public class CostCenterBudgetRowDto
{
    public CostCenterRef CostCenter { get; set; } = new();
    public decimal IncomeActual { get; set; }
    public decimal IncomeBudget { get; set; }
    public decimal IncomeVariance { get; set; }
    public decimal IncomeAchievedPct { get; set; }
    public decimal CostActual { get; set; }
    public decimal CostBudget { get; set; }
    public decimal CostVariance { get; set; }
    public decimal CostUtilisedPct { get; set; }
    public decimal NetActual { get; set; }
    public decimal NetBudget { get; set; }
    public decimal NetVariance { get; set; }
    public string Status { get; set; } = string.Empty;
    public bool HasBudget { get; set; }
}
