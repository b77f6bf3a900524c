/*
 * Describes the data for paying suppliers by remittance: a header that carries supplier, bank,
 * currency, status and totals, holding one line per selected invoice; the requests that create or
 * update a draft and release a remittance; and the options, preview and per-remittance rows for a
 * bank export file. Every member is a plain auto-property or a constant default, so totals, counts
 * and flags are filled in by whatever builds these objects and are never derived here.
 */
namespace Talnomex.Backend.Models.Dtos
{
    /// <summary>
    /// Represents a supplier payment remittance with header and line details
    /// </summary>
    public class SupplierPaymentRemittanceDto
    {
        /// <summary>
        /// Each SupplierPaymentRemittanceLineDto carries this same value in its own RemittanceId,
        /// which ties the lines back to the header.
        /// </summary>
        public Guid RemittanceId { get; set; }
        public string RemittanceNumber { get; set; } = string.Empty;
        
        // Supplier info
        public Guid SupplierAccountId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string? SupplierVatNo { get; set; }
        public string? SupplierAddress { get; set; }
        
        // Bank details from Supplier Account
        public string? SupplierBankName { get; set; }
        public string? SupplierBranchName { get; set; }
        public string? SupplierBranchCode { get; set; }
        public string? SupplierAccountNumber { get; set; }
        public string? SupplierAccountType { get; set; }
        public string? SupplierAccountHolderName { get; set; }
        
        /// <summary>
        /// This is a stored flag, not computed from the supplier bank fields above, so whoever
        /// fills the DTO must keep it consistent with them.
        /// </summary>
        public bool HasValidBankDetails { get; set; }
        
        // Company bank account
        public Guid BankAccountId { get; set; }
        public string BankAccountNumber { get; set; } = string.Empty;
        public string BankAccountName { get; set; } = string.Empty;
        
        // Currency info
        public Guid? CurrencyId { get; set; }
        /// <summary>
        /// These defaults, together with the ones below, make a new instance describe a
        /// home-currency remittance at an exchange rate of exactly 1 with two decimal places.
        /// </summary>
        public string CurrencyCode { get; set; } = "ZAR";
        public string CurrencySymbol { get; set; } = "R";
        public int CurrencyDecimalPlaces { get; set; } = 2;
        public bool IsHomeCurrency { get; set; } = true;
        public decimal ExchangeRate { get; set; } = 1.0000m;
        
        // Remittance details
        public DateTime CreatedDate { get; set; }
        public DateTime? DueDateFilter { get; set; }
        public string? Reference { get; set; }
        public string? Notes { get; set; }
        
        // Amount totals
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Kept beside TotalAmount with no derivation from ExchangeRate here, so both totals must
        /// be set explicitly.
        /// </summary>
        public decimal ForeignTotalAmount { get; set; }
        
        // Status and audit trail
        public SupplierPaymentRemittanceStatus Status { get; set; }
        /// <summary>
        /// Defaults to "Draft" independently of Status, which starts at the enum's zero value;
        /// nothing here keeps the two in step.
        /// </summary>
        public string StatusName { get; set; } = "Draft";
        public DateTime? TransferredDate { get; set; }
        public string? TransferredBy { get; set; }
        public DateTime? ReleasedDate { get; set; }
        
        // Payment details
        public DateTime? PaymentDate { get; set; }
        public Guid? GeneratedPaymentDocumentId { get; set; }
        public string? GeneratedPaymentDocumentNumber { get; set; }
        
        // Lines
        public List<SupplierPaymentRemittanceLineDto> Lines { get; set; } = new();
    }

    /// <summary>
    /// Represents a line item in a payment remittance
    /// </summary>
    public class SupplierPaymentRemittanceLineDto
    {
        public Guid RemittanceLineId { get; set; }
        public Guid RemittanceId { get; set; }
        
        public Guid InvoiceDocumentId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a line can exist without a journal line reference.
        /// </summary>
        public Guid? JournalLineId { get; set; }
        
        public string? Reference { get; set; }
        public DateTime DocumentDate { get; set; }
        public DateTime? DueDate { get; set; }
        
        public decimal InvoiceTotal { get; set; }
        public decimal ForeignInvoiceTotal { get; set; }
        
        /// <summary>
        /// No rule here ties AmountDue to InvoiceTotal, and the foreign and home amounts are
        /// likewise set separately.
        /// </summary>
        public decimal AmountDue { get; set; }
        public decimal ForeignAmountDue { get; set; }
    }

    /// <summary>
    /// Request to create a new payment remittance or update an existing draft
    /// </summary>
    public class CreateOrUpdatePaymentRemittanceRequest
    {
        public Guid SupplierAccountId { get; set; }
        public Guid BankAccountId { get; set; }
        
        /// <summary>
        /// Both are nullable so a request can leave currency and rate unspecified, which is
        /// different from sending zero.
        /// </summary>
        public Guid? CurrencyId { get; set; }
        public decimal? ExchangeRate { get; set; }
        
        public DateTime? DueDateFilter { get; set; }
        public string? Reference { get; set; }
        public string? Notes { get; set; }
        
