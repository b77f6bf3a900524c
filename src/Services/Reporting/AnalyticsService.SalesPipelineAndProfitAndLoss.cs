/*
 * Builds three read-only reporting views over the EF Core context: open and draft supplier
 * purchase orders, posted sales invoice totals per salesperson for one month, and per-account
 * journal balances for one month. Each method queries `_context` on its own and shares no state
 * with the others, so they can be called in any order. Results are returned as anonymous objects
 * typed as `object`, so callers see only their serialized shape.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Services.Reporting
{
    public partial class AnalyticsService
    {
        // --- SALES PIPELINE (Backlog) ---
        // Orders that are Draft or Open. Money that is "promised" but not yet invoiced.
        public async Task<object> GetSalesPipelineAsync()
        {
            // Keeps purchase orders whose status is Draft or Open and orders them oldest first by
            // document date. The supplier name is flattened into each row.
            var pipeline = await _context.SupplierTransactions
                .Include(t => t.Supplier)
                .Where(t => t.DocumentType == PurchaseDocumentType.PurchaseOrder &&
                            (t.Status == PurchaseDocumentStatus.Draft || t.Status == PurchaseDocumentStatus.Open))
                .Select(t => new 
                {
                    t.DocumentNumber,
                    SupplierName = t.Supplier.SupplierName,
                    t.DocumentDate,
                    t.TotalGross,
                    t.Status
                })
                .OrderBy(t => t.DocumentDate)
                .ToListAsync();

            // The total is summed in memory over the listed documents, so it always matches the
            // rows returned. An empty list gives zero.
            return new 
            {
                TotalPipelineValue = pipeline.Sum(p => p.TotalGross),
                Documents = pipeline
            };
        }

        // --- SALESPERSON LEADERBOARD ---
        // Who is closing the most deals?
        public async Task<object> GetSalesLeaderboardAsync(int month, int year)
        {
            // Only posted invoices dated in the given month and year count. Customers without a
            // salesperson share a null key and form one group. Each group's name comes from its
            // first transaction's customer, and groups are ranked by summed net total, highest
            // first.
            var salesStats = await _context.CustomerTransactions
                .Include(t => t.Customer)
                .ThenInclude(c => c.Salesperson) // Load the Employee via CustomerAccount
                .Where(
                    t =>
                    t.Status == SalesDocumentStatus.Posted && 
                    t.DocumentType == SalesDocumentType.Invoice &&
                    t.DocumentDate.Year == year && t.DocumentDate.Month == month)
                .GroupBy(t => t.Customer.SalespersonId) // Group by Employee ID
                .Select(g => new 
                {
                    // If the salesperson is null, it means no salesperson assigned
                    Salesperson = g.First().Customer.Salesperson != null ? g.First().Customer.Salesperson.FirstName + " " + g.First().Customer.Salesperson.LastName : "Unassigned",
                    TotalSales = g.Sum(t => t.TotalNet)
                })
                .OrderByDescending(x => x.TotalSales)
                .ToListAsync();

            return salesStats;
        }

        // --- PROFIT & LOSS (Simplified) ---
        public async Task<object> GetProfitAndLossAsync(int month, int year)
        {
            // Collects the account id of every journal line in the period, repeats included, so
            // that only accounts with activity are considered below.
            var journalLines = await _context.JournalLines
                .Where(l => l.Journal.Year == year && l.Journal.Month == month)
                .Select(l => l.GLAccountId)
                .ToListAsync();

            var Income = await _context.JournalLines
                .Where(l => l.Journal.Year == year && l.Journal.Month == month)
                .ToListAsync();

            // Narrows those ids to accounts that exist in GLAccounts. Each id appears once here,
            // because it is read from the accounts table.
            var plAccounts = await _context.GLAccounts
                .Where(a => journalLines.Contains(a.Id))
                .Select(a => a.Id)
                .ToListAsync();

            // Each account's balance is total debits minus total credits. For example, debits of
            // 500 and credits of 200 give 300, and credits of 250 against debits of 100 give -150.
            var balances = await _context.JournalLines
                .Where(l => l.Journal.Year == year && l.Journal.Month == month && plAccounts.Contains(l.GLAccountId))
                .GroupBy(l => l.GLAccountId)
                .Select(g => new {
                    AccountId = g.Key,
                    Balance = g.Sum(x => x.Debit - x.Credit) // Net Debit
                })
                .ToDictionaryAsync(x => x.AccountId, x => x.Balance);

            // 3. Map to AccountNames and format for PDF
            var accountDetails = await _context.GLAccounts
                .Where(a => balances.Keys.Contains(a.Id))
                .Select(a => new {
                    a.AccNumber,
                    a.Name,
                    a.AccType,
                    RawAmount = balances[a.Id] 
                })
                .OrderBy(a => a.AccNumber)
                .ToListAsync();

            // 4. Calculate Totals
            // Note: RawAmount is (Debit - Credit). 
            // Revenue is usually Credit-Debit.
            // Expense is usually Debit-Credit (positive).

            var eh = accountDetails.Select(a => 
            {
                // Revenue (Credit balance -> negative raw amount)
                // COGS (Debit balance -> positive raw amount)
                
                decimal reportAmount = a.AccType == AccountType.Revenue 
                    ? a.RawAmount 
                    : a.RawAmount;

                // RawAmount keeps its sign. Amount drops it, so -150 becomes 150.
                return new 
                {
                    a.AccNumber,
                    a.Name,
                    a.AccType,
                    RawAmount = a.RawAmount,
                    Amount = Math.Abs(reportAmount) // Display positive numbers on report
                };
            }).ToList();

            // Accounts of any other type are left out of both returned lists.
            var Revenue = eh.Where(l => l.AccType == AccountType.Revenue).ToList();
            var COGS = eh.Where(l => l.AccType == AccountType.COGS).ToList();

            // Both lists stay in account-number order, because they are filtered from the sorted
            // details.
            return new { Revenue, COGS };
        }
        
    }
}
