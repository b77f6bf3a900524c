/*
 * Entity for a logistics adapter setup per country code, holding credentials, configuration, a
 * status and audit user names as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class LogisticsIntegration
{
    [Key]
    public Guid IntegrationId { get; set; }

    /// <summary>
    /// CountryCode allows up to 100 characters and AdapterName up to 50.
    /// </summary>
    [Required]
    [MaxLength(100)]
    public string CountryCode { get; set; } = string.Empty;

    [Required]
    [MaxLength(50)]
    public string AdapterName { get; set; } = string.Empty;

    /// <summary>
    /// CredentialsJson and ConfigJson are plain strings; nothing here parses or checks them.
    /// </summary>
    public string? CredentialsJson { get; set; }

    public string? ConfigJson { get; set; }

    public string? Status { get; set; }

    public string? CreatedBy { get; set; }

    public string? UpdatedBy { get; set; }
}