        /// <summary>
        /// Starts as an empty list, so an unset selection reads as zero invoices rather than null.
        /// </summary>
        public List<PaymentRemittanceInvoiceSelectionRequest> Invoices { get; set; } = new();
    }

    /// <summary>
    /// Invoice selection and optional partial payment override for a remittance
    /// </summary>
    public class PaymentRemittanceInvoiceSelectionRequest
    {
        public Guid InvoiceDocumentId { get; set; }
        /// <summary>
        /// Null means the caller gave no amount, which stays distinguishable from an explicit 0.
        /// </summary>
        public decimal? AmountDue { get; set; }
        public decimal? ForeignAmountDue { get; set; }
    }

    /// <summary>
    /// Request to release (fully pay out) a remittance from Transferred to Paid
    /// </summary>
    public class ReleasePaymentRemittanceRequest
    {
        public DateTime PaymentDate { get; set; }
        /// <summary>
        /// Optional, so a release can be requested without naming a financial period.
        /// </summary>
        public Guid? FinancialPeriodId { get; set; }
        public decimal? ExchangeRate { get; set; }
        public string? Reference { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// Options for exporting remittances to bank file format (e.g. ACB)
    /// </summary>
    public class SupplierBankExportOptionsDto
    {
        public DateTime? ActionDate { get; set; }
        /// <summary>
        /// A free string rather than an enum, so any format name passes at this level and must be
        /// checked where it is used.
        /// </summary>
        public string Format { get; set; } = "StandardBankBusiness";
        public string? BatchLabelPrefix { get; set; }
        public string? CompanyName { get; set; }
        public string? CompanyBranchCode { get; set; }
        public string? CompanyAccountNumber { get; set; }
        /// <summary>
        /// Held as a string code rather than a number, matching how the code is written into the
        /// file.
        /// </summary>
        public string CompanyAccountType { get; set; } = "1"; // 1 = Cheque, 2 = Savings
        
        // ACB-specific fields
        public string AcbUserCode { get; set; } = "0001";
        public string AcbSequenceNumber { get; set; } = "0001";
        public string AcbDestinationCode { get; set; } = "0001";
        public string AcbEntryClass { get; set; } = "SUPPLIERS";
        public string AcbRecordType { get; set; } = "10";
        
        /// <summary>
        /// Null and an empty list are different states here, so code reading this must treat them
        /// separately.
        /// </summary>
        public List<Guid>? SelectedRemittanceIds { get; set; }
        /// <summary>
        /// Defaults to true, so the company bank details are flagged for saving unless the caller
        /// turns this off.
        /// </summary>
        public bool SaveCompanyBankDetails { get; set; } = true;
    }

    /// <summary>
    /// Preview of generated bank file showing what will be exported
    /// </summary>
    public class SupplierBankExportPreviewDto
    {
        public DateTime ActionDate { get; set; }
        public string BatchLabelPrefix { get; set; } = "Supplier Payments";
        public string BatchNarrative { get; set; } = string.Empty;
        
        public string CompanyName { get; set; } = string.Empty;
        public string CompanyBankName { get; set; } = string.Empty;
        public string CompanyBranchCode { get; set; } = string.Empty;
        public string CompanyAccountNumber { get; set; } = string.Empty;
        
        /// <summary>
        /// These counts and the total are stored values, not derived from the Remittances list, so
        /// they must be kept in agreement with it when the preview is built.
        /// </summary>
        public int TotalRemittancesCount { get; set; }
        public int PayableRemittancesCount { get; set; }
        public int MissingBankDetailsCount { get; set; }
        public decimal TotalPayableAmount { get; set; }
        
        public List<SupplierBankExportRowDto> Remittances { get; set; } = new();
        public string SampleFilePreview { get; set; } = string.Empty;
    }

    /// <summary>
    /// One transferred remittance as it would go into the supplier bank file.
    /// </summary>
    public class SupplierBankExportRowDto
    {
        public Guid RemittanceId { get; set; }
        public string RemittanceNumber { get; set; } = string.Empty;
        public Guid SupplierAccountId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string BeneficiaryName { get; set; } = string.Empty;
        public string BankName { get; set; } = string.Empty;
        public string BranchCode { get; set; } = string.Empty;
        public string AccountNumber { get; set; } = string.Empty;
        public string AccountType { get; set; } = string.Empty;
        /// <summary>
        /// Stored separately from the free-text AccountType above, with "1" as the default code.
        /// </summary>
        public string AcbAccountTypeCode { get; set; } = "1";
        public string Reference { get; set; } = string.Empty;
        public int InvoiceCount { get; set; }
        public decimal TotalAmount { get; set; }
        public string StatusName { get; set; } = string.Empty;
        /// <summary>
        /// Independent of HasValidBankDetails, so a row's default inclusion and its bank-detail
        /// validity are two separate facts.
        /// </summary>
        public bool IsIncludedByDefault { get; set; }
        public bool HasValidBankDetails { get; set; }
        public string? ValidationWarning { get; set; }
    }
}
