using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class LogisticsVehicleCategory
{
    public Guid CategoryId { get; set; }

    public string Name { get; set; } = string.Empty;
}
