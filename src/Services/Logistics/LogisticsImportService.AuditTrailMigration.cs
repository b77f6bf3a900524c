/*
 * Rebuilds double-entry journal entries from audit-trail rows loaded by LoadAuditTrailAsync and
 * saves them through the shared _db context. Rows are grouped per document, session, period,
 * account and FinCode presence, and each group becomes one JournalEntry whose lines are bucketed
 * by an account code chosen from VAT and purchase rules. A Debtors (1100) or Creditors (2100)
 * control line then offsets the other lines for the group's customer or supplier. Each entry is
 * saved by first deleting any stored entry with the same reference, so a rerun replaces entries
 * instead of duplicating them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.AI;
using Talnomex.Backend.Utilities;

namespace Talnomex.Backend.Services.Logistics;

/// <summary>
/// Imports audit-trail transactions from the logistics database and
/// reconstructs double-entry journals with Debtors &amp; Creditors control-account lines.
/// </summary>
public partial class LogisticsImportService
{
    // ------------------------------------------------------------------
    // Row helpers
    // ------------------------------------------------------------------

    public static string GetDocumentHash(AuditTransRow r)
    {
        // The hash is TranType, TranNo and AccountCode, trimmed, upper-cased and joined by
        // underscores, so "dc", " 42 ", "abc" gives "DC_42_ABC"; a blank TranNo falls back to the
        // row's AutoNo.
        var num = r.TranNo?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(num))
            return $"EMPTY_{r.AutoNo}";

        var acc = r.AccountCode?.Trim() ?? string.Empty;
        return $"{r.TranType.ToUpperInvariant()}_{num.ToUpperInvariant()}_{acc.ToUpperInvariant()}";
    }

    /// <summary>
    /// True when FinCode holds any non-blank text; this flag also splits groups and picks the party
    /// for customer and supplier lines.
    /// </summary>
    private static bool IsNotCredit(AuditTransRow r) => !string.IsNullOrWhiteSpace(r.FinCode);
    /// <summary>
    /// Subtotal is the fallback whenever the explicit amount is zero or negative; GetDebitAmount on
    /// the next line works the same way.
    /// </summary>
    private static decimal GetCreditAmount(AuditTransRow r) => r.CreditAmount > 0m ? r.CreditAmount : r.Subtotal;
    private static decimal GetDebitAmount(AuditTransRow r) => r.DebitAmount > 0m ? r.DebitAmount : r.Subtotal;

    // ==================================================================
    // Migrate audit-trail rows into JournalEntry & JournalLine
    // ==================================================================

    public async Task<int> MigrateAuditTrailToJournalsAsync(CancellationToken cancellationToken = default)
    {
        var allRows = await LoadAuditTrailAsync(cancellationToken);

        // Both control accounts come from one query; either tuple item is null when its code is
        // absent, and the control-line steps below then do nothing for that side.
        var (debtorsAcc, creditorsAcc) = await _db.ChartOfAccounts
            .Where(a => a.AccountCode == "1100" || a.AccountCode == "2100")
            .ToListAsync(cancellationToken)
            .ContinueWith(t => (
                t.Result.FirstOrDefault(a => a.AccountCode == "1100"),
                t.Result.FirstOrDefault(a => a.AccountCode == "2100")
            ), cancellationToken);

        var settings        = await _db.SystemSettings.ToListAsync(cancellationToken);
        // A missing setting yields an empty string rather than null.
        string GetSetting(string key) => settings.FirstOrDefault(s => s.SettingKey == key)?.SettingValue ?? string.Empty;

        var bankAccCode     = GetSetting("BankChartAccountCode");
        var salesRevCode    = GetSetting("SalesRevenueChartAccountCode");
        var purchExpCode    = GetSetting("PurchaseExpenseChartAccountCode");
        var vatAccCode      = GetSetting("VatChartAccountCode");

        // Each id is null when no chart account carries the configured code.
        var accBankId   = _db.ChartOfAccounts.AsNoTracking().FirstOrDefault(a => a.AccountCode == bankAccCode)?.AccountId;
        var accSalesId  = _db.ChartOfAccounts.AsNoTracking().FirstOrDefault(a => a.AccountCode == salesRevCode)?.AccountId;
        var accPurchId  = _db.ChartOfAccounts.AsNoTracking().FirstOrDefault(a => a.AccountCode == purchExpCode)?.AccountId;
        var accVatOutId = _db.ChartOfAccounts.AsNoTracking().FirstOrDefault(a => a.AccountCode == vatAccCode)?.AccountId;

        // Party ids are held in memory so each group's PartyId can be classed as customer or
        // supplier without a query per row.
        var custPartyIds = _db.CustomerAccounts.Select(c => c.CustomerAccountId).ToHashSet();
        var suppPartyIds = _db.SupplierAccounts.Select(s => s.SupplierAccountId).ToHashSet();

        // Periods are keyed as year*100+month of their start date, so month 3 of year Y becomes
        // Y*100+3; when two periods start in the same month, only the first is kept.
        var periodLookup = (await _db.FinancialPeriods.AsNoTracking().ToListAsync(cancellationToken))
            .GroupBy(p => (p.StartDate.Year * 100) + p.StartDate.Month).ToDictionary(g => g.Key, g => g.First());

        // Keyed by Reference, so stored references must be unique for ToDictionaryAsync to
        // succeed.
        var existingEntries = await _db.JournalEntries.AsNoTracking()
            .Select(j => new { j.Reference, j.Description })
            .ToDictionaryAsync(j => j.Reference, j => j.Description, cancellationToken);

        // Ordering by period, then by each group's smallest AutoNo, lets the earliest group of a
        // document claim the plain reference that later groups then suffix.
        var docGroups = allRows
            .GroupBy(r => new
            {
                r.SessionId,
                r.PeriodYear,
                r.PeriodMonth,
                TranType = r.TranType?.Trim().ToUpperInvariant() ?? string.Empty,
                r.TranNo,
                AccountCode = r.AccountCode?.Trim().ToUpperInvariant() ?? string.Empty,
                CreditGrp = IsNotCredit(r)
            })
            .OrderBy(g => g.Key.PeriodYear).ThenBy(g => g.Key.PeriodMonth)
            .ThenBy(g => g.Min(r => r.AutoNo))
            .ToList();

        int migrated = 0;
        // Holds every reference handed out during this run.
        var groupRefs = new HashSet<string>();

        foreach (var grp in docGroups)
        {
            var tranNo   = grp.Key.TranNo!.Trim();
            var tranType = grp.Key.TranType;
            // Any type other than DC is given the CC- prefix. A later group of the same document,
            // one that differs only in session, account or FinCode, gets its first AutoNo added,
            // so it keeps an entry of its own instead of being taken for the first group's.
            var entryRef = tranType == "DC" ? $"DC-{tranNo}" : $"CC-{tranNo}";
            // For example, a second CC group for document 77 whose smallest AutoNo is 512 gets
            // CC-77-512.
            if (!groupRefs.Add(entryRef)) entryRef += $"-{grp.Min(r => r.AutoNo)}";

            // A stored entry whose description mentions "Customer Payment" is not skipped here and
            // goes on to be rebuilt.
            if (existingEntries.TryGetValue(entryRef, out var desc) &&
                (!desc.Contains("Customer Payment", StringComparison.OrdinalIgnoreCase)))
                continue; // already migrated invoice

            var periodYear  = grp.Key.PeriodYear;
            var periodMonth = grp.Key.PeriodMonth;

            // Only rows with a FinCode can set the party; the first such row whose PartyId is a
            // known customer (or, on the next line, supplier) wins.
            Guid? grpCustId = grp.FirstOrDefault(r => IsNotCredit(r) && custPartyIds.Contains(r.PartyId))?.PartyId;
            Guid? grpSuppId = grp.FirstOrDefault(r => IsNotCredit(r) && suppPartyIds.Contains(r.PartyId))?.PartyId;

            // A group whose month has no financial period is skipped without writing anything.
            var postgresPeriod = periodLookup.TryGetValue(periodYear * 100 + periodMonth, out var exist)
                ? exist
                : await _db.FinancialPeriods
                    .Where(p => p.StartDate.Year == periodYear && p.StartDate.Month == periodMonth)
                    .FirstOrDefaultAsync(cancellationToken);

            if (postgresPeriod == null) continue;

            // Check if already migrated with valid lines
            var existingEntry = await _db.JournalEntries
                .Include(j => j.Lines)
                .FirstOrDefaultAsync(j => j.Reference == entryRef, cancellationToken);

            // A stored entry counts as migrated when it already has a Debtors line (for DC) or
            // Creditors line (for CC), matching the group's party when one is known.
            if (existingEntry != null)
            {
                var hasLine = existingEntry.Lines.Any(l =>
                    (tranType == "DC" && l.AccountId == debtorsAcc?.AccountId && (grpCustId == null || l.CustomerAccountId == grpCustId)) ||
                    (tranType == "CC" && l.AccountId == creditorsAcc?.AccountId && (grpSuppId == null || l.SupplierAccountId == grpSuppId)));
                if (hasLine) { migrated++; continue; }
            }

            // When the first row has no date, the entry is dated the first of its period month in
            // UTC; IsPosted here is provisional and is recomputed once the lines are built.
            var entry = new JournalEntry
            {
                JournalEntryId        = Guid.NewGuid(),
                PeriodId              = postgresPeriod.PeriodId,
                TransactionDate       = grp.First().TranDate ?? new DateTime(periodYear, periodMonth, 1, 0, 0, 0, DateTimeKind.Utc),
                Reference             = entryRef,
                Description           = $"Logistics Document: {EvaluationUtil.TruncateRef(tranNo, 200)}",
                SourceDocumentType    = tranType == "DC" ? "SalesInvoice" : "PurchaseInvoice",
                SourceDocumentId      = Guid.NewGuid(),
                IsPosted              = true,
                ChartYear             = postgresPeriod.Year,
                ChartPeriod           = postgresPeriod.Period,
                MigratedFromAuditRef  = EvaluationUtil.TruncateRef(tranNo, 200),
                Lines                 = new List<JournalLine>()
            };

            // Define split function
            (string, decimal) SplitAmt(AuditTransRow rr)
            {
                // With zero VAT the row keeps its own account code. With VAT, a positive subtotal
                // of 120 and VAT of 20 on a DC row without "Purchase" in its reason gives ("4100",
                // 100); a subtotal of -120 gives ("4110", -100).
                var acc  = rr.AccountCode;
                var desc = rr.Reason ?? string.Empty;
                var sign = rr.Subtotal < 0 ? -1m : 1m;
                if (rr.Vat == 0m)
                    return (acc, rr.Subtotal);

                // Every CC row is treated as a purchase, and so is any other row whose reason
                // mentions "Purchase".
                bool isPur = tranType == "CC" || desc.Contains("Purchase", StringComparison.OrdinalIgnoreCase);
                if (sign > 0)
                    return isPur ? ("5100", rr.Subtotal - rr.Vat) : ("4100", rr.Subtotal - rr.Vat);
                return isPur ? ("1200", rr.Subtotal + rr.Vat) : ("4110", rr.Subtotal + rr.Vat);
            }

            var rowsForDoc = grp
                .OrderBy(r => r.AutoNo)
                .ToList();

            // Build master journal lines
            var splitGroups = new Dictionary<string, List<AuditTransRow>>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rowsForDoc)
            {
                // Only the account code is used for bucketing; the split amount is discarded.
                var (splitAcc, _) = SplitAmt(r);
                if (!splitGroups.TryGetValue(splitAcc, out var list)) { list = new(); splitGroups[splitAcc] = list; }
                list.Add(r);
            }

            foreach (var kv in splitGroups)
            {
                var splitAccCode = kv.Key;
                var lineRows     = kv.Value;

                // Line totals come from the raw debit and credit columns, not from the split
                // amounts, so one line may carry both a debit and a credit.
                var debit  = lineRows.Where(r => r.DebitAmount > 0m).Sum(r => r.DebitAmount);
                var credit = lineRows.Where(r => r.CreditAmount > 0m).Sum(r => r.CreditAmount);
                if (debit == 0m && credit == 0m) continue;

                // Rows whose bucket code matches no chart account are dropped from the entry.
                var acc = _db.ChartOfAccounts.AsNoTracking().FirstOrDefault(a => a.AccountCode == splitAccCode);
                if (acc == null) continue;

                // The first row by AutoNo supplies the line's date.
                var first = lineRows.First();
                entry.Lines.Add(new JournalLine
                {
                    JournalLineId     = Guid.NewGuid(),
                    AccountId         = acc.AccountId,
                    Debit             = debit,
                    Credit            = credit,
                    Description       = $"{first.TranType} {tranNo} | {acc.AccountName}",
                    Reference         = EvaluationUtil.TruncateRef(grp.Key.TranNo, 200),
                    CustomerAccountId = grpCustId,
                    SupplierAccountId = grpSuppId,
                    DocumentDate      = first.TranDate,
                });
            }

            // Dual-control lines
            if (tranType == "DC" && debtorsAcc != null && grpCustId != null)
            {
                // The control line takes the other lines' credit total as its debit and their
                // debit total as its credit; revenue credit 100 plus VAT credit 20 gives a Debtors
                // debit of 120, which balances the entry.
                var debDebit  = entry.Lines.Where(l => l.AccountId != debtorsAcc.AccountId).Sum(l => l.Debit);
                var debCredit = entry.Lines.Where(l => l.AccountId != debtorsAcc.AccountId).Sum(l => l.Credit);
                var existC    = entry.Lines.FirstOrDefault(l => l.AccountId == debtorsAcc.AccountId && l.CustomerAccountId == grpCustId);
                // A bucket that already landed on 1100 for the same customer absorbs the offset
                // instead of gaining a second line.
                if (existC != null)
                {
                    existC.Debit  += debCredit;
                    existC.Credit += debDebit;
                }
                else if (debCredit != 0m || debDebit != 0m)
                {
                    entry.Lines.Add(new JournalLine
                    {
                        JournalLineId     = Guid.NewGuid(),
                        AccountId         = debtorsAcc.AccountId,
                        Debit             = debCredit,
                        Credit            = debDebit,
                        CustomerAccountId = grpCustId,
                        Description       = $"Audit Ctrl: {EvaluationUtil.TruncateRef(tranNo, 200)}"
                    });
                }
            }

            // Mirrors the Debtors step for CC documents, offsetting against the Creditors account
            // for the group's supplier.
            if (tranType == "CC" && creditorsAcc != null && grpSuppId != null)
            {
                var crDebit  = entry.Lines.Where(l => l.AccountId != creditorsAcc.AccountId).Sum(l => l.Debit);
                var crCredit = entry.Lines.Where(l => l.AccountId != creditorsAcc.AccountId).Sum(l => l.Credit);
                var existS   = entry.Lines.FirstOrDefault(l => l.AccountId == creditorsAcc.AccountId && l.SupplierAccountId == grpSuppId);
                if (existS != null)
                {
                    existS.Debit  += crCredit;
                    existS.Credit += crDebit;
                }
                else if (crDebit != 0m || crCredit != 0m)
                {
                    entry.Lines.Add(new JournalLine
                    {
                        JournalLineId     = Guid.NewGuid(),
                        AccountId         = creditorsAcc.AccountId,
                        Debit             = crCredit,
                        Credit            = crDebit,
                        SupplierAccountId = grpSuppId,
                        Description       = $"Audit Ctrl: {EvaluationUtil.TruncateRef(tranNo, 200)}"
                    });
                }
            }

            // An entry whose lines do not balance is saved unposted.
            entry.IsPosted = entry.Lines.Sum(l => l.Debit) == entry.Lines.Sum(l => l.Credit);

            // An entry with no lines is never saved, even though it would count as balanced.
            if (entry.Lines.Count == 0) continue;

            // Dedup + insert
            const string dedupSqlSingle = @"
                DELETE FROM journal_lines jl USING journal_entries je
                WHERE jl.journal_id = je.journal_id AND je.reference = @entryRef;
                DELETE FROM journal_entries WHERE reference = @entryRef;";

            // Removes any stored entry with this reference, lines first, so the insert below
            // replaces it.
            await _db.Database.ExecuteSqlRawAsync(dedupSqlSingle, new object[] { new NpgsqlParameter("entryRef", entryRef) }, cancellationToken);

            _db.JournalEntries.Add(entry);
            // Changes are saved per group, so entries written before a failure or cancellation
            // stay stored.
            await _db.SaveChangesAsync(cancellationToken);
            // The in-memory map is kept in step with the database for the rest of this run.
            existingEntries[entryRef] = entry.Description;
            // The count covers both newly written entries and stored entries accepted as valid
            // above.
            migrated++;
        }

        return migrated;
    }
}
