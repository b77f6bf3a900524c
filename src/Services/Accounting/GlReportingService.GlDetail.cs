using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

/// <summary>
/// Provides reporting capabilities for the General Ledger.
/// </summary>
public partial class GlReportingService
{
    /// <summary>
    /// Retrieves a detailed General Ledger statement for a specific account and date range.
    /// </summary>
    public async Task<List<GlDetailLine>> GetGlDetailAsync(Guid? accountId, DateTime start, DateTime end)
    {
        // Fetch posted journal lines for the specific account and period
        var linesQuery = _context.JournalLines
            .Include(l => l.Journal)
                .ThenInclude(j => j.FinancialPeriod)
            .Where(l => l.Journal.IsPosted);

        if (accountId.HasValue)
            linesQuery = linesQuery.Where(l => l.AccountId == accountId.Value);

        // Period membership decides inclusion: a journal whose financial period starts inside the
        // range is included even if its own JournalDate falls outside it. Rows are still ordered
        // by JournalDate, so the running balance follows journal dates.
        var lines = await linesQuery
            .Where(l => l.Journal.FinancialPeriod != null
                ? l.Journal.FinancialPeriod.StartDate >= start && l.Journal.FinancialPeriod.StartDate <= end
                : l.Journal.JournalDate >= start && l.Journal.JournalDate <= end) // Fallback to date if period missing
            .OrderBy(l => l.Journal.JournalDate)
            .ThenBy(l => l.Journal.CreatedAt)
            .ToListAsync();
            
        // Calculate opening balance
        var currentBalance = 0m;
        if (accountId.HasValue)
        {
            // Uses the same period-or-date rule as the main query with "< start", so every posted
            // line for the account lands either in the opening balance or in the detail rows,
            // never both.
            var priorLinesQuery = _context.JournalLines
                .Include(l => l.Journal)
                    .ThenInclude(j => j.FinancialPeriod)
                .Where(l => l.AccountId == accountId.Value &&
                       l.Journal.IsPosted &&
                       (l.Journal.FinancialPeriod != null
                           ? l.Journal.FinancialPeriod.StartDate < start
                           : l.Journal.JournalDate < start));

            // Debit minus credit, so a debit-normal figure: prior lines of 500 debit and 200
            // credit open at 300. With no prior lines the sum is 0.
            currentBalance = await priorLinesQuery.SumAsync(l => l.Debit - l.Credit);
        }

        var result = new List<GlDetailLine>();
        
        // Add opening balance line when filtered by account
        if (accountId.HasValue) 
        {
             // Dated at the range start with no debit or credit; only its Balance carries the
             // prior total.
             result.Add(new GlDetailLine
             {
                 Date = start,
                 Description = "Opening Balance",
                 Balance = currentBalance
             });
        }

        // Resolve descriptions from header if line is empty or generic
        // 1. Collect Journal IDs
        var journalIds = lines.Select(l => l.JournalId).Distinct().ToList();
        
        // 2. Fetch matching Cash Bank Transactions for descriptions, matched by LinkedJournalId
        var cashTxDescriptions = await _context.CashBankTransactions
            .Where(t => t.LinkedJournalId != null && 
                        journalIds.Contains(t.LinkedJournalId.Value) &&
                        !string.IsNullOrEmpty(t.BankDescription) &&
                        t.BankDescription != "CSV-IMPORT")
            .ToDictionaryAsync(
                t => t.LinkedJournalId!.Value, 
                t => t.BankDescription);
                
        // Without an account filter the running balance mixes all accounts and starts from 0, not
        // from an opening figure.
        foreach (var line in lines)
        {
            currentBalance += (line.Debit - line.Credit);
            
            // Logic: 
            // 1. Line Narration (Best, specific)
            // 2. Journal Description (Good, general)
            // 3. Cash Transaction Description (Good, from header)
            // 4. Reference (Fallback)
            
            string desc = line.Narration;
            // "CSV-IMPORT" is treated like a blank narration, so the next source in the chain is
            // tried.
            if (string.IsNullOrWhiteSpace(desc) || desc == "CSV-IMPORT") 
                desc = line.Journal?.Description; // Explicit null check

            // ToDictionaryAsync throws if two qualifying bank transactions link to the same
            // journal, so at most one per journal is expected here.
            if (string.IsNullOrWhiteSpace(desc) || desc == "CSV-IMPORT") 
            {
                // Lookup from pre-fetched dictionary (Safe, no extra DB query per row)
                if (cashTxDescriptions.TryGetValue(line.JournalId, out var bankDesc))
                {
                    desc = bankDesc;
                }
            }

            // Final Fallback
            if (string.IsNullOrWhiteSpace(desc) || desc == "CSV-IMPORT") 
                desc = line.Journal?.Reference ?? "No Description";


            result.Add(new GlDetailLine
            {
                Date = line.Journal.JournalDate,
                Reference = line.Journal.Reference,
                Description = desc,
                Debit = line.Debit,
                Credit = line.Credit,
                Balance = currentBalance
            });
        }
        
        return result;
    }
}
