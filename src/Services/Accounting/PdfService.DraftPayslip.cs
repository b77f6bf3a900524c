/*
 * Builds a draft payslip PDF for one employee without saving anything: it reads company details,
 * annual leave records and the employee's processed payslips through the database context, then
 * works out earnings, retirement and medical contributions, UIF, SDL, PAYE, loan repayments, net
 * pay, year-to-date totals and a leave balance. Statutory amounts come from the shared statutory
 * calculator, and tax uses the year-to-date figures plus the employee's opening balances unless
 * those balances look already captured as payslips. All figures are computed first, and the
 * QuestPDF document only reads them. The rendered A4 page is returned as a byte array.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Backend.Services.Accounting;

public partial class PdfService : IPdfService
{
    /// <summary>
    /// Takes the employee with its Benefits, Deductions and Loans already loaded; each of these
    /// lists may be null and is then treated as empty.
    /// </summary>
    public async Task<byte[]> GenerateDraftPayslipPdfAsync(PayrollEmployee employee)
    {
        // Uses the first company row, or a fallback holding only a name, so the header can always
        // render; AddressDetails may still be null and is guarded when printed.
        var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };
        // The pay date is the local time of generation, and it drives the tax year, the YTD window
        // and the header.
        var payDate = DateTime.Now;
        // Tax years start in month 3, so a date in month 2 of year Y gives "Y-1/Y" and a date in
        // month 3 gives "Y/Y+1"; this string is passed to the calculator for tax and medical
        // credit tables.
        var taxYear = payDate.Month >= 3 ? $"{payDate.Year}/{payDate.Year + 1}" : $"{payDate.Year - 1}/{payDate.Year}";

        // Leave Balance Logic (Annual)
        decimal annualLeaveTaken = await _context.EmployeeLeaveRecords
            .Where(l => l.PayrollEmployeeId == employee.PayrollEmployeeId && l.LeaveType == "Annual" && (l.Status == null || l.Status == "" || l.Status == "Approved"))
            .SumAsync(l => l.DaysTaken);

        // Counts every processed payslip of the employee, without a date filter, and adds one for
        // this draft to get the number of accrual periods.
        int periodsThisTaxYear = await _context.Payslips.CountAsync(p => p.PayrollEmployeeId == employee.PayrollEmployeeId && p.Period.IsProcessed);
        int periodCount = periodsThisTaxYear + 1;

        // Spreads the yearly entitlement over 52, 26 or 12 periods; any frequency other than
        // weekly or fortnightly is treated as monthly.
        decimal leaveAccrual = (decimal)employee.AnnualLeaveEntitlement / (employee.Frequency == PayFrequency.Weekly ? 52m : (employee.Frequency == PayFrequency.Fortnightly ? 26m : 12m));
        decimal leaveAccruedThisPayslip = (decimal)periodCount * leaveAccrual;
        // Example: an entitlement of 15 days on a monthly basis accrues 1.25 per period, so with 4
        // periods, an opening balance of 2 and 3 days taken, the balance is 2 + 5 - 3 = 4.
        decimal leaveBalance = employee.AnnualLeaveOpeningBalance + leaveAccruedThisPayslip - annualLeaveTaken;

        // Only positive amounts are used; fringe benefits are kept apart because they are
        // non-cash, so they add to taxable gross but not to gross or net pay.
        var earnings = (employee.Benefits ?? new()).Where(b => b.Amount > 0 && b.Type != BenefitType.FringeBenefit).ToList();
        var fringeBenefits = (employee.Benefits ?? new()).Where(b => b.Amount > 0 && b.Type == BenefitType.FringeBenefit).ToList();
        var fixedDeductions = (employee.Deductions ?? new()).Where(d => d.Amount > 0).ToList();

        decimal totalBenefits = earnings.Sum(b => b.Amount);
        decimal grossEarnings = employee.BasicSalary + totalBenefits;
        // Benefits with code 3701 count only their TaxablePercentage share: an amount of 1000 at
        // 80 percent adds 800, while other earnings count in full.
        decimal taxableEarnings = employee.BasicSalary + earnings.Sum(b => b.SarsCode == "3701" ? (b.Amount * ((decimal)b.TaxablePercentage / 100.0m)) : b.Amount);
        // taxableGross is the base for percentage retirement deductions, UIF, SDL and, through
        // later steps, PAYE.
        decimal taxableGross = taxableEarnings + fringeBenefits.Sum(fb => fb.Amount);

        var age = _statutoryCalculator.CalculateAgeFromID(employee.SA_ID);
        var freq = employee.Frequency;
        var projectionFactor = freq == PayFrequency.Weekly ? 52 : (freq == PayFrequency.Fortnightly ? 26 : 12);

        // Only the first pension, provident and RA deduction found is used, searched in the full
        // list, so zero-amount entries can still match here.
        var pensionDed = (employee.Deductions ?? new()).FirstOrDefault(d => d.Type == DeductionType.PensionFund);
        var provDed = (employee.Deductions ?? new()).FirstOrDefault(d => d.Type == DeductionType.ProvidentFund);
        // The RA match uses the same code-or-name test that later keeps these deductions out of
        // otherFixedDeductions, so they are not counted twice.
        var raDed = (employee.Deductions ?? new()).FirstOrDefault(d => d.SarsCode == "4006" || d.DeductionName.ToLower().Contains("retirement annuity"));

        decimal eePension = 0, erPension = 0, eeProvident = 0, erProvident = 0, eeRa = 0, erRa = 0;
        // A percentage deduction applies to taxableGross for both shares: 7.5 percent of 20000
        // gives 1500; otherwise Amount and EmployerAmount are taken as rand values.
        if (pensionDed != null) { eePension = pensionDed.IsPercentage ? (taxableGross * (pensionDed.Amount / 100m)) : pensionDed.Amount; erPension = pensionDed.IsPercentage ? (taxableGross * (pensionDed.EmployerAmount / 100m)) : pensionDed.EmployerAmount; }
        if (provDed != null) { eeProvident = provDed.IsPercentage ? (taxableGross * (provDed.Amount / 100m)) : provDed.Amount; erProvident = provDed.IsPercentage ? (taxableGross * (provDed.EmployerAmount / 100m)) : provDed.EmployerAmount; }
        if (raDed != null) { eeRa = raDed.IsPercentage ? (taxableGross * (raDed.Amount / 100m)) : raDed.Amount; erRa = raDed.IsPercentage ? (taxableGross * (raDed.EmployerAmount / 100m)) : raDed.EmployerAmount; }

        decimal medicalTaxCredit = 0;
        int medDependents = 0;
        decimal eeMedContribution = 0;
        decimal erMedContribution = 0;
        // When the employee carries private medical aid, only the credit is claimed, and no
        // contribution is added to pay or deductions.
        if (employee.PrivateMedicalAid)
        {
            medDependents = employee.PrivateMedicalAidDependents;
            medicalTaxCredit = await _statutoryCalculator.CalculateMonthlyMedicalCreditsAsync(medDependents, taxYear);
        }
        else
        {
            // Without private aid, the first positive MedicalAid deduction supplies the dependants
            // for the credit; a missing dependant count counts as zero.
            var medDeduction = (fixedDeductions ?? new()).FirstOrDefault(d => d.Type == DeductionType.MedicalAid);
            if (medDeduction != null)
            {
                medDependents = medDeduction.MedicalAidDependents ?? 0;
                medicalTaxCredit = await _statutoryCalculator.CalculateMonthlyMedicalCreditsAsync(medDependents, taxYear);
                // A deduction flagged as private medical aid earns the credit but adds no employee
                // or employer contribution.
                if (!medDeduction.IsPrivateMedicalAid)
                {
                    eeMedContribution = medDeduction.Amount + medDeduction.AdjustmentAmount;
                    erMedContribution = medDeduction.EmployerAmount;
                }
            }
        }

        decimal totalErRetirement = erPension + erProvident + erRa;
        decimal totalEeRetirement = eePension + eeProvident + eeRa;
        // The retirement pool for the tax deduction adds employee and employer shares and the
        // employee's private RA contribution.
        decimal totalRA = totalEeRetirement + totalErRetirement + employee.PrivateRAContribution;

        // Employer retirement and medical contributions are added to the taxable base before the
        // retirement deduction is applied.
        decimal draftTaxableR = taxableGross + totalErRetirement + erMedContribution;
        decimal raLimit1 = 350000m;
        decimal raLimit2 = draftTaxableR * 0.275m;
        // The deduction is the smallest of the pool, the per-period share of 350000 and 27.5
        // percent of the base: with a base of 20000 monthly, the limits are 29166.67 and 5500, so
        // a pool of 3000 is deducted in full and taxable income is 17000.
        decimal draftRaDeductionAnnual = Math.Min(totalRA, Math.Min(raLimit1 / projectionFactor, raLimit2));
        decimal draftTaxableIncome = Math.Max(0, draftTaxableR - draftRaDeductionAnnual);

        // UIF and SDL are zero when the employee is flagged as not paying them; their rates and
        // caps are set inside the calculator.
        decimal uif = employee.PaysUIF ? _statutoryCalculator.CalculateUIF(taxableGross) : 0;
        decimal sdlBaseM = totalErRetirement + erMedContribution;
        decimal sdlBaseA = totalEeRetirement + eeMedContribution;
        decimal sdlBaseAllS = totalErRetirement + erMedContribution;
        decimal sdl = employee.PaysSDL ? _statutoryCalculator.CalculateSDL(taxableGross, sdlBaseM, sdlBaseA, sdlBaseAllS, false) : 0;

        // YTD Logic
        var taxYearStart = new DateTime(payDate.Month >= 3 ? payDate.Year : payDate.Year - 1, 3, 1);
        // Period is loaded for the date and processed filters, and Lines are loaded because the
        // YTD fringe benefit and company contribution sums read them in memory.
        var previousPayslips = await _context.Payslips
            .Include(p => p.Period)
            .Include(p => p.Lines)
            .Where(p => p.PayrollEmployeeId == employee.PayrollEmployeeId && p.Period.IsProcessed && p.Period.EndDate >= taxYearStart)
            .ToListAsync();

        // Taxable income of earlier payslips comes from the shared CalculatePayslipTaxableIncome
        // helper in this class, applied per payslip.
        decimal prevTaxableIncome = previousPayslips.Sum(p => CalculatePayslipTaxableIncome(p, employee));

        // Check if OB has been duplicated as payslips
        bool obDuplicated = previousPayslips.Any() && (
            Math.Abs(prevTaxableIncome - employee.OpeningBalanceTaxableEarnings) < 10m ||
            (employee.OpeningBalanceUIF > 0 && Math.Abs(previousPayslips.Sum(p => p.UIF) - employee.OpeningBalanceUIF) < 2m)
        );

        // Each YTD sum adds the opening balance only when the opening figures were not judged to
        // be present already in the payslips.
        decimal prevPayePaid = previousPayslips.Sum(p => p.PAYE) + (obDuplicated ? 0 : employee.OpeningBalanceTaxPaid);
        decimal prevMedicalCredits = previousPayslips.Sum(p => p.MedicalTaxCredit) + (obDuplicated ? 0 : employee.OpeningBalanceMedicalCredits);
        decimal prevUIF = previousPayslips.Sum(p => p.UIF) + (obDuplicated ? 0 : employee.OpeningBalanceUIF);
        decimal prevSDL = previousPayslips.Sum(p => p.SDL) + (obDuplicated ? 0 : employee.OpeningBalanceSDL);

        decimal monthlyTax = 0;
        // Only the tax statuses "Directive" and "Standard" produce PAYE; any other value leaves
        // tax at zero for the draft.
        if (employee.TaxStatus == "Directive")
            monthlyTax = Math.Round(draftTaxableIncome * ((employee.DirectivePercentage ?? 0) / 100m), 2);
        else if (employee.TaxStatus == "Standard")
        {

            // Cumulative taxable income to date includes this draft and, when not duplicated, the
            // opening taxable earnings.
            var currentCumulativeTaxable = prevTaxableIncome + (obDuplicated ? 0 : employee.OpeningBalanceTaxableEarnings) + draftTaxableIncome;
            // Periods are capped at the number in a year: 2 earlier monthly payslips with no
            // opening periods give 3, and a count past 12 stays 12.
            var totalPeriodsPassed = Math.Min((decimal)previousPayslips.Count + (obDuplicated ? 0 : employee.OpeningBalancePeriods) + 1, projectionFactor);
            // Example: a cumulative 51000 over 3 monthly periods averages 17000, projected to
            // 204000 for the year.
            var weightedAnnualForTax = (currentCumulativeTaxable / totalPeriodsPassed) * projectionFactor;

            // The annual tax on the projection is scaled back to the periods passed, so with 3 of
            // 12 periods a quarter of the annual tax is due to date.
            var annualPaye = await _statutoryCalculator.CalculatePeriodicTaxAsync(weightedAnnualForTax, age, taxYear, 1); var accruedTax = annualPaye * (totalPeriodsPassed / projectionFactor);
            var cumulativeCredits = prevMedicalCredits + medicalTaxCredit;
            // Credits to date, including this period's, reduce the tax due to date, but never
            // below zero.
            var cumulativeMonthlyTax = Math.Max(0, accruedTax - cumulativeCredits);
            // This period's tax is whatever is due to date less PAYE already paid; an overpayment
            // gives zero, not a refund.
            monthlyTax = Math.Max(0, cumulativeMonthlyTax - prevPayePaid);
            monthlyTax = Math.Round(monthlyTax, 2);
        }

        // Sums the remaining positive deductions as fixed amounts; medical and retirement
        // deductions are added separately through eeMedContribution and totalEeRetirement.
        decimal otherFixedDeductions = fixedDeductions.Where(d => d.Type != DeductionType.MedicalAid && d.Type != DeductionType.PensionFund && d.Type != DeductionType.ProvidentFund && d.SarsCode != "4006" && !d.DeductionName.ToLower().Contains("retirement annuity")).Sum(d => d.Amount);
        var loanRepayments = employee.Loans ?? new List<StaffLoan>();
        // Each active loan repays the smaller of its balance and its instalment spread over the
        // pay periods of a month (12 months over the periods in a year), so the last repayment
        // never takes more than what is owed. Loans with a zero balance are skipped.
        decimal totalLoansFortnightly = loanRepayments.Where(l => l.IsActive && l.CurrentBalance > 0).Sum(l => Math.Min(l.CurrentBalance, Math.Round(l.MonthlyRepayment * 12 / projectionFactor, 2)));
        // Employer contributions and SDL are not part of the deductions, so they never reduce net
        // pay.
        decimal totalDeductions = otherFixedDeductions + totalEeRetirement + eeMedContribution + monthlyTax + uif + totalLoansFortnightly;
        decimal netPay = grossEarnings - totalDeductions;

        decimal ytdTaxableEarnings = prevTaxableIncome + (obDuplicated ? 0 : employee.OpeningBalanceTaxableEarnings) + draftTaxableIncome;
        decimal ytdTaxPaid = prevPayePaid + monthlyTax;
        decimal ytdUIF = prevUIF + uif;
        decimal ytdSDL = prevSDL + sdl;
        decimal ytdMedicalCredits = prevMedicalCredits + medicalTaxCredit;
        // Prior fringe benefits come from FringeBenefit lines of earlier payslips, leaving out the
        // four listed codes; the opening fringe balance is then always added, with no duplication
        // check.
        decimal priorFringeBenefits = previousPayslips.Sum(p => p.Lines.Where(l => l.LineType == "FringeBenefit" && l.SarsCode != "3817" && l.SarsCode != "3825" && l.SarsCode != "3828" && l.SarsCode != "4474").Sum(l => l.Amount));
        decimal ytdFringeBenefits = priorFringeBenefits + fringeBenefits.Sum(fb => fb.Amount) + employee.OpeningBalanceFringeBenefits;
        // Company contributions to date are earlier lines whose description contains "ER " or
        // "Employer ", plus this draft's employer medical and retirement amounts.
        decimal ytdCompanyContrib = previousPayslips.Sum(p => p.Lines.Where(l => l.Description.Contains("ER ") || l.Description.Contains("Employer ")).Sum(l => l.Amount)) + erMedContribution + totalErRetirement;

        // The layout only reads the values computed above, so any change to a figure must be made
        // before this point.
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Inter"));
                // The header pairs company details on the left with the draft title, pay date and
                // tax year in the centre.
                page.Header().BorderBottom(1).PaddingBottom(5).Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text(company.CompanyName).FontSize(14).SemiBold();
                        col.Item().Text(company.AddressDetails ?? "").FontSize(8).FontColor(Colors.Grey.Medium);
                    });
                    row.RelativeItem().AlignCenter().Column(col =>
                    {
                        col.Item().AlignCenter().Text("DRAFT PAYSLIP FOR REVIEW").FontSize(16).ExtraBold().FontColor(Colors.Orange.Medium);
                        col.Item().AlignCenter().Text($"Pay Date: {payDate:dd/MM/yyyy}").SemiBold();
                        col.Item().AlignCenter().Text("Tax Year: " + taxYear).FontSize(8);
                    });
                });

                // The content is stacked vertically: employee details, earnings beside deductions,
                // contributions beside YTD totals, leave, then a notice.
                page.Content().PaddingVertical(10).Column(col =>
                {
                    col.Item().Border(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Row(row =>
                    {
                        row.RelativeItem().Column(c => {
                            c.Item().Text("EMPLOYEE INFORMATION").FontSize(8).SemiBold().FontColor(Colors.Grey.Medium);
                            c.Item().Text(employee.FirstName + " " + employee.LastName).FontSize(11).SemiBold();
                            c.Item().Text("Job Title: " + (employee.JobTitle ?? "Employee")).Italic();
                            c.Item().Text("ID Number: " + employee.SA_ID);
                            c.Item().Text("Tax Number: " + employee.TaxNumber);
                        });
                        row.Spacing(10);
                        row.RelativeItem().Column(c => {
                            c.Item().Text("CODE & RATE DETAILS").FontSize(8).SemiBold().FontColor(Colors.Grey.Medium);
                            c.Item().Text("Employee Code: " + (employee.EmployeeCode ?? "N/A")).SemiBold();
                            c.Item().Text($"Payment Basis: {employee.Frequency}");
                            c.Item().Text($"Hourly Rate: {employee.HourlyRate:N2}");
                            c.Item().Text($"Std Hours: {employee.StandardMonthlyHours:N2}");
                        });
                        row.Spacing(10);
                        row.RelativeItem().Column(c => {
                            c.Item().Text("PAYMENT & BANK DETAILS").FontSize(8).SemiBold().FontColor(Colors.Grey.Medium);
                            c.Item().Text($"Pay Method: {employee.PaymentMethod}");
                            // Bank lines appear only when an account number is present.
                            if (!string.IsNullOrEmpty(employee.AccountNumber))
                            {
                                c.Item().Text("Bank: " + employee.BankName);
                                c.Item().Text("Account: " + employee.AccountNumber);
                                c.Item().Text("Branch: " + employee.BranchCode);
                            }
                        });
                    });

                    col.Item().PaddingTop(15).Row(row =>
                    {
                        row.RelativeItem().Column(leftCol =>
                        {
                            leftCol.Item().Text("EARNINGS").FontSize(10).Bold().FontColor(Colors.Blue.Medium);
                            leftCol.Item().Table(t =>
                            {
                                // Four relative columns give the description three times the width
                                // of each numeric column.
                                t.ColumnsDefinition(columns => { columns.RelativeColumn(3); columns.RelativeColumn(1); columns.RelativeColumn(1); columns.RelativeColumn(1); });
                                t.Header(header => {
                                    header.Cell().Element(CellStyle).Text("Description");
                                    header.Cell().Element(CellStyle).AlignRight().Text("Qty");
                                    header.Cell().Element(CellStyle).AlignRight().Text("Rate");
                                    header.Cell().Element(CellStyle).AlignRight().Text("Amount");
                                });
                                // Basic salary is always the first row, with empty quantity and
                                // rate cells, so the rows add up to grossEarnings.
                                t.Cell().Element(ItemCellStyle).Text("Basic Salary");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text("");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text("");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text($"{employee.BasicSalary:N2}");
                                foreach (var b in earnings)
                                {
                                    t.Cell().Element(ItemCellStyle).Text(b.BenefitName);
                                    // A quantity or rate of zero or less is shown as blank.
                                    t.Cell().Element(ItemCellStyle).AlignRight().Text(b.Quantity > 0 ? b.Quantity.ToString("N2") : "");
                                    t.Cell().Element(ItemCellStyle).AlignRight().Text(b.Rate > 0 ? $"{b.Rate:N2}" : "");
                                    t.Cell().Element(ItemCellStyle).AlignRight().Text($"{b.Amount:N2}");
                                }
                            });
                            leftCol.Item().Background(Colors.Grey.Lighten4).Padding(5).Row(r => {
                                r.RelativeItem().Text("Total Earnings").FontSize(10).Bold();
                                r.RelativeItem().AlignRight().Text($"{grossEarnings:N2}").FontSize(10).Bold();
                            });
                        });
                        row.Spacing(20);
                        row.RelativeItem().Column(rightCol =>
                        {
                            rightCol.Item().Text("DEDUCTIONS").FontSize(10).Bold().FontColor(Colors.Blue.Medium);
                            rightCol.Item().Table(t =>
                            {
                                t.ColumnsDefinition(columns => { columns.RelativeColumn(3); columns.RelativeColumn(1); columns.RelativeColumn(1); });
                                t.Header(header => {
                                    header.Cell().Element(CellStyle).Text("Description");
                                    header.Cell().Element(CellStyle).AlignRight().Text("Open Bal");
                                    header.Cell().Element(CellStyle).AlignRight().Text("Amount");
                                });
                                t.Cell().Element(ItemCellStyle).Text("PAYE (Income Tax)");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text("");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text($"{monthlyTax:N2}");
                                t.Cell().Element(ItemCellStyle).Text("UIF Social Shield");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text("");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text($"{uif:N2}");

                                // The medical row appears only without employee-level private aid
                                // and when a medical deduction exists; it shows eeMedContribution,
                                // which is zero for a deduction flagged as private.
                                if (!employee.PrivateMedicalAid)
                                {
                                    var med = fixedDeductions.FirstOrDefault(d => d.Type == DeductionType.MedicalAid);
                                    if (med != null) { t.Cell().Element(ItemCellStyle).Text(med.DeductionName); t.Cell().Element(ItemCellStyle).AlignRight().Text(""); t.Cell().Element(ItemCellStyle).AlignRight().Text($"{eeMedContribution:N2}"); }
                                }
                                // This list includes the pension, provident and RA deductions. When
                                // one of these is a percentage, the row shows the amount worked out
                                // from taxableGross, as used in totalDeductions.
                                var otherDeds = fixedDeductions.Where(d => d.Type != DeductionType.MedicalAid).ToList();
                                foreach (var acc in otherDeds)
                                {
                                    t.Cell().Element(ItemCellStyle).Text(acc.DeductionName);
                                    t.Cell().Element(ItemCellStyle).AlignRight().Text("");
                                    // For the three retirement deductions, a percentage is turned
                                    // into an amount from taxableGross, the same way it was done
                                    // above.
                                    t.Cell().Element(ItemCellStyle).AlignRight().Text($"{(acc.IsPercentage && (acc == pensionDed || acc == provDed || acc == raDed) ? taxableGross * (acc.Amount / 100m) : acc.Amount):N2}");
                                }
                                var loans = employee.Loans ?? new List<StaffLoan>();
                                // Loan rows use the same filter and repayment formula as
                                // totalLoansFortnightly, so they match the total, with the current
                                // balance shown as the opening balance.
                                foreach (var l in loans.Where(l => l.IsActive && l.CurrentBalance > 0))
                                {
                                    t.Cell().Element(ItemCellStyle).Text($"Loan Repayment: {l.LoanReference}");
                                    t.Cell().Element(ItemCellStyle).AlignRight().Text($"{l.CurrentBalance:N2}");
                                    t.Cell().Element(ItemCellStyle).AlignRight().Text($"{Math.Min(l.CurrentBalance, Math.Round(l.MonthlyRepayment * 12 / projectionFactor, 2)):N2}");
                                }
                            });
                            rightCol.Item().Background(Colors.Grey.Lighten4).Padding(5).Row(r => {
                                r.RelativeItem().Text("Total Deductions").FontSize(10).Bold();
                                // Deductions are printed with a leading minus sign; the stored
                                // total is positive.
                                r.RelativeItem().AlignRight().Text($"-{totalDeductions:N2}").FontSize(10).Bold().FontColor(Colors.Red.Medium);
                            });
                            rightCol.Item().PaddingTop(5).Background(Colors.Blue.Lighten5).Padding(5).Row(r => {
                                r.RelativeItem().Text("NETT PAY (ESTIMATE)").FontSize(12).ExtraBold().FontColor(Colors.Blue.Medium);
                                r.RelativeItem().AlignRight().Text($"{netPay:N2}").FontSize(12).ExtraBold().FontColor(Colors.Blue.Medium);
                            });
                        });
                    });

                    col.Item().PaddingTop(15).Row(row =>
                    {
                        row.RelativeItem().Column(leftCol =>
                        {
                            leftCol.Item().Text("COMPANY CONTRIBUTIONS").FontSize(9).Bold().FontColor(Colors.Grey.Darken2);
                            leftCol.Item().Table(t =>
                            {
                                t.ColumnsDefinition(columns => { columns.RelativeColumn(3); columns.RelativeColumn(1); });
                                // The employer UIF row repeats the employee's UIF amount.
                                t.Cell().Element(ItemCellStyle).Text("UIF (Employer Share 1%)");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text($"{uif:N2}");
                                t.Cell().Element(ItemCellStyle).Text("SDL (Employer Share 1%)");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text($"{sdl:N2}");
                                // Each employer share row appears only when its amount is
                                // positive.
                                if (erMedContribution > 0) { t.Cell().Element(ItemCellStyle).Text("Medical Aid (Employer Share)"); t.Cell().Element(ItemCellStyle).AlignRight().Text($"{erMedContribution:N2}"); }
                                if (erPension > 0) { t.Cell().Element(ItemCellStyle).Text("Pension Fund (Employer Share)"); t.Cell().Element(ItemCellStyle).AlignRight().Text($"{erPension:N2}"); }
                                if (erProvident > 0) { t.Cell().Element(ItemCellStyle).Text("Provident Fund (Employer Share)"); t.Cell().Element(ItemCellStyle).AlignRight().Text($"{erProvident:N2}"); }
                                if (erRa > 0) { t.Cell().Element(ItemCellStyle).Text("Retirement Annuity (Employer Share)"); t.Cell().Element(ItemCellStyle).AlignRight().Text($"{erRa:N2}"); }
                            });
                            // The fringe benefit section appears only when the employee has at
                            // least one positive fringe benefit.
                            if (fringeBenefits.Any())
                            {
                                leftCol.Item().PaddingTop(10).Text("FRINGE BENEFITS (NON-CASH)").FontSize(9).Bold().FontColor(Colors.Grey.Darken2);
                                leftCol.Item().Table(t =>
                                {
                                    t.ColumnsDefinition(columns => { columns.RelativeColumn(3); columns.RelativeColumn(1); });
                                    foreach (var b in fringeBenefits)
                                    {
                                        t.Cell().Element(ItemCellStyle).Text(b.BenefitName);
                                        t.Cell().Element(ItemCellStyle).AlignRight().Text($"{b.Amount:N2}");
                                    }
                                });
                            }
                        });
                        row.Spacing(20);
                        row.RelativeItem().Column(rightCol =>
                        {
                            rightCol.Item().Text("YTD TOTALS (TAX YEAR)").FontSize(9).Bold().FontColor(Colors.Grey.Darken2);
                            rightCol.Item().Table(t =>
                            {
                                t.ColumnsDefinition(columns => { columns.RelativeColumn(3); columns.RelativeColumn(1); });
                                t.Cell().Element(ItemCellStyle).Text("Taxable Earnings");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text($"{ytdTaxableEarnings:N2}");
                                t.Cell().Element(ItemCellStyle).Text("Taxable Company Contributions");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text($"{ytdCompanyContrib:N2}");
                                t.Cell().Element(ItemCellStyle).Text("Taxable Fringe Benefits");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text($"{ytdFringeBenefits:N2}");
                                t.Cell().Element(ItemCellStyle).Text("Provision for Tax on Annual Bonus");
                                // The annual bonus provision is printed as a fixed zero.
                                t.Cell().Element(ItemCellStyle).AlignRight().Text("0.00");
                                t.Cell().Element(ItemCellStyle).Text("Tax Paid (PAYE)");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text($"{ytdTaxPaid:N2}");
                                t.Cell().Element(ItemCellStyle).Text("Medical Tax Credits");
                                t.Cell().Element(ItemCellStyle).AlignRight().Text($"{ytdMedicalCredits:N2}");
                            });
                        });
                    });

                    col.Item().PaddingTop(15).Text("LEAVE BALANCE DETAILS").FontSize(10).Bold().FontColor(Colors.Blue.Medium);
                    col.Item().Table(leaveTable =>
                    {
                        leaveTable.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1);
                        });
                        leaveTable.Header(header =>
                        {
                            header.Cell().Element(CellStyle).Text("Leave Type");
                            header.Cell().Element(CellStyle).AlignRight().Text("Closing Balance (Days)");
                        });
                        leaveTable.Cell().Element(ItemCellStyle).Text("Annual Leave");
                        // The leave balance is shown to four decimals because accrual per period
                        // is often fractional, such as 1.25 or 15/26.
                        leaveTable.Cell().Element(ItemCellStyle).AlignRight().Text($"{leaveBalance:F4}");
                    });

                    // Scheme name and membership number are shown only for employee-level private
                    // medical aid.
                    if (employee.PrivateMedicalAid)
                    {
                        col.Item().PaddingTop(10).Text("ADDITIONAL DETAILS").FontSize(8).Bold().FontColor(Colors.Grey.Medium);
                        col.Item().Text($"Private Medical Aid: {employee.PrivateMedicalAidSchemeName} ({employee.PrivateMedicalAidMembershipNo})").FontSize(8).Italic();
                    }
                    col.Item().PaddingTop(15).AlignCenter().Text("BCEA COMPLIANT DRAFT - This is not a legal tax certificate.").FontSize(7).FontColor(Colors.Grey.Medium);
                });

                // Page numbers are filled in by QuestPDF when the document is laid out.
                page.Footer().AlignCenter().Text(x => {
                    x.Span("Talnomex Payroll Compliance Engine v1.0.3 (Draft) - Page ");
                    x.CurrentPageNumber();
                    x.Span(" of ");
                    x.TotalPages();
                });
            });
        });

        // GeneratePdf writes the PDF into the memory stream, whose bytes are copied out before the
        // stream is disposed at the end of the method.
        using var stream = new MemoryStream();
        document.GeneratePdf(stream);
        return stream.ToArray();
    }
}
