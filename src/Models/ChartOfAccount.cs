/*
 * Describes one ledger account: its number and name, an optional category, currency and parent
 * account, and flags for active, group, bank account, tax code and suspended states. Accounts form
 * a tree through ParentAccountId, and an account can carry a CSV import template.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class ChartOfAccount
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid AccountId { get; set; }

    [Required]
    [MaxLength(255)]
    public string AccountName { get; set; } = string.Empty;

    [Required]
    [MaxLength(20)]
    public string AccountNumber { get; set; } = string.Empty;

    /// <summary>
    /// An int key, unlike the Guid keys used for the other links on this entity.
    /// </summary>
    public int? CategoryId { get; set; }
    [ForeignKey("CategoryId")]
    public AccountCategory? Category { get; set; }

    public Guid? CurrencyId { get; set; }
    [ForeignKey("CurrencyId")]
    public Currency? Currency { get; set; }

    public string? Description { get; set; }

    public bool IsActive { get; set; } = true;

    public bool IsGroup { get; set; }

    /// <summary>
    /// Self-reference; null for an account at the top of the tree.
    /// </summary>
    public Guid? ParentAccountId { get; set; }
    [ForeignKey("ParentAccountId")]
    public ChartOfAccount? ParentAccount { get; set; }

    public bool RequiresTaxCode { get; set; }

    public Guid? CsvImportTemplateId { get; set; }
    [ForeignKey("CsvImportTemplateId")]
    public CsvImportTemplate? CsvImportTemplate { get; set; }

    public bool IsBankAccount { get; set; }

    public bool IsSuspended { get; set; }
}
