using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class LogisticsIntegration
{
    public Guid IntegrationId { get; set; }

    public string CountryCode { get; set; } = string.Empty;

    public string AdapterName { get; set; } = string.Empty;

    public string? CredentialsJson { get; set; }

    public string? ConfigJson { get; set; }

    public string? Status { get; set; }

    public string? CreatedBy { get; set; }

    public string? UpdatedBy { get; set; }
}
