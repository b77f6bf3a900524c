/*
 * Defines the option, preview and result shapes for importing employee records from spreadsheet
 * files. Each preview item carries one employee's personal, tax, employment, banking, contact and
 * address fields plus how it matches a stored employee, while the results gather counts, warnings
 * and logs. These classes hold data and defaults only; no parsing or saving happens here.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Payroll;

public class VipEmployeeExcelImportOptions
{
    /// <summary>
    /// Plain string defaulting to "Auto"; the type accepts any other value.
    /// </summary>
    public string PayFrequencyMode { get; set; } = "Auto";
    /// <summary>
    /// Defaults to null rather than an empty list, so readers must test for null before
    /// enumerating.
    /// </summary>
    public List<string>? SelectedEmployeeCodes { get; set; } = null;
    public bool CreateMissingEmployees { get; set; } = true;
}

public class VipEmployeeExcelPreviewItem
{
    public string SourceFileName { get; set; } = string.Empty;
    public string CompanyCode { get; set; } = string.Empty;
    public string EmployeeCode { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string? Initials { get; set; }
    public string? SecondName { get; set; }
    public string? KnownAs { get; set; }
    /// <summary>
    /// SA_ID and TaxNumber start as empty strings, while the passport fields are nullable and start
    /// null.
    /// </summary>
    public string SA_ID { get; set; } = string.Empty;
    public string? PassportNumber { get; set; }
    public string? PassportCountry { get; set; }
    public string TaxNumber { get; set; } = string.Empty;
    public string TaxStatus { get; set; } = "Standard";
    public decimal? DirectivePercentage { get; set; }
    
    /// <summary>
    /// Nullable, so an unset date stays null instead of DateTime's default value.
    /// </summary>
    public DateTime? BirthDate { get; set; }
    public DateTime? EmploymentDate { get; set; }
    public DateTime? TerminationDate { get; set; }
    
    public string Gender { get; set; } = "Unknown";
    public string? MaritalStatus { get; set; }
    
    public string? JobTitle { get; set; }
    public string? JobTitleCode { get; set; }
    public string? Department { get; set; }
    public string? Paypoint { get; set; }
    
    /// <summary>
    /// Defaults describe a monthly employee with 8-hour days and 21 leave days; HoursPerPeriod has
    /// no default and starts at 0.
    /// </summary>
    public string PayFrequency { get; set; } = "Monthly";
    public decimal StandardDailyHours { get; set; } = 8m;
    public decimal HoursPerPeriod { get; set; }
    public int AnnualLeaveEntitlement { get; set; } = 21;
    
    public string? BankName { get; set; }
    public string? BranchName { get; set; }
    public string? BranchCode { get; set; }
    public string? AccountNumber { get; set; }
    public string? AccountType { get; set; }
    public string? AccountHolderName { get; set; }
    public string? AccountRelationship { get; set; }
    
    public string PaymentMethod { get; set; } = "EFT";
    
    public string? CellNumber { get; set; }
    public string? WorkPhoneNumber { get; set; }
    public string? HomePhoneNumber { get; set; }
    public string? EmailAddress { get; set; }
    
    public string? SosContactName { get; set; }
    public string? SosCellNumber { get; set; }
    
    /// <summary>
    /// Defaults to true whatever UifStatus holds, which is a separate free-form string.
    /// </summary>
    public bool PaysUIF { get; set; } = true;
    public string? UifStatus { get; set; }
    
    public int MedicalAidDependents { get; set; } = 0;
    public string? MedicalAidMembershipNo { get; set; }
    
    public string? ResUnitNo { get; set; }
    public string? ResComplexName { get; set; }
    public string? ResStreetNo { get; set; }
    public string? ResStreetName { get; set; }
    public string? ResSuburb { get; set; }
    public string? ResCity { get; set; }
    public string? ResPostalCode { get; set; }
    
    public string? PostalUnitNo { get; set; }
    public string? PostalComplexName { get; set; }
    public string? PostalStreetNo { get; set; }
    public string? PostalStreetName { get; set; }
    public string? PostalSuburb { get; set; }
    public string? PostalCity { get; set; }
    public string? PostalCode { get; set; }
    
    public string ResidentialAddressSummary { get; set; } = string.Empty;
    
    /// <summary>
    /// The flag starts false and the id null, while Action starts as "Update" whatever the flag
    /// says, so callers set them together.
    /// </summary>
    public bool ExistsInDatabase { get; set; }
    public Guid? ExistingPayrollEmployeeId { get; set; }
    public string Action { get; set; } = "Update";
    public bool IsActive { get; set; } = true;
    
    /// <summary>
    /// Starts as an empty list, so it can be appended to without a null check.
    /// </summary>
    public List<string> UpdatedFieldsSummary { get; set; } = new();
}

public class VipEmployeeExcelPreviewResult
{
    /// <summary>
    /// Success starts true and stays so unless set false; all counts start at 0 and all lists start
    /// empty.
    /// </summary>
    public bool Success { get; set; } = true;
    public int TotalFilesProcessed { get; set; }
    public int TotalEmployeesFound { get; set; }
    public int ExistingEmployeesToUpdate { get; set; }
    public int NewEmployeesToCreate { get; set; }
    
    public int EmployeesWithSaId { get; set; }
    public int EmployeesWithPassport { get; set; }
    public int EmployeesWithBankDetails { get; set; }
    
    public List<string> DetectedColumns { get; set; } = new();
    public List<VipEmployeeExcelPreviewItem> Employees { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> Logs { get; set; } = new();
}

public class VipEmployeeExcelCommitResult
{
    public bool Success { get; set; } = true;
    public int TotalEmployeesProcessed { get; set; }
    public int EmployeesCreated { get; set; }
    public int EmployeesUpdated { get; set; }
    public int EmployeesSkipped { get; set; }
    
    /// <summary>
    /// Counted apart from the created, updated and skipped totals.
    /// </summary>
    public int CoreEmployeesSynced { get; set; }
    
    public List<string> Warnings { get; set; } = new();
    public List<string> Logs { get; set; } = new();
}
