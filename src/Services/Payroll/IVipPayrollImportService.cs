using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Payroll;

/// <summary>
/// Options used when persisting a VIP Payroll export into payroll master data.
/// </summary>
public class VipPayrollImportOptions
{
    /// <summary>
    /// The target frequency for employee definitions.
    /// </summary>
    public PayFrequency Frequency { get; set; } = PayFrequency.Monthly;

    /// <summary>
    /// Updates Loan, S&T and Leave Pay opening balances from the VIP export.
    /// </summary>
    public bool UpdateOpeningBalances { get; set; } = true;

    /// <summary>
    /// Creates/updates one monthly computed payslip per imported employee.
    /// </summary>
    public bool CreateMonthlyPayslips { get; set; } = true;

    /// <summary>
    /// Optional subset of employee numbers to import. Site administrators use this
    /// after reviewing the preview.
    /// </summary>
    public HashSet<string>? SelectedEmployeeCodes { get; set; }
}

/// <summary>
/// Preview representing a single employee row parsed from a VIP Payroll export.
/// </summary>
public class VipEmployeePreviewDto
{
    /// <summary>
    /// Source file name from which this employee was parsed.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Report-for month timestamp for the uploaded export.
    /// </summary>
    public DateTime ReportForDate { get; set; }

    /// <summary>
    /// Original company header line from the VIP export.
    /// </summary>
    public string CompanyHeader { get; set; } = string.Empty;

    /// <summary>
    /// Employee number from the VIP export.
    /// </summary>
    public string EmployeeCode { get; set; } = string.Empty;

    /// <summary>
    /// Parsed given name.
    /// </summary>
    public string FirstName { get; set; } = string.Empty;

    /// <summary>
    /// Parsed surname.
    /// </summary>
    public string LastName { get; set; } = string.Empty;

    /// <summary>
    /// Full display name.
    /// </summary>
    public string FullName { get; set; } = string.Empty;

    /// <summary>
    /// Whether an employee with the same code already exists.
    /// </summary>
    public bool IsExistingMatch { get; set; }

    /// <summary>
    /// Matching employee id when an existing record is found.
    /// </summary>
    public Guid? ExistingEmployeeId { get; set; }

    /// <summary>
    /// VIP effective start date.
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// VIP resignation/effective end date.
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Employment status imported from VIP.
    /// </summary>
    public string EmploymentStatus { get; set; } = "Active";

    /// <summary>
    /// Monthly salary represented as the target pay-slip basic salary.
    /// </summary>
    public decimal BasicSalary { get; set; }

    /// <summary>
    /// Taxable travel allowance imported from VIP for the target-frequency payslip rows.
    /// </summary>
    public decimal TravelAllowance { get; set; }

    /// <summary>
    /// Percentage of the travel allowance that forms part of taxable income.
    /// </summary>
    public int TravelTaxablePercentage { get; set; } = 80;

    /// <summary>
    /// YTD travel allowance from the VIP export.
    /// </summary>
    public decimal YtdTravelAllowance { get; set; }

    /// <summary>
    /// Gross pay shown on the VIP payslip.
    /// </summary>
    public decimal GrossEarnings { get; set; }

    /// <summary>
    /// Taxable income shown on the VIP payslip.
    /// </summary>
    public decimal TaxableEarnings { get; set; }

    /// <summary>
    /// PAYE.
    /// </summary>
    public decimal Paye { get; set; }

    /// <summary>
    /// Employee UIF.
    /// </summary>
    public decimal EmpUif { get; set; }

    /// <summary>
    /// Levy SDL.
    /// </summary>
    public decimal Sdl { get; set; }

    /// <summary>
    /// Perks shown on the VIP payslip.
    /// </summary>
    public decimal Perks { get; set; }

    /// <summary>
    /// Total deductions shown on the VIP payslip.
    /// </summary>
    public decimal TotalDeductions { get; set; }

    /// <summary>
    /// Net pay on the VIP payslip.
    /// </summary>
    public decimal NetPay { get; set; }

    /// <summary>
    /// Number of active months in the monthly source data.
    /// </summary>
    public int ActiveMonths { get; set; }

    /// <summary>
    /// Total calculated worked periods for all active source months.
    /// </summary>
    public decimal CalculatedPeriods { get; set; }

