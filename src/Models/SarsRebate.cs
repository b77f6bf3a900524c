/*
 * Entity holding the primary, secondary and tertiary rebate amounts for a tax year, each as
 * decimal(18,2). The tax year is required text of up to twenty characters, and the key is a
 * generated Guid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SarsRebate
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid RebateId { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal PrimaryRebate { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal SecondaryRebate { get; set; }

    [Required]
    [MaxLength(20)]
    public string TaxYear { get; set; } = string.Empty;

    [Column(TypeName = "decimal(18,2)")]
    public decimal TertiaryRebate { get; set; }
}
