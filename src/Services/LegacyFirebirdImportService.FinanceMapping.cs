/*
 * Maps imported subledger transactions into journals, allocations and bank reconciliations after
 * the raw import has run. ApplyPostImportMappingsAsync first loads the company's active VAT rates,
 * customer and vendor code maps, required account IDs, existing journals and already-posted
 * transaction keys. It then runs the receipt, invoice, vendor remittance and allocation-cascade
 * steps in that fixed order, handing each step the same collection instances. A second,
 * independent stage turns the receipt bank lines listed in result.ReceiptBankLineIds into imported
 * bank reconciliations in batches of 250. Each stage has its own try block, so a failure in
 * mapping is recorded as an error and the reconcile stage still runs.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.DTOs;
using Talnomex.Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services;

public partial class LegacyFirebirdImportService
{
    /// <summary>
    /// Picks the first active rate at exactly 15.00 and the first at 0.00, falling back to the
    /// array's first element for either; with rates [7.5, 0] the standard choice becomes 7.5. The
    /// array must not be empty, since the fallback indexes element zero.
    /// </summary>
    private static VatRate ResolveLegacyVatRate(VatRate[] activeVatRates, bool isTaxable)
    {
        VatRate std = activeVatRates.FirstOrDefault(v => v.Percentage == 15.00m) ?? activeVatRates[0];
        VatRate zero = activeVatRates.FirstOrDefault(v => v.Percentage == 0.00m) ?? activeVatRates[0];
        return FirebirdImportVatRatePolicy.SelectVatRate(isTaxable, std, zero);
    }

    // ------------------------------------------------------------------
    // Subledger-driven post-import mapping and allocation
    // ------------------------------------------------------------------

    private async Task ApplyPostImportMappingsAsync(
        AppDbContext db,
        int companyId,
        Guid systemUserId,
        LegacyFirebirdImportResultDto result,
        List<FbSubledgerTran> sbTranRows,
        List<FbSubledgerTran> apTranRows,
        List<FbSubledgerTran> rcTranRows,
        List<FbSubledgerTran> pcTranRows)
    {
        // With no active VAT rate the method returns at once, so neither mapping nor
        // auto-reconcile runs and the result is left unchanged.
        List<VatRate> activeVatRates = await db.VatRates.Where(v => v.CompanyId == companyId && v.IsActive).ToListAsync();
        if (activeVatRates.Count == 0)
        {
            return;
        }

        // These two lookups run outside the try blocks, so a duplicate customer or vendor code
        // makes ToDictionaryAsync throw to the caller rather than becoming a mapping error.
        Dictionary<string, Guid> customerByCode = await db.Customers
            .Where(c => c.CompanyId == companyId)
            .ToDictionaryAsync(c => c.CustomerCode, c => c.CustomerId);

        Dictionary<string, Guid> vendorByCode = await db.Vendors
            .Where(v => v.CompanyId == companyId)
            .ToDictionaryAsync(v => v.VendorCode, v => v.VendorId);

        var savedPostImportAllocations = new List<SavedPostImportAllocation>();

        // Declared outside the try so the reconcile stage can fall back on it; it stays empty if
        // mapping fails before it is filled.
        Guid[] generalBankAccountIds = [];

        try
        {
            // FirstAsync throws when an account number is absent, which jumps to the catch below
            // and skips every posting step; the accounts fetched with FirstOrDefaultAsync may be
            // null instead.
            Guid vatControlAccountId = (await db.ChartOfAccounts.FirstAsync(a => a.CompanyId == companyId && a.AccountNumber == "1230")).AccountId;
            Guid customerControlId = (await db.ChartOfAccounts.FirstAsync(a => a.CompanyId == companyId && a.AccountNumber == "2100")).AccountId;
            Guid salesPurchaseVatSuspenseId = (await db.ChartOfAccounts.FirstAsync(a => a.CompanyId == companyId && a.AccountNumber == "3999")).AccountId;

            Guid? vatInputId = (await db.ChartOfAccounts.FirstOrDefaultAsync(a => a.CompanyId == companyId && a.AccountNumber == "2150"))?.AccountId;
            Guid? vatOutputId = (await db.ChartOfAccounts.FirstOrDefaultAsync(a => a.CompanyId == companyId && a.AccountNumber == "2151"))?.AccountId;

            Guid vendorControlId = (await db.ChartOfAccounts.FirstAsync(a => a.CompanyId == companyId && a.AccountNumber == "2100")).AccountId;
            Guid salesAccountId = (await db.ChartOfAccounts.FirstAsync(a => a.CompanyId == companyId && a.AccountNumber == "4100")).AccountId;
            Guid openingBalanceOffsetId = (await db.ChartOfAccounts.FirstAsync(a => a.CompanyId == companyId && a.AccountNumber == "5100")).AccountId;

            // When no account numbered BNK002 exists, the vendor control account is used in its
            // place.
            Guid bankMfsId = (await db.ChartOfAccounts.FirstOrDefaultAsync(a => a.CompanyId == companyId && a.AccountNumber == "BNK002"))?.AccountId ?? vendorControlId;
            generalBankAccountIds = await db.ChartOfAccounts
                .Where(a => a.CompanyId == companyId && a.IsBankAccount)
                .Select(a => a.AccountId)
                .ToArrayAsync();

            // ------------------------------------------------------------
            // Preload immutable maps before any processing loop
            // ------------------------------------------------------------
            List<JournalEntry> existingJournalEntries = await db.Set<JournalEntry>()
                .Include(j => j.Lines)
                .Where(j => j.CompanyId == companyId)
                .ToListAsync();

            HashSet<Guid> existingJournalIdSet = existingJournalEntries.Select(j => j.JournalId).ToHashSet();

            // Only postings whose journal still exists count, so a transaction whose journal has
            // been deleted is no longer treated as posted; keys are trimmed and uppercased for
            // comparison.
            HashSet<string> postedSbTranKeys = (await db.Set<PostedSubledgerTran>().Where(p => p.CompanyId == companyId && p.Module == "SB").ToListAsync())
                .Where(p => existingJournalIdSet.Contains(p.JournalId))
                .Select(p => p.ImportTranKey)
                .ToHashSet()
                .Select(k => k.Trim().ToUpperInvariant())
                .ToHashSet();

            HashSet<string> postedApTranKeys = (await db.Set<PostedSubledgerTran>().Where(p => p.CompanyId == companyId && p.Module == "AP").ToListAsync())
                .Where(p => existingJournalIdSet.Contains(p.JournalId))
                .Select(p => p.ImportTranKey)
                .ToHashSet()
                .Select(k => k.Trim().ToUpperInvariant())
                .ToHashSet();

            // Vendors are selected by the C comparison on their legacy GL code or vendor code, and
            // only those with Active status.
            List<Vendor> mfsCreditorVendors = await db.Vendors
                .Where(v => v.CompanyId == companyId
                            && v.Status == VendorStatus.Active
                            && (C(v.LegacyGlCode) == "MFSCRED" || C(v.VendorCode).StartsWith("MC")))
                .ToListAsync();

            // Includes vendors without a ledger account, mapping them to null; ToDictionary throws
            // on two vendors whose MFS codes match after trimming and uppercasing, which ends
            // mapping through the catch.
            Dictionary<string, Guid?> vendorMfsDefaultByCode = mfsCreditorVendors
                .Where(v => !string.IsNullOrWhiteSpace(v.MfsCode))
                .ToDictionary(v => v.MfsCode!.Trim().ToUpperInvariant(), v => (Guid?)v.LedgerAccountId);

            // Unlike the default map, this holds only vendors that have a ledger account.
            Dictionary<string, Guid> mfsCashAccountByCode = mfsCreditorVendors
                .Where(v => !string.IsNullOrWhiteSpace(v.MfsCode) && v.LedgerAccountId.HasValue)
                .ToDictionary(v => v.MfsCode!.Trim().ToUpperInvariant(), v => v.LedgerAccountId!.Value);

            foreach (Vendor v in mfsCreditorVendors)
            {
                if (string.IsNullOrWhiteSpace(v.MfsCode) || !v.LedgerAccountId.HasValue)
                {
                    continue;
                }

                // Adds a prefixed alias, so MFS code " ab " is found both as "AB" and as "MC-AB";
                // indexer assignment overwrites any existing key instead of throwing.
                string prefixed = "MC-" + v.MfsCode.Trim().ToUpperInvariant();
                vendorMfsDefaultByCode[prefixed] = v.LedgerAccountId.Value;
                mfsCashAccountByCode[prefixed] = v.LedgerAccountId.Value;
            }

            // ------------------------------------------------------------
            // SB: Customer Receipt Vouchers (RC) — post BEFORE SI to ensure
            // credit ledger entries exist when allocating open items.
            // ------------------------------------------------------------
            Dictionary<string, Guid> customerCreditAccountByCode = await BuildCustomerCreditAccountMapAsync(
                db,
                companyId,
                customerByCode,
                preserveExistingForMissingBalance: true);

            // Receipts run first; the same journal list, posted-key set and allocation list go to
            // each later step, and errors and bank line IDs are collected in result.
            await PostCustomerReceiptJournals(
                db,
                companyId,
                systemUserId,
                vatControlAccountId,
                vatOutputId,
                salesPurchaseVatSuspenseId,
                rcTranRows,
                customerByCode,
                existingJournalEntries,
                postedSbTranKeys,
                savedPostImportAllocations,
                result,
                mfsCashAccountByCode,
                generalBankAccountIds,
                customerCreditAccountByCode);

            // ------------------------------------------------------------
            // SB: Customer Invoices, Credit Notes and other non-receipt SB rows
            // ------------------------------------------------------------
            Dictionary<string, Guid> otherSbControlAccounts = await BuildOtherSbControlAccountsMapAsync(db, companyId);

            // Receives the SB posted-key set and allocation list already handed to the receipt
            // step, along with the control-account map built just above.
            await PostCustomerInvoiceJournals(
                db,
                companyId,
                systemUserId,
                customerControlId,
                vatControlAccountId,
                salesAccountId,
                vatOutputId,
                salesPurchaseVatSuspenseId,
                sbTranRows,
                customerByCode,
                mfsCreditorVendors,
                existingJournalEntries,
                postedSbTranKeys,
                savedPostImportAllocations,
                result,
                otherSbControlAccounts);

            // ------------------------------------------------------------
            // AP: Vendor invoices, Payment vouchers and MFS creditor rows
            // ------------------------------------------------------------
            await PostVendorRemittanceJournals(
                db,
                companyId,
                systemUserId,
                vendorControlId,
                bankMfsId,
                vatControlAccountId,
                vatOutputId,
                salesPurchaseVatSuspenseId,
                apTranRows,
                vendorByCode,
                mfsCreditorVendors,
                vendorMfsDefaultByCode,
                existingJournalEntries,
                postedApTranKeys,
                savedPostImportAllocations,
                result,
                otherSbControlAccounts);

            // ------------------------------------------------------------
            // Apply the actual legacy SL allocations and opening detail now that all
            // supporting CI/VI/RC/PC invoice-vouchers have been posted.
            //
            // IMPORTANT MODEL:
            //   RC = total source document in the old system.
            //   DE/AI rows = legacy allocation cascade inside that document.
            //   SL/PY opening cards = one opening document per document number,
            //   so their DE/AI rows must attach only to that same document.
            //   Those allocations (and their GL effects) are created by
            //   PostLegacyAllocationCascadesAsync using the old manual control model.
            // ------------------------------------------------------------
            await PostLegacyAllocationCascadesAsync(
                db,
                companyId,
                systemUserId,
                result,
                savedPostImportAllocations,
                vatControlAccountId,
                salesPurchaseVatSuspenseId,
                vatInputId,
                vatOutputId);
        }
        catch (Exception ex)
        {
            // Only a failure when fewer than 50 errors are already recorded is logged; the message
            // lists the exception and each inner exception on its own line. Steps after the
            // failing one do not run.
            if (result.MappingErrors.Count < 50)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Subledger mapping failed: {ex.Message}");
                Exception? inner = ex.InnerException;
                while (inner != null)
                {
                    sb.AppendLine($"  -> {inner.GetType().Name}: {inner.Message}");
                    inner = inner.InnerException;
                }

                result.MappingErrors.Add(sb.ToString().Trim());
            }
        }

        // ------------------------------------------------------------
        // Auto-reconcile the cashbook against the exact import-source rows.
        // GL/subledger-only bank effects, especially MFS-derived journals and
        // receipt charges/shortfalls, must not enter the bank recon merely
        // because they touched the same bank/control account.
        //
        // This also means a second import run cannot pull older manual
        // reconciliations back into the active statement range and create fake
        // differences. Historical manual statements can be inspected separately;
        // the import creates a clean audited import statement/reconciliation.
        // ------------------------------------------------------------
        try
        {
            // Reconciliation runs only for receipt bank lines that the posting steps added to
            // result.
            if (result.ReceiptBankLineIds.Count > 0)
            {
                // Prefers the account numbered 1010, otherwise the first bank-flagged account;
                // with neither, the whole reconcile is skipped with one error.
                Guid? bankMovementForReconciliation = (await db.ChartOfAccounts
                    .Where(a => a.CompanyId == companyId && a.AccountNumber == "1010")
                    .Select(a => (Guid?)a.AccountId)
                    .FirstOrDefaultAsync())
                    ?? generalBankAccountIds.Select(id => (Guid?)id).FirstOrDefault();

                if (bankMovementForReconciliation == null)
                {
                    result.MappingErrors.Add("Auto-reconcile skipped: no bank account exists for the reconciliation movement line.");
                }
                else
                {
                // Consume explicit receipt-bank evidence only. Do not select by CRDB date,
                // GL description, Source, RemitCode, or bank account code.
                HashSet<Guid> receiptBankLineIds = result.ReceiptBankLineIds.ToHashSet();

                var auto = new List<(Guid LineId, decimal Amt, DateTime Date, string Ref, decimal Debit, decimal Credit)>();
                foreach (Guid lineId in receiptBankLineIds)
                {
                    // Each line is loaded with its own query; lines already linked to a
                    // reconciliation are skipped without an error, so a rerun does not reconcile
                    // them twice.
                    JournalLine? line = await db.Set<JournalLine>()
                        .FirstOrDefaultAsync(l => l.JournalLineId == lineId);
                    if (line is null || line.ReconciliationLineId != null)
                    {
                        continue;
                    }

                    var j = await db.Set<JournalEntry>()
                        .FirstOrDefaultAsync(j => j.JournalId == line.JournalId);
                    if (j is null)
                    {
                        result.MappingErrors.Add($"Auto-reconcile skipped receipt bank line {lineId}: journal is missing.");
                        continue;
                    }

                    // Each check below rejects the line with its own error and moves on to the
                    // next, so one bad line never stops the others.
                    if (j.Status != JournalStatus.Posted)
                    {
                        result.MappingErrors.Add($"Auto-reconcile skipped receipt bank line {lineId}: journal {j.JournalNo} is not posted.");
                        continue;
                    }

                    if (line.LegacySource != LegacyPostingSource.SubledgerReceipt)
                    {
                        result.MappingErrors.Add($"Auto-reconcile skipped receipt bank line {lineId}: source stamp is {line.LegacySource ?? "missing"}.");
                        continue;
                    }

                    if (line.LegacyModule != "SB")
                    {
                        result.MappingErrors.Add($"Auto-reconcile skipped receipt bank line {lineId}: module stamp is {line.LegacyModule ?? "missing"}.");
                        continue;
                    }

                    if (line.LegacyTranCode != "RC")
                    {
                        result.MappingErrors.Add($"Auto-reconcile skipped receipt bank line {lineId}: transaction type is {line.LegacyTranCode ?? "missing"}.");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(line.ImportTranKey))
                    {
                        result.MappingErrors.Add($"Auto-reconcile skipped receipt bank line {lineId}: receipt transaction number is missing.");
                        continue;
                    }

                    // The debit is used when positive, otherwise the credit; debit 0 and credit
                    // 120 give 120, and both zero are rejected.
                    decimal amt = line.Debit > 0 ? line.Debit : line.Credit;
                    if (amt <= 0)
                    {
                        result.MappingErrors.Add($"Auto-reconcile skipped receipt bank line {lineId}: amount is zero.");
                        continue;
                    }

                    // The reference is used only to break ties when ordering.
                    auto.Add((line.JournalLineId, amt, j.JournalDate, $"RC-{line.ImportTranKey}", line.Debit, line.Credit));
                }

                if (auto.Count > 0)
                {


            // Numbering continues from the highest reconciliation number in the whole set, with no
            // company filter, or from 1 when there is none.
            var maxRecNr = await db.Set<BankReconciliation>()
                .Select(r => (int?)r.ReconciliationNumber)
                .MaxAsync() ?? 0;
            var autoNr = maxRecNr + 1;

            // Whether a template exists decides the approval path: immediate self-approval without
            // one, or recorded two-step approvals and posting with one.
            var template = await db.ApprovalTemplates
                .FirstOrDefaultAsync(t => t.CompanyId == companyId && t.DocumentType == "BankReconciliation");

            // Sorting by date, then amount, then reference keeps the batch boundaries the same for
            // the same input.
            var orderedAuto = auto
                .OrderBy(a => a.Date)
                .ThenBy(a => a.Amt)
                .ThenBy(a => a.Ref, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Example: 600 lines give batches starting at 0, 250 and 500, sized 250, 250 and 100,
            // each becoming its own reconciliation with a consecutive number.
            for (int i = 0; i < orderedAuto.Count; i += 250)
            {
                var batch = orderedAuto.Skip(i).Take(250).ToList();
                // The statement covers only the date span of its own batch.
                DateTime minDate = batch.Min(a => a.Date);
                DateTime maxDate = batch.Max(a => a.Date);

                var rec = new BankReconciliation
                {
                    CompanyId = companyId,
                    ReconciliationNumber = autoNr++,
                    StatementDate = maxDate,
                    BankProvider = "Imported Cashbook",
                    OpeningDate = minDate,
                    StatementOpeningBalance = 0m,
                    BankOpeningBalance = 0m,
                    BankOpeningBalanceExplicit = true,
                    StatementClosingBalance = 0m,
                    CreatedBy = systemUserId,
                    ApprovedByUserId = template is null ? systemUserId : null,
                    IsApproved = template is null,
                    ApprovedAt = template is null ? DateTime.UtcNow : null,
                };

                foreach (var (lineId, amt, _, _, _, _) in batch)
                {
                    // The statement amount is the unsigned line amount; direction is carried by
                    // the debit and credit used for the balances.
                    rec.Lines.Add(new BankReconciliationLine
                    {
                        CompanyId = companyId,
                        JournalLineId = lineId,
                        StatementAmount = amt,
                    });
                }

                if (template is not null)
                {
                    // Two approved steps, both by the system user, are attached only when a
                    // template exists.
                    foreach (int step in new[] { 1, 2 })
                    {
                        rec.Approvals.Add(new RecordApproval
                        {
                            RecordApprovalId = Guid.NewGuid(),
                            DocumentType = "BankReconciliation",
                            DocumentId = rec.ReconciliationId,
                            ApprovalStep = step,
                            Status = ApprovalStatus.Approved,
                            ApproverUserId = systemUserId,
                            DecisionAt = DateTime.UtcNow,
                            Comment = "Imported receipt-line batch; system approved.",
                            CreatedBy = systemUserId,
                        });
                    }
                }

                // An extra zero-valued line with no journal line closes each batch; the batch
                // number is i / 250 + 1, so i = 500 gives batch 3.
                rec.Lines.Add(new BankReconciliationLine
                {
                    CompanyId = companyId,
                    JournalLineId = null,
                    StatementAmount = 0m,
                    StatementDebit = 0m,
                    StatementCredit = 0m,
                    StatementReference = "RC-RECON-DIFF",
                    StatementNarration = $"Import difference batch {i / 250 + 1}: live receipt bank lines",
                });

                // The statement closing balance is the sum of the signed line movements, matching
                // the bank closing balance below; the difference line adds nothing to it.
                rec.StatementClosingBalance = batch.Sum(a => a.Debit - a.Credit);

                // Each batch is saved before the next, so batches already saved stay in the
                // database if a later one fails.
                db.Set<BankReconciliation>().Add(rec);
                await db.SaveChangesAsync();

                // Adds the signed movements onto the bank closing balance after the first save;
                // lines of debit 100 and credit 40 add 60. A second save then stores the new
                // value.
                foreach (var (_, _, _, _, debit, credit) in batch)
                {
                    rec.BankClosingBalance += debit - credit;
                }
                await db.SaveChangesAsync();

                if (template is not null)
                {
                    // Only template-driven reconciliations are passed on for posting.
                    await PostBankReconciliationApp.PostApprovedReconciliationAsync(db, rec);
                }
            }
                }
                }
            }
        }
        catch (Exception recEx)
        {
            // A reconcile failure adds one error regardless of the 50-error cap used by the
            // mapping stage.
            result.MappingErrors.Add($"Auto-reconcile step failed: {recEx.Message}");
        }
    }
}
