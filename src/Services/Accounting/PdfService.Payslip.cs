/*
 * Builds a one-page-design A4 payslip PDF for a single payslip and returns its bytes. The method
 * first loads the payslip with its employee, period and lines, then computes the figures that are
 * not stored on the payslip: the tax-year label, an annual leave balance and year-to-date totals.
 * The YTD totals come from the employee's processed payslips in the same tax year plus opening
 * balances. The QuestPDF document is then laid out in order: a header, employee and bank details,
 * earnings beside deductions, employer contributions beside YTD totals, leave, info-only lines and
 * a footer. It relies on _context, CalculatePayslipTaxableIncome, CellStyle and ItemCellStyle from
 * the other parts of this partial class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Only the database queries are awaited; the PDF is rendered synchronously at the end into
        /// an in-memory byte array, so the whole document is held in memory.
        /// </summary>
        public async Task<byte[]> GeneratePayslipPdfAsync(Guid payslipId)
        {
            // Employee, benefits, loans, period and lines are loaded together because every section
            // below reads them.
            var payslip = await _context.Payslips
                .Include(p => p.PayrollEmployee)
                    .ThenInclude(e => e.Benefits)
                .Include(p => p.PayrollEmployee)
                    .ThenInclude(e => e.Loans)
                .Include(p => p.Period)
                .Include(p => p.Lines)
                .FirstOrDefaultAsync(p => p.PayslipId == payslipId);

            // A missing id surfaces as a plain Exception with this message rather than a null
            // result, so callers must catch it to tell "not found" apart.
            if (payslip == null) throw new Exception("Payslip not found");

            var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

            // Calculate Tax Year and Leave Balance
            var payDate = payslip.Period.PaymentDate;
            // The tax year runs from March to February and is labelled from the payment date. A
            // pay date of 15 Feb 2025 gives "2024/2025", and 10 Mar 2025 gives "2025/2026".
            var taxYear = payDate.Month >= 3 ? $"{payDate.Year}/{payDate.Year + 1}" : $"{payDate.Year - 1}/{payDate.Year}";

            // Leave with a null, empty or "Approved" status counts as taken. Only the start date
            // is compared to the period end, so a leave record that starts before the end counts
            // in full even if it runs past it. An empty sum is 0.
            var annualLeaveTaken = (await _context.EmployeeLeaveRecords
                .Where(l => l.PayrollEmployeeId == payslip.PayrollEmployeeId && l.LeaveType == "Annual" && (l.Status == null || l.Status == "" || l.Status == "Approved") && l.StartDate <= payslip.Period.EndDate)
                .SumAsync(l => l.DaysTaken));

            // This counts every processed payslip of the employee whose period ends on or before
            // this one, including this payslip when its own period is processed. It is not limited
            // to the tax year, so accrual keeps growing from the opening balance across years.
            var priorPayPeriods = await _context.Payslips.CountAsync(p => p.PayrollEmployeeId == payslip.PayrollEmployeeId && p.Period.IsProcessed && p.Period.EndDate <= payslip.Period.EndDate);
            // The yearly entitlement is spread over the number of pay periods in a year: 52 for
            // Weekly, 26 for Fortnightly and 12 for any other frequency. For example, 15 days on a
            // monthly basis accrues 1.25 per period.
            var dailyAccrual = (decimal)payslip.PayrollEmployee.AnnualLeaveEntitlement / (payslip.PayrollEmployee.Frequency == PayFrequency.Weekly ? 52.0m : payslip.PayrollEmployee.Frequency == PayFrequency.Fortnightly ? 26.0m : 12.0m);

            var totalAccrued = priorPayPeriods * dailyAccrual;
            // With an opening balance of 5, six counted periods at 1.25 (7.5 accrued) and 3 days
            // taken, the balance is 5 + 7.5 − 3 = 9.5 days. Nothing stops it from going negative.
            var leaveBalance = payslip.PayrollEmployee.AnnualLeaveOpeningBalance + totalAccrued - annualLeaveTaken;

            // Fetch Year-to-Date (YTD) figures
            var taxYearStart = new DateTime(payslip.Period.EndDate.Month >= 3 ? payslip.Period.EndDate.Year : payslip.Period.EndDate.Year - 1, 3, 1);
            // The tax-year start here is taken from the period end date, while the label above
            // uses the payment date, so the two can disagree for a period that ends in February
            // and is paid in March. The result includes the current payslip when its period is
            // processed, and the later sums therefore cover it too.
            var priorPayslips = await _context.Payslips
                .Include(p => p.Period)
                .Include(p => p.Lines)
                .Where(p => p.PayrollEmployeeId == payslip.PayrollEmployeeId && p.Period.IsProcessed && p.Period.EndDate <= payslip.Period.EndDate && p.Period.EndDate >= taxYearStart)
                .ToListAsync();

            // The check decides whether the processed payslips already carry the opening balances,
            // so that they are not counted twice. It is true only when at least one payslip exists
            // and either of two tests passes. The first passes when the summed taxable income is
            // within 10 of the opening taxable earnings, for example 49,995 against 50,000. The
            // second passes when the opening UIF is positive and the summed UIF is within 2 of it.
            // With no payslips it is false, and every opening balance is added.
            bool pastPeriodsReflectOpening = priorPayslips.Any() && 
                (System.Math.Abs(priorPayslips.Sum(p => CalculatePayslipTaxableIncome(p, payslip.PayrollEmployee)) - payslip.PayrollEmployee.OpeningBalanceTaxableEarnings) < 10m ||
                 (payslip.PayrollEmployee.OpeningBalanceUIF > 0 && System.Math.Abs(priorPayslips.Sum(p => p.UIF) - payslip.PayrollEmployee.OpeningBalanceUIF) < 2m));

            // When the check is false, each YTD figure adds its opening balance to the payslip
            // sums. For example, 30,000 from payslips plus an opening 50,000 gives 80,000.
            var ytdTaxableEarnings = priorPayslips.Sum(p => CalculatePayslipTaxableIncome(p, payslip.PayrollEmployee)) + (pastPeriodsReflectOpening ? 0 : payslip.PayrollEmployee.OpeningBalanceTaxableEarnings);
            var ytdTaxPaid = priorPayslips.Sum(p => p.PAYE) + (pastPeriodsReflectOpening ? 0 : payslip.PayrollEmployee.OpeningBalanceTaxPaid);
            var ytdUif = priorPayslips.Sum(p => p.UIF) + (pastPeriodsReflectOpening ? 0 : payslip.PayrollEmployee.OpeningBalanceUIF);
            var ytdSdl = priorPayslips.Sum(p => p.SDL) + (pastPeriodsReflectOpening ? 0 : payslip.PayrollEmployee.OpeningBalanceSDL);
            // Medical credits follow the same rule; fringe benefits always add their opening
            // balance, whatever pastPeriodsReflectOpening says.
            var ytdMedicalCredits = priorPayslips.Sum(p => p.MedicalTaxCredit) + (pastPeriodsReflectOpening ? 0 : payslip.PayrollEmployee.OpeningBalanceMedicalCredits);
            // The four excluded SARS codes are the ones shown separately as employer shares in the
            // contributions table. This list must stay in step with the same exclusion used for
            // the fringe-benefit table further down.
            var ytdFringeBenefits = priorPayslips.Sum(p => p.Lines.Where(l => l.LineType == "FringeBenefit" && l.SarsCode != "3817" && l.SarsCode != "3825" && l.SarsCode != "3828" && l.SarsCode != "4474").Sum(l => l.Amount)) + payslip.PayrollEmployee.OpeningBalanceFringeBenefits;
            // Any line of any type counts when its description contains "ER " or "Employer ". The
            // match is ordinal and case-sensitive, so "er " or "EMPLOYER" do not match. No opening
            // balance is added to this total.
            var ytdCompanyContrib = priorPayslips.Sum(p => p.Lines.Where(l => l.Description.Contains("ER ") || l.Description.Contains("Employer ")).Sum(l => l.Amount));

            // Only one page template is defined, and QuestPDF flows the content onto further pages
            // of the same layout if it does not fit on one.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    // The default style applies to all text on the page unless a call below
                    // overrides the size or weight.
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Inter"));

                    page.Header()
                        .BorderBottom(1)
                        .PaddingBottom(5)
                        .Row(row =>
                        {
                            // Left: Company Details
                            row.RelativeItem().Column(col =>
                            {
                                // Each reference line below is printed only when its value is
                                // non-empty, so a missing reference leaves no blank label.
                                col.Item().Text(company.CompanyName).FontSize(14).SemiBold();
                                col.Item().Text(company.AddressDetails ?? "").FontSize(8).FontColor(Colors.Grey.Medium);
                                if (!string.IsNullOrEmpty(company.RegistrationNo)) col.Item().Text($"Reg No: {company.RegistrationNo}").FontSize(7);
                                if (!string.IsNullOrEmpty(company.PayeReference)) col.Item().Text($"PAYE: {company.PayeReference}").FontSize(7);
                                if (!string.IsNullOrEmpty(company.UifReference)) col.Item().Text($"UIF: {company.UifReference}").FontSize(7);
                                if (!string.IsNullOrEmpty(company.SdlReference)) col.Item().Text($"SDL: {company.SdlReference}").FontSize(7);
                            });

                            // Middle: Payslip Centered Title & Dates
                            row.RelativeItem().AlignCenter().Column(col =>
                            {
                                col.Item().AlignCenter().Text("PAYSLIP").FontSize(20).ExtraBold().FontColor(Colors.Blue.Medium);
                                // The "/" in this custom format is the current culture's date
                                // separator, so it may not print as a slash in every culture.
                                col.Item().AlignCenter().Text($"Pay Date: {payDate:dd/MM/yyyy}").SemiBold();

                                // The label is the one computed from the payment date, not the
                                // start date used to select the YTD payslips.
                                col.Item().AlignCenter().Text("Tax Year: " + taxYear).FontSize(8);
                            });
                        });

                    page.Content()
                        .PaddingVertical(10)
                        .Column(col =>
                        {
                            // Employee Details and Code & Rate Details
                            col.Item().Border(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Row(row =>
                            {
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text("EMPLOYEE INFORMATION").FontSize(8).SemiBold().FontColor(Colors.Grey.Medium);
                                    // Missing names print as empty text around the space. The ID
                                    // and tax number below are also printed as stored, with no
                                    // fallback text.
                                    c.Item().Text($"{payslip.PayrollEmployee.FirstName} {payslip.PayrollEmployee.LastName}").SemiBold().FontSize(11);
                                    c.Item().Text("Job Title: " + (payslip.PayrollEmployee.JobTitle ?? "Employee")).Italic();
                                    c.Item().Text("ID Number: " + payslip.PayrollEmployee.SA_ID);
                                    c.Item().Text("Tax Number: " + payslip.PayrollEmployee.TaxNumber);
                                });

                                row.Spacing(10);

                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text("CODE & RATE DETAILS").FontSize(8).SemiBold().FontColor(Colors.Grey.Medium);
                                    c.Item().Text("Employee Code: " + (payslip.PayrollEmployee.EmployeeCode ?? "N/A")).SemiBold();
                                    c.Item().Text($"Payment Basis: {payslip.PayrollEmployee.Frequency}");
                                    // The N2 figures in this block are formatted with the current
                                    // culture's separators and two decimals.
                                    c.Item().Text($"Hourly Rate: {payslip.PayrollEmployee.HourlyRate:N2}");
                                    c.Item().Text($"Std Hours: {payslip.PayrollEmployee.StandardMonthlyHours:N2}");
                                });

                                row.Spacing(10);

                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text("PAYMENT & BANK DETAILS").FontSize(8).SemiBold().FontColor(Colors.Grey.Medium);
                                    c.Item().Text($"Pay Method: {payslip.PayrollEmployee.PaymentMethod}");
                                    // Bank, account and branch are shown together only when an
                                    // account number exists. Otherwise the block shows just the
                                    // payment method.
                                    if (!string.IsNullOrEmpty(payslip.PayrollEmployee.AccountNumber))
                                    {
                                        c.Item().Text("Bank: " + payslip.PayrollEmployee.BankName);
                                        c.Item().Text("Account: " + payslip.PayrollEmployee.AccountNumber);
                                        c.Item().Text("Branch: " + payslip.PayrollEmployee.BranchCode);
                                    }
                                });
                            });

                            col.Item().PaddingTop(15).Row(row =>
                            {
                                // Columns: Earnings on Left, Deductions on Right
                                row.RelativeItem().Column(leftCol =>
                                {
                                    leftCol.Item().Text("EARNINGS").Bold().FontSize(10).FontColor(Colors.Blue.Medium);
                                    leftCol.Item().Table(t =>
                                    {
                                        t.ColumnsDefinition(columns =>
                                        {
                                            // The relative widths of 3:1:1:1 give the description
                                            // half of the table width.
                                            columns.RelativeColumn(3); // Description
                                            columns.RelativeColumn(1); // Qty
                                            columns.RelativeColumn(1); // Rate
                                            columns.RelativeColumn(1); // Amount
                                        });

                                        // The table header repeats at the top of each page if the
                                        // table breaks across pages.
                                        t.Header(header =>
                                        {
                                            header.Cell().Element(CellStyle).Text("Description");
                                            header.Cell().Element(CellStyle).AlignRight().Text("Qty");
                                            header.Cell().Element(CellStyle).AlignRight().Text("Rate");
                                            header.Cell().Element(CellStyle).AlignRight().Text("Amount");
                                        });

                                        // Only Earnings and Allowance lines are listed here. Other
                                        // line types appear in their own sections or not at all.
                                        var earnings = payslip.Lines.Where(l => l.LineType == "Earnings" || l.LineType == "Allowance").ToList();
                                        foreach (var line in earnings)
                                        {
                                            t.Cell().Element(ItemCellStyle).Text(line.Description);
                                            // A zero or negative quantity or rate prints as a
                                            // blank cell, while the amount is always shown.
                                            t.Cell().Element(ItemCellStyle).AlignRight().Text(line.Quantity > 0 ? line.Quantity.ToString("N2") : "");
                                            t.Cell().Element(ItemCellStyle).AlignRight().Text(line.Rate > 0 ? $"{line.Rate:N2}" : "");
                                            t.Cell().Element(ItemCellStyle).AlignRight().Text($"{line.Amount:N2}");
                                        }
                                    });

                                    leftCol.Item().Background(Colors.Grey.Lighten4).Padding(5).Row(r => {
                                        r.RelativeItem().Text("Total Earnings").Bold().FontSize(10);
                                        // The total is the stored GrossEarnings, not a sum of the
                                        // rows above, so the two can differ if the gross includes
                                        // lines of other types.
                                        r.RelativeItem().AlignRight().Text($"{payslip.GrossEarnings:N2}").Bold().FontSize(10);
                                    });
                                });

                                row.Spacing(20);

                                row.RelativeItem().Column(rightCol =>
                                {
                                    rightCol.Item().Text("DEDUCTIONS").Bold().FontSize(10).FontColor(Colors.Blue.Medium);
                                    rightCol.Item().Table(t =>
                                    {
                                        t.ColumnsDefinition(columns =>
                                        {
                                            columns.RelativeColumn(3); // Description
                                            columns.RelativeColumn(1); // Open Bal
                                            columns.RelativeColumn(1); // Amount
                                        });

                                        t.Header(header =>
                                        {
                                            header.Cell().Element(CellStyle).Text("Description");
                                            header.Cell().Element(CellStyle).AlignRight().Text("Open Bal");
                                            header.Cell().Element(CellStyle).AlignRight().Text("Amount");
                                        });

                                        // Deduction, Statutory and Loan lines all share this
                                        // table. Only Loan lines can fill the opening balance
                                        // column.
                                        var deductions = payslip.Lines.Where(l => l.LineType == "Deduction" || l.LineType == "Statutory" || l.LineType == "Loan").ToList();
                                        foreach (var line in deductions)
                                        {
                                            t.Cell().Element(ItemCellStyle).Text(line.Description);
                                            
                                            string openBalStr = "";
                                            if (line.LineType == "Loan")
                                            {
                                                // The loan is matched when the line description
                                                // contains its reference, and the first such loan
                                                // wins. Adding the line amount back to
                                                // CurrentBalance shows the balance before this
                                                // deduction, so 4,000 remaining after a 500
                                                // deduction prints 4,500.
                                                var loan = payslip.PayrollEmployee.Loans.FirstOrDefault(l => line.Description.Contains(l.LoanReference));
                                                // An unmatched loan line leaves the opening balance
                                                // cell empty but still prints its amount.
                                                if (loan != null)
                                                    openBalStr = $"{(loan.CurrentBalance + line.Amount):N2}";
                                            }
                                            t.Cell().Element(ItemCellStyle).AlignRight().Text(openBalStr);
                                            t.Cell().Element(ItemCellStyle).AlignRight().Text($"{line.Amount:N2}");
                                        }
                                    });

                                    rightCol.Item().Background(Colors.Grey.Lighten4).Padding(5).Row(r => {
                                        r.RelativeItem().Text("Total Deductions").Bold().FontSize(10);
                                        // The minus sign is added in the text, so the stored
                                        // TotalDeductions is expected to be positive. A negative
                                        // value would print as "--".
                                        r.RelativeItem().AlignRight().Text($"-{payslip.TotalDeductions:N2}").Bold().FontSize(10).FontColor(Colors.Red.Medium);
                                    });

                                    rightCol.Item().PaddingTop(5).Background(Colors.Blue.Lighten5).Padding(5).Row(r => {
                                        r.RelativeItem().Text("NETT PAY").ExtraBold().FontSize(12).FontColor(Colors.Blue.Medium);
                                        // Net pay is the stored figure and is not recomputed from
                                        // the totals shown.
                                        r.RelativeItem().AlignRight().Text($"{payslip.NetPay:N2}").ExtraBold().FontSize(12).FontColor(Colors.Blue.Medium);
                                    });
                                });
                            });

                            // YTD and Compliance Sections
                            col.Item().PaddingTop(15).Row(row =>
                            {
                                row.RelativeItem().Column(leftCol =>
                                {
                                    leftCol.Item().Text("COMPANY CONTRIBUTIONS").Bold().FontSize(9).FontColor(Colors.Grey.Darken2);
                                    leftCol.Item().Table(t =>
                                    {
                                        t.ColumnsDefinition(columns =>
                                        {
                                            columns.RelativeColumn(3);
                                            columns.RelativeColumn(1);
                                        });

                                        // The stored UIF and SDL amounts are printed under these
                                        // labels as they are. No percentage is applied here.
                                        t.Cell().Element(ItemCellStyle).Text("UIF (Employer Share 1%)");
                                        t.Cell().Element(ItemCellStyle).AlignRight().Text($"{payslip.UIF:N2}");

                                        t.Cell().Element(ItemCellStyle).Text("SDL (Employer Share 1%)");
                                        t.Cell().Element(ItemCellStyle).AlignRight().Text($"{payslip.SDL:N2}");

                                        // Each employer-share row appears only when a
                                        // FringeBenefit line with that SARS code exists, and only
                                        // the first such line is used. Any duplicate with the same
                                        // code is not shown.
                                        var medicalLine = payslip.Lines.FirstOrDefault(l => l.LineType == "FringeBenefit" && l.SarsCode == "4474");
                                        if (medicalLine != null)
                                        {
                                            t.Cell().Element(ItemCellStyle).Text("Medical Aid (Employer Share)");
                                            t.Cell().Element(ItemCellStyle).AlignRight().Text($"{medicalLine.Amount:N2}");
                                        }

                                        var pensionLine = payslip.Lines.FirstOrDefault(l => l.LineType == "FringeBenefit" && l.SarsCode == "3817");
                                        if (pensionLine != null)
                                        {
                                            t.Cell().Element(ItemCellStyle).Text("Pension Fund (Employer Share)");
                                            t.Cell().Element(ItemCellStyle).AlignRight().Text($"{pensionLine.Amount:N2}");
                                        }

                                        var providentLine = payslip.Lines.FirstOrDefault(l => l.LineType == "FringeBenefit" && l.SarsCode == "3825");
                                        if (providentLine != null)
                                        {
                                            t.Cell().Element(ItemCellStyle).Text("Provident Fund (Employer Share)");
                                            t.Cell().Element(ItemCellStyle).AlignRight().Text($"{providentLine.Amount:N2}");
                                        }

                                        var raLine = payslip.Lines.FirstOrDefault(l => l.LineType == "FringeBenefit" && l.SarsCode == "3828");
                                        if (raLine != null)
                                        {
                                            t.Cell().Element(ItemCellStyle).Text("Retirement Annuity (Employer Share)");
                                            t.Cell().Element(ItemCellStyle).AlignRight().Text($"{raLine.Amount:N2}");
                                        }
                                    });

                                    // These are the fringe benefits that are not employer shares,
                                    // with the same four codes excluded as in the YTD fringe
                                    // total. The section and its heading are omitted when there
                                    // are none.
                                    var fringeLines = payslip.Lines.Where(l => l.LineType == "FringeBenefit" && l.SarsCode != "3817" && l.SarsCode != "3825" && l.SarsCode != "3828" && l.SarsCode != "4474").ToList();
                                    if (fringeLines.Any())
                                    {
                                        leftCol.Item().PaddingTop(10).Text("FRINGE BENEFITS (NON-CASH)").Bold().FontSize(9).FontColor(Colors.Grey.Darken2);
                                        leftCol.Item().Table(t =>
                                        {
                                            t.ColumnsDefinition(columns =>
                                            {
                                                columns.RelativeColumn(3);
                                                columns.RelativeColumn(1);
                                            });

                                            foreach (var fl in fringeLines)
                                            {
                                                t.Cell().Element(ItemCellStyle).Text(fl.Description);
                                                t.Cell().Element(ItemCellStyle).AlignRight().Text($"{fl.Amount:N2}");
                                            }
                                        });
                                    }
                                });

                                row.Spacing(20);

                                row.RelativeItem().Column(rightCol =>
                                {
                                    // The figures in this table are the YTD values computed before
                                    // the layout began. None of them is recalculated here.
                                    rightCol.Item().Text("YTD TOTALS (TAX YEAR)").Bold().FontSize(9).FontColor(Colors.Grey.Darken2);
                                    rightCol.Item().Table(t =>
                                    {
                                        t.ColumnsDefinition(columns =>
                                        {
                                            columns.RelativeColumn(3);
                                            columns.RelativeColumn(1);
                                        });

                                        t.Cell().Element(ItemCellStyle).Text("Taxable Earnings");
                                        t.Cell().Element(ItemCellStyle).AlignRight().Text($"{ytdTaxableEarnings:N2}");

                                        t.Cell().Element(ItemCellStyle).Text("Taxable Company Contributions");
                                        // The employer contributions figure is the
                                        // description-matched total, which adds no opening
                                        // balance.
                                        t.Cell().Element(ItemCellStyle).AlignRight().Text($"{ytdCompanyContrib:N2}");

                                        t.Cell().Element(ItemCellStyle).Text("Taxable Fringe Benefits");
                                        t.Cell().Element(ItemCellStyle).AlignRight().Text($"{ytdFringeBenefits:N2}");

                                        t.Cell().Element(ItemCellStyle).Text("Provision for Tax on Annual Bonus");
                                        // The bonus tax provision is always printed as a fixed
                                        // 0.00 and is not computed anywhere in this method.
                                        t.Cell().Element(ItemCellStyle).AlignRight().Text("0.00");

                                        t.Cell().Element(ItemCellStyle).Text("Tax Paid (PAYE)");
                                        t.Cell().Element(ItemCellStyle).AlignRight().Text($"{ytdTaxPaid:N2}");

                                        t.Cell().Element(ItemCellStyle).Text("Medical Tax Credits");
                                        // Medical credits include their opening balance only when
                                        // the payslips were not found to already reflect it.
                                        t.Cell().Element(ItemCellStyle).AlignRight().Text($"{ytdMedicalCredits:N2}");
                                    });
                                });
                            });

                            // Leave Blocks
                            col.Item().PaddingTop(15).Text("LEAVE BALANCE DETAILS").Bold().FontSize(10).FontColor(Colors.Blue.Medium);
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
                                // The F4 format shows four decimals, so fractional accruals such
                                // as 1.9231 for a fortnightly 50/26 are not rounded away.
                                leaveTable.Cell().Element(ItemCellStyle).AlignRight().Text($"{leaveBalance:F4}");
                            });

                            // Footer Details
                            var infoLines = payslip.Lines.Where(l => l.LineType == "InfoOnly").ToList();
                            if (infoLines.Any())
                            {
                                col.Item().PaddingTop(10).Text("ADDITIONAL DETAILS").Bold().FontSize(8).FontColor(Colors.Grey.Medium);
                                foreach (var il in infoLines)
                                {
                                    col.Item().Text(il.Description).FontSize(8).Italic();
                                }
                            }

                            col.Item().PaddingTop(15).AlignCenter().Text("This is a BCEA and SARS compliant payslip generated by Talnomex.").FontSize(7).FontColor(Colors.Grey.Medium);
                        });

                    // The page numbers and total pages are filled in by QuestPDF at render time,
                    // so the footer stays correct if the content spills onto more pages.
                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Talnomex Payroll Compliance Engine v1.0.3 - Page ");
                        x.CurrentPageNumber();
                        x.Span(" of ");
                        x.TotalPages();
                    });
                });
            });

            using (var stream = new MemoryStream())
            {
                // Rendering happens here, after the whole layout is defined. Any layout error
                // surfaces from this call, not from the lambdas above.
                document.GeneratePdf(stream);
                // ToArray returns the rendered bytes as a separate array, so the stream can be
                // disposed when the using block ends.
                return stream.ToArray();
            }
        }
    }
}
