/*
 * A named route billed to one required customer account at a stored rate, with loading and
 * offloading notes and a start date.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class Route
    {
        [Key]
        public Guid RouteId { get; set; }

        [Required]
        [MaxLength(255)]
        public string RouteName { get; set; } = string.Empty;

        [Required]
        public Guid CustomerAccountId { get; set; }
        [ForeignKey("CustomerAccountId")]
        public CustomerAccount Client { get; set; } = null!;

        public string? LoadingInstructions { get; set; }
        public string? OffloadingInstructions { get; set; }

        [Column(TypeName = "decimal(18,2)")]
        public decimal BillingRate { get; set; }

        /// <summary>
        /// Free text defaulting to "Flat Rate"; the class does not apply it to BillingRate.
        /// </summary>
        public string RateDescription { get; set; } = "Flat Rate";

        public DateTime StartDate { get; set; }
    }
}
