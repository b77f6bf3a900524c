/*
 * Records one toll charge for a required vehicle, with a date, gateway name, amount and optional
 * tag and reference strings. Unlike FuelTransaction it has no driver, status or depot link.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class TollTransaction
    {
        [Key]
        public Guid TollTransactionId { get; set; }

        public DateTime TransactionDate { get; set; }

        public Guid VehicleId { get; set; }
        [ForeignKey("VehicleId")]
        public LogisticsVehicle Vehicle { get; set; } = null!;

        [MaxLength(100)]
        public string GatewayName { get; set; } = string.Empty;

        [Column(TypeName = "decimal(18,2)")]
        public decimal Amount { get; set; }

        public string? TagIdentifier { get; set; }
        public string? Reference { get; set; }
    }
}
