/*
 * Exposes authorized HTTP endpoints for listing, creating, renaming, suspending and deleting
 * supplier groups, each working directly on the injected CompanyDbContext and saving before it
 * responds. Creation rejects a code that is already taken and fills in a sort order when none is
 * given. Deletion is refused while any supplier account still points at the group. Create and
 * update share one request shape.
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

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class SupplierGroupsController : ControllerBase
    {
        private readonly CompanyDbContext _context;

        public SupplierGroupsController(CompanyDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<SupplierGroup>>> GetSupplierGroups()
        {
            // Groups that share a SortOrder come back in alphabetical order by name.
            var groups = await _context.SupplierGroups
                .OrderBy(g => g.SortOrder)
                .ThenBy(g => g.GroupName)
                .ToListAsync();
            return groups;
        }

        [HttpPost]
        public async Task<ActionResult<SupplierGroup>> CreateSupplierGroup([FromBody] CreateSupplierGroupDto dto)
        {
            // The code match is exact, and it is checked before anything is added.
            var exists = await _context.SupplierGroups.AnyAsync(g => g.GroupCode == dto.GroupCode);
            if (exists)
            {
                return BadRequest($"Supplier Group Code '{dto.GroupCode}' already exists.");
            }

            // A supplied SortOrder is used as is. Otherwise the highest existing value plus one is
            // used, so a maximum of 4 gives 5. The int? cast makes MaxAsync return null on an
            // empty table, which gives 0 + 1 = 1.
            var maxSortOrder = dto.SortOrder ?? (await _context.SupplierGroups.MaxAsync(g => (int?)g.SortOrder) ?? 0) + 1;

            var group = new SupplierGroup
            {
                GroupCode = dto.GroupCode,
                GroupName = dto.GroupName,
                SortOrder = maxSortOrder,
                IsSuspended = false
            };

            _context.SupplierGroups.Add(group);
            await _context.SaveChangesAsync();

            return Ok(group);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateSupplierGroup(Guid id, [FromBody] CreateSupplierGroupDto dto)
        {
            var group = await _context.SupplierGroups.FindAsync(id);
            if (group == null) return NotFound("Supplier Group not found.");

            // GroupCode in the body is ignored, so the code stays fixed after creation. The name
            // is always overwritten, even with an empty string.
            group.GroupName = dto.GroupName;
            // A null SortOrder keeps the current position.
            if (dto.SortOrder.HasValue)
            {
                group.SortOrder = dto.SortOrder.Value;
            }

            await _context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPut("{id}/suspend")]
        public async Task<IActionResult> ToggleSuspendSupplierGroup(Guid id)
        {
            var group = await _context.SupplierGroups.FindAsync(id);
            if (group == null) return NotFound("Supplier Group not found.");

            // Each call flips the flag, so two calls in a row restore the original state.
            group.IsSuspended = !group.IsSuspended;
            await _context.SaveChangesAsync();

            var status = group.IsSuspended ? "suspended" : "unsuspended";
            return Ok(new { message = $"Group {group.GroupCode} {status}.", isSuspended = group.IsSuspended });
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteSupplierGroup(Guid id)
        {
            var group = await _context.SupplierGroups.FindAsync(id);
            if (group == null) return NotFound("Supplier Group not found.");

            // The group is only removed if no supplier account references it.
            var isUsed = await _context.SupplierAccounts.AnyAsync(a => a.SupplierGroupId == id);
            if (isUsed)
            {
                return BadRequest("This group is currently assigned to one or more supplier accounts and cannot be deleted.");
            }

            _context.SupplierGroups.Remove(group);
            await _context.SaveChangesAsync();
            return Ok(new { message = $"Group {group.GroupCode} deleted successfully." });
        }

        /// <summary>
        /// A null SortOrder means "assign next" on create and "leave unchanged" on update.
        /// </summary>
        public class CreateSupplierGroupDto
        {
            public string GroupCode { get; set; } = string.Empty;
            public string GroupName { get; set; } = string.Empty;
            public int? SortOrder { get; set; }
        }
    }
}
