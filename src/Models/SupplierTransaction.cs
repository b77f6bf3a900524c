/*
 * Entity Framework model of a supplier purchase document header. Data annotations set the key, the
 * required fields, the string lengths and the decimal column precision. Amounts are kept twice,
 * once in base currency and once in foreign currency, alongside an exchange rate. Nothing in the
 * class converts between the two sets, so both must be written together. The document links to its
 * supplier, financial period, optional currency, optional bank-charge account and optional posted
 * journal. It also carries payment-tracking fields and its own lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SupplierTransaction
{
    [Key]
    public Guid DocumentId { get; set; }

    [Required]
    [MaxLength(50)]
    public string DocumentNumber { get; set; } = string.Empty;

    [Required]
    public PurchaseDocumentType DocumentType { get; set; }

    [Required]
    public Guid SupplierAccountId { get; set; }

    [ForeignKey("SupplierAccountId")]
    public SupplierAccount Supplier { get; set; } = null!;

    [Required]
    public DateTime DocumentDate { get; set; }

    /// <summary>
    /// A non-nullable Guid without [Required]. EF Core still treats it as required, and it holds
    /// Guid.Empty if never assigned.
    /// </summary>
    public Guid FinancialPeriodId { get; set; }

    [ForeignKey("FinancialPeriodId")]
    public FinancialPeriod FinancialPeriod { get; set; } = null!;

    [MaxLength(100)]
    public string? Reference { get; set; }

    [MaxLength(500)]
    public string? Description { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalNet { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalVat { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalGross { get; set; }

    public Guid? CurrencyId { get; set; }
    [ForeignKey("CurrencyId")]
    public Currency? Currency { get; set; }

    /// <summary>
    /// Defaults to 1 and is stored with six decimals, against two for amounts.
    /// </summary>
    [Column(TypeName = "decimal(18,6)")]
    public decimal ExchangeRate { get; set; } = 1;

    /// <summary>
    /// A plain flag defaulting to false; nothing in this class blocks changes to ExchangeRate when
    /// it is set.
    /// </summary>
    public bool IsExchangeRateLocked { get; set; } = false;

    [Column(TypeName = "decimal(18,2)")]
    public decimal ForeignTotalNet { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal ForeignTotalVat { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal ForeignTotalGross { get; set; }

    public DateTime? DueDate { get; set; }

    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// Defaults to true for every new document.
    /// </summary>
    public bool ReturnStock { get; set; } = true;

    /// <summary>
    /// Defaults to 0. BankChargeAccountId is optional, so a charge amount can exist without an
    /// account in this model.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal BankChargeAmount { get; set; } = 0;

    public Guid? BankChargeAccountId { get; set; }

    [ForeignKey("BankChargeAccountId")]
    public ChartOfAccount? BankChargeAccount { get; set; }

    public PurchaseDocumentStatus Status { get; set; }

    public string? VoidReason { get; set; }

    /// <summary>
    /// A bare Guid with no foreign key or navigation, so the database enforces no link for it.
    /// </summary>
    public Guid? SourceDocumentId { get; set; }

    /// <summary>
    /// Nullable, so a document can exist with no journal attached.
    /// </summary>
    public Guid? PostedJournalId { get; set; }

    [ForeignKey("PostedJournalId")]
    public JournalEntry? PostedJournal { get; set; }

    /// <summary>
    /// Open amount read by the unrouted supplier spend analysis; nothing in this model derives it
    /// from Lines or the allocations.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal AmountDue { get; set; }

    /// <summary>
    /// Allocated total and last payment of the document, cleared by the logistics import when it
    /// frees an invoice for a credit note.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal AllocatedAmount { get; set; }
    /// <summary>
    /// All last-payment fields are nullable and record a single payment, not a history.
    /// </summary>
    public DateTime? LastPaymentDate { get; set; }
    [Column(TypeName = "decimal(18,2)")]
    public decimal? LastPaymentAmount { get; set; }
    public string? LastPaymentReferenceNumber { get; set; }
    public string? LastPaymentJournalNo { get; set; }

    /// <summary>
    /// Starts as an empty list so lines can be added before the entity is saved.
    /// </summary>
    public ICollection<SupplierTransactionLine> Lines { get; set; } = new List<SupplierTransactionLine>();
}
