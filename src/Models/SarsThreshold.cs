/*
 * Entity holding a tax year's three threshold amounts, split by property name into under 65, 65 to
 * 75, and 75 plus. Each is decimal(18,2), under a generated Guid key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SarsThreshold
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid ThresholdId { get; set; }

    [Required]
    [MaxLength(20)]
    public string TaxYear { get; set; } = string.Empty;

    [Column(TypeName = "decimal(18,2)")]
    public decimal Threshold65To75 { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal Threshold75Plus { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal ThresholdUnder65 { get; set; }
}
