/*
 * Entity for one line of a supplier document: description, quantity, unit price, VAT and line
 * total. It keeps foreign-currency copies of price, discount, VAT and total, and has optional
 * links to a ledger account, stock item, VAT rate, warehouse, project and cost centre.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SupplierTransactionLine
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid LineId { get; set; }

    [Required]
    [MaxLength(255)]
    public string Description { get; set; } = string.Empty;

    public Guid DocumentId { get; set; }
    [ForeignKey("DocumentId")]
    public SupplierTransaction Document { get; set; } = null!;

    public SalesLineType Type { get; set; }

    /// <summary>
    /// Null on note lines, which post nowhere.
    /// </summary>
    public Guid? GlAccountId { get; set; }
    /// <summary>
    /// The invoice scanner reads this id from the newest of a supplier's invoice lines that have
    /// one, and suggests it as the account for a new scan.
    /// </summary>
    [ForeignKey("GlAccountId")]
    public ChartOfAccount? GlAccount { get; set; }

    public Guid? ItemId { get; set; }
    [ForeignKey("ItemId")]
    public InventoryItem? InventoryItem { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal LineTotal { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal Quantity { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal UnitPrice { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal VatAmount { get; set; }

    public Guid? VatRateId { get; set; }
    [ForeignKey("VatRateId")]
    public VatRate? VatRate { get; set; }

    /// <summary>
    /// A percentage in numeric(5,2), so up to 999.99. Only a foreign discount amount is stored
    /// beside it, with no home-currency one.
    /// </summary>
    [Column(TypeName = "numeric(5,2)")]
    public decimal DiscountPercent { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignDiscountAmount { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignLineTotal { get; set; }

    /// <summary>
    /// The foreign unit price keeps four decimals while the other foreign amounts keep two, so a
    /// price such as 0.1234 is not rounded on save.
    /// </summary>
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
    /// Position of the line among its document's lines.
    /// </summary>
    public int SortOrder { get; set; }
}
