using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

/// <summary>
/// One statement send attempt for a customer, successful or failed.
/// </summary>
public class StatementLog
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid LogId { get; set; }

    public Guid CustomerAccountId { get; set; }
    [ForeignKey("CustomerAccountId")]
    public CustomerAccount? Customer { get; set; }

    public DateTime DateSent { get; set; }

    /// <summary>
    /// Null when the sender could not be read from the token.
    /// </summary>
    public Guid? SentByUserId { get; set; }
    [ForeignKey("SentByUserId")]
    public User? SentByUser { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalOutstanding { get; set; }

    public int InvoicesAttachedCount { get; set; }

    [Required]
    public string StatusMessage { get; set; } = string.Empty;
}
