/*
 * Imports a date range of legacy debtor, creditor and general-ledger data into the accounting
 * database within one database transaction. ImportAsync loads the legacy data set once, then runs
 * fixed phases in order: fiscal periods, master mapping and creation, optional removal of earlier
 * opening-balance journals with an allocation snapshot, optional opening-balance posting, optional
 * period transaction import, allocation re-linking, bank reconciliation and a balance summary.
 * Case-insensitive dictionaries from legacy code to new ID are filled while masters are mapped and
 * feed every later phase. An exception after the transaction opens rolls it back and is rethrown,
 * so the intermediate saves persist only on commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Talnomex.Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services;

public partial class LegacyFirebirdImportService
{
    /// <summary>
    /// Returns a response whose Logs gain one entry per phase. Success and Message are set only
    /// after the commit, so a failed import surfaces as the rethrown exception rather than as a
    /// response with Success false.
    /// </summary>
    public async Task<LegacyFirebirdExecuteResponse> ImportAsync(LegacyFirebirdImportRequest request)
    {
        var response = new LegacyFirebirdExecuteResponse();
        // Splits the request's database path into the two files read below; only their file names
        // reach the log.
        var (apDbPath, glDbPath) = ResolveDatabasePaths(request.DatabasePath);

        var fromDate = request.FromDate.Date;
        var toDate = request.ToDate.Date;
        // Periods are encoded as year times 100 plus month, so year 2000 month 7 gives 200007.
        // Integer comparison then orders months, and the legacy Period fields are filtered against
        // this inclusive start and end.
        int startPeriod = fromDate.Year * 100 + fromDate.Month;
        int endPeriod = toDate.Year * 100 + toDate.Month;

        response.Logs.Add($"[Init] Connected to legacy Firebird databases: '{Path.GetFileName(apDbPath)}' and '{Path.GetFileName(glDbPath)}'.");
        response.Logs.Add($"[Init] Selected Import Range: {fromDate:yyyy-MM-dd} (Period {startPeriod}) to {toDate:yyyy-MM-dd} (Period {endPeriod}).");

        // Every later phase reads this in-memory set; the legacy databases are not queried again
        // during the import.
        var data = LoadFirebirdDataset(apDbPath, glDbPath);

        // 4.1 Compute Pre-Import Net Ledger Balances per Account
        var preImportDebtorPlans = ComputePreImportDebtorPlans(data, startPeriod, fromDate);
        // Both plan lists are computed before the transaction opens and are only read afterwards.
        // Their line dates feed period setup. When opening balances are requested, codes with a
        // net balance above half a cent feed master mapping and the plan lines become
        // opening-balance journals.
        var preImportCreditorPlans = ComputePreImportCreditorPlans(data, startPeriod, fromDate);

        // One transaction spans all phases. The SaveChangesAsync calls below write inside it and
        // become permanent only at CommitAsync near the end.
        using var tx = await _db.Database.BeginTransactionAsync();
        try
        {
            // 5.1 Verify and Auto-Create Fiscal Periods in Database based on Journal Dates and Period bounds
            var allClipDates = new List<DateTime> { fromDate.AddDays(-1), fromDate, toDate };
            // The day before the range, its first and last day, and every opening-balance line
            // date are collected and passed on, because GetPeriodId only finds periods present in
            // the map that EnsureFinancialPeriodsAsync returns.
            allClipDates.AddRange(preImportDebtorPlans.SelectMany(p => p.Lines.Select(l => l.Date)));
            allClipDates.AddRange(preImportCreditorPlans.SelectMany(p => p.Lines.Select(l => l.Date)));

            // The returned map is keyed by (year, month) and is captured by GetPeriodId; a month
            // missing from it makes any posting dated in that month throw.
            var periodsByYearMonth = await EnsureFinancialPeriodsAsync(allClipDates, response.Logs);
            // Forces a legacy transaction date into the month of its legacy period. A date in an
            // earlier month becomes day 1, a date in a later month becomes the last day, and a
            // date in the same month keeps its day. For period 200002, which has 29 days, a date
            // in 200003 becomes day 29 of 200002, so the journal lands in the period the legacy
            // row names.
            static DateTime ClampDateToPeriod(DateTime rawDate, int periodYm)
            {
                int py = periodYm / 100;
                int pm = periodYm % 100;
                int daysInMonth = DateTime.DaysInMonth(py, pm);
                if (rawDate.Year < py || (rawDate.Year == py && rawDate.Month < pm))
                    return new DateTime(py, pm, 1);
                if (rawDate.Year > py || (rawDate.Year == py && rawDate.Month > pm))
                    return new DateTime(py, pm, daysInMonth);
                int clampedDay = Math.Max(1, Math.Min(rawDate.Day, daysInMonth));
                return new DateTime(py, pm, clampedDay);
            }

            // Looks up the period for a date's year and month and throws when none exists; because
            // this runs inside the try block, one unmapped date rolls back the whole import.
            Guid GetPeriodId(DateTime date)
            {
                var key = (date.Year, date.Month);
                if (!periodsByYearMonth.TryGetValue(key, out var id))
                    throw new Exception($"No Financial Period found for date {date:yyyy-MM-dd}. Missing fiscal setup.");
                return id;
            }

            // Load existing masters
            var customers = await _db.CustomerAccounts.ToListAsync();
            // Masters are loaded in full and tracked. Each entity created below is added both to
            // the context and to these lists, so matching later in the same run sees it.
            var suppliers = await _db.SupplierAccounts.ToListAsync();
            var allAccounts = await _db.ChartOfAccounts.ToListAsync();
            var costCenters = await _db.CostCenters.ToListAsync();
            var vatRates = await _db.VatRates.ToListAsync();

            // The first rates at exactly 15 and 0 percent are picked. Either may be null when no
            // such rate exists, and that null is then written to document and cashbook lines'
            // VatRateId.
            var vatStandardId = vatRates.FirstOrDefault(v => v.Percentage == 15m)?.VatRateId;
            var vatZeroId = vatRates.FirstOrDefault(v => v.Percentage == 0m)?.VatRateId;

            // Every inactive chart account is switched to active here; the change is written by
            // the first SaveChangesAsync after master mapping.
            foreach (var inactiveAccount in allAccounts.Where(a => !a.IsActive))
            {
                inactiveAccount.IsActive = true;
            }

            // These maps translate legacy codes to new IDs ignoring case. They are filled only
            // before any posting starts. A debtor or creditor row whose code is absent is skipped,
            // while an absent GL code falls back to a default account.
            var customerAccountIdByCode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            var supplierAccountIdByCode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            var glAccountIdByCode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            var costCenterCodeToId = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

            // Returns the mapped account for a legacy GL code, or the given fallback when the code
            // is blank or unmapped. For example, an unknown code on a receipt resolves to the
            // BNK002 account passed in as the fallback.
            Guid ResolveGlAccountId(string glCode, Guid fallbackId)
            {
                if (!string.IsNullOrWhiteSpace(glCode) && glAccountIdByCode.TryGetValue(glCode, out var accountId))
                    return accountId;
                return fallbackId;
            }

            // Map legacy cost centres
            foreach (var cc in data.CostCenters.Values)
            {
                // A legacy cost centre matches an existing one by code ignoring case, or by equal
                // names after NormalizeAlphanumeric. The first match in list order wins, and
                // centres created earlier in this loop are included.
                var costCenter = costCenters.FirstOrDefault(c =>
                    string.Equals(c.CostCenterCode, cc.Code, StringComparison.OrdinalIgnoreCase) ||
                    NormalizeAlphanumeric(c.CostCenterName) == NormalizeAlphanumeric(cc.Description));

                if (costCenter == null)
                {
                    // With no match, a new active centre is created. It is named after the legacy
                    // description, or after the legacy code when the description is blank.
                    costCenter = new CostCenter
                    {
                        CostCenterId = Guid.NewGuid(),
                        CostCenterCode = cc.Code,
                        CostCenterName = string.IsNullOrWhiteSpace(cc.Description) ? cc.Code : cc.Description,
                        Description = "Imported from Legacy Firebird",
                        IsActive = true
                    };
                    _db.CostCenters.Add(costCenter);
                    costCenters.Add(costCenter);
                }

                // A later legacy centre with the same code overwrites the earlier mapping.
                costCenterCodeToId[cc.Code] = costCenter.CostCenterId;
            }

            // Debtor rows inside the period range, excluding types DQ and DO, are ordered by
            // period, date and number. This order decides which of two rows with the same number
            // is imported, since the later one is skipped as a duplicate.
            var debRows = data.DebtorTrans
                .Where(d => d.Period >= startPeriod && d.Period <= endPeriod &&
                            !string.Equals(d.TranType, "DQ", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(d.TranType, "DO", StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.Period)
                .ThenBy(t => t.TranDate)
                .ThenBy(t => t.TranNo)
                .ToList();

            // Creditor rows get the same range filter and ordering, excluding types DI and CO.
            var creRows = data.CreditorTrans
                .Where(c => c.Period >= startPeriod && c.Period <= endPeriod &&
                            !string.Equals(c.TranType, "DI", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(c.TranType, "CO", StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.Period)
                .ThenBy(t => t.TranDate)
                .ThenBy(t => t.TranNo)
                .ToList();

            // GL rows are grouped by period, type and number. Type and number are upper-cased so
            // the keys equal the upper-cased batch keys built from debtor and creditor rows later;
            // a GL batch typed 'dc' still matches a debtor row typed 'DC'.
            var glGroups = data.GlRows
                .Where(g => g.Period >= startPeriod && g.Period <= endPeriod)
                .GroupBy(g => (g.Period, TranType: g.TranType.ToUpperInvariant(), TranNo: g.TranNo.ToUpperInvariant()))
                .OrderBy(g => g.Key.Period)
                .ThenBy(g => g.Key.TranNo)
                .ToList();

            // Map legacy customers
            int createdCustomers = 0;
            // Customer codes to map are those of opening-balance plans with a net balance above
            // half a cent, when opening balances are requested, plus those of in-range debtor
            // rows, when transactions are requested. Blanks are dropped and duplicates are removed
            // ignoring case.
            var debtorCodes = (request.ImportPrePeriodOpeningBalances
                    ? preImportDebtorPlans.Where(p => Math.Abs(p.NetBalance) > 0.005m).Select(p => p.Code)
                    : Enumerable.Empty<string>())
                .Concat(request.ImportPeriodTransactions
                    ? debRows.Select(d => d.Code)
                    : Enumerable.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase);

            // When the legacy master is missing, a placeholder whose name is the code is used, so
            // every selected code still gets a customer.
            foreach (var debtorCode in debtorCodes)
            {
                data.Debtors.TryGetValue(debtorCode, out var debtorMaster);
                if (debtorMaster == null)
                {
                    debtorMaster = new FbDebtorMaster { Code = debtorCode, Name = debtorCode };
                }

                // FindMatchingCustomer receives the live list, which includes customers created
                // earlier in this loop.
                var customer = FindMatchingCustomer(debtorMaster, customers);
                if (customer == null)
                {
                    // New customers take the trimmed legacy name, or the code when the name is
                    // blank. They also take the legacy registration, VAT, address and credit
                    // limit, with 30-day terms and no suspension.
                    customer = new CustomerAccount
                    {
                        CustomerAccountId = Guid.NewGuid(),
                        CustomerName = string.IsNullOrWhiteSpace(debtorMaster.Name) ? debtorCode : debtorMaster.Name.Trim(),
                        RegistrationNumber = debtorMaster.RegNo,
                        VatNumber = debtorMaster.VatNo,
                        AddressInformation = debtorMaster.Address,
                        CreditLimit = debtorMaster.CreditLimit,
                        Terms = 30,
                        IsSuspended = false
                    };
                    _db.CustomerAccounts.Add(customer);
                    customers.Add(customer);
                    createdCustomers++;
                }

                // The map is keyed by the code as it appeared in the legacy data; lookups ignore
                // case.
                customerAccountIdByCode[debtorCode] = customer.CustomerAccountId;
            }

            // Map legacy suppliers
            int createdSuppliers = 0;
            // Supplier codes are chosen the same way from creditor plans and in-range creditor
            // rows.
            var creditorCodes = (request.ImportPrePeriodOpeningBalances
                    ? preImportCreditorPlans.Where(p => Math.Abs(p.NetBalance) > 0.005m).Select(p => p.Code)
                    : Enumerable.Empty<string>())
                .Concat(request.ImportPeriodTransactions
                    ? creRows.Select(c => c.Code)
                    : Enumerable.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var creditorCode in creditorCodes)
            {
                data.Creditors.TryGetValue(creditorCode, out var creditorMaster);
                if (creditorMaster == null)
                {
                    creditorMaster = new FbCreditorMaster { Code = creditorCode, Name = creditorCode };
                }

                // Matching and creation mirror the customer loop; new suppliers also take the
                // legacy telephone number.
                var supplier = FindMatchingSupplier(creditorMaster, suppliers);
                if (supplier == null)
                {
                    supplier = new SupplierAccount
                    {
                        SupplierAccountId = Guid.NewGuid(),
                        SupplierName = string.IsNullOrWhiteSpace(creditorMaster.Name) ? creditorCode : creditorMaster.Name.Trim(),
                        RegistrationNumber = creditorMaster.RegNo,
                        VatNumber = creditorMaster.VatNo,
                        AddressInformation = creditorMaster.Address,
                        TelephoneNumber = creditorMaster.Tel,
                        CreditLimit = creditorMaster.CreditLimit,
                        Terms = 30,
                        IsSuspended = false
                    };
                    _db.SupplierAccounts.Add(supplier);
                    suppliers.Add(supplier);
                    createdSuppliers++;
                }

                supplierAccountIdByCode[creditorCode] = supplier.SupplierAccountId;
            }

            // Map legacy GL accounts
            var inRangeDebTranNos = debRows.Select(d => d.TranNo).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var inRangeCreTranNos = creRows.Select(c => c.TranNo).ToHashSet(StringComparer.OrdinalIgnoreCase);

            int createdGlAccounts = 0;
            // GL codes come from in-range GL batches and from the details of in-range debtor and
            // creditor rows. Blank codes are dropped and duplicates are removed ignoring case.
            var glCodes = glGroups.SelectMany(g => g.Select(r => r.GlCode))
                .Concat(data.DebtorDetails.Where(d => inRangeDebTranNos.Contains(d.TranNo)).Select(d => d.GlCode))
                .Concat(data.CreditorDetails.Where(c => inRangeCreTranNos.Contains(c.TranNo)).Select(c => c.GlCode))
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var glCode in glCodes)
            {
                data.GlAccounts.TryGetValue(glCode, out var glMaster);
                // The legacy GL master may be null here. FindMatchingGlAccount gets the code, that
                // master and the live account list, which includes accounts created earlier in
                // this loop.
                var account = FindMatchingGlAccount(glCode, glMaster, allAccounts);
                if (account == null)
                {
                    // The category comes from the legacy GL type: 0 gives 110, 1 gives 400, and
                    // any other type or a missing master gives 600.
                    int categoryId = glMaster?.GlType switch
                    {
                        0 => 110,
                        1 => 400,
                        _ => 600
                    };

                    // Account numbers are cut to 20 characters, so a 25-character code keeps its
                    // first 20.
                    var accountNumber = glCode.Length > 20 ? glCode.Substring(0, 20) : glCode;
                    var accountName = string.IsNullOrWhiteSpace(glMaster?.Description) ? glCode : glMaster.Description.Trim();

                    // A new account is a bank account only when its code starts with BANK, its
                    // number does not start with BNK007 and its name does not contain 'loan', all
                    // checked ignoring case. bankAccountIds below is built from this flag.
                    account = new ChartOfAccount
                    {
                        AccountId = Guid.NewGuid(),
                        AccountNumber = accountNumber,
                        AccountName = accountName,
                        CategoryId = categoryId,
                        IsGroup = false,
                        IsActive = true,
                        IsBankAccount = glCode.StartsWith("BANK", StringComparison.OrdinalIgnoreCase)
                            && !accountNumber.StartsWith("BNK007", StringComparison.OrdinalIgnoreCase)
                            && !accountName.Contains("loan", StringComparison.OrdinalIgnoreCase)
                    };
                    _db.ChartOfAccounts.Add(account);
                    allAccounts.Add(account);
                    createdGlAccounts++;
                }

                // Existing and created accounts alike are recorded, so ResolveGlAccountId resolves
                // every collected code.
                glAccountIdByCode[glCode] = account.AccountId;
            }

            // Persists new masters and reactivated accounts within the transaction before any
            // journal refers to them.
            await _db.SaveChangesAsync();
            response.Logs.Add($"[Masters] Customers mapped: {customerAccountIdByCode.Count} ({createdCustomers} auto-created). Suppliers mapped: {supplierAccountIdByCode.Count} ({createdSuppliers} auto-created). GL Accounts mapped: {glAccountIdByCode.Count} ({createdGlAccounts} auto-created).");

            // 5.2 Identify mapped system control accounts
            var debtorsControlId = allAccounts.First(a => a.AccountNumber == "1230").AccountId;
            var creditorsControlId = allAccounts.First(a => a.AccountNumber == "2100").AccountId;
            var obEquityId = allAccounts.First(a => a.AccountNumber == "3999").AccountId;
            var vatOutId = allAccounts.First(a => a.AccountNumber == "2150").AccountId;
            var vatInId = allAccounts.First(a => a.AccountNumber == "2151").AccountId;
            var salesRevId = allAccounts.First(a => a.AccountNumber == "4100").AccountId; // Default Sales
            var suppliesId = allAccounts.First(a => a.AccountNumber == "5100").AccountId; // Default Expenses
            var bankFnbId = allAccounts.First(a => a.AccountNumber == "BNK002").AccountId; // Default Bank
            // Bank accounts are every account flagged IsBankAccount, including accounts just
            // created under the BANK rule above. This set decides which journal lines count as
            // bank lines for cash-bank records and reconciliation.
            var bankAccountIds = allAccounts.Where(a => a.IsBankAccount).Select(a => a.AccountId).ToHashSet();

            // 5.3 Remove Existing Opening Balance Entries if requested (Idempotency / Reset)
            var savedPostImportAllocations = new List<SavedPostImportAllocation>();
            if (request.RemoveExistingOpeningBalances)
            {
                // Opening-balance journals are those dated on or before the range end that have a
                // 3999 line and either a 1230 line with a customer or a 2100 line with a supplier.
                // Their lines are loaded with them.
                var obJournals = await _db.JournalEntries
                    .Include(j => j.Lines)
                    .Where(j => j.JournalDate <= toDate &&
                                j.Lines.Any(l => l.AccountId == obEquityId) &&
                                j.Lines.Any(l => (l.AccountId == debtorsControlId && l.CustomerAccountId != null) ||
                                                 (l.AccountId == creditorsControlId && l.SupplierAccountId != null)))
                    .ToListAsync();

                // Perform targeted OB detection (including pre-import OBs < fromDate)
                var obLineIds = obJournals.SelectMany(j => j.Lines.Select(l => l.JournalLineId)).ToHashSet();
                // For each allocation, these lookups give the removed opening-balance line and its
                // journal, whose reference is kept in the snapshot.
                var obJournalsById = obJournals.ToDictionary(j => j.JournalId);
                var obLineById = obJournals.SelectMany(j => j.Lines).ToDictionary(l => l.JournalLineId);

                // When no such journals exist, nothing is deleted and only a log entry is written.
                if (obLineIds.Count > 0)
                {
                    // Find all allocations linked to OB lines
                    var linkedAllocs = await _db.SubLedgerAllocations
                        .Include(a => a.SourceLine).ThenInclude(l => l!.Journal)
                        .Include(a => a.TargetLine).ThenInclude(l => l!.Journal)
                        .Where(a => obLineIds.Contains(a.SourceLineId) || obLineIds.Contains(a.TargetLineId))
                        .ToListAsync();

                    // Snapshot surviving allocation relationships before deleting OB lines
                    foreach (var alloc in linkedAllocs)
                    {
                        // Each allocation touching an opening-balance line is classified by which
                        // side is being removed. An allocation with both sides removed, or whose
                        // surviving line was not loaded, is deleted without a snapshot.
                        bool sourceIsOb = obLineIds.Contains(alloc.SourceLineId);
                        bool targetIsOb = obLineIds.Contains(alloc.TargetLineId);

                        // The surviving target's AllocatedAmount drops by the allocation amount,
                        // floored at zero: 500 allocated minus a 200 allocation leaves 300, and
                        // minus 600 leaves 0. Customer and supplier come from the allocation, or
                        // else from the opening-balance line.
                        if (sourceIsOb && !targetIsOb && alloc.TargetLine != null)
                        {
                            // Source is OB, Target is surviving (e.g. Invoice or Receipt)
                            var obLine = obLineById[alloc.SourceLineId];
                            var obJournal = obJournalsById[obLine.JournalId];

                            // Decrement surviving target line's allocated amount
                            alloc.TargetLine.AllocatedAmount = Math.Max(0m, alloc.TargetLine.AllocatedAmount - alloc.Amount);

                            savedPostImportAllocations.Add(new SavedPostImportAllocation
                            {
                                SurvivingLineId = alloc.TargetLineId,
                                SurvivingLineIsSource = false,
                                CustomerAccountId = alloc.CustomerAccountId ?? obLine.CustomerAccountId,
                                SupplierAccountId = alloc.SupplierAccountId ?? obLine.SupplierAccountId,
                                OriginalObReference = obJournal.Reference,
                                Amount = alloc.Amount,
                                DateAllocated = alloc.DateAllocated
                            });
                        }
                        else if (targetIsOb && !sourceIsOb && alloc.SourceLine != null)
                        {
                            // Target is OB, Source is surviving (e.g. Receipt against OB)
                            var obLine = obLineById[alloc.TargetLineId];
                            var obJournal = obJournalsById[obLine.JournalId];

                            // Decrement surviving source line's allocated amount
                            alloc.SourceLine.AllocatedAmount = Math.Max(0m, alloc.SourceLine.AllocatedAmount - alloc.Amount);

                            // Mirrors the branch above with the surviving line on the source side,
                            // so SurvivingLineIsSource is recorded as true.
                            savedPostImportAllocations.Add(new SavedPostImportAllocation
                            {
                                SurvivingLineId = alloc.SourceLineId,
                                SurvivingLineIsSource = true,
                                CustomerAccountId = alloc.CustomerAccountId ?? obLine.CustomerAccountId,
                                SupplierAccountId = alloc.SupplierAccountId ?? obLine.SupplierAccountId,
                                OriginalObReference = obJournal.Reference,
                                Amount = alloc.Amount,
                                DateAllocated = alloc.DateAllocated
                            });
                        }
                    }

                    // Allocations are removed first, then lines, then journals. The deletion is
                    // saved before new opening balances are posted in the same transaction.
                    _db.SubLedgerAllocations.RemoveRange(linkedAllocs);
                    _db.JournalLines.RemoveRange(obJournals.SelectMany(j => j.Lines));
                    _db.JournalEntries.RemoveRange(obJournals);
                    await _db.SaveChangesAsync();

                    response.RemovedOpeningBalanceJournals = obJournals.Count;
                    response.Logs.Add($"[Cleanup] Removed {obJournals.Count} existing Customer/Supplier Opening Balance journals and snapshotted {savedPostImportAllocations.Count} post-import allocations for re-linking.");
                }
                else
                {
                    response.Logs.Add($"[Cleanup] No existing Customer/Supplier Opening Balance journals found to remove.");
                }
            }

            // These maps send a legacy transaction number to its control-account line. Opening
            // balances fill them first, period imports overwrite entries with the same number, and
            // both maps are handed to the allocation step.
            var openingGlLineByLegacyRef = new Dictionary<string, JournalLine>(StringComparer.OrdinalIgnoreCase);
            var supplierOpeningGlLineByTranNo = new Dictionary<string, JournalLine>(StringComparer.OrdinalIgnoreCase);

            // 5.4 Import Pre-Import Opening Balances (if enabled by Admin)
            if (request.ImportPrePeriodOpeningBalances)
            {
                // Plans whose code was not mapped are skipped, for example a plan with a net
                // balance under half a cent whose code has no in-range transaction.
                foreach (var plan in preImportDebtorPlans)
                {
                    if (!customerAccountIdByCode.TryGetValue(plan.Code, out var customerAccountId))
                        continue;

                    foreach (var line in plan.Lines)
                    {
                        // Lines whose debit and credit differ by less than half a cent produce no
                        // journal.
                        if (Math.Abs(line.Debit - line.Credit) < 0.005m) continue; // Skip zero-valued lines

                        var dtrans = line.Date.Date;

                        // Each plan line becomes its own posted journal on the line's date. That
                        // date was added to the period dates earlier, so GetPeriodId finds its
                        // month.
                        var journal = new JournalEntry
                        {
                            JournalId = Guid.NewGuid(),
                            JournalDate = dtrans,
                            FinancialPeriodId = GetPeriodId(dtrans),
                            Reference = line.Reference,
                            Description = line.Description,
                            IsPosted = true,
                            CreatedAt = DateTime.UtcNow
                        };

                        // Debit Side: Debtors Control (1230) with CustomerAccountId
                        var debLine = new JournalLine
                        {
                            JournalLineId = Guid.NewGuid(),
                            JournalId = journal.JournalId,
                            AccountId = debtorsControlId,
                            CustomerAccountId = customerAccountId,
                            Debit = line.Debit,
                            Credit = line.Credit,
                            Narration = line.Description
                        };

                        // Credit/Debit Side: Opening Balance Equity (3999) - Flipped
                        var obLine = new JournalLine
                        {
                            JournalLineId = Guid.NewGuid(),
                            JournalId = journal.JournalId,
                            AccountId = obEquityId,
                            Debit = line.Credit,
                            Credit = line.Debit,
                            Narration = line.Description
                        };

                        // The control line copies the plan line and the equity line swaps its
                        // sides, so each journal balances: debit 200 and credit 0 give a control
                        // debit of 200 and an equity credit of 200.
                        journal.Lines.Add(debLine);
                        journal.Lines.Add(obLine);
                        _db.JournalEntries.Add(journal);

                        if (!string.IsNullOrWhiteSpace(line.LegacyTranNo))
                        {
                            // Only lines with a legacy transaction number are registered for
                            // allocation; a repeated number keeps the last line.
                            openingGlLineByLegacyRef[line.LegacyTranNo] = debLine;
                        }

                        response.CreatedCustomerOpeningBalanceJournals++;
                        // The customer net adds debit minus credit, so amounts owed by customers
                        // count as positive.
                        response.CreatedCustomerOpeningBalanceNet += (line.Debit - line.Credit);
                    }
                }

                // Supplier plans follow the same pattern against 2100, with the supplier on the
                // control line.
                foreach (var plan in preImportCreditorPlans)
                {
                    if (!supplierAccountIdByCode.TryGetValue(plan.Code, out var supplierAccountId))
                        continue;

                    foreach (var line in plan.Lines)
                    {
                        if (Math.Abs(line.Credit - line.Debit) < 0.005m) continue;

                        var dtrans = line.Date.Date;

                        var journal = new JournalEntry
                        {
                            JournalId = Guid.NewGuid(),
                            JournalDate = dtrans,
                            FinancialPeriodId = GetPeriodId(dtrans),
                            Reference = line.Reference,
                            Description = line.Description,
                            IsPosted = true,
                            CreatedAt = DateTime.UtcNow
                        };

                        // Credit Side: Creditors Control (2100) with SupplierAccountId
                        var cretLine = new JournalLine
                        {
                            JournalLineId = Guid.NewGuid(),
                            JournalId = journal.JournalId,
                            AccountId = creditorsControlId,
                            SupplierAccountId = supplierAccountId,
                            Debit = line.Debit,
                            Credit = line.Credit,
                            Narration = line.Description
                        };

                        // Debit/Credit Side: Opening Balance Equity (3999) - Flipped
                        var obLine = new JournalLine
                        {
                            JournalLineId = Guid.NewGuid(),
                            JournalId = journal.JournalId,
                            AccountId = obEquityId,
                            Debit = line.Credit,
                            Credit = line.Debit,
                            Narration = line.Description
                        };

                        journal.Lines.Add(cretLine);
                        journal.Lines.Add(obLine);
                        _db.JournalEntries.Add(journal);

                        if (!string.IsNullOrWhiteSpace(line.LegacyTranNo))
                        {
                            supplierOpeningGlLineByTranNo[line.LegacyTranNo] = cretLine;
                        }

                        response.CreatedSupplierOpeningBalanceJournals++;
                        // The supplier net adds credit minus debit, so amounts owed to suppliers
                        // count as positive: a credit of 300 adds 300.
                        response.CreatedSupplierOpeningBalanceNet += (line.Credit - line.Debit);
                    }
                }

                // Saves the opening-balance journals before period transactions are considered.
                await _db.SaveChangesAsync();
                response.Logs.Add($"[Pre-Import Opening Balances] Posted {response.CreatedCustomerOpeningBalanceJournals} Customer OB items (Net R {response.CreatedCustomerOpeningBalanceNet:N2}) and {response.CreatedSupplierOpeningBalanceJournals} Supplier OB items (Net R {response.CreatedSupplierOpeningBalanceNet:N2}) for period < {fromDate:yyyy-MM-dd}.");
            }

            // 6. Import Period Transactions
            var reconciledSourceLineIds = new HashSet<Guid>();
            // Period transactions are imported only when requested. Otherwise the reconciled-line
            // set declared above stays empty and is still passed to bank reconciliation.
            if (request.ImportPeriodTransactions)
            {
                // Fetch existing tran nos to avoid double import
                var existingCustomerDocs = await _db.CustomerTransactions.AsNoTracking()
                    .Where(c => c.DocumentDate >= fromDate && c.DocumentDate <= toDate)
                    .Select(c => c.DocumentNumber).ToListAsync();
                // Holds the document numbers of customer documents already in the date range; a
                // debtor row whose number is in this set is not imported again.
                var existingCustomerDocSet = existingCustomerDocs.ToHashSet(StringComparer.OrdinalIgnoreCase);

                var existingSupplierDocs = await _db.SupplierTransactions.AsNoTracking()
                    .Where(s => s.DocumentDate >= fromDate && s.DocumentDate <= toDate)
                    .Select(s => s.DocumentNumber).ToListAsync();
                var existingSupplierDocSet = existingSupplierDocs.ToHashSet(StringComparer.OrdinalIgnoreCase);

                var existingDebtorJournalRefs = await _db.JournalEntries.AsNoTracking()
                    .Where(j => j.JournalDate >= fromDate && j.JournalDate <= toDate && j.Lines.Any(l => l.AccountId == debtorsControlId))
                    .Select(j => j.Reference).ToListAsync();
                // References of in-range journals that touch the debtors control account give a
                // second duplicate check for debtor rows.
                var existingDebtorJournalRefSet = existingDebtorJournalRefs.ToHashSet(StringComparer.OrdinalIgnoreCase);

                var existingCreditorJournalRefs = await _db.JournalEntries.AsNoTracking()
                    .Where(j => j.JournalDate >= fromDate && j.JournalDate <= toDate && j.Lines.Any(l => l.AccountId == creditorsControlId))
                    .Select(j => j.Reference).ToListAsync();
                // The creditors control account gets the same reference check for creditor rows.
                var existingCreditorJournalRefSet = existingCreditorJournalRefs.ToHashSet(StringComparer.OrdinalIgnoreCase);

                var existingJournalRefs = await _db.JournalEntries.AsNoTracking()
                    .Where(j => j.JournalDate >= fromDate && j.JournalDate <= toDate)
                    .Select(j => j.Reference).ToListAsync();
                // References of every in-range journal, used only to skip fallback GL batches that
                // are already present.
                var existingJournalRefSet = existingJournalRefs.ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Group GL rows
                var glGroupsDict = glGroups
                    .ToDictionary(g => (g.Key.Period, g.Key.TranType, g.Key.TranNo), g => g.ToList());

                // Keys of GL batches consumed by debtor and creditor rows; the fallback loop posts
                // only the batches left out of this set.
                var handledGlBatches = new HashSet<(int Period, string TranType, string TranNo)>();

                // Group Subledger Details
                var debDetailsDict = data.DebtorDetails
                    .GroupBy(d => d.TranNo, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderBy(x => x.AutoNr).ToList(), StringComparer.OrdinalIgnoreCase);

                // Legacy detail lines are grouped by transaction number ignoring case and ordered
                // by AutoNr, which sets the SortOrder of document lines.
                var creDetailsDict = data.CreditorDetails
                    .GroupBy(c => c.TranNo, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderBy(x => x.AutoNr).ToList(), StringComparer.OrdinalIgnoreCase);

                // 6a. Import Debtors Transactions (DEBTRANS)
                foreach (var dr in debRows)
                {
                    // The batch key is recorded before any skip, so a GL batch belonging to a
                    // zero, duplicate or unmapped debtor row is not posted again by the fallback
                    // loop.
                    var batchKey = (dr.Period, dr.TranType.ToUpperInvariant(), dr.TranNo.ToUpperInvariant());
                    handledGlBatches.Add(batchKey);

                    var tran_no = dr.TranNo;
                    var tran_type = dr.TranType;
                    var period = dr.Period;
                    var tran_date = dr.TranDate;
                    var code = dr.Code;

                    var debit = dr.Debit;
                    var credit = dr.Credit;

                    // Negative amounts move to the other side: debit -50 and credit 0 become debit
                    // 0 and credit 50, and debit 0 with credit -20 becomes debit 20.
                    if (debit < 0) { credit += -debit; debit = 0; }
                    if (credit < 0) { debit += -credit; credit = 0; }

                    var amount = Math.Max(debit, credit);
                    // Rows whose larger side is under half a cent are skipped.
                    if (amount < 0.005m) continue;

                    // The number is checked against existing documents and against existing
                    // control-account journal references.
                    if (existingCustomerDocSet.Contains(tran_no)) continue;
                    if (existingDebtorJournalRefSet.Contains(tran_no)) continue;

                    // Rows whose customer code was not mapped are skipped.
                    if (!customerAccountIdByCode.TryGetValue(code, out var customerAccountId))
                        continue;

                    // The posting date is clamped into the legacy period's month before its period
                    // is looked up.
                    var dtrans = ClampDateToPeriod(tran_date, period);
                    var periodId = GetPeriodId(dtrans);
                    var vat = Math.Abs(dr.Vat);

                    // Type DC becomes a credit note, DD a debit note, DT, DR or DZ a receipt, and
                    // any other type an invoice.
                    bool isCredit = tran_type.ToUpperInvariant() == "DC";
                    bool isDebit = tran_type.ToUpperInvariant() == "DD";
                    bool isPayment = tran_type.ToUpperInvariant() == "DT" || tran_type.ToUpperInvariant() == "DR" || tran_type.ToUpperInvariant() == "DZ";

                    // Net is gross minus VAT, floored at zero: 115 with VAT 15 gives 100, while
                    // 100 with VAT 120 gives 0.
                    var netAmount = Math.Max(0, amount - vat);
                    var salesDocType = isCredit ? SalesDocumentType.CreditNote : (isDebit ? SalesDocumentType.DebitNote : (isPayment ? SalesDocumentType.Receipt : SalesDocumentType.Invoice));
                    // Receipts default to the BNK002 account and other documents to sales account
                    // 4100. The default applies both to unmapped GL codes and to the single
                    // fallback document line.
                    var defaultAccountId = salesDocType == SalesDocumentType.Receipt ? bankFnbId : salesRevId;

                    // Create Double-Entry Journal
                    var journal = new JournalEntry
                    {
                        JournalId = Guid.NewGuid(),
                        JournalDate = dtrans,
                        FinancialPeriodId = periodId,
                        Reference = tran_no,
                        Description = $"Legacy {tran_type} {tran_no} ({code})",
                        IsPosted = true,
                        CreatedAt = DateTime.UtcNow
                    };

                    // The control line carries the normalised row amounts and the customer, and is
                    // registered for allocation under the transaction number.
                    var ctrlLine = new JournalLine
                    {
                        JournalLineId = Guid.NewGuid(),
                        JournalId = journal.JournalId,
                        AccountId = debtorsControlId,
                        CustomerAccountId = customerAccountId,
                        Debit = debit,
                        Credit = credit,
                        Narration = journal.Description
                    };
                    journal.Lines.Add(ctrlLine);
                    openingGlLineByLegacyRef[tran_no] = ctrlLine;

                    if (glGroupsDict.TryGetValue(batchKey, out var glRows))
                    {
                        // DEBCNTRL rows are left out, so the debtor-side amount appears only once,
                        // on the control line built from the row.
                        var salesLines = glRows.Where(r => !string.Equals(r.GlCode, "DEBCNTRL", StringComparison.OrdinalIgnoreCase)).ToList();

                        foreach (var gl in salesLines)
                        {
                            var d = gl.Debit;
                            var c = gl.Credit;
                            // GL amounts are normalised the same way; rows that are zero on both
                            // sides add no line.
                            if (d < 0) { c += -d; d = 0; }
                            if (c < 0) { d += -c; c = 0; }
                            if (d == 0 && c == 0) continue;

                            Guid? costCenterId = null;
                            // A cost centre is attached only when the legacy cost code was mapped.
                            if (!string.IsNullOrWhiteSpace(gl.CostCode) && costCenterCodeToId.TryGetValue(gl.CostCode, out var ccId))
                            {
                                costCenterId = ccId;
                            }

                            var journalLine = new JournalLine
                            {
                                JournalLineId = Guid.NewGuid(),
                                JournalId = journal.JournalId,
                                AccountId = ResolveGlAccountId(gl.GlCode, defaultAccountId),
                                Debit = d,
                                Credit = c,
                                CostCenterId = costCenterId,
                                Narration = string.IsNullOrWhiteSpace(gl.Desc) ? journal.Description : gl.Desc
                            };

                            journal.Lines.Add(journalLine);

                            // Imported bank lines flagged as reconciled in the legacy data are
                            // collected for the bank reconciliation step.
                            if (gl.IsReconciled && bankAccountIds.Contains(journalLine.AccountId))
                            {
                                reconciledSourceLineIds.Add(journalLine.JournalLineId);
                            }
                        }
                    }

                    // Called after all GL lines are added and before the journal is queued. It
                    // receives the control line, the default account, output VAT account 2150 and
                    // the row's VAT amount.
                    BalanceJournalPreservingControlLine(journal, ctrlLine, defaultAccountId, vatOutId, vat);
                    _db.JournalEntries.Add(journal);

                    // Create document
                    var docTran = new CustomerTransaction
                    {
                        DocumentId = Guid.NewGuid(),
                        DocumentType = salesDocType,
                        DocumentNumber = tran_no,
                        CustomerAccountId = customerAccountId,
                        DocumentDate = dtrans,
                        DueDate = dtrans.AddDays(30),
                        FinancialPeriodId = periodId,
                        Reference = dr.OrderNo ?? tran_no,
                        Description = journal.Description,
                        TotalNet = netAmount,
                        TotalVat = vat,
                        TotalGross = amount,
                        Status = SalesDocumentStatus.Posted,
                        PostedJournalId = journal.JournalId
                    };

                    // With legacy details, the document gets one line per detail; otherwise a
                    // single line carries the whole net, VAT and gross.
                    if (debDetailsDict.TryGetValue(tran_no, out var details) && details.Count > 0)
                    {
                        int sort = 1;
                        foreach (var detail in details)
                        {
                            // Stock and additional descriptions are joined with ' - ', skipping
                            // blanks, and cut to 500 characters. 'Widget' with a blank additional
                            // text gives 'Widget', and two blanks fall back to the journal
                            // description.
                            var lineDesc = string.Join(" - ", new[] { detail.StockDesc, detail.AddDesc }.Where(s => !string.IsNullOrWhiteSpace(s)));
                            if (string.IsNullOrWhiteSpace(lineDesc)) lineDesc = journal.Description;

                            // Quantity 0 becomes 1 and other quantities their absolute value.
                            // Prices, VAT and totals are made non-negative, and a non-zero VAT
                            // amount picks the 15 percent rate.
                            docTran.Lines.Add(new CustomerTransactionLine
                            {
                                LineId = Guid.NewGuid(),
                                DocumentId = docTran.DocumentId,
                                Type = SalesLineType.GLAccount,
                                GlAccountId = ResolveGlAccountId(detail.GlCode, salesRevId),
                                Description = lineDesc.Length > 500 ? lineDesc.Substring(0, 500) : lineDesc,
                                Quantity = detail.Qty == 0 ? 1 : Math.Abs(detail.Qty),
                                UnitPrice = Math.Abs(detail.UnitPrice),
                                VatRateId = Math.Abs(detail.VatAmount) > 0 ? vatStandardId : vatZeroId,
                                VatAmount = Math.Abs(detail.VatAmount),
                                LineTotal = Math.Abs(detail.TotalAmount),
                                SortOrder = sort++
                            });
                        }
                    }
                    else
                    {
                        // The fallback line has quantity 1, the net as unit price and the gross as
                        // total.
                        docTran.Lines.Add(new CustomerTransactionLine
                        {
                            LineId = Guid.NewGuid(),
                            DocumentId = docTran.DocumentId,
                            Type = SalesLineType.GLAccount,
                            GlAccountId = defaultAccountId,
                            Description = journal.Description,
                            Quantity = 1,
                            UnitPrice = netAmount,
                            VatRateId = vat > 0 ? vatStandardId : vatZeroId,
                            VatAmount = vat,
                            LineTotal = amount,
                            SortOrder = 1
                        });
                    }

                    _db.CustomerTransactions.Add(docTran);

                    // Receipts also get a cash-bank transaction linked to the journal, with one
                    // line mapped to the customer.
                    if (salesDocType == SalesDocumentType.Receipt)
                    {
                        // Add cash bank transaction record for the payment
                        var bankLine = journal.Lines.FirstOrDefault(l => l != ctrlLine && bankAccountIds.Contains(l.AccountId));
                        // The bank account is that of the first non-control journal line on a bank
                        // account, or BNK002 when there is none.
                        var bankAccId = bankLine?.AccountId ?? bankFnbId;
                        // The receipt amount is credit minus debit, so a row credited with 100
                        // gives 100.
                        var receiptAmount = credit - debit;

                        // ExternalId combines the legacy period and transaction number, for
                        // example FB-200007-123.
                        var bankTrans = new CashBankTransaction
                        {
                            TransactionId = Guid.NewGuid(),
                            TransactionDate = dtrans,
                            BankAccountId = bankAccId,
                            Reference = tran_no,
                            BankDescription = journal.Description,
                            TotalAmount = receiptAmount,
                            IsPosted = true,
                            IsPreviouslyImported = true,
                            LinkedJournalId = journal.JournalId,
                            ExternalId = $"FB-{period}-{tran_no}"
                        };

                        bankTrans.Lines.Add(new CashBankTransactionLine
                        {
                            LineId = Guid.NewGuid(),
                            TransactionId = bankTrans.TransactionId,
                            MappingType = EntityMappingType.Customer,
                            TargetId = customerAccountId,
                            NetAmount = receiptAmount,
                            VatAmount = 0,
                            TotalAmount = receiptAmount,
                            Narration = journal.Description
                        });

                        _db.CashBankTransactions.Add(bankTrans);
                    }

                    // The number joins both duplicate sets, so a later row with the same number in
                    // this run is skipped.
                    existingCustomerDocSet.Add(tran_no);
                    existingDebtorJournalRefSet.Add(tran_no);
                    response.ImportedCustomerDocuments++;
                }

                // 6b. Import Creditors Transactions (CRETRANS)
                foreach (var cr in creRows)
                {
                    // A creditor row also claims the CT batch with its number, so that batch is
                    // not posted again by the fallback loop.
                    var batchKey = (cr.Period, cr.TranType.ToUpperInvariant(), cr.TranNo.ToUpperInvariant());
                    var cashBatchKey = (cr.Period, "CT", cr.TranNo.ToUpperInvariant());
                    handledGlBatches.Add(batchKey);
                    handledGlBatches.Add(cashBatchKey);

                    var tran_no = cr.TranNo;
                    var tran_type = cr.TranType;
                    var period = cr.Period;
                    var tran_date = cr.TranDate;
                    var code = cr.Code;

                    var debit = cr.Debit;
                    var credit = cr.Credit;

                    if (debit < 0) { credit += -debit; debit = 0; }
                    if (credit < 0) { debit += -credit; credit = 0; }

                    var amount = Math.Max(debit, credit);
                    if (amount < 0.005m) continue;

                    // Duplicates are detected against supplier documents and creditors-control
                    // journal references, as for debtors.
                    if (existingSupplierDocSet.Contains(tran_no)) continue;
                    if (existingCreditorJournalRefSet.Contains(tran_no)) continue;

                    if (!supplierAccountIdByCode.TryGetValue(code, out var supplierAccountId))
                        continue;

                    var dtrans = ClampDateToPeriod(tran_date, period);
                    var periodId = GetPeriodId(dtrans);
                    var vat = Math.Abs(cr.Vat);

                    // Type CC becomes a return to supplier, CD a supplier debit note, CT or CR a
                    // supplier payment, and any other type a supplier invoice. Payments default to
                    // BNK002 and all other types to expenses account 5100.
                    bool isCredit = tran_type.ToUpperInvariant() == "CC";
                    bool isDebit = tran_type.ToUpperInvariant() == "CD";
                    bool isPayment = tran_type.ToUpperInvariant() == "CT" || tran_type.ToUpperInvariant() == "CR";

                    var netAmount = Math.Max(0, amount - vat);
                    var purchaseDocType = isCredit ? PurchaseDocumentType.ReturnToSupplier : (isDebit ? PurchaseDocumentType.SupplierDebitNote : (isPayment ? PurchaseDocumentType.SupplierPayment : PurchaseDocumentType.SupplierInvoice));
                    var defaultAccountId = purchaseDocType == PurchaseDocumentType.SupplierPayment ? bankFnbId : suppliesId;

                    var journal = new JournalEntry
                    {
                        JournalId = Guid.NewGuid(),
                        JournalDate = dtrans,
                        FinancialPeriodId = periodId,
                        Reference = tran_no,
                        Description = $"Legacy {tran_type} {tran_no} ({code})",
                        IsPosted = true,
                        CreatedAt = DateTime.UtcNow
                    };

                    var ctrlLine = new JournalLine
                    {
                        JournalLineId = Guid.NewGuid(),
                        JournalId = journal.JournalId,
                        AccountId = creditorsControlId,
                        SupplierAccountId = supplierAccountId,
                        Debit = debit,
                        Credit = credit,
                        Narration = journal.Description
                    };
                    journal.Lines.Add(ctrlLine);
                    // The control line is registered in the supplier map under the transaction
                    // number, replacing any opening-balance line with that number.
                    supplierOpeningGlLineByTranNo[tran_no] = ctrlLine;

                    // Legacy cash payments may be grouped under CT instead of their own type
                    if (!glGroupsDict.TryGetValue(batchKey, out var glRows))
                    {
                        // When no batch exists under the row's own type, the CT batch with the
                        // same number is used instead.
                        glGroupsDict.TryGetValue(cashBatchKey, out glRows);
                    }

                    if (glRows != null)
                    {
                        // CRECNTRL rows are left out, so the creditor-side amount appears only
                        // once, on the control line.
                        var expenseLines = glRows.Where(r => !string.Equals(r.GlCode, "CRECNTRL", StringComparison.OrdinalIgnoreCase)).ToList();

                        foreach (var gl in expenseLines)
                        {
                            var d = gl.Debit;
                            var c = gl.Credit;
                            if (d < 0) { c += -d; d = 0; }
                            if (c < 0) { d += -c; c = 0; }
                            if (d == 0 && c == 0) continue;

                            Guid? costCenterId = null;
                            if (!string.IsNullOrWhiteSpace(gl.CostCode) && costCenterCodeToId.TryGetValue(gl.CostCode, out var ccId))
                            {
                                costCenterId = ccId;
                            }

                            var journalLine = new JournalLine
                            {
                                JournalLineId = Guid.NewGuid(),
                                JournalId = journal.JournalId,
                                AccountId = ResolveGlAccountId(gl.GlCode, defaultAccountId),
                                Debit = d,
                                Credit = c,
                                CostCenterId = costCenterId,
                                Narration = string.IsNullOrWhiteSpace(gl.Desc) ? journal.Description : gl.Desc
                            };

                            journal.Lines.Add(journalLine);

                            if (gl.IsReconciled && bankAccountIds.Contains(journalLine.AccountId))
                            {
                                reconciledSourceLineIds.Add(journalLine.JournalLineId);
                            }
                        }
                    }

                    // Balancing uses input VAT account 2151 here, in place of the output VAT
                    // account used for customers.
                    BalanceJournalPreservingControlLine(journal, ctrlLine, defaultAccountId, vatInId, vat);
                    _db.JournalEntries.Add(journal);

                    var docTran = new SupplierTransaction
                    {
                        DocumentId = Guid.NewGuid(),
                        DocumentType = purchaseDocType,
                        DocumentNumber = tran_no,
                        SupplierAccountId = supplierAccountId,
                        DocumentDate = dtrans,
                        DueDate = dtrans.AddDays(30),
                        FinancialPeriodId = periodId,
                        Reference = cr.OrderNo ?? tran_no,
                        Description = journal.Description,
                        TotalNet = netAmount,
                        TotalVat = vat,
                        TotalGross = amount,
                        Status = PurchaseDocumentStatus.Posted,
                        PostedJournalId = journal.JournalId
                    };

                    // Supplier document lines follow the same rules as customer lines, with 5100
                    // as the fallback GL account.
                    if (creDetailsDict.TryGetValue(tran_no, out var details) && details.Count > 0)
                    {
                        int sort = 1;
                        foreach (var detail in details)
                        {
                            var lineDesc = string.Join(" - ", new[] { detail.StockDesc, detail.AddDesc }.Where(s => !string.IsNullOrWhiteSpace(s)));
                            if (string.IsNullOrWhiteSpace(lineDesc)) lineDesc = journal.Description;

                            docTran.Lines.Add(new SupplierTransactionLine
                            {
                                LineId = Guid.NewGuid(),
                                DocumentId = docTran.DocumentId,
                                Type = SalesLineType.GLAccount,
                                GlAccountId = ResolveGlAccountId(detail.GlCode, suppliesId),
                                Description = lineDesc.Length > 500 ? lineDesc.Substring(0, 500) : lineDesc,
                                Quantity = detail.Qty == 0 ? 1 : Math.Abs(detail.Qty),
                                UnitPrice = Math.Abs(detail.UnitPrice),
                                VatRateId = Math.Abs(detail.VatAmount) > 0 ? vatStandardId : vatZeroId,
                                VatAmount = Math.Abs(detail.VatAmount),
                                LineTotal = Math.Abs(detail.TotalAmount),
                                SortOrder = sort++
                            });
                        }
                    }
                    else
                    {
                        docTran.Lines.Add(new SupplierTransactionLine
                        {
                            LineId = Guid.NewGuid(),
                            DocumentId = docTran.DocumentId,
                            Type = SalesLineType.GLAccount,
                            GlAccountId = defaultAccountId,
                            Description = journal.Description,
                            Quantity = 1,
                            UnitPrice = netAmount,
                            VatRateId = vat > 0 ? vatStandardId : vatZeroId,
                            VatAmount = vat,
                            LineTotal = amount,
                            SortOrder = 1
                        });
                    }

                    _db.SupplierTransactions.Add(docTran);

                    if (purchaseDocType == PurchaseDocumentType.SupplierPayment)
                    {
                        // The bank account is chosen as for customer receipts.
                        var bankLine = journal.Lines.FirstOrDefault(l => l != ctrlLine && bankAccountIds.Contains(l.AccountId));
                        var bankAccId = bankLine?.AccountId ?? bankFnbId;

                        // The amount is credit minus debit, written as -(debit - credit), so a
                        // payment debited with 100 gives -100.
                        var bankTrans = new CashBankTransaction
                        {
                            TransactionId = Guid.NewGuid(),
                            TransactionDate = dtrans,
                            BankAccountId = bankAccId,
                            Reference = tran_no,
                            BankDescription = journal.Description,
                            TotalAmount = -(debit - credit),
                            IsPosted = true,
                            IsPreviouslyImported = true,
                            LinkedJournalId = journal.JournalId,
                            ExternalId = $"FB-{period}-{tran_no}"
                        };

                        bankTrans.Lines.Add(new CashBankTransactionLine
                        {
                            LineId = Guid.NewGuid(),
                            TransactionId = bankTrans.TransactionId,
                            MappingType = EntityMappingType.Supplier,
                            TargetId = supplierAccountId,
                            NetAmount = -(debit - credit),
                            VatAmount = 0,
                            TotalAmount = -(debit - credit),
                            Narration = journal.Description
                        });

                        _db.CashBankTransactions.Add(bankTrans);
                    }

                    // Recording the number here makes a later creditor row with the same number
                    // skip.
                    existingSupplierDocSet.Add(tran_no);
                    existingCreditorJournalRefSet.Add(tran_no);
                    response.ImportedSupplierDocuments++;
                }

                // 6c. Fallback GL Batches (orphan journals or CASH PAYMENTS without DEBTRANS/CRETRANS)
                foreach (var batch in glGroups)
                {
                    // Batches consumed by debtor or creditor rows are skipped.
                    if (handledGlBatches.Contains(batch.Key)) continue;

                    var (p, tType, tNo) = batch.Key;
                    var glRowsList = batch.ToList();
                    // Every group has at least one row, so the first row's date, in load order,
                    // dates the journal.
                    var firstRow = glRowsList[0];

                    var dtrans = ClampDateToPeriod(firstRow.TranDate, p);
                    var periodId = GetPeriodId(dtrans);

                    // The reference is type, dash and number, cut to 50 characters; type AB and
                    // number 123 give AB-123.
                    var ref_no = (tType + "-" + tNo).Substring(0, Math.Min(50, (tType + "-" + tNo).Length));
                    // A batch is skipped when either that reference or the bare number is already
                    // an in-range journal reference, including references added earlier by this
                    // loop.
                    if (existingJournalRefSet.Contains(ref_no) || existingJournalRefSet.Contains(tNo))
                    {
                        continue;
                    }

                    // The journal description is the first non-blank row description, or else
                    // 'Legacy' followed by the type and number.
                    var desc = glRowsList.Select(r => r.Desc).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d)) ?? $"Legacy {tType} {tNo}";

                    var journal = new JournalEntry
                    {
                        JournalId = Guid.NewGuid(),
                        JournalDate = dtrans,
                        FinancialPeriodId = periodId,
                        Reference = ref_no,
                        Description = desc,
                        IsPosted = true,
                        CreatedAt = DateTime.UtcNow
                    };

                    foreach (var gl in glRowsList)
                    {
                        var d = gl.Debit;
                        var c = gl.Credit;
                        if (d < 0) { c += -d; d = 0; }
                        if (c < 0) { d += -c; c = 0; }
                        if (d == 0 && c == 0) continue;

                        // Unmapped GL codes fall back to expenses account 5100.
                        var acId = ResolveGlAccountId(gl.GlCode, suppliesId);

                        Guid? custId = null;
                        // A line on the debtors control account is tied to a customer when its
                        // RefAccount maps to one; the supplier link below works the same way for
                        // the creditors control account.
                        if (acId == debtorsControlId && !string.IsNullOrWhiteSpace(gl.RefAccount) && customerAccountIdByCode.TryGetValue(gl.RefAccount, out var cId))
                        {
                            custId = cId;
                        }

                        Guid? supId = null;
                        if (acId == creditorsControlId && !string.IsNullOrWhiteSpace(gl.RefAccount) && supplierAccountIdByCode.TryGetValue(gl.RefAccount, out var sId))
                        {
                            supId = sId;
                        }

                        Guid? costCenterId = null;
                        if (!string.IsNullOrWhiteSpace(gl.CostCode) && costCenterCodeToId.TryGetValue(gl.CostCode, out var costCenterVal))
                        {
                            costCenterId = costCenterVal;
                        }

                        var journalLine = new JournalLine
                        {
                            JournalLineId = Guid.NewGuid(),
                            JournalId = journal.JournalId,
                            AccountId = acId,
                            CustomerAccountId = custId,
                            SupplierAccountId = supId,
                            CostCenterId = costCenterId,
                            Debit = d,
                            Credit = c,
                            Narration = string.IsNullOrWhiteSpace(gl.Desc) ? desc : gl.Desc
                        };

                        journal.Lines.Add(journalLine);

                        if (gl.IsReconciled && bankAccountIds.Contains(journalLine.AccountId))
                        {
                            reconciledSourceLineIds.Add(journalLine.JournalLineId);
                        }
                    }

                    // Skip empty journals with no lines
                    if (journal.Lines.Count == 0) continue;

                    // Force balancing the journal in case of truncated legacy rows (to prevent dead-end unbalanced journals)
                    var jDebits = journal.Lines.Sum(l => l.Debit);
                    var jCredits = journal.Lines.Sum(l => l.Credit);
                    // Unbalanced batches are forced to balance on the first debtors control line,
                    // or on the first line when there is no such line.
                    if (jDebits != jCredits)
                    {
                        var diff = jDebits - jCredits;
                        // Balance using the debtors control line or the first line
                        var balancingLine = journal.Lines.FirstOrDefault(l => l.AccountId == debtorsControlId) ?? journal.Lines.First();
                        // Excess debits first reduce the line's debit, or else are added as
                        // credit. With debits 100 and credits 90, a line debit of 30 becomes 20,
                        // while a line debit of 5 gains a credit of 10.
                        if (diff > 0) // Debits exceed Credits, so we need extra credit
                        {
                            if (balancingLine.Debit >= diff)
                                balancingLine.Debit -= diff;
                            else
                                balancingLine.Credit += diff;
                        }
                        else // Credits exceed Debits, so we need extra debit
                        {
                            // Excess credits are handled the same way on the other side: with
                            // credits 100 and debits 90, a line credit of 30 becomes 20.
                            var needed = -diff;
                            if (balancingLine.Credit >= needed)
                                balancingLine.Credit -= needed;
                            else
                                balancingLine.Debit += needed;
                        }
                    }

                    _db.JournalEntries.Add(journal);
                    // The reference joins the set so a later batch with the same reference is
                    // skipped.
                    existingJournalRefSet.Add(ref_no);

                    // If it's a cash payment truncated or not in DEBTRANS/CRETRANS, just add a CashBankTransaction
                    var bankLines = journal.Lines.Where(l => bankAccountIds.Contains(l.AccountId)).ToList();
                    // Only GQ batches with at least one bank line become cashbook transactions;
                    // every other posted batch is counted as a general journal.
                    if (string.Equals(tType, "GQ", StringComparison.OrdinalIgnoreCase) && bankLines.Count > 0)
                    {
                        var bankAccLine = bankLines[0];
                        // The bank total sums debit minus credit over the bank lines, so money
                        // received is positive: a bank debit of 115 gives 115.
                        var bankTotalAmount = bankLines.Sum(l => l.Debit - l.Credit);

                        var otherLines = journal.Lines.Where(l => !bankAccountIds.Contains(l.AccountId)).ToList();
                        // VAT is the sum of absolute net amounts on accounts 2150 and 2151 among
                        // the non-bank lines.
                        var totalVatAmount = otherLines
                            .Where(l => l.AccountId == vatOutId || l.AccountId == vatInId)
                            .Sum(l => Math.Abs(l.Debit - l.Credit));

                        var bankTrans = new CashBankTransaction
                        {
                            TransactionId = Guid.NewGuid(),
                            TransactionDate = dtrans,
                            BankAccountId = bankAccLine.AccountId,
                            Reference = tNo,
                            BankDescription = desc,
                            TotalAmount = bankTotalAmount,
                            IsPosted = true,
                            IsPreviouslyImported = true,
                            LinkedJournalId = journal.JournalId,
                            ExternalId = $"FB-{p}-GQ-{tNo}"
                        };

                        var glLines = otherLines.Where(l => l.AccountId != vatOutId && l.AccountId != vatInId).ToList();
                        // When every non-bank line is a VAT line, those VAT lines are used as the
                        // cashbook lines.
                        if (glLines.Count == 0) glLines = otherLines;

                        foreach (var fl in glLines)
                        {
                            // Each cashbook line's net is the negated GL balance, so a GL credit
                            // of 100 gives +100, matching a bank receipt.
                            var lineNetAmount = -(fl.Debit - fl.Credit);
                            // A single line carries the whole bank total and the VAT with the bank
                            // total's sign, for example total -115 and VAT -15. With several
                            // lines, each carries its own net and zero VAT.
                            bankTrans.Lines.Add(new CashBankTransactionLine
                            {
                                LineId = Guid.NewGuid(),
                                TransactionId = bankTrans.TransactionId,
                                MappingType = EntityMappingType.GL_Account,
                                TargetId = fl.AccountId,
                                CostCenterId = fl.CostCenterId,
                                VatRateId = totalVatAmount > 0 ? vatStandardId : vatZeroId,
                                NetAmount = lineNetAmount,
                                VatAmount = glLines.Count == 1 ? (bankTotalAmount < 0 ? -totalVatAmount : totalVatAmount) : 0,
                                TotalAmount = glLines.Count == 1 ? bankTotalAmount : lineNetAmount,
                                Narration = fl.Narration
                            });
                        }

                        _db.CashBankTransactions.Add(bankTrans);
                        response.ImportedCashbookTransactions++;
                    }
                    else
                    {
                        response.ImportedGeneralJournals++;
                    }
                }

                // Saves all period journals, documents and cash-bank records in one call.
                await _db.SaveChangesAsync();
                response.Logs.Add($"[Transactions] Imported {response.ImportedCustomerDocuments} Customer documents, {response.ImportedSupplierDocuments} Supplier documents, {response.ImportedCashbookTransactions} Cashbook entries, and {response.ImportedGeneralJournals} General Journals.");
            }

            // 7. Re-Apply Prior and Mid-Period Allocations (Open Item Settlement Splits)
            int appliedAllocations = await ApplyOpenItemAllocationsAsync(data, startPeriod, endPeriod, toDate, debtorsControlId, creditorsControlId, openingGlLineByLegacyRef, supplierOpeningGlLineByTranNo, savedPostImportAllocations);
            // Allocation re-linking runs whether or not either import option was set. It receives
            // both control-line maps and the allocation snapshots.
            response.AppliedAllocations = appliedAllocations;
            response.Logs.Add($"[Allocations] Linked and reconciled {appliedAllocations} subledger open-item allocations.");

            // 7.5 Reconcile legacy bank transactions (GL_RECON = 'Y')
            var reconciledLegacyBankLines = glGroups
                .SelectMany(g => g)
                .Where(r => r.IsReconciled)
                .ToList();

            // Every in-range legacy GL row flagged as reconciled is passed, whether or not its
            // batch was imported in this run. The call also gets the bank account set, the two
            // local lookup functions and the IDs of the reconciled bank lines posted above.
            int reconciledBankCount = await ReconcileLegacyBankTransactionsAsync(
                reconciledLegacyBankLines,
                fromDate,
                toDate,
                bankAccountIds,
                ResolveGlAccountId,
                GetPeriodId,
                reconciledSourceLineIds);

            response.ReconciledBankLinesCount = reconciledBankCount;
            response.Logs.Add($"[Bank Reconciliation] Automatically reconciled {reconciledBankCount} bank GL transactions where legacy GL_RECON = 'Y'.");

            // 8. Final Ledger Reconciliation & Balancing Summary
            await RecalculateAllSubledgerBalancesAsync(debtorsControlId, creditorsControlId);

            // After subledger balances are recalculated, every posted journal line in the database
            // is read, not just the lines imported here, so the totals describe the whole ledger.
            var allJournalLines = await _db.JournalLines
                .AsNoTracking()
                .Include(l => l.Journal)
                .Where(l => l.Journal != null && l.Journal.IsPosted)
                .ToListAsync();

            // Trial balance totals sum all posted debits and all posted credits; equal totals mean
            // the ledger balances.
            response.FinalTrialBalanceDebits = allJournalLines.Sum(l => l.Debit);
            response.FinalTrialBalanceCredits = allJournalLines.Sum(l => l.Credit);

            // Debtors control is measured as debit minus credit and creditors control as credit
            // minus debit, matching the signs of the opening-balance nets above.
            response.FinalGlDebtorsControl = allJournalLines
                .Where(l => l.AccountId == debtorsControlId)
                .Sum(l => l.Debit - l.Credit);

            response.FinalGlCreditorsControl = allJournalLines
                .Where(l => l.AccountId == creditorsControlId)
                .Sum(l => l.Credit - l.Debit);

            // Subledger totals sum the CurrentBalance of every customer and every supplier, read
            // after the recalculation.
            response.FinalCustomerSubledgerTotal = await _db.CustomerAccounts.AsNoTracking().SumAsync(c => c.CurrentBalance);
            response.FinalSupplierSubledgerTotal = await _db.SupplierAccounts.AsNoTracking().SumAsync(s => s.CurrentBalance);

            // Each log line states the difference between the control account and the subledger
            // total; a difference of zero means they agree.
            response.Logs.Add($"[Reconciliation] GL 1230 Debtors Control = R {response.FinalGlDebtorsControl:N2} | Customer Subledger Total = R {response.FinalCustomerSubledgerTotal:N2} (Diff = R {response.FinalGlDebtorsControl - response.FinalCustomerSubledgerTotal:N2}).");
            response.Logs.Add($"[Reconciliation] GL 2100 Creditors Control = R {response.FinalGlCreditorsControl:N2} | Supplier Subledger Total = R {response.FinalSupplierSubledgerTotal:N2} (Diff = R {response.FinalGlCreditorsControl - response.FinalSupplierSubledgerTotal:N2}).");
            response.Logs.Add($"[Reconciliation] Trial Balance Total Debits = R {response.FinalTrialBalanceDebits:N2} | Total Credits = R {response.FinalTrialBalanceCredits:N2} (Diff = R {response.FinalTrialBalanceDebits - response.FinalTrialBalanceCredits:N2}).");

            // The response is marked successful only after the commit.
            await tx.CommitAsync();
            response.Success = true;
            response.Message = "Legacy Firebird import and opening balance reconciliation completed successfully.";
            return response;
        }
        catch (Exception)
        {
            // Rolls back every change made since the transaction began, including removed opening
            // balances and created masters, then rethrows the original exception.
            await tx.RollbackAsync();
            throw;
        }
    }

}
