/*
 * Entity for a journal header. It holds a date, a description, an optional financial period, a
 * posted flag and an optional reversal reference, and owns its journal lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class JournalEntry
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid JournalId { get; set; }

    public DateTime CreatedAt { get; set; }

    [Required]
    [MaxLength(500)]
    public string Description { get; set; } = string.Empty;

    public Guid? FinancialPeriodId { get; set; }
    [ForeignKey("FinancialPeriodId")]
    public FinancialPeriod? FinancialPeriod { get; set; }

    /// <summary>
    /// Defaults to false, so a new entry starts out unposted.
    /// </summary>
    public bool IsPosted { get; set; }

    public DateTime JournalDate { get; set; }

    [MaxLength(50)]
    public string Reference { get; set; } = string.Empty;

    /// <summary>
    /// A plain Guid with no navigation property declared for it in this class.
    /// </summary>
    public Guid? ReversalOfJournalId { get; set; }

    /// <summary>
    /// Starts as an empty list, so lines can be added before the first save.
    /// </summary>
    public ICollection<JournalLine> Lines { get; set; } = new List<JournalLine>();
}
