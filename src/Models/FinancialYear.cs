using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    /// <summary>
    /// A financial year that owns its accounting periods through Periods.
    /// </summary>
    public class FinancialYear
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid FinancialYearId { get; set; }

        [Required]
        [MaxLength(50)]
        public string YearName { get; set; } = string.Empty;

        [Required]
        public DateTime StartDate { get; set; }

        [Required]
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Indicates whether the general ledger is closed for the entire year.
        /// </summary>
        public bool IsClosed { get; set; } = false;

        /// <summary>
        /// Navigation property for the individual accounting periods within this year.
        /// </summary>
        public ICollection<FinancialPeriod> Periods { get; set; } = new List<FinancialPeriod>();
    }
}
