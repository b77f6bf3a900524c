/*
 * Entity for an account category: an identity-keyed row with a required name of at most 100
 * characters, a balance-sheet flag and the chart-of-accounts entries that belong to it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class AccountCategory
{
    /// <summary>
    /// The ids of the categories seeded in CompanyDbContext, for comparing with CategoryId.
    /// </summary>
    public const int NonCurrentAsset = 100, CurrentAsset = 110, Equity = 200, NonCurrentLiability = 300,
        CurrentLiability = 310, Revenue = 400, CostOfSales = 500, Expense = 600;

    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int CategoryId { get; set; }

    [Required]
    [MaxLength(100)]
    public string CategoryName { get; set; } = string.Empty;

    /// <summary>
    /// YearEndService zeroes out only accounts whose category has this set to false.
    /// </summary>
    public bool IsBalanceSheet { get; set; }

    public ICollection<ChartOfAccount> Accounts { get; set; } = new List<ChartOfAccount>();
}
