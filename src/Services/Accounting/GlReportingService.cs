using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Services.Accounting
{
    public class GlReportingService
    {
        private readonly CompanyDbContext _context;
        private readonly CustomerReportingService _customerReportingService;
        private readonly SupplierReportingService _supplierReportingService;
        
        public GlReportingService(CompanyDbContext context, CustomerReportingService customerReportingService, SupplierReportingService supplierReportingService)
        {
            _context = context;
            _customerReportingService = customerReportingService;
            _supplierReportingService = supplierReportingService;
        }

        /// <summary>
        /// Calculates the Trial Balance based on posted journals for a given period.
        /// </summary>
        public async Task<List<TrialBalanceRow>> GetTrialBalanceAsync(Guid[] periodIds, bool suppressZero = false)
        {
            // 1. Fetch all Chart of Accounts
            var accounts = await _context.ChartOfAccounts
                .OrderBy(a => a.AccountNumber)
                .ToListAsync();
            bool byPeriod = periodIds != null && periodIds.Any();
            DateTime startDate = new DateTime(2000, 1, 1);
            DateTime endDate = DateTime.MinValue;

           var periods = await _context.FinancialPeriods
               .Where(p => byPeriod ? p.FinancialPeriodId == periodIds.First() : false)
               .OrderBy(p => p.StartDate)
               .ToListAsync();

           if (byPeriod && periods.Any())
           {
               startDate = periods.First().StartDate;
               endDate = periods.Last().EndDate;
           }
           else
           {
               // If no period selected, don't produce a trial balance result
               return new List<TrialBalanceRow>();
           }

            // ==========================================
            // BALANCE B/F CALCULATION (Prior to start date)
            // ==========================================
            var bfData = await _context.JournalLines
                .Include(l => l.Journal)
                .Where(l => l.Journal.IsPosted && l.Journal.JournalDate < startDate)
                .GroupBy(l => l.AccountId)
                .Select(g => new 
                { 
                    AccountId = g.Key, 
                    Dr = g.Sum(l => l.Debit), 
                    Cr = g.Sum(l => l.Credit) 
                })
                .ToDictionaryAsync(k => k.AccountId, v => new { v.Dr, v.Cr });

            // 2. Fetch all Posted Journal Lines (Applying filters directly to the query)
            var postedLinesQuery = _context.JournalLines
                .Include(l => l.Journal)
                .Where(l => l.Journal.IsPosted);

            if (byPeriod)
            {
                postedLinesQuery = postedLinesQuery.Where(l => l.Journal.JournalDate >= startDate && l.Journal.JournalDate <= endDate);
            }

            var postedLines = await postedLinesQuery.ToListAsync();

            // 3. Aggregate Movements and YTD per Account
            var results = new List<TrialBalanceRow>();

            foreach (var acc in accounts)
            {
                // Filtering runs in memory once per account over every loaded line, so the cost
                // grows with accounts times lines in the period.
                var accountLines = postedLines.Where(l => l.AccountId == acc.AccountId).ToList();

                decimal periodDebit = accountLines.Sum(l => l.Debit);
                decimal periodCredit = accountLines.Sum(l => l.Credit);

                // Suppression looks only at movement in the range. An account with an opening
                // balance but no lines in the period is dropped even though its closing balance is
                // not zero.
                if (suppressZero && periodDebit == 0 && periodCredit == 0)
                    continue;

                decimal openingBalance = 0;
                // The opening balance is debit minus credit of all posted lines dated before
                // startDate, across all years. Accounts with no earlier lines open at 0.
                if (bfData.TryGetValue(acc.AccountId, out var bf))
                    openingBalance = bf.Dr - bf.Cr;

                string categoryName = acc.Category?.CategoryName ?? "General";
                // An account counts as balance sheet if its category says so or its category
                // number is 100 to 299. For example, 150 is balance sheet and 300 is not. An
                // account with no category is never balance sheet.
                bool isBS = acc.Category?.IsBalanceSheet == true || (acc.Category?.CategoryNumber >= 100 && acc.Category?.CategoryNumber < 300);

                results.Add(new TrialBalanceRow
                {
                    AccountId = acc.AccountId,
                    AccountNumber = acc?.AccountNumber,
                    AccountName = acc?.AccountName,
                    CategoryId = acc?.CategoryId,
                    CategoryName = categoryName,
                    IsBalanceSheet = isBS,
                    OpeningBalance = openingBalance,
                    Debit = periodDebit,
                    Credit = periodCredit,
                    ClosingBalance = openingBalance + periodDebit - periodCredit,
                    YtdBalance = 0, // Not used in static ranges
                    PriorYearBalance = 0, // Not used deeply here
                });
            }

            // 4. Sort logically by Category then Account Number
            return results
                .OrderBy(r => r.CategoryId ?? 999)
                .ThenBy(r => r.AccountNumber)
                .ToList();
        }
        /// <summary>
        /// Calculates Balance Sheet including a synthesized Net Profit/Loss row.
        /// </summary>
        public async Task<List<TrialBalanceRow>> GetBalanceSheetAsync(Guid[] periodIds)
        {
            // Zero suppression is off here, so every account appears before the split.
            var allRows = await GetTrialBalanceAsync(periodIds);

            // Split into BS and P&L
            var bsRows = allRows.Where(r => r.IsBalanceSheet).ToList();
            var plRows = allRows.Where(r => !r.IsBalanceSheet).ToList();

            // Period profit is credit minus debit over the P&L rows. For example, credits of 5000
            // and debits of 3000 give 2000, shown as a credit on the synthetic row, and a loss is
            // shown as a debit.
            decimal periodNetProfit = plRows.Sum(r => r.Credit - r.Debit);
            decimal ytdNetProfit = plRows.Sum(r => -(r.YtdBalance));
            decimal pyNetProfit = plRows.Sum(r => -(r.PriorYearBalance));

            // Add synthetic Net Profit/Loss row to Equity
            var netProfitRow = new TrialBalanceRow
            {
                AccountNumber = "3998",
                AccountName = "Net Profit / (Loss) for the Year",
                OpeningBalance = 0,
                Debit = periodNetProfit < 0 ? Math.Abs(periodNetProfit) : 0,
                Credit = periodNetProfit > 0 ? periodNetProfit : 0,
                ClosingBalance = -ytdNetProfit,
                YtdBalance = -ytdNetProfit,
                PriorYearBalance = -pyNetProfit,
                CategoryId = 200, // Append to Equity logically
                CategoryName = "Equity",
                IsBalanceSheet = true
            };

            bsRows.Add(netProfitRow);
            return bsRows;
        }

        /// <summary>
        /// Calculates VAT 201 summary figures dynamically from the GL.
        /// </summary>
        public async Task<Vat201Data> GetVat201Async(Guid[] periodIds, Guid? submissionId = null)
        {
            var periods = await _context.FinancialPeriods
                .Where(p => periodIds != null && periodIds.Contains(p.FinancialPeriodId))
                .ToListAsync();

            // With neither matching periods nor a submission id, an empty result is returned
            // before any journal query.
            if (!periods.Any() && submissionId == null)
                return new Vat201Data();

            // When only a submission id is given, the date range is unbounded, but the submission
            // filter below replaces it.
            DateTime start = periods.Any() ? periods.Min(p => p.StartDate) : DateTime.MinValue;
            DateTime end = periods.Any() ? periods.Max(p => p.EndDate) : DateTime.MaxValue;

            var linesQuery = _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Account)
                .ThenInclude(a => a.Category)
                .Include(l => l.VatRate)
                .Where(l => l.Journal.IsPosted);

            if (submissionId != null)
            {
                // A submission id takes precedence, and period and date filters are then ignored.
                linesQuery = linesQuery.Where(l => l.VatSubmissionId == submissionId.Value);
            }
            else if (periodIds != null && periodIds.Any())
            {
                // A line is included if its journal belongs to one of the periods or if its date
                // falls between the earliest start and latest end. Either condition is enough.
                linesQuery = linesQuery.Where(l => 
                    (l.Journal.FinancialPeriodId != null && periodIds.Contains(l.Journal.FinancialPeriodId.Value)) || 
                    (l.Journal.JournalDate >= start.Date && l.Journal.JournalDate <= end.Date));
            }

            var lines = await linesQuery.ToListAsync();

            var vat201 = new Vat201Data();

            // 1. Standard Rated Sales (Output VAT Account: 2150)
            var outputVatLines = lines.Where(l => l.Account != null && 
                (l.Account.AccountNumber == "2150" || l.Account.AccountName.Contains("VAT Output") || l.Account.AccountName.Contains("Output Tax"))).ToList();

            if (outputVatLines.Any())
            {
                vat201.StandardRateVat = outputVatLines.Sum(l => l.Credit - l.Debit);
                // Net sales are worked back from VAT at a fixed 15%, one line at a time with
                // rounding to 2 places. For example, 150.00 VAT gives 1000.00. Rounding per line
                // can make the total differ by cents from rounding the sum.
                vat201.StandardRateSales = outputVatLines.Sum(l => 
                    (l.Credit - l.Debit) != 0 ? Math.Round((l.Credit - l.Debit) / 0.15m, 2) : 0
                );
            }
            else
            {
                // Fallback to old logic
                var sales = lines.Where(l => l.Account != null && (l.Account.CategoryId == 400 || l.Account.AccountNumber.StartsWith("4")) && l.VatAmount != 0).ToList();
                // In the fallback, a line with any debit counts its VAT as negative and otherwise
                // as positive, whatever the sign of VatAmount.
                vat201.StandardRateVat = sales.Sum(l => (l.Debit > 0 ? -1 : 1) * Math.Abs(l.VatAmount));
                vat201.StandardRateSales = sales.Sum(l => l.Debit > 0 ? -l.Debit : l.Credit);
            }

            // 2. Zero Rated Sales
            var zeroRatedSales = lines.Where(l => l.Account != null && (l.Account.CategoryId == 400 || l.Account.AccountNumber.StartsWith("4")) && l.VatRate?.Percentage == 0).ToList();
            vat201.ZeroRatedSales = zeroRatedSales.Sum(l => l.Debit > 0 ? -l.Debit : l.Credit);
            vat201.ExemptSales = 0; 

            // 3. Purchases (Control Code 04/05)
            var inputVatLines = lines.Where(l => l.Account != null && 
                (l.Account.AccountNumber == "2151" || l.Account.AccountName.Contains("VAT Input") || l.Account.AccountName.Contains("Input Tax"))).ToList();

            if (inputVatLines.Any())
            {
                vat201.OtherGoodsVat = inputVatLines.Sum(l => l.Debit - l.Credit);
                // Purchases are derived the same way as sales: net debit divided by 0.15 and
                // rounded per line.
                vat201.OtherGoodsPurchases = inputVatLines.Sum(l => 
                    (l.Debit - l.Credit) != 0 ? Math.Round((l.Debit - l.Credit) / 0.15m, 2) : 0
                );
            }
            else
            {
                // Fallback to old logic
                var purchases = lines.Where(l => l.Account != null && (l.Account.CategoryId == 600 || (l.Account.CategoryId == 500 || l.Account.AccountNumber.StartsWith("5") || l.Account.AccountNumber.StartsWith("6"))) && l.VatAmount != 0).ToList();
                vat201.OtherGoodsVat = purchases.Sum(l => (l.Debit - l.Credit < 0 ? -1 : 1) * Math.Abs(l.VatAmount));
                vat201.OtherGoodsPurchases = purchases.Sum(l => l.Debit - l.Credit);
            }

            // Calculations
            vat201.TotalOutputTax = vat201.StandardRateVat;
            // CapitalGoodsVat is not assigned in this method, so it adds its default value.
            vat201.TotalInputTax = vat201.CapitalGoodsVat + vat201.OtherGoodsVat;
            vat201.NetVatPayable = vat201.TotalOutputTax - vat201.TotalInputTax;

            return vat201;
        }
        /// <summary>
        /// Detailed VAT transaction-level report for verification.
        /// </summary>
        public async Task<VatDetailReportDto> GetVatDetailReportAsync(Guid[] periodIds, DateTime? startDate = null, DateTime? endDate = null, Guid? submissionId = null)
        {
            var report = new VatDetailReportDto();
            bool byPeriod = periodIds != null && periodIds.Any();

            var periods = await _context.FinancialPeriods
                .Where(p => byPeriod ? periodIds.Contains(p.FinancialPeriodId) : (startDate == null || endDate == null) )
                .ToListAsync();

            // With no periods, the given dates apply, and a missing bound becomes MinValue or
            // MaxValue. With neither dates nor periods, every posted line with a positive VAT rate
            // is included.
            DateTime start = byPeriod && periods.Any() ? periods.Min(p => p.StartDate) : (startDate ?? DateTime.MinValue);
            DateTime end = byPeriod && periods.Any() ? periods.Max(p => p.EndDate) : (endDate ?? DateTime.MaxValue);

            var linesQuery = _context.JournalLines
                .Include(l => l.Journal)
                    .ThenInclude(j => j.FinancialPeriod)
                .Include(l => l.Account)
                .ThenInclude(a => a.Category)
                .Include(l => l.VatRate)
                .Where(l => l.Journal.IsPosted && 
                           l.VatRate != null && 
                           l.VatRate.Percentage > 0 &&
                           (l.Account.CategoryId == 400 || l.Account.CategoryId == 500 || l.Account.CategoryId == 600 || 
                            l.Account.AccountNumber.StartsWith("4") || l.Account.AccountNumber.StartsWith("5") || l.Account.AccountNumber.StartsWith("6")));

            if (submissionId != null)
            {
                linesQuery = linesQuery.Where(l => l.VatSubmissionId == submissionId.Value);
            }
            else
            {
                // When filtering by dates, times of day are dropped, so the end date includes the
                // whole day.
                linesQuery = linesQuery.Where(l => 
                    (l.Journal.FinancialPeriodId != null && byPeriod && periodIds.Contains(l.Journal.FinancialPeriodId.Value)) || 
                    (l.Journal.JournalDate.Date >= start.Date && l.Journal.JournalDate.Date <= end.Date));
            }

            var lines = await linesQuery.OrderBy(l => l.Journal.JournalDate).ToListAsync();

            foreach (var line in lines)
            {
                // Direction depends only on the account. Lines in category 400 or with account
                // numbers starting with "4" are output, and all others are input.
                bool isOutput = line.Account?.CategoryId == 400 || (line.Account != null && line.Account.AccountNumber.StartsWith("4"));
                
                var item = new VatDetailReportItem
                {
                    Date = line.Journal.JournalDate,
                    JournalNo = line.Journal.JournalNo,
                    Reference = line.Journal.Reference ?? line.Journal.ReceiptNumber ?? "",
                    Description = line.Description ?? line.Journal.Description,
                    SupplierName = line.Journal.ExternalRefId,
                    AccountNumber = line.Account?.AccountNumber ?? "",
                    VatCode = line.VatRate?.Name ?? "",
                    Direction = isOutput ? "Output" : "Input",
                    VatAmount = (line.Credit - line.Debit), 
                    Type = "Invoice"
                };

                // Calculate Net Amount
                if (isOutput)
                {
                    item.NetAmount = (line.Credit - line.Debit);
                }
                else
                {
                    item.NetAmount = (line.Debit - line.Credit);
                }

                // Type defaults to "Invoice". These checks run in order and the later match wins,
                // though a journal has only one DocumentType.
                if (line.Journal.DocumentType == JournalDocumentType.SupplierCreditNote) item.Type = "Credit Note";
                if (line.Journal.DocumentType == JournalDocumentType.VatAdjustment) item.Type = "Adjustment";

                report.Items.Add(item);
            }

            return report;
        }
        /// <summary>
        /// Reconciles the GL Control Account (Accounts Receivable or Accounts Payable)
        /// against the sum of the Customer or Supplier Account Balances.
        /// </summary>
        public async Task<ControlAccountReconciliation> GetControlAccountReconciliationAsync(string type, Guid? periodId = null)
        {
            // Type is compared exactly and case-sensitively. Any value other than "PURCHASES" or
            // "AP", including null, produces the receivables reconciliation.
            if (type == "PURCHASES" || type == "AP")
            {
                // Accounts Payable Control is typically Category 2100
                var apControlAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.CategoryId == 2100);
                decimal glBalance = 0;
                if (apControlAccount != null)
                {
                    glBalance = await _context.JournalLines
                        .Where(l => l.AccountId == apControlAccount.AccountId && l.Journal.IsPosted)
                        .SumAsync(l => l.Credit - l.Debit);
                }

                var supplierRecon = await _supplierReportingService.GetReconciliationAsync();

                return new ControlAccountReconciliation
                {
                    Title = "Accounts Payable Control vs Supplier Ledgers",
                    ControlAccountBalance = glBalance,
                    SubledgerTotalBalance = supplierRecon.TotalSupplierBalance,
                    Variance = glBalance - supplierRecon.TotalSupplierBalance,
                    IsReconciled = Math.Abs(glBalance - supplierRecon.TotalSupplierBalance) < 0.01m
                };
            }
            else
            {
                // Accounts Receivable Control is typically Category 1200
                var arControlAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.CategoryId == 1200);
                decimal glBalance = 0;
                if (arControlAccount != null)
                {
                    glBalance = await _context.JournalLines
                        .Where(l => l.AccountId == arControlAccount.AccountId && l.Journal.IsPosted)
                        .SumAsync(l => l.Debit - l.Credit);
                }

                var customerRecon = await _customerReportingService.GetReconciliationAsync();

                return new ControlAccountReconciliation
                {
                    Title = "Accounts Receivable Control vs Customer Ledgers",
                    ControlAccountBalance = glBalance,
                    SubledgerTotalBalance = customerRecon.TotalOutstandingBalance,
                    Variance = glBalance - customerRecon.TotalOutstandingBalance,
                    IsReconciled = Math.Abs(glBalance - customerRecon.TotalOutstandingBalance) < 0.01m
                };
            }
        }

        public async Task<List<ManagementReportRow>> GetManagementReportAsync(Guid periodId)
        {
            var period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId);
            if (period == null) return new List<ManagementReportRow>();

            // Start dates in January or February belong to the year before. For example, a period
            // starting 2024-02-01 gives startYear 2023, and one starting 2024-03-01 gives 2024.
            int startYear = period.StartDate.Month < 3 ? period.StartDate.Year - 1 : period.StartDate.Year;
            var pyPeriodId = await _context.FinancialPeriods
                .OrderBy(p => p.Year).ThenBy(p => p.PeriodNumber)
                .Select(p => new { p.FinancialPeriodId, p.StartDate })
                .OrderByDescending(p => p.StartDate >= new System.DateTime(startYear - 1, 3, 1) && p.StartDate < new System.DateTime(startYear + 2, 3, 1))
                .Select(p => (Guid?)p.FinancialPeriodId)
                .FirstOrDefaultAsync();

            // Returns a percentage rounded to one decimal, or 0 when the total is 0. For example,
            // 250 of 1000 gives 25.0.
            decimal Pct(decimal portion, decimal total) => total != 0 ? Math.Round(portion / total * 100, 1) : 0m;

            var plRows = await GetProfitLossAsync(periodId);
            var bsRows = await GetBalanceSheetAsync(new[] { periodId });

            var sales              = plRows.Where(r => r.CategoryId == 400 || r.CategoryId == 450).Sum(r => -r.Total);
            var cos                = plRows.Where(r => r.CategoryId == 500).Sum(r => r.Total);
            // The 599 and 699 header rows store profit with its sign flipped, so negating them
            // restores profit as a positive figure.
            var opProfit           = plRows.Where(r => r.CategoryId == 599).Sum(r => -r.Total);
            var expenses           = plRows.Where(r => r.CategoryId == 600).Sum(r => r.Total);
            var netProfit          = plRows.Where(r => r.CategoryId == 699).Sum(r => -r.Total);

            var currAssets         = bsRows.Where(r => r.CategoryId == 100).Sum(r => r.Total);
            var nonCurrAssets      = bsRows.Where(r => r.CategoryId == 150).Sum(r => r.Total);
            var liabilities        = bsRows.Where(r => r.CategoryId == 200).Sum(r => r.Total);
            var longTermLiab       = bsRows.Where(r => r.CategoryId == 300).Sum(r => r.Total);
            // Matching is on the exact Description text, and the value is 0 when no such row
            // exists.
            var priorYrEarnings    = bsRows.FirstOrDefault(r => r.CategoryId == 201 && r.Description == "Prior Year Earnings")?.Total ?? 0;
            // Equity uses the same category-200 rows as liabilities, with the sign reversed.
            var equity             = bsRows.Where(r => r.CategoryId == 200).Sum(r => -r.Total);
            var totalAssets        = currAssets + nonCurrAssets;
            var totalLiabEquity    = liabilities + longTermLiab + equity;

            decimal pySales = 0, pyCOS = 0, pyOpProfit = 0, pyExpenses = 0, pyNetProfit = 0;
            decimal pyCurrAssets = 0, pyNonCurrAssets = 0, pyLiab = 0, pyLTLiab = 0, pyPriorYrEarn = 0, pyEquity = 0, pyTotalAssets = 0, pyTLE = 0;

            // When no prior-year period is found, every prior-year figure stays 0.
            if (pyPeriodId.HasValue)
            {
                var pyPL = await GetProfitLossAsync(pyPeriodId.Value);
                var pyBS = await GetBalanceSheetAsync(new[] { pyPeriodId.Value });
                pySales       = pyPL.Where(r => r.CategoryId == 400 || r.CategoryId == 450).Sum(r => -r.Total);
                pyCOS         = pyPL.Where(r => r.CategoryId == 500).Sum(r => r.Total);
                pyOpProfit    = pyPL.Where(r => r.CategoryId == 599).Sum(r => -r.Total);
                pyExpenses    = pyPL.Where(r => r.CategoryId == 600).Sum(r => r.Total);
                pyNetProfit   = pyPL.Where(r => r.CategoryId == 699).Sum(r => -r.Total);
                pyCurrAssets  = pyBS.Where(r => r.CategoryId == 100).Sum(r => r.Total);
                pyNonCurrAssets = pyBS.Where(r => r.CategoryId == 150).Sum(r => r.Total);
                pyLiab        = pyBS.Where(r => r.CategoryId == 200).Sum(r => r.Total);
                pyLTLiab      = pyBS.Where(r => r.CategoryId == 300).Sum(r => r.Total);
                pyPriorYrEarn = pyBS.FirstOrDefault(r => r.CategoryId == 201 && r.Description == "Prior Year Earnings")?.Total ?? 0;
                pyEquity      = pyBS.Where(r => r.CategoryId == 200).Sum(r => -r.Total);
                pyTotalAssets = pyCurrAssets + pyNonCurrAssets;
                pyTLE         = pyLiab + pyLTLiab + pyEquity;
            }

            return new List<ManagementReportRow>
            {
                // PROFIT & LOSS
                new() { Section = "Profit & Loss", LineItem = "Sales",                            CurrYear = sales,        PriorYear = pySales,        sortOrder = 1 },
                new() { Section = "Profit & Loss", LineItem = "Cost of Sales",                    CurrYear = cos,          PriorYear = pyCOS,          sortOrder = 2 },
                new() { Section = "Profit & Loss", LineItem = "Gross Profit",                     CurrYear = opProfit,     PriorYear = pyOpProfit,     sortOrder = 3 },
                new() { Section = "Profit & Loss", LineItem = "Expenses",                         CurrYear = expenses,     PriorYear = pyExpenses,     sortOrder = 4 },
                new() { Section = "Profit & Loss", LineItem = "Net profit before CR",             CurrYear = netProfit,    PriorYear = pyNetProfit,    sortOrder = 5 },
                new() { Section = "Profit & Loss", LineItem = "Corporate Tax",                    CurrYear = 0,            PriorYear = 0,              sortOrder = 6 },
                new() { Section = "Profit & Loss", LineItem = "Net Profit for the year",          CurrYear = netProfit,    PriorYear = pyNetProfit,    sortOrder = 7 },

                // BALANCE SHEET
                new() { Section = "Balance Sheet", LineItem = "Current Assets",                   CurrYear = currAssets,     PriorYear = pyCurrAssets,     sortOrder = 10 },
                new() { Section = "Balance Sheet", LineItem = "Non-Current Assets",               CurrYear = nonCurrAssets,  PriorYear = pyNonCurrAssets,  sortOrder = 11 },
                new() { Section = "Balance Sheet", LineItem = "Total Assets",                     CurrYear = totalAssets,    PriorYear = pyTotalAssets,    sortOrder = 12 },
                new() { Section = "Balance Sheet", LineItem = "Liabilities",                      CurrYear = liabilities,    PriorYear = pyLiab,           sortOrder = 13 },
                new() { Section = "Balance Sheet", LineItem = "Long term liabilities",            CurrYear = longTermLiab,   PriorYear = pyLTLiab,         sortOrder = 14 },
                new() { Section = "Balance Sheet", LineItem = "Prior year earnings",              CurrYear = priorYrEarnings,PriorYear = pyPriorYrEarn,    sortOrder = 15 },
                new() { Section = "Balance Sheet", LineItem = "Net profit for the year",          CurrYear = netProfit,      PriorYear = pyNetProfit,      sortOrder = 16 },
                new() { Section = "Balance Sheet", LineItem = "Equity",                           CurrYear = equity,         PriorYear = pyEquity,         sortOrder = 17 },
                new() { Section = "Balance Sheet", LineItem = "Total Liabilities & Equity",       CurrYear = totalLiabEquity,PriorYear = pyTLE,            sortOrder = 18 },

                // RATIO & REPRESENTATION
                new() { Section = "Ratios & Representations", LineItem = "Sales/Total Assets",                    CurrYear = totalAssets > 0 ? Math.Round(sales / totalAssets, 2) : 0,                              PriorYear = pyTotalAssets > 0 ? Math.Round(pySales / pyTotalAssets, 2) : 0,                       sortOrder = 20 },
                new() { Section = "Ratios & Representations", LineItem = "Gross Profit/Sales",                     CurrYear = Pct(opProfit, sales),                           PriorYear = Pct(pyOpProfit, pySales),                          sortOrder = 21 },
                new() { Section = "Ratios & Representations", LineItem = "Net Profit before CR/Sales",            CurrYear = Pct(netProfit, sales),                          PriorYear = Pct(pyNetProfit, pySales),                         sortOrder = 22 },
                new() { Section = "Ratios & Representations", LineItem = "Return on Assets",                       CurrYear = Pct(netProfit, totalAssets),                    PriorYear = Pct(pyNetProfit, pyTotalAssets),                   sortOrder = 23 },
                new() { Section = "Ratios & Representations", LineItem = "Return on Capital Employed",             CurrYear = Pct(netProfit, totalLiabEquity - liabilities),  PriorYear = Pct(pyNetProfit, pyTLE - pyLiab),                  sortOrder = 24 },
                new() { Section = "Ratios & Representations", LineItem = "Proprietor's Contribution",              CurrYear = 0,                                              PriorYear = 0,                                 sortOrder = 25 },
                new() { Section = "Ratios & Representations", LineItem = "Proprietor's Withdrawal",                CurrYear = 0,                                              PriorYear = 0,                                 sortOrder = 26 },
                new() { Section = "Ratios & Representations", LineItem = "Expenses/Sales",                         CurrYear = Pct(expenses, sales),                           PriorYear = Pct(pyExpenses, pySales),                          sortOrder = 27 },
            };
        }

        public async Task<List<PnLRow>> GetProfitLossAsync(Guid periodId)
        {
            // Guid.Empty means no period filter, and every posted line is used from MinValue to
            // MaxValue.
            bool byPeriod = periodId != Guid.Empty;
            var period = byPeriod
                ? await _context.FinancialPeriods.FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId)
                : null;

            // An unknown period id leaves the range from MinValue to MaxValue, but the date filter
            // is still applied.
            var start = period?.StartDate ?? DateTime.MinValue;
            var end = period?.EndDate ?? DateTime.MaxValue;

            // Only accounts with category number 400 or above are loaded. Revenue covers 400 to
            // 499, cost of sales is exactly 500, and expenses are 600 and above.
            var accounts = await _context.ChartOfAccounts.Where(a => a.Category.CategoryNumber >= 400).ToListAsync();
            var postedLinesQuery = _context.JournalLines.Include(j => j.Journal).Where(l => l.Journal.IsPosted);
            if (byPeriod)
                postedLinesQuery = postedLinesQuery.Where(j => j.Journal.JournalDate >= start && j.Journal.JournalDate <= end);
            var postedLines = await postedLinesQuery.ToListAsync();

            var results = new List<PnLRow>();

            var revenue = accounts.Where(a => a.Category.CategoryNumber < 500).Sum(a => postedLines.Where(l => l.AccountId == a.AccountId).Sum(l => l.Credit - l.Debit));
            var cos = accounts.Where(a => a.Category.CategoryNumber == 500).Sum(a => postedLines.Where(l => l.AccountId == a.AccountId).Sum(l => l.Debit - l.Credit));
            var profit = revenue + cos;

            var expenses = accounts.Where(a => a.Category.CategoryNumber >= 600).Sum(a => postedLines.Where(l => l.AccountId == a.AccountId).Sum(l => l.Debit - l.Credit));
            var netProfit = revenue + cos - expenses;

            results.Add(new PnLRow { CategoryId = 400, CategoryName = "Sales", IsHeader = true, IsBold = true });
            // Only category 400 accounts are listed individually, although revenue above includes
            // everything below 500. Accounts with a zero balance are skipped.
            foreach(var a in accounts.Where(a => a.Category.CategoryNumber == 400))
            {
                var balance = postedLines.Where(l => l.AccountId == a.AccountId).Sum(l => l.Credit - l.Debit);
                if(balance != 0) results.Add(new PnLRow { CategoryId = 400, CategoryName = "Sales", AccountNumber = a.AccountNumber, AccountName = a.AccountName, Total = balance });
            }
            
            results.Add(new PnLRow { CategoryId = 500, CategoryName = "Cost of Sales", IsHeader = true, IsBold = true });
             foreach(var a in accounts.Where(a => a.Category.CategoryNumber == 500))
            {
                var balance = postedLines.Where(l => l.AccountId == a.AccountId).Sum(l => l.Debit - l.Credit);
                if(balance != 0) results.Add(new PnLRow { CategoryId = 500, CategoryName = "Cost of Sales", AccountNumber = a.AccountNumber, AccountName = a.AccountName, Total = balance });
            }

            // Header totals are stored negated. Callers negate 599 and 699 again to get the
            // figures back.
            results.Add(new PnLRow { CategoryId = 599, CategoryName = "Gross Profit", Total = -profit, IsHeader = true, IsBold = true });
            
            results.Add(new PnLRow { CategoryId = 600, CategoryName = "Expenses", IsHeader = true, IsBold = true });
             foreach(var a in accounts.Where(a => a.Category.CategoryNumber >= 600))
            {
                var balance = postedLines.Where(l => l.AccountId == a.AccountId).Sum(l => l.Debit - l.Credit);
                if(balance != 0) results.Add(new PnLRow { CategoryId = 600, CategoryName = "Expenses", AccountNumber = a.AccountNumber, AccountName = a.AccountName, Total = balance });
            }
            
            results.Add(new PnLRow { CategoryId = 699, CategoryName = "Net Profit / (Loss)", Total = -netProfit, IsHeader = true, IsBold = true });

            return results;
        }
        /// <summary>
        /// Returns all GL lines for a specific account within a date range (for Trial Balance drill-down).
        /// </summary>
        public async Task<List<GlDetailLine>> GetGlDetailAsync(Guid? accountId, DateTime start, DateTime end)
        {
            var lines = await _context.JournalLines
                .Include(l => l.Journal)
                .Where(l => l.Journal.IsPosted
                         && (accountId == null || l.AccountId == accountId)
                         && l.Journal.JournalDate >= start
                         && l.Journal.JournalDate <= end)
                .OrderBy(l => l.Journal.JournalDate).ThenBy(l => l.Journal.JournalNo)
                .ToListAsync();

            return lines.Select(l => new GlDetailLine
            {
                Date = l.Journal.JournalDate,
                JournalNo = string.IsNullOrEmpty(l.Journal.JournalNumber) ? l.Journal.JournalNo.ToString() : l.Journal.JournalNumber,
                Description = !string.IsNullOrEmpty(l.Description) ? l.Description : l.Journal.Description,
                Reference = l.Journal.ExternalRefId,
                Debit = Math.Round(l.Debit, 2),
                Credit = Math.Round(l.Credit, 2)
            }).ToList();
        }
        public async Task<CashFlowStatement> GetCashFlowStatementAsync(Guid periodId)
        {
            var plRows = await GetProfitLossAsync(periodId);
            var netProfit = plRows.Where(r => r.CategoryId == 699).Sum(r => -r.Total);

            // These three accounts are looked up by number, and any that is missing adds 0.
            var depreciation = await GetAccountMovementAsync("210031", periodId) + await GetAccountMovementAsync("210032", periodId) + await GetAccountMovementAsync("210033", periodId);
            var credits = await GetCategoryMovementAsync(200, periodId);
            var debits = await GetCategoryMovementAsync(100, periodId);

            // Every movement helper returns debit minus credit over the period. The category 200
            // movement is added and the category 100 movement is subtracted.
            var netOpPositionBefore114 = netProfit + depreciation + credits - debits;
            var fixedAssetsPurchases = await GetCategoryMovementAsync(150, periodId);
            // Account 2000 and category 300 movements are negated so that credits, meaning new
            // funding, count as positive.
            var fundingFromCapital = -(await GetAccountMovementAsync("2000", periodId));
            var fundingFromLongTerm = -(await GetCategoryMovementAsync(300, periodId));

            var fundingTotal = fundingFromCapital + fundingFromLongTerm;
            var netOpIncDevCash = netOpPositionBefore114 - fixedAssetsPurchases + fundingTotal;

            // The opening figure is the sum of bank lines before the period starts.
            var cashAtStart = await GetCategoryBalanceAsync(111, periodId, true, true);
            // With priorToPeriod false, this is the movement within the period only, not a
            // cumulative balance, so netChangeCash is movement minus opening.
            var endingCash = await GetCategoryBalanceAsync(111, periodId, false, true);
            var netChangeCash = endingCash - cashAtStart;
            // Carried forward is the opening cash plus the computed operating, investing and
            // funding total, independent of endingCash.
            var balanceCarriedForward = cashAtStart + netOpIncDevCash;

            return new CashFlowStatement
            {
                NetProfitBeforeChanges = netProfit,
                Depreciation = depreciation,
                CreditsPayable = credits,
                DebitorsStock = debits,
                NetOpPositionBefore114 = netOpPositionBefore114,
                FixedAssetsPurchases = fixedAssetsPurchases,
                FundingFromCapital = fundingFromCapital,
                FundingFromLongTerm = fundingFromLongTerm,
                NetOpIncDevCashBeforeFunding = netOpIncDevCash,
                CashAtStart = cashAtStart,
                NetChangeInCash = netChangeCash,
                BalanceCarriedForward = balanceCarriedForward
            };
        }

        private async Task<decimal> GetAccountMovementAsync(string accountNumber, Guid periodId)
        {
            var p = await _context.FinancialPeriods.FirstOrDefaultAsync(x => x.FinancialPeriodId == periodId);
            // An unknown period returns 0 without looking up the account.
            if (p == null) return 0;
            var act = await _context.ChartOfAccounts.FirstOrDefaultAsync(x => x.AccountNumber == accountNumber);
            if (act == null) return 0;
            return await _context.JournalLines.Include(j => j.Journal).Where(j => j.AccountId == act.AccountId && j.Journal.IsPosted && j.Journal.JournalDate >= p.StartDate && j.Journal.JournalDate <= p.EndDate).SumAsync(j => j.Debit - j.Credit);
        }
        private async Task<decimal> GetCategoryMovementAsync(int categoryId, Guid periodId)
        {
            var p = await _context.FinancialPeriods.FirstOrDefaultAsync(x => x.FinancialPeriodId == periodId);
            if (p == null) return 0;
            return await _context.JournalLines.Include(j => j.Journal).Include(j => j.Account).ThenInclude(a => a.Category).Where(j => j.Account.CategoryId == categoryId && j.Journal.IsPosted && j.Journal.JournalDate >= p.StartDate && j.Journal.JournalDate <= p.EndDate).SumAsync(j => j.Debit - j.Credit);
        }
        /// <summary>
        /// priorToPeriod sums all posted lines before the period start, and otherwise only lines
        /// within the period. Both are debit minus credit.
        /// </summary>
        public async Task<decimal> GetCategoryBalanceAsync(int categoryId, Guid periodId, bool priorToPeriod = false, bool bankOnly = false)
        {
            var p = await _context.FinancialPeriods.FirstOrDefaultAsync(x => x.FinancialPeriodId == periodId);
            if (p == null) return 0;

            var query = _context.JournalLines
                .Include(j => j.Journal)
                .Include(j => j.Account)
                    .ThenInclude(a => a.Category)
                .Where(j => j.Account.CategoryId == categoryId && j.Journal.IsPosted);

            if (bankOnly)
            {
                // Only include actual bank accounts, exclude PDCs and petty cash
                query = query.Where(j => j.Account.AccountName != null &&
                    !j.Account.AccountName.Contains("PDC") &&
                    !j.Account.AccountName.Contains("Petty"));
            }

            if (priorToPeriod)
                return await query.Where(j => j.Journal.JournalDate < p.StartDate)
                    .SumAsync(j => j.Debit - j.Credit);

            return await query
                .Where(j => j.Journal.JournalDate >= p.StartDate && j.Journal.JournalDate <= p.EndDate)
                .SumAsync(j => j.Debit - j.Credit);
        }

        public async Task<List<UnallocatedEntry>> GetUnallocatedEntriesAsync(string type)
        {
            var results = new List<UnallocatedEntry>();
            if (type == "SALES" || type == "ALL")
            {
                var trans = await _context.CustomerTransactions
                    .Include(t => t.Customer)
                    .Where(t => t.IsCreditNote == false && t.Status != TransactionStatus.Reversed && t.ArAllocations.Any(a => a.InvoiceTransactionId == null) && !t.JournalLink.Contains("-LEG-"))
                    .ToListAsync();

                foreach(var t in trans)
                {
                    // Only the unlinked allocations are summed, and only totals above zero are
                    // reported.
                    decimal alloc = t.ArAllocations.Where(a => a.InvoiceTransactionId == null).Sum(a => a.Amount);
                    if (alloc > 0)
                    {
                        results.Add(new UnallocatedEntry
                        {
                            TransactionDate = t.DocumentDate,
                            AccountRef = t.Customer?.AccountRef ?? t.DebtorAccountCode ?? "",
                            AccountName = t.Customer?.AccountName ?? t.CustomerName ?? t.DebtorAccountCode ?? "",
                            ReferenceNo = t.ExternalReferenceNumber ?? t.DocumentNumber ?? "",
                            Description = t.Description ?? "",
                            Amount = alloc,
                            Type = "SALES"
                        });
                    }
                }
            }

            if (type == "PURCHASES" || type == "ALL")
            {
                var trans = await _context.SupplierTransactions
                    .Include(t => t.Supplier)
                    .Where(t => t.DocumentType != PurchaseDocumentType.SupplierCreditNote && t.Status != PurchaseDocumentStatus.Void && t.ApAllocations.Any(a => a.InvoiceTransactionId == Guid.Empty) && !t.JournalLink.Contains("-LEG-"))
                    .ToListAsync();

                foreach(var t in trans)
                {
                    decimal alloc = t.ApAllocations.Where(a => a.InvoiceTransactionId == Guid.Empty).Sum(a => a.Amount);
                    if (alloc > 0)
                    {
                        results.Add(new UnallocatedEntry
                        {
                            TransactionDate = t.DocumentDate,
                            AccountRef = t.Supplier?.AccountRef ?? "",
                            AccountName = t.Supplier?.SupplierName ?? "",
                            ReferenceNo = t.ExternalReferenceNumber ?? t.DocumentNumber ?? "",
                            Description = t.Description ?? "",
                            Amount = alloc,
                            Type = "PURCHASES"
                        });
                    }
                }
            }

            // Sales and purchase entries are merged and ordered by date, then by account
            // reference.
            return results.OrderBy(r => r.TransactionDate).ThenBy(r => r.AccountRef).ToList();
        }

        public async Task<List<GrnAccrualRow>> GetGrnAccrualsAsync()
        {
            // A GRN is considered accrued (open) if its status is "Open" or "Posted" and 
            // there is no corresponding PI that links to it via SourceDocumentId
            var grns = await _context.SupplierTransactions
                .Include(t => t.Supplier)
                .Where(t => t.DocumentType == PurchaseDocumentType.SupplierGRN &&
                            (t.Status == PurchaseDocumentStatus.Open || t.Status == PurchaseDocumentStatus.Posted))
                .ToListAsync();

            // Only non-void supplier invoices that carry a SourceDocumentId count as invoicing a
            // GRN.
            var invoicedGrnIds = await _context.SupplierTransactions
                .Where(t => t.SourceDocumentId != null && t.DocumentType == PurchaseDocumentType.SupplierInvoice && t.Status != PurchaseDocumentStatus.Void)
                .Select(t => t.SourceDocumentId!.Value)
                .ToListAsync();

            return grns
                .Where(g => !invoicedGrnIds.Contains(g.DocumentId))
                .Select(g => new GrnAccrualRow
                {
                    GrnId = g.DocumentId,
                    GrnNumber = g.DocumentNumber,
                    Date = g.DocumentDate,
                    SupplierName = g.Supplier?.SupplierName ?? "Unknown",
                    Reference = g.Reference ?? "",
                    TotalValue = g.TotalGross,
                })
                .OrderBy(r => r.Date)
                .ToList();
        }
    }
}
