/*
 * Builds one dashboard snapshot for signed-in users from the company database. The stats endpoint
 * reads balances from posted journal lines for cash, receivables and payables. It takes the net
 * book value of active fixed assets and the income and expense totals for the current financial
 * year. It also works out a VAT deadline and counts stock on open purchase orders with no
 * follow-on document. Every figure comes from its own query or from lines loaded by an earlier
 * query, and all are returned together as one anonymous JSON object.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Accounting;

namespace Talnomex.Backend.Controllers
{
    /// <summary>
    /// Requires an authenticated caller for every action; the route resolves to api/Overview.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class OverviewController : ControllerBase
    {
        /// <summary>
        /// Injected per request; each query below goes through this context in sequence, awaiting
        /// one before starting the next.
        /// </summary>
        private readonly CompanyDbContext _context;

        public OverviewController(CompanyDbContext context) => _context = context;

        /// <summary>
        /// Answers GET api/Overview/stats with the figures computed below and no input parameters.
        /// </summary>
        [HttpGet("stats")]
        public async Task<IActionResult> GetDashboardStats()
        {
            // Local date at midnight, so the whole-day comparisons and day counts below ignore the
            // time of day.
            var today = DateTime.Today;

            var allAccounts = await _context.ChartOfAccounts
                .Include(a => a.Category)
                .Where(a => !a.IsGroup)
                .ToListAsync();

            // Cash panel – liquid accounts as decided by CashMovementClassifier
            var liquidAccountIds = allAccounts
                .Where(CashMovementClassifier.IsLiquidAccount)
                .Select(a => a.AccountId)
                .ToHashSet();

            // When no account qualifies as liquid, the database query is skipped and cash is zero.
            // Debit minus credit gives the usual positive balance for an asset account.
            decimal totalCashInBank = liquidAccountIds.Any()
                ? await _context.JournalLines
                    .Where(l => l.Journal.IsPosted && liquidAccountIds.Contains(l.AccountId))
                    .SumAsync(l => l.Debit - l.Credit)
                : 0;

            // Capital tied up in active assets, less the depreciation already recorded on them.
            var activeAssetIds = await _context.FixedAssets
                .Where(a => a.Status == AssetStatus.Active)
                .Select(a => a.AssetId)
                .ToListAsync();

            // Cost is taken net of VAT, so an asset bought for 1150 with 150 VAT adds 1000.
            decimal totalInvestedInAssets = await _context.FixedAssets
                .Where(a => a.Status == AssetStatus.Active)
                .SumAsync(a => a.PurchasePrice - a.VatAmount);

            // Only depreciation rows of assets that are still active are subtracted, matching the
            // cost total above.
            decimal depreciationRecovered = activeAssetIds.Any()
                ? await _context.FixedAssetDepreciations
                    .Where(d => activeAssetIds.Contains(d.AssetId))
                    .SumAsync(d => d.Amount)
                : 0;

            // Returned to the client under the key TotalInventoryPurchased.
            decimal netCapitalBase = totalInvestedInAssets - depreciationRecovered;

            // Accounts Receivable = 1230
            decimal totalDebtorsBalance = await _context.JournalLines
                .Where(l => l.Journal.IsPosted && l.Account != null && (l.Account.AccountNumber == "1230" || l.Account.AccountName.Contains("Receivable") || l.Account.AccountName.Contains("Debtors Control"))) // Fallback matching
                .SumAsync(l => l.Debit - l.Credit);

            // Accounts Payable = 2100 / 2500
            decimal totalCreditorsBalance = await _context.JournalLines
               .Where(l => l.Journal.IsPosted && l.Account != null && (l.Account.AccountNumber == "2100" || l.Account.AccountNumber == "2500" || l.Account.AccountName.Contains("Payable") || l.Account.AccountName.Contains("Creditors Control")))
               .SumAsync(l => l.Credit - l.Debit);

            //  ACCOUNTING PERIOD LOGIC ─
            // Uses the open financial year that covers today. Falls back to a
            // March-to-February year when no financial year is configured yet.
            var fy = await _context.FinancialYears.FirstOrDefaultAsync(y =>
                !y.IsClosed &&
                today >= y.StartDate.Date &&
                today <= y.EndDate.Date);

            // No open period covers today (edge: before boot / between years) – fall back.
            fy ??= await _context.FinancialYears
                       .OrderByDescending(y => y.EndDate)   // latest-ended year is the current one
                       .FirstOrDefaultAsync();

            // With no financial year rows at all, a March-to-February year is assumed: on 15
            // January 2025 the month is below 3, so the start is 1 March 2024.
            var fyStart = (fy?.StartDate ?? new DateTime(today.Month >= 3 ? today.Year : today.Year - 1, 3, 1)).Date;
            // One year on, less a day, so the fallback above ends on 28 February 2025.
            var fyEnd = (fy?.EndDate ?? fyStart.AddYears(1).AddDays(-1)).Date;
            // Null only when no financial year exists, which disables the first matching branch of
            // the query below.
            var fyId = fy?.FinancialYearId; // nullable for calendar fallback

            // Keeps posted lines on non-group income-statement accounts, counting lines whose
            // category is null. A line passes if its journal's period belongs to the year, or lies
            // inside the year's dates, or is missing while the journal date is in range. A line
            // matching several branches is still returned once.
            var periodLines = await _context.JournalLines
                .Include(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
                .Include(l => l.Account).ThenInclude(a => a.Category)
                .Where(l =>
                    l.Journal.IsPosted &&
                    l.Account != null &&
                    l.Account.IsGroup == false &&
                    (l.Account.Category == null ||
                     l.Account.Category.IsBalanceSheet == false) &&  // exclude balance sheet accounts
                    (
                        // Normal: journal is tagged to a period in this fiscal year
                        (fyId != null &&
                         l.Journal.FinancialPeriod != null &&
                         l.Journal.FinancialPeriod.FinancialYearId == fyId.Value) ||
                        // Tagged journal whose period lies within the fiscal year bounds
                        (l.Journal.FinancialPeriod != null &&
                         l.Journal.FinancialPeriod.StartDate >= fyStart &&
                         l.Journal.FinancialPeriod.EndDate <= fyEnd) ||
                        // Fallback: untagged journal but date falls within fiscal year bounds
                        (l.Journal.FinancialPeriod == null &&
                         l.Journal.JournalDate >= fyStart &&
                         l.Journal.JournalDate <= fyEnd)
                    ))
                .ToListAsync();

            // Holds every line of the selected financial year, not only the current calendar
            // month.
            var txnThisMonth = periodLines;

            // Sales = 4000/603/Revenue accounts — net credit balance
            decimal salesThisMonth = txnThisMonth
                .Where(l => l.Account.CategoryId == AccountCategory.Revenue || l.Account.CategoryId == 603
                         || l.Account.Category?.CategoryName == "Revenue"
                         || l.Account.Category?.CategoryName == "Income"
                         || l.Account.AccountNumber.StartsWith("4"))
                .Sum(l => l.Credit - l.Debit);

            // Expenses = 5500/6600/7300 etc. — net debit balance
            decimal expensesThisMonth = txnThisMonth
                .Where(l =>
                         !(l.Account.CategoryId == AccountCategory.Revenue || l.Account.CategoryId == 603
                           || l.Account.Category?.CategoryName == "Revenue"
                           || l.Account.Category?.CategoryName == "Income"
                           || l.Account.AccountNumber.StartsWith("4"))
                         && (l.Account.Category != null
                             || l.Account.AccountNumber.StartsWith("5") || l.Account.AccountNumber.StartsWith("6") || l.Account.AccountNumber.StartsWith("7")))
                .Sum(l => l.Debit - l.Credit);


            // ─ VAT SUBMISSION CYCLE ──────────────────────────────────────────────
            // Even = two-month periods ending in even months
            // Odd  = two-month periods ending in odd months
            var vatCycle = await _context.SystemSettings
                .Where(s => s.SettingKey == "VAT_SUBMISSION_CYCLE")
                .Select(s => s.SettingValue)
                .FirstOrDefaultAsync() ?? "Even";

            // A missing setting defaults to Even; any other stored value, whatever its case, takes
            // the odd branch.
            bool isEvenCycle = string.Equals(vatCycle, "Even", StringComparison.OrdinalIgnoreCase);

            // Both dates are set in either branch before use.
            DateTime currentPeriodEnd;
            DateTime currentStatementStart;
            if (isEvenCycle)
            {
                // An odd month is kept and an even one is moved to the next month: April becomes
                // 5, May stays 5.
                int currentStatement = today.Month % 2 != 0 ? today.Month : today.Month + 1;

                int year = today.Year;

                // December becomes 13 and wraps to January of the next year.
                if (currentStatement > 12) { currentStatement = 1; year++; }

                DateTime cycleStart = new DateTime(year, currentStatement, 1);
                // From 1 May this gives 1 June, so the day before is 31 May.
                cycleStart = cycleStart.AddMonths(1);  // Getting the first day of the following month
                currentPeriodEnd = cycleStart.AddDays(-1); // Last day of the statement month

                // Two months back from 31 May is 31 March.
                currentStatementStart = currentPeriodEnd.AddMonths(-2);
            }
            else
            {
                // The mirror of the even branch; the result never exceeds 12, so no year wrap is
                // needed.
                int currentStatement = today.Month % 2 == 0 ? today.Month : today.Month + 1;

                DateTime cycleStart = new DateTime(today.Year, currentStatement, 1); 
                cycleStart = cycleStart.AddMonths(1);  
                currentPeriodEnd = cycleStart.AddDays(-1);

                currentStatementStart = currentPeriodEnd.AddMonths(-2);
            }

            // The next period starts two months after the last submitted one;
            // without any submission the current statement start is used.
            DateTime periodStart;
            // The submission with the latest end date decides where the next VAT period starts.
            VatSubmission? currentCycle = await _context.VatSubmissions
            .OrderByDescending(s => s.EndDate)   // latest submission
            .FirstOrDefaultAsync();

            if (currentCycle != null)
            {
                // A submission ending 31 January gives a period start of 31 March.
                periodStart = currentCycle.EndDate.AddMonths(2);
            }
            else
            {
                periodStart = currentStatementStart;
            }

            DateTime periodEnd;
            // Snapped to the first of the start month, then two months ahead, so a 31 March start
            // gives 1 May.
            periodEnd = new DateTime(periodStart.Year, periodStart.Month, 1);
            periodEnd = periodEnd.AddMonths(2);
            // The deadline is the day before that, here 30 April.
            DateTime date2 = periodEnd.AddDays(-1);
            // Negative once the deadline has passed.
            int daysLeft = (date2.Date - today).Days;


            
            // One of three messages, depending on whether the deadline is past, today or ahead.
            string vatDueDate;
            if (daysLeft < 0)
                vatDueDate = $"Vat Submission is OVERDUE by {Math.Abs(daysLeft)} days";
            else if (daysLeft == 0)
                vatDueDate = "Vat Submission is due TODAY";
            else
                vatDueDate = $"Vat Submission due in {daysLeft} days";


            // Purchase Orders pending arrival
            var openIds = await _context.SupplierTransactions
                .Where(t => t.DocumentType == PurchaseDocumentType.PurchaseOrder && t.Status == PurchaseDocumentStatus.Open)
                .Select(t => t.DocumentId)
                .ToListAsync();


            //to check if any item has reached the warehouse, purchaseinvoice or GRN
            var grnPoIds = await _context.SupplierTransactions
                .Where(t => t.SourceDocumentId != null && t.Status != PurchaseDocumentStatus.Void)
                .Select(t => t.SourceDocumentId!.Value)
                .Distinct()
                .ToListAsync();

            // Open purchase orders that no non-void document points to.
            var unlinkedPoIds = openIds.Except(grnPoIds).ToList();
            // Only inventory lines with an item count, so service or text lines add no quantity.
            decimal pendingQuantity = await _context.SupplierTransactionLines
                .Where(l => unlinkedPoIds.Contains(l.DocumentId)
                          && l.Type == SalesLineType.Inventory
                          && l.ItemId != null)
                .SumAsync(l => l.Quantity);

            // The cast drops any fraction, so 2.7 pending units are reported as 2.
            int itemsPendingArrival = (int)pendingQuantity;

            // The property names become the JSON fields; NetProfitThisMonth is the year's income
            // minus its expenses, and the asset count runs one more query.
            var query = new
            {
                TotalBank = totalCashInBank,
                TotalInventoryPurchased = netCapitalBase,
                TotalDebtors = totalDebtorsBalance,
                TotalCreditors = totalCreditorsBalance,
                SalesThisMonth = salesThisMonth,
                ExpensesThisMonth = expensesThisMonth,
                NetProfitThisMonth = salesThisMonth - expensesThisMonth,
                ActiveAssetCount = await _context.FixedAssets.CountAsync(a => a.Status == AssetStatus.Active),
                AlertTexts = new[] { (itemsPendingArrival > 0) ? $"{itemsPendingArrival} items pending warehouse arrival" : "No items pending warehouse arrival", vatDueDate }
            };

            return Ok(query);
        }
    }
}
