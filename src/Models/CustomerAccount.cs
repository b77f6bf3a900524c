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

    public Guid CustomerGroupId { get; set; }
    [ForeignKey("CustomerGroupId")]
    public CustomerGroup CustomerGroup { get; set; } = null!;

    [Required]
    [MaxLength(255)]
    public string CustomerName { get; set; } = string.Empty;

    public Guid? DefaultCurrencyId { get; set; }
    [ForeignKey("DefaultCurrencyId")]
    public Currency? DefaultCurrency { get; set; }

    public bool IsSuspended { get; set; }

    [MaxLength(100)]
    public string? RegistrationNumber { get; set; }

    public int Terms { get; set; }

    [MaxLength(100)]
    public string? VatNumber { get; set; }

    public string? SalesTerritory { get; set; }

    public Guid? SalespersonId { get; set; }
}
