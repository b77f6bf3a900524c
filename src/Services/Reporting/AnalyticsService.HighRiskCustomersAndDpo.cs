/*
 * Builds two reports from the accounting data. The first lists customers whose aged balance is
 * near or over their credit limit, alongside draft sales orders. The second works out days payable
 * outstanding from posted journal lines. Both query _context directly and return untyped results,
 * and the credit-risk report reuses the customer age analysis.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Reporting;

public partial class AnalyticsService
{
    public async Task<object> GetHighRiskCustomersAsync()
    {
        // Each age-analysis row's Total serves as that customer's current balance.
        var agedAnalysis = await new Accounting.CustomerReportingService(_context, null!, null!)
            .GetAgeAnalysisAsync(null, null, false, false);

        var creditLimits = await _context.CustomerAccounts
            .Where(c => c.CreditLimit > 0)
            .ToDictionaryAsync(c => c.CustomerAccountId, c => c.CreditLimit);

        // Keeps customers above 80% of a positive credit limit, highest use of the limit first: a
        // 1000 limit with an 850 balance qualifies (0.85), while exactly 800 does not.
        var highRisk = agedAnalysis.Rows
            .Where(r => creditLimits.TryGetValue(r.AccountId.GetValueOrDefault(), out var limit) && r.Total > 0)
            .Select(r => new { CustomerName = r.AccountName, CreditLimit = creditLimits[r.AccountId.GetValueOrDefault()], Balance = r.Total })
            .Where(x => x.Balance > x.CreditLimit * (decimal)0.8)
            .OrderByDescending(x => x.Balance / x.CreditLimit)
            .ToList();

        var pendingOrders = await _context.CustomerTransactions
            .Include(t => t.Customer)
            .Where(t => t.DocumentType == SalesDocumentType.Order && t.Status == SalesDocumentStatus.Draft)
            .Select(t => new { t.DocumentNumber, CustomerName = t.Customer.CustomerName, t.TotalGross, t.DocumentDate })
            .OrderBy(t => t.DocumentDate)
            .ToListAsync();

        return new { HighRiskCustomers = highRisk, PendingOrders = pendingOrders };
    }

    public async Task<object> CalculateDPOAsync()
    {
        var creditorsAccountIds = await _context.ChartOfAccounts
            .Where(a => a.AccountNumber == "2100" || a.AccountNumber == "2500")
            .Select(a => a.AccountId)
            .ToListAsync();

        var cogsAccountIds = await _context.ChartOfAccounts
            .Where(a => !a.IsGroup && (a.AccountNumber.StartsWith("5") || a.CategoryId == AccountCategory.CostOfSales))
            .Select(a => a.AccountId)
            .ToListAsync();

        // Without creditor or cost-of-sales accounts there is nothing to measure, so zero is
        // returned.
        if (!creditorsAccountIds.Any() || !cogsAccountIds.Any()) return 0m;

        var oneYearAgo = DateTime.Today.AddYears(-1);

        // Cost of sales is net debits over the last year, while the creditors balance below is net
        // credits over all posted history.
        var cogs = await _context.JournalLines
            .Include(l => l.Journal)
            .Where(l => cogsAccountIds.Contains(l.AccountId) &&
                        l.Journal.IsPosted &&
                        l.Journal.JournalDate >= oneYearAgo)
            .SumAsync(l => l.Debit - l.Credit);

        var currentBalance = await _context.JournalLines
            .Include(l => l.Journal)
            .Where(l => creditorsAccountIds.Contains(l.AccountId) && l.Journal.IsPosted)
            .SumAsync(l => l.Credit - l.Debit);

        if (cogs <= 0 || currentBalance <= 0) return 0m;

        // A 50,000 balance against 365,000 of yearly cost of sales gives 50000 / 365000 * 365 =
        // 50.00 days.
        var dpo = (currentBalance / cogs) * 365;
        return Math.Round(dpo, 2);
    }
}
