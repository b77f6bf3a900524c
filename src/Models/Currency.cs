/*
 * Describes one currency by a code of at most three characters, a name, a symbol and its decimal
 * places, with flags for the home currency and active use, and owns its list of exchange rates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class Currency
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid CurrencyId { get; set; }

    [Required]
    [MaxLength(3)]
    public string Code { get; set; } = string.Empty;

    public bool IsHome { get; set; }

    [Required]
    [MaxLength(100)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [MaxLength(10)]
    public string Symbol { get; set; } = string.Empty;

    public int DecimalPlaces { get; set; }

    public bool IsActive { get; set; }

    public ICollection<ExchangeRate> Rates { get; set; } = new List<ExchangeRate>();
}
