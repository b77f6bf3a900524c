/*
 * A job card for one required vehicle, recording open and close dates, a free-text status, the
 * odometer at the job and three cost figures. Labor, parts and external vendor costs are kept
 * apart, and there is no total column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class MaintenanceJobCard
    {
        [Key]
        public Guid JobCardId { get; set; }

        [Required]
        [MaxLength(20)]
        public string JobCardNumber { get; set; } = string.Empty;

        public Guid VehicleId { get; set; }
        [ForeignKey("VehicleId")]
        public LogisticsVehicle Vehicle { get; set; } = null!;

        public DateTime DateOpened { get; set; }
        public DateTime? DateClosed { get; set; }

        /// <summary>
        /// Defaults to "Open". Unlike FuelTransaction.Status it has no MaxLength, so the column
        /// size follows provider conventions.
        /// </summary>
        public string Status { get; set; } = "Open";
        public string? Description { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal InternalLaborCost { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal PartsCost { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal ExternalVendorCost { get; set; }

        /// <summary>
        /// Optional; nothing here ties it to ExternalVendorCost being above zero.
        /// </summary>
        public Guid? ExternalSupplierId { get; set; }
        [ForeignKey("ExternalSupplierId")]
        public SupplierAccount? ExternalSupplier { get; set; }

        public int OdometerAtJob { get; set; }

        public Guid? ClientAccountId { get; set; }
        public Guid? SubcontractorId { get; set; }
    }
}
