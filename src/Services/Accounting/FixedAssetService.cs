/*
 * Works out fixed-asset depreciation, finance repayment schedules and the general-ledger journals
 * that go with them, reading and writing through an EF Core company context.
 * PreviewCalculationsAsync builds the figures and proposed journals as DTOs without saving
 * anything. CreateAssetAsync and UpdateAssetWithConfirmationAsync store the asset and its
 * financing rows first and only then call PostAssetLedgerEntriesAsync, because posting reads the
 * saved schedule and the asset number. The current period is the one holding today's UTC date, and
 * an asset bought before its financial year's start is booked as an opening balance with prior
 * depreciation instead of as a purchase. Journal references built from OPN-, REG- or DEP- plus the
 * asset number, together with FixedAssetDepreciation rows, tie each asset to its ledger entries;
 * updates use them to find and remove old postings, and the periodic run uses the rows to avoid
 * charging a period twice.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// The only state is the injected context. Every method reads and writes through _context, and
    /// most methods that write call SaveChangesAsync themselves, some of them several times in one
    /// call. Journals, depreciation rows and schedule rows are therefore stored in stages, not in
    /// one batch.
    /// </summary>
    public class FixedAssetService
    {
        private readonly CompanyDbContext _context;
        public FixedAssetService(CompanyDbContext context) { _context = context; }

        // ======================================================================
        // MULTIPLE DEPRECIATION ROW DETAILS (ELAPSED LOGGING & MATHEMATICAL ENGINE)
        // ======================================================================
        public async Task<FixedAssetCalculationPreviewDto> PreviewCalculationsAsync(FixedAsset asset)
        {
            // Returns the numbers and journals that saving this asset would produce, without
            // adding or saving anything. It follows the same steps as PostAssetLedgerEntriesAsync,
            // so a change to the posting rules needs the same change here. It differs in a few
            // ways: it works on the unsaved asset, works out VAT from VatRateId itself, reads
            // financing from a freshly calculated schedule, and falls back to fixed account
            // numbers and names wherever a category or account is missing.
            var preview = new FixedAssetCalculationPreviewDto();
            var category = await _context.FixedAssetCategories
                .Include(c => c.AssetCostAccount)
                .Include(c => c.AccumulatedDepreciationAccount)
                .Include(c => c.DepreciationExpenseAccount)
                .FirstOrDefaultAsync(c => c.AssetCategoryId == asset.AssetCategoryId);

            // The category supplies the depreciation method, both rates and the three ledger
            // accounts, so nothing can be calculated without it and a plain Exception is thrown.
            if (category == null) throw new Exception("Selected asset category not found.");

            // VAT Deduction
            decimal vatAmount = 0;
            if (asset.VatRateId.HasValue)
            {
                var vatRate = await _context.VatRates.FindAsync(asset.VatRateId.Value);
                if (vatRate != null)
                {
                    // The percentage is treated as VAT already included in PurchasePrice, so the
                    // tax share is p/(100+p) of the price. A price of 11500 at 15 gives 11500 × 15
                    // / 115 = 1500.00, which leaves a cost basis of 10000. With no VatRateId, or
                    // an id that finds no rate, VAT stays 0 and the whole price is capitalised.
                    vatAmount = Math.Round(asset.PurchasePrice * (vatRate.Percentage / (100m + vatRate.Percentage)), 2);
                }
            }
            var costBasis = asset.PurchasePrice - vatAmount;
            preview.PurchasePrice = asset.PurchasePrice;
            preview.VatAmount = vatAmount;
            preview.CostBasis = costBasis;
            preview.ResidualValue = asset.ResidualValue;
            preview.DepreciationMethodName = category.DepreciationMethod.ToString();
            preview.AnnualDepreciationRate = category.DepreciationRate;

            // Depreciable amount calculation
            var financeableAmount = Math.Max(0, costBasis - (asset.ResidualValue));
            // The category rate is an annual percentage, so 20 becomes 0.20 / 12 ≈ 0.016667 per
            // month. With a cost of 10000 and a residual of 1000, the depreciable 9000 gives a
            // straight-line charge of 150.00 after rounding. Math.Max above keeps the depreciable
            // amount at zero when the residual is larger than the cost.
            var monthlyDeprRate = (category.DepreciationRate / 100) / 12;
            var standardMonthlyDepr = Math.Round(financeableAmount * monthlyDeprRate, 2);
            preview.MonthlyDepreciationAmount = standardMonthlyDepr;

            // Retrieve system calendar periods
            var today = DateTime.UtcNow.Date;
            // Every period in the system is loaded in start-date order. The first one serves as
            // the earliest period and the last one as the fallback current period.
            var allPeriods = await _context.FinancialPeriods
                .Include(p => p.FinancialYear)
                .OrderBy(p => p.StartDate)
                .ToListAsync();

            if (!allPeriods.Any()) throw new Exception("No financial periods found in the system.");

            // A period counts as current when today's UTC date falls on or between its start and
            // end dates. If no period covers today, for example because the calendar has run out,
            // the latest period is used instead.
            var currentPeriod = allPeriods.FirstOrDefault(p => today >= p.StartDate && today <= p.EndDate) ?? allPeriods.Last();
            var earliestPeriod = allPeriods.First();
            // fyStart is the start of the financial year that owns the current period. If that
            // navigation is null, the earliest period's start is used. fyStart separates
            // opening-balance assets from ordinary purchases.
            var fyStart = currentPeriod.FinancialYear?.StartDate ?? earliestPeriod.StartDate;

            preview.FinancialYearStartDate = fyStart;

            // Determine if historical
            var isHistorical = asset.PurchaseDate < fyStart;
            // The comparison is strict. An asset bought exactly on fyStart is therefore handled as
            // a purchase inside the year, with a registration journal and no prior depreciation.
            preview.IsHistoricalAsset = isHistorical;

            // Schedule amortization
            var amortizationList = CalculateAmortizationSchedule(asset);
            // A due date on or before fyStart counts as before the year. This uses the same
            // inclusive bound as the outstanding-balance lookup further down, so the rows flagged
            // here are the ones that lookup can pick.
            foreach (var item in amortizationList)
            {
                item.IsBeforeFyStart = item.DueDate <= fyStart;
            }
            preview.AmortizationSchedule = amortizationList;

            // Normalized & Backwards-Compatible Asset-level finance properties
            preview.FirstPaymentDate = asset.FirstPaymentDate;
            preview.MonthlyServiceFee = asset.MonthlyServiceFee;
            preview.MonthlyRepaymentAmount = asset.MonthlyRepaymentAmount;

            if (amortizationList.Any())
            {
                // The financed principal uses the VAT-inclusive price less the deposit, as
                // CalculateAmortizationSchedule does. The headline repayment is taken from the
                // first instalment that is not a skip month, or from the first instalment when
                // every one is a skip. Total interest adds up every row's interest portion.
                preview.FinancingPrincipal = asset.PurchasePrice - (asset.DepositAmount ?? 0);
                preview.FinancingMonthlyRepayment = amortizationList.FirstOrDefault(s => !s.IsSkipPayment)?.TotalPayment ?? amortizationList.First().TotalPayment;
                preview.FinancingTotalInterest = amortizationList.Sum(s => s.InterestPortion);
            }

            var deprSchedule = new List<DepreciationScheduleItemDto>();
            decimal accumulatedDepr = 0;
            // Book value starts at the cost net of VAT and is reduced month by month. In the
            // historical branch the prior-year loop and the elapsed-period loop share it, so the
            // second loop carries on from where the first stopped.
            decimal currentBookVal = costBasis;

            // Resolve financing models
            ChartOfAccount liabilityAcc = null;
            // The liability and bank accounts are looked up only to put numbers and names on the
            // proposed lines. A missing id or a failed lookup leaves them null, and the fallback
            // text is shown instead.
            if (asset.LiabilityAccountId.HasValue)
                liabilityAcc = await _context.ChartOfAccounts.FindAsync(asset.LiabilityAccountId.Value);

            ChartOfAccount bankAcc = null;
            if (asset.BankAccountId.HasValue)
                bankAcc = await _context.ChartOfAccounts.FindAsync(asset.BankAccountId.Value);

            // The VAT account is the one numbered 2151, or 2150 if 2151 is absent. If neither
            // exists, the VAT line still shows 2151 with a generic name.
            var vatAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2151")
                      ?? await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2150");

            // Unlike posting, the preview never creates the 3999 equity account. It only reads it
            // and falls back to fixed text.
            var equityAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "3999");

            // =========================================================================
            // ELAPSED HISTORICAL LOGGING (If the asset's PurchaseDate is before FY Start)
            // =========================================================================
            if (isHistorical)
            {
                // Counts whole calendar months from the purchase month up to the fyStart month,
                // ignoring the day of the month. A purchase in month 11 of one year with fyStart
                // in month 3 two years later gives (2 × 12) + 3 − 11 = 16. A purchase earlier in
                // the same month as fyStart gives 0, so no prior rows are produced.
                int priorMonths = ((fyStart.Year - asset.PurchaseDate.Year) * 12) + fyStart.Month - asset.PurchaseDate.Month;
                preview.PriorFinancialYearMonths = priorMonths;

                decimal priorDepr = 0m;
                for (int i = 0; i < priorMonths; i++)
                {
                    // Row labels count forward from the purchase date. The first prior row is
                    // therefore the purchase month itself, not the month after it.
                    var monthDate = asset.PurchaseDate.AddMonths(i);
                    // Depreciation stops once book value reaches the residual. If that happens,
                    // the loop ends early and fewer rows are produced than priorMonths.
                    if (currentBookVal <= asset.ResidualValue) break;

                    decimal amt = 0m;
                    // Straight-line charges the same rounded amount every month. Any other method
                    // is charged as reducing balance here: the current book value times the
                    // monthly rate, so 10000 at 20% gives 166.67 in the first month and less after
                    // that.
                    if (category.DepreciationMethod == DepreciationMethod.StraightLine)
                    {
                        amt = standardMonthlyDepr;
                    }
                    else
                    {
                        amt = Math.Round(currentBookVal * monthlyDeprRate, 2);
                    }

                    // The last charge is trimmed so book value lands exactly on the residual. For
                    // example, a book value of 1100, a charge of 150 and a residual of 1000 would
                    // give 950, so the charge becomes 100. On the next pass book value equals the
                    // residual and the loop stops.
                    if (currentBookVal - amt < asset.ResidualValue)
                    {
                        amt = currentBookVal - asset.ResidualValue;
                    }

                    priorDepr += amt;
                    currentBookVal -= amt;

                    // MonthIndex starts at 1. The elapsed-period rows added later continue the
                    // same numbering from priorMonths.
                    deprSchedule.Add(new DepreciationScheduleItemDto
                    {
                        MonthIndex = i + 1,
                        MonthDate = monthDate,
                        PeriodName = $"Prior FY ({monthDate:MM/yyyy})",
                        Amount = amt,
                        IsPriorFinancialYear = true,
                        IsCurrentFinancialYearElapsed = false,
                        BookValueAfter = currentBookVal
                    });
                }

                preview.PriorFinancialYearDepreciation = priorDepr;
                accumulatedDepr += priorDepr;

                // 2. Calculate Finance Principal Balance at Start of FY
                decimal outstandingBalanceAtFyStart = 0m;
                if (amortizationList.Any())
                {
                    // The outstanding loan at fyStart is the closing balance of the
                    // highest-numbered instalment due on or before that date. When no instalment
                    // has fallen due yet but a finance term exists, the whole financed amount,
                    // price less deposit, is still owed.
                    var scheduleAtFyStart = amortizationList
                        .Where(s => s.DueDate <= fyStart)
                        .OrderByDescending(s => s.PaymentNumber)
                        .FirstOrDefault();
                    
                    if (scheduleAtFyStart != null)
                    {
                        outstandingBalanceAtFyStart = scheduleAtFyStart.ClosingBalance;
                    }
                    else if (asset.FinancePeriodMonths > 0)
                    {
                        outstandingBalanceAtFyStart = asset.PurchasePrice - (asset.DepositAmount ?? 0m);
                    }
                }

                preview.OutstandingLoanBalanceAtFyStart = outstandingBalanceAtFyStart;

                // 3. Opening Balance Equity
                decimal openingEquity = costBasis - priorDepr - outstandingBalanceAtFyStart;
                // The equity figure is whatever is needed to balance the journal once cost, prior
                // depreciation and the loan are booked. With a cost of 10000, prior depreciation
                // of 2400 and a loan of 4000, equity is 3600, and the credits 2400 + 4000 + 3600
                // equal the 10000 debit.
                preview.OpeningBalanceEquity = openingEquity;

                // 4. Create Opening Balance Proposed Journal DTO
                var openingReference = string.IsNullOrEmpty(asset.AssetNumber) ? "OPN-PREVIEW" : $"OPN-{asset.AssetNumber}";
                // A new asset has no number until it is saved, so the preview uses a placeholder
                // reference. The journal is dated fyStart but labelled with the earliest period in
                // the system, as posting does.
                var openingJournalDto = new ProposedJournalDto
                {
                    Reference = openingReference,
                    JournalDate = fyStart,
                    Description = $"Opening Balance - Capital Asset - {asset.AssetName}",
                    PeriodName = earliestPeriod.PeriodName
                };

                openingJournalDto.Lines.Add(new ProposedJournalLineDto
                {
                    AccountNumber = category.AssetCostAccount?.AccountNumber ?? "1300",
                    AccountName = category.AssetCostAccount?.AccountName ?? "Asset Cost",
                    Debit = costBasis,
                    Credit = 0m,
                    Narration = $"Asset Cost Opening Balance: {asset.AssetName}"
                });

                // A prior-depreciation line appears only when some depreciation was charged. A
                // purchase in the fyStart month, or an asset already at its residual, adds no
                // line.
                if (priorDepr > 0)
                {
                    openingJournalDto.Lines.Add(new ProposedJournalLineDto
                    {
                        AccountNumber = category.AccumulatedDepreciationAccount?.AccountNumber ?? "1310",
                        AccountName = category.AccumulatedDepreciationAccount?.AccountName ?? "Accumulated Depreciation",
                        Debit = 0m,
                        Credit = priorDepr,
                        Narration = $"Prior Accumulated Depreciation: {asset.AssetName}"
                    });
                }

                // A loan line needs both a positive balance and a chosen liability account. With
                // no LiabilityAccountId the balance is still subtracted inside openingEquity but
                // gets no line of its own.
                if (outstandingBalanceAtFyStart > 0 && asset.LiabilityAccountId.HasValue)
                {
                    openingJournalDto.Lines.Add(new ProposedJournalLineDto
                    {
                        AccountNumber = liabilityAcc?.AccountNumber ?? "2300",
                        AccountName = liabilityAcc?.AccountName ?? "Finance Liability",
                        Debit = 0m,
                        Credit = outstandingBalanceAtFyStart,
                        Narration = $"Outstanding Loan Liability at FY Start: {asset.AssetName}"
                    });
                }

                // A positive equity figure is credited and a negative one is debited as its
                // absolute value. With a cost of 10000, prior depreciation of 2000 and a loan of
                // 9000, equity is −1000 and becomes a 1000 debit. Exactly zero adds no line.
                if (openingEquity > 0)
                {
                    openingJournalDto.Lines.Add(new ProposedJournalLineDto
                    {
                        AccountNumber = equityAcc?.AccountNumber ?? "3999",
                        AccountName = equityAcc?.AccountName ?? "Opening Balance Equity",
                        Debit = 0m,
                        Credit = openingEquity,
                        Narration = "Offsetting Opening Balance Equity"
                    });
                }
                else if (openingEquity < 0)
                {
                    openingJournalDto.Lines.Add(new ProposedJournalLineDto
                    {
                        AccountNumber = equityAcc?.AccountNumber ?? "3999",
                        AccountName = equityAcc?.AccountName ?? "Opening Balance Equity",
                        Debit = Math.Abs(openingEquity),
                        Credit = 0m,
                        Narration = "Offsetting Opening Balance Equity"
                    });
                }

                // The totals are summed from whichever lines were actually added, so they show the
                // real balance of the proposed journal.
                openingJournalDto.TotalDebit = openingJournalDto.Lines.Sum(l => l.Debit);
                openingJournalDto.TotalCredit = openingJournalDto.Lines.Sum(l => l.Credit);
                preview.ProposedOpeningJournal = openingJournalDto;

                // 5. Monthly Depreciation Journals FY Start to Now
                var elapsedPeriodsInFY = allPeriods
                    .Where(p => p.StartDate >= fyStart && p.EndDate < currentPeriod.StartDate)
                    .OrderBy(p => p.StartDate)
                    .ToList();

                // Uses periods that start on or after fyStart and end before the current period
                // begins. The current period itself gets no proposed journal. The count is the
                // number of periods found and can be larger than the rows added if the residual
                // stops the loop early.
                preview.CurrentFinancialYearElapsedMonths = elapsedPeriodsInFY.Count;

                decimal elapsedDepr = 0m;
                int runningIdx = priorMonths;

                foreach (var period in elapsedPeriodsInFY)
                {
                    if (currentBookVal <= asset.ResidualValue) break;

                    decimal amt = 0m;
                    if (category.DepreciationMethod == DepreciationMethod.StraightLine)
                    {
                        amt = standardMonthlyDepr;
                    }
                    else
                    {
                        amt = Math.Round(currentBookVal * monthlyDeprRate, 2);
                    }

                    if (currentBookVal - amt < asset.ResidualValue)
                    {
                        amt = currentBookVal - asset.ResidualValue;
                    }

                    elapsedDepr += amt;
                    currentBookVal -= amt;
                    runningIdx++;

                    deprSchedule.Add(new DepreciationScheduleItemDto
                    {
                        MonthIndex = runningIdx,
                        MonthDate = period.EndDate,
                        PeriodName = period.PeriodName,
                        Amount = amt,
                        IsPriorFinancialYear = false,
                        IsCurrentFinancialYearElapsed = true,
                        BookValueAfter = currentBookVal
                    });

                    // The reference is DEP-, the asset number, then the period end as two-digit
                    // month and two-digit year. This is the same pattern posting and the
                    // depreciation run use, and the one CleanUpAssetJournalsAsync searches for.
                    var monthlyReference = string.IsNullOrEmpty(asset.AssetNumber) ? $"DEP-PREVIEW-{period.EndDate:MMyy}" : $"DEP-{asset.AssetNumber}-{period.EndDate:MMyy}";
                    var monthlyJournalDto = new ProposedJournalDto
                    {
                        Reference = monthlyReference,
                        JournalDate = period.EndDate,
                        Description = $"Monthly Depreciation - {asset.AssetName}",
                        PeriodName = period.PeriodName
                    };

                    monthlyJournalDto.Lines.Add(new ProposedJournalLineDto
                    {
                        AccountNumber = category.DepreciationExpenseAccount?.AccountNumber ?? "6200",
                        AccountName = category.DepreciationExpenseAccount?.AccountName ?? "Depreciation Expense",
                        Debit = amt,
                        Credit = 0m,
                        Narration = $"Depreciation for {period.PeriodName}"
                    });

                    monthlyJournalDto.Lines.Add(new ProposedJournalLineDto
                    {
                        AccountNumber = category.AccumulatedDepreciationAccount?.AccountNumber ?? "1310",
                        AccountName = category.AccumulatedDepreciationAccount?.AccountName ?? "Accumulated Depreciation",
                        Debit = 0m,
                        Credit = amt,
                        Narration = $"Depreciation for {period.PeriodName}"
                    });

                    // Each monthly journal has exactly one debit and one matching credit of amt,
                    // so both totals equal amt and are set directly instead of summed.
                    monthlyJournalDto.TotalDebit = amt;
                    monthlyJournalDto.TotalCredit = amt;
                    preview.ProposedMonthlyDepreciationJournals.Add(monthlyJournalDto);
                }

                preview.CurrentFinancialYearElapsedDepreciation = elapsedDepr;
                accumulatedDepr += elapsedDepr;
            }
            else
            {
                // Standard asset purchased inside the active company year (Registration Journal)
                var purchasePeriod = allPeriods.FirstOrDefault(p => asset.PurchaseDate >= p.StartDate && asset.PurchaseDate <= p.EndDate) ?? currentPeriod;

                // The purchase is booked in the period that contains the purchase date. If no
                // period covers it, the current period is used. The REG placeholder works like
                // OPN-PREVIEW above.
                var regReference = string.IsNullOrEmpty(asset.AssetNumber) ? "REG-PREVIEW" : $"REG-{asset.AssetNumber}";
                var regDto = new ProposedJournalDto
                {
                    Reference = regReference,
                    JournalDate = asset.PurchaseDate,
                    Description = $"Registration of Capital Asset - {asset.AssetName}",
                    PeriodName = purchasePeriod.PeriodName
                };

                // Only the VAT-exclusive cost is capitalised. The VAT part of the price gets its
                // own debit just below.
                regDto.Lines.Add(new ProposedJournalLineDto
                {
                    AccountNumber = category.AssetCostAccount?.AccountNumber ?? "1300",
                    AccountName = category.AssetCostAccount?.AccountName ?? "Asset Cost",
                    Debit = costBasis,
                    Credit = 0m,
                    Narration = $"Asset Acquisition: {asset.AssetName}"
                });

                if (vatAmount > 0)
                {
                    regDto.Lines.Add(new ProposedJournalLineDto
                    {
                        AccountNumber = vatAcc?.AccountNumber ?? "2151",
                        AccountName = vatAcc?.AccountName ?? "VAT Control Account",
                        Debit = vatAmount,
                        Credit = 0m,
                        Narration = $"Input VAT on Acquisition: {asset.AssetName}"
                    });
                }

                // The preview shows a deposit line whenever a deposit is entered, falling back to
                // account 1000 if no bank account is chosen. Posting adds this line only when
                // BankAccountId is set.
                if (asset.DepositAmount.HasValue && asset.DepositAmount.Value > 0)
                {
                    regDto.Lines.Add(new ProposedJournalLineDto
                    {
                        AccountNumber = bankAcc?.AccountNumber ?? "1000",
                        AccountName = bankAcc?.AccountName ?? "Bank Account",
                        Debit = 0m,
                        Credit = asset.DepositAmount.Value,
                        Narration = $"Deposit Paid: {asset.AssetName}"
                    });
                }

                // The remainder is the VAT-inclusive price less the deposit, so the credits match
                // the cost and VAT debits. A price of 11500 with VAT of 1500 and a deposit of 2000
                // gives debits of 10000 + 1500 and credits of 2000 + 9500.
                var remainingBal = asset.PurchasePrice - (asset.DepositAmount ?? 0m);
                if (remainingBal > 0)
                {
                    // A finance liability takes priority over the bank. When neither account is
                    // set, the remainder gets no credit line at all.
                    if (asset.LiabilityAccountId.HasValue)
                    {
                        regDto.Lines.Add(new ProposedJournalLineDto
                        {
                            AccountNumber = liabilityAcc?.AccountNumber ?? "2300",
                            AccountName = liabilityAcc?.AccountName ?? "Finance Liability",
                            Debit = 0m,
                            Credit = remainingBal,
                            Narration = $"Finance Liability: {asset.AssetName}"
                        });
                    }
                    else if (asset.BankAccountId.HasValue)
                    {
                        regDto.Lines.Add(new ProposedJournalLineDto
                        {
                            AccountNumber = bankAcc?.AccountNumber ?? "1000",
                            AccountName = bankAcc?.AccountName ?? "Bank Account",
                            Debit = 0m,
                            Credit = remainingBal,
                            Narration = $"Final Payment: {asset.AssetName}"
                        });
                    }
                }

                regDto.TotalDebit = regDto.Lines.Sum(l => l.Debit);
                regDto.TotalCredit = regDto.Lines.Sum(l => l.Credit);
                preview.ProposedOpeningJournal = regDto;

                // Elapsed months since purchaseDate
                var elapsedPeriodsInFY = allPeriods
                    .Where(p => p.EndDate >= asset.PurchaseDate && p.EndDate < currentPeriod.StartDate)
                    .OrderBy(p => p.StartDate)
                    .ToList();

                // Uses periods ending on or after the purchase date and before the current period
                // starts, so the purchase period itself is charged a full month. A purchase inside
                // period 4 while period 7 is current gives periods 4, 5 and 6. A purchase in the
                // current period gives none.
                preview.CurrentFinancialYearElapsedMonths = elapsedPeriodsInFY.Count;

                decimal elapsedDepr = 0m;
                // Numbering restarts at 1 because there are no prior-year rows in this branch.
                int runningIdx = 0;

                foreach (var period in elapsedPeriodsInFY)
                {
                    if (currentBookVal <= asset.ResidualValue) break;

                    decimal amt = 0m;
                    if (category.DepreciationMethod == DepreciationMethod.StraightLine)
                    {
                        amt = standardMonthlyDepr;
                    }
                    else
                    {
                        amt = Math.Round(currentBookVal * monthlyDeprRate, 2);
                    }

                    if (currentBookVal - amt < asset.ResidualValue)
                    {
                        amt = currentBookVal - asset.ResidualValue;
                    }

                    elapsedDepr += amt;
                    currentBookVal -= amt;
                    runningIdx++;

                    deprSchedule.Add(new DepreciationScheduleItemDto
                    {
                        MonthIndex = runningIdx,
                        MonthDate = period.EndDate,
                        PeriodName = period.PeriodName,
                        Amount = amt,
                        IsPriorFinancialYear = false,
                        IsCurrentFinancialYearElapsed = true,
                        BookValueAfter = currentBookVal
                    });

                    var monthlyReference = string.IsNullOrEmpty(asset.AssetNumber) ? $"DEP-PREVIEW-{period.EndDate:MMyy}" : $"DEP-{asset.AssetNumber}-{period.EndDate:MMyy}";
                    var monthlyJournalDto = new ProposedJournalDto
                    {
                        Reference = monthlyReference,
                        JournalDate = period.EndDate,
                        Description = $"Monthly Depreciation - {asset.AssetName}",
                        PeriodName = period.PeriodName
                    };

                    monthlyJournalDto.Lines.Add(new ProposedJournalLineDto
                    {
                        AccountNumber = category.DepreciationExpenseAccount?.AccountNumber ?? "6200",
                        AccountName = category.DepreciationExpenseAccount?.AccountName ?? "Depreciation Expense",
                        Debit = amt,
                        Credit = 0m,
                        Narration = $"Depreciation for {period.PeriodName}"
                    });

                    monthlyJournalDto.Lines.Add(new ProposedJournalLineDto
                    {
                        AccountNumber = category.AccumulatedDepreciationAccount?.AccountNumber ?? "1310",
                        AccountName = category.AccumulatedDepreciationAccount?.AccountName ?? "Accumulated Depreciation",
                        Debit = 0m,
                        Credit = amt,
                        Narration = $"Depreciation for {period.PeriodName}"
                    });

                    monthlyJournalDto.TotalDebit = amt;
                    monthlyJournalDto.TotalCredit = amt;
                    preview.ProposedMonthlyDepreciationJournals.Add(monthlyJournalDto);
                }

                preview.CurrentFinancialYearElapsedDepreciation = elapsedDepr;
                accumulatedDepr += elapsedDepr;
            }

            // Accumulated depreciation is prior plus elapsed. Net book value is floored at zero,
            // although the residual check in the loops already keeps book value at or above the
            // residual.
            preview.TotalAccumulatedDepreciation = accumulatedDepr;
            preview.AccountingNetBookValue = Math.Max(0, costBasis - accumulatedDepr);
            preview.DepreciationSchedule = deprSchedule;

            // ==========================================================================
            // TAX DIVERGENCE CALCULATIONS
            // ==========================================================================
            var taxCostBasisTotal = asset.TaxCostBasis ?? costBasis;
            preview.TaxCostBasis = taxCostBasisTotal;
            preview.TaxAnnualRate = category.TaxDepreciationRate;

            // Tax months are the prior-year month count plus the number of elapsed periods found.
            // In the purchase branch the prior count is never assigned here.
            int totalElapsedMonths = preview.PriorFinancialYearMonths + preview.CurrentFinancialYearElapsedMonths;
            // Tax depreciation is straight-line on the tax basis for the elapsed months, ignores
            // the residual, and is not capped by the book-value loops. A basis of 10000 at 25%
            // over 18 months gives 10000 × 0.25 × 18/12 = 3750.00. The net value below is floored
            // at zero.
            decimal taxAccumulated = Math.Round(taxCostBasisTotal * (category.TaxDepreciationRate / 100) * ((decimal)totalElapsedMonths / 12), 2);

            preview.TaxAccumulatedDepreciation = taxAccumulated;
            preview.TaxNetBookValue = Math.Max(0m, taxCostBasisTotal - taxAccumulated);

            return preview;
        }

        // ======================================================================
        // SAVE FIXED ASSET: GENERATES HISTORICAL OPENING BALANCES OR SINGLE REGISTRATION JOURNAL
        // ======================================================================
        public async Task<FixedAsset> CreateAssetAsync(FixedAsset asset)
        {
            // GENERATE UNIQUE ASSET NUMBER
            asset.AssetNumber = await GenerateAssetNumberAsync();

            // CALCULATE VAT AMOUNT ON SAVE
            if (asset.VatRateId.HasValue)
            {
                // VAT is stored on the asset at save time, and posting reads that stored amount
                // instead of the rate. If VatRateId is missing or finds no rate, the incoming
                // VatAmount is kept as it arrived.
                var vatRate = await _context.VatRates.FindAsync(asset.VatRateId.Value);
                if (vatRate != null)
                {
                    asset.VatAmount = Math.Round(asset.PurchasePrice * (vatRate.Percentage / (100m + vatRate.Percentage)), 2);
                }
            }

            // The order matters. The asset number is assigned first because posting builds its
            // references from it. The schedule is filled into asset.FinancingSchedules before
            // saving because posting reads those rows for the outstanding loan at fyStart.
            _context.FixedAssets.Add(asset);

            // Generate Amortization Schedule
            await GenerateInitialScheduleAsync(asset);

            // This one save stores the asset, its schedule rows and the incremented numbering
            // sequence together. The asset is therefore in the database before posting adds
            // journals and depreciation rows that carry its AssetId.
            await _context.SaveChangesAsync();

            // Post GL Opening Balance or Registration Journals
            await PostAssetLedgerEntriesAsync(asset);

            return asset;
        }

        // ======================================================================
        // EDIT FIXED ASSET
        // ======================================================================
        public async Task<FixedAsset> UpdateAssetWithConfirmationAsync(Guid assetId, FixedAsset updatedAsset)
        {
            // Rebuilds an asset's postings after an edit. It removes the asset's OPN, REG and DEP
            // journals, its depreciation rows and its whole financing schedule, copies the edited
            // fields, recalculates VAT and the schedule, saves, and then posts everything again as
            // if the asset were new. Paid flags on the old schedule rows are not carried over
            // because the rows are rebuilt from scratch.
            var asset = await _context.FixedAssets
                .Include(a => a.Depreciations)
                .Include(a => a.FinancingSchedules)
                .FirstOrDefaultAsync(a => a.AssetId == assetId);

            if (asset == null) throw new Exception("Asset not found.");

            // Clean previous opening balance/registration and depreciation journals for this asset
            await CleanUpAssetJournalsAsync(asset.AssetNumber);

            // Clear old depreciation records
            _context.FixedAssetDepreciations.RemoveRange(asset.Depreciations);
            // The navigation collection is cleared as well as the rows removed from the context.
            // GenerateInitialScheduleAsync and posting read the collections afterwards and must
            // not see the deleted entries.
            asset.Depreciations.Clear();

            // Clear old finance schedules
            _context.AssetFinancingSchedules.RemoveRange(asset.FinancingSchedules);
            asset.FinancingSchedules.Clear();

            // Map updated properties
            asset.AssetName = updatedAsset.AssetName;
            // Only these fields are copied. AssetNumber, Status and the disposal fields keep their
            // stored values, and the retained number lets the re-posted journals reuse the same
            // references. VatAmount is recalculated below instead of copied.
            asset.AssetCategoryId = updatedAsset.AssetCategoryId;
            asset.PurchasePrice = updatedAsset.PurchasePrice;
            asset.PurchaseDate = updatedAsset.PurchaseDate;
            asset.ResidualValue = updatedAsset.ResidualValue;
            asset.SerialNumber = updatedAsset.SerialNumber;
            asset.Location = updatedAsset.Location;
            asset.FinancePeriodMonths = updatedAsset.FinancePeriodMonths;
            asset.FirstPaymentDate = updatedAsset.FirstPaymentDate;
            asset.MonthlyServiceFee = updatedAsset.MonthlyServiceFee;
            asset.MonthlyRepaymentAmount = updatedAsset.MonthlyRepaymentAmount;
            asset.DepositAmount = updatedAsset.DepositAmount;
            asset.InterestRate = updatedAsset.InterestRate;
            asset.InterestRateType = updatedAsset.InterestRateType;
            asset.LiabilityAccountId = updatedAsset.LiabilityAccountId;
            asset.BankAccountId = updatedAsset.BankAccountId;
            asset.VatRateId = updatedAsset.VatRateId;
            asset.TaxCostBasis = updatedAsset.TaxCostBasis;
            asset.DefaultPaymentDay = updatedAsset.DefaultPaymentDay;
            asset.SkipPaymentMonths = updatedAsset.SkipPaymentMonths;

            // RECALCULATE VAT AMOUNT
            if (asset.VatRateId.HasValue)
            {
                var vatRate = await _context.VatRates.FindAsync(asset.VatRateId.Value);
                if (vatRate != null)
                {
                    asset.VatAmount = Math.Round(asset.PurchasePrice * (vatRate.Percentage / (100m + vatRate.Percentage)), 2);
                }
            }
            else
            {
                // Clearing the rate clears the stored VAT. A rate id that finds no rate leaves the
                // previous VatAmount in place.
                asset.VatAmount = 0;
            }

            // The schedule is regenerated and saved before re-posting, because
            // PostAssetLedgerEntriesAsync takes the outstanding loan at fyStart from the saved
            // schedule rows.
            await GenerateInitialScheduleAsync(asset);
            await _context.SaveChangesAsync();

            // Re-post ledger entries
            await PostAssetLedgerEntriesAsync(asset);

            return asset;
        }

        /// <summary>
        /// Removes every journal carrying this asset's opening, registration or monthly
        /// depreciation reference, including DEP journals made by RunDepreciationForPeriodAsync for
        /// a numbered asset. An empty number returns without touching anything. The trailing dash
        /// in the DEP prefix keeps one asset number from matching another that merely begins with
        /// it. The removal is saved at once, before the caller's other changes.
        /// </summary>
        private async Task CleanUpAssetJournalsAsync(string assetNumber)
        {
            if (string.IsNullOrEmpty(assetNumber)) return;

            // Query journal entries matching OPN-, REG-, or DEP-
            var journals = await _context.JournalEntries
                .Include(j => j.Lines)
                .Where(j => j.Reference == $"OPN-{assetNumber}" || 
                            j.Reference == $"REG-{assetNumber}" || 
                            j.Reference.StartsWith($"DEP-{assetNumber}-"))
                .ToListAsync();

            if (journals.Any())
            {
                _context.JournalEntries.RemoveRange(journals);
                await _context.SaveChangesAsync();
            }
        }

        // ======================================================================
        // LEDGER INTEGRATION (OPENING BALANCES + REGISTRATION + HISTORICAL DEPRECIATION)
        // ======================================================================
        private async Task PostAssetLedgerEntriesAsync(FixedAsset asset)
        {
            // Writes the real journals and depreciation rows for a saved asset and returns with
            // nothing posted when its category cannot be found. Periods, fyStart and the
            // historical test are worked out exactly as in the preview. Each journal is created
            // with IsPosted already true.
            var category = await _context.FixedAssetCategories.FindAsync(asset.AssetCategoryId);
            if (category == null) return;

            // Determine target fiscal context range
            var today = DateTime.UtcNow.Date;
            var allPeriods = await _context.FinancialPeriods
                .Include(p => p.FinancialYear)
                .OrderBy(p => p.StartDate)
                .ToListAsync();

            if (!allPeriods.Any()) throw new Exception("No financial periods found in the system.");

            var currentPeriod = allPeriods.FirstOrDefault(p => today >= p.StartDate && today <= p.EndDate) ?? allPeriods.Last();
            var earliestPeriod = allPeriods.First();
            var fyStart = currentPeriod.FinancialYear?.StartDate ?? earliestPeriod.StartDate;

            // Unlike the preview, cost basis comes from the VatAmount stored on the asset, not
            // from a rate lookup.
            decimal costBasis = asset.PurchasePrice - asset.VatAmount;
            var financeableAmount = Math.Max(0, costBasis - asset.ResidualValue);
            var monthlyDeprRate = (category.DepreciationRate / 100) / 12;
            var standardMonthlyDepr = Math.Round(financeableAmount * monthlyDeprRate, 2);

            bool isHistorical = asset.PurchaseDate < fyStart;

            if (isHistorical)
            {
                // 1. Opening Balance Journal at fyStart
                // Calculate total months elapsed from purchaseDate to fyStart
                int priorMonths = ((fyStart.Year - asset.PurchaseDate.Year) * 12) + fyStart.Month - asset.PurchaseDate.Month;
                decimal priorDepr = 0m;
                decimal currentBookVal = costBasis;

                // Uses the same month count and per-month rules as the preview's prior loop, but
                // keeps only the total, because the whole prior charge goes into one opening
                // journal.
                for (int i = 0; i < priorMonths; i++)
                {
                    if (currentBookVal <= asset.ResidualValue) break;

                    decimal amt = 0m;
                    if (category.DepreciationMethod == DepreciationMethod.StraightLine)
                    {
                        amt = standardMonthlyDepr;
                    }
                    else
                    {
                        amt = Math.Round(currentBookVal * monthlyDeprRate, 2);
                    }

                    if (currentBookVal - amt < asset.ResidualValue)
                    {
                        amt = currentBookVal - asset.ResidualValue;
                    }

                    priorDepr += amt;
                    currentBookVal -= amt;
                }

                // Record the prior depreciation in FixedAssetDepreciation, linked to the earliest period
                if (priorDepr > 0)
                {
                    // The prior depreciation is stored as one lump row in the earliest period,
                    // dated fyStart and with no journal of its own. CalculateMonthlyDepreciation
                    // adds up every row for the asset, so this lump lowers the book value used by
                    // later runs.
                    var priorDeprRecord = new FixedAssetDepreciation
                    {
                        AssetId = asset.AssetId,
                        FinancialPeriodId = earliestPeriod.FinancialPeriodId,
                        DepreciationDate = fyStart,
                        Amount = priorDepr,
                        PostedJournalId = null // No separate journal, goes into Opening Balance Journal
                    };
                    _context.FixedAssetDepreciations.Add(priorDeprRecord);
                }

                // 2. Calculate Outstanding Finance Liability at fyStart (Principal remaining)
                decimal outstandingBalanceAtFyStart = 0m;
                // Reads the persisted schedule rows, which the caller filled before saving. The
                // rule matches the preview: the closing balance of the last instalment due on or
                // before fyStart.
                var scheduleAtFyStart = asset.FinancingSchedules
                    .Where(s => s.DueDate <= fyStart)
                    .OrderByDescending(s => s.PaymentNumber)
                    .FirstOrDefault();

                if (scheduleAtFyStart != null)
                {
                    outstandingBalanceAtFyStart = scheduleAtFyStart.ClosingBalance;
                }
                else if (asset.FinancePeriodMonths.HasValue && asset.FinancePeriodMonths > 0)
                {
                    // The null check is explicit here, whereas the preview relies on a nullable
                    // comparison. Either way, a finance term with no instalment due yet means the
                    // whole financed amount is outstanding.
                    outstandingBalanceAtFyStart = asset.PurchasePrice - (asset.DepositAmount ?? 0m);
                }

                // 4. Opening Balance Equity
                decimal openingEquity = costBasis - priorDepr - outstandingBalanceAtFyStart;

                // 5. Create Opening Balance Journal (fyStart)
                var openingJournal = new JournalEntry
                {
                    JournalDate = fyStart,
                    Reference = $"OPN-{asset.AssetNumber}",
                    Description = $"Opening Balance - Capital Asset - {asset.AssetName}",
                    FinancialPeriodId = earliestPeriod.FinancialPeriodId,
                    IsPosted = true
                };

                // 1. Asset Cost (Net of VAT) - Debit
                openingJournal.Lines.Add(new JournalLine
                {
                    AccountId = category.AssetCostAccountId,
                    Debit = costBasis,
                    Credit = 0,
                    Narration = $"Asset Cost Opening Balance (Net of VAT): {asset.AssetName}"
                });

                // 2. Accumulated Depreciation (Prior) - Credit
                if (priorDepr > 0)
                {
                    // Accumulated depreciation and asset cost come from the category's account ids
                    // directly. Unlike the preview, there are no fallback numbers.
                    openingJournal.Lines.Add(new JournalLine
                    {
                        AccountId = category.AccumulatedDepreciationAccountId,
                        Debit = 0,
                        Credit = priorDepr,
                        Narration = $"Accumulated Depreciation Opening: {asset.AssetName}"
                    });
                }

                // 3. Outstanding Loan Liability - Credit
                if (asset.LiabilityAccountId.HasValue && outstandingBalanceAtFyStart > 0)
                {
                    // The loan is credited to the asset's own liability account, not to an account
                    // looked up by number.
                    openingJournal.Lines.Add(new JournalLine
                    {
                        AccountId = asset.LiabilityAccountId.Value,
                        Debit = 0,
                        Credit = outstandingBalanceAtFyStart,
                        Narration = $"Outstanding Finance Liability: {asset.AssetName}"
                    });
                }

                // Fetch Opening Balance Equity account (3999)
                var equityAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "3999");
                // If no account numbered 3999 exists, one is created as an active, non-group
                // equity account and saved at once, even when openingEquity will turn out to be
                // zero. Later assets then find it by number.
                if (equityAccount == null)
                {
                    equityAccount = new ChartOfAccount
                    {
                        AccountNumber = "3999",
                        AccountName = "Opening Balance Equity",
                        CategoryId = AccountCategory.Equity,
                        IsGroup = false,
                        IsActive = true
                    };
                    _context.ChartOfAccounts.Add(equityAccount);
                    await _context.SaveChangesAsync();
                }

                // 4. Equity - Debit or Credit
                if (openingEquity > 0)
                {
                    // Credit Equity to balance the Journal
                    openingJournal.Lines.Add(new JournalLine
                    {
                        AccountId = equityAccount.AccountId,
                        Debit = 0,
                        Credit = openingEquity,
                        Narration = "Offsetting Opening Balance Equity"
                    });
                }
                else if (openingEquity < 0)
                {
                    // Debit Equity
                    openingJournal.Lines.Add(new JournalLine
                    {
                        AccountId = equityAccount.AccountId,
                        Debit = Math.Abs(openingEquity),
                        Credit = 0,
                        Narration = "Offsetting Opening Balance Equity"
                    });
                }

                // The opening journal is saved before any monthly journal is built, so it is
                // stored even if a later step throws.
                _context.JournalEntries.Add(openingJournal);
                await _context.SaveChangesAsync();

                // 6. Depreciation FY Start to Now
                var elapsedPeriodsInFY = allPeriods
                    .Where(p => p.StartDate >= fyStart && p.EndDate < currentPeriod.StartDate)
                    .OrderBy(p => p.StartDate)
                    .ToList();

                // LastDepreciationDate starts at fyStart. If no elapsed period is charged, for
                // example because the current period is the first of the year, the asset records
                // fyStart as its last depreciation.
                DateTime? lastDepDate = fyStart;

                foreach (var period in elapsedPeriodsInFY)
                {
                    // currentBookVal carries on from the prior loop. An asset that already reached
                    // its residual before fyStart gets no monthly journals.
                    if (currentBookVal <= asset.ResidualValue) break;

                    decimal deprAmt = 0m;
                    if (category.DepreciationMethod == DepreciationMethod.StraightLine)
                    {
                        deprAmt = standardMonthlyDepr;
                    }
                    else
                    {
                        deprAmt = Math.Round(currentBookVal * monthlyDeprRate, 2);
                    }

                    if (currentBookVal - deprAmt < asset.ResidualValue)
                    {
                        deprAmt = currentBookVal - asset.ResidualValue;
                    }

                    currentBookVal -= deprAmt;

                    var depJournal = new JournalEntry
                    {
                        JournalDate = period.EndDate,
                        Reference = $"DEP-{asset.AssetNumber}-{period.EndDate:MMyy}",
                        Description = $"Monthly Depreciation - {asset.AssetName}",
                        FinancialPeriodId = period.FinancialPeriodId,
                        IsPosted = true
                    };

                    depJournal.Lines.Add(new JournalLine
                    {
                        AccountId = category.DepreciationExpenseAccountId,
                        Debit = deprAmt,
                        Credit = 0,
                        Narration = $"Depreciation for {period.PeriodName}"
                    });

                    depJournal.Lines.Add(new JournalLine
                    {
                        AccountId = category.AccumulatedDepreciationAccountId,
                        Debit = 0,
                        Credit = deprAmt,
                        Narration = $"Depreciation for {period.PeriodName}"
                    });

                    _context.JournalEntries.Add(depJournal);
                    // Each depreciation journal is saved on its own before the depreciation row
                    // below is built, so the row can carry this journal's JournalId.
                    await _context.SaveChangesAsync();

                    // One row per charged period links asset, period and journal.
                    // RunDepreciationForPeriodAsync checks for such a row to avoid charging the
                    // same period twice.
                    var deprRecord = new FixedAssetDepreciation
                    {
                        AssetId = asset.AssetId,
                        FinancialPeriodId = period.FinancialPeriodId,
                        DepreciationDate = period.EndDate,
                        Amount = deprAmt,
                        PostedJournalId = depJournal.JournalId
                    };
                    _context.FixedAssetDepreciations.Add(deprRecord);

                    lastDepDate = period.EndDate;
                }

                asset.LastDepreciationDate = lastDepDate;
                // The final save stores the last depreciation row, which was added after the last
                // journal save, together with LastDepreciationDate.
                await _context.SaveChangesAsync();
            }
            else
            {
                // Standard asset registered inside current year - create regular Registration Journal
                var purchasePeriod = allPeriods.FirstOrDefault(p => asset.PurchaseDate >= p.StartDate && asset.PurchaseDate <= p.EndDate) ?? currentPeriod;

                // The purchase is dated on the purchase date and booked in the period that
                // contains it, or in the current period when none does.
                var registrationJournal = new JournalEntry
                {
                    JournalDate = asset.PurchaseDate,
                    Reference = $"REG-{asset.AssetNumber}",
                    Description = $"Registration of Capital Asset - {asset.AssetName}",
                    FinancialPeriodId = purchasePeriod.FinancialPeriodId,
                    IsPosted = true
                };

                // Debit Asset Cost (Net of VAT)
                registrationJournal.Lines.Add(new JournalLine
                {
                    AccountId = category.AssetCostAccountId,
                    Debit = costBasis,
                    Credit = 0,
                    Narration = $"Asset Acquisition (Net of VAT): {asset.AssetName}"
                });

                // Debit VAT Input Account if VAT exists
                if (asset.VatAmount > 0)
                {
                    // VAT goes to account 2151, or 2150 if 2151 is absent. If neither exists, no
                    // VAT line is added, and the debits then total only the net cost.
                    var vatAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2151")
                                      ?? await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2150");
                    if (vatAccount != null)
                    {
                        registrationJournal.Lines.Add(new JournalLine
                        {
                            AccountId = vatAccount.AccountId,
                            Debit = asset.VatAmount,
                            Credit = 0,
                            Narration = $"Input VAT on Acquisition: {asset.AssetName}"
                        });
                    }
                }

                // Credit Deposit (Down Payment Payment)
                if (asset.DepositAmount.HasValue && asset.DepositAmount.Value > 0 && asset.BankAccountId.HasValue)
                {
                    // Here the deposit is credited only when a bank account is chosen. The preview
                    // shows the line without one.
                    registrationJournal.Lines.Add(new JournalLine
                    {
                        AccountId = asset.BankAccountId.Value,
                        Debit = 0,
                        Credit = asset.DepositAmount.Value,
                        Narration = $"Deposit Payment for {asset.AssetName}"
                    });
                }

                // Credit Balance (Finance Liability or immediate payment)
                var remainingTotal = asset.PurchasePrice - (asset.DepositAmount ?? 0m);
                // The remainder is the gross price less the deposit. It is credited to the
                // liability account if one is set, otherwise to the bank as a final payment. With
                // neither, it gets no line.
                if (remainingTotal > 0)
                {
                    if (asset.LiabilityAccountId.HasValue)
                    {
                        registrationJournal.Lines.Add(new JournalLine
                        {
                            AccountId = asset.LiabilityAccountId.Value,
                            Debit = 0,
                            Credit = remainingTotal,
                            Narration = $"Finance Liability for {asset.AssetName}"
                        });
                    }
                    else if (asset.BankAccountId.HasValue)
                    {
                        registrationJournal.Lines.Add(new JournalLine
                        {
                            AccountId = asset.BankAccountId.Value,
                            Debit = 0,
                            Credit = remainingTotal,
                            Narration = $"Final Payment for {asset.AssetName}"
                        });
                    }
                }

                _context.JournalEntries.Add(registrationJournal);
                await _context.SaveChangesAsync();

                // Generate monthly depreciation journals for elapsed months from purchaseDate up to current date
                var elapsedPeriodsInFY = allPeriods
                    .Where(p => p.EndDate >= asset.PurchaseDate && p.EndDate < currentPeriod.StartDate)
                    .OrderBy(p => p.StartDate)
                    .ToList();

                // Book value restarts at the net cost because there is no prior-year depreciation
                // in this branch.
                decimal currentBookVal = costBasis;
                // LastDepreciationDate falls back to the purchase date when no period before the
                // current one is charged.
                DateTime? lastDepDate = asset.PurchaseDate;

                foreach (var period in elapsedPeriodsInFY)
                {
                    // Uses the same stop, method and residual rules as the historical branch,
                    // applied to periods from the purchase period up to the one before the current
                    // period.
                    if (currentBookVal <= asset.ResidualValue) break;

                    decimal deprAmt = 0m;
                    if (category.DepreciationMethod == DepreciationMethod.StraightLine)
                    {
                        deprAmt = standardMonthlyDepr;
                    }
                    else
                    {
                        deprAmt = Math.Round(currentBookVal * monthlyDeprRate, 2);
                    }

                    if (currentBookVal - deprAmt < asset.ResidualValue)
                    {
                        deprAmt = currentBookVal - asset.ResidualValue;
                    }

                    currentBookVal -= deprAmt;

                    var depJournal = new JournalEntry
                    {
                        JournalDate = period.EndDate,
                        Reference = $"DEP-{asset.AssetNumber}-{period.EndDate:MMyy}",
                        Description = $"Monthly Depreciation - {asset.AssetName}",
                        FinancialPeriodId = period.FinancialPeriodId,
                        IsPosted = true
                    };

                    depJournal.Lines.Add(new JournalLine
                    {
                        AccountId = category.DepreciationExpenseAccountId,
                        Debit = deprAmt,
                        Credit = 0,
                        Narration = $"Depreciation for {period.PeriodName}"
                    });

                    depJournal.Lines.Add(new JournalLine
                    {
                        AccountId = category.AccumulatedDepreciationAccountId,
                        Debit = 0,
                        Credit = deprAmt,
                        Narration = $"Depreciation for {period.PeriodName}"
                    });

                    _context.JournalEntries.Add(depJournal);
                    // As in the historical branch, each journal is saved before its depreciation
                    // row is made so the row can hold JournalId.
                    await _context.SaveChangesAsync();

                    var deprRecord = new FixedAssetDepreciation
                    {
                        AssetId = asset.AssetId,
                        FinancialPeriodId = period.FinancialPeriodId,
                        DepreciationDate = period.EndDate,
                        Amount = deprAmt,
                        PostedJournalId = depJournal.JournalId
                    };
                    _context.FixedAssetDepreciations.Add(deprRecord);

                    lastDepDate = period.EndDate;
                }

                asset.LastDepreciationDate = lastDepDate;
                // This save stores the last depreciation row and the asset's LastDepreciationDate.
                await _context.SaveChangesAsync();
            }
        }

        // ======================================================================
        // AMORTIZATION CALCULATION
        // ======================================================================
        public List<AmortizationScheduleItemDto> CalculateAmortizationSchedule(FixedAsset asset)
        {
            // Builds a repayment schedule in memory without touching the database. The result is
            // ordered by PaymentNumber from 1 to the finance term. GenerateInitialScheduleAsync
            // turns it into saved rows, and the preview uses it directly.
            const int monthsInYear = 12;
            const int percentageDivisor = 100;
            var schedule = new List<AmortizationScheduleItemDto>();

            // An empty list means the asset is not financed. That covers a missing or non-positive
            // term, a missing rate, and, just below, a deposit that covers the whole price.
            if (!asset.FinancePeriodMonths.HasValue || asset.FinancePeriodMonths.Value <= 0 || !asset.InterestRate.HasValue)
                return schedule;

            var totalFinancing = asset.PurchasePrice - (asset.DepositAmount ?? 0m);
            if (totalFinancing <= 0) return schedule;

            // The annual percentage becomes a monthly fraction, so 12 becomes 0.01. Interest is
            // charged on the VAT-inclusive amount financed.
            var monthlyInterestRate = (asset.InterestRate.Value / percentageDivisor / monthsInYear);
            var n = asset.FinancePeriodMonths.Value;
            var monthlyServiceFee = asset.MonthlyServiceFee;

            // Parse skip months (e.g., "3,6,9")
            var skipMonths = new List<int>();
            if (!string.IsNullOrEmpty(asset.SkipPaymentMonths))
            {
                // Skip entries are calendar month numbers, not payment numbers. Blank or
                // non-numeric entries are dropped, and a listed month skips every due date that
                // falls in that month of any year.
                skipMonths = asset.SkipPaymentMonths.Split(',')
                    .Select(s => s.Trim())
                    .Where(s => int.TryParse(s, out _))
                    .Select(int.Parse)
                    .ToList();
            }

            var balance = totalFinancing;
            // Use FirstPaymentDate if specified, otherwise default to 1 month after purchase
            var firstDate = asset.FirstPaymentDate ?? asset.PurchaseDate.AddMonths(1);
            // The payment day comes from DefaultPaymentDay, then the first payment date's day,
            // then the purchase day. The first due date itself defaults to one month after
            // purchase.
            var paymentDay = asset.DefaultPaymentDay ?? asset.FirstPaymentDate?.Day ?? asset.PurchaseDate.Day;

            decimal fixedM = 0m;
            // Interest uses the stated monthly rate unless a fixed repayment is given. In that
            // case the branch below replaces it with the rate implied by that repayment.
            double actualM = (double)monthlyInterestRate;

            // A repayment larger than the service fee is taken as a fixed instalment. After the
            // fee is removed, every regular payment is that amount, and the method works out what
            // rate makes it repay the loan over the term.
            if (asset.MonthlyRepaymentAmount > monthlyServiceFee)
            {
                // The stored repayment includes the service fee, which is added back below.
                fixedM = asset.MonthlyRepaymentAmount - monthlyServiceFee;
                // Solve for interest rate using binary search
                double low = 0.0000001, high = 1.0;
                // This is a bisection between 0.0000001 and 1.0 per month, repeated 200 times. The
                // present value of n payments falls as the rate rises, so the search moves toward
                // the rate whose present value equals the financed amount. Paying 888.49 a month
                // on 10000 over 12 months converges to about 0.01.
                for (int i = 0; i < 200; i++)
                {
                    double mid = (low + high) / 2;
                    double pmt = (double)fixedM * (1 - Math.Pow(1 + mid, -n)) / mid;
                    // If the payments are worth more than the loan at the middle rate, the true
                    // rate is higher, so the lower bound moves up. Otherwise the upper bound moves
                    // down. When the repayments add up to less than the loan, the search ends at
                    // the lower bound.
                    if (pmt > (double)totalFinancing) low = mid;
                    else high = mid;
                }
                actualM = (low + high) / 2;
            }

            // Calculate pro-rated pre-interest and the fixed PMT used for every regular payment
            var daysFromPurchaseToFirstPayment = (firstDate - asset.PurchaseDate).TotalDays;
            const double daysInTypicalMonth = 30.416666666666668;
            var extraDays = Math.Max(0d, daysFromPurchaseToFirstPayment - daysInTypicalMonth);
            // Days beyond an average month between purchase and first payment earn simple daily
            // interest at the annual rate over 365. For 10000 at 12% with 45 days, the extra 14.58
            // days give about 47.95.
            var preInterest = (extraDays > 0 && asset.InterestRate.HasValue)
                ? Math.Round(totalFinancing * (asset.InterestRate.Value / 100m / 365m) * (decimal)extraDays, 2)
                : 0m;
            double FirstPMT = 0d;
            // Without a fixed repayment, the standard annuity payment is worked out once on the
            // principal plus pre-interest. 10000 at 0.01 over 12 months gives 888.49. A zero rate
            // splits the principal evenly over n.
            if (fixedM <= 0)
            {
                decimal adjustedPrincipal = totalFinancing + preInterest;
                var rate = (double)monthlyInterestRate;
                FirstPMT = rate > 0
                    ? (double)adjustedPrincipal * rate * Math.Pow(1 + rate, n) / (Math.Pow(1 + rate, n) - 1)
                    : (double)adjustedPrincipal / n;
            }

            for (int i = 1; i <= n; i++)
            {
                // Each due date is the first date moved forward by whole months, with its day
                // replaced by the payment day, so a short month does not move later dates.
                var currentDate = firstDate.AddMonths(i - 1);
                // Preserve payment day
                var year = currentDate.Year;
                var month = currentDate.Month;
                var day = paymentDay;
                var daysInMonth = DateTime.DaysInMonth(year, month);
                // A payment day past the end of a month is clamped to its last day. Day 31 becomes
                // 30 in a 30-day month and 28 in a 28-day February, and the original day is used
                // again the next month.
                if (day > daysInMonth) day = daysInMonth;
                var scheduledDate = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);

                var isSkip = skipMonths.Contains(month);

                // Interest is the opening balance times the monthly rate, rounded to cents, using
                // the implied rate when a fixed repayment was given.
                decimal interest = Math.Round(balance * (decimal)actualM, 2);
                decimal principal = 0m;
                decimal totalPayment = 0m;
                decimal closingBalance = 0m;

                // A skip month takes no payment and no fee, and its interest is added to the
                // balance. The payment amount is not recalculated afterwards, so the extra balance
                // is settled only by the final instalment's adjustment.
                if (isSkip)
                {
                    // Skip payment month: no principal or service fee, but interest continues to accrue
                    closingBalance = balance + interest; // Interest adds to balance
                }
                else
                {
                    var pmt = fixedM > 0 ? fixedM : Math.Round((decimal)FirstPMT, 2);
                    principal = pmt - interest;

                    // Last period or overpayment settles the remaining balance
                    if (i == n || principal > balance)
                    {
                        // On the final instalment, or when the payment would repay more than is
                        // owed, principal is set to the whole balance and the interest shown
                        // becomes the payment less that principal, so the total paid stays at pmt.
                        // A balance of 880.00 with a payment of 888.49 shows 8.49 interest.
                        principal = balance;
                        interest = pmt - principal;
                    }

                    // The service fee is added on top of each regular payment and is not part of
                    // the principal or interest split.
                    totalPayment = pmt + monthlyServiceFee;
                    closingBalance = Math.Max(0, balance - principal);
                }

                schedule.Add(new AmortizationScheduleItemDto
                {
                    PaymentNumber = i,
                    DueDate = scheduledDate,
                    OpeningBalance = balance,
                    InterestRate = asset.InterestRate,
                    InterestPortion = interest,
                    PrincipalPortion = principal,
                    ServiceFee = isSkip ? 0 : monthlyServiceFee,
                    TotalPayment = totalPayment,
                    ClosingBalance = closingBalance,
                    IsSkipPayment = isSkip
                });

                // Each row's closing balance becomes the next row's opening balance, so a skip
                // month's added interest carries forward.
                balance = closingBalance;
            }

            return schedule;
        }

        // ======================================================================
        // ENTERPRISE DEPRECIATION RUN
        // ======================================================================
        public async Task<DepreciationRunResultDto> RunDepreciationForPeriodAsync(Guid periodId)
        {
            // Posts one month's depreciation journal for every qualifying active asset in the
            // given period and returns counts and a message. Nothing runs for a missing period or
            // one closed in either the fixed-asset or the general-ledger sense.
            var period = await _context.FinancialPeriods.FindAsync(periodId);
            if (period == null) throw new Exception("Financial period not found.");
            
            // VALIDATE OVERALL ASSET MODULE CLOSED PERIOD STATUS
            if (period.IsFixedAssetsClosed || period.IsGlClosed)
            {
                throw new Exception("This financial period is CLOSED for system depreciation runs.");
            }

            // An asset qualifies if it is Active and bought on or before the period's end date.
            // The category is included because the method and the accounts come from it.
            var activeAssets = await _context.FixedAssets
                .Include(a => a.AssetCategory)
                .Where(a => a.Status == AssetStatus.Active && a.PurchaseDate <= period.EndDate)
                .ToListAsync();

            var result = new DepreciationRunResultDto
            {
                PeriodName = period.PeriodName
            };

            foreach (var asset in activeAssets)
            {
                // The label used in the result lists is the asset number followed by the name, or
                // just the name when no number is set.
                var assetLabel = !string.IsNullOrWhiteSpace(asset.AssetNumber)
                    ? $"{asset.AssetNumber} - {asset.AssetName}"
                    : asset.AssetName;

                // Assets with no category, or with an empty expense or accumulated-depreciation
                // account id, are left out silently and are not counted in either result list.
                if (asset.AssetCategory == null ||
                    asset.AssetCategory.DepreciationExpenseAccountId == Guid.Empty ||
                    asset.AssetCategory.AccumulatedDepreciationAccountId == Guid.Empty)
                {
                    continue; // skip assets without valid depreciation GL accounts
                }

                // DUPLICATE BILLING PREVENTION:
                // Check if depreciation has already been processed for THIS period!
                var existingDepreciation = await _context.FixedAssetDepreciations
                    .AnyAsync(d => d.AssetId == asset.AssetId && d.FinancialPeriodId == periodId);

                // Any depreciation row already linked to this asset and period, whether from an
                // earlier run or from posting at create or update time, marks the asset as done
                // for the period.
                if (existingDepreciation)
                {
                    result.AlreadyProcessedCount++;
                    result.AlreadyProcessedAssets.Add(assetLabel);
                    continue; // Prevent duplicates!
                }

                var amount = CalculateMonthlyDepreciation(asset, period);
                // A zero amount is skipped without being counted. This covers an asset already at
                // its residual and a method that CalculateMonthlyDepreciation does not handle.
                if (amount <= 0) continue;

                // An unnumbered asset gets the literal "ASSET" in its reference, so such journals
                // share one DEP pattern and are not matched by CleanUpAssetJournalsAsync.
                var assetRef = !string.IsNullOrWhiteSpace(asset.AssetNumber) ? asset.AssetNumber : "ASSET";

                var journal = new JournalEntry
                {
                    JournalDate = period.EndDate,
                    Reference = $"DEP-{assetRef}-{period.EndDate:MMyy}",
                    Description = $"Monthly Depreciation - {asset.AssetName}",
                    FinancialPeriodId = periodId,
                    IsPosted = true
                };

                journal.Lines.Add(new JournalLine
                {
                    AccountId = asset.AssetCategory.DepreciationExpenseAccountId,
                    Debit = amount,
                    Credit = 0,
                    Narration = $"Depreciation for {period.EndDate:MMMM yyyy}"
                });

                journal.Lines.Add(new JournalLine
                {
                    AccountId = asset.AssetCategory.AccumulatedDepreciationAccountId,
                    Debit = 0,
                    Credit = amount,
                    Narration = $"Depreciation for {period.EndDate:MMMM yyyy}"
                });

                _context.JournalEntries.Add(journal);
                // The journal is saved before the depreciation row is built, so the row can point
                // at its JournalId. That save also stores the previous asset's pending row.
                await _context.SaveChangesAsync();

                var record = new FixedAssetDepreciation
                {
                    AssetId = asset.AssetId,
                    FinancialPeriodId = periodId,
                    DepreciationDate = period.EndDate,
                    Amount = amount,
                    PostedJournalId = journal.JournalId
                };
                _context.FixedAssetDepreciations.Add(record);

                // LastDepreciationDate moves to the period end only for assets actually charged.
                asset.LastDepreciationDate = period.EndDate;
                result.ProcessedCount++;
                result.ProcessedAssets.Add(assetLabel);
            }

            // The final save stores the last asset's depreciation row and every
            // LastDepreciationDate change.
            await _context.SaveChangesAsync();

            result.Count = result.ProcessedCount;
            // The message reports posted assets first. It mentions already-processed assets only
            // when none were posted in this run, and otherwise reports that none qualified.
            if (result.ProcessedCount > 0)
            {
                result.Message = $"Depreciation run complete! Successfully posted GL journals for {result.ProcessedCount} active asset(s).";
            }
            else if (result.AlreadyProcessedCount > 0)
            {
                result.Message = $"All {result.AlreadyProcessedCount} active asset(s) have already been depreciated and posted for {period.PeriodName}. (Duplicate postings are prevented).";
            }
            else
            {
                result.Message = "No qualifying active assets found for " + period.PeriodName + ".";
            }

            return result;
        }

        /// <summary>
        /// Retires an active asset. It posts a single disposal journal that clears its cost and
        /// accumulated depreciation, records any bank proceeds, and books the difference as profit
        /// or loss. It then marks the asset Disposed with the date and proceeds and saves both
        /// together.
        /// </summary>
        public async Task DisposeAssetAsync(Guid assetId, DateTime date, decimal proceeds, Guid? bankAccountId)
        {
            var asset = await _context.FixedAssets
                .Include(a => a.AssetCategory)
                .Include(a => a.Depreciations)
                .FirstOrDefaultAsync(a => a.AssetId == assetId);

            if (asset == null) throw new Exception("Asset not found.");
            // Only Active assets can be disposed. A second call on the same asset throws instead
            // of posting again.
            if (asset.Status != AssetStatus.Active) throw new Exception("Asset is already disposed or scrapped.");

            // 1. Check if the financial period for this date is open
            var period = await _context.FinancialPeriods
                .FirstOrDefaultAsync(p => date >= p.StartDate && date <= p.EndDate);

            // The disposal date must fall inside a period, and that period must be open in both
            // the fixed-asset and the general-ledger sense.
            if (period == null) throw new Exception("No financial period found for the disposal date.");
            if (period.IsFixedAssetsClosed || period.IsGlClosed)
                throw new Exception("The financial period for this date is CLOSED for Fixed Asset or GL transactions.");

            // 2. Calculate Net Book Value
            var costBasis = asset.PurchasePrice - asset.VatAmount;
            var totalDepreciation = asset.Depreciations.Sum(d => d.Amount);
            // Net book value is the net cost less every depreciation row for the asset, including
            // the prior-year lump. Profit is proceeds minus that value, so a cost of 10000 with
            // 6000 depreciated and proceeds of 5000 gives 1000 profit.
            var netBookValue = costBasis - totalDepreciation;
            var profitLoss = proceeds - netBookValue;

            // 3. Post Disposal Journal Entry
            var journal = new JournalEntry
            {
                JournalDate = date,
                Reference = "DISP-" + asset.AssetNumber,
                Description = "Disposal of Asset - " + asset.AssetName,
                FinancialPeriodId = await GetPeriodIdForDateAsync(date),
                IsPosted = true
            };

            // Debit Accumulated Depreciation
            journal.Lines.Add(new JournalLine
            {
                AccountId = asset.AssetCategory.AccumulatedDepreciationAccountId,
                Debit = totalDepreciation,
                Credit = 0,
                Narration = "Clear Accumulated Depreciation"
            });

            // Credit Asset Account (Cost)
            journal.Lines.Add(new JournalLine
            {
                AccountId = asset.AssetCategory.AssetCostAccountId,
                Debit = 0,
                Credit = costBasis,
                Narration = "Clear Cost Price (Net of VAT)"
            });

            // Disposal Proceeds
            if (proceeds > 0 && bankAccountId.HasValue)
            {
                // Proceeds are debited to the bank only when they are positive and a bank account
                // is supplied.
                journal.Lines.Add(new JournalLine
                {
                    AccountId = bankAccountId.Value,
                    Debit = proceeds,
                    Credit = 0,
                    Narration = "Disposal Proceeds"
                });
            }

            // Balancing entry (Profit or Loss)
            var profitAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "6800");
            // Profit or loss goes to the account numbered 6800, or else to the first account in
            // the expense category.
            if (profitAccount == null)
            {
                profitAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.Category.CategoryId == AccountCategory.Expense);
            }

            // Profit is credited and loss is debited. In the example, debits of 6000 + 5000 meet
            // credits of 10000 + 1000. If no such account exists, or profit is exactly zero, no
            // balancing line is added.
            if (profitAccount != null)
            {
                if (profitLoss > 0)
                {
                    journal.Lines.Add(new JournalLine
                    {
                        AccountId = profitAccount.AccountId,
                        Debit = 0,
                        Credit = profitLoss,
                        Narration = "Profit on Disposal"
                    });
                }
                else if (profitLoss < 0)
                {
                    journal.Lines.Add(new JournalLine
                    {
                        AccountId = profitAccount.AccountId,
                        Debit = Math.Abs(profitLoss),
                        Credit = 0,
                        Narration = "Loss on Disposal"
                    });
                }
            }

            _context.JournalEntries.Add(journal);

            // The status change and the journal are saved in the same call, so a disposal is never
            // stored without its journal in this method.
            asset.Status = AssetStatus.Disposed;
            asset.DisposalDate = date;
            asset.DisposalProceeds = proceeds;

            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Works out the next month's charge from what the database already holds, not from a
        /// schedule. A result of 0 tells the depreciation run to skip the asset.
        /// </summary>
        private decimal CalculateMonthlyDepreciation(FixedAsset asset, FinancialPeriod period)
        {
            if (asset.AssetCategory == null) return 0;

            // The total is summed in the database across every depreciation row for the asset,
            // including the lump row posted for prior years.
            var accumulated = _context.FixedAssetDepreciations
                .Where(d => d.AssetId == asset.AssetId)
                .Sum(d => d.Amount);

            var costBasis = asset.PurchasePrice - asset.VatAmount; // Depreciate only the capital cost base excluding VAT
            var bookValue = costBasis - accumulated;

            // An asset already at or below its residual gets no further charge.
            if (bookValue <= asset.ResidualValue) return 0;

            decimal monthlyDep = 0;

            if (asset.AssetCategory.DepreciationMethod == DepreciationMethod.StraightLine)
            {
                // (Cost - Salvage) * Rate / 100 / 12
                var annualDep = (costBasis - asset.ResidualValue) * (asset.AssetCategory.DepreciationRate / 100);
                // Straight-line spreads cost less residual evenly: (10000 − 1000) × 20% / 12 =
                // 150. Unlike the posting loops, the amount is rounded only at the end.
                monthlyDep = annualDep / 12;
            }
            else if (asset.AssetCategory.DepreciationMethod == DepreciationMethod.ReducingBalance)
            {
                // Book Value * Rate / 100 / 12
                var annualDep = bookValue * (asset.AssetCategory.DepreciationRate / 100);
                // Reducing balance charges a twelfth of the annual rate on the current book value,
                // so 8000 at 20% gives 133.33. A method that is neither of these two leaves the
                // charge at 0.
                monthlyDep = annualDep / 12;
            }

            // Ensure we don't depreciate below residual value
            if (bookValue - monthlyDep < asset.ResidualValue)
            {
                // The charge is cut so book value stops exactly at the residual. A book value of
                // 1100 with a residual of 1000 gives 100.
                monthlyDep = bookValue - asset.ResidualValue;
            }

            return Math.Round(monthlyDep, 2);
        }

        /// <summary>
        /// Issues the next number from the FIXED_ASSET sequence. The incremented value is not saved
        /// here; it is stored by the caller's next SaveChangesAsync along with the asset.
        /// </summary>
        private async Task<string> GenerateAssetNumberAsync()
        {
            var sequence = await _context.NumberingSequences.FindAsync("FIXED_ASSET");
            if (sequence == null)
            {
                // The first use creates the sequence with prefix FA, width 6 and a last number of
                // 0.
                sequence = new NumberingSequence { ModuleKey = "FIXED_ASSET", Prefix = "FA", LastNumber = 0, Padding = 6 };
                _context.NumberingSequences.Add(sequence);
            }

            sequence.LastNumber++;
            // The number is zero-padded to the sequence width, so a last number of 41 becomes
            // FA000042. Numbers longer than the width are not cut.
            return sequence.Prefix + sequence.LastNumber.ToString().PadLeft(sequence.Padding, '0');
        }

        /// <summary>
        /// Copies the calculated schedule into asset.FinancingSchedules as entity rows without
        /// saving, and refreshes the asset's repayment and interest totals. Callers save
        /// afterwards. An unfinanced asset ends up with an empty collection and unchanged totals.
        /// </summary>
        public async Task GenerateInitialScheduleAsync(FixedAsset asset)
        {
            var dtos = CalculateAmortizationSchedule(asset);
            // The collection is emptied first so that repeated calls do not add a second set of
            // rows.
            asset.FinancingSchedules.Clear();
            
            foreach (var dto in dtos)
            {
                asset.FinancingSchedules.Add(new AssetFinancingSchedule
                {
                    AssetId = asset.AssetId,
                    PaymentNumber = dto.PaymentNumber,
                    DueDate = dto.DueDate,
                    OpeningBalance = dto.OpeningBalance,
                    InterestRate = dto.InterestRate,
                    InterestPortion = dto.InterestPortion,
                    PrincipalPortion = dto.PrincipalPortion,
                    ServiceFee = dto.ServiceFee,
                    TotalPayment = dto.TotalPayment,
                    ClosingBalance = dto.ClosingBalance,
                    IsSkipPayment = dto.IsSkipPayment
                });
            }

            if (dtos.Any())
            {
                // The repayment becomes the first regular total, fee included. When a fixed
                // repayment drove the calculation, this gives back the same figure, because the
                // payment plus fee equals what was entered.
                asset.MonthlyRepaymentAmount = dtos.FirstOrDefault(s => !s.IsSkipPayment)?.TotalPayment ?? dtos.First().TotalPayment;
                asset.TotalInterestAmount = dtos.Sum(s => s.InterestPortion);
            }
        }

        /// <summary>
        /// Rebuilds only the unpaid part of the schedule after the asset's terms change, keeping
        /// paid rows as they are. Each remaining instalment is re-amortised from the balance after
        /// the last paid instalment at the stated rate. Unlike CalculateAmortizationSchedule, it
        /// does not solve a rate from a fixed repayment or add pre-interest.
        /// </summary>
        public async Task RegenerateScheduleAfterUpdateAsync(Guid assetId)
        {
            const int monthsInYear = 12;
            const int percentageDivisor = 100;

            var asset = await _context.FixedAssets
                .Include(a => a.FinancingSchedules)
                .FirstOrDefaultAsync(a => a.AssetId == assetId);

            // Unfinanced assets, assets with no rate and missing assets are left alone without an
            // error.
            if (asset == null || !asset.FinancePeriodMonths.HasValue || asset.FinancePeriodMonths.Value <= 0 || !asset.InterestRate.HasValue)
                return;

            var existingSchedules = asset.FinancingSchedules.OrderBy(s => s.PaymentNumber).ToList();
            var n = asset.FinancePeriodMonths.Value;
            var monthlyServiceFee = asset.MonthlyServiceFee;

            var skipMonths = new List<int>();
            // Skip months are parsed the same way as in CalculateAmortizationSchedule: calendar
            // month numbers separated by commas.
            if (!string.IsNullOrEmpty(asset.SkipPaymentMonths))
            {
                skipMonths = asset.SkipPaymentMonths.Split(',')
                    .Select(s => s.Trim())
                    .Where(s => int.TryParse(s, out _))
                    .Select(int.Parse)
                    .ToList();
            }

            // Start from the first unpaid installment or index 1
            var firstUnpaidPaymentNumber = 1;
            var totalFinancing = asset.PurchasePrice - (asset.DepositAmount ?? 0m);

            if (existingSchedules.Any())
            {
                var unpaid = existingSchedules.Where(s => !s.IsPaid).ToList();
                // When every existing row is paid there is nothing left to rebuild, so the method
                // returns without saving.
                if (!unpaid.Any()) return;

                firstUnpaidPaymentNumber = unpaid.Min(s => s.PaymentNumber);
                if (firstUnpaidPaymentNumber > 1)
                {
                    // The new balance starts from the closing balance of the instalment just
                    // before the first unpaid one. If that row is missing, the full financed
                    // amount is used.
                    var last = existingSchedules.FirstOrDefault(s => s.PaymentNumber == firstUnpaidPaymentNumber - 1);
                    if (last != null) totalFinancing = last.ClosingBalance;
                }

                _context.AssetFinancingSchedules.RemoveRange(unpaid);
                // Unpaid rows are removed from both the context and the navigation collection, so
                // the final interest total counts only the paid rows and the new ones.
                foreach (var s in unpaid) asset.FinancingSchedules.Remove(s);
            }

            var monthlyInterestRate = (double)(asset.InterestRate.Value / percentageDivisor / monthsInYear);
            var firstDate = asset.FirstPaymentDate ?? asset.PurchaseDate.AddMonths(1);
            var paymentDay = asset.DefaultPaymentDay ?? asset.FirstPaymentDate?.Day ?? asset.PurchaseDate.Day;

            var balance = totalFinancing;

            // With no existing rows the loop starts at 1, and the whole schedule is built from the
            // financed amount.
            for (int i = firstUnpaidPaymentNumber; i <= n; i++)
            {
                var currentDate = firstDate.AddMonths(i - 1);
                var year = currentDate.Year;
                var month = currentDate.Month;
                var day = paymentDay;
                var daysInMonth = DateTime.DaysInMonth(year, month);
                if (day > daysInMonth) day = daysInMonth;
                var scheduledDate = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);

                var isSkip = skipMonths.Contains(month);
                var periodsRemaining = n - i + 1;
                decimal interest = Math.Round(balance * (decimal)monthlyInterestRate, 2);
                decimal principal = 0m;
                decimal totalPayment = 0m;
                decimal closingBalance = 0m;

                if (isSkip)
                {
                    closingBalance = balance + interest;
                }
                else
                {
                    // The payment is recalculated every month over the periods still remaining.
                    // Without skips it stays level. After a skip it rises, for example from 888.49
                    // to about 974.19 when 10100 must be repaid over 11 months at 1%.
                    var pmtRaw = monthlyInterestRate > 0
                        ? (double)balance * monthlyInterestRate * Math.Pow(1 + monthlyInterestRate, periodsRemaining) / (Math.Pow(1 + monthlyInterestRate, periodsRemaining) - 1)
                        : (double)balance / periodsRemaining;
                    var pmt = Math.Round((decimal)pmtRaw, 2);
                    principal = pmt - interest;

                    // The final instalment repays whatever balance is left, with its payment set
                    // to that principal plus interest, so the closing balance reaches zero.
                    if (i == n)
                    {
                        principal = balance;
                        pmt = principal + interest;
                    }

                    totalPayment = pmt + monthlyServiceFee;
                    closingBalance = Math.Max(0, balance - principal);

                    // The first regenerated installment becomes the asset's repayment amount
                    if (i == firstUnpaidPaymentNumber)
                    {
                        // The first rebuilt instalment sets the asset's repayment amount, but only
                        // when it is not a skip month.
                        asset.MonthlyRepaymentAmount = totalPayment;
                    }
                }

                var newSchedule = new AssetFinancingSchedule
                {
                    AssetId = asset.AssetId,
                    PaymentNumber = i,
                    DueDate = scheduledDate,
                    OpeningBalance = balance,
                    InterestRate = asset.InterestRate,
                    InterestPortion = interest,
                    PrincipalPortion = principal,
                    ServiceFee = isSkip ? 0 : monthlyServiceFee,
                    TotalPayment = totalPayment,
                    ClosingBalance = closingBalance,
                    IsSkipPayment = isSkip
                };

                asset.FinancingSchedules.Add(newSchedule);
                balance = closingBalance;
            }

            // Total interest is recounted over every row now in the collection, paid and
            // regenerated together.
            asset.TotalInterestAmount = asset.FinancingSchedules.Sum(s => s.InterestPortion);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Returns the id of the period that contains the date, or Guid.Empty when none does.
        /// </summary>
        private async Task<Guid> GetPeriodIdForDateAsync(DateTime date)
        {
            var period = await _context.FinancialPeriods
                .FirstOrDefaultAsync(p => date >= p.StartDate && date <= p.EndDate);
            return period?.FinancialPeriodId ?? Guid.Empty;
        }
        // ======================================================================
        // RECALCULATE SCHEDULE STARTING AT SKIP (Re-balances remaining cycle)
        // ======================================================================
        public async Task RecalculateScheduleAsync(Guid assetId, int skipFromPaymentNumber)
        {
            // Recalculates the stored schedule from the given payment number to the end of the
            // term, starting with that row's opening balance. Rows whose IsSkipPayment flag is set
            // capitalise their interest, and each regular row is re-amortised over the periods
            // left. Nothing happens when the asset, its rate or the starting row is missing.
            var asset = await _context.FixedAssets
                .Include(a => a.FinancingSchedules)
                .FirstOrDefaultAsync(a => a.AssetId == assetId);

            if (asset == null || !asset.InterestRate.HasValue)
                return;

            var allSchedules = asset.FinancingSchedules.OrderBy(s => s.PaymentNumber).ToList();
            var skipSchedule = allSchedules.FirstOrDefault(s => s.PaymentNumber == skipFromPaymentNumber);

            if (skipSchedule == null)
                return;

            // Without a finance term, the number of stored rows is used as the last payment
            // number.
            var n = asset.FinancePeriodMonths ?? allSchedules.Count;
            var balance = skipSchedule.OpeningBalance;

            // Use the asset's base monthly service fee rate to re-balance subsequent payments
            var monthlyServiceFee = asset.MonthlyServiceFee;

            for (int i = skipFromPaymentNumber; i <= n; i++)
            {
                var schedule = allSchedules.FirstOrDefault(s => s.PaymentNumber == i);
                // Payment numbers with no row are passed over, and the balance carries on
                // unchanged to the next row that exists.
                if (schedule == null) continue;

                // Each row's own rate is used when it has one, so rates set by
                // AdjustInterestRateAsync stay in force. The asset rate is the fallback.
                var monthlyInterestRate = (schedule.InterestRate ?? asset.InterestRate.Value) / 100m / 12m;
                var remainingPeriods = n - i + 1;

                // Skip rows here are the ones already flagged on the stored schedule. They lose
                // their payment and fee, and their interest is added to the balance.
                if (schedule.IsSkipPayment)
                {
                    // Customer SKIPPED this payment!
                    // Interest accrues, added to balance. Principal = 0, Service Fee = 0.
                    schedule.OpeningBalance = balance;
                    schedule.TotalPayment = 0m;
                    schedule.PrincipalPortion = 0m;
                    schedule.ServiceFee = 0m;
                    schedule.InterestPortion = Math.Round(balance * monthlyInterestRate, 2);
                    schedule.ClosingBalance = balance + schedule.InterestPortion;
                }
                else
                {
                    // Standard EMI recalculations based on remaining periods
                    var interest = Math.Round(balance * monthlyInterestRate, 2);
                    // The payment is the annuity over the periods remaining from this row's
                    // balance. It is recalculated every row, so a balance raised by a skip is
                    // spread over the instalments that are left.
                    var rate = (double)monthlyInterestRate;
                    var pmtRaw = rate > 0
                        ? (double)balance * rate * Math.Pow(1 + rate, remainingPeriods) / (Math.Pow(1 + rate, remainingPeriods) - 1)
                        : (double)balance / remainingPeriods;
                    var pmt = Math.Round((decimal)pmtRaw, 2);
                    var principal = pmt - interest;

                    // The final instalment settles the whole balance, with the payment set to
                    // balance plus interest.
                    if (i == n)
                    {
                        principal = balance;
                        pmt = balance + interest;
                    }

                    schedule.OpeningBalance = balance;
                    schedule.InterestPortion = interest;
                    schedule.PrincipalPortion = principal;
                    schedule.ServiceFee = monthlyServiceFee;
                    schedule.TotalPayment = pmt + monthlyServiceFee;
                    schedule.ClosingBalance = Math.Max(0, balance - principal);

                    // If this is either the payment from which the skip originated (i == skipFromPaymentNumber)
                    // or the first resumed regular payment right after the skip (i == skipFromPaymentNumber + 1),
                    // synchronize MonthlyRepaymentAmount.
                    if (i == skipFromPaymentNumber || (skipSchedule.IsSkipPayment && i == skipFromPaymentNumber + 1))
                    {
                        // The asset's repayment follows the starting row when it is regular. When
                        // the starting row is a skip, it follows the first regular row right after
                        // it.
                        asset.MonthlyRepaymentAmount = schedule.TotalPayment;
                    }
                }


                // Balance for the next iteration loop is scheduled closing balance
                balance = schedule.ClosingBalance;
            }

            // Recalculate Total Interest
            asset.TotalInterestAmount = allSchedules.Sum(s => s.InterestPortion);

            // Only the rows changed in place and the asset totals are saved. No rows are added or
            // removed here.
            await _context.SaveChangesAsync();
        }

        // ======================================================================
        // ADJUST INTEREST RATE GOING FORWARD
        // ======================================================================
        public async Task AdjustInterestRateAsync(Guid assetId, int effectivePaymentNumber, decimal newInterestRate)
        {
            // Applies a new annual rate from the given payment onwards and recalculates those rows
            // the same way RecalculateScheduleAsync does. Earlier rows keep their old rate and
            // amounts. A missing asset or row throws instead of returning quietly.
            var asset = await _context.FixedAssets
                .Include(a => a.FinancingSchedules)
                .FirstOrDefaultAsync(a => a.AssetId == assetId);

            if (asset == null) throw new Exception("Asset not found.");

            var allSchedules = asset.FinancingSchedules.OrderBy(s => s.PaymentNumber).ToList();
            var startScheduleItem = allSchedules.FirstOrDefault(s => s.PaymentNumber == effectivePaymentNumber);

            if (startScheduleItem == null)
                throw new Exception($"Payment number {effectivePaymentNumber} not found.");

            // Update InterestRate across subsequent ScheduleItems
            foreach (var session in allSchedules.Where(s => s.PaymentNumber >= effectivePaymentNumber))
            {
                // The new rate is written to every row from the effective payment number onwards
                // before the recalculation, so the per-row rate lookup below picks it up.
                session.InterestRate = newInterestRate;
            }

            // The asset's own rate also changes, so later full rebuilds use the new rate for every
            // row.
            asset.InterestRate = newInterestRate;

            var n = asset.FinancePeriodMonths ?? allSchedules.Count;
            var balance = startScheduleItem.OpeningBalance;
            var monthlyServiceFee = asset.MonthlyServiceFee;

            // Recalculate forward periods
            for (int i = effectivePaymentNumber; i <= n; i++)
            {
                var schedule = allSchedules.FirstOrDefault(s => s.PaymentNumber == i);
                if (schedule == null) continue;

                // A row with no rate of its own falls back to the asset rate, and then to zero. A
                // zero rate gives an even split of the balance over the periods remaining.
                var monthlyInterestRate = (schedule.InterestRate ?? asset.InterestRate ?? 0) / 100m / 12m;
                var remainingPeriods = n - i + 1;

                if (schedule.IsSkipPayment)
                {
                    schedule.OpeningBalance = balance;
                    schedule.TotalPayment = 0m;
                    schedule.PrincipalPortion = 0m;
                    schedule.ServiceFee = 0m;
                    schedule.InterestPortion = Math.Round(balance * monthlyInterestRate, 2);
                    schedule.ClosingBalance = balance + schedule.InterestPortion;
                }
                else
                {
                    var interest = Math.Round(balance * monthlyInterestRate, 2);
                    var rate = (double)monthlyInterestRate;
                    var pmtRaw = rate > 0
                        ? (double)balance * rate * Math.Pow(1 + rate, remainingPeriods) / (Math.Pow(1 + rate, remainingPeriods) - 1)
                        : (double)balance / remainingPeriods;
                    var pmt = Math.Round((decimal)pmtRaw, 2);
                    var principal = pmt - interest;

                    // The final instalment repays the whole remaining balance plus that month's
                    // interest.
                    if (i == n)
                    {
                        principal = balance;
                        pmt = balance + interest;
                    }

                    schedule.OpeningBalance = balance;
                    schedule.InterestPortion = interest;
                    schedule.PrincipalPortion = principal;
                    schedule.ServiceFee = monthlyServiceFee;
                    schedule.TotalPayment = pmt + monthlyServiceFee;
                    schedule.ClosingBalance = Math.Max(0, balance - principal);

                    // Synchronize MonthlyRepaymentAmount on base asset with the starting adjusted TotalPayment
                    if (i == effectivePaymentNumber)
                    {
                        // The repayment amount follows the effective row only when that row is not
                        // a skip.
                        asset.MonthlyRepaymentAmount = schedule.TotalPayment;
                    }
                }

                balance = schedule.ClosingBalance;
            }

            // Total interest adds up every row, unchanged earlier rows included.
            asset.TotalInterestAmount = allSchedules.Sum(s => s.InterestPortion);
            await _context.SaveChangesAsync();
        }

        // ======================================================================
        // FLEXIBLE AMORTIZATION AMOUNT ADJUSTMENT
        // ======================================================================
        public async Task AdjustPaymentAmountAsync(Guid assetId, int paymentNumber, decimal newTotalPayment, int? endPaymentNumber = null, bool rebalanceRemaining = true)
        {
            // Sets a manual total payment on one row, or on a range of rows, and carries the
            // balance through to the end of the term. Rows after the range are either re-amortised
            // or keep their old totals, depending on rebalanceRemaining. Missing asset, schedule
            // or starting row throws.
            var asset = await _context.FixedAssets
                .Include(a => a.FinancingSchedules)
                .FirstOrDefaultAsync(a => a.AssetId == assetId);

            if (asset == null) throw new Exception("Asset not found.");

            var allSchedules = asset.FinancingSchedules.OrderBy(s => s.PaymentNumber).ToList();
            if (!allSchedules.Any()) throw new Exception("No financing schedule exists for this asset.");

            var startP = paymentNumber;
            // An end number that is missing or below the start shrinks the range to the single
            // starting row.
            var endP = (endPaymentNumber.HasValue && endPaymentNumber.Value >= startP) ? endPaymentNumber.Value : startP;

            var startItem = allSchedules.FirstOrDefault(s => s.PaymentNumber == startP);
            if (startItem == null) throw new Exception($"Payment number {startP} not found in schedule.");

            var n = asset.FinancePeriodMonths ?? allSchedules.Count;
            var balance = startItem.OpeningBalance;
            var monthlyServiceFee = asset.MonthlyServiceFee;

            for (int i = startP; i <= n; i++)
            {
                var schedule = allSchedules.FirstOrDefault(s => s.PaymentNumber == i);
                if (schedule == null) continue;

                schedule.OpeningBalance = balance;
                var mInterestRate = (schedule.InterestRate ?? asset.InterestRate ?? 0) / 100m / 12m;
                var newInterest = Math.Round(balance * mInterestRate, 2);
                // Interest on every row from the start onward is recalculated on the new opening
                // balance at the row's own rate, or else the asset rate.
                schedule.InterestPortion = newInterest;

                if (i >= startP && i <= endP)
                {
                    // Rows in the range keep a fee already set on them, otherwise they take the
                    // asset fee. A skip row in the range pays no fee but still takes the new
                    // total.
                    var svcFee = schedule.IsSkipPayment ? 0m : (schedule.ServiceFee > 0 ? schedule.ServiceFee : monthlyServiceFee);
                    schedule.ServiceFee = svcFee;

                    // Apply the custom manual amount
                    schedule.TotalPayment = newTotalPayment;

                    // Principal is whatever the new total leaves after interest and fee. A balance
                    // of 5000 at 12% with a fee of 10 and a total of 1000 gives interest of 50,
                    // principal of 940 and a closing balance of 4060. A total below interest plus
                    // fee gives negative principal and a higher closing balance.
                    var targetPrincipal = schedule.TotalPayment - newInterest - svcFee;

                    // Safety check for the last period or overpayment
                    if (i == n || (targetPrincipal > balance && balance > 0))
                    {
                        // On the final row, or when the amount would repay more than is owed,
                        // principal is set to the whole balance and the total shrinks to match. A
                        // balance of 500 with interest 5 and fee 10 gives a total of 515 instead
                        // of 1000.
                        targetPrincipal = balance;
                        schedule.TotalPayment = targetPrincipal + newInterest + svcFee;
                    }

                    schedule.PrincipalPortion = targetPrincipal;
                    schedule.ClosingBalance = Math.Max(0, balance - targetPrincipal);

                    // Balance passes down to the next installment
                    balance = schedule.ClosingBalance;
                }
                else
                {
                    // Outside the custom bulk update range
                    if (rebalanceRemaining)
                    {
                        // Recalculate remaining installment EMI amount to spread the new balance
                        var remainingPeriods = n - i + 1;

                        // While rebalancing, a skip row after the range takes no payment and its
                        // interest is added to the balance.
                        if (schedule.IsSkipPayment)
                        {
                            schedule.TotalPayment = 0m;
                            schedule.PrincipalPortion = 0m;
                            schedule.ServiceFee = 0m;
                            schedule.ClosingBalance = balance + newInterest;
                            balance = schedule.ClosingBalance;
                        }
                        else
                        {
                            // Regular rows after the range are re-amortised over the periods
                            // remaining, so the change made in the range is spread across every
                            // later payment.
                            var rate = (double)mInterestRate;
                            var pmtRaw = rate > 0
                                ? (double)balance * rate * Math.Pow(1 + rate, remainingPeriods) / (Math.Pow(1 + rate, remainingPeriods) - 1)
                                : (double)balance / remainingPeriods;

                            var pmt = Math.Round((decimal)pmtRaw, 2);
                            var principal = pmt - newInterest;

                            if (i == n || (principal > balance && balance > 0))
                            {
                                principal = balance;
                                pmt = principal + newInterest;
                            }

                            // A fee already set on the row is kept, and a zero fee falls back to
                            // the asset's fee.
                            var svcFee = schedule.ServiceFee > 0 ? schedule.ServiceFee : monthlyServiceFee;
                            schedule.ServiceFee = svcFee;
                            schedule.PrincipalPortion = principal;
                            schedule.TotalPayment = pmt + svcFee;
                            schedule.ClosingBalance = Math.Max(0, balance - principal);

                            balance = schedule.ClosingBalance;
                        }
                    }
                    else
                    {
                        // ONLY 1 MONTH ADJUSTMENT (Rebalance Remaining = False)
                        // Keep remaining amortization EMIs the same as before:
                        // Principal remains fixed, and this installment's final section adjusts (Interest decreases)
                        var svcFee = schedule.IsSkipPayment ? 0m : (schedule.ServiceFee > 0 ? schedule.ServiceFee : monthlyServiceFee);
                        // Without rebalancing, each later row keeps its stored total. Only its
                        // split changes, and the difference made in the range builds up in the
                        // balance until the final row settles it.
                        schedule.ServiceFee = svcFee;

                        // Principal is the old total less the new interest and fee. Lower interest
                        // after an extra payment therefore moves more of the same total into
                        // principal.
                        var targetPrincipal = schedule.TotalPayment - newInterest - svcFee;
                        if (i == n || (targetPrincipal > balance && balance > 0))
                        {
                            targetPrincipal = balance;
                            schedule.TotalPayment = targetPrincipal + newInterest + svcFee;
                        }

                        schedule.PrincipalPortion = targetPrincipal;
                        schedule.ClosingBalance = Math.Max(0, balance - targetPrincipal);

                        balance = schedule.ClosingBalance;
                    }
                }
            }

            // Update base asset summaries
            asset.TotalInterestAmount = allSchedules.Sum(s => s.InterestPortion);
            
            // Set base repayment summary to the first non-paid regular installment payment
            var firstUnpaid = asset.FinancingSchedules.FirstOrDefault(s => !s.IsPaid && !s.IsSkipPayment);
            // The repayment summary comes from the first unpaid regular row in the collection's
            // own order, which is not sorted here. If every regular row is paid, the stored
            // repayment is left as it was.
            if (firstUnpaid != null)
            {
                asset.MonthlyRepaymentAmount = firstUnpaid.TotalPayment;
            }

            // Only the rows changed in place and the asset totals are saved. No rows are added or
            // removed.
            await _context.SaveChangesAsync();
        }
    }
}
