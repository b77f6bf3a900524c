/*
 * Entity for one named contact with a required phone number. Its non-nullable SupplierAccountId
 * ties each contact to exactly one account, on the many side of SupplierAccount.Contacts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SupplierContact
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid ContactId { get; set; }

    public Guid SupplierAccountId { get; set; }
    [ForeignKey("SupplierAccountId")]
    public SupplierAccount SupplierAccount { get; set; } = null!;

    [Required]
    [MaxLength(255)]
    public string ContactName { get; set; } = string.Empty;

    [Required]
    [MaxLength(50)]
    public string ContactNumber { get; set; } = string.Empty;
}
