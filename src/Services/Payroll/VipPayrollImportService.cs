/*
 * Holds what is read from a VIP Payroll report before it is mapped to the preview and import
 * models. A report carries its company header, report date, month columns, employees and an
 * optional totals row. Each employee groups labelled numeric rows into earnings, deductions and
 * company contributions, alongside fixed summary rows and monthly status lists. Each numeric row
 * stores per-month values and a total.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using UglyToad.PdfPig;

namespace Talnomex.Backend.Services.Payroll;

public class VipParsedReport
{
    public string CompanyHeader { get; set; } = string.Empty;
    /// <summary>
    /// Unless set, this defaults to 31 October of the current UTC year.
    /// </summary>
    public DateTime ReportForDate { get; set; } = new DateTime(DateTime.UtcNow.Year, 10, 31);
    public List<DateTime> MonthColumns { get; set; } = new();
    public List<VipParsedEmployee> Employees { get; set; } = new();
    /// <summary>
    /// The report-wide totals row reuses the employee shape, so its figures sit in the same summary
    /// properties.
    /// </summary>
    public VipParsedEmployee? ReportTotals { get; set; }
}

public class VipParsedEmployee
{
    public string EmployeeCode { get; set; } = string.Empty;
    public string RawName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string StatusCode { get; set; } = "N";
    public string FrequencyCode { get; set; } = "M";
    public string DemographicCode { get; set; } = string.Empty;
    public int? Age { get; set; }

    /// <summary>
    /// Labels match ignoring case, so rows labelled "Basic" and "BASIC" land on one entry.
    /// </summary>
    public Dictionary<string, VipNumericRow> Earnings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, VipNumericRow> Deductions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, VipNumericRow> CompanyContributions { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public VipNumericRow TotalEarnings { get; set; }
    public VipNumericRow TotalDeductions { get; set; }
    public VipNumericRow TotalNetPay { get; set; }
    public VipNumericRow TotalCompanyContributions { get; set; }
    public VipNumericRow TotalCost { get; set; }
    public VipNumericRow TotalPerks { get; set; }
    public VipNumericRow TaxableEarnings { get; set; }
    public VipNumericRow TaxableNet { get; set; }
    public VipNumericRow AdditionalTaxSummary { get; set; }
    public VipNumericRow Earn11 { get; set; }
    public VipNumericRow Hours01 { get; set; }
    public VipNumericRow Hours02 { get; set; }
    public VipNumericRow Hours03 { get; set; }
    public VipNumericRow Shifts { get; set; }

    public List<string> MonthlyEmpStatuses { get; set; } = new();
    public List<string> MonthlyTaxStatuses { get; set; } = new();
}

public class VipNumericRow
{
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Both arrays default to twelve slots, and a true flag in HasMonthValue marks a slot that
    /// holds a figure, so a missing month differs from a stored zero.
    /// </summary>
    public decimal[] MonthValues { get; set; } = new decimal[12];
    public bool[] HasMonthValue { get; set; } = new bool[12];
    public decimal Total { get; set; }
}
