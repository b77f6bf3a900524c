/*
 * Exposes authenticated HTTP endpoints to list, create, rename or reorder, toggle suspension of,
 * and delete customer groups stored in the injected CompanyDbContext. Each action reads or changes
 * the CustomerGroups set and saves at once, so no state is kept between requests. Create and
 * update share one DTO, but update ignores its GroupCode, leaving a group's code fixed after
 * creation. Delete is refused while any customer account still points at the group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class CustomerGroupsController : ControllerBase
{
    private readonly CompanyDbContext _context;

    public CustomerGroupsController(CompanyDbContext context)
    {
        _context = context;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<CustomerGroup>>> GetCustomerGroups()
    {
        // Groups with equal SortOrder fall back to alphabetical order by name.
        return await _context.CustomerGroups
            .OrderBy(g => g.SortOrder)
            .ThenBy(g => g.GroupName)
            .ToListAsync();
    }

    [HttpPost]
    public async Task<ActionResult<CustomerGroup>> CreateCustomerGroup([FromBody] CreateCustomerGroupDto dto)
    {
        // Check for duplicate Code
        var exists = await _context.CustomerGroups.AnyAsync(g => g.GroupCode == dto.GroupCode);
        if (exists)
        {
            return BadRequest($"Customer Group Code '{dto.GroupCode}' already exists.");
        }

        // Determine sort order if not provided
        var sortOrder = dto.SortOrder ?? (await _context.CustomerGroups.MaxAsync(g => (int?)g.SortOrder) ?? 0) + 1;

        // New groups always start unsuspended, whatever the caller sends.
        var group = new CustomerGroup
        {
            GroupCode = dto.GroupCode,
            GroupName = dto.GroupName,
            SortOrder = sortOrder,
            IsSuspended = false
        };

        _context.CustomerGroups.Add(group);
        await _context.SaveChangesAsync();

        return Ok(group);
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateCustomerGroup(Guid id, [FromBody] CreateCustomerGroupDto dto)
    {
        var group = await _context.CustomerGroups.FindAsync(id);
        if (group == null) return NotFound("Customer Group not found.");
        
        // GroupName is always overwritten, so a body that omits it sets the DTO default of an
        // empty string; SortOrder changes only when supplied.
        group.GroupName = dto.GroupName;
        if (dto.SortOrder.HasValue) group.SortOrder = dto.SortOrder.Value;

        await _context.SaveChangesAsync();
        return NoContent();
    }

    [HttpPut("{id}/suspend")]
    public async Task<IActionResult> ToggleSuspendCustomerGroup(Guid id)
    {
        var group = await _context.CustomerGroups.FindAsync(id);
        if (group == null) return NotFound("Customer Group not found.");

        // Each call flips the flag, so two calls in a row restore the original state.
        group.IsSuspended = !group.IsSuspended;
        await _context.SaveChangesAsync();

        var statusStr = group.IsSuspended ? "suspended" : "unsuspended";
        return Ok(new { message = $"Group {group.GroupCode} {statusStr}.", isSuspended = group.IsSuspended });
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteCustomerGroup(Guid id)
    {
        var group = await _context.CustomerGroups.FindAsync(id);
        if (group == null) return NotFound("Customer Group not found.");

        // Check if any CustomerAccount is using this group
        var inUse = await _context.CustomerAccounts.AnyAsync(a => a.CustomerGroupId == id);
        if (inUse)
        {
            return BadRequest("This group is currently assigned to one or more customer accounts and cannot be deleted.");
        }

        _context.CustomerGroups.Remove(group);
        await _context.SaveChangesAsync();

        return Ok(new { message = $"Group {group.GroupCode} deleted successfully." });
    }

    // --- DTOs ---
    public class CreateCustomerGroupDto
    {
        public string GroupCode { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        /// <summary>
        /// Null means "place after the current highest" on create and "keep the existing value" on
        /// update.
        /// </summary>
        public int? SortOrder { get; set; }
    }
}
