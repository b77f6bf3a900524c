using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class CsvImportTemplate
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid TemplateId { get; set; }

    [Required]
    [MaxLength(100)]
    public string Name { get; set; } = string.Empty;

    public CsvImportType Type { get; set; }

    /// <summary>
    /// Identifies the header row the template was saved for; templates are matched on it and Type.
    /// Optional, because a template saved from the UI may come without one.
    /// </summary>
    public string? HeaderFingerprint { get; set; }

    [Required]
    [MaxLength(10)]
    public string Delimiter { get; set; } = string.Empty;

    public int HeaderRowIndex { get; set; }

    /// <summary>
    /// The column mappings as JSON text, read back as CsvImportService.ColumnMappings.
    /// </summary>
    [Required]
    public string ColumnMappingsJson { get; set; } = string.Empty;
}
