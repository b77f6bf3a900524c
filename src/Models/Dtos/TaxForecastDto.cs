/*
 * Carries a tax forecast for one year as plain data: year-to-date income and expense figures, a
 * projected annual taxable income, two estimated tax amounts, provisional-tax milestones and
 * compliance events. TaxForecastDto owns lists of the other two types, and each list starts empty,
 * so a builder can add to it without a null check. None of these types computes anything, so every
 * figure is whatever the code that builds the object sets.
 */
namespace Talnomex.Backend.Models.Dtos;

public class TaxForecastDto
{
    public string YearName { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    /// <summary>
    /// Held as a double, unlike the decimal amounts around it, so using it in arithmetic with them
    /// needs an explicit conversion.
    /// </summary>
    public double YearElapsedPercentage { get; set; }
    public decimal YtdRevenue { get; set; }
    public decimal YtdCostOfSales { get; set; }
    public decimal YtdExpenses { get; set; }
    public decimal YtdNetAccountingProfit { get; set; }
    public decimal YtdDepreciationAddBack { get; set; }
    public decimal YtdTaxDepreciationDeduction { get; set; }
    public decimal YtdTaxableIncome { get; set; }
    public decimal ProjectedAnnualTaxableIncome { get; set; }
    /// <summary>
    /// Two estimates are kept side by side, and each milestone repeats the same FlatRate and
    /// SbcScale pairing.
    /// </summary>
    public decimal EstimatedCITFlatRate { get; set; }
    public decimal EstimatedCITSbcScale { get; set; }
    public List<ProvisionalTaxMilestone> ProvisionalMilestones { get; set; } = new();
    public decimal UnsubmittedOutputVat { get; set; }
    public decimal UnsubmittedInputVat { get; set; }
    public decimal CurrentVatLiability { get; set; }
    public DateTime NextVatDeadline { get; set; }
    public List<TaxComplianceEvent> ComplianceEvents { get; set; } = new();
}

public class ProvisionalTaxMilestone
{
    public string PeriodName { get; set; } = string.Empty;
    public DateTime DueDate { get; set; }
    public decimal EstimatedTaxFlatRate { get; set; }
    public decimal EstimatedTaxSbcScale { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Stored as a flag, not worked out from DueDate, so it changes only when the builder sets it.
    /// </summary>
    public bool IsUpcoming { get; set; }
}

public class TaxComplianceEvent
{
    public string Title { get; set; } = string.Empty;
    public DateTime DueDate { get; set; }
    /// <summary>
    /// Free text; nothing here limits which values may appear.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
