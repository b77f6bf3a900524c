/*
 * Builds report data for the accounting service: a sales analysis from posted invoice lines, a
 * general ledger from posted journal lines, VAT detail groups from supplied journal lines, and a
 * sort rank for transaction type labels. The two async reports query through the shared _context
 * and then group, total and order the rows in memory. The VAT group builder and the sort rank
 * helper are static and work only on their arguments.
 */
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Data;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService
{
    public async Task<List<Talnomex.Backend.Models.Dtos.SalesAnalysisRow>> GetSalesAnalysisAsync(DateTime start, DateTime end)
    {
        // The filter runs in the database, and both ends of the date range are inclusive. If
        // DocumentDate carries a time of day and end is at midnight, invoices later on the end day
        // fall outside the range.
        var lines = await _context.CustomerTransactionLines
            .Include(l => l.Document)
            .Include(l => l.InventoryItem).ThenInclude(i => i.Category)
            .Include(l => l.GlAccount).ThenInclude(a => a.Category)
            .Where(l => l.Document.DocumentType == SalesDocumentType.Invoice &&
                        l.Document.Status == SalesDocumentStatus.Posted &&
                        l.Document.DocumentDate >= start && l.Document.DocumentDate <= end)
            .ToListAsync();

        // Lines with neither an item nor a GL account are dropped. Both key branches build
        // anonymous types with the same property names and types, so item lines and GL lines can
        // share one grouping. An item line with a missing item falls back to its own description
        // as the name, so such lines split into separate rows by description. Revenue is quantity
        // times unit price, so 3 at 20.00 gives 60.00. Cost uses the item's current
        // AverageCostPrice rather than a cost stored on the line. Rows are returned with the
        // highest revenue first.
        return lines
            .Where(l => l.ItemId.HasValue || l.GlAccountId.HasValue)
            .GroupBy(l => l.ItemId.HasValue 
                ? new { ItemCode = l.InventoryItem?.ItemCode ?? "Unknown", ItemName = l.InventoryItem?.Description ?? l.Description, Cat = l.InventoryItem?.Category?.Name ?? "Uncategorized" }
                : new { ItemCode = l.GlAccount?.AccountNumber ?? "Direct GL", ItemName = l.GlAccount?.AccountName ?? l.Description, Cat = l.GlAccount?.Category?.CategoryName ?? "Direct GL" })
            .Select(g => new Talnomex.Backend.Models.Dtos.SalesAnalysisRow
            {
                CategoryName = g.Key.Cat,
                ItemCode = g.Key.ItemCode,
                ItemName = g.Key.ItemName,
                Quantity = g.Sum(x => x.Quantity),
                TotalRevenue = g.Sum(x => x.Quantity * x.UnitPrice),
                TotalCost = g.Sum(x => x.ItemId.HasValue 
                    ? x.Quantity * (x.InventoryItem?.AverageCostPrice ?? 0)
                    : 0) // No cost tracking for GL-linked sales
            })
            .OrderByDescending(r => r.TotalRevenue)
            .ToList();
    }

    /// <summary>
    /// Builds the general ledger for the date range. Each account gets an opening balance from all
    /// posted lines before start, its period lines in date order with a running balance, and a
    /// closing balance. Balances are signed debit minus credit. Both ends of the range are
    /// inclusive.
    /// </summary>
    public async Task<List<GlLedgerReport>> GetGeneralLedgerReportAsync(DateTime start, DateTime end)
    {
        // 1. Opening Balances: Sum of all lines BEFORE the start date
        var openingLines = _context.JournalLines
            .Where(l => l.Journal.IsPosted && l.Journal.JournalDate < start);
            
        // The sums run in the database and return one row per account that has any posted line
        // before start.
        var openingSummary = await openingLines
            .GroupBy(l => l.AccountId)
            .Select(g => new {
                AccountId = g.Key,
                TotalDebit = g.Sum(x => x.Debit),
                TotalCredit = g.Sum(x => x.Credit)
            })
            .ToListAsync();
            
        // Keyed by AccountId so each account in the loop below can find its opening sums directly.
        var openingDict = openingSummary.ToDictionary(x => x.AccountId);

        // 2. Fetch Period transactions
        var periodLines = await _context.JournalLines
            .Include(l => l.Account)
            .Include(l => l.Journal)
            .Where(l => l.Journal.IsPosted && l.Journal.JournalDate >= start && l.Journal.JournalDate <= end)
            .OrderBy(l => l.Journal.JournalDate)
            .ThenBy(l => l.JournalId)
            .ToListAsync();
            
        // Grouping in memory keeps the query's source order, so each account's list stays sorted
        // by journal date and then JournalId.
        var periodLinesByAccount = periodLines.GroupBy(l => l.AccountId).ToDictionary(g => g.Key, g => g.ToList());

        // 3. Fetch Accounts with their category
        var allAccounts = await _context.ChartOfAccounts
            .Include(c => c.Category)
            .OrderBy(c => c.AccountNumber)
            .ToListAsync();

        var reportList = new List<GlLedgerReport>();

        // The loop is driven by the chart of accounts, so the output is in account-number order.
        // Journal lines whose AccountId is not in ChartOfAccounts never appear in the report.
        foreach (var account in allAccounts)
        {
            // hasOpening is true for any pre-start activity, even when the debits and credits
            // cancel out. An account with a zero opening balance is therefore still listed.
            bool hasOpening = openingDict.TryGetValue(account.AccountId, out var op);
            bool hasPeriod = periodLinesByAccount.TryGetValue(account.AccountId, out var lines);

            decimal openingDebit = hasOpening && op != null ? op.TotalDebit : 0;
            decimal openingCredit = hasOpening && op != null ? op.TotalCredit : 0;
            decimal openingBalance = openingDebit - openingCredit;

            // Skip accounts with neither opening nor period activity
            if (!hasOpening && !hasPeriod) continue; 
            
            var report = new GlLedgerReport
            {
                AccountId = account.AccountId,
                AccountNumber = account.AccountNumber,
                AccountName = account.AccountName,
                MainCategoryName = account.Category?.CategoryName ?? "Uncategorized",
                OpeningDebit = Math.Round(openingDebit, 2),
                OpeningCredit = Math.Round(openingCredit, 2),
                OpeningBalance = Math.Round(openingBalance, 2),
                PeriodDebit = 0,
                PeriodCredit = 0,
                ClosingDebit = 0,
                ClosingCredit = 0,
                ClosingBalance = 0
            };

            // The running balance starts from the unrounded opening balance, so rounding is
            // applied only to the values that are shown.
            decimal runningBalance = openingBalance;

            if (hasPeriod && lines != null)
            {
                foreach (var l in lines)
                {
                    // With an opening balance of 100, a debit of 50 gives 150, and a following
                    // credit of 30 gives 120.
                    runningBalance += (l.Debit - l.Credit);

                    report.PeriodDebit += l.Debit;
                    report.PeriodCredit += l.Credit;

                    // The description uses Narration only when it is non-null, so an empty
                    // narration is kept rather than replaced.
                    report.Transactions.Add(new GlLedgerTransaction
                    {
                        Date = l.Journal.JournalDate,
                        Reference = l.Journal.Reference,
                        Description = l.Narration ?? l.Journal.Description,
                        Debit = Math.Round(l.Debit, 2),
                        Credit = Math.Round(l.Credit, 2),
                        RunningBalance = Math.Round(runningBalance, 2)
                    });
                }
            }

            report.ClosingBalance = Math.Round(runningBalance, 2);
            // A positive balance is reported as a debit. A zero or negative balance goes to the
            // credit side, so -45.50 gives ClosingCredit 45.50, and 0 leaves both sides at zero.
            if (report.ClosingBalance > 0)
            {
                report.ClosingDebit = report.ClosingBalance;
                report.ClosingCredit = 0;
            }
            else
            {
                report.ClosingDebit = 0;
                report.ClosingCredit = Math.Round(Math.Abs(report.ClosingBalance), 2);
            }

            // The period totals are accumulated unrounded and rounded once here.
            report.PeriodDebit = Math.Round(report.PeriodDebit, 2);
            report.PeriodCredit = Math.Round(report.PeriodCredit, 2);

            reportList.Add(report);
        }

        return reportList;
    }

    /// <summary>
    /// isOutput fixes the sign of each line. For output VAT a credit counts as positive, and for
    /// input VAT a debit counts as positive. With no VatAmount, an output line with credit 15 and
    /// debit 0 gives +15.
    /// </summary>
    internal static VatDetailGroupDto BuildVatDetailGroup(string code, string name, List<JournalLine> groupLines, bool isOutput)
    {
        var dto = new VatDetailGroupDto
        {
            GroupCode = code,
            GroupName = name
        };

        foreach (var l in groupLines.OrderBy(l => l.Journal.JournalDate).ThenBy(l => l.Journal.Reference))
        {
            // A revenue or expense line that carries its own VatAmount (the fallback when no VAT
            // account line exists) reports that amount, signed by the side it sits on.
            decimal vatVal = l.VatAmount != 0 ? (isOutput == (l.Credit >= l.Debit) ? 1 : -1) * Math.Abs(l.VatAmount)
                : isOutput ? l.Credit - l.Debit : l.Debit - l.Credit;
            // The net amount is derived by assuming a 15% rate on every line: VAT of 15.00 gives a
            // net of 100.00, and VAT of -7.50 gives -50.00.
            decimal netAmount = vatVal != 0 ? Math.Round(vatVal / 0.15m, 2) : 0m;

            // When the reference is blank, the row number is "JRN-" followed by the first eight
            // characters of the journal id's text in upper case.
            dto.Transactions.Add(new VatDetailTransactionRowDto
            {
                TransactionDate = l.Journal.JournalDate,
                TransactionNo = !string.IsNullOrWhiteSpace(l.Journal.Reference) ? l.Journal.Reference : "JRN-" + l.JournalId.ToString().Substring(0, 8).ToUpper(),
                Description = !string.IsNullOrWhiteSpace(l.Narration) ? l.Narration : l.Journal.Description,
                AccountNumber = l.Account?.AccountNumber ?? "",
                AccountName = l.Account?.AccountName ?? "Unknown Account",
                VatRateName = "Standard VAT (15%)",
                VatRatePercentage = 15m,
                AmountExcl = netAmount,
                AmountVat = vatVal
            });
        }

        // The totals add up the rounded per-row net amounts and the unrounded VAT amounts.
        dto.TotalAmountExcl = dto.Transactions.Sum(t => t.AmountExcl);
        dto.TotalAmountVat = dto.Transactions.Sum(t => t.AmountVat);
        return dto;
    }

    /// <summary>
    /// Customer documents rank 1 to 4, supplier documents 5 to 8, cash book 9 and GL journal 10.
    /// The match is exact and case-sensitive, so any other text, including null, gets 99 and sorts
    /// last in ascending order.
    /// </summary>
    internal static int GetTransactionSortPriority(string type)
    {
        return type switch
        {
            "Customer Invoice" => 1,
            "Customer Credit Note" => 2,
            "Customer Debit Note" => 3,
            "Customer Receipt" => 4,
            "Supplier Invoice" => 5,
            "Supplier Credit Note" => 6,
            "Supplier Debit Note" => 7,
            "Supplier Payment" => 8,
            "Cash Book" => 9,
            "GL Journal" => 10,
            _ => 99
        };
    }
}
