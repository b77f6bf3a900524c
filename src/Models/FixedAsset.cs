/*
 * Entity for a fixed asset. It holds purchase, disposal, tax and financing figures, a payment
 * schedule, and optional bank, liability and VAT links. The required category supplies the
 * accounts and depreciation settings. Depreciations and FinancingSchedules hold the child rows,
 * and both start as empty lists, so rows can be added before the first save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class FixedAsset
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid AssetId { get; set; }

    /// <summary>
    /// A non-nullable int key, so every asset must point at a category.
    /// </summary>
    public int AssetCategoryId { get; set; }
    [ForeignKey("AssetCategoryId")]
    public FixedAssetCategory AssetCategory { get; set; } = null!;

    [Required]
    [MaxLength(255)]
    public string AssetName { get; set; } = string.Empty;

    // Sent empty by the client: the number is generated on save and the preview runs without one.
    [Required(AllowEmptyStrings = true)]
    [MaxLength(20)]
    public string AssetNumber { get; set; } = string.Empty;

    /// <summary>
    /// BankAccountId and LiabilityAccountId are both optional links to ChartOfAccount rows, and
    /// each can be null independently.
    /// </summary>
    public Guid? BankAccountId { get; set; }
    [ForeignKey("BankAccountId")]
    public ChartOfAccount? BankAccount { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal? DepositAmount { get; set; }

    /// <summary>
    /// DisposalDate and DisposalProceeds are both nullable and nothing here ties them together, so
    /// either can be set without the other.
    /// </summary>
    public DateTime? DisposalDate { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal? DisposalProceeds { get; set; }

    /// <summary>
    /// Of the financing fields, months, interest rate and deposit are nullable, while
    /// MonthlyRepaymentAmount and TotalInterestAmount default to 0.
    /// </summary>
    public int? FinancePeriodMonths { get; set; }

    public bool InitialTaxAllowanceClaimed { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal? InterestRate { get; set; }

    /// <summary>
    /// Null until a date is stored. Nothing in this class keeps it in step with the Depreciations
    /// rows.
    /// </summary>
    public DateTime? LastDepreciationDate { get; set; }

    public Guid? LiabilityAccountId { get; set; }
    [ForeignKey("LiabilityAccountId")]
    public ChartOfAccount? LiabilityAccount { get; set; }

    [MaxLength(100)]
    public string? Location { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal MonthlyRepaymentAmount { get; set; }

    public DateTime PurchaseDate { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal PurchasePrice { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal ResidualValue { get; set; }

    [MaxLength(100)]
    public string? SerialNumber { get; set; }

    public AssetStatus Status { get; set; }

    /// <summary>
    /// Nullable, so "no basis recorded" can be told apart from a basis of zero.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal? TaxCostBasis { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalInterestAmount { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal VatAmount { get; set; }

    public Guid? VatRateId { get; set; }
    [ForeignKey("VatRateId")]
    public VatRate? VatRate { get; set; }

    /// <summary>
    /// A nullable int with no range attribute, so nothing here limits it to a real day of the
    /// month.
    /// </summary>
    public int? DefaultPaymentDay { get; set; }

    /// <summary>
    /// Free text of up to 100 characters; its format is whatever the code that reads it expects.
    /// </summary>
    [MaxLength(100)]
    public string? SkipPaymentMonths { get; set; }

    public DateTime? FirstPaymentDate { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal MonthlyServiceFee { get; set; }

    [MaxLength(50)]
    public string? InterestRateType { get; set; }

    /// <summary>
    /// Child depreciation rows, each linked back through FixedAssetDepreciation.AssetId.
    /// </summary>
    public ICollection<FixedAssetDepreciation> Depreciations { get; set; } = new List<FixedAssetDepreciation>();

    public ICollection<AssetFinancingSchedule> FinancingSchedules { get; set; } = new List<AssetFinancingSchedule>();
}
