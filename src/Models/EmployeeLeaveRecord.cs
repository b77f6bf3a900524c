/*
 * Stores one leave entry for a payroll employee as an Entity Framework entity, with its date
 * range, days taken, leave type, half-day details, handover notes, attachment link and approval
 * outcome. DateCaptured is set to the current UTC time when the object is created, not when it is
 * saved.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class EmployeeLeaveRecord
    {
        /// <summary>
        /// The database generates this key when the row is inserted.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid LeaveId { get; set; }

        [Required]
        public Guid PayrollEmployeeId { get; set; }
        /// <summary>
        /// This navigation is matched to PayrollEmployeeId by convention, since it has no
        /// ForeignKey attribute.
        /// </summary>
        public PayrollEmployee? PayrollEmployee { get; set; }

        [Required]
        public DateTime StartDate { get; set; }

        [Required]
        public DateTime EndDate { get; set; }

        /// <summary>
        /// DaysTaken is a decimal, so it can hold fractions such as 0.5. Nothing here derives it
        /// from StartDate and EndDate or checks it against them.
        /// </summary>
        [Required]
        public decimal DaysTaken { get; set; }

        [Required]
        [MaxLength(50)]
        public string LeaveType { get; set; } = "Annual";

        [MaxLength(500)]
        public string? Comment { get; set; }

        // ── Half-day support ──────────────────────────────────────────────────
        public bool IsHalfDay { get; set; } = false;

        /// <summary>
        /// This is free text of up to 10 characters. Nothing here limits it to AM or PM, or
        /// requires it when IsHalfDay is true.
        /// </summary>
        [MaxLength(10)]
        public string? HalfDayPeriod { get; set; } // "AM" or "PM"

        // ── Contact & handover ────────────────────────────────────────────────
        [MaxLength(100)]
        public string? ContactDuringLeave { get; set; }

        [MaxLength(500)]
        public string? HandoverNotes { get; set; }

        // ── Attachment ────────────────────────────────────────────────────────
        [MaxLength(500)]
        public string? AttachmentUrl { get; set; }

        // ── Manager approval ──────────────────────────────────────────────────
        /// <summary>
        /// Status: "Pending" | "Approved" | "Rejected"
        /// </summary>
        [MaxLength(30)]
        public string Status { get; set; } = "Approved";

        /// <summary>
        /// These stay null until someone acts on the record. Status defaults to Approved, so a
        /// record saved without an explicit status counts as approved.
        /// </summary>
        public Guid? ActionedByEmployeeId { get; set; }
        public DateTime? ActionedDate { get; set; }

        [MaxLength(500)]
        public string? ManagerComment { get; set; }

        // ── Audit ─────────────────────────────────────────────────────────────
        public DateTime DateCaptured { get; set; } = DateTime.UtcNow;
    }
}
