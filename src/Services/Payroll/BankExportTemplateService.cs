/*
 * Defines the data carried through a bank payment export: the options a caller supplies, one row
 * per payslip with bank details and net pay, and a preview that summarises the batch and holds
 * sample file text. The types hold data only, and each default set here applies whenever a caller
 * leaves that property unset.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Payroll
{
    /// <summary>
    /// Options for generating bank export files.
    /// </summary>
    public class BankExportOptionsDto
    {
        public string Format { get; set; } = "StandardBankBusiness";
        /// <summary>
        /// Nullable here, while the preview's ActionDate is a plain DateTime that always holds a
        /// value.
        /// </summary>
        public DateTime? ActionDate { get; set; }

        // Batch / Header details
        public string? BatchLabelPrefix { get; set; }
        public string? CompanyName { get; set; }
        public string? CompanyBranchCode { get; set; }
        public string? CompanyAccountNumber { get; set; }
        public string CompanyAccountType { get; set; } = "1";

        // ACB specific
        public string AcbUserCode { get; set; } = "0001";
        public string AcbSequenceNumber { get; set; } = "0001";
        public string AcbDestinationCode { get; set; } = "0001";
        public string AcbEntryClass { get; set; } = "SALARIES";
        public string AcbRecordType { get; set; } = "12";

        public bool SaveCompanyBankDetails { get; set; } = true;
        /// <summary>
        /// Stays null unless the caller names specific payslips, and an empty list is a different
        /// value from null.
        /// </summary>
        public List<Guid>? SelectedPayslipIds { get; set; }
    }

    public class BankExportEmployeeRowDto
    {
        public Guid PayslipId { get; set; }
        public Guid PayrollEmployeeId { get; set; }
        public string EmployeeCode { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string InitialsAndSurname { get; set; } = string.Empty;
        public string BankName { get; set; } = string.Empty;
        public string BranchCode { get; set; } = string.Empty;
        public string AccountNumber { get; set; } = string.Empty;
        public string AccountType { get; set; } = string.Empty;
        /// <summary>
        /// Kept apart from the free-text AccountType, with its own default of 1, so a row has a
        /// code even when AccountType is empty.
        /// </summary>
        public string AcbAccountTypeCode { get; set; } = "1";
        public decimal NetPay { get; set; }
        public string PaymentMethod { get; set; } = "EFT";
        public bool IsIncludedByDefault { get; set; }
        /// <summary>
        /// Each row carries its own validity flag and optional warning text, so rows with
        /// incomplete bank details can sit in the same Employees list as payable ones.
        /// </summary>
        public bool HasValidBankDetails { get; set; }
        public string? ValidationWarning { get; set; }
    }

    public class BankExportPreviewDto
    {
        public int PeriodId { get; set; }
        public string PeriodName { get; set; } = string.Empty;
        public string Frequency { get; set; } = "Monthly";
        public DateTime ActionDate { get; set; }
        public string BatchLabelPrefix { get; set; } = string.Empty;
        public string BatchNarrative { get; set; } = string.Empty;

        public string CompanyName { get; set; } = string.Empty;
        public string CompanyBankName { get; set; } = string.Empty;
        public string CompanyBranchCode { get; set; } = string.Empty;
        public string CompanyAccountNumber { get; set; } = string.Empty;

        /// <summary>
        /// These three counts sit beside the Employees list, so a preview carries its totals
        /// without recounting rows.
        /// </summary>
        public int TotalEmployeesInBatch { get; set; }
        public int PayableEmployeesCount { get; set; }
        public int MissingBankDetailsCount { get; set; }
        public decimal TotalNetPay { get; set; }

        public List<BankExportEmployeeRowDto> Employees { get; set; } = new();
        public string SampleFilePreview { get; set; } = string.Empty;
    }
}
