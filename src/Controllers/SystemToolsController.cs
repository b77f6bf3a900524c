/*
 * Provides authorized POST maintenance endpoints that rebuild subledger and allocation figures,
 * add missing revenue or expense lines to unbalanced journals, run bank reconciliations over a
 * range of periods, pass uploaded payroll, employee and leave files to import services, and purge
 * transactional or payroll tables. Every action first awaits CheckHasRepairPermissionAsync; the
 * payroll, employee and leave actions pass allowPayrollImport so that a second permission name
 * also qualifies. Repair actions load tracked entities through the shared CompanyDbContext, change
 * them in memory and persist them with SaveChangesAsync. Purge actions run raw SQL inside one
 * database transaction and probe information_schema first so that absent tables are skipped. File
 * actions copy each non-empty upload into memory, pass the list to a service and dispose every
 * copy in a finally block.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Payroll;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Controllers
{
    /// <summary>
    /// Only authenticated callers reach any action, under the route prefix api/SystemTools; the
    /// finer per-action check is CheckHasRepairPermissionAsync.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class SystemToolsController : ControllerBase
    {
        /// <summary>
        /// The one context shared by every action, including the raw SQL purges, which also use its
        /// underlying connection for the table-existence probes.
        /// </summary>
        private readonly CompanyDbContext _context;
        /// <summary>
        /// Read for a single key, SystemTools:OwnerEmail, in CheckHasRepairPermissionAsync.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        /// <summary>
        /// Both dependencies come from dependency injection and are stored unchanged.
        /// </summary>
        public SystemToolsController(CompanyDbContext context, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _context = context;
            _configuration = configuration;
        }

        /// <summary>
        /// Grants access in two stages: first by comparing the caller's email claim with
        /// configuration, then by looking up UserPermission rows for the caller's id. The default
        /// false for allowPayrollImport means only the subledger-repair permission counts; the
        /// import actions pass true so that either permission name grants access.
        /// </summary>
        private async Task<bool> CheckHasRepairPermissionAsync(bool allowPayrollImport = false)
        {
            // Special bypass for the program owner account set in SystemTools:OwnerEmail, if any
            var email = User.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value ?? User.FindFirst("email")?.Value ?? User.FindFirst("unique_name")?.Value;
            // The email is taken from the first claim present among ClaimTypes.Email, "email" and
            // "unique_name". The comparison ignores case. If the configuration key is absent,
            // string.Equals against null is false for a non-blank email, so the method falls
            // through to the database check.
            if (!string.IsNullOrWhiteSpace(email) &&
                string.Equals(email, _configuration["SystemTools:OwnerEmail"], StringComparison.OrdinalIgnoreCase))
            {
                // This grant returns before any database query, so the owner needs no
                // UserPermission rows.
                return true;
            }

            // The id comes from NameIdentifier, or from "sub" when that is missing.
            var idClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? User.FindFirst("sub")?.Value;
            // An id that is missing or does not parse as a Guid ends in false without a database
            // query.
            if (!string.IsNullOrWhiteSpace(idClaim) && Guid.TryParse(idClaim, out var userId))
            {
                // Permission names must match these literal strings exactly. A single matching row
                // is enough, and duplicate rows make no difference to the result.
                var hasPerm = await _context.UserPermissions
                    .AnyAsync(up => up.UserId == userId && (up.Permission.PermissionName == "Screen: System Tools - Subledger Balance Repair" || (allowPayrollImport && up.Permission.PermissionName == "Screen: System Tools - VIP Payroll Import (PDF & Excel)")));
                return hasPerm;
            }

            // Reached when there is neither a matching owner email nor a usable Guid id.
            return false;
        }

        [HttpPost("repair-subledger")]
        public async Task<IActionResult> RepairSubledger([FromBody] RepairRequest request)
        {
            // The subledger repair takes the default argument, so the payroll-import permission
            // alone is not enough here.
            var hasRepairPerm = await CheckHasRepairPermissionAsync();
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to run subledger repair.");

            // Guid.Empty is what an absent or unparsable FinancialPeriodId binds to, and it is
            // rejected before any lookup.
            if (request.FinancialPeriodId == Guid.Empty)
                return BadRequest("A valid Financial Period must be selected.");

            // FindAsync looks up the period by primary key and returns null when no row matches.
            var period = await _context.FinancialPeriods.FindAsync(request.FinancialPeriodId);
            if (period == null)
                return NotFound("The selected Financial Period was not found.");

            // Every step below appends to this list, and the caller receives the whole list in the
            // response.
            var logs = new List<string>();
            logs.Add($"Starting subledger repair for period: {period.PeriodName}...");

            // 1. Get control accounts
            var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
            // The three accounts are located by account number, and FirstOrDefaultAsync takes the
            // first match if a number appears more than once.
            var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
            var equityAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "3999");

            // Any missing account ends the request with 400 before any journal is touched.
            if (debtorsAccount == null || creditorsAccount == null || equityAccount == null)
                return BadRequest("Required control accounts (1230, 2100, 3999) are missing from the Chart of Accounts.");

            // 2. Step 1: Detect & Remove duplicate opening balance journals (Customers)
            var duplicateCustOps = await _context.JournalEntries
                .Include(j => j.Lines)
                .Where(j => j.FinancialPeriodId == request.FinancialPeriodId &&
                            j.Lines.Any(l => l.CustomerAccountId != null && l.AccountId == debtorsAccount.AccountId) &&
                            j.Lines.Any(l => l.AccountId == equityAccount.AccountId))
                .ToListAsync();

            // Groups journals in the period that carry a customer line on the debtors account
            // together with a line on account 3999. The group key is the first customer on the
            // journal, the reference, the description, the journal date without its time, and the
            // net debit on the debtors customer lines. Only groups with a real customer and more
            // than one member are kept. For example, three journals for the same customer with the
            // same reference, date and 500.00 net debit form one group of three.
            var dupCustGroups = duplicateCustOps
                .GroupBy(j => new
                {
                    CustomerAccountId = j.Lines.FirstOrDefault(l => l.CustomerAccountId != null)?.CustomerAccountId ?? Guid.Empty,
                    Reference = j.Reference ?? "",
                    Description = j.Description ?? "",
                    JournalDate = j.JournalDate.Date,
                    DebitTotal = j.Lines.Where(l => l.CustomerAccountId != null && l.AccountId == debtorsAccount.AccountId).Sum(l => l.Debit - l.Credit)
                })
                .Where(g => g.Key.CustomerAccountId != Guid.Empty && g.Count() > 1)
                .ToList();

            // Counts the removed journals for the log message; groups themselves are not counted.
            int deletedCust = 0;
            foreach (var group in dupCustGroups)
            {
                // Skip(1) keeps the first journal of each group in the order the query returned
                // it, so a group of three loses two journals.
                var duplicates = group.Skip(1).ToList();
                foreach (var dup in duplicates)
                {
                    // The lines are removed explicitly together with their header, so both
                    // deletions go out in the same save.
                    _context.JournalLines.RemoveRange(dup.Lines);
                    _context.JournalEntries.Remove(dup);
                    deletedCust++;
                }
            }
            // The message is logged only when something was removed; an empty result adds no
            // customer line to the log.
            if (deletedCust > 0)
                logs.Add($"Removed {deletedCust} duplicate customer opening balance journal entries in {period.PeriodName}.");

            // 3. Step 2: Detect & Remove duplicate opening balance journals (Suppliers)
            var duplicateSuppOps = await _context.JournalEntries
                .Include(j => j.Lines)
                .Where(j => j.FinancialPeriodId == request.FinancialPeriodId &&
                            j.Lines.Any(l => l.SupplierAccountId != null && l.AccountId == creditorsAccount.AccountId) &&
                            j.Lines.Any(l => l.AccountId == equityAccount.AccountId))
                .ToListAsync();

            // Mirrors the customer grouping for suppliers. The key uses the first supplier on the
            // journal and the net credit (credit minus debit) on the creditors supplier lines, so
            // a supplier journal crediting 2100 by 750.00 groups only with others of 750.00.
            var dupSuppGroups = duplicateSuppOps
                .GroupBy(j => new
                {
                    SupplierAccountId = j.Lines.FirstOrDefault(l => l.SupplierAccountId != null)?.SupplierAccountId ?? Guid.Empty,
                    Reference = j.Reference ?? "",
                    Description = j.Description ?? "",
                    JournalDate = j.JournalDate.Date,
                    CreditTotal = j.Lines.Where(l => l.SupplierAccountId != null && l.AccountId == creditorsAccount.AccountId).Sum(l => l.Credit - l.Debit)
                })
                .Where(g => g.Key.SupplierAccountId != Guid.Empty && g.Count() > 1)
                .ToList();

            // Counts removed supplier journals for the log message.
            int deletedSupp = 0;
            foreach (var group in dupSuppGroups)
            {
                // As for customers, the first journal of each group is kept and the rest are
                // queued for deletion.
                var duplicates = group.Skip(1).ToList();
                foreach (var dup in duplicates)
                {
                    // Removes the duplicate's lines and then its header.
                    _context.JournalLines.RemoveRange(dup.Lines);
                    _context.JournalEntries.Remove(dup);
                    deletedSupp++;
                }
            }
            // Supplier duplicates are logged only when at least one was removed.
            if (deletedSupp > 0)
                logs.Add($"Removed {deletedSupp} duplicate supplier opening balance journal entries in {period.PeriodName}.");

            // Save changes so subsequent queries reflect deletions
            await _context.SaveChangesAsync();

            // 4. Step 3: Recalculate Current Balances from scratch for all Customer Accounts
            logs.Add("Recalculating current balances for all customer accounts...");
            // Loads every customer account, not only those touched in the chosen period, because
            // balances are rebuilt from all posted lines.
            var allCustomers = await _context.CustomerAccounts.ToListAsync();
            // Counts only the accounts whose stored balance differed from the recomputed one.
            int custBalUpdated = 0;
            // Runs one sum query per customer, so the number of queries grows with the number of
            // customer accounts.
            foreach (var cust in allCustomers)
            {
                // Balance is the sum of debit minus credit over posted debtors-account lines
                // tagged with this customer, across every period. For example, posted debits of
                // 1,200.00 and credits of 450.00 give 750.00.
                decimal sumDebit = await _context.JournalLines
                    .Where(l => l.AccountId == debtorsAccount.AccountId && l.CustomerAccountId == cust.CustomerAccountId && l.Journal.IsPosted)
                    .SumAsync(l => l.Debit - l.Credit);

                // Assignment only on change keeps the counter accurate. The new values are written
                // by the SaveChangesAsync that follows the allocation resync.
                if (cust.CurrentBalance != sumDebit)
                {
                    cust.CurrentBalance = sumDebit;
                    custBalUpdated++;
                }
            }
            logs.Add($"Updated balances for {custBalUpdated} customer accounts.");

            // 5. Step 4: Recalculate Current Balances from scratch for all Supplier Accounts
            logs.Add("Recalculating current balances for all supplier accounts...");
            // Loads every supplier account, whatever the period.
            var allSuppliers = await _context.SupplierAccounts.ToListAsync();
            // Counts suppliers whose stored balance was replaced.
            int suppBalUpdated = 0;
            // Issues one query per supplier.
            foreach (var supp in allSuppliers)
            {
                // Supplier balances are measured as credit minus debit on the creditors account,
                // so posted credits of 900.00 and debits of 300.00 give 600.00.
                decimal sumCredit = await _context.JournalLines
                    .Where(l => l.AccountId == creditorsAccount.AccountId && l.SupplierAccountId == supp.SupplierAccountId && l.Journal.IsPosted)
                    .SumAsync(l => l.Credit - l.Debit);

                // Only differing balances are overwritten and counted.
                if (supp.CurrentBalance != sumCredit)
                {
                    // Held in the change tracker until the save after the allocation step.
                    supp.CurrentBalance = sumCredit;
                    suppBalUpdated++;
                }
            }
            logs.Add($"Updated balances for {suppBalUpdated} supplier accounts.");

            // 6. Step 5: Resync JournalLine.AllocatedAmount & ForeignAllocatedAmount from actual SubLedgerAllocations
            logs.Add("Resynchronizing JournalLines.AllocatedAmount & ForeignAllocatedAmount with actual allocations...");
            // Projects only the columns needed from every allocation in the database; the period
            // filter does not apply to this step.
            var allAllocations = await _context.SubLedgerAllocations
                .Select(a => new
                {
                    a.SourceLineId,
                    a.TargetLineId,
                    a.Amount,
                    a.ForeignAmount,
                    a.RealizedFxGainLoss,
                    a.CustomerAccountId,
                    a.SupplierAccountId
                })
                .ToListAsync();

            // Both maps are keyed by journal line id and accumulate totals, because a line can
            // appear in many allocations, either as the source or as the target.
            var allocBaseMap = new Dictionary<Guid, decimal>();
            // Holds the foreign-currency counterpart of the base totals in allocBaseMap.
            var allocForeignMap = new Dictionary<Guid, decimal>();
            // Each allocation adds to two lines: its source line and its target line.
            foreach (var a in allAllocations)
            {
                // Base amount allocation calculation:
                // For customers: settlement + realized FX gain/loss = base amount cleared
                // For suppliers: settlement - realized FX gain/loss = base cost cleared
                bool isCust = a.CustomerAccountId != null;
                // For example, an allocation of Amount 100.00 with RealizedFxGainLoss 5.00 credits
                // 105.00 to the source line for a customer, but 95.00 for a supplier. The target
                // line gets 100.00 in both cases.
                decimal srcBaseAmt = isCust ? (a.Amount + a.RealizedFxGainLoss) : (a.Amount - a.RealizedFxGainLoss);
                // GetValueOrDefault starts a line that has no entry yet at zero.
                allocBaseMap[a.SourceLineId] = allocBaseMap.GetValueOrDefault(a.SourceLineId) + srcBaseAmt;
                allocBaseMap[a.TargetLineId] = allocBaseMap.GetValueOrDefault(a.TargetLineId) + a.Amount;

                // A positive ForeignAmount is used for both sides. Otherwise each side falls back
                // to its base figure, so an allocation without a foreign amount makes the foreign
                // total equal the base total.
                decimal srcFxAmt = a.ForeignAmount > 0 ? a.ForeignAmount : srcBaseAmt;
                // The target side falls back to Amount rather than the adjusted source figure.
                decimal tgtFxAmt = a.ForeignAmount > 0 ? a.ForeignAmount : a.Amount;
                allocForeignMap[a.SourceLineId] = allocForeignMap.GetValueOrDefault(a.SourceLineId) + srcFxAmt;
                allocForeignMap[a.TargetLineId] = allocForeignMap.GetValueOrDefault(a.TargetLineId) + tgtFxAmt;
            }

            // Every journal line in the database is loaded and tracked, and each one is compared
            // below.
            var allLines = await _context.JournalLines.ToListAsync();
            int linesSyncUpdated = 0;
            // Each line is compared with the totals rebuilt from the allocations.
            foreach (var line in allLines)
            {
                // Lines flagged IsFxAdjustment count as fully allocated by their own size, so a
                // line with debit 12.346 gets 12.35. Other lines take their mapped total rounded
                // to two places (midpoint to even), and a line with no allocations gets 0.
                decimal actualAllocatedBase = line.IsFxAdjustment ? Math.Round(line.Debit + line.Credit, 2) : Math.Round(allocBaseMap.GetValueOrDefault(line.JournalLineId, 0m), 2);
                // FX adjustment lines always carry 0 in the foreign column.
                decimal actualAllocatedFx = line.IsFxAdjustment ? 0.00m : Math.Round(allocForeignMap.GetValueOrDefault(line.JournalLineId, 0m), 2);

                // A line is rewritten if either figure differs, and each rewritten line is counted
                // once.
                if (line.AllocatedAmount != actualAllocatedBase || line.ForeignAllocatedAmount != actualAllocatedFx)
                {
                    line.AllocatedAmount = actualAllocatedBase;
                    line.ForeignAllocatedAmount = actualAllocatedFx;
                    linesSyncUpdated++;
                }
            }
            logs.Add($"Synchronized AllocatedAmount / ForeignAllocatedAmount for {linesSyncUpdated} journal lines.");

            // This save writes the customer and supplier balances as well as the line resync. The
            // duplicate deletions were already persisted by the earlier save, so a failure here
            // does not restore them.
            await _context.SaveChangesAsync();
            logs.Add("Subledger balance repair completed successfully.");

            // The response body is an object with a single logs array.
            return Ok(new { logs });
        }

        [HttpPost("repair-fleet-credit-notes")]
        public async Task<IActionResult> RepairFleetCreditNotes([FromBody] RepairRequest request, [FromServices] Talnomex.Backend.Services.Logistics.LogisticsImportService importService)
        {
            // Uses the default permission check without the payroll-import allowance.
            var hasRepairPerm = await CheckHasRepairPermissionAsync();
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to run fleet credit notes repair.");

            // Stays null when the request carries Guid.Empty or an id that matches no period; in
            // those cases the call goes ahead without a 404.
            int? targetPeriod = null;
            if (request.FinancialPeriodId != Guid.Empty)
            {
                var fPeriod = await _context.FinancialPeriods.FindAsync(request.FinancialPeriodId);
                if (fPeriod != null)
                {
                    // Encodes the period's start as year times 100 plus month, so year 2000 and
                    // month 7 give 200007.
                    targetPeriod = (fPeriod.StartDate.Year * 100) + fPeriod.StartDate.Month;
                }
            }

            // Only the log list from the service is returned; the two counts are discarded.
            var (fixedTrips, updatedLines, logs) = await importService.RepairHistoricalCreditNotesAsync(targetPeriod);
            return Ok(new { logs });
        }

        /// <summary>
        /// Body shared by the subledger, fleet credit-note and unbalanced-journal actions. An
        /// omitted FinancialPeriodId binds as Guid.Empty, which is the value the actions check for.
        /// </summary>
        public class RepairRequest
        {
            public Guid FinancialPeriodId { get; set; }
        }

        /// <summary>
        /// Body for the fleet period realignment. Both values are passed to the service without any
        /// check here, so a null FinancialPeriodId reaches the service unchanged.
        /// </summary>
        public class FleetPeriodRealignRequest
        {
            public Guid? FinancialPeriodId { get; set; }
            public bool AdjustDatesToPeriod { get; set; }
        }

        [HttpPost("realign-fleet-periods")]
        public async Task<IActionResult> RealignFleetPeriods([FromBody] FleetPeriodRealignRequest request, [FromServices] Talnomex.Backend.Services.Logistics.LogisticsImportService importService)
        {
            // Permission is the only gate; the request is not validated in this action.
            var hasRepairPerm = await CheckHasRepairPermissionAsync();
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to run fleet period realignment.");

            // Like the credit-note action, only the service's log list is returned.
            var (fixedTransactions, updatedTransactions, logs) = await importService.RealignFleetTransactionPeriodsAsync(request.FinancialPeriodId, request.AdjustDatesToPeriod);
            return Ok(new { logs });
        }

        [HttpPost("repair-unbalanced-journals")]
        public async Task<IActionResult> RepairUnbalancedJournals([FromBody] RepairRequest request)
        {
            // Uses the default permission check.
            var hasRepairPerm = await CheckHasRepairPermissionAsync();
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to run General Ledger repair.");

            // An omitted period binds as Guid.Empty and is rejected before any lookup.
            if (request.FinancialPeriodId == Guid.Empty)
                return BadRequest("A valid Financial Period must be selected.");

            // A period id with no matching row produces 404 before any journal is read.
            var period = await _context.FinancialPeriods.FindAsync(request.FinancialPeriodId);
            if (period == null)
                return NotFound("The selected Financial Period was not found.");

            // Collects one entry per unbalanced journal, plus indented entries for each line
            // recovered.
            var logs = new List<string>();
            logs.Add($"Starting General Ledger balance repair for period: {period.PeriodName}...");

            // Account 4100 receives lines recovered from sales documents, and 6015 receives lines
            // recovered from purchase documents.
            var revenueAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "4100");
            var expenseAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "6015");

            // If either account is missing, the request returns 400 before any journal is loaded.
            if (revenueAccount == null || expenseAccount == null)
                return BadRequest("Required default accounts (4100, 6015) are missing from the Chart of Accounts.");

            // Despite its name, this list holds every posted journal in the period; the loop skips
            // the balanced ones.
            var unbalancedJournals = await _context.JournalEntries
                .Include(j => j.Lines)
                .Where(j => j.FinancialPeriodId == request.FinancialPeriodId && j.IsPosted)
                .ToListAsync();

            // Counts journals that received at least one recovered line.
            int fixedJournals = 0;

            foreach (var j in unbalancedJournals)
            {
                // A balanced journal nets to zero. For example, debits of 1,150.00 against credits
                // of 1,000.00 give 150.00, which the loop treats as unbalanced.
                var journalSum = j.Lines.Sum(l => l.Debit - l.Credit);
                // The 0.01 tolerance absorbs rounding, so a net of -0.004 is skipped.
                if (Math.Abs(journalSum) < 0.01m) continue; // Already balanced

                // The logged figure is signed: a positive amount means debits exceed credits.
                logs.Add($"Found unbalanced Journal: {j.Reference} ({j.Description}) - Out of balance by: R {journalSum:F2}");

                // Check if it's a Sales Document
                var salesTransaction = await _context.CustomerTransactions
                    .Include(t => t.Lines)
                    .FirstOrDefaultAsync(t => t.PostedJournalId == j.JournalId || t.DocumentNumber == j.Reference);

                // The sales document is matched either by the journal it posted to or by a
                // document number equal to the journal reference, and the first match is used.
                if (salesTransaction != null)
                {
                    // The headers/discount lines that failed to post
                    var missingLines = salesTransaction.Lines.Where(l => l.Type != SalesLineType.Note && !l.GlAccountId.HasValue).ToList();
                    // A matching document with no unlinked lines falls through to the purchase
                    // check below.
                    if (missingLines.Any())
                    {
                        // Each non-note line without a GL account gets exactly one recovered
                        // journal line.
                        foreach (var missing in missingLines)
                        {
                            // Assigning the account means that a later run no longer treats this
                            // document line as missing.
                            missing.GlAccountId = revenueAccount.AccountId;
                            // When LineTotal is positive, the net is LineTotal minus VAT, so
                            // 115.00 with 15.00 VAT gives 100.00. Otherwise it is rebuilt from
                            // quantity, unit price and discount, so 2 × 50.00 at 10 percent gives
                            // 90.00.
                            var lineTotalNet = missing.LineTotal > 0 ? Math.Round(missing.LineTotal - missing.VatAmount, 2) : Math.Round(missing.Quantity * missing.UnitPrice * (1 - (missing.DiscountPercent / 100)), 2);

                            decimal debit = 0, credit = 0;
                            // Invoices and debit notes credit revenue and credit notes debit it.
                            // Any other document type leaves both sides at zero, so the line is
                            // still added with no amount.
                            if (salesTransaction.DocumentType == SalesDocumentType.Invoice || salesTransaction.DocumentType == SalesDocumentType.DebitNote)
                                credit = lineTotalNet;
                            else if (salesTransaction.DocumentType == SalesDocumentType.CreditNote)
                                debit = lineTotalNet;

                            // The recovered line copies the VAT amount and rate from the document
                            // line and falls back to a fixed narration when the description is
                            // blank.
                            var recoveredJournalLine = new JournalLine
                            {
                                JournalId = j.JournalId,
                                AccountId = revenueAccount.AccountId,
                                Debit = debit,
                                Credit = credit,
                                Narration = string.IsNullOrWhiteSpace(missing.Description) ? "Auto-recovered revenue entry" : missing.Description,
                                VatAmount = missing.VatAmount,
                                VatRateId = missing.VatRateId
                            };

                            // The line is added both to the journal's collection and to the
                            // context so that it is inserted on save.
                            j.Lines.Add(recoveredJournalLine);
                            _context.JournalLines.Add(recoveredJournalLine);
                            // The amount logged is the net figure, whichever side it was posted
                            // to.
                            logs.Add($"  -> Auto-recovered missing revenue line for Document {salesTransaction.DocumentNumber} using Account 4100 ({revenueAccount.AccountName}) - Amount: R {lineTotalNet:F2}");
                        }
                        // The journal is counted once lines are added; its total is not checked
                        // again.
                        fixedJournals++;
                        // Skips the purchase check and the warning for this journal.
                        continue;
                    }
                }

                // Check if it's a Purchase Document
                var purchaseTransaction = await _context.SupplierTransactions
                    .Include(t => t.Lines)
                    .FirstOrDefaultAsync(t => t.PostedJournalId == j.JournalId || t.DocumentNumber == j.Reference);

                // Reached when no sales document matched, or when the matching one had no unlinked
                // lines.
                if (purchaseTransaction != null)
                {
                    // Uses the same rule as for sales lines: note-type lines and lines that
                    // already carry a GL account are ignored.
                    var missingLines = purchaseTransaction.Lines.Where(l => l.Type != SalesLineType.Note && !l.GlAccountId.HasValue).ToList();
                    if (missingLines.Any())
                    {
                        // Each unlinked purchase line gets one recovered line on the expense
                        // account.
                        foreach (var missing in missingLines)
                        {
                            // Linking the document line to 6015 stops it from being picked again
                            // on a later run.
                            missing.GlAccountId = expenseAccount.AccountId;
                            // Uses the same net-amount rule as the sales branch.
                            var lineTotalNet = missing.LineTotal > 0 ? Math.Round(missing.LineTotal - missing.VatAmount, 2) : Math.Round(missing.Quantity * missing.UnitPrice * (1 - (missing.DiscountPercent / 100)), 2);

                            decimal debit = 0, credit = 0;
                            // Supplier invoices and supplier debit notes debit the expense
                            // account, and returns credit it. Other document types produce a zero
                            // line.
                            if (purchaseTransaction.DocumentType == PurchaseDocumentType.SupplierInvoice || purchaseTransaction.DocumentType == PurchaseDocumentType.SupplierDebitNote)
                                debit = lineTotalNet;
                            else if (purchaseTransaction.DocumentType == PurchaseDocumentType.ReturnToSupplier)
                                credit = lineTotalNet;

                            // The recovered line carries the VAT fields of the document line.
                            var recoveredJournalLine = new JournalLine
                            {
                                JournalId = j.JournalId,
                                AccountId = expenseAccount.AccountId,
                                Debit = debit,
                                Credit = credit,
                                Narration = string.IsNullOrWhiteSpace(missing.Description) ? "Auto-recovered expense entry" : missing.Description,
                                VatAmount = missing.VatAmount,
                                VatRateId = missing.VatRateId
                            };

                            // Added to both the journal and the context, as in the sales branch.
                            j.Lines.Add(recoveredJournalLine);
                            _context.JournalLines.Add(recoveredJournalLine);
                            // Logs the net amount and the account used.
                            logs.Add($"  -> Auto-recovered missing expense line for Document {purchaseTransaction.DocumentNumber} using Account 6015 ({expenseAccount.AccountName}) - Amount: R {lineTotalNet:F2}");
                        }
                        // Counts the journal and moves to the next one.
                        fixedJournals++;
                        // Skips the warning for this journal.
                        continue;
                    }
                }

                // Logged when neither a sales nor a purchase document with unlinked lines was
                // found for the journal.
                logs.Add($"  [Warning] Journal {j.Reference} remains unbalanced. No automated repair matching rules were satisfied.");
            }

            // Changes are saved only when at least one journal gained lines. That one save writes
            // both the new journal lines and the GlAccountId updates on the document lines.
            if (fixedJournals > 0)
            {
                await _context.SaveChangesAsync();
                logs.Add($"Successfully repaired {fixedJournals} unbalanced journal entries in General Ledger.");
            }
            else
            {
                logs.Add("No repairable unbalanced journal entries were found in General Ledger.");
            }

            return Ok(new { logs = logs });
        }

        /// <summary>
        /// Request body for the range reconciliation. A null or empty BankAccountId selects every
        /// active bank or petty cash account. CloseReconciliations applies to every period in the
        /// range.
        /// </summary>
        public class BankReconRangeRequest
        {
            public Guid? BankAccountId { get; set; }
            public Guid FromFinancialPeriodId { get; set; }
            public Guid ToFinancialPeriodId { get; set; }
            public bool CloseReconciliations { get; set; }
        }

        [HttpPost("reconcile-bank-range")]
        public async Task<IActionResult> ReconcileBankRange([FromBody] BankReconRangeRequest request)
        {
            // Uses the default permission check.
            var hasRepairPerm = await CheckHasRepairPermissionAsync();
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to run bank reconciliation tools.");

            // Both ends of the range are required.
            if (request.FromFinancialPeriodId == Guid.Empty || request.ToFinancialPeriodId == Guid.Empty)
                return BadRequest("Both 'From' and 'To' Financial Periods must be selected.");

            // Both periods are fetched by primary key.
            var fromPeriod = await _context.FinancialPeriods.FindAsync(request.FromFinancialPeriodId);
            var toPeriod = await _context.FinancialPeriods.FindAsync(request.ToFinancialPeriodId);

            // If either id matches no row, the request returns 404.
            if (fromPeriod == null || toPeriod == null)
                return NotFound("One or both of the selected Financial Periods could not be found.");

            var logs = new List<string>();
            // The range may be given in either order; when the from period starts later, the two
            // are swapped and the swap is logged.
            if (fromPeriod.StartDate > toPeriod.StartDate)
            {
                var temp = fromPeriod;
                fromPeriod = toPeriod;
                toPeriod = temp;
                logs.Add($"Note: Swapped period order so range runs chronologically from {fromPeriod.PeriodName} to {toPeriod.PeriodName}.");
            }

            // Includes every period whose start falls between the two starts, inclusive, in
            // chronological order. Period number breaks ties between periods with the same start.
            var periods = await _context.FinancialPeriods
                .Where(p => p.StartDate >= fromPeriod.StartDate && p.StartDate <= toPeriod.StartDate)
                .OrderBy(p => p.StartDate)
                .ThenBy(p => p.PeriodNumber)
                .ToListAsync();

            // Returns 400 when no period starts inside the range.
            if (!periods.Any())
                return BadRequest("No financial periods found in the selected range.");

            List<ChartOfAccount> targetAccounts;
            // A given id is looked up in the chart of accounts and used as given, without checking
            // IsBankAccount.
            if (request.BankAccountId.HasValue && request.BankAccountId.Value != Guid.Empty)
            {
                // Returns 404 when the id matches no account.
                var ba = await _context.ChartOfAccounts.FindAsync(request.BankAccountId.Value);
                if (ba == null)
                    return NotFound("The selected Bank Account was not found.");
                targetAccounts = new List<ChartOfAccount> { ba };
            }
            else
            {
                // Selects non-group active accounts that are flagged as bank accounts or named
                // "petty cash" or "pettycash" in any letter case, in account-number order.
                targetAccounts = await _context.ChartOfAccounts
                    .Where(a => !a.IsGroup && a.IsActive && (a.IsBankAccount || a.AccountName.ToLower() == "petty cash" || a.AccountName.ToLower() == "pettycash"))
                    .OrderBy(a => a.AccountNumber)
                    .ToListAsync();

                // With no matching accounts there is nothing to reconcile, so the request returns
                // 400.
                if (!targetAccounts.Any())
                    return BadRequest("No active bank accounts found in the Chart of Accounts.");
            }

            // The period and account counts in this opening entry come from the lists built above.
            logs.Add($"Starting Bank Account Reconciliation from {fromPeriod.PeriodName} to {toPeriod.PeriodName} ({periods.Count} period(s)) for {targetAccounts.Count} bank account(s)...");

            // Counts account-period pairs processed.
            int totalReconciled = 0;
            // Sums the selected lines per period, including lines that were already cleared before
            // this run.
            int totalClearedTransactions = 0;

            // Accounts are processed one after another, each through the full range.
            foreach (var account in targetAccounts)
            {
                logs.Add($"Processing Bank Account: {account.AccountNumber} - {account.AccountName}...");

                // Periods must run in chronological order: each period's save makes its cleared
                // lines count as prior for the next period.
                foreach (var period in periods)
                {
                    // 1. Find or create BankReconciliation for this account and period
                    var recon = await _context.BankReconciliations
                        .FirstOrDefaultAsync(r => r.BankAccountId == account.AccountId && r.FinancialPeriodId == period.FinancialPeriodId);

                    // Each account and period has at most one reconciliation looked up here; a
                    // missing one is created.
                    if (recon == null)
                    {
                        // A new reconciliation starts open with a zero statement balance and the
                        // period's end date; the balance is overwritten below.
                        recon = new BankReconciliation
                        {
                            ReconciliationId = Guid.NewGuid(),
                            BankAccountId = account.AccountId,
                            FinancialPeriodId = period.FinancialPeriodId,
                            StatementEndingDate = period.EndDate,
                            StatementEndingBalance = 0.00m,
                            Status = ReconciliationStatus.Open,
                            IsClosed = false,
                            CreatedAt = DateTime.UtcNow
                        };
                        _context.BankReconciliations.Add(recon);
                        // Saved immediately so that the reconciliation row exists before lines
                        // reference its id.
                        await _context.SaveChangesAsync();
                    }

                    // 2. Identify lines cleared in prior reconciliations before this period
                    var priorClearedIds = await _context.BankReconciliationLines
                        .Include(l => l.Reconciliation)
                        .ThenInclude(r => r.FinancialPeriod)
                        .Where(l => l.IsCleared &&
                                    l.Reconciliation != null &&
                                    l.Reconciliation.BankAccountId == account.AccountId &&
                                    l.ReconciliationId != recon.ReconciliationId &&
                                    l.Reconciliation.FinancialPeriod != null &&
                                    l.Reconciliation.FinancialPeriod.EndDate < period.StartDate)
                        .Select(l => l.JournalLineId)
                        .ToListAsync();

                    // The set drives two steps. It excludes lines already cleared by
                    // earlier-period reconciliations of this account from the selection below,
                    // which otherwise takes every posted line dated in this period, in any period
                    // ending by this period's end, or with no period and a journal date up to the
                    // end. Uncleared older lines are therefore carried forward and cleared here.
                    var priorSet = priorClearedIds.ToHashSet();

                    // 3. Select posted journal lines up to the period end that were not cleared in a prior period
                    var lines = await _context.JournalLines
                        .Include(l => l.Journal)
                        .ThenInclude(j => j.FinancialPeriod)
                        .Where(l => l.AccountId == account.AccountId &&
                                    l.Journal != null &&
                                    l.Journal.IsPosted &&
                                    ((l.Journal.FinancialPeriod != null &&
                                      (l.Journal.FinancialPeriodId == (Guid?)period.FinancialPeriodId || l.Journal.FinancialPeriod.EndDate <= period.EndDate)) ||
                                     (l.Journal.FinancialPeriod == null && l.Journal.JournalDate <= period.EndDate)) &&
                                    !priorSet.Contains(l.JournalLineId))
                        .OrderBy(l => l.Journal.JournalDate)
                        .ToListAsync();

                    // 4. Remove redundant lines if journal was already cleared in prior period
                    var existingReconLines = await _context.BankReconciliationLines
                        .Where(l => l.ReconciliationId == recon.ReconciliationId)
                        .ToListAsync();

                    // These lines of this reconciliation point at journal lines that an earlier
                    // period has already cleared.
                    var redundantLines = existingReconLines
                        .Where(l => priorSet.Contains(l.JournalLineId))
                        .ToList();

                    // They are deleted from the database and also dropped from the in-memory list,
                    // so the map below cannot reuse them.
                    if (redundantLines.Any())
                    {
                        _context.BankReconciliationLines.RemoveRange(redundantLines);
                        foreach (var rl in redundantLines)
                        {
                            existingReconLines.Remove(rl);
                        }
                    }

                    // If a journal line has more than one reconciliation line, only the first is
                    // kept in the map.
                    var reconLineMap = existingReconLines
                        .GroupBy(l => l.JournalLineId)
                        .ToDictionary(g => g.Key, g => g.First());

                    // 5. Mark selected lines as cleared
                    int newlyClearedInPeriod = 0;
                    // Every selected line ends up cleared in this reconciliation.
                    foreach (var line in lines)
                    {
                        // A journal line with no reconciliation line gets a new one, already
                        // cleared and dated with its journal date.
                        if (!reconLineMap.TryGetValue(line.JournalLineId, out var reconLine))
                        {
                            reconLine = new BankReconciliationLine
                            {
                                ReconciliationLineId = Guid.NewGuid(),
                                ReconciliationId = recon.ReconciliationId,
                                JournalLineId = line.JournalLineId,
                                IsCleared = true,
                                ClearedDate = line.Journal?.JournalDate ?? DateTime.UtcNow
                            };
                            // The new line is also added to the map so that a repeated journal
                            // line id is not inserted twice.
                            _context.BankReconciliationLines.Add(reconLine);
                            reconLineMap[line.JournalLineId] = reconLine;
                            // Only new or newly flipped lines count as newly cleared.
                            newlyClearedInPeriod++;
                        }
                        else if (!reconLine.IsCleared)
                        {
                            // An existing uncleared line is flipped and re-dated. Lines that were
                            // already cleared are left as they are and not counted.
                            reconLine.IsCleared = true;
                            reconLine.ClearedDate = line.Journal?.JournalDate ?? DateTime.UtcNow;
                            newlyClearedInPeriod++;
                        }
                    }

                    // 6. Calculate Statement Balance (sum of all posted journal lines up to the period)
                    var bankLinesUpToPeriod = await _context.JournalLines
                        .Include(l => l.Journal)
                        .ThenInclude(j => j.FinancialPeriod)
                        .Where(l => l.AccountId == account.AccountId &&
                                    l.Journal != null &&
                                    l.Journal.IsPosted &&
                                    (l.Journal.FinancialPeriod != null
                                        ? l.Journal.FinancialPeriod.StartDate <= period.StartDate
                                        : l.Journal.JournalDate <= period.EndDate))
                        .SumAsync(l => l.Debit - l.Credit);

                    // The balance is the book balance: debit minus credit over all posted lines of
                    // journals whose period starts no later than this one, or with no period and a
                    // date up to the end. It is stored as the statement balance, so debits of
                    // 1,000.00 and credits of 400.00 give 600.00.
                    recon.StatementEndingBalance = bankLinesUpToPeriod;
                    // Resets the date as well for reconciliations that already existed.
                    recon.StatementEndingDate = period.EndDate;

                    // When the flag is false, reconciliations in the range that were closed
                    // earlier are reopened and their ClosedAt is cleared.
                    if (request.CloseReconciliations)
                    {
                        recon.IsClosed = true;
                        recon.Status = ReconciliationStatus.Closed;
                        recon.ClosedAt = DateTime.UtcNow;
                    }
                    else
                    {
                        recon.IsClosed = false;
                        recon.Status = ReconciliationStatus.Open;
                        recon.ClosedAt = null;
                    }

                    // Saving per period makes this period's cleared lines visible to the
                    // prior-cleared query of the next period.
                    await _context.SaveChangesAsync();

                    totalReconciled++;
                    // Adds the number of selected lines, not only the newly cleared ones.
                    totalClearedTransactions += lines.Count;

                    // The status text shown in the log follows IsClosed.
                    var statusTxt = recon.IsClosed ? "Closed" : "Open/Draft";
                    logs.Add($"  -> [{period.PeriodName}] Reconciled {lines.Count} transaction(s) ({newlyClearedInPeriod} newly cleared) | Statement & Book Balance: R {bankLinesUpToPeriod:N2} | Status: {statusTxt}");
                }
            }

            // Summarises the whole run across accounts and periods.
            logs.Add($"Successfully reconciled {totalReconciled} period(s) ({totalClearedTransactions} total cleared transaction(s)) across {targetAccounts.Count} bank account(s).");

            return Ok(new { logs });
        }

        /// <summary>
        /// Matches case-insensitively: "weekly" gives Weekly, and "Fortnightly", "BiWeekly" or
        /// "Bi-Weekly" give Fortnightly. Anything else, including null, blank or "Daily", gives
        /// Monthly.
        /// </summary>
        private static Talnomex.Backend.Models.PayFrequency ParsePayFrequencyString(string? payFrequency)
        {
            if (!string.IsNullOrWhiteSpace(payFrequency))
            {
                if (payFrequency.Equals("Weekly", StringComparison.OrdinalIgnoreCase)) return Talnomex.Backend.Models.PayFrequency.Weekly;
                if (payFrequency.Equals("Fortnightly", StringComparison.OrdinalIgnoreCase) ||
                    payFrequency.Equals("BiWeekly", StringComparison.OrdinalIgnoreCase) ||
                    payFrequency.Equals("Bi-Weekly", StringComparison.OrdinalIgnoreCase)) return Talnomex.Backend.Models.PayFrequency.Fortnightly;
            }
            return Talnomex.Backend.Models.PayFrequency.Monthly;
        }

        /// <summary>
        /// Form fields are bound from a multipart upload. Default values apply when a field is
        /// omitted, and the service is injected.
        /// </summary>
        [HttpPost("preview-vip-payroll-pdf")]
        public async Task<IActionResult> PreviewVipPayrollPdf(
            [FromForm] List<Microsoft.AspNetCore.Http.IFormFile> files,
            [FromForm] string? payFrequency,
            [FromForm] bool updateOpeningBalances = true,
            [FromForm] bool createMonthlyPayslips = true,
            [FromServices] VipPayrollPdfImportService importService = null!)
        {
            // Either permission name qualifies because allowPayrollImport is true.
            var hasRepairPerm = await CheckHasRepairPermissionAsync(allowPayrollImport: true);
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to preview VIP Payroll PDF import.");

            // The request needs at least one file entry; an entry of zero length still passes this
            // check.
            if (files == null || !files.Any())
                return BadRequest(new { message = "Please select at least one Sage VIP Payroll PDF file to preview." });

            // When no service instance is supplied, one is built over this controller's context.
            if (importService == null)
                importService = new VipPayrollPdfImportService(_context);

            // Unrecognised or missing values become Monthly.
            var parsedFrequency = ParsePayFrequencyString(payFrequency);

            // Declared outside the try block so that the finally block can dispose whatever was
            // copied before a failure.
            var streams = new List<(string FileName, Stream Content)>();
            try
            {
                foreach (var file in files)
                {
                    // Zero-length files are skipped, so a request whose files are all empty hands
                    // the service an empty list.
                    if (file.Length > 0)
                    {
                        // Each file is buffered in memory and rewound to position 0; without the
                        // rewind the service would start reading at the end of the stream.
                        var ms = new MemoryStream();
                        await file.CopyToAsync(ms);
                        ms.Position = 0;
                        streams.Add((file.FileName, ms));
                    }
                }

                // Passes the chosen frequency and both flags as one options object.
                var result = await importService.PreviewPdfFilesAsync(streams, new VipPayrollImportOptions
                {
                    Frequency = parsedFrequency,
                    UpdateOpeningBalances = updateOpeningBalances,
                    CreateMonthlyPayslips = createMonthlyPayslips
                });

                // The service result is returned unwrapped, unlike the import action, which adds a
                // logs field.
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception becomes a 500 response carrying its message both as message and as
                // a single log entry.
                return StatusCode(500, new { message = "Error previewing VIP Payroll PDF(s): " + ex.Message, logs = new List<string> { "Fatal error during VIP Payroll preview: " + ex.Message } });
            }
            finally
            {
                // Runs on success, on error and on the early return inside the try block.
                foreach (var s in streams)
                {
                    s.Content.Dispose();
                }
            }
        }

        /// <summary>
        /// Same flow as the preview, with an optional employee-code selection and a call to the
        /// import method of the service.
        /// </summary>
        [HttpPost("import-vip-payroll-pdf")]
        public async Task<IActionResult> ImportVipPayrollPdf(
            [FromForm] List<Microsoft.AspNetCore.Http.IFormFile> files,
            [FromForm] string? payFrequency,
            [FromForm] bool updateOpeningBalances = true,
            [FromForm] bool createMonthlyPayslips = true,
            [FromForm] string? selectedEmployeeCodes = null,
            [FromServices] VipPayrollPdfImportService importService = null!)
        {
            // Either permission name qualifies here.
            var hasRepairPerm = await CheckHasRepairPermissionAsync(allowPayrollImport: true);
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to run VIP Payroll PDF import.");

            // Same file-count check as the preview.
            if (files == null || !files.Any())
                return BadRequest(new { message = "Please select at least one Sage VIP Payroll PDF file to import." });

            // Falls back to a service built over this controller's context.
            if (importService == null)
                importService = new VipPayrollPdfImportService(_context);

            // The frequency string is parsed the same way as in the preview.
            var parsedFrequency = ParsePayFrequencyString(payFrequency);

            // Stays null when no codes are sent; in that case no selection set is passed to the
            // service.
            HashSet<string>? selectedSet = null;
            if (!string.IsNullOrWhiteSpace(selectedEmployeeCodes))
            {
                // Codes are split on commas, trimmed and stripped of empty entries, and compared
                // ignoring case, so " E1, e2,,E3" gives E1, e2 and E3, and "e1" matches "E1".
                selectedSet = new HashSet<string>(
                    selectedEmployeeCodes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    StringComparer.OrdinalIgnoreCase);
            }

            // The copies are disposed in the finally block.
            var streams = new List<(string FileName, Stream Content)>();
            try
            {
                // Zero-length uploads are skipped.
                foreach (var file in files)
                {
                    if (file.Length > 0)
                    {
                        // Each upload is buffered in memory and rewound for the service.
                        var ms = new MemoryStream();
                        await file.CopyToAsync(ms);
                        ms.Position = 0;
                        streams.Add((file.FileName, ms));
                    }
                }

                // The selection set travels in the options together with the frequency and flags.
                var result = await importService.ImportPdfFilesAsync(streams, new VipPayrollImportOptions
                {
                    Frequency = parsedFrequency,
                    UpdateOpeningBalances = updateOpeningBalances,
                    CreateMonthlyPayslips = createMonthlyPayslips,
                    SelectedEmployeeCodes = selectedSet
                });

                // Returns the result's logs at the top level as well as the full result.
                return Ok(new { logs = result.Logs, result });
            }
            catch (Exception ex)
            {
                // Exceptions are reported as 500 with the message repeated in logs.
                return StatusCode(500, new { message = "Error importing VIP Payroll PDF(s): " + ex.Message, logs = new List<string> { "Fatal error during VIP Payroll import: " + ex.Message } });
            }
            finally
            {
                // Every buffered copy is disposed.
                foreach (var s in streams)
                {
                    s.Content.Dispose();
                }
            }
        }
        /// <summary>
        /// Takes no input; the service always works on the whole database it is given.
        /// </summary>
        [HttpPost("fix-vip-ytd-balances")]
        public async Task<IActionResult> FixVipYtdBalances()
        {
            // Either permission name qualifies.
            var hasRepairPerm = await CheckHasRepairPermissionAsync(allowPayrollImport: true);
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to repair VIP Payroll YTD balances.");

            try
            {
                // The service is always built here over the shared context rather than injected.
                var importService = new VipPayrollPdfImportService(_context);
                var logs = await importService.FixDuplicateYtdBalancesAsync();
                return Ok(new { logs });
            }
            catch (Exception ex)
            {
                // Failures return 500 with the exception message in both fields.
                return StatusCode(500, new { message = "Error repairing VIP YTD balances: " + ex.Message, logs = new List<string> { "Fatal error repairing VIP YTD balances: " + ex.Message } });
            }
        }

        /// <summary>
        /// Unlike the PDF actions, the pay frequency here is passed as a mode string; its default
        /// is "Auto".
        /// </summary>
        [HttpPost("preview-vip-employee-excel")]
        public async Task<IActionResult> PreviewVipEmployeeExcel(
            [FromForm] List<Microsoft.AspNetCore.Http.IFormFile> files,
            [FromForm] string? payFrequencyMode = "Auto",
            [FromForm] bool createMissingEmployees = true,
            [FromServices] VipEmployeeExcelImportService importService = null!)
        {
            // Either permission name qualifies.
            var hasRepairPerm = await CheckHasRepairPermissionAsync(allowPayrollImport: true);
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to preview VIP Employee Excel import.");

            // Requires at least one file entry.
            if (files == null || !files.Any())
                return BadRequest(new { message = "Please select at least one Sage VIP Excel (.xlsx) or CSV (.csv) file to preview." });

            // Falls back to a service built over this controller's context.
            if (importService == null)
                importService = new VipEmployeeExcelImportService(_context);

            // The copies are disposed in the finally block.
            var streams = new List<(string FileName, Stream Content)>();
            try
            {
                // Empty uploads are skipped.
                foreach (var file in files)
                {
                    if (file.Length > 0)
                    {
                        // Each upload is buffered in memory and rewound.
                        var ms = new MemoryStream();
                        await file.CopyToAsync(ms);
                        ms.Position = 0;
                        streams.Add((file.FileName, ms));
                    }
                }

                // A blank mode is replaced with "Auto", since the form default applies only when
                // the field is omitted altogether.
                var result = await importService.PreviewAsync(
                    streams,
                    string.IsNullOrWhiteSpace(payFrequencyMode) ? "Auto" : payFrequencyMode,
                    createMissingEmployees);

                // The preview result is returned as it is.
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Errors are returned as 500 with the message in logs.
                return StatusCode(500, new { message = "Error previewing VIP Employee Excel file(s): " + ex.Message, logs = new List<string> { "Fatal error during VIP Employee Excel preview: " + ex.Message } });
            }
            finally
            {
                // Every buffered copy is disposed.
                foreach (var s in streams)
                {
                    s.Content.Dispose();
                }
            }
        }

        /// <summary>
        /// Commits the employee file import with an optional list of employee codes.
        /// </summary>
        [HttpPost("import-vip-employee-excel")]
        public async Task<IActionResult> ImportVipEmployeeExcel(
            [FromForm] List<Microsoft.AspNetCore.Http.IFormFile> files,
            [FromForm] string? payFrequencyMode = "Auto",
            [FromForm] bool createMissingEmployees = true,
            [FromForm] string? selectedEmployeeCodes = null,
            [FromServices] VipEmployeeExcelImportService importService = null!)
        {
            // Either permission name qualifies.
            var hasRepairPerm = await CheckHasRepairPermissionAsync(allowPayrollImport: true);
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to run VIP Employee Excel import.");

            // Requires at least one file entry.
            if (files == null || !files.Any())
                return BadRequest(new { message = "Please select at least one Sage VIP Excel (.xlsx) or CSV (.csv) file to import." });

            // Falls back to a service built over this controller's context.
            if (importService == null)
                importService = new VipEmployeeExcelImportService(_context);

            // Stays null when nothing is selected.
            List<string>? selectedList = null;
            if (!string.IsNullOrWhiteSpace(selectedEmployeeCodes))
            {
                // Unlike the payroll PDF import, the codes form a list: case and duplicates are
                // kept, and only blanks are trimmed away.
                selectedList = selectedEmployeeCodes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }

            // The copies are disposed in the finally block.
            var streams = new List<(string FileName, Stream Content)>();
            try
            {
                // Empty uploads are skipped.
                foreach (var file in files)
                {
                    if (file.Length > 0)
                    {
                        // Each upload is buffered in memory and rewound.
                        var ms = new MemoryStream();
                        await file.CopyToAsync(ms);
                        ms.Position = 0;
                        streams.Add((file.FileName, ms));
                    }
                }

                // A blank mode falls back to "Auto" here as well.
                var result = await importService.CommitAsync(streams, new VipEmployeeExcelImportOptions
                {
                    PayFrequencyMode = string.IsNullOrWhiteSpace(payFrequencyMode) ? "Auto" : payFrequencyMode,
                    CreateMissingEmployees = createMissingEmployees,
                    SelectedEmployeeCodes = selectedList
                });

                // Returns the logs at the top level together with the full result.
                return Ok(new { logs = result.Logs, result });
            }
            catch (Exception ex)
            {
                // Errors are returned as 500 with the message in logs.
                return StatusCode(500, new { message = "Error importing VIP Employee Excel file(s): " + ex.Message, logs = new List<string> { "Fatal error during VIP Employee Excel import: " + ex.Message } });
            }
            finally
            {
                // Every buffered copy is disposed.
                foreach (var s in streams)
                {
                    s.Content.Dispose();
                }
            }
        }

        /// <summary>
        /// By default taken-leave records are synchronised and accumulated leave is excluded.
        /// </summary>
        [HttpPost("preview-vip-leave-pdf")]
        public async Task<IActionResult> PreviewVipLeavePdf(
            [FromForm] List<Microsoft.AspNetCore.Http.IFormFile> files,
            [FromForm] bool syncTakenLeaveRecords = true,
            [FromForm] bool includeAccumulatedLeave = false,
            [FromServices] Services.Payroll.VipLeavePdfImportService importService = null!)
        {
            // Either permission name qualifies.
            var hasRepairPerm = await CheckHasRepairPermissionAsync(allowPayrollImport: true);
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to preview VIP Leave PDF import.");

            // Requires at least one file entry.
            if (files == null || !files.Any())
                return BadRequest(new { message = "Please select at least one Sage VIP Leave Report (REP 74) PDF file to preview." });

            // Falls back to a service built over this controller's context.
            if (importService == null)
                importService = new Services.Payroll.VipLeavePdfImportService(_context);

            // The copies are disposed in the finally block.
            var streams = new List<(string FileName, Stream Content)>();
            try
            {
                // Empty uploads are skipped.
                foreach (var file in files)
                {
                    if (file.Length > 0)
                    {
                        // Each upload is buffered in memory and rewound.
                        var ms = new MemoryStream();
                        await file.CopyToAsync(ms);
                        ms.Position = 0;
                        streams.Add((file.FileName, ms));
                    }
                }

                // Both flags go to the service in one options object.
                var result = await importService.PreviewLeavePdfFilesAsync(streams, new Services.Payroll.VipLeaveImportOptions
                {
                    SyncTakenLeaveRecords = syncTakenLeaveRecords,
                    IncludeAccumulatedLeave = includeAccumulatedLeave
                });

                // The preview result is returned unwrapped.
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Errors are returned as 500 with the message in logs.
                return StatusCode(500, new { message = "Error previewing VIP Leave PDF file(s): " + ex.Message, logs = new List<string> { "Fatal error during VIP Leave PDF preview: " + ex.Message } });
            }
            finally
            {
                // Every buffered copy is disposed.
                foreach (var s in streams)
                {
                    s.Content.Dispose();
                }
            }
        }

        /// <summary>
        /// Selection here is by row keys rather than employee codes.
        /// </summary>
        [HttpPost("import-vip-leave-pdf")]
        public async Task<IActionResult> ImportVipLeavePdf(
            [FromForm] List<Microsoft.AspNetCore.Http.IFormFile> files,
            [FromForm] bool syncTakenLeaveRecords = true,
            [FromForm] bool includeAccumulatedLeave = false,
            [FromForm] string? selectedRowKeys = null,
            [FromServices] Services.Payroll.VipLeavePdfImportService importService = null!)
        {
            // Either permission name qualifies.
            var hasRepairPerm = await CheckHasRepairPermissionAsync(allowPayrollImport: true);
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to run VIP Leave PDF update.");

            // Requires at least one file entry.
            if (files == null || !files.Any())
                return BadRequest(new { message = "Please select at least one Sage VIP Leave Report (REP 74) PDF file to update." });

            // Falls back to a service built over this controller's context.
            if (importService == null)
                importService = new Services.Payroll.VipLeavePdfImportService(_context);

            // Stays null when no keys are sent.
            List<string>? selectedList = null;
            if (!string.IsNullOrWhiteSpace(selectedRowKeys))
            {
                // Keys are split on commas and trimmed, with empty entries dropped; case and
                // duplicates are kept.
                selectedList = selectedRowKeys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }

            // The copies are disposed in the finally block.
            var streams = new List<(string FileName, Stream Content)>();
            try
            {
                // Empty uploads are skipped.
                foreach (var file in files)
                {
                    if (file.Length > 0)
                    {
                        // Each upload is buffered in memory and rewound.
                        var ms = new MemoryStream();
                        await file.CopyToAsync(ms);
                        ms.Position = 0;
                        streams.Add((file.FileName, ms));
                    }
                }

                // The row-key list travels with both flags.
                var result = await importService.CommitLeavePdfFilesAsync(streams, new Services.Payroll.VipLeaveImportOptions
                {
                    SyncTakenLeaveRecords = syncTakenLeaveRecords,
                    IncludeAccumulatedLeave = includeAccumulatedLeave,
                    SelectedRowKeys = selectedList
                });

                // Returns the logs at the top level together with the full result.
                return Ok(new { logs = result.Logs, result });
            }
            catch (Exception ex)
            {
                // Errors are returned as 500 with the message in logs.
                return StatusCode(500, new { message = "Error updating leave from VIP PDF file(s): " + ex.Message, logs = new List<string> { "Fatal error during VIP Leave PDF update: " + ex.Message } });
            }
            finally
            {
                // Every buffered copy is disposed.
                foreach (var s in streams)
                {
                    s.Content.Dispose();
                }
            }
        }

        /// <summary>
        /// Takes no input and, apart from the permission check, asks for no confirmation before it
        /// purges every listed table.
        /// </summary>
        [HttpPost("clear-transactions")]
        public async Task<IActionResult> ClearTransactions()
        {
            // Uses the default permission check.
            var hasRepairPerm = await CheckHasRepairPermissionAsync();
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to run database clear.");

            // Collects one entry per cleared table and per reset.
            var logs = new List<string>();
            logs.Add("Starting database transaction purge...");

            // All deletes and resets share this transaction, so the purge commits as a whole or
            // not at all; the using declaration disposes it when the method returns.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // 1. Delete transactional tables in safe relational order
                var tablesToDelete = new[]
                {
                    "SubLedgerAllocations",
                    "BankReconciliationLines",
                    "BankReconciliations",
                    "JournalLines",
                    "CustomerTransactionLines",
                    "CustomerTransactions",
                    "SupplierTransactionLines",
                    "SupplierTransactions",
                    "JournalEntries",
                    "CashBankTransactionLines",
                    "CashBankTransactions",
                    "PayslipLines",
                    "Payslips",
                    "VatSubmissions",
                    "LoadTrips",
                    "FuelTransactions",
                    "TollTransactions",
                    "MaintenanceJobCards",
                    "TyreRecords",
                    "FixedAssetDepreciations",
                    "GlBudgets",
                    "TransactionAttachments",
                    "StatementLogs"
                };

                // Tables are processed in array order, which puts rows such as allocations and
                // lines ahead of the headers they point to.
                foreach (var table in tablesToDelete)
                {
                    // Asks information_schema whether any table of that name exists, in any
                    // schema, so absent tables are skipped instead of failing the purge.
                    var checkTableSql = $"SELECT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = '{table}')";
                    bool exists;
                    // The probe uses a command created on the context's own connection.
                    using (var command = _context.Database.GetDbConnection().CreateCommand())
                    {
                        command.CommandText = checkTableSql;
                        // The connection is opened only if it is not open already; beginning the
                        // transaction normally leaves it open.
                        if (command.Connection!.State != System.Data.ConnectionState.Open)
                        {
                            await command.Connection.OpenAsync();
                        }
                        var result = await command.ExecuteScalarAsync();
                        // A null scalar counts as not existing.
                        exists = result != null && (bool)result;
                    }

                    if (exists)
                    {
                        // Deletes every row, with no filter, and logs only the table name, not a
                        // row count.
                        await _context.Database.ExecuteSqlRawAsync($"DELETE FROM \"{table}\"");
                        logs.Add($"  Successfully cleared table: {table}");
                    }
                }

                // 2. Reset balance tables to zero
                await _context.Database.ExecuteSqlRawAsync("UPDATE \"CustomerAccounts\" SET \"CurrentBalance\" = 0.00");
                logs.Add("  Successfully reset Customer account balances to 0.00");

                // Customer, supplier and inventory rows are kept and only their balances,
                // quantities and costs are zeroed. These updates have no existence check, so a
                // missing table throws and the catch undoes every delete above.
                await _context.Database.ExecuteSqlRawAsync("UPDATE \"SupplierAccounts\" SET \"CurrentBalance\" = 0.00");
                logs.Add("  Successfully reset Supplier account balances to 0.00");

                await _context.Database.ExecuteSqlRawAsync("UPDATE \"InventoryStocks\" SET \"QuantityOnhand\" = 0.00");
                logs.Add("  Successfully reset Inventory stock quantities to 0.00");

                await _context.Database.ExecuteSqlRawAsync("UPDATE \"InventoryItems\" SET \"AverageCostPrice\" = 0.00, \"LastCostPrice\" = 0.00");
                logs.Add("  Successfully reset Inventory cost prices to 0.00");

                // Nothing above becomes permanent until this commit.
                await transaction.CommitAsync();

                logs.Add("Transaction purge completed and committed successfully!");
                return Ok(new { logs = logs });
            }
            catch (Exception ex)
            {
                // After rollback the returned log still lists tables reported as cleared, although
                // those deletes were undone.
                await transaction.RollbackAsync();
                logs.Add($"Error during purge: {ex.Message}");
                return StatusCode(500, new { message = "Error during database purge.", logs = logs });
            }
        }

        /// <summary>
        /// Purges payroll master and transaction data. A query flag, true by default, also removes
        /// payroll GL journals.
        /// </summary>
        [HttpPost("clear-payroll-data")]
        public async Task<IActionResult> ClearPayrollData([FromQuery] bool purgePayrollGlJournals = true)
        {
            // Uses the default permission check, so the payroll-import permission alone does not
            // allow this purge.
            var hasRepairPerm = await CheckHasRepairPermissionAsync();
            if (!hasRepairPerm)
                return StatusCode(403, "Access Denied: You do not have permission to purge payroll data.");

            // Collects one entry per step.
            var logs = new List<string>();
            logs.Add("Starting full Payroll Data purge (Master Details + Payroll Transactions)...");

            // Every step below runs in one transaction.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // 1. Clear Payroll GL Journal entries if requested (PAYROLL-% reference)
                bool profGlExists = purgePayrollGlJournals && await CheckTableExistsAsync("JournalEntries");
                // Journals are purged only when the flag is set and both journal tables exist. A
                // journal is matched when its reference starts with "PAYROLL-" or its description
                // starts with "Payroll Posting".
                if (profGlExists && await CheckTableExistsAsync("JournalLines"))
                {
                    // Delete BankReconciliationLines that reference any JournalLine tied to payroll journals first
                    if (await CheckTableExistsAsync("BankReconciliationLines"))
                    {
                        // Reconciliation lines that point at the affected journal lines are
                        // deleted first, so the journal lines can then be removed.
                        await _context.Database.ExecuteSqlRawAsync(@"
                                DELETE FROM ""BankReconciliationLines""
                                WHERE ""JournalLineId"" IN (
                                    SELECT jl.""JournalLineId""
                                    FROM ""JournalLines"" jl
                                    INNER JOIN ""JournalEntries"" je ON je.""JournalId"" = jl.""JournalId""
                                    WHERE je.""Reference"" LIKE 'PAYROLL-%' OR je.""Description"" LIKE 'Payroll Posting%'
                                )");
                    }

                    // Delete journal lines first
                    var deletedJournalLines = await _context.Database.ExecuteSqlRawAsync(@"
                            DELETE FROM ""JournalLines""
                            WHERE ""JournalId"" IN (
                                SELECT ""JournalId""
                                FROM ""JournalEntries""
                                WHERE ""Reference"" LIKE 'PAYROLL-%' OR ""Description"" LIKE 'Payroll Posting%'
                            )");

                    // Delete journal entries
                    var deletedJournals = await _context.Database.ExecuteSqlRawAsync(@"
                            DELETE FROM ""JournalEntries""
                            WHERE ""Reference"" LIKE 'PAYROLL-%' OR ""Description"" LIKE 'Payroll Posting%'");

                    // The counts are the affected-row numbers returned by the two deletes.
                    logs.Add($"  Successfully removed {deletedJournals} Payroll GL Journal(s) and {deletedJournalLines} Journal Line(s).");
                }

                // 1.5 Unlink Logistics Employees from PayrollEmployees
                if (await CheckTableExistsAsync("LogisticsEmployees"))
                {
                    // Logistics employees are kept; only their link to a payroll employee is
                    // cleared before payroll employees are deleted.
                    var unlinkedLogEmps = await _context.Database.ExecuteSqlRawAsync(@"
                            UPDATE ""LogisticsEmployees""
                            SET ""PayrollEmployeeId"" = NULL
                            WHERE ""PayrollEmployeeId"" IS NOT NULL");
                    // The log entry is written only when some link was cleared.
                    if (unlinkedLogEmps > 0)
                    {
                        logs.Add($"  Unlinked {unlinkedLogEmps} Logistics Employee record(s) from PayrollEmployees.");
                    }
                }

                // 1.6 Unlink self-references in PayrollEmployees to prevent Foreign Key constraint violations
                if (await CheckTableExistsAsync("PayrollEmployees"))
                {
                    // Clears the link between payroll employees before the table is emptied, so
                    // that rows pointing at other rows can be deleted.
                    await _context.Database.ExecuteSqlRawAsync(@"
                            UPDATE ""PayrollEmployees""
                            SET ""HodPayrollEmployeeId"" = NULL
                            WHERE ""HodPayrollEmployeeId"" IS NOT NULL");
                }

                // 2. Clear Payroll Transaction and Master tables in safe relational order
                var tablesToDelete = new[]
                {
                    // Transactions first (children)
                    "PayslipLines",
                    "Payslips",
                    "PayrollTimesheetEntries",
                    "PayrollPeriods",
                    "EmployeeLeaveRecords",
                    "EmployeeBenefits",
                    "EmployeeDeductions",
                    "StaffLoans",
                    "EmployeePortalUsers",
                    // Master details
                    "PayrollEmployees"
                };

                // Each existing table is emptied in array order, and the number of deleted rows is
                // logged.
                foreach (var table in tablesToDelete)
                {
                    if (await CheckTableExistsAsync(table))
                    {
                        var deleted = await _context.Database.ExecuteSqlRawAsync($"DELETE FROM \"{table}\"");
                        logs.Add($"  Successfully cleared payroll table: {table} ({deleted} record(s) removed)");
                    }
                }

                // Also clear legacy Employees table if present and safe to delete
                if (await CheckTableExistsAsync("Employees"))
                {
                    // Employees still referenced by logistics drivers are kept when that table
                    // exists; otherwise the whole table is emptied.
                    int deletedLegacy;
                    if (await CheckTableExistsAsync("LogisticsDrivers"))
                    {
                        deletedLegacy = await _context.Database.ExecuteSqlRawAsync(@"
                                DELETE FROM ""Employees""
                                WHERE NOT EXISTS (
                                    SELECT 1 FROM ""LogisticsDrivers"" d
                                    WHERE d.""EmployeeId"" = ""Employees"".""EmployeeId""
                                )");
                    }
                    else
                    {
                        // Without a drivers table, every legacy employee row is deleted.
                        deletedLegacy = await _context.Database.ExecuteSqlRawAsync("DELETE FROM \"Employees\"");
                    }
                    logs.Add($"  Successfully cleared legacy table: Employees ({deletedLegacy} record(s) removed)");
                }

                // Nothing above becomes permanent until this commit.
                await transaction.CommitAsync();

                logs.Add("All Payroll Master Details (Employees, Benefits, Deductions, Loans, Leave, Portal Users) and Payroll Transactions (Payslips, Timesheets, Payroll Periods) have been permanently removed!");
                return Ok(new { logs = logs });
            }
            catch (Exception ex)
            {
                // Rolls back every step; the returned log may still list deletions that were
                // undone.
                await transaction.RollbackAsync();
                logs.Add($"Error during payroll data purge: {ex.Message}");
                return StatusCode(500, new { message = "Error during payroll data purge: " + ex.Message, logs = logs });
            }
        }

        /// <summary>
        /// Returns true when information_schema lists a table with exactly this name in any schema.
        /// It runs on the context's connection and opens it if needed without closing it
        /// afterwards, and a null scalar counts as false. The purge actions call it before each
        /// step.
        /// </summary>
        private async Task<bool> CheckTableExistsAsync(string tableName)
        {
            var checkTableSql = $"SELECT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = '{tableName}')";
            using var command = _context.Database.GetDbConnection().CreateCommand();
            command.CommandText = checkTableSql;
            if (command.Connection!.State != System.Data.ConnectionState.Open)
            {
                await command.Connection.OpenAsync();
            }
            var result = await command.ExecuteScalarAsync();
            return result != null && (bool)result;
        }
    }
}
