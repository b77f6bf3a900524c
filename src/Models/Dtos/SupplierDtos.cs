/*
 * Defines supplier-side document shapes. A read model describes a purchase document with its
 * lines, home and foreign currency amounts, allocation balances and status data. Request bodies
 * cover creating, converting and voiding documents, and creating supplier payments with invoice
 * allocations, bank charges, bank-side currency figures and credit note applications. Request
 * fields that may be left out are mostly nullable, while the read model defaults to a
 * home-currency document.
 */
using System.Text.Json.Serialization;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Models.Dtos
{
    public class SupplierTransactionDto
    {
        public Guid DocumentId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public PurchaseDocumentType DocumentType { get; set; }
        public Guid SupplierAccountId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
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
        /// Currency fields default to ZAR, R, two decimal places, home currency and a rate of 1, so
        /// a document with no currency set reads as a home-currency document.
        /// </summary>
        public string CurrencyCode { get; set; } = "ZAR";
        public string CurrencySymbol { get; set; } = "R";
        public int CurrencyDecimalPlaces { get; set; } = 2;
        public bool IsHomeCurrency { get; set; } = true;
        public decimal ExchangeRate { get; set; } = 1m;
        public bool IsExchangeRateLocked { get; set; }
        public decimal ForeignTotalNet { get; set; }
        public decimal ForeignTotalVat { get; set; }
        public decimal ForeignTotalGross { get; set; }
        public decimal BankChargeAmount { get; set; }
        public Guid? BankChargeAccountId { get; set; }
        /// <summary>
        /// Allocated and remaining amounts are kept separately in base and foreign currency. They
        /// are stored values, so nothing here links Remaining to the gross total minus Allocated.
        /// </summary>
        public decimal AllocatedBaseAmount { get; set; }
        public decimal RemainingBaseAmount { get; set; }
        public decimal AllocatedForeignAmount { get; set; }
        public decimal RemainingForeignAmount { get; set; }
        public Guid? PostedJournalId { get; set; }
        /// <summary>
        /// ReturnStock defaults to true here, while the create request makes it a nullable bool so
        /// that an omitted value can be told apart from false.
        /// </summary>
        public bool ReturnStock { get; set; } = true;
        public PurchaseDocumentStatus Status { get; set; }
        /// <summary>
        /// PaymentStatus is a free string starting at "Draft", separate from the typed Status enum.
        /// </summary>
        public string PaymentStatus { get; set; } = "Draft";
        public string? VoidReason { get; set; }
        public Guid? SourceDocumentId { get; set; }
        /// <summary>
        /// JsonPropertyName fixes the JSON name of these properties whatever naming policy the
        /// serializer uses.
        /// </summary>
        [JsonPropertyName("sourceDocumentNumber")]
        public string? SourceDocumentNumber { get; set; }
        public bool IsEditable { get; set; }
        public bool IsOnPaymentHold { get; set; }
        public Guid? ActiveRemittanceId { get; set; }
        public string? ActiveRemittanceNumber { get; set; }
        [JsonPropertyName("supplierVatNo")]
        public string? SupplierVatNo { get; set; }
        [JsonPropertyName("supplierAddress")]
        public string? SupplierAddress { get; set; }

        public List<SupplierTransactionLineDto> Lines { get; set; } = new();
    }

    /// <summary>
    /// Each line holds base and foreign amounts side by side, plus optional links to an item, GL
    /// account, VAT rate, warehouse, project and cost center.
    /// </summary>
    public class SupplierTransactionLineDto
    {
        public Guid LineId { get; set; }
        public SalesLineType Type { get; set; }
        public Guid? ItemId { get; set; }
        public string? ItemCode { get; set; }
        public Guid? GlAccountId { get; set; }
        public string? GlAccountCode { get; set; }
        public string? GlAccountName { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal ForeignUnitPrice { get; set; }
        public decimal ForeignDiscountAmount { get; set; }
        public decimal ForeignVatAmount { get; set; }
        public decimal ForeignLineTotal { get; set; }
        public Guid? VatRateId { get; set; }
        public decimal VatAmount { get; set; }
        public decimal LineTotal { get; set; }
        public decimal VatPercentage { get; set; }
        public Guid? WarehouseId { get; set; }
        public Guid? ProjectId { get; set; }
        public Guid? CostCenterId { get; set; }
    }

    /// <summary>
    /// DocumentNumber and FinancialPeriodId are nullable, so a request may omit them. Status is a
    /// non-nullable enum, so it falls back to its zero value when not sent.
    /// </summary>
    public class CreatePurchaseDocumentRequest
    {
        public PurchaseDocumentType DocumentType { get; set; }
        public string? DocumentNumber { get; set; }
        public Guid SupplierAccountId { get; set; }
        public DateTime DocumentDate { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public Guid? FinancialPeriodId { get; set; }
        public string? Reference { get; set; }
        public string? Description { get; set; }
        public Guid? SourceDocumentId { get; set; }
        public Guid? CurrencyId { get; set; }
        /// <summary>
        /// ExchangeRate is nullable, so an unsent rate stays distinct from an explicit value, while
        /// IsExchangeRateLocked defaults to false.
        /// </summary>
        public decimal? ExchangeRate { get; set; }
        public bool IsExchangeRateLocked { get; set; }
        public bool? ReturnStock { get; set; }
        public PurchaseDocumentStatus Status { get; set; }
        public List<CreatePurchaseLineRequest> Lines { get; set; } = new();
    }

    public class ConvertPurchaseDocumentRequest
    {
        /// <summary>
        /// TargetDocumentType defaults to SupplierInvoice, so a conversion request that omits it
        /// targets a supplier invoice.
        /// </summary>
        public PurchaseDocumentType TargetDocumentType { get; set; } = PurchaseDocumentType.SupplierInvoice;
        public DateTime? DocumentDate { get; set; }
        public Guid? FinancialPeriodId { get; set; }
        public string? Reference { get; set; }
        public bool RefreshSpotRate { get; set; }
        public decimal? OverrideExchangeRate { get; set; }
        public bool AutoPost { get; set; }
    }

    public class CreatePurchaseLineRequest
    {
        public SalesLineType Type { get; set; }
        public Guid? ItemId { get; set; }
        public Guid? GlAccountId { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// ForeignUnitPrice, LineTotal and VatAmount are nullable, so a line can send just
        /// quantity, price and discount and leave these unset.
        /// </summary>
        public decimal? ForeignUnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal? LineTotal { get; set; }
        public decimal? VatAmount { get; set; }
        public Guid? VatRateId { get; set; }
        public Guid? WarehouseId { get; set; }
        public Guid? ProjectId { get; set; }
        public Guid? CostCenterId { get; set; }
    }

    public class VoidPurchaseDocumentRequest
    {
        public string VoidReason { get; set; } = string.Empty;
    }

    public class CreatePaymentRequest
    {
        public Guid SupplierAccountId { get; set; }
        public DateTime DocumentDate { get; set; }
        public Guid FinancialPeriodId { get; set; }
        public string? Reference { get; set; }
        public string? Description { get; set; }
        public Guid BankAccountId { get; set; }
        public decimal TotalAmount { get; set; }
        public Guid? CurrencyId { get; set; }
        public decimal? ExchangeRate { get; set; }
        public List<PaymentAllocationRequest> Allocations { get; set; } = new();
        
        // Bank Charges & Dual-Currency Reconciliation Fields
        public decimal? BaseBankAmount { get; set; }
        public decimal? BankForeignAmount { get; set; }
        public decimal? BankExchangeRate { get; set; }
        /// <summary>
        /// BankChargeAmount defaults to 0 and AddBankChargeToWithdrawal to true, so a request that
        /// omits both sends no charge and leaves the flag set.
        /// </summary>
        public decimal BankChargeAmount { get; set; } = 0;
        public Guid? BankChargeAccountId { get; set; }
        public bool AddBankChargeToWithdrawal { get; set; } = true;
        
        /// <summary>
        /// Starts as an empty list, so a payment with no credit notes can leave the property out.
        /// </summary>
        public List<CreditNoteApplicationRequest> CreditNoteApplications { get; set; } = new();
    }

    public class PaymentAllocationRequest
    {
        /// <summary>
        /// Each allocation names an invoice by id. Amount falls back to 0 when unsent, and
        /// ForeignAmount is null when not given.
        /// </summary>
        public Guid InvoiceId { get; set; }
        public decimal Amount { get; set; }
        public decimal? ForeignAmount { get; set; }
    }
}
