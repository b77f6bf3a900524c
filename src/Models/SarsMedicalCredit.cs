/*
 * Entity holding one tax year's medical credit amounts for a main member, a first dependent and an
 * additional dependent. Each amount is stored as decimal(18,2), and the key is a
 * database-generated Guid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SarsMedicalCredit
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid CreditId { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal AdditionalDependentAmount { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal FirstDependentAmount { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal MainMemberAmount { get; set; }

    [Required]
    [MaxLength(20)]
    public string TaxYear { get; set; } = string.Empty;
}
