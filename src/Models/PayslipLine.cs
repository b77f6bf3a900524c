/*
 * Entity Framework model of a single payslip line, tied to one payslip through PayslipId and
 * classified by a free-text LineType string.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class PayslipLine
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid LineId { get; set; }

        public Guid PayslipId { get; set; } // FK

        public Payslip Payslip { get; set; } = null!;

        [Required]
        [MaxLength(50)]
        public string LineType { get; set; } = string.Empty; // "Earning", "Deduction", "EmployerContribution", "Summary"

        [Required]
        [MaxLength(255)]
        public string Description { get; set; } = string.Empty;

        [Column(TypeName = "decimal(18, 2)")]
        public decimal Amount { get; set; }

        /// <summary>
        /// Quantity and Rate have no Column attribute, unlike Amount's decimal(18,2), so their
        /// precision comes from the provider's default decimal mapping.
        /// </summary>
        public decimal Quantity { get; set; } // E.g., Hours worked, Days

        public decimal Rate { get; set; } // Hourly rate

        /// <summary>
        /// Nullable and at most ten characters, so a line can be saved without a SARS code.
        /// </summary>
        [MaxLength(10)]
        public string? SarsCode { get; set; } // SARS 2026 mappings: 3601, 4108, 4121, 4141, 4142, 4149, 4103, 4102, 4497, 4498, 4499
    }
}
