/*
 * Builds a read-only preview of a legacy Firebird import over a date range. It loads the Firebird
 * transaction and master data and reads current ERP customers, suppliers, chart of accounts and
 * existing documents. From these it counts and totals what an import would bring in. Debtor,
 * creditor and grouped GL rows are filtered to the range and split into subledger, cashbook and
 * general-journal sets, then counted and summed by transaction type. Rows whose numbers already
 * exist in the ERP are counted as skipped. Each customer, supplier and GL code is matched against
 * ERP records to report how many would be matched and how many auto-created.
 */
using System.Data;
using System.Linq.Expressions;
using System.IO.Compression;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;
using Npgsql;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Talnomex.Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services;

public partial class LegacyFirebirdImportService
{
    /// <summary>
    /// Every ERP query in this body uses AsNoTracking and the body calls no save, so the preview
    /// only reads ERP data.
    /// </summary>
    public async Task<LegacyFirebirdPreviewResponse> PreviewAsync(LegacyFirebirdImportRequest request)
    {
        var (transPath, mastersPath) = ResolveDatabasePaths(request.DatabasePath);

        // Truncating both bounds to midnight turns the request into whole calendar days, which
        // drive the period numbers and the inclusive date filters below.
        var fromDate = request.FromDate.Date;
        var toDate = request.ToDate.Date;
        // Periods are encoded as year*100+month, so 15 March 2024 gives 202403 and plain integer
        // comparison orders periods chronologically.
        int startPeriod = (fromDate.Year * 100) + fromDate.Month;
        int endPeriod = (toDate.Year * 100) + toDate.Month;

        var fbData = LoadFirebirdDataset(transPath, mastersPath);

        var erpCustomers = await _db.CustomerAccounts.AsNoTracking().ToListAsync();
        var erpSuppliers = await _db.SupplierAccounts.AsNoTracking().ToListAsync();
        var erpCoa = await _db.ChartOfAccounts.AsNoTracking().ToListAsync();
        // Control accounts are found by fixed account numbers and may be null; the
        // null-conditional AccountId then passes null to the opening-balance lookup.
        var debtorsControl = erpCoa.FirstOrDefault(a => a.AccountNumber == "1230");
        var creditorsControl = erpCoa.FirstOrDefault(a => a.AccountNumber == "2100");
        var obEquity = erpCoa.FirstOrDefault(a => a.AccountNumber == "3999");
        var existingObInfo = await GetExistingOpeningBalanceInfoAsync(debtorsControl?.AccountId, creditorsControl?.AccountId, obEquity?.AccountId, toDate);

        // Pre-import plans describe per-account balances before fromDate; each has a Code,
        // open-item Lines and a NetBalance feeding the opening-balance figures and summaries.
        var preDebtorPlans = ComputePreImportDebtorPlans(fbData, startPeriod, fromDate);
        var preCreditorPlans = ComputePreImportCreditorPlans(fbData, startPeriod, fromDate);

        // Excludes DQ and DO rows and rows whose debit and credit both round to under half a cent,
        // so a row with debit 0.004 and credit 0 is dropped.
        var inRangeDebtors = fbData.DebtorTrans
            .Where(t => !string.Equals(t.TranType, "DQ", StringComparison.OrdinalIgnoreCase) && !string.Equals(t.TranType, "DO", StringComparison.OrdinalIgnoreCase) && (Math.Abs(t.Debit) > 0.005m || Math.Abs(t.Credit) > 0.005m) && IsRowInRange(t.Period, t.TranDate, startPeriod, endPeriod, fromDate, toDate))
            .ToList();

        // Same filter for creditors, excluding DI and CO rows instead.
        var inRangeCreditors = fbData.CreditorTrans
            .Where(t => !string.Equals(t.TranType, "DI", StringComparison.OrdinalIgnoreCase) && !string.Equals(t.TranType, "CO", StringComparison.OrdinalIgnoreCase) && (Math.Abs(t.Debit) > 0.005m || Math.Abs(t.Credit) > 0.005m) && IsRowInRange(t.Period, t.TranDate, startPeriod, endPeriod, fromDate, toDate))
            .ToList();

        // Grouping on period plus upper-cased type and number makes one group per GL transaction
        // regardless of letter case; Item2 of the key is the type.
        var inRangeGlGroups = fbData.GlRows
            .Where(g => IsRowInRange(g.Period, g.TranDate, startPeriod, endPeriod, fromDate, toDate))
            .GroupBy(g => (g.Period, g.TranType.ToUpperInvariant(), g.TranNo.ToUpperInvariant()))
            .ToList();

        // GL groups with these types are left out of the general-journal set.
        var subledgerTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DI", "DC", "DD", "DO", "DT", "DR", "DZ",
            "CI", "CC", "CD", "CO", "CT", "CR"
        };

