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

    [Column(TypeName = "decimal(18,2)")]
    public decimal CreditLimit { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal CurrentBalance { get; set; }

    public Guid? DefaultCurrencyId { get; set; }
    [ForeignKey("DefaultCurrencyId")]
    public Currency? DefaultCurrency { get; set; }

    public bool IsSuspended { get; set; }

    [MaxLength(100)]
    public string? RegistrationNumber { get; set; }

    public Guid SupplierGroupId { get; set; }
    [ForeignKey("SupplierGroupId")]
    public SupplierGroup SupplierGroup { get; set; } = null!;

    [Required]
    [MaxLength(255)]
    public string SupplierName { get; set; } = string.Empty;

    public int Terms { get; set; }

    [MaxLength(100)]
    public string? VatNumber { get; set; }

    public bool SubjectToWithholdingTax { get; set; }

    [Column(TypeName = "numeric(5,2)")]
    public decimal WithholdingTaxRate { get; set; }

    public Guid? DefaultExpenseAccountId { get; set; }
}
