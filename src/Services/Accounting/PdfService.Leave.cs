/*
 * Renders leave records to A4 PDF bytes with QuestPDF, either for one employee or company-wide
 * over an optional date range. Each public method reads its records and the first company row
 * through the EF Core context. It then hands them to BuildLeavePdf with a title, a subtitle, a
 * flag for the Employee column and a callback that writes its own summary under the table.
 * BuildLeavePdf lays out the header, the table with its total footer, that summary and a
 * page-numbered footer, and returns the rendered bytes.
 */
using Talnomex.Backend.Models;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// One employee's leave records, newest first, with the entitlement and opening balance
        /// held on the employee and the approved annual leave taken.
        /// Throws if the employee id matches no row.
        /// </summary>
        public async Task<byte[]> GenerateLeaveHistoryPdfAsync(Guid employeeId)
        {
            // The employee is loaded first, so an unknown id fails before any leave records are
            // queried.
            var employee = await _context.PayrollEmployees.FirstOrDefaultAsync(e => e.PayrollEmployeeId == employeeId)
                           ?? throw new Exception("Employee not found");
            // Sorted newest first by StartDate. An employee with no records still gets a PDF, with
            // an empty table and a total of 0.00.
            var records = await _context.EmployeeLeaveRecords
                .Where(l => l.PayrollEmployeeId == employeeId)
                .OrderByDescending(l => l.StartDate)
                .ToListAsync();
            // Only the first company row is used. With none, a new CompanyInformation with only
            // the name set keeps the header printable.
            var company = await _context.CompanyInformation.FirstOrDefaultAsync()
                          ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

            // SA_ID is shown only when EmployeeCode is null; an empty code prints as empty.
            // Passing false leaves out the Employee column, since every row belongs to this
            // employee.
            return BuildLeavePdf(company, "EMPLOYEE LEAVE HISTORY",
                $"{employee.FirstName} {employee.LastName} ({employee.EmployeeCode ?? employee.SA_ID})", records, false,
                col => col.Item().PaddingTop(15).Row(row =>
                {
                    row.RelativeItem().Text($"Annual entitlement: {employee.AnnualLeaveEntitlement} days");
                    row.RelativeItem().Text($"Opening balance: {employee.AnnualLeaveOpeningBalance:N2}");
                    // Only rows whose LeaveType is exactly "Annual" and Status exactly "Approved"
                    // are counted (ordinal, case-sensitive). For example, approved annual rows of
                    // 2 and 1.5 days plus a pending one of 3 give 3.50 here, while the table
                    // footer shows 6.50.
                    row.RelativeItem().AlignRight().Text($"Annual leave taken: {records.Where(l => l.LeaveType == "Annual" && l.Status == "Approved").Sum(l => l.DaysTaken):N2}").SemiBold();
                }));
        }

        /// <summary>
        /// All employees' leave records overlapping the given dates (either end may be open),
        /// ordered by employee and start date, with days totalled per leave type.
        /// </summary>
        public async Task<byte[]> GenerateCompanyLeaveReportPdfAsync(DateTime? startDate, DateTime? endDate)
        {
            var query = _context.EmployeeLeaveRecords.Include(l => l.PayrollEmployee).AsQueryable();
            // The two filters form an overlap test rather than containment. With a start on the
            // 10th, a record running from the 5th to the 12th is kept because its EndDate falls on
            // or after the start.
            if (startDate.HasValue) query = query.Where(l => l.EndDate >= startDate.Value);
            if (endDate.HasValue) query = query.Where(l => l.StartDate <= endDate.Value);
            // Sorting happens after ToListAsync because the ?. operator cannot appear in a LINQ
            // expression tree. In memory, a record with no loaded employee has a null key and
            // sorts first.
            var records = (await query.ToListAsync())
                .OrderBy(l => l.PayrollEmployee?.LastName).ThenBy(l => l.StartDate).ToList();
            var company = await _context.CompanyInformation.FirstOrDefaultAsync()
                          ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

            // An open start or end is printed as "start" or "today". Passing true adds the
            // Employee column.
            return BuildLeavePdf(company, "COMPANY LEAVE REPORT",
                $"Period: {(startDate.HasValue ? startDate.Value.ToString("dd/MM/yyyy") : "start")} to {(endDate.HasValue ? endDate.Value.ToString("dd/MM/yyyy") : "today")}",
                records, true,
                col => col.Item().PaddingTop(15).Column(summaryCol =>
                {
                    summaryCol.Item().Text("DAYS BY LEAVE TYPE").FontSize(9).SemiBold().Underline();
                    // Produces one line per distinct LeaveType in alphabetical order. Each line
                    // sums DaysTaken over every status, so pending or rejected days count here
                    // too.
                    foreach (var group in records.GroupBy(l => l.LeaveType).OrderBy(g => g.Key))
                    {
                        summaryCol.Item().Text($"{group.Key}: {group.Sum(l => l.DaysTaken):N2}");
                    }
                }));
        }

        /// <summary>
        /// The content flows onto as many A4 pages as the table needs. withEmployee must agree
        /// across the column definitions, the header and the rows, because cells are placed left to
        /// right in definition order.
        /// </summary>
        private static byte[] BuildLeavePdf(CompanyInformation company, string title, string subtitle,
            List<EmployeeLeaveRecord> records, bool withEmployee, Action<ColumnDescriptor> summary)
        {
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Inter"));

                    page.Header().BorderBottom(1).PaddingBottom(5).Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(company.CompanyName).FontSize(14).SemiBold();
                            col.Item().Text(title).FontSize(10).SemiBold().FontColor(Colors.Blue.Medium);
                        });
                        row.RelativeItem().AlignRight().Column(col =>
                        {
                            col.Item().Text(subtitle).SemiBold();
                            col.Item().Text($"Printed: {DateTime.Now:dd/MM/yyyy}");
                        });
                    });

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // There are five columns, or six with Employee. The widths are
                                // relative, so Employee takes 3 of 12.5 units when present.
                                if (withEmployee) columns.RelativeColumn(3); // Employee
                                columns.RelativeColumn(2); // Type
                                columns.RelativeColumn(2); // From
                                columns.RelativeColumn(2); // To
                                columns.RelativeColumn(1.5f); // Days
                                columns.RelativeColumn(2); // Status
                            });

                            table.Header(header =>
                            {
                                if (withEmployee) header.Cell().Element(HeaderStyle).Text("Employee");
                                header.Cell().Element(HeaderStyle).Text("Leave Type");
                                header.Cell().Element(HeaderStyle).Text("From");
                                header.Cell().Element(HeaderStyle).Text("To");
                                header.Cell().Element(HeaderStyle).AlignRight().Text("Days");
                                header.Cell().Element(HeaderStyle).Text("Status");
                            });

                            foreach (var l in records)
                            {
                                if (withEmployee) table.Cell().Element(CellStyle).Text($"{l.PayrollEmployee?.FirstName} {l.PayrollEmployee?.LastName}");
                                // A half-day shows its type with HalfDayPeriod in brackets.
                                // DaysTaken is printed as stored, not worked out from the dates.
                                table.Cell().Element(CellStyle).Text(l.IsHalfDay ? $"{l.LeaveType} ({l.HalfDayPeriod})" : l.LeaveType);
                                table.Cell().Element(CellStyle).Text($"{l.StartDate:dd/MM/yyyy}");
                                table.Cell().Element(CellStyle).Text($"{l.EndDate:dd/MM/yyyy}");
                                table.Cell().Element(CellStyle).AlignRight().Text($"{l.DaysTaken:N2}");
                                table.Cell().Element(CellStyle).Text(l.Status);
                            }

                            table.Footer(footer =>
                            {
                                // The span keeps the total under Days: 4 + Days + blank Status = 6
                                // columns with Employee, and 3 + 1 + 1 = 5 without.
                                footer.Cell().ColumnSpan(withEmployee ? 4u : 3u).AlignRight().PaddingVertical(5).Text("TOTAL DAYS:").SemiBold();
                                footer.Cell().AlignRight().PaddingVertical(5).Text($"{records.Sum(l => l.DaysTaken):N2}").SemiBold();
                                footer.Cell().Text("");
                            });
                        });

                        // The caller's summary is appended to the same column, directly below the
                        // table.
                        summary(col);
                    });

                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Leave Report - Page ");
                        x.CurrentPageNumber();
                    });
                });
            });

            // The whole document is rendered into memory and the buffer's contents are returned as
            // an array.
            using (var stream = new MemoryStream())
            {
                document.GeneratePdf(stream);
                return stream.ToArray();
            }
        }
    }
}
