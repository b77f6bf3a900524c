/*
 * Audit record of one action on a row of some table: the table name, the row key as text, an
 * optional user id, and old and new values as free text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class AuditLog
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid LogId { get; set; }

    public Guid? UserId { get; set; }

    [Required]
    [MaxLength(100)]
    public string TableName { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string RecordId { get; set; } = string.Empty;

    [Required]
    [MaxLength(50)]
    public string Action { get; set; } = string.Empty;

    public string? OldValues { get; set; }

    public string? NewValues { get; set; }

    /// <summary>
    /// Defaults to the UTC time of creation.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
