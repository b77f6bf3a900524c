using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class LogisticsSite
{
    public Guid SiteId { get; set; }

    public string Name { get; set; } = string.Empty;
}
