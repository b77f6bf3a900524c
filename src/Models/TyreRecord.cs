/*
 * Tracks one tyre on a required vehicle by serial number and position, with its last measured
 * tread depth and check date.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class TyreRecord
    {
        [Key]
        public Guid TyreRecordId { get; set; }

        public Guid VehicleId { get; set; }
        [ForeignKey("VehicleId")]
        public LogisticsVehicle Vehicle { get; set; } = null!;

        [MaxLength(50)]
        public string SerialNumber { get; set; } = string.Empty;

        [MaxLength(20)]
        public string Position { get; set; } = string.Empty;

        [Column(TypeName = "decimal(18,2)")]
        public decimal TreadDepthMm { get; set; }

        public DateTime LastCheckedDate { get; set; }
        /// <summary>
        /// A stored flag that the class does not derive from TreadDepthMm or LastCheckedDate.
        /// </summary>
        public bool NeedsRotation { get; set; }
    }
}
