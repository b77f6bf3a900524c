using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class CustomerAccount
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid CustomerAccountId { get; set; }

    public string? AddressInformation { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal CreditLimit { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal CurrentBalance { get; set; }

    /// <summary>
    /// Balance in the account's own currency; the accounts list overwrites it from the posted
    /// debtors-control lines for foreign-currency customers.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal ForeignCurrentBalance { get; set; }

    /// <summary>
    /// Optional: accounts are created and updated with or without a group.
    /// </summary>
    public Guid? CustomerGroupId { get; set; }
    [ForeignKey("CustomerGroupId")]
    public CustomerGroup? CustomerGroup { get; set; }

    [Required]
    [MaxLength(255)]
    public string CustomerName { get; set; } = string.Empty;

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

    public bool IsActive { get; set; } = true;

    [MaxLength(100)]
    public string? RegistrationNumber { get; set; }

    public int Terms { get; set; }

    [MaxLength(100)]
    public string? VatNumber { get; set; }

    [MaxLength(100)]
    public string? SalesTerritory { get; set; }

    public Guid? SalespersonId { get; set; }
    [ForeignKey("SalespersonId")]
    public Employee? Salesperson { get; set; }

    // Fleet fuel and maintenance billing settings.
    public bool AllowDiesel { get; set; }

    public int FuelPriceTier { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal FuelMarkupAmount { get; set; }

    public bool AllowMaintenance { get; set; }

    public int MaintenancePriceTier { get; set; }

    public ICollection<CustomerEmail> Emails { get; set; } = new List<CustomerEmail>();

    public ICollection<CustomerContact> Contacts { get; set; } = new List<CustomerContact>();
}
