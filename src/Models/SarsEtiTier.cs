/*
 * Entity for one earnings band with its incentive figures for a month cycle within a tax year.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SarsEtiTier
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid EtiId { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal BaseIncentive { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal FormulaPercentage { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal MaxEarnings { get; set; }

    /// <summary>
    /// Nothing here enforces MinEarnings ≤ MaxEarnings, and nothing prevents bands from
    /// overlapping.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal MinEarnings { get; set; }

    /// <summary>
    /// A plain int with no range attribute.
    /// </summary>
    public int MonthCycle { get; set; }

    /// <summary>
    /// The year is held as text of up to 20 characters, not as a date.
    /// </summary>
    [Required]
    [MaxLength(20)]
    public string TaxYear { get; set; } = string.Empty;
}
