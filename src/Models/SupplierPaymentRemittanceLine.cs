using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

/// <summary>
/// One document settled by a payment remittance, with a copy of its number, dates and totals
/// taken when the line was added.
/// </summary>
public class SupplierPaymentRemittanceLine
{
    [Key]
    public Guid RemittanceLineId { get; set; }

    [Required]
    public Guid RemittanceId { get; set; }
    [ForeignKey("RemittanceId")]
    public SupplierPaymentRemittance? Remittance { get; set; }

    /// <summary>
    /// Plain Guid with no navigation property: the held document's id.
    /// </summary>
    public Guid InvoiceDocumentId { get; set; }

    public Guid? JournalLineId { get; set; }

    [Required]
    [MaxLength(50)]
    public string DocumentNumber { get; set; } = string.Empty;

    [MaxLength(100)]
    public string? Reference { get; set; }

    public DateTime DocumentDate { get; set; }

    public DateTime? DueDate { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal InvoiceTotal { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal ForeignInvoiceTotal { get; set; }

    /// <summary>
    /// Amount to pay on this line, which can be less than the invoice total.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal AmountDue { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal ForeignAmountDue { get; set; }
}
