/*
 * Entity for an invoice template that recurs monthly for a customer. It holds home-currency
 * totals, an optional currency with a fixed rate or a spot-rate flag, and its lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class RecurringInvoice
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid RecurringInvoiceId { get; set; }

    /// <summary>
    /// A non-nullable key with a nullable navigation, so a customer key is required even when
    /// Customer is not loaded.
    /// </summary>
    public Guid CustomerAccountId { get; set; }
    [ForeignKey("CustomerAccountId")]
    public CustomerAccount? Customer { get; set; }

    /// <summary>
    /// A plain int with no range attribute, so nothing here keeps it between 1 and 31.
    /// </summary>
    public int DayOfMonth { get; set; }

    public bool IsActive { get; set; }

    public DateTime? LastRunDate { get; set; }

    [Required]
    [MaxLength(255)]
    public string TemplateName { get; set; } = string.Empty;

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalGross { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalNet { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalVat { get; set; }

    /// <summary>
    /// Nullable, so a template can have no currency set.
    /// </summary>
    public Guid? CurrencyId { get; set; }
    [ForeignKey("CurrencyId")]
    public Currency? Currency { get; set; }

    /// <summary>
    /// Six decimal places, the same as ExchangeRate.Rate; nullable, so there may be no fixed rate.
    /// </summary>
    [Column(TypeName = "numeric(18,6)")]
    public decimal? FixedExchangeRate { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal ForeignTotalGross { get; set; }

    /// <summary>
    /// Only a flag; which rate a run uses is decided by the code that runs the invoice.
    /// </summary>
    public bool UseSpotRateOnRun { get; set; }

    public ICollection<RecurringInvoiceLine> Lines { get; set; } = new List<RecurringInvoiceLine>();
}
