/*
 * Entity for a logistics employee with an optional link to a payroll employee.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class LogisticsEmployee
{
    [Key]
    public Guid LogisticsEmployeeId { get; set; }

    /// <summary>
    /// Nullable, so a logistics employee can exist without a payroll record.
    /// </summary>
    public Guid? PayrollEmployeeId { get; set; }
    [ForeignKey("PayrollEmployeeId")]
    public PayrollEmployee? PayrollEmployee { get; set; }
}
