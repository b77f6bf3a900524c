/*
 * Defines a cost center by a required code of up to 50 characters and a required name; lines point
 * at it through CostCenterId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class CostCenter
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid CostCenterId { get; set; }

    [Required]
    [MaxLength(50)]
    public string CostCenterCode { get; set; } = string.Empty;

    [Required]
    [MaxLength(255)]
    public string CostCenterName { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// New cost centers start active unless set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
