/*
 * Collects posted journal lines that carry VAT or sit on VAT accounts and are not yet tied to a
 * submission, totals output and input VAT from them, and records a finalized submission that
 * claims those lines. GetUnsubmittedVatLinesAsync applies the shared UnsubmittedVatLine filter
 * plus a date cutoff. FinalizeSubmissionAsync calls it, saves a new VatSubmission, then stamps
 * each line with that submission's id so later runs skip them. GetVatLinesBySubmissionIdAsync
 * reads a submission's lines back.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Text.Json;

namespace Talnomex.Backend.Services.Accounting
{
    public class VatComplianceService
    {
        private readonly CompanyDbContext _context;

        /// <summary>
        /// Posted lines not yet tied to a submission, with VAT or on a VAT account.
        /// </summary>
        public static readonly Expression<Func<JournalLine, bool>> UnsubmittedVatLine = l =>
            l.Journal.IsPosted && l.VatSubmissionId == null && (l.VatAmount != 0 || (l.Account != null &&
                (l.Account.AccountNumber == "2150" || l.Account.AccountNumber == "2151" ||
                 l.Account.AccountName.Contains("VAT Output") || l.Account.AccountName.Contains("VAT Input") ||
                 l.Account.AccountName.Contains("Output Tax") || l.Account.AccountName.Contains("Input Tax"))));

        public VatComplianceService(CompanyDbContext context)
        {
            _context = context;
        }

        public async Task<List<JournalLine>> GetUnsubmittedVatLinesAsync(DateTime upToDate)
        {
            // Account and Category are loaded because FinalizeSubmissionAsync classifies lines in
            // memory by account number, account name and category name.
            var lines = await _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Account)
                .ThenInclude(a => a.Category)
                .Where(UnsubmittedVatLine)
                .Where(l => l.Journal.FinancialPeriod != null ? l.Journal.FinancialPeriod.EndDate <= upToDate : l.Journal.JournalDate <= upToDate)
                .OrderBy(l => l.Journal.JournalDate)
                .ToListAsync();
            return lines;
        }

        public async Task<VatSubmission> FinalizeSubmissionAsync(string name, DateTime start, DateTime end)
        {
            var lines = await GetUnsubmittedVatLinesAsync(end);

            // An empty result throws, so no submission with zero lines is ever saved.
            if (!lines.Any()) throw new Exception("No unsubmitted VAT transactions found up to the selected date.");

            // Net VAT calculation: sum actual balances from the 2150/2151 VAT accounts where such lines are present
            var outputVatLines = lines.Where(l => l.Account != null && (l.Account.AccountNumber == "2150" || l.Account.AccountName.Contains("VAT Output") || l.Account.AccountName.Contains("Output Tax"))).ToList();
            var inputVatLines = lines.Where(l => l.Account != null && (l.Account.AccountNumber == "2151" || l.Account.AccountName.Contains("VAT Input") || l.Account.AccountName.Contains("Input Tax"))).ToList();

            // If no specific VAT account lines were found, fall back to the VatAmount set on revenue/expense lines
            var totalOutputVat = outputVatLines.Any() ? outputVatLines.Sum(l => l.Credit - l.Debit) : 
                                lines.Where(l => l.Account != null && (l.Account.CategoryId == AccountCategory.Revenue || l.Account.CategoryId == 603 || l.Account.Category?.CategoryName == "Revenue" || l.Account.Category?.CategoryName == "Income" || l.Account.AccountNumber.StartsWith("4"))).Sum(l => l.VatAmount);

            // Input VAT is debit minus credit, mirroring output's credit minus debit, so both come
            // out positive for normal balances. For example, output lines crediting 200 and
            // debiting 50 give 150. The fallback sums VatAmount over expense, cost and asset-like
            // accounts, excluding account 1230 and asset names containing Bank or Cash.
            var totalInputVat = inputVatLines.Any() ? inputVatLines.Sum(l => l.Debit - l.Credit) :
                               lines.Where(l => l.Account != null && (l.Account.CategoryId == AccountCategory.Expense || l.Account.CategoryId == AccountCategory.CurrentAsset || l.Account.CategoryId == 604 || l.Account.CategoryId == 601 || l.Account.CategoryId == AccountCategory.CostOfSales || l.Account.CategoryId == AccountCategory.NonCurrentAsset || l.Account.Category?.CategoryName == "Operating Expenses" || l.Account.Category?.CategoryName == "Cost of Sales" || l.Account.Category?.CategoryName == "Expenses" || l.Account.Category?.CategoryName == "Assets" || l.Account.Category?.CategoryName == "Non-Current Assets" || l.Account.Category?.CategoryName == "Current Assets" || l.Account.AccountNumber.StartsWith("5") || l.Account.AccountNumber.StartsWith("6") || (l.Account.AccountNumber.StartsWith("1") && l.Account.AccountNumber != "1230" && !l.Account.AccountName.Contains("Bank") && !l.Account.AccountName.Contains("Cash")))).Sum(l => l.VatAmount);

            var submission = new VatSubmission
            {
                SubmissionName = name,
                StartDate = start,
                EndDate = end,
                TotalOutputVat = totalOutputVat,
                TotalInputVat = totalInputVat,
                IsFinalized = true,
                SubmittedAt = DateTime.UtcNow
            };

            _context.VatSubmissions.Add(submission);
            // The submission is saved before any line points at it by SubmissionId.
            await _context.SaveChangesAsync();

            foreach (var line in lines)
            {
                // Once stamped, a line no longer matches UnsubmittedVatLine, so it cannot be
                // counted in a later submission.
                line.VatSubmissionId = submission.SubmissionId;
            }

            await _context.SaveChangesAsync();
            return submission;
        }

        public async Task<List<JournalLine>> GetVatLinesBySubmissionIdAsync(Guid submissionId)
        {
            // Unlike the unsubmitted query, this loads Account without its Category, and a
            // submission with no lines returns an empty list.
            return await _context.JournalLines
                .Include(l => l.Account)
                .Include(l => l.Journal)
                .Where(l => l.VatSubmissionId == submissionId)
                .OrderBy(l => l.Journal.JournalDate)
                .ToListAsync();
        }
    }
}
