/*
 * Entity for one band of a tax year's table: a lower amount, an optional upper amount, a base tax
 * and a percentage, all decimal(18,2), under a generated Guid key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SarsTaxBracket
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid BracketId { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal BaseTax { get; set; }

    /// <summary>
    /// Nullable, unlike MinAmount, so a band can be stored with no upper limit.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal? MaxAmount { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal MinAmount { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TaxPercentage { get; set; }

    [Required]
    [MaxLength(20)]
    public string TaxYear { get; set; } = string.Empty;
}
