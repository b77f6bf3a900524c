/*
 * Describes a trailer-type asset with its registration, weight rating, billing accounts,
 * classification lookups and an optional link to a LogisticsVehicle. Most of its columns match
 * LogisticsVehicle. It lacks the VIN, engine, service and odometer fields and adds Position and
 * LinkedVehicleId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class LogisticsTrailer
    {
        [Key]
        public Guid LogisticsTrailerId { get; set; }

        public Guid? AssetId { get; set; }
        [ForeignKey("AssetId")]
        public FixedAsset? Asset { get; set; }

        [Required]
        [MaxLength(20)]
        public string RegistrationNumber { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to LogisticsAssetType.Trailer, whereas LogisticsVehicle.AssetType has no
        /// initializer and starts at the enum's default value.
        /// </summary>
        public LogisticsAssetType AssetType { get; set; } = LogisticsAssetType.Trailer;

        /// <summary>
        /// Two decimal places; unlike LogisticsVehicle there is no Gcm column.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal Gvm { get; set; }

        public DateTime? LicenseExpiryDate { get; set; }

        /// <summary>
        /// There is no IsSubcontracted flag here, so this nullable key is the trailer's only
        /// subcontractor marker.
        /// </summary>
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

        [MaxLength(100)]
        public string? Position { get; set; }

        /// <summary>
        /// A one-way nullable link, because LogisticsVehicle holds no trailer reference. Finding a
        /// vehicle's trailers therefore means querying this column.
        /// </summary>
        public Guid? LinkedVehicleId { get; set; }
        [ForeignKey("LinkedVehicleId")]
        public LogisticsVehicle? LinkedVehicle { get; set; }
    }
}
