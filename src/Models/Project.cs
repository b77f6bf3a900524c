/*
 * Entity for a project with a code, a name, optional dates and description, a budget and an active
 * flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class Project
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid ProjectId { get; set; }

    [Required]
    [MaxLength(50)]
    public string ProjectCode { get; set; } = string.Empty;

    [Required]
    [MaxLength(255)]
    public string ProjectName { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// New projects default to active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// StartDate and EndDate are both optional, and nothing here checks that one comes before the
    /// other.
    /// </summary>
    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal Budget { get; set; }
}
