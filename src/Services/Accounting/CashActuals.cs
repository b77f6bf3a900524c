using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Services.Accounting;

public static class CashActuals
{
    public sealed class Result
    {
        public Dictionary<string, decimal> Buckets { get; } = CashBuckets.Empty();
        public Dictionary<string, int> TransactionCounts { get; } = [];
        public int JournalCount { get; set; }
        public decimal NetMovement => Buckets.Values.Sum();
    }

    /// <summary>
    /// Cash movement for a period, as the SUM of journal-line debits/credits classified with a
    /// classifier. A posted journal touching a liquid account counts when it belongs to
    /// <paramref name="periodId"/> or when its date falls between <paramref name="from"/> and
    /// <paramref name="to"/> (inclusive).
    /// </summary>
    public static async Task<Result> LoadAsync(
        CompanyDbContext context,
        CashMovementClassifier classifier,
        DateTime from,
        DateTime to,
        Guid? periodId = null)
    {
        var liquid = classifier.LiquidAccountIds.ToList();
        // Moves the end bound to the last tick of the "to" day, so journals stamped later that day
        // still count; e.g. 31 Mar becomes 31 Mar 23:59:59.9999999.
        var toInclusive = to.Date.AddDays(1).AddTicks(-1);

        var journalIds = await context.JournalLines.AsNoTracking()
            .Where(l => liquid.Contains(l.AccountId)
                        && l.Journal != null && l.Journal.IsPosted
                        && (periodId != null && l.Journal.FinancialPeriodId == periodId
                            || l.Journal.JournalDate >= from.Date
                               && l.Journal.JournalDate <= toInclusive))
            .Select(l => l.JournalId)
            .Distinct()
            .ToListAsync();

        // JournalCount counts distinct journals, even those whose lines yield no bucket.
        var result = new Result { JournalCount = journalIds.Count };
        if (journalIds.Count == 0)
            return result;

        var lines = new List<Models.JournalLine>();
        // Ids are fetched in batches of 500 to keep the Contains list small in each SQL IN clause.
        foreach (var chunk in journalIds.Chunk(500))
        {
            var ids = chunk.ToList();
            lines.AddRange(await context.JournalLines.AsNoTracking()
                .Include(l => l.Journal)
                .Where(l => ids.Contains(l.JournalId))
                .ToListAsync());
        }

        // Each journal is classified as a whole, using all of its lines (including non-liquid
        // ones), so one journal can feed several buckets.
        foreach (var group in lines.GroupBy(l => l.JournalId))
        {
            foreach (var (key, value) in classifier.ClassifyJournal(group.ToList()))
            {
                result.Buckets[key] = result.Buckets.GetValueOrDefault(key) + value;
                // Counts journals per bucket, not lines: a journal adds one to each key the
                // classifier returns for it.
                result.TransactionCounts[key] = result.TransactionCounts.GetValueOrDefault(key) + 1;
            }
        }

        // Rounding happens only after all journals are summed, so per-journal rounding errors
        // don't build up.
        foreach (var key in result.Buckets.Keys.ToList())
            result.Buckets[key] = Math.Round(result.Buckets[key], 2);

        return result;
    }

    /// <summary>
    /// Closing balance of every classifier-liquid account: the Dr−Cr sum of all posted journal
    /// lines dated on or before <paramref name="asOfInclusive"/>. Keyed by account id.
    /// </summary>
    public static async Task<Dictionary<Guid, decimal>> BalancesAsync(CompanyDbContext context, CashMovementClassifier classifier, DateTime asOfInclusive)
    {
        var liquid = classifier.LiquidAccountIds.ToList();
        // Uses a strict "<" against the next midnight, so every time on the as-of day is included.
        var cutoff = asOfInclusive.Date.AddDays(1);

        var rows = await context.JournalLines.AsNoTracking()
            .Where(l => liquid.Contains(l.AccountId)
                        && l.Journal != null && l.Journal.IsPosted
                        && l.Journal.JournalDate < cutoff)
            .GroupBy(l => l.AccountId)
            .Select(g => new { Key = g.Key, Bal = g.Sum(x => x.Debit - x.Credit) })
            .ToListAsync();

        // Every liquid account appears, at 0 when it has no qualifying lines.
        var result = liquid.ToDictionary(id => id, _ => 0m);
        foreach (var row in rows)
            result[row.Key] = Math.Round(row.Bal, 2);
        return result;
    }
}
