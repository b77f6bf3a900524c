/*
 * Builds a profit-and-loss style detail report for one project from posted journal lines on
 * income-statement accounts, optionally narrowed by a date range and by financial periods.
 * GetProjectReportAsync loads those lines once, then looks up customer and supplier documents and
 * party-bearing lines from the same journals, and uses them to label each line with a party and a
 * document type. From the same in-memory lines it derives the transaction list, supplier and
 * customer breakdowns, per-category account totals and monthly trends through MapMonthlyTrend.
 * MapMonthlyTrend keeps a running net profit in an instance field, which must be reset before each
 * mapping pass. Open or draft purchase and sales documents tagged to the project are added as
 * committed costs and pipeline revenue, and the date and period filters do not apply to them.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService
{
    /// <summary>
    /// Returns null only when the project does not exist. A project with no matching lines still
    /// gets a report, with empty lists and zero totals.
    /// </summary>
    public async Task<ProjectDetailReportDto?> GetProjectReportAsync(
        Guid projectId,
        DateTime? startDate = null,
        DateTime? endDate = null,
        Guid[]? periodIds = null)
    {
        var project =
            await _context.Projects.AsNoTracking().FirstOrDefaultAsync(p => p.ProjectId == projectId);

        // A null result lets callers tell an unknown project apart from a project with no
        // activity.
        if (project == null)
            return null;
        // Keeps only lines of posted journals whose account has a category that is not a
        // balance-sheet category, so every later total is an income-statement figure. The includes
        // supply the period name, category, party and cost-center data used when the lines are
        // mapped.
        var query = _context.JournalLines
            .AsNoTracking()
            .Include(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
            .Include(l => l.Account).ThenInclude(a => a.Category)
            .Include(l => l.Customer).Include(l => l.Supplier)
            .Include(l => l.CostCenter)
            .Where(l => l.ProjectId == projectId && l.Journal != null && l.Journal.IsPosted
                        && l.Account != null && l.Account.CategoryId != null
                        && l.Account.Category != null && !l.Account.Category.IsBalanceSheet);

        // A null or empty period array adds no filter. When the period and date filters are both
        // given, they combine with AND, so a line must satisfy every one of them.
        if (periodIds != null && periodIds.Length > 0)
            query = query.Where(l => l.Journal.FinancialPeriodId != null && periodIds.Contains(l.Journal.FinancialPeriodId.Value));

        if (startDate.HasValue)
        {
            // The start bound is cut back to midnight, so the whole start day is included whatever
            // time the caller passes.
            var sDate = startDate.Value.Date;
            query = query.Where(l => l.Journal.JournalDate >= sDate);
        }
        if (endDate.HasValue)
        {
            // The end bound is moved to the last tick of its day, which makes the end date
            // inclusive. An end value of 14:00 on some day becomes 23:59:59.9999999 of that same
            // day.
            var eDate = endDate.Value.Date.AddDays(1).AddTicks(-1);
            query = query.Where(l => l.Journal.JournalDate <= eDate);
        }

        // The lines are loaded once here. Every later grouping, sum and party lookup runs in
        // memory on this list.
        var lines = await query.ToListAsync();

        // The IDs of the journals that posted project lines are the link to the customer and
        // supplier documents those journals came from.
        var journalIds = lines.Select(l => l.JournalId).Distinct().ToList();
        var customerTxs = await _context.CustomerTransactions
            .AsNoTracking()
            .Include(c => c.Customer)
            .Where(c => c.PostedJournalId != null && journalIds.Contains(c.PostedJournalId.Value))
            .ToListAsync();

        var supplierTxs = await _context.SupplierTransactions
            .AsNoTracking()
            .Include(s => s.Supplier)
            .Where(s => s.PostedJournalId != null && journalIds.Contains(s.PostedJournalId.Value))
            .ToListAsync();

        // Loads every line of those journals that carries a customer or supplier account,
        // including lines that are not tagged to the project. A project line with no party of its
        // own can then borrow the party from another line of the same journal.
        var subsidiaryLines = await _context.JournalLines
            .AsNoTracking()
            .Include(l => l.Customer).Include(l => l.Supplier)
            .Where(l => journalIds.Contains(l.JournalId) && (l.CustomerAccountId != null || l.SupplierAccountId != null))
            .ToListAsync();

        // Grouping before ToDictionary keeps one transaction per journal and avoids a
        // duplicate-key exception when several transactions point to the same journal. The first
        // transaction in each group wins.
        var customerTxDict = customerTxs
            .Where(c => c.PostedJournalId.HasValue)
            .GroupBy(c => c.PostedJournalId!.Value)
            .ToDictionary(g => g.Key, g => g.First());

        var supplierTxDict = supplierTxs
            .Where(s => s.PostedJournalId.HasValue)
            .GroupBy(s => s.PostedJournalId!.Value)
            .ToDictionary(g => g.Key, g => g.First());

        // Like the maps above, this map holds only the first party-bearing line per journal. If a
        // journal has several such lines, later ones are never used for labelling.
        var subsidiaryLineDict = subsidiaryLines
            .GroupBy(l => l.JournalId)
            .ToDictionary(g => g.Key, g => g.First());

        var transactions = new List<ProjectTransactionLineDto>();
        // Keys are either a party ID rendered as text or a party name. The case-insensitive
        // comparer merges names that differ only in letter case.
        var supplierGroups = new Dictionary<string, ProjectPartyBreakdownDto>(StringComparer.OrdinalIgnoreCase);
        var customerGroups = new Dictionary<string, ProjectPartyBreakdownDto>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in lines)
        {
            // The query has already required an account and a category, so these defaults only
            // apply if a line somehow arrives without them.
            var categoryId = line.Account?.CategoryId ?? AccountCategory.Expense;
            var categoryName = line.Account?.Category?.CategoryName ?? "Operating Expenses";
            // Revenue-category lines count credit minus debit as revenue, and every other category
            // counts debit minus credit as cost. For example, a revenue line with credit 1000
            // gives revenue 1000 and a net impact of +1000. An expense line with debit 250 gives
            // cost 250 and a net impact of −250.
            var revenueAmt = categoryId == 400 ? (line.Credit - line.Debit) : 0m;
            var costAmt = categoryId != 400 ? (line.Debit - line.Credit) : 0m;
            var netProfitImpact = revenueAmt - costAmt;

            // Party and document type start at neutral defaults. These remain when no source below
            // matches.
            var docType = "General Journal";
            var partyName = "-";
            var partyCode = "";
            var partyType = "";
            Guid? partyId = null;

            // Party sources are tried in a fixed order, and the first that matches wins: the
            // line's own customer, then its own supplier, then a customer document posted by the
            // journal, then a supplier document, then another party-bearing line of the same
            // journal. Only the document and borrowed-line branches change the document type.
            if (line.Customer != null)
            {
                partyName = line.Customer.CustomerName;
                partyCode = line.Customer.RegistrationNumber ?? "";
                partyId = line.Customer.CustomerAccountId;
                partyType = "Customer";
            }
            else if (line.Supplier != null)
            {
                partyName = line.Supplier.SupplierName;
                partyCode = line.Supplier.RegistrationNumber ?? "";
                partyId = line.Supplier.SupplierAccountId;
                partyType = "Supplier";
            }
            else if (customerTxDict.TryGetValue(line.JournalId, out var cTx))
            {
                partyName = cTx.Customer?.CustomerName ?? "-";
                partyCode = cTx.Customer?.RegistrationNumber ?? "";
                partyId = cTx.CustomerAccountId;
                partyType = "Customer";

                docType = cTx.DocumentType switch
                {
                    SalesDocumentType.Invoice => "Customer Invoice",
                    SalesDocumentType.CreditNote => "Customer Credit Note",
                    SalesDocumentType.DebitNote => "Customer Debit Note",
                    SalesDocumentType.Receipt => "Customer Receipt",
                    _ => "Sales Document"
                };
            }
            else if (supplierTxDict.TryGetValue(line.JournalId, out var sTx))
            {
                partyName = sTx.Supplier?.SupplierName ?? "-";
                partyCode = sTx.Supplier?.RegistrationNumber ?? "";
                partyId = sTx.SupplierAccountId;
                partyType = "Supplier";

                docType = sTx.DocumentType switch
                {
                    PurchaseDocumentType.SupplierInvoice => "Supplier Invoice",
                    PurchaseDocumentType.ReturnToSupplier => "Supplier Credit Note",
                    PurchaseDocumentType.SupplierDebitNote => "Supplier Debit Note",
                    PurchaseDocumentType.SupplierPayment => "Supplier Payment",
                    PurchaseDocumentType.SupplierGRN => "Supplier GRN",
                    _ => "Purchase Document"
                };
            }
            else if (subsidiaryLineDict.TryGetValue(line.JournalId, out var jl))
            {
                // A borrowed line with a customer takes precedence over one with a supplier, which
                // matches the order used for the line's own party.
                if (jl.Customer != null)
                {
                    partyName = jl.Customer.CustomerName;
                    partyCode = jl.Customer.RegistrationNumber ?? "";
                    partyId = jl.Customer.CustomerAccountId;
                    partyType = "Customer";
                    docType = "Customer Journal";
                }
                else if (jl.Supplier != null)
                {
                    partyName = jl.Supplier.SupplierName;
                    partyCode = jl.Supplier.RegistrationNumber ?? "";
                    partyId = jl.Supplier.SupplierAccountId;
                    partyType = "Supplier";
                    docType = "Supplier Journal";
                }
            }

            var reference = line.Journal?.Reference ?? "";
            // The reference-prefix guess applies only when no party source set a document type.
            // The prefixes are checked in order, and the first match decides the type.
            if (docType == "General Journal")
            {
                // Heuristic for documents
                if (reference.StartsWith("INV", StringComparison.OrdinalIgnoreCase) || reference.StartsWith("SIN", StringComparison.OrdinalIgnoreCase))
                    docType = "Tax Invoice";
                else if (reference.StartsWith("CN", StringComparison.OrdinalIgnoreCase) || reference.StartsWith("CRN", StringComparison.OrdinalIgnoreCase))
                    docType = "Credit Note";
                else if (reference.StartsWith("PIN", StringComparison.OrdinalIgnoreCase) || reference.StartsWith("SINV", StringComparison.OrdinalIgnoreCase))
                    docType = "Supplier Invoice";
                else if (reference.StartsWith("CB", StringComparison.OrdinalIgnoreCase) || reference.StartsWith("BNK", StringComparison.OrdinalIgnoreCase))
                    docType = "Cash Book";
            }

            // A missing journal date falls back to DateTime.MinValue, so such a line would sort
            // last in the newest-first list.
            var transactionDate = line.Journal?.JournalDate ?? DateTime.MinValue;
            // Whitespace-only narration counts as empty, so the line falls back to the journal
            // description.
            var descriptiveNarration = !string.IsNullOrWhiteSpace(line.Narration)
                ? line.Narration
                : (line.Journal?.Description ?? "");

            // When the journal has no financial period, the period name falls back to the month
            // and year of the transaction date. A cost center is shown as its code and name joined
            // by a dash.
            transactions.Add(new ProjectTransactionLineDto
            {
                JournalId = line.JournalId,
                JournalLineId = line.JournalLineId,
                TransactionDate = transactionDate,
                CreatedAt = line.Journal?.CreatedAt ?? transactionDate,
                PeriodName = line.Journal?.FinancialPeriod?.PeriodName ?? transactionDate.ToString("MMM yyyy"),
                Reference = reference,
                DocumentType = docType,
                AccountNumber = line.Account?.AccountNumber ?? "",
                AccountName = line.Account?.AccountName ?? "",
                CategoryId = categoryId,
                CategoryName = categoryName,
                PartyName = partyName,
                PartyType = partyType,
                CostCenterName = line.CostCenter != null ? $"{line.CostCenter.CostCenterCode} - {line.CostCenter.CostCenterName}" : "-",
                Narration = descriptiveNarration,
                Debit = line.Debit,
                Credit = line.Credit,
                RevenueAmount = revenueAmt,
                CostAmount = costAmt,
                NetProfitImpact = netProfitImpact
            });

            // Only named parties are grouped. The key is the party ID when there is one, otherwise
            // the name, so a party found only by name still gets its own bucket.
            if (partyType == "Supplier" && partyName != "-")
            {
                var key = partyId?.ToString() ?? partyName;
                if (!supplierGroups.TryGetValue(key, out var sGroup))
                {
                    sGroup = new ProjectPartyBreakdownDto
                    {
                        PartyId = partyId,
                        PartyCode = partyCode,
                        PartyName = partyName,
                        PartyType = "Supplier"
                    };
                    supplierGroups[key] = sGroup;
                }
                sGroup.TransactionCount++;
                sGroup.TotalDebit += line.Debit;
                sGroup.TotalCredit += line.Credit;
                // Supplier net amounts are debit minus credit, so a positive value means net spend
                // with that supplier on the project.
                sGroup.NetAmount += (line.Debit - line.Credit);
                // Keeps the latest transaction date seen for the party, whatever order the lines
                // arrive in.
                if (sGroup.LastTransactionDate == null || transactionDate > sGroup.LastTransactionDate)
                    sGroup.LastTransactionDate = transactionDate;
            }
            else if (partyType == "Customer" && partyName != "-")
            {
                var key = partyId?.ToString() ?? partyName;
                if (!customerGroups.TryGetValue(key, out var cGroup))
                {
                    cGroup = new ProjectPartyBreakdownDto
                    {
                        PartyId = partyId,
                        PartyCode = partyCode,
                        PartyName = partyName,
                        PartyType = "Customer"
                    };
                    customerGroups[key] = cGroup;
                }
                cGroup.TransactionCount++;
                cGroup.TotalDebit += line.Debit;
                cGroup.TotalCredit += line.Credit;
                // Customer net amounts are credit minus debit, the reverse of suppliers, so a
                // positive value means net income from that customer.
                cGroup.NetAmount += (line.Credit - line.Debit);
                if (cGroup.LastTransactionDate == null || transactionDate > cGroup.LastTransactionDate)
                    cGroup.LastTransactionDate = transactionDate;
            }
        }

        // Newest first, with ties broken by creation time and then by reference, both descending.
        // The summary takes its last transaction date from the first entry of this list.
        var transactionsList = transactions
            .OrderByDescending(t => t.TransactionDate)
            .ThenByDescending(t => t.CreatedAt)
            .ThenByDescending(t => t.Reference)
            .ToList();

        // Groups lines by category and then by account, using the same sign rule as the per-line
        // amounts: credit minus debit for revenue, debit minus credit for everything else.
        // Accounts that net to zero are dropped, and so are categories left with no accounts.
        // Previous amounts are always zero here.
        var accountBreakdown = lines
            .GroupBy(l => new { CategoryId = l.Account!.CategoryId!.Value, CategoryName = l.Account.Category!.CategoryName })
            .OrderBy(g => g.Key.CategoryId)
            .Select(catGroup =>
            {
                var isRev = catGroup.Key.CategoryId == AccountCategory.Revenue;
                var accounts = catGroup
                    .GroupBy(l => new { l.Account!.AccountNumber, l.Account.AccountName })
                    .OrderBy(ag => ag.Key.AccountNumber)
                    .Select(ag => new PnLAccountLine
                    {
                        AccountNumber = ag.Key.AccountNumber,
                        AccountName = ag.Key.AccountName,
                        CurrentAmount = isRev ? ag.Sum(x => x.Credit - x.Debit) : ag.Sum(x => x.Debit - x.Credit),
                        PreviousAmount = 0m
                    })
                    .Where(a => a.CurrentAmount != 0m)
                    .ToList();

                return new PnLRow
                {
                    CategoryName = catGroup.Key.CategoryName,
                    Accounts = accounts,
                    CategoryTotalCurrent = accounts.Sum(a => a.CurrentAmount),
                    CategoryTotalPrevious = 0m
                };
            })
            .Where(r => r.Accounts.Any())
            .ToList();

        // The running total is an instance field shared with MapMonthlyTrend, so it must be reset
        // right before mapping. Months must also be ordered by year and then month, so that each
        // cumulative figure only adds up earlier months.
        _runningNetProfit = 0m;
        var monthlyTrends = lines
            .GroupBy(l => new { l.Journal!.JournalDate.Year, l.Journal.JournalDate.Month })
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.Month)
            .Select(MapMonthlyTrend)
            .ToList();

        // Committed costs are lines tagged to the project on open or draft purchase orders and
        // goods-received notes. The amount excluding VAT is the line total minus VAT: a line total
        // of 115 with VAT of 15 gives 100.
        var committedLines = await _context.SupplierTransactionLines
            .AsNoTracking()
            .Include(l => l.Document).ThenInclude(d => d.Supplier)
            .Where(l => l.ProjectId == projectId && l.Document != null &&
                        (l.Document.DocumentType == PurchaseDocumentType.PurchaseOrder || l.Document.DocumentType == PurchaseDocumentType.SupplierGRN) &&
                        (l.Document.Status == PurchaseDocumentStatus.Open || l.Document.Status == PurchaseDocumentStatus.Draft))
            .OrderByDescending(l => l.Document!.DocumentDate)
            .Select(l => new ProjectCommittedOrPipelineLineDto
            {
                TransactionId = l.DocumentId,
                DocumentDate = l.Document!.DocumentDate,
                DocumentNumber = l.Document.DocumentNumber,
                DocumentType = l.Document.DocumentType == PurchaseDocumentType.PurchaseOrder ? "Purchase Order" : "Supplier GRN",
                Status = l.Document.Status.ToString(),
                PartyName = l.Document.Supplier != null ? l.Document.Supplier.SupplierName : "-",
                Description = l.Description,
                AmountExcl = l.LineTotal - l.VatAmount,
                VatAmount = l.VatAmount,
                AmountIncl = l.LineTotal
            })
            .ToListAsync();

        // Pipeline revenue comes from lines tagged to the project on open or draft quotations and
        // sales orders, and uses the same VAT split as committed costs.
        var pipelineLines = await _context.CustomerTransactionLines
            .AsNoTracking()
            .Include(l => l.Document).ThenInclude(d => d.Customer)
            .Where(l => l.ProjectId == projectId && l.Document != null &&
                        (l.Document.DocumentType == SalesDocumentType.Quotation || l.Document.DocumentType == SalesDocumentType.Order) &&
                        (l.Document.Status == SalesDocumentStatus.Open || l.Document.Status == SalesDocumentStatus.Draft))
            .OrderByDescending(l => l.Document!.DocumentDate)
            .Select(l => new ProjectCommittedOrPipelineLineDto
            {
                TransactionId = l.DocumentId,
                DocumentDate = l.Document!.DocumentDate,
                DocumentNumber = l.Document.DocumentNumber,
                DocumentType = l.Document.DocumentType == SalesDocumentType.Quotation ? "Quotation" : "Sales Order",
                Status = l.Document.Status.ToString(),
                PartyName = l.Document.Customer != null ? l.Document.Customer.CustomerName : "-",
                Description = l.Description,
                AmountExcl = l.LineTotal - l.VatAmount,
                VatAmount = l.VatAmount,
                AmountIncl = l.LineTotal
            })
            .ToListAsync();

        // The totals split the lines into revenue, cost of sales and everything else. Because
        // balance-sheet categories were filtered out earlier, "everything else" covers only the
        // remaining income-statement categories.
        var totalRevenue = lines.Where(l => l.Account!.CategoryId.GetValueOrDefault() == AccountCategory.Revenue).Sum(l => l.Credit - l.Debit);
        var totalCostOfSales = lines.Where(l => l.Account!.CategoryId.GetValueOrDefault() == AccountCategory.CostOfSales).Sum(l => l.Debit - l.Credit);
        var totalOtherExpenses = lines
            .Where(l => l.Account!.CategoryId.GetValueOrDefault() != AccountCategory.Revenue && l.Account!.CategoryId.GetValueOrDefault() != AccountCategory.CostOfSales)
            .Sum(l => l.Debit - l.Credit);

        // Committed and pipeline totals use amounts excluding VAT. The transaction count equals
        // the number of loaded project lines.
        var projectSummary = new ProjectReportSummaryDto
        {
            ProjectId = project.ProjectId,
            ProjectCode = project.ProjectCode,
            ProjectName = project.ProjectName,
            Description = project.Description,
            IsActive = project.IsActive,
            StartDate = project.StartDate,
            EndDate = project.EndDate,
            Budget = project.Budget,
            Revenue = totalRevenue,
            CostOfSales = totalCostOfSales,
            Expenses = totalOtherExpenses,
            CommittedCosts = committedLines.Sum(c => c.AmountExcl),
            QuotedPipelineRevenue = pipelineLines.Sum(p => p.AmountExcl),
            TransactionCount = transactionsList.Count,
            LastTransactionDate = transactionsList.FirstOrDefault()?.TransactionDate
        };

        // The supplier and customer breakdowns are sorted by net amount, largest first, so the
        // biggest spend and the biggest income head their lists.
        var report = new ProjectDetailReportDto
        {
            ProjectSummary = projectSummary,
            Transactions = transactionsList,
            AccountBreakdown = accountBreakdown,
            SupplierBreakdown = supplierGroups.Values.OrderByDescending(s => s.NetAmount).ToList(),
            CustomerBreakdown = customerGroups.Values.OrderByDescending(c => c.NetAmount).ToList(),
            MonthlyTrends = monthlyTrends,
            CommittedLines = committedLines,
            PipelineLines = pipelineLines
        };

        return report;
    }

    // Running net profit of the months mapped so far; the caller resets it before each run.
    private decimal _runningNetProfit;

    // One trend point per month of project lines, split into revenue (400), cost of sales (500)
    // and other expenses as in the summary totals.
    private ProjectMonthlyTrendDto MapMonthlyTrend<TKey>(IGrouping<TKey, JournalLine> month)
    {
        // Every line in the group shares the same year and month, so the first line's date is
        // enough for both labels.
        var date = month.First().Journal!.JournalDate;
        var trend = new ProjectMonthlyTrendDto
        {
            YearMonth = date.ToString("yyyy-MM"),
            PeriodLabel = date.ToString("MMMM yyyy"),
            Revenue = month.Where(l => l.Account!.CategoryId.GetValueOrDefault() == AccountCategory.Revenue).Sum(l => l.Credit - l.Debit),
            CostOfSales = month.Where(l => l.Account!.CategoryId.GetValueOrDefault() == AccountCategory.CostOfSales).Sum(l => l.Debit - l.Credit),
            Expenses = month.Where(l => l.Account!.CategoryId.GetValueOrDefault() != AccountCategory.Revenue && l.Account!.CategoryId.GetValueOrDefault() != AccountCategory.CostOfSales).Sum(l => l.Debit - l.Credit)
        };
        // The cumulative figure is this month's NetProfit added to all earlier months in this
        // pass. Monthly net profits of 100 and then −30 give cumulative values of 100 and 70.
        _runningNetProfit += trend.NetProfit;
        trend.CumulativeNetProfit = _runningNetProfit;
        return trend;
    }
}
