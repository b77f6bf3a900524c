using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

/// <summary>
/// Header of a batched supplier payment; Lines holds the documents being settled, and
/// GeneratedPaymentDocumentId links the single payment document it produces.
/// </summary>
public class SupplierPaymentRemittance
{
    [Key]
    public Guid RemittanceId { get; set; }

    [Required]
    [MaxLength(50)]
    public string RemittanceNumber { get; set; } = string.Empty;

    // In Supplier view -> Who are we paying? (Always Supplier)
    [Required]
    public Guid SupplierAccountId { get; set; }
    [ForeignKey("SupplierAccountId")]
    public SupplierAccount Supplier { get; set; } = null!;

    // In Bank view -> What account sent the money out? (Usually our Bank Account)
    [Required]
    public Guid BankAccountId { get; set; }
    [ForeignKey("BankAccountId")]
    public ChartOfAccount BankAccount { get; set; } = null!;

    // Classification Tags for Filtering
    public Guid? CurrencyId { get; set; }
    [ForeignKey("CurrencyId")]
    public Currency? Currency { get; set; }

    public DateTime? DueDateFilter { get; set; } // Optional: "Due on or before X"

    [MaxLength(100)]
    public string? Reference { get; set; } // External bank swift/transfer tracker

    [MaxLength(500)]
    public string? Notes { get; set; }

    /// <summary>
    /// TotalAmount is in base currency, ForeignTotalAmount in the remittance currency; ExchangeRate
    /// carries six decimals so converting back does not lose cents.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalAmount { get; set; } = 0; // Total Out

    /// <summary>
    /// Defaults to 1 so a batch with no CurrencyId converts one-to-one.
    /// </summary>
    [Column(TypeName = "decimal(18,6)")]
    public decimal ExchangeRate { get; set; } = 1;

    [Column(TypeName = "decimal(18,2)")]
    public decimal ForeignTotalAmount { get; set; } = 0;

    /// <summary>
    /// Every new batch starts as Draft; the transfer, release and payment dates stay null until
    /// their step happens.
    /// </summary>
    public SupplierPaymentRemittanceStatus Status { get; set; } = SupplierPaymentRemittanceStatus.Draft;

    public DateTime? TransferredDate { get; set; }

    [MaxLength(100)]
    public string? TransferredBy { get; set; }

    public DateTime? ReleasedDate { get; set; }

    public DateTime? PaymentDate { get; set; }

    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    // Reference to the actual system payment document generated
    public Guid? GeneratedPaymentDocumentId { get; set; }
    /// <summary>
    /// Null until a payment document has been generated for this batch.
    /// </summary>
    [ForeignKey("GeneratedPaymentDocumentId")]
    public SupplierTransaction? GeneratedPayment { get; set; }

    public ICollection<SupplierPaymentRemittanceLine> Lines { get; set; } = new List<SupplierPaymentRemittanceLine>();
}
