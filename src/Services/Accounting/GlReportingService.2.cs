using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Data;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService
{
    /// <summary>
    /// Sales by item for posted invoices dated within start and end inclusive. Lines with neither
    /// an item nor a GL account are dropped. Item lines group by item code, name and category. GL
    /// lines group by account number, name and category. Rows come out with the highest revenue
    /// first.
    /// </summary>
    public async Task<List<Talnomex.Backend.Models.Dtos.SalesAnalysisRow>> GetSalesAnalysisAsync(DateTime start, DateTime end)
    {
        // All matching lines are loaded and then grouped in memory, because the grouping key uses
        // null-coalescing over the navigations.
        var lines = await _context.CustomerTransactionLines
            .Include(l => l.Document)
            .Include(l => l.InventoryItem).ThenInclude(i => i.Category)
            .Include(l => l.GlAccount).ThenInclude(a => a.Category)
            .Where(l => l.Document.DocumentType == SalesDocumentType.Invoice &&
                        l.Document.Status == SalesDocumentStatus.Posted &&
                        l.Document.DocumentDate >= start && l.Document.DocumentDate <= end)
            .ToListAsync();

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
    /// lines dated before start, its period lines in date order with a running balance, and a
    /// closing balance. Balances are signed debit minus credit. Both ends of the range are
    /// inclusive.
    /// </summary>
    public async Task<List<GlLedgerReport>> GetGeneralLedgerReportAsync(DateTime start, DateTime end)
    {
        // 1. Opening Balances: Sum of all lines BEFORE the start date
        var openingLines = _context.JournalLines
            .Where(l => l.Journal.JournalDate < start);
            
        // The opening totals are grouped and summed in the database, so only one row per account
        // is loaded rather than every historical line.
        var openingSummary = await openingLines
            .GroupBy(l => l.AccountId)
            .Select(g => new {
                AccountId = g.Key,
                TotalDebit = g.Sum(x => x.Debit),
                TotalCredit = g.Sum(x => x.Credit)
            })
            .ToListAsync();
            
        // Accounts with no lines before start are absent from this dictionary, and their opening
        // figures default to zero below.
        var openingDict = openingSummary.ToDictionary(x => x.AccountId);

        // 2. Fetch Period transactions
        var periodLines = await _context.JournalLines
            .Include(l => l.Account)
            .Include(l => l.Journal)
            .Where(l => l.Journal.JournalDate >= start && l.Journal.JournalDate <= end)
            .OrderBy(l => l.Journal.JournalDate)
            .ThenBy(l => l.JournalId)
            .ToListAsync();
            
        // Grouping keeps the date order within each account, because GroupBy preserves the source
        // order.
        var periodLinesByAccount = periodLines.GroupBy(l => l.AccountId).ToDictionary(g => g.Key, g => g.ToList());

        // 3. Fetch Accounts having MainType, MainCategory, SubCategory
        var allAccounts = await _context.ChartOfAccounts
            .Include(c => c.MainType)
            .Include(c => c.MainCategory)
                .ThenInclude(mc => mc.SubCategory)
            .OrderBy(c => c.AccountNumber)
            .ToListAsync();

        var reportList = new List<GlLedgerReport>();

        foreach (var account in allAccounts)
        {
            bool hasOpening = openingDict.TryGetValue(account.Id, out var op);
            bool hasPeriod = periodLinesByAccount.TryGetValue(account.Id, out var lines);

            decimal openingDebit = hasOpening && op != null ? op.TotalDebit : 0;
            decimal openingCredit = hasOpening && op != null ? op.TotalCredit : 0;
            decimal openingBalance = openingDebit - openingCredit;

            // Skip accounts with neither opening nor period activity
            if (!hasOpening && !hasPeriod) continue; 
            
            var report = new GlLedgerReport
            {
                AccountId = account.Id,
                AccountNumber = account.AccountNumber,
                AccountName = account.AccountName,
                MainTypeName = account.MainType?.Name ?? "Unknown Type",
                MainCategoryName = account.MainCategory?.Name ?? "Uncategorized",
                SubCategoryName = account.MainCategory?.SubCategory?.Name ?? "Unassigned Sub-Category",
                OpeningDebit = Math.Round(openingDebit, 2),
                OpeningCredit = Math.Round(openingCredit, 2),
                OpeningBalance = Math.Round(openingBalance, 2),
                PeriodDebit = 0,
                PeriodCredit = 0,
                ClosingDebit = 0,
                ClosingCredit = 0,
                ClosingBalance = 0
            };

            // The running balance starts from the unrounded opening balance. Rounding happens only
            // on the values that are shown, so cents do not drift across many lines.
            decimal runningBalance = openingBalance;

            if (hasPeriod && lines != null)
            {
                foreach (var l in lines)
                {
                    // A debit raises the running balance and a credit lowers it. For example,
                    // opening 100, then a debit of 50 and a credit of 30, gives running balances
                    // of 150 and 120.
                    runningBalance += (l.Debit - l.Credit);

                    report.PeriodDebit += l.Debit;
                    report.PeriodCredit += l.Credit;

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
            // The closing balance is split onto one side. A positive balance shows as a debit.
            // Zero or a negative balance shows as a credit of its absolute value, so a balance of
            // exactly zero gives 0 on both sides.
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

            // Period totals are summed unrounded and rounded once here, after the loop.
            report.PeriodDebit = Math.Round(report.PeriodDebit, 2);
            report.PeriodCredit = Math.Round(report.PeriodCredit, 2);

            reportList.Add(report);
        }

        return reportList;
    }


    /// <summary>
    /// Builds one profitability summary per project from the aggregated P&amp;L rows. Projects with
    /// no matching rows get an all-zero summary.
    /// </summary>
    public async Task<List<ProjectProfitabilitySummary>> GetProjectsProfitabilitySummaryAsync(Guid[]? periodIds)
    {
        // 1. Load all projects
        var projectsList = await _context.InventoryProjects.ToListAsync();

        // 2. Load P&L summary lines
        var plLines = await GetProjectProfitabilityDetailAsync(null, periodIds);

        var items = new List<ProjectProfitabilitySummary>();
        foreach (var prj in projectsList)
        {
            // The rows come from the all-project detail call, so the ProjectId on each row decides
            // which project it belongs to.
            var lines = plLines.Where(x => x.ProjectId == prj.Id).ToList();
            if (lines.Count == 0 && prj.Id != null)
            {
                items.Add(new ProjectProfitabilitySummary
                {
                    ProjectId = prj.Id,
                    Revenue = 0,
                    CoreCOGS = 0,
                    GrossProfit = 0,
                    GrossMargin = 0,

                    // Section 4.3 zero defaults
                    TotalIndirectCosts = 0,
                    DirectLabor = 0,
                    IndirectLaborAllocation = 0,
                    AdminAllocation = 0,
                    StorageAllocation = 0,
                    OtherIndirectCostsTotal = 0,

                    // Section 4.4 zero defaults
                    OperatingProfit = 0,
                    OperatingMargin = 0,

                    // Section 4.5 zero defaults
                    ContractValue = 0,
                    RevenueVariance = 0,
                    RevenueProgress = 0,
                    RevenueCompletion = 0,
                    InvoicedAmount = 0,
                    ArVariance = 0,
                    ArProgress = 0,
                    ArCompletion = 0,
                    UninvoicedBalance = 0,

                    // Section 4.6 ZEROED PROGRESSIVE FIELDS
                    ODirectLabor = 0,
                    OtherOverheads = 0,
                    TotalProgressiveCosts = 0,
                    ProgressivePostings = new List<ProgressivePostingRowDto>(),

                    TotalCost = 0, // Section 4.6 mandatory zero default
                    ProjectProfit = 0 // Section 4.6 mandatory zero default
                });
            }
            else
            {
                // Main summary calculations
                var rev = lines.FirstOrDefault(x => x.Id == "5000")?.Total ?? 0m;
                // Revenue and cost of sales are read from the subtotal rows with ids "5000" and
                // "5200". An id that is missing counts as zero.
                var cogs = lines.FirstOrDefault(x => x.Id == "5200")?.Total ?? 0m;
                var gp = rev - cogs;
                // Gross margin is a percentage of revenue. For example, revenue 200 and gross
                // profit 50 give 25. Zero revenue gives 0 instead of dividing by zero.
                var grossMargin = rev != 0 ? (gp / rev) * 100m : 0m;

                // Indirect Costs (Section 2 Local Ring-Fenced Sub-Ledger: 610, 625, 630, 650, 675)
                var indirectCodes = new[] { "610", "625", "630", "650", "675" };
                var indirectAccounts = lines.Where(x => indirectCodes.Contains(x.Id))
                    .Select(x => new PnLSummaryRow(x.Id, x.Label, x.Level, x.Total)).ToList();
                var indirectCostsTotal = indirectAccounts.Sum(x => x.Total);

                // OPERATING EXPENSES (Section 4.4)
                var opexTotal = lines.Where(x => x.ParentId == "5500" || x.Id == "5500").Sum(x => x.Total);
                var majorOpex = new[] { "6010", "6020", "6040", "6050", "6060", "6070", "6105", "6116", "6170", "6171" };
                var majorOpexAccounts = lines.Where(x => majorOpex.Contains(x.Id))
                    .Select(x => new PnLSummaryRow(x.Id, x.Label, x.Level, x.Total)).ToList();

                // These are the 5500-family rows not in the major list. They use the same filter
                // as adminOpexAccounts, so the total and the account rows always agree.
                var adminOpexTotal = lines.Where(x => (x.ParentId == "5500" || x.Id == "5500") && !majorOpex.Contains(x.Id)).Sum(x => x.Total);
                var adminOpexAccounts = lines.Where(x => (x.ParentId == "5500" || x.Id == "5500") && !majorOpex.Contains(x.Id))
                    .Select(x => new PnLSummaryRow(x.Id, x.Label, x.Level, x.Total)).ToList();

                // Operating profit deducts the full opex total, including the major and admin
                // parts.
                var operatingProfit = gp - opexTotal;
                var operatingMargin = rev != 0 ? (operatingProfit / rev) * 100m : 0m;

                var totalCost = cogs + opexTotal;

                // Indirect labor comes from 610, admin from the remaining indirect accounts
                var indirectLaborAmount = indirectAccounts.Where(x => x.Id == "610").Sum(x => x.Total);
                // Every indirect account except "610" counts as admin allocation. Together with
                // the labour amount it equals indirectCostsTotal.
                var adminCostsAmount = indirectAccounts.Where(x => x.Id != "610").Sum(x => x.Total);

                // Storage allocation uses GL 115 Inventory Costs
                var inventoryCostAmount = lines.FirstOrDefault(x => x.Id == "115")?.Total ?? 0m;
                var storageAmount = inventoryCostAmount;

                var otherIndirectIds = new[] { "460", "6010", "6207", "6171" };
                var otherIndirectAmount = lines.Where(x => otherIndirectIds.Contains(x.Id)).Sum(x => x.Total);

                // Section 4.5 Actual Values: Invoiced Total is Trade Debtors GL 110
                var invoicedAmount = lines.FirstOrDefault(x => x.Id == "110")?.Total ?? 0m;

                // GL 116 Billed/Unbilled is only active for contracting projects
                var category = (prj.ProjectCategory ?? "").ToLowerInvariant();
                // A project counts as contracting when its category contains "construction" or
                // "contracting" in any letter case. An empty category never matches.
                bool isContracting = category.Contains("construction") || category.Contains("contracting");
                // The GL "116" amount is used only for contracting projects. Other projects always
                // get zero.
                var billedUnbilledAmount = isContracting
                    ? (lines.FirstOrDefault(x => x.Id == "116")?.Total ?? 0m)
                    : 0m;

                items.Add(new ProjectProfitabilitySummary
                {
                    ProjectId = prj.Id,
                    Revenue = rev,
                    CoreCOGS = cogs,
                    GrossProfit = gp,
                    GrossMargin = grossMargin,

                    // Section 4.3 indirect costs
                    IndirectAccounts = indirectAccounts,
                    TotalIndirectCosts = indirectCostsTotal,
                    DirectLabor = prj.DirectLabor,
                    IndirectLaborAllocation = indirectLaborAmount,
                    AdminAllocation = adminCostsAmount,
                    StorageAllocation = storageAmount,
                    OtherIndirectCostsTotal = otherIndirectAmount,

                    OperatingAccounts = new[] { "5500" }.Select(c => lines.FirstOrDefault(x => x.Id == c))
                        .Where(x => x != null).Select(x => new PnLSummaryRow(x.Id, x.Label, x.Level, x.Total)).ToList(),

                    MajorOpexAccounts = majorOpexAccounts,
                    MajorOpexTotal = opexTotal,

                    AdminOpexAccounts = adminOpexAccounts,
                    AdminOpexTotal = adminOpexTotal,

                    OperatingProfit = operatingProfit,
                    OperatingMargin = operatingMargin,
                    ContractValue = prj.ContractValue,
                    RevenueVariance = prj.ContractValue - rev,
                    RevenueProgress = prj.ContractValue != 0 ? (rev / prj.ContractValue) * 100m : 0m,
                    RevenueCompletion = cogs != 0 ? (rev / cogs) : 0m,

                    InvoicedAmount = invoicedAmount,
                    NetInvoicedAmount = invoicedAmount,
                    BilledUnbilledAmount = billedUnbilledAmount,
                    ArVariance = prj.ContractValue - invoicedAmount,
                    ArProgress = prj.ContractValue != 0 ? (invoicedAmount / prj.ContractValue) * 100m : 0m,
                    ArCompletion = cogs != 0 ? (invoicedAmount / cogs) : 0m,
                    UninvoicedBalance = rev - invoicedAmount,

                    // Section 4.6 progressive p&l levels from project configuration
                    ODirectLabor = prj.ODirectLabor,
                    OOtherDirectCost = prj.OtherDirectCosts,
                    OIndirectLabor = prj.OIndirectLabor,
                    OAdminCosts = prj.OAdminCosts,
                    OStorageOverhead = prj.OStorageOverhead,
                    OMachineryDepreciation = prj.OMachineryDepreciation,
                    OOperationalOverhead = prj.OOperationalOverhead,
                    OAdministrativeOverhead = prj.OAdministrativeOverhead,
                    OFinanceTaxDonations = prj.OFinanceTaxDonations,

                    OtherOverheads = prj.OStorageOverhead + prj.OMachineryDepreciation + prj.OOperationalOverhead + prj.OAdministrativeOverhead + prj.OFinanceTaxDonations,
                    TotalProgressiveCosts = prj.ODirectLabor + (prj.OtherDirectCosts + prj.OIndirectLabor + prj.OAdminCosts + prj.OStorageOverhead + prj.OMachineryDepreciation + prj.OOperationalOverhead + prj.OAdministrativeOverhead + prj.OFinanceTaxDonations),
                    ProgressivePostings = new List<ProgressivePostingRowDto>(),

                    TotalCost = totalCost,
                    ProjectProfit = prj.ContractValue - totalCost
                });
            }
        }

        return items;
    }

    /// <summary>
    /// Builds P&amp;L rows from journal lines. With a project id, only that project's lines are
    /// used. With no id, lines tagged to any project are used, or every line when no projects
    /// exist. A non-empty periodIds also limits lines to those financial periods.
    /// </summary>
    public async Task<List<PnLRow>> GetProjectProfitabilityDetailAsync(Guid? projectId, Guid[]? periodIds)
    {
        IQueryable<JournalLine> query = _context.JournalLines
            .Include(x => x.Account)
            .Include(x => x.Journal);

        if (projectId == null)
        {
            // Aggregated summary across all projects
            // Even if no projects tagged, we still want to list chart of accounts for Admin view
            bool anyProjectsExist = await _context.InventoryProjects.AnyAsync();
            // When no project exists at all, the project filter is skipped, so the admin view
            // still shows P&L structure from every line.
            if (anyProjectsExist)
            {
                query = query.Where(x => x.ProjectId != null);
            }
        }
        else
        {
            query = query.Where(x => x.ProjectId == projectId);
        }

        if (periodIds != null && periodIds.Length > 0)
        {
            query = query.Where(x => periodIds.Contains(x.Journal.FinancialPeriodId));
        }

        var attributedLines = await query.ToListAsync();

        // If global summary and no project lines, just populate with all Revenue/CoGS accounts at 0 for structure
        if (projectId == null && attributedLines.Count == 0)
        {
            var chart = await _context.ChartOfAccounts.Include(c => c.MainType).Where(a => a.IsActive).ToListAsync();
            var rows2 = BuildPnLRowsFromLinesAtLevel(attributedLines, chart);

            // Inject four mandated child indirect cost accounts (7610, 7630, 7650, 7675)
            var list2 = rows2.ToList();
            var parent2 = list2.FirstOrDefault(x => x.Id == "600");
            if (parent2 != null)
            {
                // Each missing child code is inserted right after the "600" row. The index grows
                // after each insert, so the four rows keep their listed order. Codes already
                // present are not added twice.
                int idx2 = list2.IndexOf(parent2) + 1;
                var c2 = new[] { ("7610", "Salaries Motor Lorry Services"), ("7630", "Loan Interests Expenses"), ("7650", "Other Admin Costs"), ("7675", "Bank Charges") };
                foreach (var (code, label) in c2)
                {
                    if (!list2.Any(x => x.Id == code))
                    {
                        list2.Insert(idx2++, new PnLRow { Id = code, Label = label, Level = 2, Total = 0m });
                    }
                }
            }
            else
            {
                // If there is no "600" row, the four child rows go at the end.
                list2.AddRange(new[] {
                    new PnLRow { Id = "7610", Label = "Salaries Motor Lorry Services", Level = 2, Total = 0m },
                    new PnLRow { Id = "7630", Label = "Loan Interests Expenses", Level = 2, Total = 0m },
                    new PnLRow { Id = "7650", Label = "Other Admin Costs", Level = 2, Total = 0m },
                    new PnLRow { Id = "7675", Label = "Bank Charges", Level = 2, Total = 0m }
                });
            }

            rows2 = list2.ToArray();
            // Any row whose id starts with "4" is kept only at level 2 or above.
            return rows2.Where(r => !r.Id.StartsWith("4") || r.Level <= 2).ToList(); // Trim deeper 4xxx accounts for general structure
        }

        var chartOfAccounts = await _context.ChartOfAccounts
            .Include(c => c.MainType)
            .Include(c => c.MainCategory).ThenInclude(mc => mc.SubCategory)
            .Where(a => a.IsActive)
            .ToListAsync();

        // The project-null branch keeps only tagged lines, but with no projects in the database it
        // can hold untagged ones. Ordering is newest journal first, then by largest net debit.
        var indirectLines = attributedLines
            .Where(l => projectId != null || l.ProjectId != null)
            .OrderByDescending(l => l.Journal.CreatedAt)
            .ThenByDescending(l => l.Debit - l.Credit)
            .ToList();

        // Untagged lines group under Guid.Empty, which is shown as "—" below.
        var linesByProject = indirectLines.GroupBy(l => l.ProjectId ?? Guid.Empty)
            .ToDictionary(g => g.Key, g => g.ToList());

        var plRows = BuildPnLRows(attributedLines, chartOfAccounts);

        string? projectCode = null;

        // --- Tiered Indirect Cost Allocation (7610, 7630, 7650, 7675) ---
        if (projectId != null)
        {
            var project = await _context.InventoryProjects.FindAsync(projectId);
            if (project != null)
            {
                projectCode = project.ProjectCode;

                var cat = (project.ProjectCategory ?? "").ToLowerInvariant();
                bool isContractingCat = cat.Contains("construction") || cat.Contains("contracting");

                var indirectSection = new List<PnLRow>();

                // Contracting projects get a single "7610" row valued from the project's
                // configured indirect labour amount, not from postings.
                if (isContractingCat)
                {
                    indirectSection.Add(new PnLRow { Id = "7610", Label = "Salaries Motor Lorry Services", Level = 2, Total = project.IndirectLaborAmount });
                }
                else
                {
                    // More than 2 GL accounts posted to GL 600 for this project?
                    var dynamicCostAccounts = plRows.Where(x => x.Id.StartsWith("6") && x.Id.Length == 4 && x.Id != "600").ToList();
                    // More than two 4-digit accounts starting with "6" (excluding "600") replace
                    // the fixed four zero rows with the posted accounts.
                    if (dynamicCostAccounts.Count > 2)
                    {
                        indirectSection.AddRange(dynamicCostAccounts.Select(x => new PnLRow { Id = x.Id, Label = x.Label, Level = 2, Total = x.Total }));
                    }
                    else
                    {
                        indirectSection.AddRange(new[] {
                            new PnLRow { Id = "7610", Label = "Salaries Motor Lorry Services", Level = 2, Total = 0m },
                            new PnLRow { Id = "7630", Label = "Loan Interests Expenses", Level = 2, Total = 0m },
                            new PnLRow { Id = "7650", Label = "Other Admin Costs", Level = 2, Total = 0m },
                            new PnLRow { Id = "7675", Label = "Bank Charges", Level = 2, Total = 0m }
                        });
                    }
                }

                // Remove any existing (mis-mapped) 610s from build results and insert dynamic section right beneath 600
                plRows = plRows.Where(r => r.Id != "610").ToArray();
                var list = plRows.ToList();
                var parent600 = list.FirstOrDefault(x => x.Id == "600");
                if (parent600 != null)
                {
                    int insertionIndex = list.IndexOf(parent600) + 1;
                    foreach (var indirectRow in indirectSection)
                    {
                        // Only insert if account ID code does not already contain physical postings/subtotal in build
                        if (!list.Any(x => x.Id == indirectRow.Id))
                        {
                            // insertionIndex advances so the section keeps its own order below
                            // "600".
                            list.Insert(insertionIndex++, indirectRow);
                        }
                    }
                    plRows = list.ToArray();
                }
            }
        }

        int i = 0;

        for (i = 0; i < plRows.Length; i++)
        {
            var row = plRows[i];
            var acc = chartOfAccounts.FirstOrDefault(a => a.AccountNumber == row.Id);
            var r = plRows[i];
            // Project detail strings are built only for rows with a non-zero total.
            if (r.Total != 0)
            {
                var emptyDetails = new List<string>();
                List<string> detailsList = emptyDetails;

                if (acc != null && acc.IsAccountType)
                {
                    foreach (var kvp in linesByProject)
                    {
                        if (kvp.Value.Any(l => acc.AccountTypes.Select(t => t.AccountType).Contains(l.Account?.MainTypeId)))
                        {
                            var prjId = kvp.Key;
                            // The label is the looked-up project code when one project is
                            // requested, otherwise the first 8 characters of the project id in
                            // upper case.
                            var prjCode = prjId == Guid.Empty ? "—" : (projectCode ?? prjId.ToString().Substring(0, 8).ToUpper());
                            detailsList.Add($"Project {prjCode}");
                        }
                    }
                }
                else
                {
                    // Details are appended to the row's own list, created on first use, so calling
                    // this twice on the same rows adds the entries again.
                    detailsList = plRows[i].ProjectWiseDetails_Internal;
                    if (detailsList == null)
                    {
                        detailsList = new List<string>();
                        plRows[i].ProjectWiseDetails_Internal = detailsList;
                    }

                    foreach (var l in indirectLines.Where(l => l.AccountId == acc?.Id))
                    {
                        var prjCode = l.ProjectId == Guid.Empty || l.ProjectId == null ? "—" : chartOfAccounts.FirstOrDefault(a => a.Id == l.ProjectId)?.AccountName ?? l.ProjectId.ToString()[..8];
                        // Each entry shows the line's net debit with thousands separators and 2
                        // decimals, for example "Project X: 1,250.00".
                        detailsList.Add($"Project {prjCode}: {l.Debit - l.Credit:0,0.00}");
                    }
                }
            }
        }

        return plRows.ToList();
    }

    /// <summary>
    /// Turns lines into P&amp;L rows: sales ("5000"), cost of sales ("5200"), operating expenses
    /// ("5500" split into "5520" and "5530"), then pools for lines outside those main types. Row
    /// order follows these sections.
    /// </summary>
    private PnLRow[] BuildPnLRows(IEnumerable<JournalLine> lines, List<ChartOfAccount> chart)
    {
        var rows = new List<PnLRow>();
        var plMainTypeIds = new[] { "REVENUE", "COST OF SALES", "OPERATING EXPENSE" };
        // 1. SID 5000: Sales Income & Reductions
        var sales5000s = lines.Where(x => x.Account?.MainTypeId == "REVENUE" && x.Account.AccountNumber.StartsWith("5")).ToList();
        var netSales = sales5000s.Sum(x => x.Credit - x.Debit);
        rows.Add(new PnLRow { Id = "5000", Label = "Sales Income", Level = 2, Total = netSales });

        // Sales detail rows are one per journal line, not per account. Debit lines show as
        // negative and credit lines as positive. A line with both debit and credit yields two
        // rows.
        foreach (var l in sales5000s.Where(x => x.Debit > 0)) rows.Add(new PnLRow { Id = l.Account!.AccountNumber, Label = l.Account.AccountName, Level = 3, Total = -l.Debit });
        foreach (var l in sales5000s.Where(x => x.Credit > 0)) rows.Add(new PnLRow { Id = l.Account!.AccountNumber, Label = l.Account.AccountName, Level = 3, Total = l.Credit });

        // 2. SID 5200: Cost of Sales
        var cos52s = lines.Where(x => x.Account?.MainTypeId == "COST OF SALES").ToList();
        var totalCos = cos52s.Sum(x => x.Debit - x.Credit);
        rows.Add(new PnLRow { Id = "5200", Label = "Cost of Sales", Level = 2, Total = totalCos });
        // Cost of sales detail is one row per distinct account, with the total taken from that
        // account's lines.
        foreach (var acc in cos52s.Select(x => x.Account!).Distinct()) rows.Add(new PnLRow { Id = acc.AccountNumber, Label = acc.AccountName, Level = 3, Total = cos52s.Where(x => x.AccountId == acc.Id).Sum(x => x.Debit - x.Credit) });

        // 3. GL 5500: Operating Expenses (Hierarchical SIDs)
        var opex55 = lines.Where(x => x.Account?.AccountNumber.StartsWith("55") == true).ToList();
        var total55 = opex55.Sum(x => x.Debit - x.Credit);
        rows.Add(new PnLRow { Id = "5500", Label = "Operating Expenses", Level = 2, Total = total55 });

        var opex552 = new[] { "5525" };
        // An account falls in "5520" when its number is "5525" or its first four characters are
        // "5525", such as "55251". Everything else under 55 goes to "5530", so the two subtotals
        // add up to "5500".
        var total552 = opex55.Where(x => opex552.Contains(x.Account!.AccountNumber) || x.Account.AccountNumber.Length >= 4 && opex552.Contains(x.Account.AccountNumber.Substring(0, 4))).Sum(x => x.Debit - x.Credit);
        rows.Add(new PnLRow { Id = "5520", Label = "Operating Expenses - Incumbents", Level = 3, Total = total552 });

        var major55 = opex55.Where(x => opex552.Contains(x.Account!.AccountNumber) || (x.Account.AccountNumber.Length >= 4 && opex552.Contains(x.Account.AccountNumber.Substring(0, 4)))).ToList();
        // Account rows that net to zero are left out. The rest are sorted by account number.
        var majorGroups55 = major55.GroupBy(x => x.AccountId).Select(g => new { Account = g.First().Account!, Total = g.Sum(x => x.Debit - x.Credit) }).Where(x => x.Total != 0).OrderBy(x => x.Account.AccountNumber);
        foreach (var g in majorGroups55) rows.Add(new PnLRow { Id = g.Account.AccountNumber, Label = g.Account.AccountName, Level = 4, Total = g.Total });

        var admin55 = opex55.Where(x => !opex552.Contains(x.Account!.AccountNumber) && !(x.Account.AccountNumber.Length >= 4 && opex552.Contains(x.Account.AccountNumber.Substring(0, 4)))).ToList();
        var total553 = admin55.Sum(x => x.Debit - x.Credit);
        rows.Add(new PnLRow { Id = "5530", Label = "Operating Expenses - Administrative", Level = 3, Total = total553 });

        var adminGroups55 = admin55.GroupBy(x => x.AccountId).Select(g => new { Account = g.First().Account!, Total = g.Sum(x => x.Debit - x.Credit) }).Where(x => x.Total != 0).OrderBy(x => x.Account.AccountNumber);
        foreach (var g in adminGroups55) rows.Add(new PnLRow { Id = g.Account.AccountNumber, Label = g.Account.AccountName, Level = 4, Total = g.Total });

        // 4. Contingency Pool for mis-mapped P&L Accounts
        var unmatchedLines = lines.Where(l => l.Account != null && !plMainTypeIds.Contains(l.Account?.MainTypeId) && l.Account.AccountNumber != "1120" && l.Account.AccountNumber != "1130").ToList();
        if (unmatchedLines.Count > 0)
        {
            // Lines with journal reference "FX_R" are kept out of other income and out of other
            // expenses, and are reported only under "665".
            var otherIncome = unmatchedLines.Where(l => (l.Account?.MainTypeId?.Contains("REVENUE") == true || l.Account?.MainTypeId == "REVENUE") && l.Journal.Reference != "FX_R").ToList();
            if (otherIncome.Count > 0)
            {
                var sumtotal = otherIncome.Sum(x => x.Credit - x.Debit);
                rows.Add(new PnLRow { Id = "MISC_REV", Label = "Other Income (Revalued/Unmapped)", Level = 2, Total = sumtotal });
                var gs = otherIncome.GroupBy(x => x.Account!.Id).Select(g => new { Account = g.First().Account!, Total = g.Sum(x => x.Credit - x.Debit) }).Where(x => x.Total != 0);
                foreach (var g in gs) rows.Add(new PnLRow { Id = g.Account.AccountNumber, Label = g.Account.AccountName, Level = 3, Total = g.Total });
            }

            var retainedpatterns = unmatchedLines.Where(l => l.Journal.Reference == "FX_R").ToList();

            var otherExp = unmatchedLines.Where(l => (l.Account?.MainTypeId?.Contains("EXPENSE") == true || l.Account?.MainTypeId == "EXPENSE") && !retainedpatterns.Any(rl => rl == l)).ToList();
            if (otherExp.Count > 0)
            {
                var sumtotal = otherExp.Sum(x => x.Debit - x.Credit);
                rows.Add(new PnLRow { Id = "MISC_EXP", Label = "Other Expenses (Revalued/Unmapped)", Level = 2, Total = sumtotal });
                var gs = otherExp.GroupBy(x => x.Account!.Id).Select(g => new { Account = g.First().Account!, Total = g.Sum(x => x.Debit - x.Credit) }).Where(x => x.Total != 0);
                foreach (var g in gs) rows.Add(new PnLRow { Id = g.Account.AccountNumber, Label = g.Account.AccountName, Level = 3, Total = g.Total });
            }

            if (retainedpatterns.Count > 0)
            {
                var sum665 = retainedpatterns.Sum(x => x.Debit - x.Credit);
                // "665" is shown as net debit, so a gain appears as a negative figure.
                rows.Add(new PnLRow { Id = "665", Label = "Exchange Gains/Losses (Retained Earnings Revaluations)", Level = 2, Total = sum665 });
                var g665 = retainedpatterns.GroupBy(x => x.Account!.Id).Select(g => new { Account = g.First().Account!, Total = g.Sum(x => x.Debit - x.Credit) }).Where(x => x.Total != 0);
                foreach (var g in g665) rows.Add(new PnLRow { Id = g.Account.AccountNumber, Label = g.Account.AccountName, Level = 3, Total = g.Total });
            }
        }

        var rowsarray = rows.ToArray();

        return rowsarray;
    }

    /// <summary>
    /// Returns the fixed five zero rows of the P&amp;L skeleton. Its arguments are not read.
    /// </summary>
    private PnLRow[] BuildPnLRowsFromLinesAtLevel(IEnumerable<JournalLine> lines, List<ChartOfAccount> chart)
    {
        // Fallback method for when no project lines exist yet
        var rows = new List<PnLRow>();
        rows.Add(new PnLRow { Id = "5000", Label = "Sales Income", Level = 2, Total = 0m });
        rows.Add(new PnLRow { Id = "5200", Label = "Cost of Sales", Level = 2, Total = 0m });
        rows.Add(new PnLRow { Id = "5500", Label = "Operating Expenses", Level = 2, Total = 0m });
        rows.Add(new PnLRow { Id = "5520", Label = "Operating Expenses - Incumbents", Level = 3, Total = 0m });
        rows.Add(new PnLRow { Id = "5530", Label = "Operating Expenses - Administrative", Level = 3, Total = 0m });

        var final = rows.ToArray();
        return final;
    }

    public Task<CostCenterComparativeReport> GetCostCenterComparativeReportAsync(Guid[]? periodIds)
    {
        // Hands off to the cost-centre service on the same context.
        var service = new CostCenterReportingService(_context);
        return service.GetComparativeAsync(periodIds);
    }

    /// <summary>
    /// Totals per customer and supplier document, excluding voided documents. Each filter is
    /// optional. A blank type means "All", and a comma-separated type list narrows the results.
    /// </summary>
    public async Task<TransactionTotalsReportDto> GetTransactionTotalsReportAsync(string? transactionType, Guid? periodId, DateTime? fromDate, DateTime? toDate)
    {
        var normType = string.IsNullOrWhiteSpace(transactionType) ? "All" : transactionType;
        
        // Fetch typed filter IDs if applicable.
        var selectedTypes = normType.Split(',', StringSplitOptions.RemoveEmptyEntries);
        // A document side stays in the report when any requested type names it or contains
        // "Invoice", "Credit Note", "Bill" or "Debit Note".
        bool customerInvSelected = normType == "All" || selectedTypes.Any(t => 
            t == "Customer" || t.Contains("Invoice") || t == "CustomerInvoice" || t.Contains("Credit Note") || t == "CustomerCreditNote");
            
        bool supplierInvSelected = normType == "All" || selectedTypes.Any(t => 
            t == "Supplier" || t.Contains("Bill") || t == "SupplierInvoice" || t.Contains("Debit Note") || t == "SupplierCreditNote");

        var customerTrxQuery = _context.CustomerTransactionLines
            .Include(l => l.Document)
            .ThenInclude(d => d.Customer)
            .Where(l => l.Document.Status != SalesDocumentStatus.Voided);

        var supplierTrxQuery = _context.SupplierTransactionLines
            .Include(l => l.Document)
            .ThenInclude(d => d.Supplier)
            .Where(l => l.Document.Status != SalesDocumentStatus.Voided);

        if (periodId.HasValue)
        {
            customerTrxQuery = customerTrxQuery.Where(l => l.Document.FinancialPeriodId == periodId.Value);
            supplierTrxQuery = supplierTrxQuery.Where(l => l.Document.FinancialPeriodId == periodId.Value);
        }

        if (fromDate.HasValue)
        {
            customerTrxQuery = customerTrxQuery.Where(l => l.Document.DocumentDate >= fromDate.Value);
            supplierTrxQuery = supplierTrxQuery.Where(l => l.Document.DocumentDate >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            customerTrxQuery = customerTrxQuery.Where(l => l.Document.DocumentDate <= toDate.Value);
            supplierTrxQuery = supplierTrxQuery.Where(l => l.Document.DocumentDate <= toDate.Value);
        }

        // Grouping happens in the database, one result per document. Untaxed is quantity times
        // unit price, so it can differ from LineTotal minus VAT when lines carry discounts.
        var customerDetailsList = await customerTrxQuery
            .GroupBy(l => new {
                l.DocumentId,
                DocumentType = l.Document.DocumentType.ToString(),
                l.Document.DocumentNumber,
                l.Document.DocumentDate,
                CustomerName = l.Document.Customer.CustomerName
            })
            .Select(g => new {
                g.Key.DocumentType,
                g.Key.DocumentNumber,
                g.Key.DocumentDate,
                g.Key.CustomerName,
                Untaxed = g.Sum(x => x.Quantity * x.UnitPrice),
                Tax = g.Sum(x => x.VatTotal),
                Total = g.Sum(x => x.LineTotal)
            })
            .ToListAsync();

        var supplierDetailsList = await supplierTrxQuery
            .GroupBy(l => new {
                l.DocumentId,
                DocumentType = l.Document.DocumentType.ToString(),
                l.Document.DocumentNumber,
                l.Document.DocumentDate,
                VendorName = l.Document.Supplier.SupplierName
            })
            .Select(g => new {
                g.Key.DocumentType,
                g.Key.DocumentNumber,
                g.Key.DocumentDate,
                g.Key.VendorName,
                Untaxed = g.Sum(x => x.Quantity * x.UnitPrice),
                Tax = g.Sum(x => x.VatTotal),
                Total = g.Sum(x => x.LineTotal)
            })
            .ToListAsync();

        var rows = new List<TransactionTotalsReportRow>();

        void AddRow(DateTime date, string trxNo, string typeName, string partyId, string partyName, decimal untaxed, decimal tax, decimal total)
        {
            // A document is dropped when its side was not selected and the same number and type
            // appear in that side's list.
            if (!customerInvSelected && customerDetailsList.Any(c => c.DocumentNumber == trxNo && c.DocumentType == typeName))
                return;
            if (!supplierInvSelected && supplierDetailsList.Any(s => s.DocumentNumber == trxNo && s.DocumentType == typeName))
                return;

            var row = new TransactionTotalsReportRow
            {
                Date = date,
                TransactionNumber = trxNo ?? "",
                TransactionType = typeName,
                CustomerName = partyName ?? "Unknown Party",
                VendorName = partyName ?? "Unknown Party",
                UntaxedAmount = Math.Round(untaxed, 2),
                TaxAmount = Math.Round(tax, 2),
                TotalAmount = Math.Round(total, 2)
            };
            rows.Add(row);
        }

        foreach (var c in customerDetailsList)
        {
            AddRow(c.DocumentDate, c.DocumentNumber, c.DocumentType, "", c.CustomerName, c.Untaxed, c.Tax, c.Total);
        }

        foreach (var s in supplierDetailsList)
        {
            AddRow(s.DocumentDate, s.DocumentNumber, s.DocumentType, "", s.VendorName, s.Untaxed, s.Tax, s.Total);
        }

        // Filter by the requested transaction types
        if (!string.IsNullOrWhiteSpace(transactionType) && transactionType != "All")
        {
            var requestedTypes = transactionType.Split(',').Select(t => t.Trim()).ToList();
            // The second filter matches by substring, so "Invoice" keeps both customer and
            // supplier invoices. Entries are trimmed here but not in the first split.
            rows = rows.Where(r => requestedTypes.Any(t => r.TransactionType.Contains(t) ||
                (t == "Customer" && (r.TransactionType.Contains("Invoice") || r.TransactionType.Contains("Credit Note"))) ||
                (t == "Supplier" && (r.TransactionType.Contains("Bill") || r.TransactionType.Contains("Debit Note"))) ||
                (t == "Payment" && r.TransactionType.Contains("Payment")) ||
                (t == "Cash Book" && r.TransactionType.Contains("Cash")) ||
                (t == "GL Journal" && r.TransactionType.Contains("GL"))
            )).ToList();
        }

        // Sort rows descending by Date then TransactionNumber, mixing all transaction streams together
        rows = rows.OrderByDescending(r => r.Date).ThenByDescending(r => r.TransactionNumber).ToList();

        return new TransactionTotalsReportDto
        {
            Rows = rows,
            Summary = new TransactionTotalsSummaryDto
            {
                CustomerInvoiceCount = rows.Count(r => r.TransactionType == "Customer Invoice"),
                CustomerInvoiceTotal = rows.Where(r => r.TransactionType == "Customer Invoice").Sum(r => r.TotalAmount),

                SupplierBillCount = rows.Count(r => r.TransactionType == "Supplier Invoice"),
                SupplierBillTotal = rows.Where(r => r.TransactionType == "Supplier Invoice").Sum(r => r.TotalAmount),

                CashReceiptCount = rows.Count(r => r.TransactionType == "Customer Receipt"),
                CashReceiptTotal = rows.Where(r => r.TransactionType == "Customer Receipt").Sum(r => r.TotalAmount),

                SupplierPaymentCount = rows.Count(r => r.TransactionType == "Supplier Payment"),
                SupplierPaymentTotal = rows.Where(r => r.TransactionType == "Supplier Payment").Sum(r => r.TotalAmount),

                CustomerCreditNoteCount = rows.Count(r => r.TransactionType == "Customer Credit Note"),
                CustomerCreditNoteTotal = rows.Where(r => r.TransactionType == "Customer Credit Note").Sum(r => r.TotalAmount),

                SupplierCreditNoteCount = rows.Count(r => r.TransactionType == "Supplier Credit Note"),
                SupplierCreditNoteTotal = rows.Where(r => r.TransactionType == "Supplier Credit Note").Sum(r => r.TotalAmount),

                CashBookCount = rows.Count(r => r.TransactionType == "Cash Book"),
                CashBookTotal = rows.Where(r => r.TransactionType == "Cash Book").Sum(r => r.TotalAmount),

                GlJournalCount = rows.Count(r => r.TransactionType == "GL Journal"),
                GlJournalTotal = rows.Where(r => r.TransactionType == "GL Journal").Sum(r => r.TotalAmount),

                AdvancePaymentCount = rows.Count(r => r.TransactionType == "Advance Payment"),
                AdvancePaymentTotal = rows.Where(r => r.TransactionType == "Advance Payment").Sum(r => r.TotalAmount),
            }
        };
    }

    /// <summary>
    /// One summary row per project, newest first, with status "active" or "inactive" in any case,
    /// and any other value meaning all. Only posted journal lines tagged to a project are summed.
    /// </summary>
    public async Task<List<ProjectReportSummaryDto>> GetProjectsReportSummaryAsync(string status = "all", Guid[]? periodIds = null, DateTime? startDate = null, DateTime? endDate = null)
    {
        var query = _context.InventoryProjects.Include(p => p.Customer).AsQueryable();

        if (status.ToLower() == "active")
            query = query.Where(p => p.IsActive);
        else if (status.ToLower() == "inactive")
            query = query.Where(p => !p.IsActive);

        var projects = await query.OrderByDescending(p => p.CreatedAt).ToListAsync();

        var journalLinesQuery = _context.JournalLines
            .Include(jl => jl.Journal)
            .Include(jl => jl.Account)
            .Where(jl => jl.Journal.Status == JournalStatus.Posted && jl.ProjectId != null)
            .AsQueryable();

        if (periodIds != null && periodIds.Length > 0)
        {
            journalLinesQuery = journalLinesQuery.Where(jl => periodIds.Contains(jl.Journal.FinancialPeriodId));
        }

        if (startDate.HasValue)
        {
            journalLinesQuery = journalLinesQuery.Where(jl => jl.Journal.JournalDate >= startDate.Value);
        }

        if (endDate.HasValue)
        {
            journalLinesQuery = journalLinesQuery.Where(jl => jl.Journal.JournalDate <= endDate.Value);
        }

        var journalLines = await journalLinesQuery.ToListAsync();
        // ProjectId is never null here, because the query filters out untagged lines.
        var linesByProjectId = journalLines.GroupBy(jl => jl.ProjectId!.Value).ToDictionary(g => g.Key, g => g.ToList());

        var results = new List<ProjectReportSummaryDto>();

        foreach (var p in projects)
        {
            var dto = new ProjectReportSummaryDto
            {
                Id = p.Id,
                ProjectCode = p.ProjectCode,
                ProjectName = p.ProjectName,
                CustomerName = p.Customer?.CustomerName ?? "(No Customer Mapping)",
                ProjectCategory = p.ProjectCategory ?? "",
                ContractValue = p.ContractValue,
                Revenue = 0m,
                CoreCOGS = 0m,
                TotalIndirectCosts = 0m
            };

            // Even if no project lines are in ledger, include it as a root row in project-level summary!
            // This allows users to see the project immediately even before any transactions were mapped to it.
            if (!linesByProjectId.TryGetValue(p.Id, out var lines))
            {
                // A project with no lines shows its full contract value as projected profit.
                dto.ProjectedProfit = dto.ContractValue;
                results.Add(dto);
                continue;
            }

            foreach (var l in lines)
            {
                var code = l.Account?.AccountNumber ?? "";
                var mappedItem = l.Account?.AccountItem;

                // Each line is classified by the first rule it meets: revenue, then core cost,
                // then indirect. The account's mapped item or its number decides. Lines matching
                // none are ignored.
                if (mappedItem == MarkediumPLAccountItem.Revenue || code == "5000")
                {
                    dto.Revenue += (l.Credit - l.Debit);
                }
                else if (mappedItem == MarkediumPLAccountItem.CoreCOGS ||
                         code == "5200" || code == "1130" || code == "530" || code == "610")
                {
                    dto.CoreCOGS += (l.Debit - l.Credit);
                }
                else if (mappedItem == MarkediumPLAccountItem.IndirectCosts ||
                         code == "6100" || code == "6170" || code == "6103" || code == "6106" ||
                         code == "430" || code == "355" || code == "7610" || code == "7630" || code == "7650" || code == "7675")
                {
                    var amount = (l.Debit - l.Credit);
                    if (code == "6100" || code == "6170") dto.IndirectLaborAmount += amount;
                    else if (code == "6103" || code == "6106") dto.IndirectAdminAmount += amount;
                    else if (code == "430") dto.StorageAmount += amount;
                    else if (code == "355") dto.OtherIndirectAmount += amount;
                    else if (code == "7610") dto.IndirectLaborAmount += amount;
                    else if (code == "7630") dto.IndirectAdminAmount += amount;
                    else if (code == "7650") dto.OtherIndirectAmount += amount;
                    else if (code == "7675") dto.IndirectAdminAmount += amount;

                    dto.TotalIndirectCosts += amount;
                }
            }

            // Reconciliation plug: Indirect Admin = Total Indirect Costs - (Indirect Labor + Storage + Other Indirect)
            dto.IndirectAdminAmount = dto.TotalIndirectCosts - (dto.IndirectLaborAmount + dto.StorageAmount + dto.OtherIndirectAmount);
            if (dto.IndirectAdminAmount < 0) dto.IndirectAdminAmount = 0m;

            // Compute Projected Profit: Contract Value - Core COGS - Indirect Cost Categories
            dto.ProjectedProfit = dto.Revenue != 0
                ? (dto.ContractValue - (dto.CoreCOGS + dto.TotalIndirectCosts))
                : dto.ContractValue;

            results.Add(dto);
        }

        return results;
    }

    /// <summary>
    /// Same figures as the project summary, sorted by project code and wrapped in a comparative
    /// report. The classification and the plug must stay in step with
    /// GetProjectsReportSummaryAsync.
    /// </summary>
    public async Task<ProjectComparativeReportDto> GetProjectComparativeReportAsync(string status = "all", Guid[]? periodIds = null, DateTime? startDate = null, DateTime? endDate = null)
    {
        var query = _context.InventoryProjects.Include(p => p.Customer).AsQueryable();

        if (status.ToLower() == "active")
            query = query.Where(p => p.IsActive);
        else if (status.ToLower() == "inactive")
            query = query.Where(p => !p.IsActive);

        var projects = await query.OrderBy(p => p.ProjectCode).ToListAsync();

        var journalLinesQuery = _context.JournalLines
            .Include(jl => jl.Journal)
            .Include(jl => jl.Account)
            .Where(jl => jl.Journal.Status == JournalStatus.Posted && jl.ProjectId != null)
            .AsQueryable();

        if (periodIds != null && periodIds.Length > 0)
        {
            journalLinesQuery = journalLinesQuery.Where(jl => periodIds.Contains(jl.Journal.FinancialPeriodId));
        }

        if (startDate.HasValue)
        {
            journalLinesQuery = journalLinesQuery.Where(jl => jl.Journal.JournalDate >= startDate.Value);
        }

        if (endDate.HasValue)
        {
            journalLinesQuery = journalLinesQuery.Where(jl => jl.Journal.JournalDate <= endDate.Value);
        }

        var journalLines = await journalLinesQuery.ToListAsync();
        var linesByProjectId = journalLines.GroupBy(jl => jl.ProjectId!.Value).ToDictionary(g => g.Key, g => g.ToList());

        var dtos = new List<ProjectComparativeItemDto>();

        foreach (var p in projects)
        {
            var dto = new ProjectComparativeItemDto
            {
                ProjectId = p.Id,
                ProjectCode = p.ProjectCode,
                ProjectName = p.ProjectName,
                CustomerName = p.Customer?.CustomerName ?? "(No Customer Mapping)",
                ContractValue = p.ContractValue,
                Revenue = 0m,
                CoreCOGS = 0m,
                IndirectLabor = 0m,
                IndirectAdmin = 0m,
                Storage = 0m,
                OtherIndirect = 0m,
                TotalIndirect = 0m,
                ProjectedProfit = 0m
            };

            // Include projects even if no posted journals have been mapped yet
            if (!linesByProjectId.TryGetValue(p.Id, out var lines))
            {
                dto.ProjectedProfit = dto.ContractValue;
                dtos.Add(dto);
                continue;
            }

            foreach (var l in lines)
            {
                var code = l.Account?.AccountNumber ?? "";
                var mappedItem = l.Account?.AccountItem;

                if (mappedItem == MarkediumPLAccountItem.Revenue || code == "5000")
                {
                    dto.Revenue += (l.Credit - l.Debit);
                }
                else if (mappedItem == MarkediumPLAccountItem.CoreCOGS ||
                         code == "5200" || code == "1130" || code == "530" || code == "610")
                {
                    dto.CoreCOGS += (l.Debit - l.Credit);
                }
                else if (mappedItem == MarkediumPLAccountItem.IndirectCosts ||
                         code == "6100" || code == "6170" || code == "6103" || code == "6106" ||
                         code == "430" || code == "355" || code == "7610" || code == "7630" || code == "7650" || code == "7675")
                {
                    var amount = (l.Debit - l.Credit);
                    if (code == "6100" || code == "6170") dto.IndirectLabor += amount;
                    else if (code == "6103" || code == "6106") dto.IndirectAdmin += amount;
                    else if (code == "430") dto.Storage += amount;
                    else if (code == "355") dto.OtherIndirect += amount;
                    else if (code == "7610") dto.IndirectLabor += amount;
                    else if (code == "7630") dto.IndirectAdmin += amount;
                    else if (code == "7650") dto.OtherIndirect += amount;
                    else if (code == "7675") dto.IndirectAdmin += amount;

                    dto.TotalIndirect += amount;
                }
            }

            // Reconciliation plug: Indirect Admin = Total Indirect - (Indirect Labor + Storage + Other Indirect)
            dto.IndirectAdmin = dto.TotalIndirect - (dto.IndirectLabor + dto.Storage + dto.OtherIndirect);
            if (dto.IndirectAdmin < 0) dto.IndirectAdmin = 0m;

            // Compute Projected Profit: Contract Value - Core COGS - Indirect Cost Categories
            dto.ProjectedProfit = dto.Revenue != 0
                ? (dto.ContractValue - (dto.CoreCOGS + dto.TotalIndirect))
                : dto.ContractValue;

            dtos.Add(dto);
        }

        return new ProjectComparativeReportDto { Rows = dtos };
    }

    /// <summary>
    /// Lists one project's posted lines as sales, core cost and indirect rows, using the same
    /// classification order as the summaries. Throws KeyNotFoundException when the project does not
    /// exist.
    /// </summary>
    public async Task<ProjectDetailReportDto> GetProjectFullDetailAsync(Guid projectId, Guid[]? periodIds = null, DateTime? startDate = null, DateTime? endDate = null)
    {
        var project = await _context.InventoryProjects.Include(p => p.Customer).FirstOrDefaultAsync(p => p.Id == projectId);
        if (project == null) throw new KeyNotFoundException("Project not found.");

        var detail = new ProjectDetailReportDto
        {
            Project = new ProjectInfoDto
            {
                Id = project.Id,
                ProjectCode = project.ProjectCode,
                ProjectName = project.ProjectName,
                CustomerName = project.Customer?.CustomerName ?? "(None)",
                ProjectCategory = project.ProjectCategory ?? "",
                ContractValue = project.ContractValue
            }
        };

        var journalLinesQuery = _context.JournalLines
            .Include(jl => jl.Journal)
            .Include(jl => jl.Account)
            .Where(jl => jl.Journal.Status == JournalStatus.Posted && jl.ProjectId == projectId);

        if (periodIds != null && periodIds.Length > 0)
        {
            journalLinesQuery = journalLinesQuery.Where(jl => periodIds.Contains(jl.Journal.FinancialPeriodId));
        }

        if (startDate.HasValue)
        {
            journalLinesQuery = journalLinesQuery.Where(jl => jl.Journal.JournalDate >= startDate.Value);
        }

        if (endDate.HasValue)
        {
            journalLinesQuery = journalLinesQuery.Where(jl => jl.Journal.JournalDate <= endDate.Value);
        }

        var lines = await journalLinesQuery.ToListAsync();

        string? clientName = null;

        foreach (var l in lines)
        {
            var code = l.Account?.AccountNumber ?? "";
            var mappedItem = l.Account?.AccountItem;

            var sourceRow = new ProjectSourceRowDto
            {
                Date = l.Journal?.JournalDate ?? DateTime.MinValue,
                GlCode = code,
                GlName = l.Account?.AccountName ?? "Unknown",
                Module = l.SubledgerSource ?? "GL",
                DocumentNumber = l.Journal?.Reference ?? l.Journal?.Description ?? ""
            };

            if (mappedItem == MarkediumPLAccountItem.Revenue || code == "5000")
            {
                sourceRow.Amount = l.Credit - l.Debit;
                detail.SalesRows.Add(sourceRow);

                // Attempt to derive client name from Sales Document using SubledgerDocumentId
                if (clientName == null && !string.IsNullOrWhiteSpace(l.SubledgerDocumentId))
                {
                    // This lookup is synchronous and runs per line until a name is found.
                    var invoice = _context.CustomerInvoices
                        .Include(ci => ci.Customer)
                        .FirstOrDefault(ci => ci.DocumentNumber == l.SubledgerDocumentId);
                    if (invoice != null && invoice.Customer != null)
                    {
                        detail.Project!.CustomerName = invoice.Customer.CustomerName;
                        clientName = invoice.Customer.CustomerName;
                    }
                }
            }
            else if (mappedItem == MarkediumPLAccountItem.CoreCOGS ||
                     code == "5200" || code == "1130" || code == "530" || code == "610")
            {
                sourceRow.Amount = l.Debit - l.Credit;
                detail.CoreCosts.Add(sourceRow);
            }
            else if (mappedItem == MarkediumPLAccountItem.IndirectCosts ||
                     code == "6100" || code == "6170" || code == "6103" || code == "6106" ||
                     code == "430" || code == "355" || code == "7610" || code == "7630" || code == "7650" || code == "7675")
            {
                sourceRow.Amount = l.Debit - l.Credit;
                detail.IndirectCosts.Add(sourceRow);
            }
        }

        return detail;
    }

    /// <summary>
    /// Builds one VAT detail group from journal lines. isOutput chooses the sign: output VAT takes
    /// credit minus debit and input VAT takes debit minus credit, so the normal balance of each
    /// side comes out positive. Every row is reported at a fixed 15% rate, whatever account or line
    /// it came from.
    /// </summary>
    internal static VatDetailGroupDto GetOutputGrp(string code, string name, List<JournalLine> groupLines, bool isOutput)
    {
        var dto = new VatDetailGroupDto
        {
            GroupCode = code,
            GroupName = name
        };

        // Rows are ordered by journal date, then by reference, so the group reads in posting
        // order.
        foreach (var l in groupLines.OrderBy(l => l.Journal.JournalDate).ThenBy(l => l.Journal.Reference))
        {
            decimal vatVal = isOutput ? l.Credit - l.Debit : l.Debit - l.Credit;
            // The amount excluding VAT is worked back from the VAT amount alone at 15% and rounded
            // to 2 places. For example, VAT 15.00 gives 100.00 and VAT 7.50 gives 50.00. A zero
            // VAT value gives zero and skips the division.
            decimal netAmount = vatVal != 0 ? Math.Round(vatVal / 0.15m, 2) : 0m;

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

        // The group totals sum the rounded per-row amounts. They may therefore differ by cents
        // from dividing the summed VAT by 0.15.
        dto.TotalAmountExcl = dto.Transactions.Sum(t => t.AmountExcl);
        dto.TotalAmountVat = dto.Transactions.Sum(t => t.AmountVat);
        return dto;
    }

    /// <summary>
    /// Gives the sort rank of a transaction type name. Customer documents rank 1 to 4, supplier
    /// documents 5 to 8, then Cash Book and GL Journal. Any name not listed gets 99, so it sorts
    /// after all known types. The names must match the type strings exactly.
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
