/*
 * Builds a staff loan report PDF for one payroll period. It loads the period with its payslips,
 * employees and lines, then finds the staff loans of every employee paid in that period. For each
 * loan it sums the repayments from earlier periods and the repayment in this period, and works out
 * the remaining balance. The rows go into an A4 QuestPDF table, and the PDF comes back as a byte
 * array. Repayment lines are tied to a loan only by a "Loan" line type and a description that
 * contains the loan reference.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Services.Accounting;

public partial class PdfService : IPdfService
{
    public async Task<byte[]> GenerateStaffLoanReportPdfAsync(int periodId)
    {

        // Both Include/ThenInclude chains are needed so each payslip has its employee (for the
        // name column) and its lines (for this period's payment) loaded before the loop runs.
        var targetPeriod = await _context.PayrollPeriods
            .Include(p => p.Payslips)
                .ThenInclude(ps => ps.PayrollEmployee)
            .Include(p => p.Payslips)
                .ThenInclude(ps => ps.Lines)
            .FirstOrDefaultAsync(p => p.PeriodId == periodId);

        if (targetPeriod == null)
        {
            // A missing period ends the call with a plain Exception, before any loan query runs.
            throw new Exception("Period not found");
        }

        // 2. HANDLE NULL COMPANY DATA
        var company = await _context.CompanyInformation.FirstOrDefaultAsync();

        if (company == null)
        {
            // The default company lives only in memory and is used just for the header title.
            company = new Models.CompanyInformation { CompanyName = "TalnoMex Solutions" };
        }

        // 1. Fetch Employee Details & Ensure uniqueness per employee
        var employeeIds = targetPeriod.Payslips.Select(ps => ps.PayrollEmployeeId).Distinct().ToList();

        var staffLoans = await _context.StaffLoans
            .Where(l => employeeIds.Contains(l.PayrollEmployeeId))
            .ToListAsync();

        var reportItems = new List<LoanReportItem>();

        foreach (var loan in staffLoans)
        {
            // Only the employee's first payslip in the period is used, both for the name and for
            // this period's payment.
            var payslip = targetPeriod.Payslips.FirstOrDefault(ps => ps.PayrollEmployeeId == loan.PayrollEmployeeId);
            // Only the first matching "Loan" line counts, so a second line for the same loan on
            // this payslip is not added.
            var currentLine = payslip?.Lines.FirstOrDefault(l => l.LineType == "Loan" && l.Description.Contains(loan.LoanReference));
            decimal currentPayment = currentLine?.Amount ?? 0;

            // Active loans are listed even with no payment this period; inactive loans appear only
            // if something was paid this period.
            if (!loan.IsActive && currentPayment == 0) continue;

            // A separate query runs for each loan. It sums matching lines from periods that end
            // strictly before this period starts, and an empty match sums to 0.
            var priorRepayments = await _context.PayslipLines
                .Include(l => l.Payslip)
                    .ThenInclude(p => p.Period)
                .Where(l => l.Payslip.PayrollEmployeeId == loan.PayrollEmployeeId &&
                            l.LineType == "Loan" &&
                            l.Description.Contains(loan.LoanReference) &&
                            l.Payslip.Period.EndDate < targetPeriod.StartDate)
                .SumAsync(l => l.Amount);

            decimal principal = loan.PrincipalAmount;
            // Example: principal 5000, prior 1200 and current 300 give a balance of 3500.
            decimal closingBalance = principal - priorRepayments - currentPayment;

            reportItems.Add(new LoanReportItem
            {
                EmployeeName = payslip != null ? $"{payslip.PayrollEmployee.FirstName} {payslip.PayrollEmployee.LastName}" : "Unknown Employee",
                LoanReference = loan.LoanReference,
                DateGranted = loan.DateGranted,
                Principal = principal,
                PriorRepayments = priorRepayments,
                CurrentPayment = currentPayment,
                ClosingBalance = closingBalance,
                IsPaidOff = closingBalance <= 0.01m
            });
        }

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(9));

                page.Header().Column(column =>
                {
                    column.Item().Text(company.CompanyName).FontSize(16).Bold().AlignCenter();
                    column.Item().Text("Staff Loan Report").FontSize(12).SemiBold().AlignCenter();
                    column.Item().PaddingBottom(10).LineHorizontal(1);
                });

                page.Content().PaddingVertical(10).Table(table =>
                {
                    // There are eight columns, and table cells fill left to right, row by row.
                    // Each row below must therefore add exactly eight cells in this order.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(3);   // Employee Name
                        columns.RelativeColumn(2);   // Loan Reference
                        columns.ConstantColumn(65);  // Date Granted
                        columns.ConstantColumn(65);  // Principal
                        columns.ConstantColumn(65);  // Prior Repayments
                        columns.ConstantColumn(65);  // Current Payment
                        columns.ConstantColumn(65);  // Closing Balance
                        columns.ConstantColumn(45);  // Status
                    });

                    table.Header(header =>
                    {
                        header.Cell().Text("Employee Name").SemiBold();
                        header.Cell().Text("Loan Ref").SemiBold();
                        header.Cell().Text("Granted").SemiBold();
                        header.Cell().AlignRight().Text("Principal").SemiBold();
                        header.Cell().AlignRight().Text("Prior Paid").SemiBold();
                        header.Cell().AlignRight().Text("This Period").SemiBold();
                        header.Cell().AlignRight().Text("Balance").SemiBold();
                        header.Cell().AlignCenter().Text("Status").SemiBold();
                    });

                    // Each item adds one row of eight cells, matching the header order.
                    foreach (var item in reportItems)
                    {
                        table.Cell().Text(item.EmployeeName);
                        table.Cell().Text(item.LoanReference);
                        table.Cell().Text($"{item.DateGranted:yyyy-MM-dd}");
                        table.Cell().AlignRight().Text($"{item.Principal:N2}");
                        table.Cell().AlignRight().Text($"{item.PriorRepayments:N2}");
                        table.Cell().AlignRight().Text($"{item.CurrentPayment:N2}");
                        table.Cell().AlignRight().Text($"{item.ClosingBalance:N2}");
                        table.Cell().AlignCenter().Text(item.IsPaidOff ? "Paid" : "Open");
                    }
                });
            });
        });

        // The PDF is rendered into memory and copied out as the returned byte array.
        using var stream = new MemoryStream();
        document.GeneratePdf(stream);
        return stream.ToArray();
    }
}
