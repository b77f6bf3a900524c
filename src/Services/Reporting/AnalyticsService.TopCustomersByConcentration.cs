/*
 * Ranks the ten customers with the highest posted invoice revenue and gives each one's share of
 * all posted invoice revenue. One query sums TotalNet over every posted invoice, a second groups
 * the same invoices by customer account, and the share is computed in memory from both results.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Reporting
{
    public partial class AnalyticsService
    {
        public async Task<object> GetTopCustomersByConcentrationAsync()
        {
            decimal totalRevenue = await _context.CustomerTransactions
                .Where(t => t.Status == SalesDocumentStatus.Posted && t.DocumentType == SalesDocumentType.Invoice)
                .SumAsync(t => t.TotalNet);

            // The early return keeps the share calculation below from dividing by zero.
            if (totalRevenue == decimal.Zero) return new List<object>();

            var topCustomers = await _context.CustomerTransactions
                .Include(t => t.Customer)
                .Where(t => t.Status == SalesDocumentStatus.Posted && t.DocumentType == SalesDocumentType.Invoice)
                .GroupBy(t => t.CustomerAccountId)
                .Select(g => new
                {
                    CustomerName = g.First().Customer.CustomerName,
                    Revenue = g.Sum(t => t.TotalNet)
                })
                .OrderByDescending(x => x.Revenue)
                .Take(10)
                .ToListAsync();

            // The share is rounded to two decimals, e.g. 25,000 out of 200,000 gives 12.50; the
            // projection is lazy over the already loaded list.
            return topCustomers.Select(x => new
            {
                x.CustomerName,
                x.Revenue,
                SharePercentage = Math.Round((x.Revenue / totalRevenue) * 100, 2)
            });
        }
    }
}
