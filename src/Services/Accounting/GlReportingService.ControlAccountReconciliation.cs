/*
 * Compares the general ledger balance of a control account with the total of the matching customer
 * or supplier age analysis, up to an optional period cut-off. The type string picks account 1230
 * for debtors and 2100 otherwise; that account is loaded and its name and number are copied to the
 * result. The period id, when given and found, becomes an end date that limits which posted
 * journal lines are summed. The same period id is passed to the ageing report, whose rows set both
 * the sub-ledger total and the per-account detail lines.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class GlReportingService
    {
        /// <summary>
        /// Reconciles the GL balance of the debtors or creditors control account against the sub-ledger total (Ageing).
        /// </summary>
        public async Task<ControlAccountReconciliation> GetControlAccountReconciliationAsync(string type, Guid? periodId = null)
        {
            var result = new ControlAccountReconciliation();

            // 1. Resolve the control account
            string accountNumber = type.ToLower() == "debtors" ? "1230" : "2100";

            var account = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == accountNumber);
            if (account == null)
            {
                // Thrown before any period lookup or ageing report runs.
                throw new Exception("Control account " + accountNumber + " not found.");
            }

            result.ControlAccountName = account.AccountName;
            result.ControlAccountNumber = account.AccountNumber;

            // 2. Determine the cut-off date from the period
            DateTime? referenceDate = null;
            if (periodId.HasValue)
            {
                var period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId.Value);
                // An unknown period id leaves referenceDate null, so the GL sum below is
                // unfiltered while the ageing call still receives that id.
                if (period != null)
                {
                    referenceDate = period.EndDate;
                }
            }

            // 3. Compare GL balance with the sub-ledger
            if (type.ToLower() == "debtors")
            {
                var ageing = await _customerReportingService.GetAgeAnalysisAsync(periodId, null, false, false);

                var glQuery = _context.JournalLines
                    .Where(l => l.AccountId == account.AccountId && l.Journal.IsPosted);

                if (referenceDate.HasValue)
                {
                    // A line counts if its journal is in the chosen period, or its period ends on
                    // or before the cut-off, or, with no period, its journal date is. With a 31
                    // March cut-off, a journal in a period ending 28 February is included, and one
                    // without a period dated 2 April is not.
                    glQuery = glQuery.Where(l => l.Journal.FinancialPeriodId == periodId.Value
                        || (l.Journal.FinancialPeriod != null
                            ? l.Journal.FinancialPeriod.EndDate <= referenceDate.Value
                            : l.Journal.JournalDate <= referenceDate.Value));
                }

                // Debtors carry a debit balance
                result.GlBalance = await glQuery.SumAsync(l => l.Debit - l.Credit);
                // Only each row's Total is summed; ForeignTotal appears on the detail lines alone.
                result.SubLedgerTotal = ageing.Rows.Sum(r => r.Total);
                result.Details = ageing.Rows.Select(r => new SubLedgerLine
                {
                    Name = r.AccountName,
                    Balance = r.Total,
                    CurrencyCode = r.CurrencyCode,
                    CurrencySymbol = r.CurrencySymbol,
                    ForeignBalance = r.ForeignTotal
                }).ToList();
            }
            else
            {
                // Mirrors the debtors branch, using the supplier ageing and a credit-minus-debit
                // sum.
                var ageing = await _supplierReportingService.GetAgeAnalysisAsync(periodId, null, false, false);

                var glQuery = _context.JournalLines
                    .Where(l => l.AccountId == account.AccountId && l.Journal.IsPosted);

                if (referenceDate.HasValue)
                {
                    glQuery = glQuery.Where(l => l.Journal.FinancialPeriodId == periodId.Value
                        || (l.Journal.FinancialPeriod != null
                            ? l.Journal.FinancialPeriod.EndDate <= referenceDate.Value
                            : l.Journal.JournalDate <= referenceDate.Value));
                }

                // Creditors carry a credit balance
                result.GlBalance = await glQuery.SumAsync(l => l.Credit - l.Debit);
                result.SubLedgerTotal = ageing.Rows.Sum(r => r.Total);
                result.Details = ageing.Rows.Select(r => new SubLedgerLine
                {
                    Name = r.AccountName,
                    Balance = r.Total,
                    CurrencyCode = r.CurrencyCode,
                    CurrencySymbol = r.CurrencySymbol,
                    ForeignBalance = r.ForeignTotal
                }).ToList();
            }

            // Both figures are returned as computed; no difference is set in this method.
            return result;
        }
    }
}
