/*
 * Plain data shapes for cash-flow forecasting and directors' reporting. They hold values only:
 * nothing here calculates or checks any figure. Rolling13WeekCashFlowForecastDto holds the
 * headline forecast numbers, a list of bank positions, and a list of ForecastWeekDto weeks. Each
 * week carries its own bucket amounts and itemized ForecastItemDetailDto lists. The scenario that
 * produced a forecast travels with it as CashFlowScenarioParametersDto, which can hold ad hoc
 * AdHocCashFlowItemDto entries. DirectorsCashPackDto wraps one forecast together with a KPI block
 * and one or two actuals reports. Every total is simply whatever the producer assigned.
 */
using System;
using System.Collections.Generic;

namespace Talnomex.Backend.Models.Dtos;

/// <summary>
/// Master forecaster output for TASK-001 (Rolling 13-Week Forecast) and TASK-002 (Runway).
/// Consolidates bank balances, weekly projections, scenario adjustments and directors KPIs.
/// </summary>
public class Rolling13WeekCashFlowForecastDto
{
    /// <summary>
    /// StartDate and EndDate bound the horizon. OpeningCashAsOf dates the opening pool and is a
    /// separate property, so it need not equal StartDate.
    /// </summary>
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public DateTime OpeningCashAsOf { get; set; }
    public decimal OpeningCashPool { get; set; }
    public decimal LowestCashPoint { get; set; }
    /// <summary>
    /// LowestCashWeekNumber and LowestCashDate locate LowestCashPoint. Nothing in this class checks
    /// them against the entries in Weeks.
    /// </summary>
    public int LowestCashWeekNumber { get; set; }
    public DateTime LowestCashDate { get; set; }
    public bool BreachOccurred { get; set; }
    /// <summary>
    /// Nullable, unlike LowestCashWeekNumber, so a forecast can carry no breach week. It is a
    /// separate property from BreachOccurred.
    /// </summary>
    public int? BreachWeekNumber { get; set; }
    public decimal BreachAmount { get; set; }

    // 13-week aggregates
    public decimal TotalProjectedInflows { get; set; }
    public decimal TotalProjectedOutflows { get; set; }
    public decimal TotalOperatingOutflows { get; set; }
    public decimal Net13WeekOperatingCashFlow { get; set; }
    public decimal Net13WeekNonOperatingCashFlow { get; set; }
    public decimal Net13WeekCashChange { get; set; }
    public decimal EndingCashBalance { get; set; }

    public decimal MinimumBufferTarget { get; set; }
    /// <summary>
    /// Two buffer figures sit side by side here. CashFlowScenarioParametersDto can also carry its
    /// own optional MinimumBufferTarget.
    /// </summary>
    public decimal CompanyMinimumBuffer { get; set; }

    // Runway / burn rate
    public RunwayResultDto Runway { get; set; } = new RunwayResultDto();
    /// <summary>
    /// Runway figures are double while cash amounts are decimal, so moving a value between them
    /// needs an explicit cast. These top-level values sit beside the Runway object, and this class
    /// does not copy between them.
    /// </summary>
    public double AverageWeeklyBurnRate { get; set; }
    public double? RunwayWeeks { get; set; }
    public double? RunwayMonths { get; set; }
    public bool IsCashGenerative { get; set; }
    public decimal MonthlyNetCashMovement { get; set; }

    // TASK-003 DSO monitoring
    public decimal DsoDays { get; set; }
    public decimal DoubtfulReceivablesExcluded { get; set; }

    /// <summary>
    /// The initializer runs when the object is constructed. It therefore records construction time
    /// in UTC, not the time the fields were filled.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Lists start empty rather than null, so readers can enumerate them unless a caller assigns
    /// null.
    /// </summary>
    public List<string> DataWarnings { get; set; } = new();

    public List<BankCashPositionDto> BankAccounts { get; set; } = new();
    public List<ForecastWeekDto> Weeks { get; set; } = new();
    /// <summary>
    /// Starts as a default parameter set, so a forecast always has a scenario object to read.
    /// </summary>
    public CashFlowScenarioParametersDto AppliedScenario { get; set; } = new();
}

