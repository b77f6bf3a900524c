using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services;

public partial class LegacyFirebirdImportService
{
    /// <summary>
    /// Re-creates the legacy open-item settlements (DEBOI/CREOI) in range as allocations: the
    /// control line of TRAN_NO (receipt, payment or credit note) settles the control line of
    /// REF_NO. Allocations snapshotted before the old opening balances were removed are then linked
    /// again to the rebuilt line with the same journal reference. Each amount is capped at what is
    /// still unallocated on both lines. Returns the number of allocations made.
    /// </summary>
    private async Task<int> ApplyOpenItemAllocationsAsync(
        FbDataset data, int startPeriod, int endPeriod, DateTime toDate,
        Guid debtorsControlId, Guid creditorsControlId,
        Dictionary<string, JournalLine> customerLineByTranNo,
        Dictionary<string, JournalLine> supplierLineByTranNo,
        List<SavedPostImportAllocation> savedAllocations)
    {
        int applied = 0;

        void Allocate(JournalLine source, JournalLine target, decimal amount, DateTime date, bool isCustomer)
        {
            decimal sourceFree = (isCustomer ? source.Credit : source.Debit) - source.AllocatedAmount;
            decimal targetFree = (isCustomer ? target.Debit : target.Credit) - target.AllocatedAmount;
            decimal allocated = Math.Round(Math.Min(amount, Math.Min(sourceFree, targetFree)), 2);
            if (allocated < 0.005m) return;

            _db.SubLedgerAllocations.Add(new SubLedgerAllocation
            {
                AllocationId = Guid.NewGuid(),
                SourceLineId = source.JournalLineId,
                TargetLineId = target.JournalLineId,
                Amount = allocated,
                CustomerAccountId = isCustomer ? target.CustomerAccountId : null,
                SupplierAccountId = isCustomer ? null : target.SupplierAccountId,
                DateAllocated = date > toDate ? toDate : date
            });
            source.AllocatedAmount += allocated;
            target.AllocatedAmount += allocated;
            applied++;
        }

        foreach (var (items, lines, isCustomer) in new[] { (data.DebtorOpenItems, customerLineByTranNo, true), (data.CreditorOpenItems, supplierLineByTranNo, false) })
        {
            foreach (var oi in items.Where(o => o.Period >= startPeriod && o.Period <= endPeriod))
            {
                if (!lines.TryGetValue(oi.TranNo, out var source) || !lines.TryGetValue(oi.RefNo, out var target) || source == target) continue;
                Allocate(source, target, Math.Max(oi.Debit, oi.Credit), oi.Date, isCustomer);
            }
        }

        foreach (var saved in savedAllocations)
        {
            bool isCustomer = saved.CustomerAccountId.HasValue;
            var controlId = isCustomer ? debtorsControlId : creditorsControlId;
            var rebuilt = await _db.JournalLines.FirstOrDefaultAsync(l => l.AccountId == controlId && l.Journal.Reference == saved.OriginalObReference
                && l.CustomerAccountId == saved.CustomerAccountId && l.SupplierAccountId == saved.SupplierAccountId);
            var surviving = await _db.JournalLines.FindAsync(saved.SurvivingLineId);
            if (rebuilt == null || surviving == null) continue;
            Allocate(saved.SurvivingLineIsSource ? surviving : rebuilt, saved.SurvivingLineIsSource ? rebuilt : surviving, saved.Amount, saved.DateAllocated, isCustomer);
        }

        await _db.SaveChangesAsync();
        return applied;
    }
}
