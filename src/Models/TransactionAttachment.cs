/*
 * Entity recording a stored file's name, type and path, linked through three optional foreign keys
 * to a journal entry, customer transaction or supplier transaction. Nothing in the model requires
 * exactly one link, so an attachment can reference several or none.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class TransactionAttachment
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid AttachmentId { get; set; }

    public Guid? JournalEntryId { get; set; }
    [ForeignKey("JournalEntryId")]
    public JournalEntry? JournalEntry { get; set; }

    public Guid? CustomerTransactionId { get; set; }
    [ForeignKey("CustomerTransactionId")]
    public CustomerTransaction? CustomerTransaction { get; set; }

    public Guid? SupplierTransactionId { get; set; }
    [ForeignKey("SupplierTransactionId")]
    public SupplierTransaction? SupplierTransaction { get; set; }

    [Required]
    [MaxLength(255)]
    public string FileName { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string FileType { get; set; } = string.Empty;

    /// <summary>
    /// Holds a path of up to 512 characters, not the file bytes.
    /// </summary>
    [Required]
    [MaxLength(512)]
    public string FilePath { get; set; } = string.Empty;

    public DateTime UploadedAt { get; set; } = DateTime.UtcNow;
}
