/*
 * Entity for a creditor. It holds contact and registration details, credit limit, payment terms
 * and balances, and optional links to a group, a currency, a ledger account and a default expense
 * account. It also carries withholding tax settings, bank details, and collections of e-mail
 * addresses and contacts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class SupplierAccount
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid SupplierAccountId { get; set; }

    public string? AddressInformation { get; set; }

    [MaxLength(50)]
    public string? TelephoneNumber { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal CreditLimit { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal CurrentBalance { get; set; }

    /// <summary>
    /// Balance in the account's own currency; the accounts list overwrites it from the posted
    /// creditors-control lines for foreign-currency suppliers.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal ForeignCurrentBalance { get; set; }

    /// <summary>
    /// The invoice scanner falls back to this currency when a scanned document shows no known
    /// currency code.
    /// </summary>
    public Guid? DefaultCurrencyId { get; set; }
    [ForeignKey("DefaultCurrencyId")]
    public Currency? DefaultCurrency { get; set; }

    /// <summary>
    /// Account-specific ledger account, if any.
    /// </summary>
    public Guid? GLAccountId { get; set; }
    [ForeignKey("GLAccountId")]
    public ChartOfAccount? GLAccount { get; set; }

    public bool IsSuspended { get; set; }

    [MaxLength(100)]
    public string? RegistrationNumber { get; set; }

    /// <summary>
    /// Optional: accounts are created and updated with or without a group.
    /// </summary>
    public Guid? SupplierGroupId { get; set; }
    [ForeignKey("SupplierGroupId")]
    public SupplierGroup? SupplierGroup { get; set; }

    [Required]
    [MaxLength(255)]
    public string SupplierName { get; set; } = string.Empty;

    /// <summary>
    /// Payment terms as a whole number of days. When a scanned document prints no due date and this
    /// is above zero, the scanner adds it to the document date.
    /// </summary>
    public int Terms { get; set; }

    /// <summary>
    /// The invoice scanner strips every non-digit from this value and compares the result with
    /// ten-digit numbers starting with 4 found in the document text.
    /// </summary>
    [MaxLength(100)]
    public string? VatNumber { get; set; }

    public bool SubjectToWithholdingTax { get; set; }

    /// <summary>
    /// numeric(5,2) holds values up to 999.99 with two decimals.
    /// </summary>
    [Column(TypeName = "numeric(5,2)")]
    public decimal WithholdingTaxRate { get; set; }

    /// <summary>
    /// The invoice scanner's first choice for a scanned document's ledger account. Only when this
    /// is null does the scanner look at the supplier's latest invoice lines.
    /// </summary>
    public Guid? DefaultExpenseAccountId { get; set; }
    [ForeignKey("DefaultExpenseAccountId")]
    public ChartOfAccount? DefaultExpenseAccount { get; set; }

    // Payment details used for the supplier bank export.
    [MaxLength(100)]
    public string? BankName { get; set; }

    [MaxLength(100)]
    public string? BranchName { get; set; }

    [MaxLength(20)]
    public string? BranchCode { get; set; }

    [MaxLength(50)]
    public string? AccountNumber { get; set; }

    [MaxLength(50)]
    public string? AccountType { get; set; }

    [MaxLength(100)]
    public string? AccountHolderName { get; set; }

    /// <summary>
    /// Initialised to empty lists, so contacts and addresses can be added to a new account without
    /// a null check.
    /// </summary>
    public ICollection<SupplierEmail> Emails { get; set; } = new List<SupplierEmail>();

    public ICollection<SupplierContact> Contacts { get; set; } = new List<SupplierContact>();
}
