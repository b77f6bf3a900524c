/*
 * Header of a bank reconciliation for one bank account and financial period, holding the
 * statement's ending balance and date, a status, closing details and the journal lines being
 * matched through BankReconciliationLine rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class BankReconciliation
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid ReconciliationId { get; set; }

    [Required]
    public Guid BankAccountId { get; set; }
    [ForeignKey("BankAccountId")]
    public ChartOfAccount? BankAccount { get; set; }

    [Required]
    public Guid FinancialPeriodId { get; set; }
    [ForeignKey("FinancialPeriodId")]
    public FinancialPeriod? FinancialPeriod { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal StatementEndingBalance { get; set; }
    public DateTime StatementEndingDate { get; set; }
    public ReconciliationStatus Status { get; set; }
    /// <summary>
    /// A new reconciliation starts open with no closing time or user, and CreatedAt defaults to the
    /// UTC time of creation.
    /// </summary>
    public bool IsClosed { get; set; } = false;
    public DateTime? ClosedAt { get; set; }
    public Guid? ClosedBy { get; set; }
    public DateTime? CreatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<BankReconciliationLine> Lines { get; set; } = new List<BankReconciliationLine>();
}
