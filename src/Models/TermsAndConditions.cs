/*
 * Entity holding a block of terms text for a sales document type. Nothing here stops two rows
 * sharing a TransactionType.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class TermsAndConditions
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid TermsId { get; set; }

    [Required]
    public SalesDocumentType TransactionType { get; set; }

    [Required]
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Set at construction in UTC; this class does not refresh it on edits.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