/// <summary>
/// One week of the forecast. Sums such as TotalInflows, NetOperatingCashFlow or ClosingBalance are
/// plain properties, not derived from the buckets.
/// </summary>
public class ForecastWeekDto
{
    public int WeekNumber { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Label { get; set; } = string.Empty;

    public decimal OpeningBalance { get; set; }
    public decimal ClosingBalance { get; set; }
    public decimal NetCashFlow { get; set; }

    // Operating inflows
    public decimal CustomerCollections { get; set; }
    public decimal OtherInflows { get; set; }
    public decimal TotalInflows { get; set; }

    // Operating outflows
    public decimal SupplierPayments { get; set; }
    public decimal PayrollOutflows { get; set; }
    public decimal TaxOutflows { get; set; }
    public decimal OperatingExpenses { get; set; }
    public decimal FinanceCostOutflows { get; set; }
    public decimal OtherOutflows { get; set; }
    public decimal TotalOperatingOutflows { get; set; }
    public decimal NetOperatingCashFlow { get; set; }

    // Non-operating
    public decimal DebtPrincipalOutflows { get; set; }
    public decimal CapexOutflows { get; set; }
    public decimal DividendsDrawingsOutflows { get; set; }
    public decimal FinancingInflows { get; set; }
    public decimal NetNonOperatingCashFlow { get; set; }

    public decimal DebtServiceOutflows { get; set; }
    public decimal TotalOutflows { get; set; }
    public bool IsDeficit { get; set; }
    public bool IsBelowBuffer { get; set; }
    public decimal VarianceFromBuffer { get; set; }

    // Transparency — raw transaction items that roll into inflow/outflow buckets
    public List<ForecastItemDetailDto> ItemizedInflows { get; set; } = new();
    public List<ForecastItemDetailDto> ItemizedOutflows { get; set; } = new();
}

public class CashFlowScenarioParametersDto
{
    /// <summary>
    /// Stored as a percentage with a default of 100. A new instance has a rate of 100, zero delay
    /// weeks and no custom items.
    /// </summary>
    public decimal CollectionRatePercentage { get; set; } = 100m;
    public int SupplierDelayWeeks { get; set; } = 0;
    public List<AdHocCashFlowItemDto> CustomInflows { get; set; } = new();
    public List<AdHocCashFlowItemDto> CustomOutflows { get; set; } = new();
    /// <summary>
    /// Nullable so a request can leave these unset. Any fallback belongs to whatever consumes the
    /// parameters.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public decimal? MinimumBufferTarget { get; set; }
}

public class RunwayResultDto
{
    public bool IsCashGenerative { get; set; }
    public decimal WeeklyNetMovement { get; set; }
    public decimal MonthlyNetMovement { get; set; }
    public decimal WeeklyNetBurn { get; set; }
    public double? RunwayWeeks { get; set; }
    public double? RunwayMonths { get; set; }
    /// <summary>
    /// Free text that defaults to empty; no set of allowed values is defined here.
    /// </summary>
    public string Basis { get; set; } = string.Empty;
}

public class DirectorsCashPackDto
{
    public decimal MinimumBuffer { get; set; }
    public DirectorsCashKpisDto Kpis { get; set; } = new();
    public OperationalCashFlowReportDto Actuals { get; set; } = new();
    /// <summary>
    /// PriorActuals is the only nullable report in the pack, so consumers must handle its absence.
    /// Actuals and Forecast start as empty instances.
    /// </summary>
    public OperationalCashFlowReportDto? PriorActuals { get; set; }
    public Rolling13WeekCashFlowForecastDto Forecast { get; set; } = new();
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    public List<string> DataWarnings { get; set; } = new();
}

public class DirectorsCashKpisDto
{
    public decimal CurrentCash { get; set; }
    public DateTime CurrentCashAsOf { get; set; }
    public decimal MonthlyNetCashMovement { get; set; }
    public bool IsCashGenerative { get; set; }
    /// <summary>
    /// Defaults to the text OK, so a pack whose status is never set reports OK.
    /// </summary>
    public string BufferStatus { get; set; } = "OK";
    public double? RunwayWeeks { get; set; }
    public double? RunwayMonths { get; set; }
    public decimal DsoDays { get; set; }
    public decimal LowestProjectedCash { get; set; }
    public int LowestProjectedWeek { get; set; }
    public DateTime LowestProjectedDate { get; set; }
    public decimal ActualNetOperatingCashFlow { get; set; }
    public decimal ActualNetCashMovement { get; set; }
}

public class BankCashPositionDto
{
    public Guid AccountId { get; set; }
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal CurrentBalance { get; set; }
}

public class ForecastItemDetailDto
{
    public string Category { get; set; } = string.Empty;
    public string EntityName { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public DateTime DueDate { get; set; }
    public decimal Amount { get; set; }
    public string Notes { get; set; } = string.Empty;
}

public class AdHocCashFlowItemDto
{
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Section and Category are free text with empty defaults; nothing here restricts their values.
    /// </summary>
    public string Section { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
}
