/*
 * Lookup entity keyed by a code string of up to ten characters. It gives each code a required
 * description and three separate flags: deduction, fringe benefit and income.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SarsIpr5CodeMap
{
    [Key]
    [MaxLength(10)]
    public string SarsCode { get; set; } = string.Empty;

    [Required]
    [MaxLength(255)]
    public string Description { get; set; } = string.Empty;

    public bool IsDeduction { get; set; }

    public bool IsFringeBenefit { get; set; }

    public bool IsIncome { get; set; }
}
