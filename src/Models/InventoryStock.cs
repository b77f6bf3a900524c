/*
 * Entity for the stock level of one inventory item in one warehouse. Both links are required
 * foreign keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class InventoryStock
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid StockId { get; set; }

    public Guid InventoryItemId { get; set; }
    [ForeignKey("InventoryItemId")]
    public InventoryItem InventoryItem { get; set; } = null!;

    /// <summary>
    /// Quantities keep four decimal places, so fractional units such as 2.5 fit.
    /// </summary>
    [Column(TypeName = "decimal(18,4)")]
    public decimal MinimumStock { get; set; }

    /// <summary>
    /// MinimumStock, QuantityOnhand and ReorderLevel are separate columns, and nothing here
    /// enforces any order between them.
    /// </summary>
    [Column(TypeName = "decimal(18,4)")]
    public decimal QuantityOnhand { get; set; }

    [Column(TypeName = "decimal(18,4)")]
    public decimal ReorderLevel { get; set; }

    public Guid WarehouseId { get; set; }
    [ForeignKey("WarehouseId")]
    public Warehouse Warehouse { get; set; } = null!;
}
