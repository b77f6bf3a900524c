/*
 * Holds three steps of the legacy import. The first rebuilds each debtors- and creditors-control
 * line's allocated amount from all sub-ledger allocations, then overwrites every customer and
 * supplier balance from posted control-account lines and saves once. The second reads, without
 * tracking, the opening-balance journals touching the opening-balance equity account and reports
 * what a re-import would remove. The third is static and needs no database: from legacy debtor
 * transactions before the cutoff, it plans opening-balance lines for each debtor code.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services;

public partial class LegacyFirebirdImportService
{
    private async Task RecalculateAllSubledgerBalancesAsync(Guid debtorsControlId, Guid creditorsControlId)
    {
        // 1. Total allocated per journal line.
        var allocations = await _db.SubLedgerAllocations.AsNoTracking().ToListAsync();
        // Each allocation counts in full against both of its lines, so an allocation of 100 from
        // line A to line B adds 100 to A and 100 to B.
        var allocSums = new Dictionary<Guid, decimal>();
        foreach (var a in allocations)
        {
            // A line that appears in several allocations, on either side, sums all of them.
            allocSums[a.SourceLineId] = allocSums.GetValueOrDefault(a.SourceLineId) + a.Amount;
            allocSums[a.TargetLineId] = allocSums.GetValueOrDefault(a.TargetLineId) + a.Amount;
        }

        // 2. Stamp every control-account line with its matched amount.
        var subledgerLines = await _db.JournalLines
            .Include(l => l.Journal)
            .Where(l => l.AccountId == debtorsControlId || l.AccountId == creditorsControlId)
            .ToListAsync();

        foreach (var l in subledgerLines)
        {
            // A line normally carries only one side, so the larger absolute value is its movement.
            // Capping keeps over-allocation from exceeding it: a 500 debit with 700 allocated is
            // stamped 500.
            var movement = Math.Max(Math.Abs(l.Debit), Math.Abs(l.Credit));
            var matched = Math.Min(movement, allocSums.GetValueOrDefault(l.JournalLineId));
            // These lines were loaded with tracking, so this stamp is persisted by the save at the
            // end.
            l.AllocatedAmount = matched;
        }

        // 3. Recalculate party balances
        var custBalances = subledgerLines
            .Where(l => l.AccountId == debtorsControlId && l.CustomerAccountId != null && l.Journal != null && l.Journal.IsPosted)
            .GroupBy(l => l.CustomerAccountId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Debit - l.Credit));

        // Every customer is overwritten. One with no posted debtors-control lines gets 0, and
        // lines from unposted journals are left out.
        var customers = await _db.CustomerAccounts.ToListAsync();
        foreach (var c in customers)
        {
            c.CurrentBalance = custBalances.GetValueOrDefault(c.CustomerAccountId);
        }

        // Supplier balances are credit minus debit, so an amount owed comes out positive.
        var suppBalances = subledgerLines
            .Where(l => l.AccountId == creditorsControlId && l.SupplierAccountId != null && l.Journal != null && l.Journal.IsPosted)
            .GroupBy(l => l.SupplierAccountId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Credit - l.Debit));

        var suppliers = await _db.SupplierAccounts.ToListAsync();
        foreach (var s in suppliers)
        {
            s.CurrentBalance = suppBalances.GetValueOrDefault(s.SupplierAccountId);
        }

        // One save commits the stamped allocated amounts and both sets of balances together.
        await _db.SaveChangesAsync();
    }

    private async Task<ExistingObSummary> GetExistingOpeningBalanceInfoAsync(Guid? debtorsControlId, Guid? creditorsControlId, Guid? obEquityId, DateTime toDate)
    {
        var info = new ExistingObSummary();
        // With no equity account to search for, the empty summary is returned and the database is
        // not queried.
        if (obEquityId == null) return info;

        var obJournals = await _db.JournalEntries
            .AsNoTracking()
            .Include(j => j.Lines)
            .Where(j => j.JournalDate <= toDate && j.Lines.Any(l => l.AccountId == obEquityId.Value))
            .ToListAsync();

        var removableLineIds = new HashSet<Guid>();

        foreach (var j in obJournals)
        {
            var debtorLines = debtorsControlId == null
                ? new List<JournalLine>()
                : j.Lines.Where(l => l.AccountId == debtorsControlId.Value && l.CustomerAccountId != null).ToList();

            var creditorLines = creditorsControlId == null
                ? new List<JournalLine>()
                : j.Lines.Where(l => l.AccountId == creditorsControlId.Value && l.SupplierAccountId != null).ToList();

            // Debtor lines take precedence. A journal with both debtor and creditor lines counts
            // only as a customer journal, and a journal with neither is counted as preserved.
            if (debtorLines.Count > 0)
            {
                info.CustomerObJournalCount += 1;
                info.CustomerObNetAmount += debtorLines.Sum(l => l.Debit - l.Credit);
                info.RemovableReferences.Add(j.Reference);
                // Every line of the journal is collected, including the equity line, so the
                // allocation count covers the whole journal.
                foreach (var l in j.Lines) removableLineIds.Add(l.JournalLineId);
            }
            else if (creditorLines.Count > 0)
            {
                info.SupplierObJournalCount += 1;
                info.SupplierObNetAmount += creditorLines.Sum(l => l.Credit - l.Debit);
                info.RemovableReferences.Add(j.Reference);
                foreach (var l in j.Lines) removableLineIds.Add(l.JournalLineId);
            }
            else
            {
                info.PreservedBankObJournalCount += 1;
            }
        }

        if (removableLineIds.Count > 0)
        {
            // An allocation counts once if either of its ends is a collected line.
            info.PostImportAllocationsCount = await _db.SubLedgerAllocations.AsNoTracking()
                .CountAsync(a => removableLineIds.Contains(a.SourceLineId) || removableLineIds.Contains(a.TargetLineId));
        }

        return info;
    }

    private static List<PreImportPartyPlan> ComputePreImportDebtorPlans(FbDataset fbData, int startPeriod, DateTime fromDate)
    {
        var plans = new List<PreImportPartyPlan>();
        // Lines standing for the balance brought forward are dated the day before the import range
        // starts.
        var openingBfDate = fromDate.AddDays(-1);

        // Open items on or after the cutoff, keyed case-insensitively by reference, each adding
        // the larger of its credit and debit. They are matched to transaction numbers below.
        var dopDict = fbData.DebtorOpenItems
            .Where(o => !IsRowBeforeCutoff(o.Period, o.Date, startPeriod, fromDate))
            .GroupBy(o => o.RefNo, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => Math.Max(x.Credit, x.Debit)), StringComparer.OrdinalIgnoreCase);

        // Rows of types DQ and DO are excluded, and only rows before the cutoff feed the closing
        // balance.
        var groupedTrans = fbData.DebtorTrans
            .Where(t => !string.Equals(t.TranType, "DQ", StringComparison.OrdinalIgnoreCase) && !string.Equals(t.TranType, "DO", StringComparison.OrdinalIgnoreCase))
            .Where(t => IsRowBeforeCutoff(t.Period, t.TranDate, startPeriod, fromDate))
            .GroupBy(t => t.Code, StringComparer.OrdinalIgnoreCase);

        foreach (var group in groupedTrans)
        {
            string code = group.Key;
            decimal actualClosingBalance = group.Sum(t => t.Debit - t.Credit);

            // Balances within 0.0005 of zero are treated as settled, and no plan is made for them.
            if (Math.Abs(actualClosingBalance) <= 0.0005m) continue;

            var collectedLines = new List<PreImportLinePlan>();

            if (actualClosingBalance > 0.0005m)
            {
                var debitTrans = group
                    .Where(t => (t.Debit - t.Credit) > 0.0005m)
                    .OrderBy(t => t.Period)
                    .ThenBy(t => t.TranDate)
                    .ToList();

                // Oldest first, by period and then date, so any trimming below takes from the
                // earliest items.
                foreach (var dt in debitTrans)
                {
                    // Rows with a positive PeriodComp below startPeriod are skipped. A PeriodComp
                    // of zero is still processed.
                    bool isActualCurrentPeriod = dt.PeriodComp > 0 && dt.PeriodComp < startPeriod;
                    if (isActualCurrentPeriod) continue;

                    decimal originalAmount = dt.Debit - dt.Credit;
                    decimal debitsFromDop = dopDict.GetValueOrDefault(dt.TranNo);
                    // For example, an original of 1000 with a balance of 200 and 300 of later open
                    // items gives 500.
                    decimal unpaidDebitCapped = Math.Min(originalAmount, dt.Balance + debitsFromDop);

                    // When nothing appears unpaid but PeriodComp is at or after startPeriod, the
                    // full original amount is planned.
                    if (unpaidDebitCapped <= 0.0005m && dt.PeriodComp >= startPeriod)
                    {
                        unpaidDebitCapped = originalAmount;
                    }

                    if (unpaidDebitCapped > 0.0005m)
                    {
                        collectedLines.Add(new PreImportLinePlan
                        {
                            LegacyTranNo = dt.TranNo,
                            Reference = dt.TranNo,
                            Date = ClampDateToPeriod(dt.TranDate, dt.Period),
                            Description = $"Opening Balance (Legacy {dt.TranType} {dt.TranNo} - {code})",
                            Debit = unpaidDebitCapped,
                            Credit = 0m
                        });
                    }
                }

                decimal sumOfCollected = collectedLines.Sum(i => i.Debit - i.Credit);

                // For example, collected lines of 600 and 400 against a closing balance of 700
                // leave an excess of 300. It is taken from the first line, leaving 300 and 400.
                if (sumOfCollected > actualClosingBalance + 0.0005m)
                {
                    decimal excess = sumOfCollected - actualClosingBalance;
                    foreach (var line in collectedLines)
                    {
                        if (excess <= 0.0005m) break;
                        decimal deduct = Math.Min(line.Debit, excess);
                        line.Debit -= deduct;
                        excess -= deduct;
                    }
                    // Lines trimmed to zero are dropped, and the total is recomputed for the
                    // residual check.
                    collectedLines = collectedLines.Where(i => i.Debit > 0.0005m).ToList();
                    sumOfCollected = collectedLines.Sum(i => i.Debit - i.Credit);
                }

                // Any remaining gap goes into a single brought-forward line, so the planned lines
                // total the closing balance within 0.0005.
                decimal difference = actualClosingBalance - sumOfCollected;
                if (Math.Abs(difference) > 0.0005m)
                {
                    collectedLines.Add(new PreImportLinePlan
                    {
                        LegacyTranNo = string.Empty,
                        Reference = $"OB-DEB-{code}",
                        Date = openingBfDate,
                        Description = $"Opening Balance B/F (< {fromDate:yyyy-MM-dd}) - {code}",
                        Debit = difference > 0 ? difference : 0m,
                        Credit = difference < 0 ? (-difference) : 0m
                    });
                }
            }
            else
            {
                // A credit closing balance is not broken down by transaction. It becomes one
                // brought-forward credit line.
                collectedLines.Add(new PreImportLinePlan
                {
                    LegacyTranNo = string.Empty,
                    Reference = $"OB-DEB-{code}",
                    Date = openingBfDate,
                    Description = $"Opening Credit Balance B/F (< {fromDate:yyyy-MM-dd}) - {code}",
                    Debit = 0m,
                    Credit = (-actualClosingBalance)
                });
            }

            // NetBalance carries the untrimmed closing balance from the legacy transactions.
            plans.Add(new PreImportPartyPlan
            {
                Code = code,
                NetBalance = actualClosingBalance,
                Lines = collectedLines
            });
        }

        return plans;
    }
}
