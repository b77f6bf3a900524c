/*
 * Defines the bank line shape that every connector returns, and the connector contract that
 * fetches those lines for an account number, a date range and decrypted credentials.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.BankIntegration
{
    public class BankStatementLine
    {
        public DateTime Date { get; set; }
        public string Reference { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Amount { get; set; } // Positive for Credit/Deposit, negative for Debit/Payment
        public string ExternalId { get; set; } = string.Empty; // Unique deduplication key
    }

    public interface IBankConnector
    {
        /// <summary>
        /// The bank this connector serves, used when a connector is selected by bank type.
        /// </summary>
        BankType SupportedBank { get; }
        Task<List<BankStatementLine>> FetchTransactionsAsync(
            string accountNumber, 
            DateTime fromDate, 
            DateTime toDate, 
            string decryptedClientId, 
            string decryptedClientSecret);
    }
}
