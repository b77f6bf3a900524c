/*
 * Produces random, FNB-styled statement lines after fixed delays and never contacts a bank.
 * FetchTransactionsAsync walks each day from fromDate through the capped range and draws zero to
 * three lines per day. GenerateFnbReference and GetFnbDescription supply the reference and the
 * description from fixed lists. Every call produces different data, including new ExternalIds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.BankIntegration
{
    public class FnbBankConnector : IBankConnector
    {
        public BankType SupportedBank => BankType.FNB;

        public async Task<List<BankStatementLine>> FetchTransactionsAsync(
            string accountNumber, 
            DateTime fromDate, 
            DateTime toDate, 
            string decryptedClientId, 
            string decryptedClientSecret)
        {
            // Simulate FNB OAuth handshake and HTTP request delay
            await SimulateOAuthFlow(decryptedClientId, decryptedClientSecret);
            await Task.Delay(1200); // Simulated REST API HTTP call delay

            var transactions = new List<BankStatementLine>();
            var random = new Random();
            
            // Counts whole days only: a range of 2.5 days gives 2, and the loop then covers days
            // 0, 1 and 2. A reversed range returns an empty list, and a cap of 120 allows at most
            // 121 days.
            int rangeDays = (toDate - fromDate).Days;
            if (rangeDays < 0) return transactions;
            if (rangeDays > 120) rangeDays = 120;

            for (int i = 0; i <= rangeDays; i++)
            {
                var date = fromDate.AddDays(i);
                // The upper bound is exclusive, so each day gets 0 to 3 lines.
                int numTx = random.Next(0, 4);

                for (int j = 0; j < numTx; j++)
                {
                    // The amount falls between 0 and 8500. About 60% of lines become payments,
                    // because NextDouble must exceed 0.4, and their amounts are negated.
                    decimal amount = (decimal)(random.NextDouble() * 8500.0);
                    bool isPayment = random.NextDouble() > 0.4;
                    if (isPayment) amount *= -1.0m;

                    string refCode = GenerateFnbReference(random);
                    string description = GetFnbDescription(random, isPayment);

                    // The time is 08:00 to 16:00 added to the date, then converted to UTC. The
                    // ExternalId ends in random hex, so repeated fetches never share ids.
                    transactions.Add(new BankStatementLine
                    {
                        Date = date.AddHours(random.Next(8, 17)).ToUniversalTime(),
                        Reference = refCode,
                        Description = description,
                        Amount = Math.Round(amount, 2),
                        ExternalId = $"FNB-TXN-{accountNumber}-{date:yyyyMMdd}-{Guid.NewGuid().ToString().Substring(0, 8)}"
                    });
                }
            }

            return transactions;
        }

        /// <summary>
        /// The credentials are accepted but not used; the method only waits.
        /// </summary>
        private async Task SimulateOAuthFlow(string clientId, string clientSecret)
        {
            await Task.Delay(500);
        }

        private string GenerateFnbReference(Random r)
        {
            // FNB style reference codes
            string[] prefixes = { "FT", "IB", "CH", "MP" };
            // The exclusive upper bound gives an 8-digit number from 10000000 to 99999998.
            return $"{prefixes[r.Next(prefixes.Length)]}{r.Next(10000000, 99999999)}";
        }

        private string GetFnbDescription(Random r, bool isPayment)
        {
            // Realistic FNB descriptions
            string[] payees = {
                "FNB PAYPAL TOPUP",
                "PREPAID ELECTRICITY",
                "CITY OF JHB-WATER",
                "TELKOM-DIRECTPAY",
                "DS-STADIA PAY",
                "MONTHLY FEE ACCOUNT",
                "ATM WITHDRAWAL",
                "NETFLIX.COM",
                "GOOGLE *SERVICES",
                "APPLE.COM/BILL",
                "EASYPAY WEB"
            };

            string[] payers = {
                "SALARY DEPOSIT",
                "INTEREST EARNED",
                "EFT IN-PYMT",
                "CASH DEPOSIT"
            };

            // A payment draws a payee description, and a deposit draws a payer description.
            var list = isPayment ? payees : payers;
            return list[r.Next(list.Length)];
        }
    }
}
