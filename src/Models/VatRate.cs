/*
 * Entity for a named VAT percentage valid from StartDate to an optional EndDate. The invoice
 * scanner picks the rate above zero with the latest start date that covers the document date.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class VatRate
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid VatRateId { get; set; }

    public DateTime? EndDate { get; set; }

    [Required]
    [MaxLength(100)]
    public string Name { get; set; } = string.Empty;

    [Column(TypeName = "decimal(5,2)")]
    public decimal Percentage { get; set; }

    public DateTime StartDate { get; set; }
}
