using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class EmployeePortalUser
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid EmployeePortalUserId { get; set; }

        /// <summary>
        /// Each portal login belongs to one payroll employee through this key.
        /// </summary>
        [Required]
        public Guid PayrollEmployeeId { get; set; }

        [ForeignKey("PayrollEmployeeId")]
        public PayrollEmployee? PayrollEmployee { get; set; }

        /// <summary>
        /// The employee's email address — used as their portal login.
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string EmailAddress { get; set; } = string.Empty;

        /// <summary>
        /// BCrypt-hashed password.
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string PasswordHash { get; set; } = string.Empty;

        /// <summary>Soft-disable the portal account without deleting it.</summary>
        public bool IsSuspended { get; set; } = false;

        /// <summary>Token emailed for self-service password reset.</summary>
        [MaxLength(255)]
        public string? ResetToken { get; set; }

        /// <summary>
        /// Expiry for ResetToken; a token is usable only while both values are set and this time is
        /// still ahead.
        /// </summary>
        public DateTime? TokenExpiry { get; set; }

        /// <summary>Optional profile picture URL.</summary>
        [MaxLength(500)]
        public string? AvatarUrl { get; set; }

        /// <summary>Timestamp of last successful login.</summary>
        public DateTime? LastLoginAt { get; set; }

        /// <summary>
        /// Default set in UTC when the object is created.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
