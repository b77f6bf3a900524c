/*
 * Entity recording an amount matched from one journal line (SourceLine) to another (TargetLine),
 * optionally for a customer or supplier account. It also holds the foreign-currency amount, the
 * exchange rate on each side, and any realised exchange gain or loss with the journal that posted
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SubLedgerAllocation
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid AllocationId { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal Amount { get; set; }

    /// <summary>
    /// Customer and supplier ids are both nullable, and this class does not require either of them
    /// to be set.
    /// </summary>
    public Guid? CustomerAccountId { get; set; }
    [ForeignKey("CustomerAccountId")]
    public CustomerAccount? Customer { get; set; }

    public DateTime DateAllocated { get; set; }

    public Guid SourceLineId { get; set; }
    [ForeignKey("SourceLineId")]
    public JournalLine SourceLine { get; set; } = null!;

    public Guid? SupplierAccountId { get; set; }
    [ForeignKey("SupplierAccountId")]
    public SupplierAccount? Supplier { get; set; }

    /// <summary>
    /// Like SourceLineId, a non-nullable Guid, so every allocation joins two existing journal
    /// lines.
    /// </summary>
    public Guid TargetLineId { get; set; }
    [ForeignKey("TargetLineId")]
    public JournalLine TargetLine { get; set; } = null!;

    public Guid? CurrencyId { get; set; }
    [ForeignKey("CurrencyId")]
    public Currency? Currency { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignAmount { get; set; }

    [MaxLength(250)]
    public string? Notes { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal RealizedFxGainLoss { get; set; }

    public Guid? RealizedFxJournalId { get; set; }
    [ForeignKey("RealizedFxJournalId")]
    public JournalEntry? RealizedFxJournal { get; set; }

    /// <summary>
    /// Rates keep six decimals while amounts keep two, so a rate such as 18.456789 is stored
    /// without rounding.
    /// </summary>
    [Column(TypeName = "numeric(18,6)")]
    public decimal SourceExchangeRate { get; set; }

    [Column(TypeName = "numeric(18,6)")]
    public decimal TargetExchangeRate { get; set; }
}