        // Only GQ groups count as cashbook transactions.
        var cashbookGroups = inRangeGlGroups
            .Where(g => string.Equals(g.Key.Item2, "GQ", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Everything that is neither a subledger type nor GQ is treated as a general journal.
        var journalGroups = inRangeGlGroups
            .Where(g => !subledgerTypes.Contains(g.Key.Item2) && !string.Equals(g.Key.Item2, "GQ", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Document numbers already in the ERP within the range, compared case-insensitively
        // against legacy TranNo values.
        var existingCustDocNos = (await _db.CustomerTransactions.AsNoTracking()
            .Where(c => c.DocumentDate >= fromDate && c.DocumentDate <= toDate)
            .Select(c => c.DocumentNumber)
            .ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var existingSuppDocNos = (await _db.SupplierTransactions.AsNoTracking()
            .Where(s => s.DocumentDate >= fromDate && s.DocumentDate <= toDate)
            .Select(s => s.DocumentNumber)
            .ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Journal references touching the debtors control account in the range; if that account is
        // missing the set is empty, so only document numbers can cause a skip.
        var existingCustJnlRefs = debtorsControl == null ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) :
            (await _db.JournalEntries.AsNoTracking()
                .Where(j => j.JournalDate >= fromDate && j.JournalDate <= toDate && j.Lines.Any(l => l.AccountId == debtorsControl.AccountId))
                .Select(j => j.Reference)
                .ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var existingSuppJnlRefs = creditorsControl == null ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) :
            (await _db.JournalEntries.AsNoTracking()
                .Where(j => j.JournalDate >= fromDate && j.JournalDate <= toDate && j.Lines.Any(l => l.AccountId == creditorsControl.AccountId))
                .Select(j => j.Reference)
                .ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // When existing opening balances are to be removed, their references are dropped from the
        // sets so rows sharing those references are no longer counted as already imported.
        if (request.RemoveExistingOpeningBalances)
        {
            foreach (var refId in existingObInfo.RemovableReferences)
            {
                existingCustJnlRefs.Remove(refId);
                existingSuppJnlRefs.Remove(refId);
            }
        }

        // A row counts once if its TranNo matches either set; two rows sharing one TranNo both
        // count.
        int skippedSub = 0;
        foreach (var d in inRangeDebtors)
        {
            if (existingCustDocNos.Contains(d.TranNo) || existingCustJnlRefs.Contains(d.TranNo))
                skippedSub++;
        }
        foreach (var c in inRangeCreditors)
        {
            if (existingSuppDocNos.Contains(c.TranNo) || existingSuppJnlRefs.Contains(c.TranNo))
                skippedSub++;
        }

        // A reconciled line counts as bank if its code starts with BANK; only otherwise is the ERP
        // account looked up, and an unknown legacy code passes a null master.
        var reconGlLines = inRangeGlGroups
            .SelectMany(g => g)
            .Where(r =>
                r.IsReconciled &&
                (r.GlCode.StartsWith("BANK", StringComparison.OrdinalIgnoreCase) ||
                 FindMatchingGlAccount(r.GlCode, fbData.GlAccounts.GetValueOrDefault(r.GlCode), erpCoa)?.IsBankAccount == true))
            .ToList();

        // Signs make the usual direction positive: invoices use debit minus credit, receipts
        // credit minus debit. Cashbook and journal totals halve the summed larger side per line,
        // so a group with a 100 debit line and a 100 credit line gives 200/2 = 100. The
        // opening-balance cutoff is the day before fromDate, e.g. 29 Feb 2024 for a 1 March 2024
        // start.
        var response = new LegacyFirebirdPreviewResponse
        {
            ResolvedTransactionsDbPath = transPath, ResolvedMastersDbPath = mastersPath,
            FromDate = fromDate, ToDate = toDate,
            StartPeriod = startPeriod, EndPeriod = endPeriod,
            OpeningBalanceCutoffDate = fromDate.AddDays(-1),

            ExistingCustomerObJournalCount = existingObInfo.CustomerObJournalCount,
            ExistingCustomerObNetAmount = existingObInfo.CustomerObNetAmount,
            ExistingSupplierObJournalCount = existingObInfo.SupplierObJournalCount,
            ExistingSupplierObNetAmount = existingObInfo.SupplierObNetAmount,
            PreservedBankObJournalCount = existingObInfo.PreservedBankObJournalCount,
            PostImportAllocationsToRelinkCount = existingObInfo.PostImportAllocationsCount,

            PreImportCustomerCount = preDebtorPlans.Count,
            PreImportCustomerOpenItemCount = preDebtorPlans.Sum(p => p.Lines.Count),
            PreImportCustomerTotalNet = preDebtorPlans.Sum(p => p.NetBalance),

            PreImportSupplierCount = preCreditorPlans.Count,
            PreImportSupplierOpenItemCount = preCreditorPlans.Sum(p => p.Lines.Count),
            PreImportSupplierTotalNet = preCreditorPlans.Sum(p => p.NetBalance),

            CustomerInvoicesCount = inRangeDebtors.Count(d => d.TranType == "DI" || d.TranType == "DO"),
            CustomerInvoicesTotal = inRangeDebtors.Where(d => d.TranType == "DI" || d.TranType == "DO").Sum(d => d.Debit - d.Credit),

            CustomerCreditNotesCount = inRangeDebtors.Count(d => d.TranType == "DC"),
            CustomerCreditNotesTotal = inRangeDebtors.Where(d => d.TranType == "DC").Sum(d => d.Credit - d.Debit),

            CustomerDebitNotesCount = inRangeDebtors.Count(d => d.TranType == "DD"),
            CustomerDebitNotesTotal = inRangeDebtors.Where(d => d.TranType == "DD").Sum(d => d.Debit - d.Credit),

            CustomerReceiptsCount = inRangeDebtors.Count(d => d.TranType == "DT" ||
                                                              d.TranType == "DR" ||
                                                              d.TranType == "DZ"),
            CustomerReceiptsTotal = inRangeDebtors.Where(d => d.TranType == "DT" ||
                                                              d.TranType == "DR" ||
                                                              d.TranType == "DZ")
                                                   .Sum(d => d.Credit - d.Debit),

            SupplierInvoicesCount = inRangeCreditors.Count(c => c.TranType == "CI" || c.TranType == "CO"),
            SupplierInvoicesTotal = inRangeCreditors.Where(c => c.TranType == "CI" || c.TranType == "CO").Sum(c => c.Credit - c.Debit),

            SupplierCreditNotesCount = inRangeCreditors.Count(c => c.TranType == "CC"),
            SupplierCreditNotesTotal = inRangeCreditors.Where(c => c.TranType == "CC").Sum(c => c.Debit - c.Credit),

            SupplierDebitNotesCount = inRangeCreditors.Count(c => c.TranType == "CD"),
            SupplierDebitNotesTotal = inRangeCreditors.Where(c => c.TranType == "CD").Sum(c => c.Credit - c.Debit),

            SupplierPaymentsCount = inRangeCreditors.Count(c => c.TranType == "CT" || c.TranType == "CR" || c.TranType == "CV"),
            SupplierPaymentsTotal = inRangeCreditors.Where(c => c.TranType == "CT" || c.TranType == "CR" || c.TranType == "CV")
                                                     .Sum(c => c.Debit - c.Credit),

            CashbookTransactionsCount = cashbookGroups.Count,
            CashbookTransactionsTotal = cashbookGroups.Sum(g => g.Sum(r => Math.Max(r.Debit, r.Credit)) / 2),

            GeneralJournalsCount = journalGroups.Count,
            GeneralJournalsTotal = journalGroups.Sum(g => g.Sum(r => Math.Max(r.Debit, r.Credit)) / 2),

            ReconciledBankGlLinesCount = reconGlLines.Count,
            ReconciledBankGlLinesNet = reconGlLines.Sum(r => r.Debit - r.Credit),

            AlreadyExistingDocumentsSkippedCount = skippedSub
        };

        // Expected closing equals pre-import net plus period movement: 1000 opening plus 500
        // invoiced minus 300 received gives 1200.
        var periodDebMovement = inRangeDebtors.Sum(d => d.Debit - d.Credit);
        var periodCreMovement = inRangeCreditors.Sum(c => c.Credit - c.Debit);
        response.ExpectedDebtorsClosingAtToDate = response.PreImportCustomerTotalNet + periodDebMovement;
        response.ExpectedCreditorsClosingAtToDate = response.PreImportSupplierTotalNet + periodCreMovement;

        var debtorItemsInRange = inRangeDebtors;
        var creditorItemsInRange = inRangeCreditors;

        // Codes come from plans with a nonzero balance when importing opening balances, plus
        // in-range transaction codes when importing period transactions. Blanks are dropped and
        // duplicates removed case-insensitively.
        var customerCodes = (request.ImportPrePeriodOpeningBalances ? preDebtorPlans.Where(p => Math.Abs(p.NetBalance) > 0.005m).Select(p => p.Code) : Enumerable.Empty<string>())
            .Concat(request.ImportPeriodTransactions ? debtorItemsInRange.Select(d => d.Code) : Enumerable.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var code in customerCodes)
        {
            // An unknown code gets a placeholder master named after the code so matching and
            // display still work.
            fbData.Debtors.TryGetValue(code, out var fbMaster);
            fbMaster ??= new FbDebtorMaster { Code = code, Name = code };
            var erpMatch = FindMatchingCustomer(fbMaster, erpCustomers);
            // Matched and new counts are per distinct code, not per transaction.
            if (erpMatch != null) response.MatchedCustomersCount++; else response.NewCustomersToCreateCount++;
            var plan = preDebtorPlans.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
            // Only codes with a pre-import balance get a summary; a code seen only in period
            // transactions is counted but not summarised.
            if (plan != null && Math.Abs(plan.NetBalance) > 0.005m)
            {
                response.PreImportCustomerSummaries.Add(new LegacyOpeningBalanceItemPreview
                {
                    LegacyCode = code, LegacyName = fbMaster.Name,
                    MatchedErpName = erpMatch?.CustomerName ?? $"[Auto-Create] {fbMaster.Name}",
                    IsNewAccount = erpMatch == null,
                    OpenItemCount = plan.Lines.Count,
                    NetBalance = plan.NetBalance
                });
            }
        }
        // Sorting by absolute balance puts -900 ahead of 500.
        response.PreImportCustomerSummaries = response.PreImportCustomerSummaries.OrderByDescending(x => Math.Abs(x.NetBalance)).ToList();

        // Supplier codes are gathered with the same rules as customer codes.
        var supplierCodes = (request.ImportPrePeriodOpeningBalances ? preCreditorPlans.Where(p => Math.Abs(p.NetBalance) > 0.005m).Select(p => p.Code) : Enumerable.Empty<string>())
            .Concat(request.ImportPeriodTransactions ? creditorItemsInRange.Select(c => c.Code) : Enumerable.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Same matching, counting and summary logic as for customers, against ERP suppliers.
        foreach (var code in supplierCodes)
        {
            fbData.Creditors.TryGetValue(code, out var fbMaster);
            fbMaster ??= new FbCreditorMaster { Code = code, Name = code };
            var erpMatch = FindMatchingSupplier(fbMaster, erpSuppliers);
            if (erpMatch != null) response.MatchedSuppliersCount++; else response.NewSuppliersToCreateCount++;
            var plan = preCreditorPlans.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
            if (plan != null && Math.Abs(plan.NetBalance) > 0.005m)
            {
                response.PreImportSupplierSummaries.Add(new LegacyOpeningBalanceItemPreview
                {
                    LegacyCode = code, LegacyName = fbMaster.Name,
                    MatchedErpName = erpMatch?.SupplierName ?? $"[Auto-Create] {fbMaster.Name}",
                    IsNewAccount = erpMatch == null,
                    OpenItemCount = plan.Lines.Count,
                    NetBalance = plan.NetBalance
                });
            }
        }
        // Same ordering by absolute balance as the customer summaries.
        response.PreImportSupplierSummaries = response.PreImportSupplierSummaries.OrderByDescending(x => Math.Abs(x.NetBalance)).ToList();

        // These TranNo sets select the debtor and creditor detail lines whose GL codes also need
        // mapping.
        var inRangeDebTranNos = inRangeDebtors.Select(d => d.TranNo).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var inRangeCreTranNos = inRangeCreditors.Select(c => c.TranNo).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // GL codes come from in-range GL rows and from detail lines of in-range subledger
        // transactions, deduplicated case-insensitively and sorted for display.
        var uniqueGlCodes = inRangeGlGroups.SelectMany(g => g.Select(r => r.GlCode))
            .Concat(fbData.DebtorDetails.Where(d => inRangeDebTranNos.Contains(d.TranNo)).Select(d => d.GlCode))
            .Concat(fbData.CreditorDetails.Where(c => inRangeCreTranNos.Contains(c.TranNo)).Select(c => c.GlCode))
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c)
            .ToList();

        foreach (var code in uniqueGlCodes)
        {
            // A code without a legacy master leaves glMaster null, so the description falls back
            // to the code itself.
            fbData.GlAccounts.TryGetValue(code, out var glMaster);
            var erpMatch = FindMatchingGlAccount(code, glMaster, erpCoa);
            if (erpMatch != null) response.MatchedGlAccountsCount++; else response.NewGlAccountsToCreateCount++;
            response.GlAccountMappings.Add(new LegacyAccountMappingPreview
            {
                LegacyCode = code, LegacyDescription = glMaster?.Description ?? code,
                TargetCodeOrName = erpMatch != null ? $"{erpMatch.AccountNumber} - {erpMatch.AccountName}" : $"[Auto-Create] {code} - {glMaster?.Description ?? code}",
                WillAutoCreate = erpMatch == null
            });
        }

        // Only counts, totals and mappings are returned; no legacy rows are passed back.
        return response;
    }
}
