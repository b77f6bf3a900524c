/*
 * Builds a VAT detail report from posted journal lines, split into an output-tax group and an
 * input-tax group. It loads the chosen financial periods to derive a date window and caption, then
 * narrows posted lines by submission, periods or dates. It sorts the loaded lines into output and
 * input sets by account, turns each set into a group through BuildVatDetailGroup, and reads the
 * report totals back from those groups.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService
{
    /// <summary>
    /// The filters apply in priority order: submissionId overrides periods and dates, periods
    /// override a bare date range, and with none of them every posted line is read.
    /// </summary>
    public async Task<VatDetailReportDto> GetVatDetailAsync(Guid[]? periodIds, Guid? submissionId = null, DateTime? startDate = null, DateTime? endDate = null)
    {
        // A null periodIds yields an empty list rather than an error, so later code falls back to
        // the explicit dates or to the open MinValue/MaxValue window.
        var periods = await _context.FinancialPeriods
            .Where(p => periodIds != null && periodIds.Contains(p.FinancialPeriodId))
            .OrderBy(p => p.StartDate)
            .ToListAsync();

        // Explicit dates win over period bounds; with two periods and no dates, the window runs
        // from the earlier StartDate to the later EndDate, even across a gap between them.
        DateTime minDate = startDate ?? (periods.Any() ? periods.Min(p => p.StartDate) : DateTime.MinValue);
        DateTime maxDate = endDate ?? (periods.Any() ? periods.Max(p => p.EndDate) : DateTime.MaxValue);

        string rangeText = "";
        if (periods.Any())
        {
            // Periods are ordered by StartDate, so First and Last name the earliest and latest
            // selected periods.
            rangeText = $"{periods.First().PeriodName} to {periods.Last().PeriodName} ({minDate:yyyy-MM-dd} - {maxDate:yyyy-MM-dd})";
        }
        else if (startDate.HasValue && endDate.HasValue)
        {
            rangeText = $"{startDate.Value:yyyy-MM-dd} to {endDate.Value:yyyy-MM-dd}";
        }
        else
        {
            rangeText = "All Period Transactions";
        }

        // Build query for posted journal lines
        var query = _context.JournalLines
            .Include(l => l.Journal)
            .Include(l => l.Account).ThenInclude(a => a != null ? a.Category : null)
            .Include(l => l.VatRate)
            .Where(l => l.Journal.IsPosted);

        if (submissionId.HasValue)
        {
            // Filter by specific VAT Submission
            query = query.Where(l => l.VatSubmissionId == submissionId.Value);
        }
        else if (periodIds != null && periodIds.Any())
        {
            // Filter transactions inside context periods OR directly inside the custom range
            query = query.Where(l => 
                (l.Journal.FinancialPeriodId != null && periodIds.Contains(l.Journal.FinancialPeriodId.Value)) ||
                (l.Journal.JournalDate >= minDate.Date && l.Journal.JournalDate <= maxDate.Date));
        }
        else if (startDate.HasValue && endDate.HasValue)
        {
            // Filter by custom date range directly
            query = query.Where(l => 
                l.Journal.JournalDate >= startDate.Value.Date && 
                l.Journal.JournalDate <= endDate.Value.Date);
        }

        var allLines = await query.ToListAsync();

        var report = new VatDetailReportDto
        {
            PeriodRangeText = rangeText
        };

        // Identify VAT Output rows (e.g. 2150 or Output VAT)
        var outputVatLines = allLines.Where(l => 
            l.Account != null && 
            (l.Account.AccountNumber == "2150" || 
             l.Account.AccountName.Contains("VAT Output") || 
             l.Account.AccountName.Contains("Output Tax"))).ToList();

        // Revenue-side lines with nonzero VatAmount are used only when no line matches an output
        // VAT account; the input side below makes the same choice on its own.
        if (!outputVatLines.Any())
        {
            // If none found with account filter, we look for income lines carrying VAT
            outputVatLines = allLines.Where(l => 
                l.Account != null && 
                (l.Account.CategoryId == AccountCategory.Revenue || l.Account.AccountNumber.StartsWith("4")) && 
                l.VatAmount != 0).ToList();
        }

        // Identify VAT Input rows (e.g. 2151 or Input VAT)
        var inputVatLines = allLines.Where(l => 
            l.Account != null && 
            (l.Account.AccountNumber == "2151" || 
             l.Account.AccountName.Contains("VAT Input") || 
             l.Account.AccountName.Contains("Input Tax"))).ToList();

        if (!inputVatLines.Any())
        {
            // If none found with account filter, we look for purchase and expense lines carrying VAT
            inputVatLines = allLines.Where(l => 
                l.Account != null && 
                (l.Account.CategoryId == AccountCategory.Expense || l.Account.CategoryId == AccountCategory.CostOfSales || l.Account.AccountNumber.StartsWith("5") || l.Account.AccountNumber.StartsWith("6")) && 
                l.VatAmount != 0).ToList();
        }

        var outputGrp = BuildVatDetailGroup("FIELD_1", "Output Tax - Standard Rate Sales & Income (Field 1)", outputVatLines, isOutput: true);
        var inputGrp = BuildVatDetailGroup("FIELD_15", "Input Tax - Standard Rate Purchases & Operating Expenses (Field 15)", inputVatLines, isOutput: false);

        // Empty groups are left out of Groups, so the grand totals cover only groups with
        // transactions, while the output and input totals are read from both groups either way.
        if (outputGrp.Transactions.Any()) report.Groups.Add(outputGrp);
        if (inputGrp.Transactions.Any()) report.Groups.Add(inputGrp);

        report.TotalOutputVat = outputGrp.TotalAmountVat;
        report.TotalInputVat = inputGrp.TotalAmountVat;
        report.GrandTotalExcl = report.Groups.Sum(g => g.TotalAmountExcl);
        report.GrandTotalVat = report.Groups.Sum(g => g.TotalAmountVat);

        return report;
    }
}
