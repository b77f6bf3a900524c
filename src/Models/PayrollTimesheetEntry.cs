/*
 * Entity for one day of hours for a payroll employee within a payroll period. It records normal
 * and overtime hours, a full-day flag and a daily travel rate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class PayrollTimesheetEntry
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid EntryId { get; set; }

    public Guid PayrollEmployeeId { get; set; }
    [ForeignKey("PayrollEmployeeId")]
    public PayrollEmployee PayrollEmployee { get; set; } = null!;

    /// <summary>
    /// An int foreign key, so PayrollPeriod's key must also be an int for this link to map.
    /// </summary>
    public int PeriodId { get; set; }
    [ForeignKey("PeriodId")]
    public PayrollPeriod Period { get; set; } = null!;

    public DateTime WorkDate { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal NormalHours { get; set; }

    /// <summary>
    /// Overtime hours are split across two separate columns.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal Overtime15Hours { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal Overtime20Hours { get; set; }

    /// <summary>
    /// Stored apart from the hour columns; nothing here ties it to NormalHours.
    /// </summary>
    public bool IsFullDay { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal DailyTravelRate { get; set; }
}
