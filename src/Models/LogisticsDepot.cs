/*
 * Entity Framework model of a named logistics depot keyed by a Guid. It can optionally link to one
 * integration and one supplier account, and it stores extra criteria as JSON text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class LogisticsDepot
    {
        [Key]
        public Guid DepotId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so a depot can be saved with no integration.
        /// </summary>
        public Guid? IntegrationId { get; set; }

        [ForeignKey("IntegrationId")]
        public LogisticsIntegration? Integration { get; set; }

        public Guid? SupplierAccountId { get; set; }

        [ForeignKey("SupplierAccountId")]
        public SupplierAccount? SupplierAccount { get; set; }

        // JSON: { "supplierType": "WeighingStation", "jurisdiction": "Zimbabwe" }
        public string? CustomCriteriaJson { get; set; }
    }
}
