/*
 * Entity for a stock location with a required name, optional location text and an active flag that
 * starts true.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models;

public class Warehouse
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid WarehouseId { get; set; }

    [Required]
    [MaxLength(100)]
    public string WarehouseName { get; set; } = string.Empty;

    public string? Location { get; set; }

    public bool IsActive { get; set; } = true;
}
