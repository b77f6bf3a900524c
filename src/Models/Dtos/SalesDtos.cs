/*
 * Defines plain data-transfer shapes with no behaviour: request bodies for creating, converting
 * and voiding sales documents, for recording receipts and for matching allocations, plus response
 * shapes for project reports, age analysis, statements, ledgers and supplier invoice rows. Every
 * list and dictionary property starts empty, and the currency fields default to ZAR, symbol R, two
 * decimals and a rate of 1, so an object built with new() or read from partial JSON has usable
 * values. A property with JsonPropertyName keeps that wire name whatever naming policy the
 * serializer uses; the others follow the host's policy. Requests use nullable types where a client
 * may leave a value unset.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talnomex.Backend.Models.Dtos
{
    // --- Financial Reports Dtos ---

    public class ProjectDetailReportDto
    {
        /// <summary>
        /// Starts as a new instance, so a report whose summary is never filled still returns an
        /// empty object rather than null.
        /// </summary>
        public ProjectReportSummaryDto ProjectSummary { get; set; } = new();
        public List<ProjectTransactionLineDto> Transactions { get; set; } = new();
        public List<PnLRow> AccountBreakdown { get; set; } = new();
        public List<ProjectPartyBreakdownDto> SupplierBreakdown { get; set; } = new();
        public List<ProjectPartyBreakdownDto> CustomerBreakdown { get; set; } = new();
        public List<ProjectMonthlyTrendDto> MonthlyTrends { get; set; } = new();
        /// <summary>
        /// Committed and pipeline entries share one line type; only the list an entry sits in tells
        /// them apart.
        /// </summary>
        public List<ProjectCommittedOrPipelineLineDto> CommittedLines { get; set; } = new();
        public List<ProjectCommittedOrPipelineLineDto> PipelineLines { get; set; } = new();
    }

    public class ProjectComparativeReportDto
    {
        public List<ProjectComparativeColumnDto> Columns { get; set; } = new();
        public List<CostCenterCategoryRow> Rows { get; set; } = new();
        /// <summary>
        /// A new Dictionary with string keys uses the default ordinal comparer, so keys are
        /// case-sensitive, and the indexer throws on a missing key; use TryGetValue when a key may
        /// be absent.
        /// </summary>
        public Dictionary<string, decimal> GrandTotals { get; set; } = new();
    }

    // --- Document Dtos ---

    public class CustomerTransactionDto
    {
        public Guid DocumentId { get; set; }
        /// <summary>
        /// DocumentNumber is non-null here but nullable on the create request, so a created
        /// document can arrive without a number while this DTO always carries a string.
        /// </summary>
        public string DocumentNumber { get; set; } = string.Empty;
        public SalesDocumentType DocumentType { get; set; }
        public Guid CustomerAccountId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public DateTime DocumentDate { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public Guid FinancialPeriodId { get; set; }
        public string? Reference { get; set; }
        public string? Description { get; set; }
        public decimal TotalNet { get; set; }
        public decimal TotalVat { get; set; }
        public decimal TotalGross { get; set; }
        public Guid? CurrencyId { get; set; }
        /// <summary>
        /// The currency defaults give a home-currency document: code ZAR, symbol R, two decimal
        /// places, IsHomeCurrency true and ExchangeRate 1. A DTO filled without currency data reads
        /// that way.
        /// </summary>
        public string CurrencyCode { get; set; } = "ZAR";
        public string CurrencySymbol { get; set; } = "R";
        public int CurrencyDecimalPlaces { get; set; } = 2;
        public bool IsHomeCurrency { get; set; } = true;
        /// <summary>
        /// Defaults to 1 rather than decimal's 0, so an unset rate acts as an identity rate instead
        /// of a zero one.
        /// </summary>
        public decimal ExchangeRate { get; set; } = 1;
        public bool IsExchangeRateLocked { get; set; }
        /// <summary>
        /// The Foreign totals sit beside the base TotalNet, TotalVat and TotalGross as separate
        /// settable values; nothing in this type derives one set from the other.
        /// </summary>
        public decimal ForeignTotalNet { get; set; }
        public decimal ForeignTotalVat { get; set; }
        public decimal ForeignTotalGross { get; set; }
        public decimal BankChargeAmount { get; set; }
        public Guid? BankChargeAccountId { get; set; }
        public decimal AllocatedBaseAmount { get; set; }
        /// <summary>
        /// The allocated and remaining amounts are four independent properties, in base and foreign
        /// form; this type does nothing to keep them consistent with the totals.
        /// </summary>
        public decimal RemainingBaseAmount { get; set; }
        public decimal AllocatedForeignAmount { get; set; }
        public decimal RemainingForeignAmount { get; set; }
        public Guid? PostedJournalId { get; set; }
        public SalesDocumentStatus Status { get; set; }
        public string? VoidReason { get; set; }
        /// <summary>
        /// Defaults to true here, while the create request uses bool? so that a client can omit it.
        /// </summary>
        public bool ReturnStock { get; set; } = true;
        public Guid? SourceDocumentId { get; set; }
        /// <summary>
        /// The pinned camelCase name keeps this key stable even if the serializer's naming policy
        /// changes.
        /// </summary>
        [JsonPropertyName("sourceDocumentNumber")]
        public string? SourceDocumentNumber { get; set; }
        /// <summary>
        /// A free-form string that starts as "Draft", separate from the Status enum above; the two
        /// are not linked by this type.
        /// </summary>
        public string PaymentStatus { get; set; } = "Draft";
        public bool IsEditable { get; set; }
        [JsonPropertyName("customerVatNo")]
        public string? CustomerVatNo { get; set; }
        [JsonPropertyName("customerAddress")]
        public string? CustomerAddress { get; set; }
        [JsonPropertyName("materialAndLabourEnabled")]
        public bool MaterialAndLabourEnabled { get; set; } = false;
        public List<CustomerTransactionLineDto> Lines { get; set; } = new();
    }

    public class CustomerTransactionLineDto
    {
        /// <summary>
        /// Nullable, so a consumer must handle a line with no identifier.
        /// </summary>
        public Guid? LineId { get; set; }
        public SalesLineType Type { get; set; }
        public Guid? ItemId { get; set; }
        public string? ItemCode { get; set; }
        public Guid? GlAccountId { get; set; }
        [JsonPropertyName("glAccountCode")]
        public string? GlAccountCode { get; set; }
        [JsonPropertyName("glAccountName")]
        public string? GlAccountName { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Material and labour prices are plain decimals here, so an unset value reads as 0; the
        /// line request makes them nullable so that unset and zero stay distinct.
        /// </summary>
        public decimal MaterialPrice { get; set; }
        public decimal LabourPrice { get; set; }
        public decimal DiscountPercent { get; set; }
        /// <summary>
        /// Each Foreign price, discount, VAT and total field matches a base field on this line;
        /// both sets are stored as given.
        /// </summary>
        public decimal ForeignUnitPrice { get; set; }
        public decimal ForeignMaterialPrice { get; set; }
        public decimal ForeignLabourPrice { get; set; }
        public decimal ForeignDiscountAmount { get; set; }
        public decimal ForeignVatAmount { get; set; }
        public decimal ForeignLineTotal { get; set; }
        public Guid? VatRateId { get; set; }
        public decimal VatAmount { get; set; }
        public decimal LineTotal { get; set; }
        [JsonPropertyName("vatPercentage")]
        public decimal VatPercentage { get; set; }
        public Guid? WarehouseId { get; set; }
        public Guid? ProjectId { get; set; }
        public Guid? CostCenterId { get; set; }
    }

    public class CreateSalesDocumentRequest
    {
        /// <summary>
        /// Every member of this request has an explicit camelCase name, so incoming JSON binds on
        /// exactly these keys.
        /// </summary>
        [JsonPropertyName("documentType")] public SalesDocumentType DocumentType { get; set; }
        [JsonPropertyName("documentNumber")] public string? DocumentNumber { get; set; }
        [JsonPropertyName("customerAccountId")] public Guid CustomerAccountId { get; set; }
        [JsonPropertyName("documentDate")] public DateTime DocumentDate { get; set; }
        [JsonPropertyName("dueDate")] public DateTime? DueDate { get; set; }
        [JsonPropertyName("expiryDate")] public DateTime? ExpiryDate { get; set; }
        [JsonPropertyName("financialPeriodId")] public Guid FinancialPeriodId { get; set; }
        [JsonPropertyName("reference")] public string? Reference { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("sourceDocumentId")] public Guid? SourceDocumentId { get; set; }
        [JsonPropertyName("currencyId")] public Guid? CurrencyId { get; set; }
        /// <summary>
        /// Nullable, so an omitted rate stays null and can be told apart from an explicit 0.
        /// </summary>
        [JsonPropertyName("exchangeRate")] public decimal? ExchangeRate { get; set; }
        [JsonPropertyName("isExchangeRateLocked")] public bool IsExchangeRateLocked { get; set; }
        /// <summary>
        /// A bool? has three states, so omitting the field is distinct from sending false.
        /// </summary>
        [JsonPropertyName("returnStock")] public bool? ReturnStock { get; set; }
        /// <summary>
        /// A non-nullable enum: if the JSON omits status, it takes the enum's zero value.
        /// </summary>
        [JsonPropertyName("status")] public SalesDocumentStatus Status { get; set; }
        
        [JsonPropertyName("lines")] public List<CreateSalesLineRequest> Lines { get; set; } = new();
    }

    public class ConvertSalesDocumentRequest
    {
        /// <summary>
        /// Defaults to Invoice; with RefreshSpotRate and AutoPost both false, a bare request asks
        /// for no rate refresh and no posting.
        /// </summary>
        public SalesDocumentType TargetDocumentType { get; set; } = SalesDocumentType.Invoice;
        public DateTime? DocumentDate { get; set; }
        public Guid? FinancialPeriodId { get; set; }
        public bool RefreshSpotRate { get; set; } = false;
        /// <summary>
        /// Null means no override rate was supplied.
        /// </summary>
        public decimal? OverrideExchangeRate { get; set; }
        public bool AutoPost { get; set; } = false;
    }

    public class VoidDocumentRequest
    {
        /// <summary>
        /// Starts as an empty string, so it is null only if the JSON sends null explicitly.
        /// </summary>
        public string VoidReason { get; set; } = string.Empty;
    }

    public class CreateSalesLineRequest
    {
        [JsonPropertyName("type")] public SalesLineType Type { get; set; }
        [JsonPropertyName("itemId")] public Guid? ItemId { get; set; }
        [JsonPropertyName("glAccountId")] public Guid? GlAccountId { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
        [JsonPropertyName("quantity")] public decimal Quantity { get; set; }
        [JsonPropertyName("unitPrice")] public decimal UnitPrice { get; set; }
        /// <summary>
        /// The material, labour and foreign price fields are nullable, so a client can send only
        /// UnitPrice and leave them unset.
        /// </summary>
        [JsonPropertyName("materialPrice")] public decimal? MaterialPrice { get; set; }
        [JsonPropertyName("labourPrice")] public decimal? LabourPrice { get; set; }
        [JsonPropertyName("foreignUnitPrice")] public decimal? ForeignUnitPrice { get; set; }
        [JsonPropertyName("foreignMaterialPrice")] public decimal? ForeignMaterialPrice { get; set; }
        [JsonPropertyName("foreignLabourPrice")] public decimal? ForeignLabourPrice { get; set; }
        /// <summary>
        /// The explicit 0 matches decimal's default, so an omitted discount means no discount.
        /// </summary>
        [JsonPropertyName("discountPercent")] public decimal DiscountPercent { get; set; } = 0;
        [JsonPropertyName("vatRateId")] public Guid? VatRateId { get; set; }
        [JsonPropertyName("warehouseId")] public Guid? WarehouseId { get; set; }
        [JsonPropertyName("projectId")] public Guid? ProjectId { get; set; }
        [JsonPropertyName("costCenterId")] public Guid? CostCenterId { get; set; }
    }

    public class CreateReceiptRequest
    {
        public Guid CustomerAccountId { get; set; }
        public DateTime DocumentDate { get; set; }
        public Guid FinancialPeriodId { get; set; }
        public string? Reference { get; set; }
        public string? Description { get; set; }
        public Guid BankAccountId { get; set; }
        /// <summary>
        /// TotalAmount is required, while the bank-side amount, foreign amount and rate are
        /// nullable and can be left out.
        /// </summary>
        public decimal TotalAmount { get; set; }
        public Guid? CurrencyId { get; set; }
        public decimal? ExchangeRate { get; set; }
        public decimal? BaseBankAmount { get; set; }
        public decimal? BankForeignAmount { get; set; }
        public decimal? BankExchangeRate { get; set; }
        public decimal BankChargeAmount { get; set; }
        public Guid? BankChargeAccountId { get; set; }
        /// <summary>
        /// Defaults to true, so a request that omits it has the deduction flag set.
        /// </summary>
        public bool DeductBankChargeFromDeposit { get; set; } = true;
        public List<ReceiptAllocationRequest> Allocations { get; set; } = new();
        /// <summary>
        /// Each application pairs a credit source with a target invoice by id, beside the plain
        /// invoice allocations above.
        /// </summary>
        public List<CreditNoteApplicationRequest> CreditNoteApplications { get; set; } = new();
    }

    public class ReceiptAllocationRequest
    {
        public Guid InvoiceId { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// ForeignAmount is nullable here, so the base Amount can be sent alone.
        /// </summary>
        public decimal? ForeignAmount { get; set; }
    }

    public class CreditNoteApplicationRequest
    {
        public Guid CreditSourceId { get; set; }
        public Guid TargetInvoiceId { get; set; }
        public decimal Amount { get; set; }
        public decimal? ForeignAmount { get; set; }
    }

    // --- Age Analysis Dtos ---

    public class AgeAnalysisReport
    {
        public string Title { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string PeriodName { get; set; } = string.Empty;
        /// <summary>
        /// A string mode that defaults to "Base", not an enum, so any value the producer writes
        /// passes through.
        /// </summary>
        public string CurrencyMode { get; set; } = "Base";
        public string CurrencyCode { get; set; } = "ZAR";
        public string CurrencySymbol { get; set; } = "R";
        public List<AgeAnalysisRow> Rows { get; set; } = new();
    }

    // --- Statement Dtos ---

    public class StatementReport
    {
        public string Title { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string AccountNumber { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = "ZAR";
        public string CurrencySymbol { get; set; } = "R";
        /// <summary>
        /// UseAccountCurrency sits beside both TotalDue and BaseTotalDue; the report carries both
        /// figures whichever is displayed.
        /// </summary>
        public bool UseAccountCurrency { get; set; }
        public decimal TotalDue { get; set; }
        public decimal BaseTotalDue { get; set; }
        public List<StatementLine> Lines { get; set; } = new();
        /// <summary>
        /// One report holds a top-level Lines list, per-customer Statements and per-supplier
        /// Remittances, so a consumer must check which lists are filled.
        /// </summary>
        public List<CustomerStatementDto> Statements { get; set; } = new();
        public List<SupplierRemittanceDto> Remittances { get; set; } = new();
    }

    public class CustomerStatementDto
    {
        public Guid CustomerAccountId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string AccountNumber { get; set; } = string.Empty;
        public string VatNumber { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = "ZAR";
        public string CurrencySymbol { get; set; } = "R";
        public int CurrencyDecimalPlaces { get; set; } = 2;
        public bool IsForeignCurrency { get; set; }
        public decimal TotalDue { get; set; }
        public decimal BaseTotalDue { get; set; }
        /// <summary>
        /// Five separate age buckets; their sum is not checked against TotalDue by this type.
        /// </summary>
        public decimal AgeCurrent { get; set; }
        public decimal Age30 { get; set; }
        public decimal Age60 { get; set; }
        public decimal Age90 { get; set; }
        public decimal Age120Plus { get; set; }
        public List<StatementLine> Lines { get; set; } = new();
        public List<StatementLineAllocationDto> Allocations { get; set; } = new();
    }

    public class SupplierRemittanceDto
    {
        /// <summary>
        /// Has the same members as CustomerStatementDto under supplier names, so a change to one
        /// shape must be copied to the other by hand.
        /// </summary>
        public Guid SupplierAccountId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string AccountNumber { get; set; } = string.Empty;
        public string VatNumber { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = "ZAR";
        public string CurrencySymbol { get; set; } = "R";
        public int CurrencyDecimalPlaces { get; set; } = 2;
        public bool IsForeignCurrency { get; set; }
        public decimal TotalDue { get; set; }
        public decimal BaseTotalDue { get; set; }
        public decimal AgeCurrent { get; set; }
        public decimal Age30 { get; set; }
        public decimal Age60 { get; set; }
        public decimal Age90 { get; set; }
        public decimal Age120Plus { get; set; }
        public List<StatementLine> Lines { get; set; } = new();
        public List<StatementLineAllocationDto> Allocations { get; set; } = new();
    }

    public class StatementLineAllocationDto
    {
        /// <summary>
        /// Links two statement lines by id; Amount and ForeignAmount are both non-nullable, and
        /// RealizedFxGainLoss records the exchange difference for that match.
        /// </summary>
        public Guid SourceLineId { get; set; }
        public Guid TargetLineId { get; set; }
        public decimal Amount { get; set; }
        public decimal ForeignAmount { get; set; }
        public decimal RealizedFxGainLoss { get; set; }
    }

    // --- Allocation Dtos ---

    public class CreateAllocationRequest
    {
        /// <summary>
        /// Both account ids are nullable, so one request shape serves customers and suppliers; the
        /// type does not require either one or forbid both.
        /// </summary>
        public Guid? CustomerAccountId { get; set; }
        public Guid? SupplierAccountId { get; set; }
        /// <summary>
        /// Nullable, so an omitted date stays null rather than becoming DateTime.MinValue.
        /// </summary>
        public DateTime? AllocationDate { get; set; }
        public List<AllocationMatch> Matches { get; set; } = new();
    }

    public class AllocationMatch
    {
        public Guid SourceLineId { get; set; }
        public Guid TargetLineId { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Nullable here but non-nullable on StatementLineAllocationDto, so a match request may
        /// send only the base amount.
        /// </summary>
        public decimal? ForeignAmount { get; set; }
        public string? Notes { get; set; }
    }

    // --- Ledger Report Dtos ---

    public class CustomerLedgerReport
    {
        /// <summary>
        /// Wraps a title and one ledger per customer; the list starts empty.
        /// </summary>
        public string Title { get; set; } = string.Empty;
        public List<CustomerLedgerDto> Ledgers { get; set; } = new();
    }

    public class SupplierLedgerReport
    {
        /// <summary>
        /// The supplier counterpart of the customer ledger report, with the same two members.
        /// </summary>
        public string Title { get; set; } = string.Empty;
        public List<SupplierLedgerDto> Ledgers { get; set; } = new();
    }

    public class SupplierInvoiceReportRow
    {
        public Guid DocumentId { get; set; }
        public Guid SupplierAccountId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string DocumentNumber { get; set; } = string.Empty;
        public DateTime DocumentDate { get; set; }
        public string? Reference { get; set; }
        public string CurrencyCode { get; set; } = "ZAR";
        public string CurrencySymbol { get; set; } = "R";
        public decimal ExchangeRate { get; set; } = 1;
        public decimal ForeignTotalNet { get; set; }
        public decimal ForeignTotalVat { get; set; }
        public decimal ForeignTotalGross { get; set; }
        public decimal TotalGross { get; set; }
        public decimal TotalNet { get; set; }
        public decimal TotalVat { get; set; }
        /// <summary>
        /// Status is a plain string here, unlike the SalesDocumentStatus enum on the sales DTO.
        /// </summary>
        public string Status { get; set; } = string.Empty;
    }
}
