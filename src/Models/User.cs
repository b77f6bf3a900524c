/*
 * Entity for a login account with an email address, a full name, a password hash, a suspension
 * flag, an optional reset token with expiry, an optional avatar link and a permission collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class User
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid UserId { get; set; }

    [Required]
    [MaxLength(255)]
    public string EmailAddress { get; set; } = string.Empty;

    [Required]
    [MaxLength(255)]
    public string FullName { get; set; } = string.Empty;

    [Required]
    [MaxLength(255)]
    public string PasswordHash { get; set; } = string.Empty;

    public bool IsSuspended { get; set; } = false;

    [MaxLength(255)]
    public string? ResetToken { get; set; }

    /// <summary>
    /// Nullable alongside ResetToken; the model itself does not check the expiry.
    /// </summary>
    public DateTime? TokenExpiry { get; set; }

    [MaxLength(500)]
    public string? AvatarUrl { get; set; }

    public ICollection<UserPermission> UserPermissions { get; set; } = new List<UserPermission>();
}
