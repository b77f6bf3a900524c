/*
 * Runs three import steps against the shared `_db` context. It balances an imported journal around
 * a fixed control line. It makes sure a financial year and monthly periods exist for each imported
 * month and returns a (year, month) to period id map. It marks bank journal lines as cleared in
 * bank reconciliations, matched against legacy reconciled rows. The period method saves only when
 * it creates something, and the reconciliation method saves once at its end after all matching is
 * done.
 */
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services
{
    public partial class LegacyFirebirdImportService
    {
            /// <summary>
            /// Takes a journal whose control line must stay unchanged. If that line is the
            /// journal's only line, it adds a counter line and a VAT line on the opposite side. It
            /// then makes total debits equal total credits by adjusting the first line that is not
            /// the control line.
            /// </summary>
            private static void BalanceJournalPreservingControlLine(
                JournalEntry jnl,
                JournalLine ctrlLine,
                Guid defaultCounterAccountId,
                Guid vatAccountId,
                decimal expectedVatAmount)
            {
                // If journal had only the one control line, split original amount into counter + VAT
                if (jnl.Lines.Count == 1)
                {
                    // The control line carries its value on one side only, so the larger of debit
                    // and credit is that value.
                    decimal amount = Math.Max(ctrlLine.Debit, ctrlLine.Credit);
                    // VAT is capped at the line amount. For example, amount 115 with expected VAT
                    // -15 gives vatPortion 15 and counterPortion 100. With expected VAT 200,
                    // vatPortion is 115 and counterPortion is 0.
                    decimal vatPortion = Math.Min(amount, Math.Abs(expectedVatAmount));
                    decimal counterPortion = amount - vatPortion;
                    // New lines go on the side opposite the control line so they offset it. A
                    // debit control line therefore gets credit counter and VAT lines.
                    bool ctrlIsDebit = ctrlLine.Debit > 0;

                    // Zero portions add no line. When VAT covers the whole amount, only the VAT
                    // line is added.
                    if (counterPortion > 0)
                    {
                        jnl.Lines.Add(new JournalLine
                        {
                            JournalLineId = Guid.NewGuid(),
                            JournalId = jnl.JournalId,
                            AccountId = defaultCounterAccountId,
                            Debit = ctrlIsDebit ? 0 : counterPortion,
                            Credit = ctrlIsDebit ? counterPortion : 0,
                            Narration = jnl.Description
                        });
                    }
                    if (vatPortion > 0)
                    {
                        jnl.Lines.Add(new JournalLine
                        {
                            JournalLineId = Guid.NewGuid(),
                            JournalId = jnl.JournalId,
                            AccountId = vatAccountId,
                            Debit = ctrlIsDebit ? 0 : vatPortion,
                            Credit = ctrlIsDebit ? vatPortion : 0,
                            Narration = jnl.Description
                        });
                    }
                }

                // Totals are taken over every line, including lines that existed before this call,
                // so journals with more than one line are also balanced here.
                decimal totalDebits = jnl.Lines.Sum(l => l.Debit);
                decimal totalCredits = jnl.Lines.Sum(l => l.Credit);
                if (totalDebits != totalCredits)
                {
                    decimal diff = totalDebits - totalCredits;
                    // The control line is never adjusted. If no other line exists, for example
                    // when a lone control line had a zero amount, the journal is left unbalanced.
                    var other = jnl.Lines.FirstOrDefault(l => l.JournalLineId != ctrlLine.JournalLineId);
                    if (other != null)
                    {
                        // Example: debits 120 and credits 100 give diff 20. If the other line has
                        // Debit 50, it becomes 30. If its Debit is only 10, it keeps that and
                        // gains Credit 20 instead, so the line can end up with both sides set.
                        if (diff > 0)
                        {
                            if (other.Debit >= diff) other.Debit -= diff;
                            else other.Credit += diff;
                        }
                        else
                        {
                            // Mirror case for excess credits: reduce the other line's credit if it
                            // is large enough, otherwise add the shortfall as debit.
                            decimal absDiff = -diff;
                            if (other.Credit >= absDiff) other.Credit -= absDiff;
                            else other.Debit += absDiff;
                        }
                    }
                }
            }

            /// <summary>
            /// Builds the lookup from the start month of every existing period. For each input
            /// month with no period, it creates or reuses the March-to-February financial year
            /// containing that month and fills in all its missing months. It returns the map
            /// including the new ids.
            /// </summary>
            private async Task<Dictionary<(int Year, int Month), Guid>> EnsureFinancialPeriodsAsync(IEnumerable<DateTime> dates, List<string> logs)
            {
                // Load existing years to avoid duplicating FY year slots
                var years = await _db.FinancialYears.Include(y => y.Periods).ToListAsync();

                // Load existing periods to build lookup map
                var periods = await _db.FinancialPeriods.ToListAsync();
                var result = new Dictionary<(int, int), Guid>();
                foreach (var p in periods)
                {
                    // If two periods start in the same month, the one loaded later overwrites the
                    // earlier entry.
                    result[(p.StartDate.Year, p.StartDate.Month)] = p.FinancialPeriodId;
                }

                // Extract distinct Year/Month combinations from the date range (sort by date for proper boundaries)
                var distinctMonths = dates.Select(d => (d.Year, d.Month)).Distinct().OrderBy(x => x.Year).ThenBy(x => x.Month).ToList();

                int createdPeriods = 0;
                foreach (var (year, month) in distinctMonths)
                {
                    if (!result.ContainsKey((year, month)))
                    {
                        // Determine which Financial Year slot this month belongs to (March 1 through end of February)
                        int fyStartYear = (month >= 3) ? year : year - 1;
                        var fyStartDate = new DateTime(fyStartYear, 3, 1);
                        var fyEndDate = new DateTime(fyStartYear + 1, 2, DateTime.DaysInMonth(fyStartYear + 1, 2));
                        var fyName = $"FY {fyStartYear}/{fyStartYear + 1}";

                        // Years are matched by start date only. Newly created years are appended
                        // to `years`, so later months in the same span reuse them instead of
                        // duplicating them.
                        var fy = years.FirstOrDefault(y => y.StartDate.Date == fyStartDate.Date);
                        if (fy == null)
                        {
                            fy = new FinancialYear
                            {
                                FinancialYearId = Guid.NewGuid(),
                                YearName = fyName,
                                StartDate = fyStartDate,
                                EndDate = fyEndDate,
                                IsClosed = false
                            };
                            _db.FinancialYears.Add(fy);
                            years.Add(fy);
                        }

                        // Ensure all 12 months of this Financial Year epoch slot exist to allow out-of-order creation
                        for (int i = 0; i < 12; i++)
                        {
                            // i = 0 is March and i = 11 is February, giving PeriodNumber 1 to 12.
                            // Months already in the map are skipped, so a partly filled year only
                            // gets its gaps, and each new period still takes its numbering from
                            // its position in the year.
                            var epochDate = fyStartDate.AddMonths(i);
                            var epochKey = (epochDate.Year, epochDate.Month);
                            if (!result.ContainsKey(epochKey))
                            {
                                var periodEndDate = new DateTime(epochDate.Year, epochDate.Month, DateTime.DaysInMonth(epochDate.Year, epochDate.Month));
                                var period = new FinancialPeriod
                                {
                                    FinancialPeriodId = Guid.NewGuid(),
                                    FinancialYearId = fy.FinancialYearId,
                                    PeriodNumber = i + 1,
                                    PeriodName = epochDate.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                                    StartDate = epochDate,
                                    EndDate = periodEndDate,
                                    IsClosed = false
                                };
                                _db.FinancialPeriods.Add(period);
                                periods.Add(period);
                                // Recording the new id in `result` also makes the outer loop skip
                                // the other months of this year when it reaches them.
                                result[epochKey] = period.FinancialPeriodId;
                                createdPeriods++;
                            }
                        }
                    }
                }

                if (createdPeriods > 0)
                {
                    // Persists all new years and periods in one call, and only if something was
                    // created.
                    await _db.SaveChangesAsync();
                    logs.Add($"[Periods] Created {createdPeriods} historical Financial Periods for pre-import transactions.");
                }

                return result;
            }

            /// <summary>
            /// Returns how many reconciliation lines end up counted as cleared. It clears bank
            /// lines newly created by the import plus bank lines matched to reconciled legacy rows.
            /// It then finds or creates one reconciliation per bank account and period and adds or
            /// updates the cleared lines.
            /// </summary>
            private async Task<int> ReconcileLegacyBankTransactionsAsync(
                List<FbGlRow> reconciledFbGlRows,
                DateTime fromDate,
                DateTime toDate,
                HashSet<Guid> bankAccountIds,
                Func<string, Guid, Guid> resolveGlId,
                Func<DateTime, Guid> getPeriodId,
                HashSet<Guid> newlyCreatedReconciledBankLineIds)
            {

                // Get all bank transactions in the date range across all resolved Bank GLs
                var bankLines = await _db.JournalLines
                    .Include(l => l.Journal)
                    .Where(l => bankAccountIds.Contains(l.AccountId) && l.Journal != null && l.Journal.IsPosted && l.Journal.JournalDate >= fromDate && l.Journal.JournalDate <= toDate)
                    .ToListAsync();

                // Lines the import just created from reconciled data go into the clear set without
                // any matching.
                var linesToClearById = new Dictionary<Guid, JournalLine>();
                foreach (var bankLine in bankLines)
                {
                    if (newlyCreatedReconciledBankLineIds.Contains(bankLine.JournalLineId))
                        linesToClearById[bankLine.JournalLineId] = bankLine;
                }

                // Match bank lines against Firebird reconciled rows using ref + closest net + account + period
                var usedLineIds = new HashSet<Guid>();

                foreach (var fbRow in reconciledFbGlRows)
                {
                    var bankAccId = resolveGlId(fbRow.GlCode, Guid.Empty);
                    // `Guid.Empty` is passed as the fallback, so an empty result means the GL code
                    // did not resolve. Rows for accounts outside the bank set are also skipped.
                    if (bankAccId == Guid.Empty || !bankAccountIds.Contains(bankAccId)) continue;

                    decimal rDeb = fbRow.Debit, rCred = fbRow.Credit;
                    // Negative amounts move to the opposite side. For example, Debit -30 and
                    // Credit 0 become Debit 0 and Credit 30, giving rNet -30.
                    if (rDeb < 0) { rCred += -rDeb; rDeb = 0; }
                    if (rCred < 0) { rDeb += -rCred; rCred = 0; }
                    decimal rNet = rDeb - rCred;

                    // Skips rows with no amount on either side, since they have nothing to match.
                    if (Math.Abs(rNet) < 0.005m && rDeb == 0 && rCred == 0) continue;

                    var rDate = ClampDateToPeriod(fbRow.TranDate, fbRow.Period);
                    var rPeriodId = getPeriodId(rDate);

                    var ref1 = fbRow.TranNo.Trim();
                    // A bank journal reference may match either the trimmed transaction number or
                    // type-number. The second form is cut to 50 characters before comparing.
                    var ref2 = fbRow.TranType + "-" + fbRow.TranNo;
                    if (ref2.Length > 50) ref2 = ref2.Substring(0, 50);

                    // A candidate must be unused, on the same bank account, in the same period (by
                    // id or by calendar month), and carry a matching reference. The line whose net
                    // is closest to the row's net wins. Ties go to lines already in the clear set,
                    // and each bank line can match at most one row.
                    var matchingLine = bankLines
                        .Where(l => !usedLineIds.Contains(l.JournalLineId))
                        .Where(l => l.AccountId == bankAccId)
                        .Where(l => l.Journal.FinancialPeriodId == rPeriodId || (l.Journal.JournalDate.Year == rDate.Year && l.Journal.JournalDate.Month == rDate.Month))
                        .Where(l => string.Equals(l.Journal.Reference, ref1, StringComparison.OrdinalIgnoreCase) || string.Equals(l.Journal.Reference, ref2, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(l => Math.Abs((l.Debit - l.Credit) - rNet))
                        .ThenBy(l => linesToClearById.ContainsKey(l.JournalLineId) ? 0 : 1)
                        .FirstOrDefault();

                    if (matchingLine != null)
                    {
                        usedLineIds.Add(matchingLine.JournalLineId);
                        linesToClearById[matchingLine.JournalLineId] = matchingLine;
                    }
                }

                // With nothing to clear, no reconciliation data is read or written.
                if (linesToClearById.Count == 0) return 0;

                // Fetch existing reconciliations AND their lines FIRST to prevent duplicate key constraints
                var existingRecons = await _db.BankReconciliations
                    .Where(r => bankAccountIds.Contains(r.BankAccountId))
                    .ToListAsync();

                var periodsById = await _db.FinancialPeriods.AsNoTracking().ToDictionaryAsync(p => p.FinancialPeriodId);

                var reconIds = existingRecons.Select(r => r.ReconciliationId).ToList();
                var existingLines = await _db.BankReconciliationLines
                    .Where(rl => reconIds.Contains(rl.ReconciliationId))
                    .ToListAsync();

                // Grouping first means duplicate (reconciliation, journal line) pairs keep their
                // first row instead of making `ToDictionary` throw.
                var existingLinesMap = existingLines
                    .GroupBy(rl => (rl.ReconciliationId, rl.JournalLineId))
                    .ToDictionary(g => g.Key, g => g.First());

                // Group target lines by Bank Account and Financial Period
                var toClearByAccPeriod = linesToClearById.Values
                    .GroupBy(l => (l.AccountId, FinancialPeriodId: l.Journal.FinancialPeriodId ?? getPeriodId(l.Journal.JournalDate)))
                    .ToList();

                int clearedCount = 0;

                foreach (var grp in toClearByAccPeriod)
                {
                    var (bankAccId, periodId) = grp.Key;

                    // Find or create Bank Reconciliation record for this Bank Account & Period
                    var recon = existingRecons.FirstOrDefault(r => r.BankAccountId == bankAccId && r.FinancialPeriodId == periodId);

                    if (recon == null)
                    {
                        // If the period is not found, the statement ending date falls back to
                        // `toDate`.
                        periodsById.TryGetValue(periodId, out var fp);
                        recon = new BankReconciliation
                        {
                            ReconciliationId = Guid.NewGuid(),
                            BankAccountId = bankAccId,
                            FinancialPeriodId = periodId,
                            StatementEndingDate = fp?.EndDate ?? toDate,
                            StatementEndingBalance = 0m,
                            Status = ReconciliationStatus.Open,
                            IsClosed = false,
                            CreatedAt = DateTime.UtcNow
                        };
                        _db.BankReconciliations.Add(recon);
                        existingRecons.Add(recon);
                    }

                    foreach (var line in grp)
                    {
                        var key = (recon.ReconciliationId, line.JournalLineId);
                        // A pair that is not found gets a new cleared line. An existing uncleared
                        // line is set to cleared, and an already cleared line is left untouched.
                        if (!existingLinesMap.TryGetValue(key, out var existingClearLine))
                        {
                            existingClearLine = new BankReconciliationLine
                            {
                                ReconciliationLineId = Guid.NewGuid(),
                                ReconciliationId = recon.ReconciliationId,
                                JournalLineId = line.JournalLineId,
                                IsCleared = true,
                                ClearedDate = line.Journal?.JournalDate ?? DateTime.UtcNow
                            };
                            _db.BankReconciliationLines.Add(existingClearLine);
                            existingLinesMap[key] = existingClearLine;
                        }
                        else if (!existingClearLine.IsCleared)
                        {
                            existingClearLine.IsCleared = true;
                            existingClearLine.ClearedDate = line.Journal?.JournalDate ?? DateTime.UtcNow;
                        }
                        // Counts every line in the clear set, including ones that were already
                        // cleared, so this is not the number of lines changed.
                        clearedCount++;
                    }
                }

                // One save stores the new reconciliations, the new lines and the updated cleared
                // flags together.
                await _db.SaveChangesAsync();
                return clearedCount;
            }
    }
}
