/*
 * Entity for an asset category. It holds three required chart-of-account links plus separate book
 * and tax depreciation methods and rates, and assets point to it through its int key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class FixedAssetCategory
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int AssetCategoryId { get; set; }

    /// <summary>
    /// All three account keys are non-nullable Guids, so a category cannot be saved without its
    /// accumulated-depreciation, cost and expense accounts.
    /// </summary>
    public Guid AccumulatedDepreciationAccountId { get; set; }
    [ForeignKey("AccumulatedDepreciationAccountId")]
    public ChartOfAccount AccumulatedDepreciationAccount { get; set; } = null!;

    public Guid AssetCostAccountId { get; set; }
    [ForeignKey("AssetCostAccountId")]
    public ChartOfAccount AssetCostAccount { get; set; } = null!;

    public Guid DepreciationExpenseAccountId { get; set; }
    [ForeignKey("DepreciationExpenseAccountId")]
    public ChartOfAccount DepreciationExpenseAccount { get; set; } = null!;

    public DepreciationMethod DepreciationMethod { get; set; }

    /// <summary>
    /// Kept to two decimal places, so 12.5 survives but 12.345 does not.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal DepreciationRate { get; set; }

    [Required]
    [MaxLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Tax has its own method and rate, so book and tax depreciation can differ within one
    /// category.
    /// </summary>
    public DepreciationMethod TaxDepreciationMethod { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TaxDepreciationRate { get; set; }

    /// <summary>
    /// The inverse of FixedAsset.AssetCategory.
    /// </summary>
    public ICollection<FixedAsset> Assets { get; set; } = new List<FixedAsset>();
}
