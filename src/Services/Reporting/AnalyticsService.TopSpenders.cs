/*
 * Returns the fifteen suppliers with the largest summed TotalNet on posted supplier invoices dated
 * from one year before today onward, taking each supplier's name from the first invoice in its
 * group.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Reporting
{
    public partial class AnalyticsService
    {
        public async Task<object> GetTopSpendersByTransactionsAsync()
        {
            // The window starts at midnight today one year back and has no upper bound, so
            // future-dated invoices also count.
            DateTime oneYearAgo = DateTime.Today.AddYears(-1);

            var query = await _context.SupplierTransactions
                .Include(t => t.Supplier)
                .Where(t => t.DocumentType == PurchaseDocumentType.SupplierInvoice &&
                            t.Status == PurchaseDocumentStatus.Posted &&
                            t.DocumentDate >= oneYearAgo)
                .GroupBy(t => t.SupplierAccountId)
                .Select(g => new
                {
                    SupplierName = g.First().Supplier.SupplierName,
                    TotalSpend = g.Sum(t => t.TotalNet)
                })
                .OrderByDescending(x => x.TotalSpend)
                .Take(15)
                .ToListAsync();

            return query;
        }
    }
}
