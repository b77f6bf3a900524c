/*
 * Stores a company's identity, contact, banking and registration details, most as optional strings
 * capped by MaxLength; only CompanyName is required. The address exists twice, as free text in
 * AddressDetails and split into physical unit, complex, street, suburb, city and postal code
 * fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class CompanyInformation
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid CompanyId { get; set; }

    public string? AddressDetails { get; set; }

    /// <summary>
    /// Free text; the structured bank name, branch code and account number live in separate fields
    /// below.
    /// </summary>
    public string? BankingDetails { get; set; }

    [Required]
    [MaxLength(255)]
    public string CompanyName { get; set; } = string.Empty;

    [MaxLength(255)]
    public string? EmailAddress { get; set; }

    public string? LogoPath { get; set; }

    /// <summary>
    /// Registration and reference numbers are kept as strings, so leading zeros and letters
    /// survive.
    /// </summary>
    [MaxLength(50)]
    public string? PayeReference { get; set; }

    [MaxLength(20)]
    public string? PhoneNumber { get; set; }

    [MaxLength(50)]
    public string? RegistrationNo { get; set; }

    [MaxLength(50)]
    public string? SdlReference { get; set; }

    [MaxLength(20)]
    public string? UifCompanyCode { get; set; }

    [MaxLength(50)]
    public string? UifReference { get; set; }

    [MaxLength(50)]
    public string? VatNo { get; set; }

    [MaxLength(100)]
    public string? BankName { get; set; }

    [MaxLength(20)]
    public string? BankBranchCode { get; set; }

    [MaxLength(30)]
    public string? BankAccountNumber { get; set; }

    [MaxLength(255)]
    public string? TradeName { get; set; }

    [MaxLength(20)]
    public string? Sic7Code { get; set; }

    /// <summary>
    /// Contact person's name is split into surname, initials and first names, with a contact number
    /// capped at 20 characters.
    /// </summary>
    [MaxLength(100)]
    public string? ContactSurname { get; set; }

    [MaxLength(20)]
    public string? ContactInitials { get; set; }

    [MaxLength(100)]
    public string? ContactFirstNames { get; set; }

    [MaxLength(20)]
    public string? ContactNumber { get; set; }

    [MaxLength(50)]
    public string? PhysicalUnitNo { get; set; }

    [MaxLength(100)]
    public string? PhysicalComplexName { get; set; }

    [MaxLength(50)]
    public string? PhysicalStreetNo { get; set; }

    [MaxLength(100)]
    public string? PhysicalStreetName { get; set; }

    [MaxLength(100)]
    public string? PhysicalSuburb { get; set; }

    [MaxLength(100)]
    public string? PhysicalCity { get; set; }

    [MaxLength(20)]
    public string? PhysicalPostalCode { get; set; }
}
