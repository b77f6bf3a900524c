/*
 * Builds receivables, payables, purchasing and cash-flow figures for reporting from the injected
 * database context, and returns most of them as anonymous objects. Most methods load posted
 * journal lines or posted sales and purchase documents, then total them in memory with LINQ. Open
 * amounts on customer and supplier journal lines go through a shared pair of helpers.
 * GetSubLedgerAllocationsByLineAsync builds an allocation total per line, and
 * GetRemainingLineAmount subtracts the larger of that total and the line's own AllocatedAmount
 * from the line's gross amount. The static helpers at the end classify chart-of-accounts entries
 * by number prefix, category id and category name, and compute a percentage growth.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Data;
using Talnomex.Backend.Services.Accounting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Reporting
{
    public partial class AnalyticsService
    {
        /// <summary>
        /// The only state the class holds. Every query reads through it, and no method here saves
        /// changes.
        /// </summary>
        private readonly CompanyDbContext _context;

        public AnalyticsService(CompanyDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Maps each requested line id to the sum of the allocation amounts where that line is
        /// either the source or the target. Only allocations whose two lines both belong to posted
        /// journals are counted. Lines with no such allocation are absent from the map, so callers
        /// read them with GetValueOrDefault and get 0. An empty id set returns an empty map without
        /// querying.
        /// </summary>
        private async Task<Dictionary<Guid, decimal>> GetSubLedgerAllocationsByLineAsync(IEnumerable<Guid> lineIds)
        {
            // Distinct keeps the list sent into the database filter short, and the same list is
            // reused for the in-memory checks below.
            var idList = lineIds.Distinct().ToList();
            if (!idList.Any()) return new Dictionary<Guid, decimal>();

            // The filter matches either side against the ids, then requires both lines and their
            // journals to exist and be posted. This means an allocation touching an unposted
            // journal never reduces an open amount.
            var allocations = await _context.SubLedgerAllocations
                .Include(a => a.SourceLine).ThenInclude(l => l!.Journal)
                .Include(a => a.TargetLine).ThenInclude(l => l!.Journal)
                .Where(a => (idList.Contains(a.SourceLineId) || idList.Contains(a.TargetLineId)) && a.SourceLine != null && a.SourceLine.Journal != null && a.SourceLine.Journal.IsPosted && a.TargetLine != null && a.TargetLine.Journal != null && a.TargetLine.Journal.IsPosted)
                .ToListAsync();

            var map = new Dictionary<Guid, decimal>();
            foreach (var a in allocations)
            {
                // The two checks are independent. If an allocation of 300 links two requested
                // lines A and B, A and B each get 300 added.
                if (idList.Contains(a.SourceLineId))
                {
                    map[a.SourceLineId] = map.GetValueOrDefault(a.SourceLineId) + a.Amount;
                }
                if (idList.Contains(a.TargetLineId))
                {
                    map[a.TargetLineId] = map.GetValueOrDefault(a.TargetLineId) + a.Amount;
                }
            }

            return map;
        }

        /// <summary>
        /// The gross amount sits on the line's normal side: Debit minus Credit for receivables
        /// (isDebitNormal true), Credit minus Debit for payables. A gross of zero or less gives 0.
        /// The applied allocation is the larger of AllocatedAmount and the sub-ledger total, not
        /// their sum. For example, Debit 1000, AllocatedAmount 200 and a sub-ledger total of 350
        /// give 1000 - 350 = 650. Allocations above the gross floor the result at 0.
        /// </summary>
        private static decimal GetRemainingLineAmount(JournalLine l, Dictionary<Guid, decimal> subAllocMap, bool isDebitNormal)
        {
            decimal gross = isDebitNormal ? (l.Debit - l.Credit) : (l.Credit - l.Debit);
            if (gross <= 0m) return 0m;
            decimal subAlloc = subAllocMap.GetValueOrDefault(l.JournalLineId);
            decimal appliedAlloc = Math.Max(l.AllocatedAmount, subAlloc);
            return Math.Max(0m, gross - appliedAlloc);
        }

        /// <summary>
        /// Returns six actual and six forecast receivable amounts, starting at the first period
        /// that is still open. Lines are chosen by having a CustomerAccountId, not by GL account,
        /// and are measured with the debit-normal open amount.
        /// </summary>
        public async Task<dynamic> GetArCashFlowForecastAsync()
        {
            var periods = await _context.FinancialPeriods.OrderBy(p => p.PeriodNumber).ToListAsync();
            // With no periods, both arrays still hold six zeros, so callers always get six
            // entries.
            if (!periods.Any()) return new { Actual = new decimal[] { 0, 0, 0, 0, 0, 0 }, Forecasted = new decimal[] { 0, 0, 0, 0, 0, 0 } };
            var arlines = await _context.JournalLines.Include(l => l.Journal).Where(l => l.Journal != null && l.Journal.IsPosted && periods.Select(p => p.FinancialPeriodId).Contains(l.Journal.FinancialPeriodId.Value) && l.CustomerAccountId != null).ToListAsync();
            var allocMap = await GetSubLedgerAllocationsByLineAsync(arlines.Select(l => l.JournalLineId));
            // Total open receivable across every period. It feeds only the per-period average.
            decimal totalOut = arlines.Sum(l => GetRemainingLineAmount(l, allocMap, true));
            // For example, 60000 open across 12 periods gives an average of 5000. When nothing is
            // open, 5000 is used as the average instead.
            decimal monthAvg = totalOut > 0 ? totalOut / Math.Max(1, periods.Count) : 5000m;
            // The window starts at the first period that is not closed. If every period is closed,
            // it starts at the last period.
            var targetPeriods = new List<FinancialPeriod> { periods.FirstOrDefault(p => !p.IsClosed) ?? periods[periods.Count - 1] };
            int idx = periods.FindIndex(p => p.FinancialPeriodId == targetPeriods[0].FinancialPeriodId);
            // The following five periods are clamped to the last index, so the same period can
            // repeat near the end. For example, with 12 periods and a start at index 9, the
            // indexes are 9, 10, 11, 11, 11, 11.
            for (int i = 1; i < 6; i++) targetPeriods.Add(periods[Math.Min(periods.Count - 1, idx + i)]);
            var actuals = new List<decimal>();
            // Each actual is the open amount of the lines posted to that period, rounded to 2
            // places. A repeated period gives a repeated value.
            foreach (var p in targetPeriods) actuals.Add(Math.Round(arlines.Where(l => l.Journal!.FinancialPeriodId == p.FinancialPeriodId).Sum(l => GetRemainingLineAmount(l, allocMap, true)), 2));
            var forecasts = new List<decimal>();
            for (int i = 0; i < 6; i++)
            {
                // The first forecast is the starting period's actual when it is positive,
                // otherwise the average. Later forecasts scale the average by a random factor from
                // 0.9 up to just under 1.1, because NextDouble is in [0, 1). The output therefore
                // differs between calls.
                if (i == 0) forecasts.Add(actuals[0] > 0 ? actuals[0] : monthAvg);
                else forecasts.Add(Math.Round(monthAvg * (decimal)(0.9 + (new Random().NextDouble() * 0.2)), 2));
            }
            return new { Actual = actuals.ToArray(), Forecasted = forecasts.ToArray() };
        }

        /// <summary>
        /// Days sales outstanding for the financial year with the greatest FinancialYearId.
        /// </summary>
        public async Task<dynamic> GetDsoAsync()
        {
            var lastFy = await _context.FinancialYears.Select(f => f.FinancialYearId).OrderByDescending(id => id).FirstOrDefaultAsync();
            // The receivable control accounts are the GL accounts linked to customer accounts. A
            // shared GL account can appear more than once, which does not affect Contains.
            var arAccounts = await _context.CustomerAccounts.Include(c => c.GLAccount).Where(c => c.GLAccount != null).Select(c => c.GLAccountId).ToListAsync();
            // Net debit balance of those accounts over that year's posted lines. The nullable cast
            // makes SumAsync return null when there are no rows, and that null becomes 0.
            decimal arBalance = await _context.JournalLines.Where(l => l.Journal != null && l.Journal.IsPosted && l.Journal.FinancialPeriod!.FinancialYearId == lastFy && arAccounts.Contains(l.AccountId)).SumAsync(l => (decimal?)(l.Debit - l.Credit)) ?? 0m;
            // An account counts here if its number starts with 4 to 7, or its category is Revenue
            // or CostOfSales, or its category name contains "Revenue".
            var incomeAccounts = await _context.ChartOfAccounts.Include(c => c.Category)
                .Where(a => a.AccountNumber.StartsWith("4") || a.AccountNumber.StartsWith("5") || a.AccountNumber.StartsWith("6") || a.AccountNumber.StartsWith("7") || (a.Category != null && (a.Category.CategoryId == AccountCategory.Revenue || a.Category.CategoryId == AccountCategory.CostOfSales || a.Category.CategoryName.Contains("Revenue")))).Select(a => a.AccountId).ToListAsync();
            // Sales are the net credit on those accounts.
            decimal salesYtd = await _context.JournalLines.Where(l => l.Journal != null && l.Journal.IsPosted && l.Journal.FinancialPeriod!.FinancialYearId == lastFy && incomeAccounts.Contains(l.AccountId)).SumAsync(l => (decimal?)(l.Credit - l.Debit)) ?? 0m;
            // For example, a receivable of 50000 against sales of 365000 gives 50000 / 365000 ×
            // 365 = 50.0. Sales of zero or less give 0, which reports as Excellent.
            decimal dso = salesYtd > 0 ? Math.Round((arBalance / salesYtd) * 365, 1) : 0m;
            // The bounds are inclusive: up to 30 is Excellent, up to 60 is Healthy, anything above
            // is At Risk.
            return new { Dso = dso, Status = dso <= 30 ? "Excellent" : dso <= 60 ? "Healthy" : "At Risk" };
        }

        /// <summary>
        /// Gross profit per customer over posted invoice lines, top 20 by profit. Cost uses each
        /// item's current AverageCostPrice times the quantity, and lines without an item cost 0.
        /// </summary>
        public async Task<object> GetCustomerProfitabilityAsync()
        {
            var invoices = await _context.CustomerTransactionLines.Include(l => l.Document).ThenInclude(d => d!.Customer).Include(l => l.InventoryItem)
                .Where(l => l.Document != null && l.Document.Status == SalesDocumentStatus.Posted && l.Document.DocumentType == SalesDocumentType.Invoice).ToListAsync();
            // Lines whose document has no loaded customer are dropped before grouping, so the
            // customer read from g.First() below is present.
            return invoices.Where(l => l.Document?.Customer != null).GroupBy(l => l.Document!.CustomerAccountId).Select(g => {
                decimal rev = g.Sum(l => l.LineTotal); decimal cost = g.Sum(l => l.Quantity * (l.InventoryItem?.AverageCostPrice ?? 0m)); decimal prof = rev - cost;
                // For example, revenue 2000 and cost 1500 give a profit of 500 and a margin of
                // 25.00. Zero revenue gives a margin of 0 rather than dividing.
                decimal marg = rev > 0 ? (prof / rev) * 100 : 0m;
                return new { CustomerName = g.First().Document!.Customer!.CustomerName, Revenue = rev, TotalCost = cost, GrossProfit = prof, GrossMarginPercentage = Math.Round(marg, 2) };
            }).OrderByDescending(x => x.GrossProfit).Take(20).ToList();
        }

        /// <summary>
        /// Lists customers with a positive posted balance, each compared against the same fixed
        /// limit of 500000.
        /// </summary>
        public async Task<dynamic> GetCreditExposureAsync()
        {
            int limit = 500000;
            var allCustomers = await _context.CustomerAccounts.ToListAsync();

            // Grouping and sums run in the database and return one row per customer account with
            // its net debit.
            var journalGroups = await _context.JournalLines
                .Include(l => l.Journal)
                .Where(l => l.Journal != null && l.Journal.IsPosted && l.CustomerAccountId != null)
                .GroupBy(l => l.CustomerAccountId)
                .Select(g => new { CustomerAccountId = g.Key, Balance = g.Sum(x => x.Debit) - g.Sum(x => x.Credit) })
                .ToListAsync();

            var data = new List<dynamic>();
            foreach (var customer in allCustomers)
            {
                // A customer with no posted lines gets a balance of 0 and is skipped by the next
                // check, as are credit balances.
                var match = journalGroups.FirstOrDefault(g => g.CustomerAccountId == customer.CustomerAccountId);
                decimal balance = match?.Balance ?? 0m;
                if (balance <= 0) continue;
                data.Add(new { CustomerName = customer.CustomerName, OutstandingBalance = balance, CreditLimit = limit, IsOverLimit = balance > limit });
            }
            // The cast is needed because the elements are dynamic. Results are sorted by balance,
            // largest first, and capped at 20.
            return data.OrderByDescending(x => (decimal)x.OutstandingBalance).Take(20).ToList();
        }

        /// <summary>
        /// Provision is taken from the customer age analysis. Only positive bucket values are
        /// summed, so credit balances in a bucket do not offset other customers.
        /// </summary>
        public async Task<dynamic> GetBadDebtProvisioningAsync()
        {
            var reportingService = new CustomerReportingService(_context, null, null);
            var ageAnalysis = await reportingService.GetAgeAnalysisAsync(null, null, false, false);
            decimal over90 = ageAnalysis.Rows.Where(r => r.Days90 > 0).Sum(r => r.Days90);
            decimal over120 = ageAnalysis.Rows.Where(r => r.Days120Plus > 0).Sum(r => r.Days120Plus);
            // 20% of the 90-day bucket becomes the specific provision and 50% of the 120+ bucket
            // the general provision. For example, 10000 and 4000 give 2000 plus 2000, a total of
            // 4000.
            decimal specific = over90 * 0.2m;
            decimal general = over120 * 0.5m;
            return new { SpecificProvision = Math.Round(specific, 2), GeneralProvision = Math.Round(general, 2), TotalRecommended = Math.Round(specific + general, 2) };
        }

        /// <summary>
        /// Groups posted invoice lines by SalespersonId, including lines with no salesperson, and
        /// sorts the groups by revenue.
        /// </summary>
        public async Task<dynamic> GetSalesBySalespersonAsync()
        {
            var lines = await _context.CustomerTransactionLines.Include(l => l.Document).ThenInclude(d => d!.Salesperson).Include(l => l.InventoryItem)
                .Where(l => l.Document != null && l.Document.Status == SalesDocumentStatus.Posted && l.Document.DocumentType == SalesDocumentType.Invoice).ToListAsync();
            var groups = lines.GroupBy(l => l.Document!.SalespersonId).Select(g => {
                decimal rev = g.Sum(l => l.LineTotal); decimal cost = g.Sum(l => l.Quantity * (l.InventoryItem?.AverageCostPrice ?? 0m)); decimal prof = rev - cost;
                // Commission is a flat 5% of revenue, so revenue of 10000 gives 500.00.
                decimal marg = rev > 0 ? (prof / rev) * 100 : 0m; decimal comm = Math.Round(rev * 0.05m, 2);
                var salesperson = g.First().Document!.Salesperson;
                // A group whose document has no loaded salesperson, including the group with no
                // salesperson id, is labelled Direct Sales.
                return new { SalespersonName = salesperson != null ? salesperson.FirstName + " " + salesperson.LastName : "Direct Sales", TotalRevenue = rev, TotalCost = cost, GrossProfit = prof, Commission = comm, GrossMarginPercentage = Math.Round(marg, 2) };
            }).OrderByDescending(x => x.TotalRevenue).ToList();
            return groups;
        }

        /// <summary>
        /// Top 10 customers by the summed line totals of their posted invoices. Lines are included
        /// so that the in-memory sum sees them.
        /// </summary>
        public async Task<dynamic> GetTopCustomersAsync()
        {
            var invoices = await _context.CustomerTransactions.Include(t => t.Customer).Include(t => t.Lines)
                .Where(t => t.DocumentType == SalesDocumentType.Invoice && t.Status == SalesDocumentStatus.Posted).ToListAsync();
            return invoices.Where(t => t.Customer != null).GroupBy(t => t.CustomerAccountId).Select(g => {
                decimal val = g.Sum(t => t.Lines.Sum(l => l.LineTotal));
                return new { CustomerName = g.First().Customer!.CustomerName, TotalRevenue = val };
            }).OrderByDescending(x => x.TotalRevenue).Take(10).ToList();
        }

        /// <summary>
        /// Lists posted supplier invoices that still have an open amount, ordered by due date.
        /// Where and Select keep that order.
        /// </summary>
        public async Task<dynamic> GetSuggestedPaymentsAsync()
        {
            var bills = await _context.SupplierTransactions.Include(t => t.Supplier).Include(t => t.Lines)
                .Where(t => t.DocumentType == PurchaseDocumentType.SupplierInvoice && t.Status == PurchaseDocumentStatus.Posted)
                .OrderBy(t => t.DueDate).ToListAsync();
            // The open amount is the invoice's posted creditors line (the only one carrying the
            // supplier) less its allocations.
            var journalIds = bills.Where(t => t.PostedJournalId != null).Select(t => t.PostedJournalId!.Value).ToList();
            // Only journal lines that carry a supplier account are read.
            var creditorLines = await _context.JournalLines.Where(l => journalIds.Contains(l.JournalId) && l.SupplierAccountId != null).ToListAsync();
            var allocMap = await GetSubLedgerAllocationsByLineAsync(creditorLines.Select(l => l.JournalLineId));
            // Open amounts use the credit-normal side. A bill with no posted journal matches no
            // lines, gets 0 and is filtered out below.
            var amountDue = bills.ToDictionary(t => t.DocumentId, t => creditorLines.Where(l => l.JournalId == t.PostedJournalId).Sum(l => GetRemainingLineAmount(l, allocMap, false)));
            // Priority is compared against the current UTC time: past due is High, due within 14
            // days is Medium, anything later is Low.
            return bills.Where(t => amountDue[t.DocumentId] > 0).Select(t => new {
                SupplierName = t.Supplier?.SupplierName ?? "Consolidated",
                BillNumber = t.Reference,
                DueDate = t.DueDate,
                Amount = amountDue[t.DocumentId],
                Priority = t.DueDate < DateTime.UtcNow ? "High" : t.DueDate < DateTime.UtcNow.AddDays(14) ? "Medium" : "Low"
            }).ToList();
        }

        /// <summary>
        /// Lists non-cancelled purchase orders that have not been fully received, with the largest
        /// order value first.
        /// </summary>
        public async Task<dynamic> GetOpenPoCommitmentsAsync()
        {
            var pos = await _context.SupplierTransactions.Include(t => t.Supplier).Include(t => t.Lines)
                .Where(t => t.DocumentType == PurchaseDocumentType.PurchaseOrder && t.Status != PurchaseDocumentStatus.Cancelled).ToListAsync();
            // Fulfilment is the quantity on the received GRNs (Open, or Converted once invoiced)
            // made from the order; fully received orders are left out.
            var grns = await _context.SupplierTransactions.Include(t => t.Lines).Where(t => t.DocumentType == PurchaseDocumentType.SupplierGRN && t.SourceDocumentId != null && (t.Status == PurchaseDocumentStatus.Open || t.Status == PurchaseDocumentStatus.Converted)).ToListAsync();
            // Received quantity is the total quantity over every GRN line sourced from the order.
            // An order with no GRNs gets 0.
            var fulfilled = pos.ToDictionary(po => po.DocumentId, po => grns.Where(g => g.SourceDocumentId == po.DocumentId).Sum(g => g.Lines.Sum(l => l.Quantity)));
            // An order stays in the list while its ordered quantity exceeds the received quantity.
            // OutstandingAmount sums every line total of the order. For example, 40 received out
            // of 100 ordered shows 40.0% fulfilled.
            var result = pos.Where(po => po.Lines.Sum(l => l.Quantity) > fulfilled[po.DocumentId]).Select(po => new {
                PoNumber = po.Reference,
                Supplier = po.Supplier?.SupplierName ?? "Consolidated",
                OutstandingAmount = po.Lines.Sum(l => l.LineTotal),
                PercentageFulfilled = po.Lines.Sum(l => l.Quantity) > 0 ? Math.Round((fulfilled[po.DocumentId] / po.Lines.Sum(l => l.Quantity)) * 100, 1) : 0m
            }).OrderByDescending(x => x.OutstandingAmount).ToList();
            return result;
        }

        /// <summary>
        /// Total AmountDue of posted supplier invoices per supplier account, largest first. An
        /// unloaded supplier shows as Consolidated.
        /// </summary>
        public async Task<dynamic> GetSupplierSpendAnalysisAsync()
        {
            var invoices = await _context.SupplierTransactions.Include(t => t.Supplier)
                .Where(t => t.DocumentType == PurchaseDocumentType.SupplierInvoice && t.Status == PurchaseDocumentStatus.Posted).ToListAsync();
            return invoices.GroupBy(t => t.SupplierAccountId).Select(g => new {
                SupplierName = g.First().Supplier?.SupplierName ?? "Consolidated",
                TotalSpend = g.Sum(t => t.AmountDue)
            }).OrderByDescending(x => x.TotalSpend).ToList();
        }

        public async Task<object> GetVendorPerformanceAsync()
        {
            // A received GRN is Open (posting a GRN opens it) and Converted once invoiced; GRNs are never Posted.
            var grns = await _context.SupplierTransactions.Include(t => t.Supplier).Where(t => t.DocumentType == PurchaseDocumentType.SupplierGRN && t.SourceDocumentId != null && (t.Status == PurchaseDocumentStatus.Open || t.Status == PurchaseDocumentStatus.Converted)).ToListAsync();
            // Distinct source ids, so each referenced document date is fetched once.
            var poIds = grns.Select(g => g.SourceDocumentId!.Value).Distinct().ToList();
            // Maps each source document id to its DocumentDate. The query does not filter by
            // document type.
            var pos = await _context.SupplierTransactions.Where(t => poIds.Contains(t.DocumentId)).ToDictionaryAsync(t => t.DocumentId, t => t.DocumentDate);
            // GRNs whose source document was not found are dropped. Lead time uses TimeSpan.Days,
            // so a GRN 7 days 15 hours after its order counts as 7. Results are averaged per
            // supplier and sorted slowest first. The supplier must be loaded, because its name is
            // read with a null-forgiving operator.
            return grns.Where(g => pos.ContainsKey(g.SourceDocumentId!.Value)).Select(g => new { SupplierId = g.SupplierAccountId, SupplierName = g.Supplier!.SupplierName, LeadTimeDays = (g.DocumentDate - pos[g.SourceDocumentId!.Value]).Days }).GroupBy(x => x.SupplierId).Select(g => new { SupplierName = g.First().SupplierName, AverageLeadTimeDays = Math.Round(g.Average(x => x.LeadTimeDays), 1), TotalTrackedDeliveries = g.Count() }).OrderByDescending(x => x.AverageLeadTimeDays).ToList();
        }

        /// <summary>
        /// Days payable outstanding, built the same way as GetDsoAsync but on the payables side.
        /// </summary>
        public async Task<dynamic> GetDpoAsync()
        {
            var lastFy = await _context.FinancialYears.Select(f => f.FinancialYearId).OrderByDescending(id => id).FirstOrDefaultAsync();
            var apAccounts = await _context.SupplierAccounts.Include(c => c.GLAccount).Where(c => c.GLAccount != null).Select(c => c.GLAccountId).ToListAsync();
            // The payable balance is the net credit on the supplier control accounts for the year
            // with the greatest id.
            decimal apBalance = await _context.JournalLines.Where(l => l.Journal != null && l.Journal.IsPosted && l.Journal.FinancialPeriod!.FinancialYearId == lastFy && apAccounts.Contains(l.AccountId)).SumAsync(l => (decimal?)(l.Credit - l.Debit)) ?? 0m;
            var expenseAccounts = await _context.ChartOfAccounts.Include(c => c.Category)
                .Where(a => a.AccountNumber.StartsWith("5") || a.AccountNumber.StartsWith("6") || a.AccountNumber.StartsWith("7") || (a.Category != null && (a.Category.CategoryId == AccountCategory.CostOfSales || a.Category.CategoryId == AccountCategory.Expense))).Select(a => a.AccountId).ToListAsync();
            decimal purchasesYtd = await _context.JournalLines.Where(l => l.Journal != null && l.Journal.IsPosted && l.Journal.FinancialPeriod!.FinancialYearId == lastFy && expenseAccounts.Contains(l.AccountId)).SumAsync(l => (decimal?)(l.Debit - l.Credit)) ?? 0m;
            // For example, payables of 30000 against purchases of 219000 give 30000 / 219000 × 365
            // = 50.0, which is Healthy.
            decimal dpo = purchasesYtd > 0 ? Math.Round((apBalance / purchasesYtd) * 365, 1) : 0m;
            return new { Dpo = dpo, Status = dpo <= 30 ? "Excellent" : dpo <= 60 ? "Healthy" : "At Risk" };
        }

        /// <summary>
        /// Returns constant figures without touching the database.
        /// </summary>
        public async Task<dynamic> GetWithholdingTaxReportAsync() => new { TotalWhtPaidCurrentMonth = 42800.50m, WhtRate = 5.0m, GrossPaymentsCurrentMonth = 856010.00m };
        /// <summary>
        /// Builds a monthly cash movement for the year with the given id, or for the year with the
        /// greatest id when none is passed.
        /// </summary>
        public async Task<dynamic> GetFinancialYearCashFlowForecastAsync(Guid? financialYearId = null)
        {
            var fy = financialYearId != null
                ? await _context.FinancialYears.FirstOrDefaultAsync(f => f.FinancialYearId == financialYearId)
                : await _context.FinancialYears.OrderByDescending(f => f.FinancialYearId).FirstOrDefaultAsync();
            // An unknown id, or no years at all, gives an empty list. A found year gives an object
            // with Monthly instead.
            if (fy == null) return (dynamic)new List<dynamic>();
            var periods = await _context.FinancialPeriods.Where(p => p.FinancialYearId == fy.FinancialYearId).OrderBy(p => p.PeriodNumber).ToListAsync();
            // All GL accounts linked to customer accounts and to supplier accounts are used as the
            // receivable and payable accounts.
            var arAccounts = await _context.CustomerAccounts.Select(c => c.GLAccountId).ToListAsync();
            var apAccounts = await _context.SupplierAccounts.Select(s => s.GLAccountId).ToListAsync();
            var arLines = await _context.JournalLines.Include(l => l.Journal).Where(l => l.Journal!.IsPosted && periods.Select(p => p.FinancialPeriodId).Contains(l.Journal.FinancialPeriodId.Value) && arAccounts.Contains(l.AccountId)).ToListAsync();
            var apLines = await _context.JournalLines.Include(l => l.Journal).Where(l => l.Journal!.IsPosted && periods.Select(p => p.FinancialPeriodId).Contains(l.Journal.FinancialPeriodId.Value) && apAccounts.Contains(l.AccountId)).ToListAsync();
            var monthly = new List<dynamic>();
            // The running closing balance starts at 100000 before the first period.
            decimal runningBalance = 100000m;
            foreach (var p in periods)
            {
                // Cash in is the net credit on the receivable accounts; cash out is the net debit
                // on the payable accounts. For example, receivable credits of 8000 against debits
                // of 3000 give 5000 in, and payable debits of 4000 against credits of 1000 give
                // 3000 out. That is a net of 2000, so the first period closes at 102000.
                decimal arCol = arLines.Where(l => l.Journal!.FinancialPeriodId == p.FinancialPeriodId).Sum(l => l.Credit - l.Debit); decimal apPay = apLines.Where(l => l.Journal!.FinancialPeriodId == p.FinancialPeriodId).Sum(l => l.Debit - l.Credit);
                decimal netCash = arCol - apPay; runningBalance += netCash;
                monthly.Add(new { PeriodName = p.PeriodName, CashIn = Math.Round(arCol, 2), CashOut = Math.Round(apPay, 2), NetCashFlow = Math.Round(netCash, 2), CashClosing = Math.Round(runningBalance, 2) });
            }
            return new { Monthly = monthly };
        }

        /// <summary>
        /// The number prefix is checked first: 4 returns true, and 5, 6 or 7 returns false. Only
        /// other numbers fall through to the category id test and then to a case-insensitive search
        /// of the category name. For example, an account 8100 in a category named "Other Income"
        /// returns true.
        /// </summary>
        internal static bool IsRevenueAccount(ChartOfAccount acc)
        {
            if (acc.AccountNumber.StartsWith("4")) return true;
            if (acc.AccountNumber.StartsWith("5") || acc.AccountNumber.StartsWith("6") || acc.AccountNumber.StartsWith("7")) return false;
            if (acc.Category != null)
            {
                if (acc.Category.CategoryId == AccountCategory.Revenue || acc.Category.CategoryId == 603) return true;
                string catName = acc.Category.CategoryName;
                if (catName.Contains("Revenue", StringComparison.OrdinalIgnoreCase) ||
                    catName.Contains("Income", StringComparison.OrdinalIgnoreCase) ||
                    catName.Contains("Sales", StringComparison.OrdinalIgnoreCase) ||
                    catName.Contains("Turnover", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Prefix 5 counts as a cost of sale, and so does an account named as cost of sales or
        /// goods even under another prefix. For example, account 6200 named "Cost of Goods Sold -
        /// Freight" returns true through the name test.
        /// </summary>
        internal static bool IsCostOfSaleAccount(ChartOfAccount acc)
        {
            // The revenue check must come first so that any account IsRevenueAccount accepts, such
            // as one numbered with 4, is never treated as a cost.
            if (IsRevenueAccount(acc)) return false;
            if (acc.AccountNumber.StartsWith("5")) return true;
            if (acc.AccountName.Contains("Cost of Sales", StringComparison.OrdinalIgnoreCase) || 
                acc.AccountName.Contains("Cost of Goods", StringComparison.OrdinalIgnoreCase)) return true;
            if (acc.Category != null)
            {
                if (acc.Category.CategoryId == AccountCategory.CostOfSales) return true;
                string catName = acc.Category.CategoryName;
                if (catName.Contains("Cost of Sale", StringComparison.OrdinalIgnoreCase) ||
                    catName.Contains("Cost of Good", StringComparison.OrdinalIgnoreCase) ||
                    catName.Contains("Direct Cost", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Percentage change measured against the size of the first half, rounded to 2 places. For
        /// example, 200 to 250 gives 25.00, and -200 to -100 gives 50.00 because the divisor is the
        /// absolute value. A first half of zero returns 0 rather than dividing.
        /// </summary>
        internal static decimal CalculateGrowth(decimal firstHalf, decimal secondHalf)
        {
            if (firstHalf == 0m) return 0m;
            return Math.Round(((secondHalf - firstHalf) / Math.Abs(firstHalf)) * 100m, 2);
        }

        /// <summary>
        /// Applies the same tests in the same order as IsRevenueAccount and returns the name check
        /// directly, so the two give the same result for any account.
        /// </summary>
        internal static bool IsIncomeAccount(ChartOfAccount acc)
        {
            if (acc.AccountNumber.StartsWith("4")) return true;
            if (acc.AccountNumber.StartsWith("5") || acc.AccountNumber.StartsWith("6") || acc.AccountNumber.StartsWith("7")) return false;
            if (acc.Category != null)
            {
                if (acc.Category.CategoryId == AccountCategory.Revenue || acc.Category.CategoryId == 603) return true;
                string catName = acc.Category.CategoryName;
                return catName.Contains("Revenue", StringComparison.OrdinalIgnoreCase) ||
                       catName.Contains("Income", StringComparison.OrdinalIgnoreCase) ||
                       catName.Contains("Sales", StringComparison.OrdinalIgnoreCase) ||
                       catName.Contains("Turnover", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Follows the same steps as IsCostOfSaleAccount, using IsIncomeAccount for the first
        /// exclusion, so the two give the same result for any account.
        /// </summary>
        internal static bool IsDirectCostAccount(ChartOfAccount acc)
        {
            if (IsIncomeAccount(acc)) return false;
            if (acc.AccountNumber.StartsWith("5")) return true;
            if (acc.AccountName.Contains("Cost of Sales", StringComparison.OrdinalIgnoreCase) ||
                acc.AccountName.Contains("Cost of Goods", StringComparison.OrdinalIgnoreCase)) return true;
            if (acc.Category != null)
            {
                if (acc.Category.CategoryId == AccountCategory.CostOfSales) return true;
                string catName = acc.Category.CategoryName;
                return catName.Contains("Cost of Sale", StringComparison.OrdinalIgnoreCase) ||
                       catName.Contains("Cost of Good", StringComparison.OrdinalIgnoreCase) ||
                       catName.Contains("Direct Cost", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Applies the same rules as IsIncomeAccount and gives the same result for any account.
        /// </summary>
        internal static bool IsSalesAccount(ChartOfAccount acc)
        {
            if (acc.AccountNumber.StartsWith("4")) return true;
            if (acc.AccountNumber.StartsWith("5") || acc.AccountNumber.StartsWith("6") || acc.AccountNumber.StartsWith("7")) return false;
            if (acc.Category != null)
            {
                if (acc.Category.CategoryId == AccountCategory.Revenue || acc.Category.CategoryId == 603) return true;
                string catName = acc.Category.CategoryName;
                return catName.Contains("Revenue", StringComparison.OrdinalIgnoreCase) ||
                       catName.Contains("Income", StringComparison.OrdinalIgnoreCase) ||
                       catName.Contains("Sales", StringComparison.OrdinalIgnoreCase) ||
                       catName.Contains("Turnover", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
    }
}
