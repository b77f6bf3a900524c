/*
 * Entity for one required e-mail address of up to 255 characters. SupplierAccountId is
 * non-nullable, so each address belongs to exactly one supplier account.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SupplierEmail
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid EmailId { get; set; }

    [Required]
    [MaxLength(255)]
    public string EmailAddress { get; set; } = string.Empty;

    public Guid SupplierAccountId { get; set; }
    [ForeignKey("SupplierAccountId")]
    public SupplierAccount SupplierAccount { get; set; } = null!;
}
