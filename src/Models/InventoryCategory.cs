/*
 * Groups inventory items and holds three optional default ledger accounts, for inventory, revenue
 * and cost of sales. Each is a nullable Guid paired with a ChartOfAccount navigation, and the
 * database generates CategoryId on insert.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class InventoryCategory
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid CategoryId { get; set; }

        /// <summary>
        /// Required and capped at 100 characters; nothing here makes names unique.
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string Name { get; set; } = string.Empty;

        public string? Description { get; set; }

        public Guid? DefaultInventoryAccountId { get; set; }
        [ForeignKey("DefaultInventoryAccountId")]
        public ChartOfAccount? DefaultInventoryAccount { get; set; }

        public Guid? DefaultRevenueAccountId { get; set; }
        [ForeignKey("DefaultRevenueAccountId")]
        public ChartOfAccount? DefaultRevenueAccount { get; set; }

        public Guid? DefaultCogsAccountId { get; set; }
        [ForeignKey("DefaultCogsAccountId")]
        public ChartOfAccount? DefaultCogsAccount { get; set; }
    }
}
