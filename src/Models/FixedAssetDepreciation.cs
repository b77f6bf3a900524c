/*
 * Entity for one depreciation amount on one asset in one financial period, with an optional link
 * to the journal it was posted in.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class FixedAssetDepreciation
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid DepreciationId { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal Amount { get; set; }

    public Guid AssetId { get; set; }
    [ForeignKey("AssetId")]
    public FixedAsset Asset { get; set; } = null!;

    public DateTime DepreciationDate { get; set; }

    /// <summary>
    /// Required: every depreciation row must belong to a financial period.
    /// </summary>
    public Guid FinancialPeriodId { get; set; }
    [ForeignKey("FinancialPeriodId")]
    public FinancialPeriod FinancialPeriod { get; set; } = null!;

    /// <summary>
    /// Nullable, so a row can exist before it has a posted journal.
    /// </summary>
    public Guid? PostedJournalId { get; set; }
    [ForeignKey("PostedJournalId")]
    public JournalEntry? PostedJournal { get; set; }
}
