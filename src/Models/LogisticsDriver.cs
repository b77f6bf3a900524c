/*
 * Adds licensing and subcontracting details to an existing Employee through the required
 * EmployeeId key. IsSubcontracted and SupplierAccountId are set independently, so nothing here
 * requires a supplier when the flag is true.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class LogisticsDriver
    {
        [Key]
        public Guid LogisticsDriverId { get; set; }

        public Guid EmployeeId { get; set; }
        [ForeignKey("EmployeeId")]
        public Employee Employee { get; set; } = null!;

        [Required]
        [MaxLength(50)]
        public string LicenseNumber { get; set; } = string.Empty;

        [MaxLength(50)]
        public string LicenseCode { get; set; } = string.Empty;

        public DateTime LicenseExpiryDate { get; set; }
        /// <summary>
        /// Nullable, unlike LicenseExpiryDate, so a driver may have no value here.
        /// </summary>
        public DateTime? PdpExpiryDate { get; set; }

        public bool IsSubcontracted { get; set; } = false;
        public Guid? SupplierAccountId { get; set; }
        [ForeignKey("SupplierAccountId")]
        public SupplierAccount? Subcontractor { get; set; }
    }
}
