/*
 * Returns days sales outstanding from CashKpiService over the last 90 days. When that is zero or
 * less, it falls back to the posted balance of account 1230 over all dates, divided by one year of
 * posted sales, times 365.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Reporting;

public partial class AnalyticsService
{
    public async Task<object> GetCurrentDsoAsync()
    {
        // 1. DSO - Arv Tahsil Süresi (Son 90 gün)
        var cashKpiSvc = new CashKpiService(_context);
        var currentDso = await cashKpiSvc.CalculateDsoAsync(DateTime.Today, 90);

        // A positive 90-day figure is returned as is. Zero or negative goes on to the fallback.
        if (currentDso > 0)
        {
            return currentDso;
        }

        // 2. Yedek hesaplama: Alacak bakiyesi / Son 1 yılın satışları * 365
        var debtorsAccount = await _context.ChartOfAccounts
            .FirstOrDefaultAsync(a => a.AccountNumber == "1230");

        var salesAccountIds = await _context.ChartOfAccounts
            .Where(a => !a.IsGroup && (a.AccountNumber.StartsWith("4") || a.CategoryId == AccountCategory.Revenue))
            .Select(a => a.AccountId)
            .ToListAsync();

        // The fallback needs both the 1230 account and at least one sales account, or 0 is
        // returned.
        if (debtorsAccount == null || !salesAccountIds.Any())
        {
            return 0m;
        }

        var oneYearAgo = DateTime.Today.AddYears(-1);

        // Son 1 yılın Satış Tutarı
        var annualSales = await _context.JournalLines
            .Include(l => l.Journal)
            .Where(l => salesAccountIds.Contains(l.AccountId) &&
                        l.Journal.IsPosted &&
                        l.Journal.JournalDate >= oneYearAgo)
            .SumAsync(l => l.Credit - l.Debit);

        // Alacak hesabının bakiyesi (Borç - Alacak)
        var annualCogs = await _context.JournalLines
            .Include(l => l.Journal)
            .Where(l => l.AccountId == debtorsAccount.AccountId &&
                        l.Journal.IsPosted)
            .SumAsync(l => l.Debit - l.Credit);

        // Zero or negative sales or balance returns 0, which also keeps the division safe.
        if (annualSales <= 0 || annualCogs <= 0)
        {
            return 0m;
        }

        // For example, a balance of 50,000 and sales of 365,000 give 50000 / 365000 * 365 = 50.00
        // days.
        return Math.Round(annualCogs / annualSales * 365m, 2);
    }
}
