/*
 * Carries the cost center reports: a header with the periods, dates and warnings used, a profit
 * and loss layout of sections and account lines with actual, budget and variance, and a grid of
 * account rows whose values are keyed per column.
 */
namespace Talnomex.Backend.Models.Dtos;

public class CostCenterReportHeader
{
    public List<Guid> PeriodIds { get; set; } = new();
    public string PeriodLabel { get; set; } = string.Empty;
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public List<string> Warnings { get; set; } = new();
}

public class CostCenterRef
{
    /// <summary>
    /// Carried as a string, not a Guid, matching the string keys of CostCenterAccountRow.Values.
    /// </summary>
    public string CostCenterId { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public class CostCenterPnlSectionDto
{
    public string SectionName { get; set; } = string.Empty;
    public bool IsIncome { get; set; }
    public List<CostCenterPnlLineDto> Lines { get; set; } = new();
    public decimal TotalActual { get; set; }
    public decimal TotalBudget { get; set; }
    public decimal TotalVariance { get; set; }
}

public class CostCenterPnlLineDto
{
    public Guid AccountId { get; set; }
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public decimal Actual { get; set; }
    public decimal Budget { get; set; }
    public decimal Variance { get; set; }
    /// <summary>
    /// Nullable, unlike the other amounts, so a line can carry no percentage at all.
    /// </summary>
    public decimal? VariancePct { get; set; }
}

public class CostCenterColumn
{
    public string CostCenterId { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class CostCenterAccountRow
{
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    /// <summary>
    /// One decimal per string key, such as a CostCenterId from CostCenterColumn; a missing key is
    /// not read as zero, since indexing a Dictionary with it throws KeyNotFoundException.
    /// </summary>
    public Dictionary<string, decimal> Values { get; set; } = new();
}
