/*
 * Stores a budgeted amount for one general ledger account in one financial period, and can
 * optionally tie it to a cost center.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class GlBudget
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid BudgetId { get; set; }

        [Required]
        public Guid AccountId { get; set; }

        [ForeignKey("AccountId")]
        public ChartOfAccount? Account { get; set; }

        [Required]
        public Guid FinancialPeriodId { get; set; }

        [ForeignKey("FinancialPeriodId")]
        public FinancialPeriod? FinancialPeriod { get; set; }

        /// <summary>
        /// The column is decimal(18,2), so the database holds amounts to two decimal places.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal BudgetAmount { get; set; }

        /// <summary>
        /// A null value leaves the budget unassigned to any cost center.
        /// </summary>
        public Guid? CostCenterId { get; set; }

        [ForeignKey("CostCenterId")]
        public CostCenter? CostCenter { get; set; }
    }
}
