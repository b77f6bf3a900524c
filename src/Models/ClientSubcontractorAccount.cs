/*
 * Pairs one customer account, as the client, with one supplier account, as the subcontractor, and
 * holds diesel and maintenance balances between them at two decimals plus free-text notes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class ClientSubcontractorAccount
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid AccountId { get; set; }

    public Guid CustomerAccountId { get; set; }
    [ForeignKey("CustomerAccountId")]
    public CustomerAccount Client { get; set; } = null!;

    [Column(TypeName = "decimal(18,2)")]
    public decimal DieselBalance { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal MaintenanceBalance { get; set; }

    public string? Notes { get; set; }

    public Guid SupplierAccountId { get; set; }
    [ForeignKey("SupplierAccountId")]
    public SupplierAccount Subcontractor { get; set; } = null!;
}
