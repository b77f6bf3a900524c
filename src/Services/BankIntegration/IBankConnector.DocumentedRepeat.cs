/*
 * Defines a connector that reports which bank it serves through SupportedBank and fetches
 * statement lines for one account and date range. It receives the client id and secret already
 * decrypted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.BankIntegration
{
    public interface IBankConnector
    {
        BankType SupportedBank { get; }
        
        /// <summary>
        /// Fetches statement lines from the bank's API
        /// </summary>
        Task<List<BankStatementLine>> FetchTransactionsAsync(
            string accountNumber, 
            DateTime fromDate, 
            DateTime toDate, 
            string decryptedClientId, 
            string decryptedClientSecret);
    }
}
