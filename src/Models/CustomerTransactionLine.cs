/*
 * Holds one line of a customer document: a description, an optional ledger account or inventory
 * item, quantity, prices, discount, VAT and totals in home and foreign form, and optional
 * warehouse, project and cost center links. SortOrder keeps the line's position within the
 * document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class CustomerTransactionLine
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid LineId { get; set; }

    [Required]
    [MaxLength(500)]
    public string Description { get; set; } = string.Empty;

    public Guid DocumentId { get; set; }
    [ForeignKey("DocumentId")]
    public CustomerTransaction Document { get; set; } = null!;

    public Guid? GlAccountId { get; set; }
    [ForeignKey("GlAccountId")]
    public ChartOfAccount? GlAccount { get; set; }

    public Guid? ItemId { get; set; }
    [ForeignKey("ItemId")]
    public InventoryItem? InventoryItem { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal LineTotal { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal Quantity { get; set; }

    public SalesLineType Type { get; set; }

    /// <summary>
    /// Home amounts keep two decimals while the foreign unit price keeps four, so 12.3456 survives
    /// in ForeignUnitPrice but UnitPrice holds it only to two places.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Material and labour parts of the unit price, base and foreign, four decimals like the
    /// foreign unit price.
    /// </summary>
    [Column(TypeName = "numeric(18,4)")]
    public decimal MaterialPrice { get; set; }

    [Column(TypeName = "numeric(18,4)")]
    public decimal LabourPrice { get; set; }

    [Column(TypeName = "numeric(18,4)")]
    public decimal ForeignMaterialPrice { get; set; }

    [Column(TypeName = "numeric(18,4)")]
    public decimal ForeignLabourPrice { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal VatAmount { get; set; }

    public Guid? VatRateId { get; set; }
    [ForeignKey("VatRateId")]
    public VatRate? VatRate { get; set; }

    /// <summary>
    /// numeric(5,2) allows at most 999.99, so a percentage such as 12.5 is stored as 12.50.
    /// </summary>
    [Column(TypeName = "numeric(5,2)")]
    public decimal DiscountPercent { get; set; }

    /// <summary>
    /// Discount is kept as a percentage and as a foreign amount; there is no home discount amount
    /// column.
    /// </summary>
    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignDiscountAmount { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignLineTotal { get; set; }

    [Column(TypeName = "numeric(18,4)")]
    public decimal ForeignUnitPrice { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignVatAmount { get; set; }

    public Guid? WarehouseId { get; set; }
    [ForeignKey("WarehouseId")]
    public Warehouse? Warehouse { get; set; }

    public Guid? ProjectId { get; set; }
    [ForeignKey("ProjectId")]
    public Project? Project { get; set; }

    public Guid? CostCenterId { get; set; }
    [ForeignKey("CostCenterId")]
    public CostCenter? CostCenter { get; set; }

    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public int SortOrder { get; set; }
}
