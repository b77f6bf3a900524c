using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class CustomerGroup
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid CustomerGroupId { get; set; }

    [Required]
    [MaxLength(20)]
    public string GroupCode { get; set; } = string.Empty;

    [Required]
    [MaxLength(255)]
    public string GroupName { get; set; } = string.Empty;

    public bool IsSuspended { get; set; }

    /// <summary>
    /// Listing position; 0 marks a group that has not been given a position yet.
    /// </summary>
    public int SortOrder { get; set; }
}
