/*
 * Describes a fleet vehicle with identification, weight ratings, service and odometer tracking,
 * licence and roadworthy expiry dates, subcontracting and billing accounts, and classification
 * lookups. Fuel, toll, tyre, trip and job card records reference it through a required VehicleId,
 * and LogisticsTrailer can point at it through LinkedVehicleId. The class stores these values but
 * contains no service-due or expiry logic.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class LogisticsVehicle
    {
        [Key]
        public Guid LogisticsVehicleId { get; set; }

        public Guid? AssetId { get; set; }
        [ForeignKey("AssetId")]
        public FixedAsset? Asset { get; set; }

        [Required]
        [MaxLength(20)]
        public string RegistrationNumber { get; set; } = string.Empty;

        [MaxLength(50)]
        public string? VinNumber { get; set; }

        [MaxLength(50)]
        public string? EngineNumber { get; set; }

        public LogisticsAssetType AssetType { get; set; }

        /// <summary>
        /// Gvm and Gcm both keep two decimal places.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal Gvm { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal Gcm { get; set; }

        /// <summary>
        /// These are separate thresholds, one by distance and one by hours. Both default to 0, and
        /// the class does not work out when a service is due.
        /// </summary>
        public int ServiceIntervalKm { get; set; }
        public int ServiceIntervalHours { get; set; }

        public DateTime? LastServiceDate { get; set; }
        /// <summary>
        /// These are ints, like the odometer fields on trips, fuel transactions and job cards, so
        /// readings are whole numbers.
        /// </summary>
        public int LastServiceKm { get; set; }
        public int CurrentOdometer { get; set; }

        public DateTime? LicenseExpiryDate { get; set; }
        public DateTime? RoadworthyExpiryDate { get; set; }

        public bool IsSubcontracted { get; set; } = false;
        public Guid? SupplierAccountId { get; set; }
        [ForeignKey("SupplierAccountId")]
        public SupplierAccount? Subcontractor { get; set; }

        public Guid? DieselCustomerAccountId { get; set; }
        [ForeignKey("DieselCustomerAccountId")]
        public CustomerAccount? DieselCustomerAccount { get; set; }

        public Guid? MaintenanceCustomerAccountId { get; set; }
        [ForeignKey("MaintenanceCustomerAccountId")]
        public CustomerAccount? MaintenanceCustomerAccount { get; set; }

        public Guid? MakeId { get; set; }
        [ForeignKey("MakeId")]
        public LogisticsMake? Make { get; set; }

        [MaxLength(100)]
        public string? Model { get; set; }

        public int? Year { get; set; }

        public Guid? CategoryId { get; set; }
        [ForeignKey("CategoryId")]
        public LogisticsVehicleCategory? Category { get; set; }

        public Guid? SiteId { get; set; }
        [ForeignKey("SiteId")]
        public LogisticsSite? Site { get; set; }

        public Guid? CostCenterId { get; set; }
        [ForeignKey("CostCenterId")]
        public CostCenter? CostCenter { get; set; }

        [MaxLength(50)]
        public string? FleetNumber { get; set; }

        public bool IsOwnFleet { get; set; } = false;

        /// <summary>
        /// Nullable, so an unknown tank size stays null rather than 0.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal? FuelTankSize { get; set; }
    }
}
