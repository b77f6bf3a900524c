/*
 * Represents one trip on a route with a required vehicle and driver and an optional trailer. It
 * records status, planned and actual dates, odometer readings, cargo, proof-of-delivery fields and
 * billing totals. The class does not derive distance or billing from these fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class LoadTrip
    {
        [Key]
        public Guid TripId { get; set; }

        [Required]
        [MaxLength(20)]
        public string TripNumber { get; set; } = string.Empty;

        public Guid RouteId { get; set; }
        [ForeignKey("RouteId")]
        public Route Route { get; set; } = null!;

        public Guid VehicleId { get; set; }
        [ForeignKey("VehicleId")]
        public LogisticsVehicle Vehicle { get; set; } = null!;

        public Guid? TrailerId { get; set; }
        [ForeignKey("TrailerId")]
        public LogisticsTrailer? Trailer { get; set; }

        public Guid DriverId { get; set; }
        /// <summary>
        /// Points at LogisticsDriver, while FuelTransaction.Driver points at LogisticsEmployee, so
        /// the two DriverId columns key different tables.
        /// </summary>
        [ForeignKey("DriverId")]
        public LogisticsDriver Driver { get; set; } = null!;

        public TripStatus Status { get; set; }

        public DateTime? PlannedStartDate { get; set; }
        public DateTime? ActualStartDate { get; set; }
        public DateTime? ActualEndDate { get; set; }

        /// <summary>
        /// Both default to 0, and nothing here requires OdometerEnd to be at least OdometerStart.
        /// </summary>
        public int OdometerStart { get; set; }
        public int OdometerEnd { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal Weight { get; set; }

        public string? CargoType { get; set; }
        public string? PodImageUrl { get; set; }
        /// <summary>
        /// Defaults to false, and the class does not keep it in step with PodImageUrl.
        /// </summary>
        public bool IsPodUploaded { get; set; } = false;
        public Guid? CustomerTransactionId { get; set; }

[Column(TypeName = "decimal(18,2)")]
        public decimal TotalBillingAmount { get; set; }

        public bool IsSubcontractedTrip { get; set; } = false;
        public Guid? SubcontractorId { get; set; }
    }
}
