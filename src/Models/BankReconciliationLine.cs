/*
 * Links one journal line to a bank reconciliation and records whether and when it cleared the
 * bank; lines start uncleared with no cleared date.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class BankReconciliationLine
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid ReconciliationLineId { get; set; }

    [Required]
    public Guid ReconciliationId { get; set; }
    [ForeignKey("ReconciliationId")]
    public BankReconciliation? Reconciliation { get; set; }

    /// <summary>
    /// Each row references a single journal line.
    /// </summary>
    [Required]
    public Guid JournalLineId { get; set; }
    [ForeignKey("JournalLineId")]
    public JournalLine? JournalLine { get; set; }

    public bool IsCleared { get; set; } = false;
    public DateTime? ClearedDate { get; set; }
}
