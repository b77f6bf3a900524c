/*
 * Entity for one line of a recurring invoice. It holds a ledger account, an optional inventory
 * item, quantity and prices, VAT, and a foreign-currency unit price.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class RecurringInvoiceLine
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid LineId { get; set; }

    [Required]
    [MaxLength(500)]
    public string Description { get; set; } = string.Empty;

    public Guid GlAccountId { get; set; }
    [ForeignKey("GlAccountId")]
    public ChartOfAccount Account { get; set; } = null!;

    public Guid? ItemId { get; set; }
    [ForeignKey("ItemId")]
    public InventoryItem? Item { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal LineTotal { get; set; }

    /// <summary>
    /// Four decimal places, two more than UnitPrice and LineTotal.
    /// </summary>
    [Column(TypeName = "decimal(18,4)")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// The parent key, with no navigation property or ForeignKey attribute declared for it here.
    /// </summary>
    public Guid RecurringInvoiceId { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal UnitPrice { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal VatAmount { get; set; }

    public Guid? VatRateId { get; set; }
    [ForeignKey("VatRateId")]
    public VatRate? VatRate { get; set; }

    /// <summary>
    /// Four decimal places, two more than the home-currency UnitPrice.
    /// </summary>
    [Column(TypeName = "numeric(18,4)")]
    public decimal ForeignUnitPrice { get; set; }
}
