using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    /// <summary>
    /// Pay period; once processed it feeds EMP201 and bank files.
    /// </summary>
    public class PayrollPeriod
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int PeriodId { get; set; }

        [Required]
        [MaxLength(50)]
        public string PeriodName { get; set; } = string.Empty; // e.g. "May 2026"

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        
        public DateTime PaymentDate { get; set; }

        /// <summary>
        /// Set when the period is finalised; ProcessedBy and ProcessedDate record who and when.
        /// </summary>
        public bool IsProcessed { get; set; } = false; // True = Finalized and ready for EMP201/Bank Files

        public Guid? ProcessedBy { get; set; }
        public User? ProcessedByUser { get; set; }
        public DateTime? ProcessedDate { get; set; }

        // Ledger Integration
        public bool IsJournalPosted { get; set; } = false;
        public Guid? JournalId { get; set; }

        // Net Pay Journal (reverses gross, debits Net Pay Clearing / bank)
        public bool IsNetJournalPosted { get; set; } = false;
        public Guid? NetJournalId { get; set; }

        // Tax Journal (reverses gross, debits PAYE/UIF/SDL clearing)
        public bool IsTaxJournalPosted { get; set; } = false;
        public Guid? TaxJournalId { get; set; }

        /// <summary>
        /// Frequency is kept on the period as well as on each employee.
        /// </summary>
        public PayFrequency Frequency { get; set; } = PayFrequency.Monthly;

        public virtual ICollection<Payslip> Payslips { get; set; } = new List<Payslip>();

    }
}