    /// <summary>
    /// Selected target frequency for the imported data.
    /// </summary>
    public string TargetFrequency { get; set; } = "Monthly";

    /// <summary>
    /// Whether the employee appears to have earnings or deductions in the active report month.
    /// </summary>
    public bool HasCurrentYearActivity { get; set; } = true;
}

/// <summary>
/// Result of parsing one or more VIP Payroll files into a preview model.
/// </summary>
public class VipPayrollPreviewResult
{
    /// <summary>
    /// Number of files parsed.
    /// </summary>
    public int FilesProcessed { get; set; }

    /// <summary>
    /// Total employees shown in the preview.
    /// </summary>
    public int TotalEmployees { get; set; }

    /// <summary>
    /// Number of remote payroll employees that do not yet exist.
    /// </summary>
    public int NewEmployeesCount { get; set; }

    /// <summary>
    /// Number of remote payroll employees that appear to exist already.
    /// </summary>
    public int ExistingEmployeesCount { get; set; }

    /// <summary>
    /// Summary logs.
    /// </summary>
    public List<string> Logs { get; set; } = new();

    /// <summary>
    /// Aggregate totals for the dashboard.
    /// </summary>
    public decimal TotalTravelAllowance { get; set; }
    /// <summary>
    /// Remaining preview totals sum the per-employee amounts in Employees. The ReportGrandTotal
    /// values hold the grand totals printed on the export itself and carry a meaning only when
    /// HasReportGrandTotals is true.
    /// </summary>
    public decimal TotalGrossEarnings { get; set; }
    public decimal TotalTaxableEarnings { get; set; }
    public decimal TotalPaye { get; set; }
    public decimal TotalEmpUif { get; set; }
    public decimal TotalSdl { get; set; }
    public decimal TotalNetPay { get; set; }
    /// <summary>
    /// Taken from the report's totals block rather than summed from employees, so a difference from
    /// TotalGrossEarnings points to rows that were dropped or misparsed.
    /// </summary>
    public decimal ReportGrandTotalGross { get; set; }
    public decimal ReportGrandTotalTaxable { get; set; }
    public decimal ReportGrandTotalNet { get; set; }
    public bool HasReportGrandTotals { get; set; }
    /// <summary>
    /// Shows whether the summed employee totals agree with the report's own grand totals. When
    /// HasReportGrandTotals is false there is nothing to compare against, so this flag alone does
    /// not confirm a match.
    /// </summary>
    public bool TotalsMatchReport { get; set; }

    /// <summary>
    /// Selected target frequency for the preview.
    /// </summary>
    public string TargetFrequency { get; set; } = "Monthly";

    /// <summary>
    /// One entry per parsed employee row. TotalEmployees and the new/existing counts describe this
    /// list, so a filtered subset should update those counts as well.
    /// </summary>
    public List<VipEmployeePreviewDto> Employees { get; set; } = new();
}

/// <summary>
/// Summary result returned after importing a VIP Payroll file.
/// </summary>
public class VipPayrollImportResult
{
    /// <summary>
    /// Number of files processed.
    /// </summary>
    public int FilesProcessed { get; set; }

    /// <summary>
    /// Counts for the import run. EmployeesCreated plus EmployeesUpdated can be lower than
    /// EmployeesProcessed if some rows lead to neither.
    /// </summary>
    public int EmployeesProcessed { get; set; }
    public int EmployeesCreated { get; set; }
    public int EmployeesUpdated { get; set; }
    /// <summary>
    /// Applies only when CreateMonthlyPayslips is set. It counts each payslip that was created or
    /// updated, so it can grow even when no employee record was created.
    /// </summary>
    public int PayslipsCreatedOrUpdated { get; set; }

    /// <summary>
    /// Monetary totals over the imported employees, matching the preview totals of the same names.
    /// </summary>
    public decimal TotalTravelAllowance { get; set; }
    public decimal TotalGrossEarnings { get; set; }
    public decimal TotalTaxableEarnings { get; set; }
    public decimal TotalPaye { get; set; }
    public decimal TotalEmpUif { get; set; }
    public decimal TotalSdl { get; set; }
    public decimal TotalNetPay { get; set; }

    /// <summary>
    /// Human-readable messages built up while the import runs.
    /// </summary>
    public List<string> Logs { get; set; } = new();
}
