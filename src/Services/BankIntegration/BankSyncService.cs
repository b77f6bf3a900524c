/*
 * Pulls bank lines for one sync account and stores the new ones as unposted cash-bank
 * transactions. SyncBankTransactionsAsync loads the account, chooses a date window, requires the
 * ALLOW_SIMULATED_BANK_FEEDS setting, and decrypts the stored client credentials. It then asks the
 * connector for the account's BankType, skips lines that already exist, and saves everything in
 * one call. The method moves the account's LastSyncDate forward so the next run starts from there.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Security;

namespace Talnomex.Backend.Services.BankIntegration
{
    public class BankSyncService
    {
        private readonly CompanyDbContext _context;
        private readonly IBankConnectorFactory _connectorFactory;
        private readonly IEncryptionService _encryptionService;

        public BankSyncService(
            CompanyDbContext context,
            IBankConnectorFactory connectorFactory,
            IEncryptionService encryptionService)
        {
            _context = context;
            _connectorFactory = connectorFactory;
            _encryptionService = encryptionService;
        }

        public async Task<int> SyncBankTransactionsAsync(Guid bankSyncAccountId, DateTime? manualFromDate = null)
        {
            // The id may be a sync-account id or a chart-of-accounts id, and the first row
            // matching either one is used.
            var syncAccount = await _context.BankSyncAccounts
                .Include(a => a.Account)
                .FirstOrDefaultAsync(a => a.BankSyncAccountId == bankSyncAccountId || a.ChartOfAccountId == bankSyncAccountId);
                
            if (syncAccount == null)
            {
                throw new ArgumentException("Bank sync account not found.");
            }

            // The window ends now in UTC; a manual start date overrides the stored sync point,
            // otherwise the start of the last synced line's day, so lines the bank adds to that
            // day later are fetched too (the check below skips those already imported), or 90
            // days back on a first sync.
            var toDate = DateTime.UtcNow;
            DateTime fromDate;
            if (manualFromDate.HasValue)
            {
                fromDate = manualFromDate.Value;
            }
            else if (syncAccount.LastSyncDate.HasValue)
            {
                fromDate = syncAccount.LastSyncDate.Value.Date;
            }
            else
            {
                fromDate = toDate.AddDays(-90);
            }

            // Only the value "true", in any letter case, enables the feed. A missing setting row
            // gives a null value, which counts as disabled.
            var settings = await _context.SystemSettings.AsNoTracking().FirstOrDefaultAsync(s => s.SettingKey == "ALLOW_SIMULATED_BANK_FEEDS");
            bool allowSimulatedBankFeeds = string.Equals(settings?.SettingValue, "true", StringComparison.OrdinalIgnoreCase);

            if (!allowSimulatedBankFeeds)
            {
                throw new InvalidOperationException("Live bank feed API is not configured and simulated bank feeds are disabled (ALLOW_SIMULATED_BANK_FEEDS = false). Please import a bank statement (CSV/OFX) or enable simulated feeds in System Settings for testing.");
            }

            // An empty or null stored value gives an empty string without calling Decrypt.
            string decryptedClientId = string.IsNullOrEmpty(syncAccount.EncryptedClientId) ? "" : _encryptionService.Decrypt(syncAccount.EncryptedClientId);
            string decryptedClientSecret = string.IsNullOrEmpty(syncAccount.EncryptedClientSecret) ? "" : _encryptionService.Decrypt(syncAccount.EncryptedClientSecret);

            var connector = _connectorFactory.GetConnector(syncAccount.BankType);
            var externalTransactions = await connector.FetchTransactionsAsync(
                syncAccount.AccountNumber,
                fromDate,
                toDate,
                decryptedClientId,
                decryptedClientSecret);

            int newImports = 0;
            foreach (var extTx in externalTransactions)
            {
                // A line counts as existing if its ExternalId is already stored, or if this
                // account already has a transaction with the same date and amount. For example,
                // two lines of -150.00 on the same date and time import only once.
                bool exists = await _context.CashBankTransactions.AnyAsync(
                    t => t.ExternalId == extTx.ExternalId || (
                        t.TransactionDate == extTx.Date && 
                        t.TotalAmount == extTx.Amount && 
                        t.BankAccountId == syncAccount.ChartOfAccountId));

                if (!exists)
                {
                    var newTx = new CashBankTransaction
                    {
                        TransactionDate = extTx.Date,
                        BankAccountId = syncAccount.ChartOfAccountId,
                        Reference = extTx.Reference,
                        BankDescription = extTx.Description,
                        TotalAmount = extTx.Amount,
                        ExternalId = extTx.ExternalId,
                        IsPosted = false
                    };
                    _context.CashBankTransactions.Add(newTx);
                    newImports++;
                }
            }

            // With no lines returned, LastSyncDate stays unchanged. Otherwise it moves to the
            // newest line's date, whose day becomes the next start.
            if (externalTransactions.Any())
            {
                syncAccount.LastSyncDate = externalTransactions.Max(t => t.Date);
            }

            // New transactions are only staged until this point, so an exception earlier in the
            // loop saves none of them.
            await _context.SaveChangesAsync();
            return newImports;
        }
    }
}
