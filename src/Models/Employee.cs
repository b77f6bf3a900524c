/*
 * Maps an employee row for Entity Framework. The data annotations set the generated key, the
 * column lengths, the required names and ID number, and a two-decimal money column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class Employee
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid EmployeeId { get; set; }

    [MaxLength(50)]
    public string? AccountNumber { get; set; }

    [MaxLength(100)]
    public string? BankName { get; set; }

    /// <summary>
    /// Kept with two decimal places, so any finer part of a salary is lost on save.
    /// </summary>
    [Column(TypeName = "decimal(18, 2)")]
    public decimal BasicSalary { get; set; }

    [MaxLength(20)]
    public string? BranchCode { get; set; }

    public DateTime EmploymentDate { get; set; }

    [Required]
    [MaxLength(100)]
    public string FirstName { get; set; } = string.Empty;

    /// <summary>
    /// Capped at 13 characters. Under [Required] with default settings an empty string fails
    /// validation, so the string.Empty default has to be replaced before a validated save.
    /// </summary>
    [Required]
    [MaxLength(13)]
    public string IdNumber { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string LastName { get; set; } = string.Empty;

    [MaxLength(20)]
    public string? TaxNumber { get; set; }

    [MaxLength(100)]
    public string? JobTitle { get; set; }
}
