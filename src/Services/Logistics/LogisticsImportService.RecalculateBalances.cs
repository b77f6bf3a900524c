/*
 * Rebuilds customer and supplier current balances from posted journal lines on two control
 * accounts. Per-party sums are grouped in the database, then every customer and supplier balance
 * is overwritten, and one save writes them all. Errors are logged and swallowed, so callers never
 * see an exception.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Logistics;

public partial class LogisticsImportService
{
    public async Task RecalculateAllBalancesAsync(ChartOfAccount? debtorsAcc = null, ChartOfAccount? creditorsAcc = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Look up the control accounts for debtors and creditors when they were not supplied
            debtorsAcc ??= await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230", cancellationToken);
            // If either account number has no row, its section below is skipped and those balances
            // keep their old values.
            creditorsAcc ??= await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100", cancellationToken);

            // 1. Recalculate Customer Account Balances
            if (debtorsAcc != null)
            {
                // Only lines from posted journals count. Debit minus credit makes money owed by a
                // customer positive: debits of 500 and credits of 200 give 300.
                var customerBalances = await _context.JournalLines
                    .Where(l => l.AccountId == debtorsAcc.AccountId && l.CustomerAccountId != null && l.Journal != null && l.Journal.IsPosted)
                    .GroupBy(l => l.CustomerAccountId!.Value)
                    .Select(g => new { CustomerAccountId = g.Key, Balance = g.Sum(l => l.Debit - l.Credit) })
                    .ToDictionaryAsync(x => x.CustomerAccountId, x => x.Balance, cancellationToken);

                // Every customer is loaded and tracked, so the assignments below are saved by the
                // single save call.
                var customers = await _context.CustomerAccounts.ToListAsync(cancellationToken);
                foreach (var customer in customers)
                {
                    // Customers with no matching lines are set to 0, which clears stale balances.
                    var balance = customerBalances.TryGetValue(customer.CustomerAccountId, out var b) ? b : 0m;
                    // Apply debitor balance (Debit - Credit)
                    customer.CurrentBalance = balance; 
                }
            }

            // 2. Recalculate Supplier Account Balances
            if (creditorsAcc != null)
            {
                // Credit minus debit makes money owed to a supplier positive: credits of 800 and
                // debits of 300 give 500.
                var supplierBalances = await _context.JournalLines
                    .Where(l => l.AccountId == creditorsAcc.AccountId && l.SupplierAccountId != null && l.Journal != null && l.Journal.IsPosted)
                    .GroupBy(l => l.SupplierAccountId!.Value)
                    .Select(g => new { SupplierAccountId = g.Key, Balance = g.Sum(l => l.Credit - l.Debit) })
                    .ToDictionaryAsync(x => x.SupplierAccountId, x => x.Balance, cancellationToken);

                var suppliers = await _context.SupplierAccounts.ToListAsync(cancellationToken);
                foreach (var supplier in suppliers)
                {
                    var balance = supplierBalances.TryGetValue(supplier.SupplierAccountId, out var b) ? b : 0m;
                    // Apply creditor balance (Credit - Debit)
                    supplier.CurrentBalance = balance;
                }
            }

            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Successfully recalculated all customer and supplier current balances from posted journal lines.");
        }
        catch (Exception ex)
        {
            // Cancellation is caught here too, so a cancelled run ends quietly after logging.
            _logger.LogError(ex, "Failed to recalculate customer and supplier balances.");
        }
    }
}
