/*
 * Builds general-ledger reports from posted journal lines queried through CompanyDbContext. The
 * reports are a balance sheet with a synthesized net profit row, VAT 201 figures,
 * debit-minus-credit sums for an account or category over a financial period, and the
 * goods-received notes that no live supplier invoice points to. The balance sheet starts from
 * GetTrialBalanceAsync, defined in another part of this partial class. The period-based helpers
 * first load the FinancialPeriod and use its StartDate and EndDate as an inclusive date range,
 * returning 0 when the period id matches nothing.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class GlReportingService
    {
        /// <summary>
        /// Single context shared by every query in this class, so all reports read the same unit of
        /// work.
        /// </summary>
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
        /// Calculates Balance Sheet including a synthesized Net Profit/Loss row.
        /// </summary>
        public async Task<List<TrialBalanceRow>> GetBalanceSheetAsync(Guid[] periodIds)
        {
            var allRows = await GetTrialBalanceAsync(periodIds);

            // Split into BS and P&L
            var bsRows = allRows.Where(r => r.IsBalanceSheet).ToList();
            // Every row not flagged as balance sheet is treated as profit and loss and folded into
            // the synthetic net profit row below.
            var plRows = allRows.Where(r => !r.IsBalanceSheet).ToList();

            // Credits minus debits, so with revenue credit 1000 and expense debit 600 the result
            // is 400, which lands in Credit with Debit 0.
            decimal periodNetProfit = plRows.Sum(r => r.Credit - r.Debit);
            // YTD and prior-year balances are negated here and negated again on the row, so
            // ClosingBalance simply equals the sum of P&L YtdBalance values, e.g. -400 for that
            // 400 profit.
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
                CategoryId = AccountCategory.Equity, // Append to Equity logically
                CategoryName = "Equity",
                IsBalanceSheet = true
            };

            // Appended last without re-sorting, so callers see it after all real balance sheet
            // rows.
            bsRows.Add(netProfitRow);
            return bsRows;
        }

        /// <summary>
        /// Calculates VAT 201 summary figures dynamically from the GL.
        /// </summary>
        public async Task<Vat201Data> GetVat201Async(Guid[] periodIds, Guid? submissionId = null)
        {
            // A null periodIds matches no periods rather than throwing.
            var periods = await _context.FinancialPeriods
                .Where(p => periodIds != null && periodIds.Contains(p.FinancialPeriodId))
                .ToListAsync();

            // With neither periods nor a submission there is nothing to scope the query, so an
            // empty result is returned.
            if (!periods.Any() && submissionId == null)
                return new Vat201Data();

            // When only a submission is given, the range falls back to the widest dates, but the
            // submission filter below ignores the range anyway.
            DateTime start = periods.Any() ? periods.Min(p => p.StartDate) : DateTime.MinValue;
            DateTime end = periods.Any() ? periods.Max(p => p.EndDate) : DateTime.MaxValue;

            var linesQuery = _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Account)
                .ThenInclude(a => a.Category)
                .Include(l => l.VatRate)
                .Where(l => l.Journal.IsPosted);

            // A submission id takes precedence over the period selection.
            if (submissionId != null)
            {
                linesQuery = linesQuery.Where(l => l.VatSubmissionId == submissionId.Value);
            }
            else if (periodIds != null && periodIds.Any())
            {
                // A line qualifies by its journal's period id or by date within the overall
                // min-to-max span, so with non-adjacent periods journals dated in the gap between
                // them are also included.
                linesQuery = linesQuery.Where(l => 
                    (l.Journal.FinancialPeriodId != null && periodIds.Contains(l.Journal.FinancialPeriodId.Value)) || 
                    (l.Journal.JournalDate >= start.Date && l.Journal.JournalDate <= end.Date));
            }

            var lines = await linesQuery.ToListAsync();

            var vat201 = new Vat201Data();

            // 1. Standard Rated Sales (Output VAT Account: 2150)
            var outputVatLines = lines.Where(l => l.Account != null && 
                (l.Account.AccountNumber == "2150" || l.Account.AccountName.Contains("VAT Output") || l.Account.AccountName.Contains("Output Tax"))).ToList();

            // Dedicated output VAT lines are matched by account number or by name text; the
            // revenue-based calculation below is used only when none exist.
            if (outputVatLines.Any())
            {
                vat201.StandardRateVat = outputVatLines.Sum(l => l.Credit - l.Debit);
                // Sales are grossed back from VAT at 15% per line and rounded per line, e.g. VAT
                // 150 gives 1000.00, so the total can differ slightly from rounding the summed VAT
                // once.
                vat201.StandardRateSales = outputVatLines.Sum(l => 
                    (l.Credit - l.Debit) != 0 ? Math.Round((l.Credit - l.Debit) / 0.15m, 2) : 0
                );
            }
            else
            {
                // Fallback to old logic
                var sales = lines.Where(l => l.Account != null && (l.Account.CategoryId == AccountCategory.Revenue || l.Account.AccountNumber.StartsWith("4")) && l.VatAmount != 0).ToList();
                // Debit-side revenue lines count as reversals, so their VAT amount becomes
                // negative regardless of its stored sign.
                vat201.StandardRateVat = sales.Sum(l => (l.Debit > 0 ? -1 : 1) * Math.Abs(l.VatAmount));
                vat201.StandardRateSales = sales.Sum(l => l.Debit > 0 ? -l.Debit : l.Credit);
            }

            // 2. Zero Rated Sales
            var zeroRatedSales = lines.Where(l => l.Account != null && (l.Account.CategoryId == AccountCategory.Revenue || l.Account.AccountNumber.StartsWith("4")) && l.VatRate?.Percentage == 0).ToList();
            // Lines without a VatRate are excluded here, since a null percentage does not equal 0.
            vat201.ZeroRatedSales = zeroRatedSales.Sum(l => l.Debit > 0 ? -l.Debit : l.Credit);
            // Exempt sales are always reported as zero.
            vat201.ExemptSales = 0; 

            // 3. Purchases (Control Code 04/05)
            var inputVatLines = lines.Where(l => l.Account != null && 
                (l.Account.AccountNumber == "2151" || l.Account.AccountName.Contains("VAT Input") || l.Account.AccountName.Contains("Input Tax"))).ToList();

            // Input VAT mirrors the output logic with debit minus credit, since input tax
            // accumulates as debits.
            if (inputVatLines.Any())
            {
                vat201.OtherGoodsVat = inputVatLines.Sum(l => l.Debit - l.Credit);
                vat201.OtherGoodsPurchases = inputVatLines.Sum(l => 
                    (l.Debit - l.Credit) != 0 ? Math.Round((l.Debit - l.Credit) / 0.15m, 2) : 0
                );
            }
            else
            {
                // Fallback to old logic
                var purchases = lines.Where(l => l.Account != null && (l.Account.CategoryId == AccountCategory.Expense || (l.Account.CategoryId == AccountCategory.CostOfSales || l.Account.AccountNumber.StartsWith("5") || l.Account.AccountNumber.StartsWith("6"))) && l.VatAmount != 0).ToList();
                // The sign follows the net direction of the line, so a credit-heavy line such as a
                // return reduces claimable VAT.
                vat201.OtherGoodsVat = purchases.Sum(l => (l.Debit - l.Credit < 0 ? -1 : 1) * Math.Abs(l.VatAmount));
                vat201.OtherGoodsPurchases = purchases.Sum(l => l.Debit - l.Credit);
            }

            // Calculations
            vat201.TotalOutputTax = vat201.StandardRateVat;
            // CapitalGoodsVat is never assigned in this method, so only its initial value
            // contributes.
            vat201.TotalInputTax = vat201.CapitalGoodsVat + vat201.OtherGoodsVat;
            // For example, output 1500 minus input 900 gives 600.
            vat201.NetVatPayable = vat201.TotalOutputTax - vat201.TotalInputTax;

            return vat201;
        }
        /// <summary>
        /// Returns the debit-minus-credit movement on one account within the period, inclusive of
        /// both dates; if several accounts share the number, only the first found is used.
        /// </summary>
        private async Task<decimal> GetAccountMovementAsync(string accountNumber, Guid periodId)
        {
            var p = await _context.FinancialPeriods.FirstOrDefaultAsync(x => x.FinancialPeriodId == periodId);
            if (p == null) return 0;
            var act = await _context.ChartOfAccounts.FirstOrDefaultAsync(x => x.AccountNumber == accountNumber);
            if (act == null) return 0;
            return await _context.JournalLines.Include(j => j.Journal).Where(j => j.AccountId == act.AccountId && j.Journal.IsPosted && j.Journal.JournalDate >= p.StartDate && j.Journal.JournalDate <= p.EndDate).SumAsync(j => j.Debit - j.Credit);
        }
        /// <summary>
        /// Same as the account movement but summed across every account in the category.
        /// </summary>
        private async Task<decimal> GetCategoryMovementAsync(int categoryId, Guid periodId)
        {
            var p = await _context.FinancialPeriods.FirstOrDefaultAsync(x => x.FinancialPeriodId == periodId);
            if (p == null) return 0;
            return await _context.JournalLines.Include(j => j.Journal).Include(j => j.Account).ThenInclude(a => a.Category).Where(j => j.Account.CategoryId == categoryId && j.Journal.IsPosted && j.Journal.JournalDate >= p.StartDate && j.Journal.JournalDate <= p.EndDate).SumAsync(j => j.Debit - j.Credit);
        }
        /// <summary>
        /// With priorToPeriod it sums all posted lines dated before the period start, giving an
        /// opening balance; otherwise it returns the movement within the period.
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

            // The exclusion is by name text, so accounts with a null name are dropped too.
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

        /// <summary>
        /// Results are ordered by GRN date ascending, with a missing supplier shown as "Unknown"
        /// and a missing reference as an empty string.
        /// </summary>
        public async Task<List<GrnAccrualRow>> GetGrnAccrualsAsync()
        {
            // A GRN is considered accrued (open) if its status is "Open" or "Posted" and 
            // there is no corresponding PI that links to it via SourceDocumentId
            var grns = await _context.SupplierTransactions
                .Include(t => t.Supplier)
                .Where(t => t.DocumentType == PurchaseDocumentType.SupplierGRN &&
                            (t.Status == PurchaseDocumentStatus.Open || t.Status == PurchaseDocumentStatus.Posted))
                .ToListAsync();

            // Only non-void invoices count, so voiding an invoice makes its GRN show as accrued
            // again.
            var invoicedGrnIds = await _context.SupplierTransactions
                .Where(t => t.SourceDocumentId != null && t.DocumentType == PurchaseDocumentType.SupplierInvoice && t.Status != PurchaseDocumentStatus.Void)
                .Select(t => t.SourceDocumentId!.Value)
                .ToListAsync();

            // The match against invoiced ids runs in memory after both lists are loaded.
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
