/*
 * Represents one numbered accounting period within a financial year, with its date range. Each
 * business module has its own closed flag for the period, and there is one overall closed flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class FinancialPeriod
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid FinancialPeriodId { get; set; }

        /// <summary>
        /// This is the required foreign key to the owning FinancialYear. The ForeignKey attribute
        /// below ties the navigation property to it.
        /// </summary>
        [Required]
        public Guid FinancialYearId { get; set; }

        [ForeignKey("FinancialYearId")]
        public FinancialYear? FinancialYear { get; set; }

        /// <summary>
        /// Nothing here makes PeriodNumber unique within a year or checks that the dates fall
        /// inside the year's range.
        /// </summary>
        [Required]
        public int PeriodNumber { get; set; }

        [Required]
        [MaxLength(100)]
        public string PeriodName { get; set; } = string.Empty;

        [Required]
        public DateTime StartDate { get; set; }

        [Required]
        public DateTime EndDate { get; set; }

        // --- Module Locks for this Period ---

        public bool IsGlClosed { get; set; } = false;
        /// <summary>
        /// Each module flag is a separate stored boolean that defaults to false, so a new period
        /// starts open in every module. IsClosed is stored on its own and is not computed from
        /// these flags here, so setting it does not change them, and setting them does not change
        /// it.
        /// </summary>
        public bool IsCustomersClosed { get; set; } = false;
        public bool IsSuppliersClosed { get; set; } = false;
        public bool IsInventoryClosed { get; set; } = false;
        public bool IsLoadingClosed { get; set; } = false;
        public bool IsDieselClosed { get; set; } = false;
        public bool IsWashbayClosed { get; set; } = false;
        public bool IsMaintenanceClosed { get; set; } = false;
        public bool IsFixedAssetsClosed { get; set; } = false;
        public bool IsPayrollClosed { get; set; } = false;
        public bool IsVatClosed { get; set; } = false;

        /// <summary>
        /// Aggregated flag indicating if the full period is closed.
        /// </summary>
        public bool IsClosed { get; set; } = false;
    }
}
