/*
 * Builds an inventory reconciliation report that compares each inventory ledger account's posted
 * balance with the value of stock recorded against it. An account is chosen if any inventory item
 * points to it, or it matches by number or name, and group accounts are excluded. For each chosen
 * account, two separate queries produce the ledger balance and the stock value.
 */
using Talnomex.Backend.Data;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting
{
    public class InventoryReconciliationService
    {
        private readonly CompanyDbContext _context;

        public InventoryReconciliationService(CompanyDbContext context)
        {
            _context = context;
        }

        public async Task<List<InventoryReconciliationRow>> GetReconciliationReportAsync()
        {
            // 1. Get all Inventory Accounts linked to SKUs
            var linkedAccountIds = await _context.InventoryItems
                .Select(i => i.InventoryAccountId)
                .Distinct()
                .ToListAsync();

            // 2. Inventory ledger accounts (linked to SKUs or named as inventory/stock)
            var ledgerBalances = await _context.ChartOfAccounts
                .Where(a => (linkedAccountIds.Contains(a.AccountId) || a.AccountNumber == "1250" || a.AccountName.Contains("Inventory") || a.AccountName.Contains("Stock")) && !a.IsGroup)
                .OrderBy(a => a.AccountNumber)
                .ToListAsync();

            var rows = new List<InventoryReconciliationRow>();

            // Each account costs two database round trips, run one after another.
            foreach (var acc in ledgerBalances)
            {
                // Only lines from posted journals count. Debit minus credit makes a normal
                // inventory asset balance positive.
                var ledgerBalance = await _context.JournalLines
                    .Where(l => l.AccountId == acc.AccountId && l.Journal.IsPosted)
                    .SumAsync(l => l.Debit - l.Credit);

                // Each item's on-hand quantity across its stock records is multiplied by its
                // average cost. For example, 10 units at 50 give 500.
                var stockValue = await _context.InventoryItems
                    .Where(i => i.InventoryAccountId == acc.AccountId)
                    .Select(i => new 
                    {
                        Qty = i.Stocks.Sum(s => s.QuantityOnhand),
                        Cost = i.AverageCostPrice
                    })
                    .SumAsync(x => x.Qty * x.Cost);

                // Variance is ledger minus stock. For example, a balance of 1,000 against stock of
                // 500 gives 500, and a negative variance means the ledger is below the stock
                // value.
                rows.Add(new InventoryReconciliationRow
                {
                    AccountNumber = acc.AccountNumber,
                    AccountName = acc.AccountName,
                    GlBalance = ledgerBalance,
                    StockValue = stockValue,
                    Variance = ledgerBalance - stockValue
                });
            }

            return rows;
        }
    }

    public class InventoryReconciliationRow
    {
        public string AccountNumber { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public decimal GlBalance { get; set; }
        public decimal StockValue { get; set; }
        public decimal Variance { get; set; }
    }
}
