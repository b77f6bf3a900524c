/*
 * Entity that pairs a logistics depot with a fuel type; both are required foreign keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class LogisticsDepotFuelPrice
{
    /// <summary>
    /// No DatabaseGenerated attribute; by default Entity Framework creates a Guid key's value when
    /// the entity is added.
    /// </summary>
    [Key]
    public Guid DepotFuelPriceId { get; set; }

    public Guid DepotId { get; set; }
    [ForeignKey("DepotId")]
    public LogisticsDepot Depot { get; set; } = null!;

    public Guid FuelTypeId { get; set; }
    [ForeignKey("FuelTypeId")]
    public LogisticsFuelType FuelType { get; set; } = null!;
}
