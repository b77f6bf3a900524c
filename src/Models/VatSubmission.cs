/*
 * Entity for one VAT return period: start and end dates, a required name, the submission time, and
 * total input and output VAT as decimal(18,2). A flag marks it as finalised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class VatSubmission
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid SubmissionId { get; set; }

    public DateTime EndDate { get; set; }

    public bool IsFinalized { get; set; }

    public DateTime StartDate { get; set; }

    [Required]
    [MaxLength(200)]
    public string SubmissionName { get; set; } = string.Empty;

    public DateTime SubmittedAt { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalInputVat { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalOutputVat { get; set; }
}
