/*
 * Holds one line of a cash book transaction: a mapping type and target id, its net, VAT and total
 * amounts in home and foreign form, optional project and cost center links, and the allocations of
 * the line to documents. The allocations are not a table of their own; they live as JSON text in
 * AllocationsJson. The Allocations property converts that text on each read and write, so a caller
 * must assign the whole list back for a change to reach the column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace Talnomex.Backend.Models;

public class CashBankTransactionLine
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid LineId { get; set; }

    public EntityMappingType MappingType { get; set; }

    [MaxLength(255)]
    public string? Narration { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal NetAmount { get; set; }

    /// <summary>
    /// Read together with MappingType; unlike the other ids on this line it has no navigation
    /// property.
    /// </summary>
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

    /// <summary>
    /// The allocations are stored as JSON text in AllocationsJson; reading this gives a new list
    /// each time, so items added to the returned list are not saved.
    /// </summary>
    [NotMapped]
    public List<CashBankLineAllocation> Allocations
    {
        // Null or empty text gives an empty list, and so does the JSON literal null through the ??
        // fallback; text that is not valid JSON throws a JsonException. Reading uses the web
        // defaults, which match property names case-insensitively, so it also reads the PascalCase
        // names the setter writes.
        get => string.IsNullOrEmpty(AllocationsJson) ? new List<CashBankLineAllocation>() : JsonSerializer.Deserialize<List<CashBankLineAllocation>>(AllocationsJson, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new List<CashBankLineAllocation>();
        // Assigning null clears the column rather than writing an empty array.
        set => AllocationsJson = value == null ? null : JsonSerializer.Serialize(value);
    }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignAmount { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignSettlementAmount { get; set; }

    public Guid? SettlementCurrencyId { get; set; }
    [ForeignKey("SettlementCurrencyId")]
    public Currency? SettlementCurrency { get; set; }

    [Column(TypeName = "numeric(18,6)")]
    public decimal SettlementExchangeRate { get; set; }

    public Guid? ProjectId { get; set; }
    [ForeignKey("ProjectId")]
    public Project? Project { get; set; }

    public Guid? CostCenterId { get; set; }
    [ForeignKey("CostCenterId")]
    public CostCenter? CostCenter { get; set; }
}
