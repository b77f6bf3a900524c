using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

/// <summary>
/// Statement e-mail template; Subject and BodyHtml may hold the {CustomerName}, {Month} and
/// {Year} placeholders. Deleting a template only clears IsActive.
/// </summary>
public class EmailTemplate
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid TemplateId { get; set; }

    [Required]
    [MaxLength(255)]
    public string TemplateName { get; set; } = string.Empty;

    [Required]
    [MaxLength(500)]
    public string Subject { get; set; } = string.Empty;

    [Required]
    public string BodyHtml { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;
}
