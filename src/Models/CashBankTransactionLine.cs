using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class CashBankTransactionLine
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid LineId { get; set; }

    public int MappingType { get; set; }

    [MaxLength(255)]
    public string? Narration { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal NetAmount { get; set; }

    public Guid TargetId { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalAmount { get; set; }

    public Guid TransactionId { get; set; }
    [ForeignKey("TransactionId")]
    public CashBankTransaction Transaction { get; set; } = null!;

    [Column(TypeName = "decimal(18,2)")]
    public decimal VatAmount { get; set; }

    public Guid? VatRateId { get; set; }
    [ForeignKey("VatRateId")]
    public VatRate? VatRate { get; set; }

    public string? AllocationsJson { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignAmount { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignSettlementAmount { get; set; }

    public Guid? SettlementCurrencyId { get; set; }

    [Column(TypeName = "numeric(18,6)")]
    public decimal SettlementExchangeRate { get; set; }
}
