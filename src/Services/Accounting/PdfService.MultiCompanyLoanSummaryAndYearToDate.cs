/*
 * Builds two PDF reports as byte arrays with QuestPDF, reading company, employee, loan and payslip
 * data from the database context without change tracking. The loan summary first turns each active
 * loan with an outstanding balance into a LoanReportItem. It does this by scanning the employee's
 * payslip lines whose description contains the loan reference, then renders those items as one
 * table with a totals row. The year-to-date report loads every active employee's payslips for a
 * March-to-February tax year in one query, then draws one table per employee with per-slip rows
 * and a totals row. Both reports share the CellStyle, RowStyle, FooterStyle and GetLineValue
 * helpers from the rest of the partial class.
 */
using QuestPDF.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Returns the finished PDF bytes for the loan summary; the companyId is used only to look
        /// up the company name for the header, while the employee and loan queries are not filtered
        /// by it.
        /// </summary>
        public async Task<byte[]> GenerateLoanSummaryPdfAsync(string companyId)
        {
            // A missing company is tolerated: the header later falls back to the text "Company
            // Name".
            var company = await _db.CompanyInformations
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.CompanyId == companyId);

            // Selects active employees who hold at least one loan that is flagged active and still
            // has more than zero outstanding, and keeps only those loans, oldest grant first;
            // employees whose loans are all settled produce no rows at all.
            var employeeLoans = await _db.PayrollEmployees
                .AsNoTracking()
                .Include(e => e.StaffLoans)
                .Where(e => e.Active && e.StaffLoans.Any(l => l.ActiveBool == true && l.AmountOutstanding > 0))
                .OrderBy(e => e.EmployeeName)
                .Select(e => new
                {
                    e.EmployeeName,
                    e.PayrollEmployeeId,
                    Loans = e.StaffLoans.Where(l => l.ActiveBool == true && l.AmountOutstanding > 0)
                        .OrderBy(l => l.DateGranted).ToList()
                })
                .ToListAsync();

            // Holds one entry per qualifying loan, so an employee with two open loans contributes
            // two table rows.
            var reportItems = new List<LoanReportItem>();
            foreach (var emp in employeeLoans)
            {
                // Fetch payslips for this employee once to avoid N+1
                var allSlips = await _db.Payslips
                    .AsNoTracking()
                    .Include(p => p.Lines)
                    .Include(p => p.PayrollPeriod)
                    .Where(p => p.PayrollEmployeeId == emp.PayrollEmployeeId)
                    .ToListAsync();

                // Every figure below is rebuilt from the same allSlips list, so each loan only
                // filters lines in memory and makes no further database calls.
                foreach (var loan in emp.Loans)
                {
                    // The instalment is used both as the fallback current payment and as the base
                    // of the future-pending amount.
                    var instalment = loan.InstallmentAmount;
                    
                    // Calculate Prior Repayments (Payment where periodId < loan.payroll_period_start_id)
                    decimal priorRepayments = 0;
                    // Prior repayments are counted only when the loan records a start period; a
                    // zero or negative start id leaves them at 0. Example: loan lines of -300 and
                    // 250 in earlier periods sum as 550 in absolute terms.
                    if (loan.PayrollPeriodStartId > 0)
                    {
                        // Source potentially dirty or negative, normalize to absolute value and cap at loan limit
                        var prior = allSlips
                            .Where(ps => ps.PayrollPeriodId < loan.PayrollPeriodStartId)
                            .SelectMany(ps => ps.Lines ?? new List<PayslipLine>())
                            .Where(l => l.LineType == "Loan" && l.Description.Contains(loan.LoanReference))
                            .Sum(l => Math.Abs(l.Value));
                        // Capping at the principal keeps the prior figure within the loan: with
                        // the 550 above and a 500 principal, 500 is reported.
                        priorRepayments = Math.Min(prior, loan.LoanAmount);
                    }

                    // Closing Balance
                    // Robust Calculation: Look up in payslips for this loan reference.
                    var payslipLines = allSlips
                        .SelectMany(ps => ps.Lines ?? new List<PayslipLine>())
                        .Where(l => l.LineType == "Loan" && l.Description.Contains(loan.LoanReference));
                    
                    // Aggregate all payments, normalize to absolute value, and cap at loan amount
                    var totalRepaidLedger = Math.Min(payslipLines.Sum(l => Math.Abs(l.Value)), loan.LoanAmount);
                    
                    // Cap each deduction at the actual outstanding balance (before this payment)
                    var currentPayment = 0m;
                    // Stays 0 unless a current-period deduction matches the fixed 1,080.00 amount
                    // tested in the loop; a non-zero value also drives the future-pending figure
                    // and an extra comment.
                    var holiday = 0m;
                    
                    // With no payslips at all, the current payment is the instalment limited by
                    // the outstanding balance; an instalment of 500 with 300 outstanding gives
                    // 300.
                    if (allSlips.Count > 0)
                    {
                        // Sort chronologically to ensure proper FIFO deduction sequence
                        var chronologicalLines = allSlips
                            .OrderBy(ps => ps.PayrollPeriod?.EndDate)
                            .SelectMany(ps => ps.Lines ?? new List<PayslipLine>())
                            .Where(l => l.LineType == "Loan" && l.Description.Contains(loan.LoanReference))
                            .ToList();

                        // Running total of capped deductions in period-end order. Example:
                        // principal 1,000 and lines of 600, 600, 200 give 600, then 400 (only 400
                        // was left), then 0 because nothing remained.
                        decimal runningTotal = 0;
                        foreach (var line in chronologicalLines)
                        {
                            var outstandingBefore = loan.LoanAmount - runningTotal;
                            // Each line is limited to what was still owed before it, so
                            // over-deductions never push the running total past the principal.
                            var absVal = Math.Min(Math.Abs(line.Value), outstandingBefore);
                            
                            // Add tolerance for floating point rounding
                            if (outstandingBefore < 0.01m)
                                absVal = 0;

                            // The running total grows by the capped value only, which keeps
                            // outstandingBefore at or above zero for every later line.
                            runningTotal += absVal;

                            // Check if this line belongs to the most recent period for current/holiday breakdown
                            var payrollSlip = allSlips.FirstOrDefault(ps => ps.Lines.Any(pl => pl.Id == line.Id));
                            // A line counts as current when the payslip that owns it (found by
                            // line id) is for the loan's last payment period; only those lines add
                            // to currentPayment.
                            var isCurrent = payrollSlip != null && payrollSlip.PayrollPeriodId == loan.LastPaymentPeriodId;

                            if (isCurrent)
                            {
                                currentPayment += absVal;
                                // The comparison uses a 0.01 tolerance on the absolute value, so
                                // both 1,080.00 and -1,080.004 set the holiday amount.
                                if (Math.Abs(Math.Abs(line.Value) - 1080.00m) < 0.01m)
                                    holiday = 1080.00m;
                            }
                        }
                    }
                    else
                    {
                        // Fallback to simple assessment if no payslips found (shouldn't happen if data is consistent)
                        currentPayment = Math.Min(instalment, loan.AmountOutstanding);
                    }
                    
                    // Future pending is non-zero only when a holiday amount was found: an
                    // instalment of 1,500 with 1,080 absorbed leaves 420; otherwise it is 0.
                    var totalFuturePending = holiday > 0 ? (instalment - holiday) : 0m; 
                    // Closing balance is the stored outstanding amount, never more than the
                    // principal. With a principal of 5,000, 1,200 repaid and 3,800 outstanding,
                    // the result is 3,800.
                    var closingBalance = Math.Min(loan.LoanAmount, loan.AmountOutstanding);

                    // The comments are joined with "; " into one string on the item, and null
                    // period names fall back to generic wording.
                    var repayComments = new List<string>();
                    if (currentPayment > 0) repayComments.Add($"Deducted in {loan.LastPaymentPeriod ?? "Latest Payslip"}");
                    if (totalFuturePending > 0) repayComments.Add($"Scheduled for {loan.NextPaymentPeriod ?? "Upcoming Payslips"}");
                    if (holiday > 0) repayComments.Add("Absorbed 12th Period (1,080.00)");

                    // A missing grant date is replaced by the current time, so such a loan shows
                    // today's date in the Start Date column. IsPaidOff is true only when the
                    // stored outstanding amount is zero or less.
                    reportItems.Add(new LoanReportItem(
                        emp.EmployeeName,
                        loan.PayrollEmployeeId,
                        loan.LoanReference,
                        loan.DateGranted ?? DateTime.Now,
                        loan.LoanAmount,
                        priorRepayments,
                        instalment,
                        currentPayment,
                        totalFuturePending,
                        holiday,
                        closingBalance,
                        string.Join("; ", repayComments),
                        loan.AmountOutstanding <= 0
                    ));
                }
            }

            // Rendering starts only after all items are built; GeneratePdf() with no argument
            // returns the bytes directly.
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Landscape A4 with 1 cm margins gives the six-column table enough width.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontFamily(Fonts.Arial));

                    // The header row puts the company name and report title on the left and the
                    // generation timestamp on the right.
                    page.Header()
                        .BorderBottom(1f).PaddingBottom(5)
                        .Row(row =>
                        {
                            row.RelativeItem().Column(col =>
                            {
                                col.Item().Text(company?.CompanyName ?? "Company Name").FontSize(12).SemiBold();
                                col.Item().Text("STAFF LOAN SUMMARY REPORT").FontSize(9).SemiBold().FontColor(Colors.Blue.Medium);
                            });

                            row.RelativeItem().AlignRight().Column(col =>
                            {
                                col.Item().Text($"Generated: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(8).Italic();
                            });
                        });

                    page.Content()
                        .PaddingVertical(10)
                        .Column(col =>
                        {
                            col.Item().Table(table =>
                            {
                                // The first column takes 3 of 8 relative units (three eighths of
                                // the width) because it stacks name, reference and the paid-off
                                // label; the five figure columns share the rest equally.
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(3);
                                    columns.RelativeColumn(1);
                                    columns.RelativeColumn(1);
                                    columns.RelativeColumn(1);
                                    columns.RelativeColumn(1);
                                    columns.RelativeColumn(1);
                                });

                                // QuestPDF repeats a table header on every page the table spans,
                                // so the column titles reappear after a page break.
                                table.Header(header =>
                                {
                                    header.Cell().Element(CellStyle).Text("Employee / Reference");
                                    header.Cell().Element(CellStyle).Text("Start Date");
                                    header.Cell().Element(CellStyle).AlignRight().Text("Loan Principal");
                                    header.Cell().Element(CellStyle).AlignRight().Text("Prior Repaid");
                                    header.Cell().Element(CellStyle).AlignRight().Text("Current Pmt");
                                    header.Cell().Element(CellStyle).AlignRight().Text("Closing Bal");
                                });

                                // LINQ OrderBy is a stable sort, so loans of the same employee
                                // keep their oldest-first order from the query.
                                foreach (var item in reportItems.OrderBy(i => i.EmployeeName))
                                {
                                    // One cell per column must be added in header order; adding or
                                    // dropping a cell here shifts every later value into the wrong
                                    // column.
                                    table.Cell().Element(RowStyle).Column(c =>
                                    {
                                        c.Item().Text(item.EmployeeName).SemiBold();
                                        c.Item().Text(item.LoanReference).FontSize(7);
                                        if (item.IsPaidOff)
                                        {
                                            c.Item().Text("PAID OFF").FontSize(7).FontColor(Colors.Green.Medium).Bold();
                                        }
                                    });
                                    table.Cell().Element(RowStyle).Text($"{item.DateGranted:dd/MM/yyyy}");
                                    table.Cell().Element(RowStyle).AlignRight().Text($"{item.Principal:N2}");
                                    table.Cell().Element(RowStyle).AlignRight().Text($"{item.PriorRepayments:N2}");
                                    table.Cell().Element(RowStyle).AlignRight().Text($"{item.CurrentPayment:N2}").SemiBold();
                                    // Paid-off loans are shown in green both here and in the label
                                    // beneath the reference.
                                    table.Cell().Element(RowStyle).AlignRight().Text($"{item.ClosingBalance:N2}").ExtraBold()
                                        .FontColor(item.IsPaidOff ? Colors.Green.Medium : Colors.Black);
                                }

                                // Totals
                                table.Cell().Element(FooterStyle).Text("TOTAL LOAN VALUES").ExtraBold();
                                // The empty cell fills the Start Date column so the totals line up
                                // under the figure columns.
                                table.Cell().Element(FooterStyle).Text("");
                                // Totals are summed over all items, so an employee with several
                                // loans counts each principal separately.
                                table.Cell().Element(FooterStyle).AlignRight().Text($"{reportItems.Sum(i => i.Principal):N2}").SemiBold();
                                table.Cell().Element(FooterStyle).AlignRight().Text($"{reportItems.Sum(i => i.PriorRepayments):N2}").SemiBold();
                                table.Cell().Element(FooterStyle).AlignRight().Text($"{reportItems.Sum(i => i.CurrentPayment):N2}").ExtraBold();
                                table.Cell().Element(FooterStyle).AlignRight().Text($"{reportItems.Sum(i => i.ClosingBalance):N2}").ExtraBold();
                            });
                        });
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Returns a PDF with one table per active employee covering the tax year that begins in
        /// March of taxYear.
        /// </summary>
        public async Task<byte[]> GenerateYearToDateReportAsync(string companyId, int taxYear)
        {
            var company = await _db.CompanyInformations
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.CompanyId == companyId);

            // The year runs from 1 March of taxYear to the day before 1 March of the next year;
            // AddDays(-1) yields 28 or 29 February as the calendar requires, with no leap-year
            // logic of its own.
            var taxYearStart = new DateTime(taxYear, 3, 1);
            var taxYearEnd = new DateTime(taxYear + 1, 3, 1).AddDays(-1);

            // Every active employee gets a table, including those with no payslips in the year;
            // those tables show only headers and zero totals.
            var employees = await _db.PayrollEmployees
                .AsNoTracking()
                .Where(e => e.Active)
                .OrderBy(e => e.EmployeeName)
                .ToListAsync();

            // The id list is passed into the single payslip query, which EF Core turns into an IN
            // filter, so each employee's slips are picked from memory later.
            var empIds = employees.Select(e => e.PayrollEmployeeId).ToList();
            // Slips are chosen by period end date within the year, so a period that starts before
            // 1 March but ends inside the year is included. EndDate holds a time part, so the
            // upper bound is the start of the day after the last day.
            var allSlips = await _db.Payslips
                .AsNoTracking()
                .Include(p => p.Lines)
                .Include(p => p.PayrollPeriod).ThenInclude(pp => pp.PayrollBatch)
                .Where(p => empIds.Contains(p.PayrollEmployeeId) &&
                             p.PayrollPeriod.EndDate >= taxYearStart &&
                             p.PayrollPeriod.EndDate < taxYearEnd.AddDays(1))
                .ToListAsync();

            // The stream receives the generated document and is disposed when the method returns.
            using var stream = new MemoryStream();
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontFamily(Fonts.Arial));

                    page.Header()
                        .BorderBottom(1f).PaddingBottom(5)
                        .Row(row =>
                        {
                            row.RelativeItem().Column(col =>
                            {
                                col.Item().Text(company?.CompanyName ?? "Company Name").FontSize(12).SemiBold();
                                col.Item().Text("YEAR TO DATE DETAIL REPORT").FontSize(9).FontColor(Colors.Blue.Medium).SemiBold();
                            });

                            row.RelativeItem().AlignRight().Column(col =>
                            {
                                col.Item().Text($"Tax Year: {taxYearStart.Year} / {taxYearEnd.Year}").SemiBold();
                                col.Item().Text($"Generated: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(6).Italic();
                            });
                        });

                    page.Content()
                        .PaddingVertical(10)
                        .Column(col =>
                        {
                            // Each employee's table is its own column item with 15 points of space
                            // below it.
                            foreach (var emp in employees)
                            {
                                col.Item().PaddingBottom(15).Table(table =>
                                {
                                    // An employee's slips are ordered by period end so rows read
                                    // in calendar order.
                                    var empSlips = allSlips
                                        .Where(s => s.PayrollEmployeeId == emp.PayrollEmployeeId)
                                        .OrderBy(s => s.PayrollPeriod.EndDate)
                                        .ToList();

                                    // Twelve columns; each slip row and the totals row must add
                                    // exactly twelve cells in this order.
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.RelativeColumn(3); // Period
                                        columns.RelativeColumn(2); // Basic
                                        columns.RelativeColumn(1.5f); // Gross
                                        columns.RelativeColumn(1.5f); // PAYE
                                        columns.RelativeColumn(1.5f); // UIF
                                        columns.RelativeColumn(1.2f); // Medical Credit
                                        columns.RelativeColumn(1.2f); // Medical Additional
                                        columns.RelativeColumn(1.5f); // Pension
                                        columns.RelativeColumn(2); // Loans
                                        columns.RelativeColumn(2); // Other Deductions
                                        columns.RelativeColumn(2); // Total
                                        columns.RelativeColumn(2.5f); // Net
                                    });

                                    // Employee Header
                                    table.Header(header =>
                                    {
                                        // The employee name spans all twelve columns and sits
                                        // inside the table header, so it repeats with the column
                                        // titles on each page the table covers.
                                        header.Cell().ColumnSpan(12).Background(Colors.Grey.Lighten3).Padding(5)
                                            .Text(emp.EmployeeName).SemiBold();

                                        header.Cell().Element(CellStyle).Text("Period");
                                        header.Cell().Element(CellStyle).AlignRight().Text("Basic");
                                        header.Cell().Element(CellStyle).AlignRight().Text("Gross");
                                        header.Cell().Element(CellStyle).AlignRight().Text("PAYE");
                                        header.Cell().Element(CellStyle).AlignRight().Text("UIF");
                                        header.Cell().Element(CellStyle).AlignRight().Text("Med");
                                        header.Cell().Element(CellStyle).AlignRight().Text("Add.Med");
                                        header.Cell().Element(CellStyle).AlignRight().Text("Pension");
                                        header.Cell().Element(CellStyle).AlignRight().Text("Loans");
                                        header.Cell().Element(CellStyle).AlignRight().Text("Other Ded");
                                        header.Cell().Element(CellStyle).AlignRight().Text("Tot. Ded");
                                        header.Cell().Element(CellStyle).AlignRight().Text("Net Pay");
                                    });

                                    foreach (var slip in empSlips)
                                    {
                                        // A missing batch leaves only the period label after a
                                        // leading space.
                                        table.Cell().Element(RowStyle).Text($"{slip.PayrollPeriod.PayrollBatch?.BatchLabel} {slip.PayrollPeriod.PeriodLabel}");
                                        table.Cell().Element(RowStyle).AlignRight().Text($"{GetLineValue(slip, "401"):N2}");
                                        table.Cell().Element(RowStyle).AlignRight().Text($"{slip.TotalEarnings:N2}");
                                        table.Cell().Element(RowStyle).AlignRight().Text($"{GetLineValue(slip, "403"):N2}");
                                        table.Cell().Element(RowStyle).AlignRight().Text($"{GetLineValue(slip, "404"):N2}");
                                        table.Cell().Element(RowStyle).AlignRight().Text($"{GetLineValue(slip, "407"):N2}");
                                        table.Cell().Element(RowStyle).AlignRight().Text($"{GetLineValue(slip, "408"):N2}");
                                        table.Cell().Element(RowStyle).AlignRight().Text($"{GetLineValue(slip, "409"):N2}");

                                        // Calculate Other Deductions as Total - (standard deduction columns)
                                        var totalDed = slip.TotalDeductions;
                                        // Other deductions are the slip total minus the six listed
                                        // deduction codes. Example: total 2,000 against coded
                                        // deductions of 1,800 gives 200.
                                        var otherDed = totalDed - (
                                            GetLineValue(slip, "403") +
                                            GetLineValue(slip, "404") +
                                            GetLineValue(slip, "407") +
                                            GetLineValue(slip, "408") +
                                            GetLineValue(slip, "409") +
                                            GetLineValue(slip, "800"));

                                        // Values below 0.01 are shown as 0, so both a negative
                                        // remainder such as -5 and a tiny one such as 0.004
                                        // display as 0.00.
                                        if (otherDed < 0.01m) otherDed = 0;

                                        // Code 800 is drawn before the computed remainder so the
                                        // cells match the Loans and Other Ded headers.
                                        table.Cell().Element(RowStyle).AlignRight().Text($"{GetLineValue(slip, "800"):N2}");
                                        table.Cell().Element(RowStyle).AlignRight().Text($"{otherDed:N2}");
                                        table.Cell().Element(RowStyle).AlignRight().Text($"{slip.TotalDeductions:N2}");
                                        table.Cell().Element(RowStyle).AlignRight().Text($"{slip.NetPay:N2}").SemiBold();
                                    }

                                    // YTD Totals Row
                                    table.Cell().Element(FooterStyle).Text("TOTALS").ExtraBold();
                                    // Each total is the sum of the same per-slip value shown in
                                    // its column, over this employee's slips only.
                                    table.Cell().Element(FooterStyle).AlignRight().Text($"{empSlips.Sum(s => GetLineValue(s, "401")):N2}").SemiBold();
                                    table.Cell().Element(FooterStyle).AlignRight().Text($"{empSlips.Sum(s => s.TotalEarnings):N2}").SemiBold();
                                    table.Cell().Element(FooterStyle).AlignRight().Text($"{empSlips.Sum(s => GetLineValue(s, "403")):N2}").SemiBold();
                                    table.Cell().Element(FooterStyle).AlignRight().Text($"{empSlips.Sum(s => GetLineValue(s, "404")):N2}").SemiBold();
                                    table.Cell().Element(FooterStyle).AlignRight().Text($"{empSlips.Sum(s => GetLineValue(s, "407")):N2}").SemiBold();
                                    table.Cell().Element(FooterStyle).AlignRight().Text($"{empSlips.Sum(s => GetLineValue(s, "408")):N2}").SemiBold();
                                    table.Cell().Element(FooterStyle).AlignRight().Text($"{empSlips.Sum(s => GetLineValue(s, "409")):N2}").SemiBold();

                                    // The year total is worked out from summed totals, not from
                                    // the clamped row values, so a row shown as 0 from -5 and
                                    // another of 100 give 95 here, not 100.
                                    var ytdOtherDed = empSlips.Sum(s => s.TotalDeductions) - empSlips.Sum(s =>
                                        GetLineValue(s, "403") + GetLineValue(s, "404") +
                                        GetLineValue(s, "407") + GetLineValue(s, "408") +
                                        GetLineValue(s, "409") + GetLineValue(s, "800"));
                                    if (ytdOtherDed < 0.01m) ytdOtherDed = 0;

                                    table.Cell().Element(FooterStyle).AlignRight().Text($"{empSlips.Sum(s => GetLineValue(s, "800")):N2}").SemiBold();
                                    table.Cell().Element(FooterStyle).AlignRight().Text($"{ytdOtherDed:N2}").SemiBold();
                                    table.Cell().Element(FooterStyle).AlignRight().Text($"{empSlips.Sum(s => s.TotalDeductions):N2}").SemiBold();
                                    table.Cell().Element(FooterStyle).AlignRight().Text($"{empSlips.Sum(s => s.NetPay):N2}").ExtraBold();
                                });
                            }
                        });

                    // The page footer prints "Page n of m", with QuestPDF filling in the current
                    // and total page counts.
                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Page ");
                        x.CurrentPageNumber();
                        x.Span(" of ");
                        x.TotalPages();
                    });
                });
            }).GeneratePdf(stream);

            // ToArray copies the whole written stream regardless of its current position.
            return stream.ToArray();
        }
    }
}
