/*
 * Holds one cash book transaction against a bank account from the chart of accounts, with its
 * lines tied back through CashBankTransactionLine.TransactionId. Home and foreign totals are kept
 * side by side, with an exchange rate stored to six decimals.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class CashBankTransaction
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid TransactionId { get; set; }

    public Guid BankAccountId { get; set; }
    [ForeignKey("BankAccountId")]
    public ChartOfAccount BankAccount { get; set; } = null!;

    public string? BankDescription { get; set; }

    public DateTime CreatedAt { get; set; }

    [MaxLength(100)]
    public string? ExternalId { get; set; }

    public bool IsPosted { get; set; }

    /// <summary>
    /// Null while no journal is linked; it is a bare id with no navigation property here.
    /// </summary>
    public Guid? LinkedJournalId { get; set; }

    [Required]
    [MaxLength(100)]
    public string Reference { get; set; } = string.Empty;

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalAmount { get; set; }

    public DateTime TransactionDate { get; set; }

    public Guid? CurrencyId { get; set; }
    [ForeignKey("CurrencyId")]
    public Currency? Currency { get; set; }

    /// <summary>
    /// Six decimals against two for the money columns, so a rate such as 18.123456 is kept in full.
    /// </summary>
    [Column(TypeName = "numeric(18,6)")]
    public decimal ExchangeRate { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignTotalAmount { get; set; }

    public bool IsPreviouslyImported { get; set; }

    public ICollection<CashBankTransactionLine> Lines { get; set; } = new List<CashBankTransactionLine>();
}
