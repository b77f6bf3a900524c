using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Talnomex.Backend.Models
{
    // Payroll-specific extension of Employee (HR module). One row per Employee that
    // is enrolled for payroll. PayrollEmployee.PayrollEmployeeId == Employee.EmployeeId,
    // so an HR employee can exist without payroll config — and the payroll engine
    // will lazily extend an Employee to a PayrollEmployee the first time it needs
    // PAYE/UIF/SDL data for them.
    public class PayrollEmployee
    {
        /// <summary>
        /// Configured as database-generated even though new rows are still meant to be given
        /// Guid.NewGuid() first.
        /// </summary>
        [Key]
        // Identity is DB-generated. Existing rows still have their own (now ignored) GUIDs.
        // Generate all NEW employees with Guid.NewGuid() before saving — never Guid.Empty.
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid PayrollEmployeeId { get; set; }

        // Link to HR Employee record (Backed by MasterData.Employees in shared DB)
        public Guid? EmployeeId { get; set; }
        /// <summary>
        /// Excluded from JSON, so serialising a payroll employee never pulls in the HR record.
        /// </summary>
        [JsonIgnore]
        public Employee? Employee { get; set; }

        // Identity
        [Required]
        [MaxLength(100)]
        public string FirstName { get; set; } = string.Empty;

        [Required]
        [MaxLength(100)]
        public string LastName { get; set; } = string.Empty;

        /// <summary>
        /// Required but may be empty, so records without an ID number still validate; length allows
        /// 13 characters.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(13)]
        public string SA_ID { get; set; } = string.Empty;

        [MaxLength(100)]
        public string? EmailAddress { get; set; }

        /// <summary>
        /// Required but may be empty, so an employee can be saved before a tax number is known.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [MaxLength(20)]
        public string TaxNumber { get; set; } = string.Empty;

        [MaxLength(20)]
        public string? CompanyCode { get; set; }

        [MaxLength(100)]
        public string? JobTitle { get; set; }

        // Organisational Hierarchy
        [MaxLength(100)]
        public string? Department { get; set; }   // Department this employee belongs to

        /// <summary>
        /// Self-reference by id only; no navigation or foreign key attribute is declared for it.
        /// </summary>
        public Guid? HodPayrollEmployeeId { get; set; }   // FK to another PayrollEmployee — the HOD/reporting manager

        public bool IsHod { get; set; } = false;  // True if this employee is the head of their department

        [Required]
        [MaxLength(50)]
        public string TaxStatus { get; set; } = "Standard";

        // Personal Details
        [MaxLength(20)]
        public string? Title { get; set; }          // e.g. Mr, Mrs, Ms, Dr

        [MaxLength(20)]
        public string? Initials { get; set; }

        [MaxLength(100)]
        public string? SecondName { get; set; }

        [MaxLength(100)]
        public string? KnownAs { get; set; }

        [MaxLength(50)]
        public string? MaritalStatus { get; set; }  // Single, Married, Divorced, Widowed, Civil Union

        [MaxLength(50)]
        public string? PassportNumber { get; set; }

        [MaxLength(20)]
        public string? PassportCountry { get; set; }

        // Employment — Directive (for sub-contractors who receive their pay via a company)
        [Column(TypeName = "decimal(18,2)")]
        public decimal? DirectivePercentage { get; set; } // % of pay that goes to the directive (e.g. 100 = full, 50 = half)

        public DateTime EmploymentDate { get; set; }

        public DateTime? TerminationDate { get; set; }

        // Contact
        public DateTime? BirthDate { get; set; }

        [MaxLength(50)]
        public string? CellNumber { get; set; }

        [MaxLength(50)]
        public string? WorkPhoneNumber { get; set; }

        [MaxLength(50)]
        public string? HomePhoneNumber { get; set; }

        [MaxLength(100)]
        public string? SosContactName { get; set; }

        [MaxLength(50)]
        public string? SosCellNumber { get; set; }

        // Residential Address
        [MaxLength(50)]
        public string? ResUnitNo { get; set; }

        [MaxLength(100)]
        public string? ResComplexName { get; set; }

        [MaxLength(50)]
        public string? ResStreetNo { get; set; }

        [MaxLength(100)]
        public string? ResStreetName { get; set; }

        [MaxLength(100)]
        public string? ResSuburb { get; set; }

        [MaxLength(100)]
        public string? ResCity { get; set; }

        [MaxLength(20)]
        public string? ResPostalCode { get; set; }

        // Postal Address
        [MaxLength(50)]
        public string? PostalUnitNo { get; set; }

        [MaxLength(100)]
        public string? PostalComplexName { get; set; }

        [MaxLength(50)]
        public string? PostalStreetNo { get; set; }

        [MaxLength(100)]
        public string? PostalStreetName { get; set; }

        [MaxLength(100)]
        public string? PostalSuburb { get; set; }

        [MaxLength(100)]
        public string? PostalCity { get; set; }

        [MaxLength(20)]
        public string? PostalCode { get; set; }

        // Employment
        [MaxLength(5)]
        public string NatureOfPerson { get; set; } = "A";  // A=Individual, B=Director/Trustee, C=Beneficiary, D=Pensioner, E=Partner, F=Member

        /// <summary>
        /// Zero is a flag meaning use the period default hours, not an actual zero-hour run.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal HoursPerPeriod { get; set; } = 0; // Budgeted/actual hours for this pay run (0 = use period default)

        [MaxLength(50)]
        public string? Paypoint { get; set; }

        [MaxLength(30)]
        public string? JobTitleCode { get; set; }

        [MaxLength(50)]
        public string? UifStatus { get; set; }

        public PayFrequency Frequency { get; set; } = PayFrequency.Monthly;

        /// <summary>
        /// Default 173.33 hours; with an hourly rate of 100, a month is about 17,333.
        /// </summary>
        public decimal StandardMonthlyHours { get; set; } = 173.33m;

        public decimal StandardDailyHours { get; set; } = 8m;

        /// <summary>
        /// Four decimals keep hourly rates precise before they are multiplied out to two-place
        /// amounts.
        /// </summary>
        [Column(TypeName = "decimal(18,4)")]
        public decimal HourlyRate { get; set; } = 0;

        [Column(TypeName = "decimal(18,2)")]
        public decimal BasicSalary { get; set; } = 0;

        public bool EtiEligible { get; set; } = false;

        /// <summary>
        /// Lifetime counter, never reset per tax year, so it keeps counting towards the 12-month
        /// limit.
        /// </summary>
        public int EtiMonthsClaimed { get; set; } = 0; // Lifetime counter for the 12-qualifying-month limit

        public bool PaysUIF { get; set; } = true;

        public bool PaysSDL { get; set; } = true;

        /// <summary>
        /// Days accrued per month; 1.25 over 12 months gives 15 days a year.
        /// </summary>
        [Column(TypeName = "decimal(18,4)")]
        public decimal CustomLeaveAccrualRate { get; set; } = 1.25m; // Default 1.25 for EEA8

        // Banking
        [MaxLength(100)]
        public string? BankName { get; set; }

        [MaxLength(100)]
        public string? BranchName { get; set; }

        [MaxLength(50)]
        public string? AccountNumber { get; set; }

        [MaxLength(20)]
        public string? BranchCode { get; set; }

        [MaxLength(50)]
        public string? AccountType { get; set; }

        [MaxLength(100)]
        public string? AccountHolderName { get; set; }

        [MaxLength(50)]
        public string? AccountRelationship { get; set; }

        /// <summary>
        /// No default assigned, so a new row gets the enum's zero value.
        /// </summary>
        public PaymentMethod PaymentMethod { get; set; }

        public Guid? SalaryExpenseAccountId { get; set; }

        // Clock In/Out — Biometric / PIN identification
        [MaxLength(50)]
        public string? EmployeeCode { get; set; } // Numeric PIN or biometric ID

        // Companies Act 2008: Annual leave is based on a 5-day working week (15 working days/year)
        public int AnnualLeaveEntitlement { get; set; } = 15;

        /// <summary>
        /// Four decimals so fractional accrued days carried over keep their precision.
        /// </summary>
        [Column(TypeName = "decimal(18,4)")]
        public decimal AnnualLeaveOpeningBalance { get; set; } = 0; // Carried over from prior study period

        // Transient Dashboard Stats (Calculated in repository, not mapped to DB)
        [NotMapped]
        public decimal CurrentLeaveBalance { get; set; }

        [NotMapped]
        public decimal AccruedLeaveToDate { get; set; }

        [NotMapped]
        public decimal TakenLeaveToDate { get; set; }

        [NotMapped]
        public decimal PendingLeaveDays { get; set; }

        /// <summary>
        /// Not stored; stays null unless the repository resolves it.
        /// </summary>
        [NotMapped]
        public string? HodName { get; set; } // Resolved from HodPayrollEmployeeId in repository

        // ── YTD Cumulative Tax for SARS Annual Reconciliation ─────────────────────
        // Calculated from payslip line items in repository (not mapped to DB)
        [NotMapped]
        public decimal YtdPayslipGrossEarnings { get; set; }

        [NotMapped]
        public decimal YtdPayslipTaxableEarnings { get; set; }

        [NotMapped]
        public decimal YtdPayslipTaxPaid { get; set; }

        [NotMapped]
        public decimal YtdPayslipUIF { get; set; }

        [NotMapped]
        public decimal YtdPayslipSDL { get; set; }

        [NotMapped]
        public decimal YtdPayslipNetPay { get; set; }

        [NotMapped]
        public int YtdPayslipCount { get; set; }

        // Section 13 — Periods of Employment so far (IRP6 frame)
        [Column(TypeName = "decimal(18,2)")]
        public decimal OpeningBalanceTaxableEarnings { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal OpeningBalanceTaxPaid { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal OpeningBalanceMedicalCredits { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal OpeningBalanceUIF { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal OpeningBalanceSDL { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal OpeningBalanceFringeBenefits { get; set; }

        /// <summary>
        /// Count of periods already worked, stored as a decimal so part periods fit.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal OpeningBalancePeriods { get; set; }

        // Employer-side pension / provident contributions (converted to an R-equivalent
        // passive benefit if they exceed the greater of 15% of the employee's remuneration
        // or R350/month). Used by the IRP6 / Section 13 engine.
        [Column(TypeName = "decimal(18,2)")]
        public decimal PrivateRAContribution { get; set; }

        // EMP201 SITE (Standard Income Tax on Employees) — medical aid credits.
        // SARS allowance: primary member × R364 + each dependant × R364, capped on
        // aggregate contributions. When PrivateMedicalAid is false the engine treats
        // contribution and dependents as zero.
        public bool PrivateMedicalAid { get; set; }

        /// <summary>
        /// Counted as zero by the engine whenever PrivateMedicalAid is false, whatever value is
        /// stored.
        /// </summary>
        public int PrivateMedicalAidDependents { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal PrivateMedicalAidContribution { get; set; }

        [MaxLength(100)]
        public string? PrivateMedicalAidSchemeName { get; set; }

        [MaxLength(50)]
        public string? PrivateMedicalAidMembershipNo { get; set; }

        // Section 14 (UIF Declaration) — SARS prescribed male/female split by occupational category.
        [MaxLength(50)]
        public string Gender { get; set; } = "Unknown"; // Male, Female, Unknown

        // Adhoc BIK / Travel / Other Fixed Benefits assigned to this employee
        public List<EmployeeBenefit> Benefits { get; set; } = new List<EmployeeBenefit>();

        // Fixed committed deductions (Garnishees, Orderholders, Maintenance) assigned to this employee
        public List<EmployeeDeduction> Deductions { get; set; } = new List<EmployeeDeduction>();

        // Staff Loans / Advances assigned to this employee (dynamic repayments per pay run)
        public ICollection<StaffLoan> Loans { get; set; } = new List<StaffLoan>();

        // Sick Leave Cycle (36-month rule)
        [Column(TypeName = "decimal(18,2)")]
        public decimal SickLeaveEntitlement { get; set; } = 30; // Companies Act 2008: 30 days per 3-year cycle

        /// <summary>
        /// Three days a year that do not carry over to the next year.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal FamilyResponsibilityEntitlement { get; set; } = 3; // Companies Act 2008: 3 days per annum, not cumulative

        /// <summary>
        /// Deactivates the employee while keeping the row and its history.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }
}
