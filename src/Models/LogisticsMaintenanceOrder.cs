/*
 * Entity Framework model of a maintenance order for one vehicle at one maintenance depot and of
 * one maintenance type, with an optional customer account and driver. PriceTier and UnitPrice are
 * held on the order row itself rather than read through a navigation, so each order keeps its own
 * pricing values next to TotalAmount and Status.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class LogisticsMaintenanceOrder
    {
        [Key]
        public Guid MaintenanceOrderId { get; set; }

        [MaxLength(50)]
        public string OrderNumber { get; set; } = string.Empty; // MO-YYYYMM-XXXX

        public DateTime OrderDate { get; set; }
        
        public Guid VehicleId { get; set; }
        /// <summary>
        /// null! only silences the compiler's nullable warning; it does not make the navigation
        /// loaded.
        /// </summary>
        [ForeignKey("VehicleId")]
        public LogisticsVehicle Vehicle { get; set; } = null!;

        // SERVICE PROVIDER (CustomerAccount - Master Account)
        public Guid? CustomerAccountId { get; set; } // Nullable for legacy
        [ForeignKey("CustomerAccountId")]
        public CustomerAccount? CustomerAccount { get; set; }

        public Guid MaintenanceDepotId { get; set; }
        /// <summary>
        /// The navigation named Depot points to LogisticsMaintenanceDepot, not to LogisticsDepot.
        /// </summary>
        [ForeignKey("MaintenanceDepotId")]
        public LogisticsMaintenanceDepot Depot { get; set; } = null!;

        public Guid MaintenanceTypeId { get; set; }
        [ForeignKey("MaintenanceTypeId")]
        public LogisticsMaintenanceType MaintenanceType { get; set; } = null!;

        public int PriceTier { get; set; } // Snapshot from Account

        /// <summary>
        /// UnitPrice is stored with four decimal places and TotalAmount with two, so a total such
        /// as 3 × 12.3456 = 37.0368 does not fit TotalAmount's column exactly.
        /// </summary>
        [Column(TypeName = "decimal(18,4)")]
        public decimal UnitPrice { get; set; } // Snapshot

        [Column(TypeName = "decimal(18,2)")]
        public decimal TotalAmount { get; set; }

        [Required]
        [MaxLength(20)]
        public string Status { get; set; } = "Pending"; // Pending, Validated, Paid, Cancelled

        [MaxLength(100)]
        public string? Reference { get; set; } // Invoice Number

        public Guid? DriverId { get; set; }
        [ForeignKey("DriverId")]
        public LogisticsEmployee? Driver { get; set; }
    }
}
