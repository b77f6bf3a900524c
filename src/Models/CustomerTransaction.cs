/*
 * Holds one sales document for a customer account: its type, status, number, dates, financial
 * period and totals, with its lines in Lines. Each total exists in home and foreign form beside
 * the currency and exchange rate. The document can link to a journal entry, to a source document
 * id and to a bank charge account and amount.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class CustomerTransaction
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid DocumentId { get; set; }

    public Guid CustomerAccountId { get; set; }
    [ForeignKey("CustomerAccountId")]
    public CustomerAccount Customer { get; set; } = null!;

    public DateTime DocumentDate { get; set; }

    [Required]
    [MaxLength(50)]
    public string DocumentNumber { get; set; } = string.Empty;

    public SalesDocumentType DocumentType { get; set; }

    public Guid FinancialPeriodId { get; set; }
    [ForeignKey("FinancialPeriodId")]
    public FinancialPeriod FinancialPeriod { get; set; } = null!;

    /// <summary>
    /// Null until the document is linked to a journal entry.
    /// </summary>
    public Guid? PostedJournalId { get; set; }
    [ForeignKey("PostedJournalId")]
    public JournalEntry? PostedJournal { get; set; }

    public string? Reference { get; set; }

    [MaxLength(500)]
    public string? Description { get; set; }

    /// <summary>
    /// Bare id of another document with no navigation property, so it cannot be loaded through
    /// Include.
    /// </summary>
    public Guid? SourceDocumentId { get; set; }

    public SalesDocumentStatus Status { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalGross { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalNet { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalVat { get; set; }

    /// <summary>
    /// Free text with no length cap, unlike Description at 500.
    /// </summary>
    public string? VoidReason { get; set; }

    public Guid? BankChargeAccountId { get; set; }
    [ForeignKey("BankChargeAccountId")]
    public ChartOfAccount? BankChargeAccount { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal BankChargeAmount { get; set; }

    public Guid? CurrencyId { get; set; }
    [ForeignKey("CurrencyId")]
    public Currency? Currency { get; set; }

    public DateTime? DueDate { get; set; }

    /// <summary>
    /// Stored to six decimals, against two for the totals.
    /// </summary>
    [Column(TypeName = "numeric(18,6)")]
    public decimal ExchangeRate { get; set; }

    public DateTime? ExpiryDate { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignTotalGross { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignTotalNet { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignTotalVat { get; set; }

    public bool IsExchangeRateLocked { get; set; }

    public bool ReturnStock { get; set; }

    public Guid? SalespersonId { get; set; }
    [ForeignKey("SalespersonId")]
    public Employee? Salesperson { get; set; }

    /// <summary>
    /// Allocated total and last payment of the document, cleared by the logistics import when it
    /// frees an invoice for a credit note.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal AllocatedAmount { get; set; }
    /// <summary>
    /// Plain columns; the journal number is kept as text, not as a link like PostedJournal.
    /// </summary>
    public DateTime? LastPaymentDate { get; set; }
    [Column(TypeName = "decimal(18,2)")]
    public decimal? LastPaymentAmount { get; set; }
    public string? LastPaymentReferenceNumber { get; set; }
    public string? LastPaymentJournalNo { get; set; }

    public ICollection<CustomerTransactionLine> Lines { get; set; } = new List<CustomerTransactionLine>();
}
