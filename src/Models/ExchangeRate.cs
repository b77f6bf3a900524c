/*
 * Entity holding one currency's exchange rate from a given effective date, together with where the
 * rate came from.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class ExchangeRate
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid RateId { get; set; }

    public Guid CurrencyId { get; set; }
    [ForeignKey("CurrencyId")]
    public Currency Currency { get; set; } = null!;

    public DateTime EffectiveDate { get; set; }

    /// <summary>
    /// Six decimal places, finer than the two used for money, so a rate such as 18.123456 is kept
    /// in full.
    /// </summary>
    [Column(TypeName = "decimal(18,6)")]
    public decimal Rate { get; set; }

    public DateTime CreatedAt { get; set; }

    [Required]
    [MaxLength(50)]
    public string Source { get; set; } = string.Empty;
}
