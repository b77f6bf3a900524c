/*
 * Builds random statement lines for any BankType after a fixed delay. The prefix of each reference
 * follows the bank type passed to the constructor. Days are counted from fromDate up to the
 * current UTC time rather than up to toDate, with a cap of 30 days. Each call produces different
 * amounts, descriptions and Guid ExternalIds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.BankIntegration
{
    public class MockBankConnector : IBankConnector
    {
        private readonly BankType _bankType;

        public MockBankConnector(BankType bankType)
        {
            _bankType = bankType;
        }

        public BankType SupportedBank => _bankType;

        public async Task<List<BankStatementLine>> FetchTransactionsAsync(
            string accountNumber, 
            DateTime fromDate, 
            DateTime toDate, 
            string decryptedClientId, 
            string decryptedClientSecret)
        {
            await Task.Delay(800); // Simulated network latency
            var transactions = new List<BankStatementLine>();
            var random = new Random();

            // Generate transactions in the given date range
            var today = DateTime.UtcNow;
            // A fromDate 10.5 days ago gives 10, so days 0 to 9 are generated. The loop runs only
            // while i is below diffDays, so at most 30 days are produced, and a fromDate in the
            // future gives none.
            var diffDays = (today - fromDate).Days;
            if (diffDays > 30) diffDays = 30; // Limit dummy transactions to 30 days

            for (int i = 0; i < diffDays; i++)
            {
                var date = fromDate.AddDays(i);
                int numTx = random.Next(1, 3); // 1 to 2 transactions per day

                for (int j = 0; j < numTx; j++)
                {
                    decimal amount = (decimal)(random.NextDouble() * 5000.0);
                    if (random.NextDouble() > 0.3)
                    {
                        amount *= -1.0m; // 70% Debits/Payments
                    }

                    string desc = GetMockDescription(random);
                    // Any BankType without its own case gets the "TXN-" prefix.
                    string type = _bankType switch
                    {
                        BankType.FNB => "FNB-",
                        BankType.ABSA => "ABS-",
                        BankType.StandardBank => "STD-",
                        BankType.Nedbank => "NED-",
                        BankType.Capitec => "CAP-",
                        BankType.Investec => "INV-",
                        BankType.Discovery => "DSC-",
                        _ => "TXN-"
                    };

                    // The time is 08:00 to 17:00 added to the date with no UTC conversion. The
                    // reference number has six digits, and each line gets a new Guid as its
                    // ExternalId.
                    transactions.Add(new BankStatementLine
                    {
                        Date = date.AddHours(random.Next(8, 18)),
                        Reference = $"{type}{random.Next(100000, 999999)}",
                        Description = desc,
                        Amount = Math.Round(amount, 2),
                        ExternalId = Guid.NewGuid().ToString()
                    });
                }
            }

            return transactions;
        }

        private string GetMockDescription(Random r)
        {
            string[] suppliers = {
                "Checkers Hyper", "Pick n Pay", "Shell Ultra City", "Eskom Holdings",
                "Vodacom Payment", "Spotify Premium", "Monthly Office Rent", "Starbucks Coffee",
                "Telkom Internet", "Sars VAT Payment", "Discovery Health", "Salary - Employee Jones",
                "Standard Bank Card", "Uber Trip", "Takealot.com"
            };
            // The description is drawn from the fixed list, without regard to whether the amount
            // is a debit or a credit.
            return suppliers[r.Next(suppliers.Length)];
        }
    }
}
