/*
 * Records one fuel fill-up for a vehicle as an Entity Framework entity, optionally linked to a
 * driver, depot and fuel type. Each nullable foreign key pairs with a nullable navigation, so only
 * VehicleId must point at an existing row. Liters, prices and totals are separate stored columns,
 * and the class computes none of them from the others.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class FuelTransaction
    {
        [Key]
        public Guid FuelTransactionId { get; set; }

        [MaxLength(50)]
        public string OrderNumber { get; set; } = string.Empty;

        public DateTime TransactionDate { get; set; }

        public Guid VehicleId { get; set; }
        /// <summary>
        /// null! only silences nullable warnings; the navigation stays null until Entity Framework
        /// loads it or a caller sets it.
        /// </summary>
        [ForeignKey("VehicleId")]
        public LogisticsVehicle Vehicle { get; set; } = null!;

        public Guid? DriverId { get; set; }
        [ForeignKey("DriverId")]
        public LogisticsEmployee? Driver { get; set; }

        /// <summary>
        /// Liters and TotalAmount keep two decimal places while UnitPrice keeps four, so a price
        /// such as 21.3456 fits exactly.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal Liters { get; set; }

        [Column(TypeName = "decimal(18,4)")]
        public decimal UnitPrice { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal TotalAmount { get; set; }

        public int OdometerReading { get; set; }

        /// <summary>
        /// A free string defaulting to "Pending" rather than an enum, so any value up to 20
        /// characters is accepted.
        /// </summary>
        [MaxLength(20)]
        public string Status { get; set; } = "Pending";

        public string? FuelCardNumber { get; set; }
        public string? Reference { get; set; }

        [Required]
        [MaxLength(20)]
        public string FillType { get; set; } = "Full Fill";

        public Guid? ClientAccountId { get; set; }
        public Guid? SubcontractorId { get; set; }

        public Guid? DepotId { get; set; }
        [ForeignKey("DepotId")]
        public LogisticsDepot? Depot { get; set; }

        [MaxLength(100)]
        public string DepotName { get; set; } = string.Empty;
         public Guid? FuelTypeId { get; set; }
        [ForeignKey("FuelTypeId")]
        public LogisticsFuelType? FuelType { get; set; }
        [Column(TypeName = "decimal(18,4)")]
        public decimal? CostPrice { get; set; }
    }
}
