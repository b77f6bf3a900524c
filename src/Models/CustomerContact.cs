/*
 * Keeps one named contact with a phone number for a customer account; both fields are required and
 * the contact belongs to a single account through CustomerAccountId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class CustomerContact
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid ContactId { get; set; }

    public Guid CustomerAccountId { get; set; }
    [ForeignKey("CustomerAccountId")]
    public CustomerAccount CustomerAccount { get; set; } = null!;

    [Required]
    [MaxLength(255)]
    public string ContactName { get; set; } = string.Empty;

    [Required]
    [MaxLength(50)]
    public string ContactNumber { get; set; } = string.Empty;
}
