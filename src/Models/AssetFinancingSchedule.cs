/*
 * One payment row of a fixed asset's financing schedule, tied to the asset through AssetId and
 * ordered by PaymentNumber, holding the opening balance, the principal, interest and fee portions,
 * the total and the closing balance, all as decimal(18,2).
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class AssetFinancingSchedule
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid ScheduleId { get; set; }

    public Guid AssetId { get; set; }
    [ForeignKey("AssetId")]
    public FixedAsset? Asset { get; set; }

    public int PaymentNumber { get; set; }
    public DateTime DueDate { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal OpeningBalance { get; set; }

    /// <summary>
    /// Nullable, unlike the other amounts, and also kept to two decimal places.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal? InterestRate { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal PrincipalPortion { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal InterestPortion { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal ServiceFee { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalPayment { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal ClosingBalance { get; set; }

    public bool IsSkipPayment { get; set; }
    /// <summary>
    /// New rows start unpaid.
    /// </summary>
    public bool IsPaid { get; set; } = false;
}
