using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

/// <summary>
/// One run of a scheduled report subscription, scheduled or manual. SubscriptionId is a plain
/// Guid, so logs stay after their subscription is deleted.
/// </summary>
public class ScheduledReportLog
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid LogId { get; set; }

    public Guid SubscriptionId { get; set; }

    [MaxLength(255)]
    public string ScheduleName { get; set; } = string.Empty;

    public DateTime ExecutedAt { get; set; }

    public string Recipients { get; set; } = string.Empty;

    public string ReportsIncluded { get; set; } = string.Empty;

    public bool IsManualTrigger { get; set; }

    public bool IsSuccess { get; set; }

    public string? ErrorMessage { get; set; }
}
