/*
 * Describes a stock or service item in one required category, with its own optional ledger
 * accounts, prices and stock records. Its three account pairs mirror the category's default
 * accounts, but the class has no logic that chooses between the two. Stocks starts as an empty
 * list, so callers can add to it without a null check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class InventoryItem
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid ItemId { get; set; }

        [Required]
        [MaxLength(50)]
        public string ItemCode { get; set; } = string.Empty;

        [Required]
        [MaxLength(255)]
        public string Description { get; set; } = string.Empty;

        [MaxLength(20)]
        public string Unit { get; set; } = "Each";

        /// <summary>
        /// Defaults to false; nothing in the class stops an item with this flag set from having
        /// Stocks entries.
        /// </summary>
        public bool IsService { get; set; } = false;

        [Required]
        public Guid CategoryId { get; set; }
        [ForeignKey("CategoryId")]
        public InventoryCategory Category { get; set; } = null!;

        public Guid? InventoryAccountId { get; set; }
        [ForeignKey("InventoryAccountId")]
        public ChartOfAccount? InventoryAccount { get; set; }

        public Guid? RevenueAccountId { get; set; }
        [ForeignKey("RevenueAccountId")]
        public ChartOfAccount? RevenueAccount { get; set; }

        public Guid? CogsAccountId { get; set; }
        [ForeignKey("CogsAccountId")]
        public ChartOfAccount? CogsAccount { get; set; }

        /// <summary>
        /// All three prices keep four decimal places, so a value such as 12.3457 fits exactly. The
        /// class does not compute AverageCostPrice from LastCostPrice.
        /// </summary>
        [Column(TypeName = "decimal(18,4)")]
        public decimal SalesPrice { get; set; }

        [Column(TypeName = "decimal(18,4)")]
        public decimal LastCostPrice { get; set; }

        [Column(TypeName = "decimal(18,4)")]
        public decimal AverageCostPrice { get; set; }

        public bool IsActive { get; set; } = true;
        public bool IsTaxable { get; set; } = true;

        public ICollection<InventoryStock> Stocks { get; set; } = new List<InventoryStock>();
    }
}
