/*
 * Entity holding only a Guid key for a maintenance type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class LogisticsMaintenanceType
{
    [Key]
    public Guid MaintenanceTypeId { get; set; }
}
