/*
 * Recomputes the allocated amount of each journal line on the debtors or creditors control account
 * by summing every allocation record that names the line as source or target. It logs a warning
 * when that sum exceeds the line's debit or credit, overwrites stored amounts that differ, saves
 * once and returns how many lines changed.
 */
namespace Talnomex.Backend.Services.Logistics;

using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;

public partial class LogisticsImportService
{
    /// <summary>
    /// Re-derives every control account subledger's AllocatedAmount from the
    /// authoritative SubLedgerAllocation records.
    /// Safe to re-run.
    /// </summary>
    public async Task<int> RebuildAllocationsAsync(
        ChartOfAccount? debtorsAcc, ChartOfAccount? creditorsAcc, List<string> logs, CancellationToken cancellationToken)
    {
        var controlIds = new[] { debtorsAcc?.AccountId, creditorsAcc?.AccountId }
            .Where(id => id.HasValue).Select(id => id!.Value).ToList();
        // With neither account given, nothing is queried or saved and zero is returned.
        if (controlIds.Count == 0) return 0;

        var totals = (await _context.SubLedgerAllocations
            .AsNoTracking()
            .Select(a => new { a.SourceLineId, a.TargetLineId, a.Amount })
            .ToListAsync(cancellationToken))
            .ToList()
            .SelectMany(a => new[] { (Line: a.SourceLineId, a.Amount), (Line: a.TargetLineId, a.Amount) })
            .GroupBy(x => x.Line)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        var lines = await _context.JournalLines
            .Include(l => l.Journal)
            .Where(l => controlIds.Contains(l.AccountId))
            .ToListAsync(cancellationToken);

        var fixedCount = 0;
        foreach (var line in lines)
        {
            // Lines without allocation records get zero.
            var allocated = totals.GetValueOrDefault(line.JournalLineId);
            var original = line.Debit > 0 ? line.Debit : line.Credit;
            if (allocated > original + 0.01m)
                logs.Add($"WARNING: Line on {line.Journal?.Reference} is over-allocated ({allocated:N2} allocated vs {original:N2}). Please review allocations manually.");

            // Differences of half a cent or less are left unchanged.
            if (Math.Abs(line.AllocatedAmount - allocated) > 0.005m)
            {
                logs.Add($"Corrected allocated amount on {line.Journal?.Reference}: {line.AllocatedAmount:N2} -> {allocated:N2}.");
                line.AllocatedAmount = allocated;
                fixedCount++;
            }
        }

        await _context.SaveChangesAsync(cancellationToken);
        logs.Add($"Allocated amounts rebuilt from allocation records: {fixedCount} control lines corrected.");
        return fixedCount;
    }
}
