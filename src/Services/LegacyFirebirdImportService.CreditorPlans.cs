/*
 * Builds, for each supplier, a plan of opening-balance lines that rebuilds the subledger balance
 * built up before the import cutoff. Pre-cutoff transactions, apart from types DI and CO, are
 * grouped by supplier code and netted as credit minus debit. A credit balance is broken into one
 * line per invoice still open at the cutoff, plus a balancing line. A debit balance becomes a
 * single brought-forward line. Only plans are returned.
 */
using BCrypt.Net;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Microsoft.EntityFrameworkCore;
using FirebirdSql.Data.FirebirdClient;
namespace Talnomex.Backend.Services;
/// <summary>
/// Legacy Firebird import service.
/// Reads directly from .fdb files via FirebirdClient NuGet package.
/// </summary>
public partial class LegacyFirebirdImportService
{
    /// <summary>
    /// Pre-import assessment: for each supplier, computes the net balance of the subledger
    /// transactions before the import start. Open invoices are carried forward as opening
    /// balance lines; any remaining difference becomes a single brought-forward line.
    /// </summary>
    private static List<PreImportPartyPlan> ComputePreImportCreditorPlans(
        FbDataset fbData,
        int startPeriod,
        DateTime fromDate)
    {
        var plans = new List<PreImportPartyPlan>();
        // Brought-forward lines are dated the day before the import start, so they fall before
        // every imported row.
        var adjustmentDate = fromDate.AddDays(-1);
        // Open items on or after the cutoff are totalled per reference, ignoring case; Math.Max
        // takes whichever side holds the amount, so debit 0 and credit 120 gives 120.
        var openItemCutoffByRef = fbData.CreditorOpenItems
            .Where(o => !IsRowBeforeCutoff(o.Period, o.Date, startPeriod, fromDate))
            .GroupBy(o => o.RefNo, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(x => Math.Max(x.Debit, x.Credit)),
                StringComparer.OrdinalIgnoreCase);

        // Grouping ignores case, so supplier codes differing only in letter case share one plan.
        var creditorsWithTrans = fbData.CreditorTrans
            .Where(t => !string.Equals(t.TranType, "DI", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(t.TranType, "CO", StringComparison.OrdinalIgnoreCase) &&
                        IsRowBeforeCutoff(t.Period, t.TranDate, startPeriod, fromDate))
            .GroupBy(t => t.Code, StringComparer.OrdinalIgnoreCase);

        foreach (var group in creditorsWithTrans)
        {
            var code = group.Key;
            // A positive net means a credit balance owed to the supplier.
            var netBalance = group.Sum(t => t.Credit - t.Debit);
            // Balances within half a cent count as zero and produce no plan.
            if (Math.Abs(netBalance) <= 0.005m) continue;

            var lines = new List<PreImportLinePlan>();

            if (netBalance > 0.005m)
            {
                foreach (var t in group
                    .Where(t => (t.Credit - t.Debit) > 0.005m)
                    .OrderBy(t => t.Period)
                    .ThenBy(t => t.TranDate))
                {
                    // An invoice whose completion period is set and falls before the start period
                    // was settled before the cutoff, so it is not carried.
                    if (t.PeriodComp > 0 && t.PeriodComp < startPeriod)
                        continue;

                    var originalAmount = t.Credit - t.Debit;
                    var openItemAmount = openItemCutoffByRef.GetValueOrDefault(t.TranNo);
                    // The carried amount is the remaining balance plus the post-cutoff open item,
                    // capped at the original; original 100, balance 0 and open item 40 give 40.
                    var adjustAmount = Math.Min(originalAmount, t.Balance + openItemAmount);
                    // An invoice completed at or after the start period was still open at the
                    // cutoff, so its full original amount is carried.
                    if (adjustAmount <= 0.005m && t.PeriodComp >= startPeriod)
                        adjustAmount = originalAmount;
                    if (adjustAmount <= 0.005m) continue;

                    lines.Add(new PreImportLinePlan
                    {
                        LegacyTranNo = t.TranNo,
                        Reference = t.TranNo,
                        Date = ClampDateToPeriod(t.TranDate, t.Period),
                        Description = $"Opening Balance (Legacy {t.TranType} {t.TranNo} - {code})",
                        Debit = 0m,
                        Credit = adjustAmount
                    });
                }

                var linesSum = lines.Sum(i => i.Credit - i.Debit);
                // Excess is trimmed from the earliest lines first; lines of 60 and 50 against a
                // net of 80 leave lines of 30 and 50.
                if (linesSum > netBalance + 0.005m)
                {
                    var excess = linesSum - netBalance;
                    foreach (var l in lines)
                    {
                        if (excess <= 0.005m) break;
                        var reduce = Math.Min(l.Credit, excess);
                        l.Credit -= reduce;
                        excess -= reduce;
                    }
                    // Lines trimmed to nothing are dropped before the total is taken again.
                    lines = lines.Where(i => i.Credit > 0.005m).ToList();
                    linesSum = lines.Sum(i => i.Credit - i.Debit);
                }

                // Any amount not covered by invoice lines goes into one line with the OB-SUP
                // reference, so the lines always sum to the net balance.
                var diff = netBalance - linesSum;
                if (Math.Abs(diff) > 0.005m)
                {
                    lines.Add(new PreImportLinePlan
                    {
                        LegacyTranNo = string.Empty,
                        Reference = $"OB-SUP-{code}",
                        Date = adjustmentDate,
                        Description = $"Opening Balance B/F (< {fromDate:yyyy-MM-dd}) - {code}",
                        Debit = diff < 0 ? -diff : 0m,
                        Credit = diff > 0 ? diff : 0m
                    });
                }
            }
            else
            {
                // A debit balance is not split into items; its size is posted as a debit.
                lines.Add(new PreImportLinePlan
                {
                    LegacyTranNo = string.Empty,
                    Reference = $"OB-SUP-{code}",
                    Date = adjustmentDate,
                    Description = $"Opening Debit Balance B/F (< {fromDate:yyyy-MM-dd}) - {code}",
                    Debit = -netBalance,
                    Credit = 0m
                });
            }

            plans.Add(new PreImportPartyPlan
            {
                Code = code,
                NetBalance = netBalance,
                Lines = lines
            });
        }

        return plans;
    }
}
