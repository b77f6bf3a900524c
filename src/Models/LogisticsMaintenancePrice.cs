/*
 * Entity that pairs a maintenance depot with a maintenance type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class LogisticsMaintenancePrice
{
    [Key]
    public Guid MaintenancePriceId { get; set; }

    /// <summary>
    /// Both keys are non-nullable, so every price row needs a depot and a type.
    /// </summary>
    public Guid MaintenanceDepotId { get; set; }
    [ForeignKey("MaintenanceDepotId")]
    public LogisticsMaintenanceDepot Depot { get; set; } = null!;

    public Guid MaintenanceTypeId { get; set; }
    [ForeignKey("MaintenanceTypeId")]
    public LogisticsMaintenanceType MaintenanceType { get; set; } = null!;
}
