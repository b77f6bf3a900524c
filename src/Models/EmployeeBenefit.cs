/*
 * Entity for one benefit line that belongs to a payroll employee through the non-nullable
 * PayrollEmployeeId. Its amounts, quantity and rate are fixed two-decimal columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class EmployeeBenefit
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid BenefitId { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal Amount { get; set; }

    [Required]
    [MaxLength(100)]
    public string BenefitName { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike Amount, so a missing value can be told apart from zero.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal? DeterminedValue { get; set; }

    public Guid PayrollEmployeeId { get; set; }
    [ForeignKey("PayrollEmployeeId")]
    public PayrollEmployee PayrollEmployee { get; set; } = null!;

    [MaxLength(10)]
    public string? SarsCode { get; set; }

    public BenefitType Type { get; set; }

    /// <summary>
    /// A whole number; the int type cannot hold a fraction such as 12.5.
    /// </summary>
    public int TaxablePercentage { get; set; }

    public Guid? GLAccountId { get; set; }

    /// <summary>
    /// numeric(18,2) gives Quantity and Rate the same precision and scale as the decimal(18,2)
    /// amounts above.
    /// </summary>
    [Column(TypeName = "numeric(18,2)")]
    public decimal Quantity { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal Rate { get; set; }
}
