/*
 * Entity for one deduction line that belongs to a payroll employee. It holds employee, employer
 * and adjustment amounts, medical-aid details and an optional ledger account key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class EmployeeDeduction
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid DeductionId { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal Amount { get; set; }

    [Required]
    [MaxLength(100)]
    public string DeductionName { get; set; } = string.Empty;

    /// <summary>
    /// Only a stored flag; nothing in this class changes how Amount is kept when it is set.
    /// </summary>
    public bool IsPercentage { get; set; }

    /// <summary>
    /// Nullable, so "not given" stays distinct from zero dependents.
    /// </summary>
    public int? MedicalAidDependents { get; set; }

    public Guid PayrollEmployeeId { get; set; }
    [ForeignKey("PayrollEmployeeId")]
    public PayrollEmployee PayrollEmployee { get; set; } = null!;

    [MaxLength(10)]
    public string? SarsCode { get; set; }

    public DeductionType Type { get; set; }

    /// <summary>
    /// Neither EmployerAmount nor AdjustmentAmount is nullable, so both are 0 until they are set.
    /// </summary>
    [Column(TypeName = "numeric(18,2)")]
    public decimal EmployerAmount { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal AdjustmentAmount { get; set; }

    public Guid? GLAccountId { get; set; }

    public bool IsPrivateMedicalAid { get; set; }
}
