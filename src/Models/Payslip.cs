/*
 * Entity for one payslip of a payroll employee in a payroll period. It stores earnings, tax,
 * deduction and medical-credit figures, hours worked and the payslip's lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class Payslip
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid PayslipId { get; set; }

    [Column(TypeName = "decimal(18, 2)")]
    public decimal ETI { get; set; }

    [Column(TypeName = "decimal(18, 2)")]
    public decimal GrossEarnings { get; set; }

    [Column(TypeName = "decimal(18, 2)")]
    public decimal NetPay { get; set; }

    /// <summary>
    /// The hour columns use bare numeric with no precision or scale, so the database default
    /// applies instead of 18,2.
    /// </summary>
    [Column(TypeName = "numeric")]
    public decimal NormalHours { get; set; }

    [Column(TypeName = "numeric")]
    public decimal Overtime15 { get; set; }

    [Column(TypeName = "numeric")]
    public decimal Overtime20 { get; set; }

    [Column(TypeName = "decimal(18, 2)")]
    public decimal PAYE { get; set; }

    public Guid PayrollEmployeeId { get; set; }
    [ForeignKey("PayrollEmployeeId")]
    public PayrollEmployee PayrollEmployee { get; set; } = null!;

    public int PeriodId { get; set; }
    [ForeignKey("PeriodId")]
    public PayrollPeriod Period { get; set; } = null!;

    [Column(TypeName = "decimal(18, 2)")]
    public decimal SDL { get; set; }

    /// <summary>
    /// A stored total; nothing in this class keeps it in step with Lines or the other amounts.
    /// </summary>
    [Column(TypeName = "decimal(18, 2)")]
    public decimal TotalDeductions { get; set; }

    [Column(TypeName = "decimal(18, 2)")]
    public decimal UIF { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal AdditionalMedicalTaxCredit { get; set; }

    /// <summary>
    /// A plain int that defaults to 0.
    /// </summary>
    public int MedicalDependents { get; set; }

    [Column(TypeName = "numeric(18,2)")]
    public decimal MedicalTaxCredit { get; set; }

    /// <summary>
    /// Starts as an empty list, so lines can be added without a null check.
    /// </summary>
    public ICollection<PayslipLine> Lines { get; set; } = new List<PayslipLine>();
}
