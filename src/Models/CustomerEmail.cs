/*
 * Keeps one email address for a customer account, which can own several of these through its
 * Emails collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class CustomerEmail
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid EmailId { get; set; }

    public Guid CustomerAccountId { get; set; }
    [ForeignKey("CustomerAccountId")]
    public CustomerAccount CustomerAccount { get; set; } = null!;

    [Required]
    [MaxLength(255)]
    public string EmailAddress { get; set; } = string.Empty;
}
