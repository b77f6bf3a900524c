/*
 * Holds a customer portal login identified by a generated Guid and a required email address of up
 * to 255 characters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

/// <summary>
/// Customer portal login; EmailAddress is unique (CompanyDbContext).
/// </summary>
public class CustomerPortalUser
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid CustomerPortalUserId { get; set; }

    [Required]
    [MaxLength(255)]
    public string EmailAddress { get; set; } = string.Empty;
}
