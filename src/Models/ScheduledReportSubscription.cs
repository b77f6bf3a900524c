using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

/// <summary>
/// A report pack e-mailed on a schedule. Frequency ("Daily", "Weekly", "Monthly"), TimeOfDay
/// ("HH:mm") and AttachmentFormat ("PDF", "CSV", "Both") are stored as the text the controller
/// normalises them to.
/// </summary>
public class ScheduledReportSubscription
{
    [Key]
    public Guid SubscriptionId { get; set; }

    [Required]
    [MaxLength(255)]
    public string ScheduleName { get; set; } = string.Empty;

    [Required]
    [MaxLength(20)]
    public string Frequency { get; set; } = "Daily";

    /// <summary>
    /// 0 = Sunday to 6 = Saturday; set only for weekly schedules.
    /// </summary>
    public int? DayOfWeek { get; set; }

    /// <summary>
    /// Set only for monthly schedules.
    /// </summary>
    public int? DayOfMonth { get; set; }

    [Required]
    [MaxLength(10)]
    public string TimeOfDay { get; set; } = "07:00";

    public bool SkipWeekends { get; set; }

    /// <summary>
    /// Comma-separated addresses.
    /// </summary>
    [Required]
    public string RecipientEmails { get; set; } = string.Empty;

    /// <summary>
    /// JSON array of report catalogue keys.
    /// </summary>
    [Required]
    public string SelectedReportKeys { get; set; } = string.Empty;

    [Required]
    [MaxLength(10)]
    public string AttachmentFormat { get; set; } = "PDF";

    public bool IncludeExecutiveSummaryInBody { get; set; } = true;

    public string? CustomMessage { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Null while the schedule is inactive.
    /// </summary>
    public DateTime? NextRunAt { get; set; }

    public DateTime? LastRunAt { get; set; }

    [MaxLength(20)]
    public string? LastRunStatus { get; set; }

    public string? LastRunMessage { get; set; }

    public Guid? CreatedByUserId { get; set; }

    [MaxLength(255)]
    public string CreatedByName { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
