/*
 * Settings for syncing a bank feed into one chart-of-accounts entry: the bank type, an account
 * number of up to 50 characters, the last sync time, an active flag, and optional client
 * credentials and extra JSON configuration.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class BankSyncAccount
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid BankSyncAccountId { get; set; }

    [Required]
    public Guid ChartOfAccountId { get; set; }
    [ForeignKey("ChartOfAccountId")]
    public ChartOfAccount? Account { get; set; }

    [Required]
    public BankType BankType { get; set; }

    [Required]
    [MaxLength(50)]
    public string AccountNumber { get; set; } = string.Empty;

    public DateTime? LastSyncDate { get; set; }

    public bool IsActive { get; set; } = true;

    public string? EncryptedClientId { get; set; }
    public string? EncryptedClientSecret { get; set; }
    public string? AdditionalConfigJson { get; set; }
}
