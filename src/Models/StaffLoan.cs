/*
 * Entity for a loan to a payroll employee: principal, current balance and monthly repayment as
 * decimal(18,2), the grant date, an active flag and a required reference of up to 100 characters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class StaffLoan
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid LoanId { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal CurrentBalance { get; set; }

    public DateTime DateGranted { get; set; }

    public bool IsActive { get; set; }

    [Required]
    [MaxLength(100)]
    public string LoanReference { get; set; } = string.Empty;

    [Column(TypeName = "decimal(18,2)")]
    public decimal MonthlyRepayment { get; set; }

    /// <summary>
    /// A non-nullable Guid, so every loan must point at an employee row.
    /// </summary>
    public Guid PayrollEmployeeId { get; set; }
    [ForeignKey("PayrollEmployeeId")]
    public PayrollEmployee PayrollEmployee { get; set; } = null!;

    [Column(TypeName = "decimal(18,2)")]
    public decimal PrincipalAmount { get; set; }

    /// <summary>
    /// A plain nullable Guid with no foreign key attribute or navigation property in this class.
    /// </summary>
    public Guid? GLAccountId { get; set; }
}
