/*
 * Builds two landscape A4 PDF reports over one tax year of payslips: a master sheet per employee
 * of monthly earnings, deductions, contributions, fringe benefits, tax-deductible amounts, net pay
 * and cost, and a medical aid sheet per employee. Both methods resolve the tax year the same way
 * and load every payslip whose period payment date falls inside it, with periods and lines
 * attached. They then render one 14-column table per employee. A month's cell is found by matching
 * a payslip's payment month and year to the tax-year start plus a month offset, so a month with no
 * slip shows zero or a dash. The two static helpers at the end style the header cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
        /// Returns the rendered PDF bytes. All database reads happen before rendering starts, and
        /// each employee's table is built from payslips already held in memory.
        /// </summary>
        public async Task<byte[]> GenerateYearToDateDetailPdfAsync(int periodId)
        {
            var period = await _context.PayrollPeriods.FindAsync(periodId);
            // Prefers the open year holding today; when there is none, falls back to the latest
            // year by start date, and when the table is empty both end up null.
            var currentFinYear = await _context.FinancialYears.FirstOrDefaultAsync(f => !f.IsClosed && DateTime.Today >= f.StartDate && DateTime.Today <= f.EndDate)
                              ?? await _context.FinancialYears.OrderByDescending(f => f.StartDate).FirstOrDefaultAsync();
            // A missing company row becomes a blank CompanyInformation, so later reads of
            // company.CompanyName do not dereference a null company.
            var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation();

            // With no financial year row at all, the window runs from 1 March of last calendar
            // year to 28 February of this one; run during year Y, that is March of Y-1 through
            // February of Y.
            DateTime taxYearStart = currentFinYear?.StartDate ?? new DateTime(DateTime.Now.Year - 1, 3, 1);
            DateTime taxYearEnd = currentFinYear?.EndDate ?? new DateTime(DateTime.Now.Year, 2, 28);

            // Active and resigned (terminated) employees are listed.
            var employees = await _context.PayrollEmployees.AsNoTracking()
                .Where(e => e.IsActive || e.TerminationDate != null)
                .OrderBy(e => e.LastName).ThenBy(e => e.FirstName)
                .ToListAsync();

            // One query fetches the window's payslips for all employees. Period is needed for the
            // date filter and month matching, and Lines is needed for the line-based rows; each
            // employee's list is then filtered in memory.
            var allSlips = await _context.Payslips.AsNoTracking()
                .Include(p => p.Period)
                .Include(p => p.Lines)
                .Where(p => p.Period.PaymentDate >= taxYearStart && p.Period.PaymentDate <= taxYearEnd)
                .ToListAsync();

            // GeneratePdf lays out the document synchronously and returns the bytes, so these
            // composition lambdas run only after all data has been loaded.
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Landscape A4 with 8pt default text leaves room for fourteen columns.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily(Fonts.Arial));

                    // The left cell holds the company and report title, and the right cell holds
                    // the tax year and generation time; RelativeItem gives the two cells equal
                    // width.
                    page.Header().BorderBottom(1).PaddingBottom(5).Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(company.CompanyName).FontSize(12).SemiBold();
                            col.Item().Text("TAXABLE INCOME DECLARATION (MASTER SHEET)").FontSize(9).SemiBold().FontColor(Colors.Blue.Medium);
                        });
                        row.RelativeItem().AlignRight().Column(col =>
                        {
                            // Only the calendar years of the window's start and end are shown, for
                            // example Y-1 / Y for a March-to-February year.
                            col.Item().Text($"Tax Year: {taxYearStart.Year} / {taxYearEnd.Year}").SemiBold();
                            col.Item().Text($"Generated: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(6).Italic();
                        });
                    });

                    // Each employee gets a separate table stacked in one column, so a long list
                    // flows onto further pages under the page header.
                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        foreach (var emp in employees)
                        {
                            // Each table has one label column, twelve month columns and one YTD
                            // column, fourteen in total, which is why the name row spans 14 cells.
                            col.Item().PaddingBottom(15).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    // The label column has weight 3 and the YTD column 1.5,
                                    // against weight 1 for each month column.
                                    columns.RelativeColumn(3); 
                                    for (int i = 0; i < 12; i++) columns.RelativeColumn();
                                    columns.RelativeColumn(1.5f); 
                                });

                                // Employee Section Header
                                table.Cell().ColumnSpan(14).Element(EmpHeaderStyle).Text($"{emp.FirstName} {emp.LastName} ({emp.SA_ID})").SemiBold();

                                // Metrics Header
                                table.Cell().Element(HeaderStyle).Text("Metric Category");
                                // The labels follow taxYearStart.AddMonths(i), the same months
                                // the cells use, so they line up for any start month.
                                string[] fyMonths = Enumerable.Range(0, 12).Select(i => taxYearStart.AddMonths(i).ToString("MMM", CultureInfo.InvariantCulture)).ToArray();
                                foreach (var m in fyMonths) table.Cell().Element(HeaderStyle).AlignRight().Text(m);
                                // Each row below gets its month values from a lambda keyed by
                                // month index i. Row 3 adds UIF to 1% of gross, and row 7 adds
                                // gross to both of those. With gross 10000 and UIF 100, row 3
                                // shows 200 and row 7 shows 10200. Rows 4 and 5 sum line amounts
                                // selected by LineType or SarsCode.
                                table.Cell().Element(HeaderStyle).AlignRight().Text("YTD Total");

                                // Fetch slips for this employee
                                var empSlips = allSlips.Where(s => s.PayrollEmployeeId == emp.PayrollEmployeeId).ToList();

                                // Line 1: Gross
                                AddYearToDateRow(table, "1. Earnings (Cash)", i => empSlips.FirstOrDefault(s => s.Period.PaymentDate.Month == taxYearStart.AddMonths(i).Month && s.Period.PaymentDate.Year == taxYearStart.AddMonths(i).Year)?.GrossEarnings ?? 0);

                                // Line 2: Deductions
                                AddYearToDateRow(table, "2. Deductions (Total)", i => empSlips.FirstOrDefault(s => s.Period.PaymentDate.Month == taxYearStart.AddMonths(i).Month && s.Period.PaymentDate.Year == taxYearStart.AddMonths(i).Year)?.TotalDeductions ?? 0, Colors.Red.Medium);

                                // Line 3: Company Contributions (UIF + SDL)
                                AddYearToDateRow(table, "3. Co. Contributions", i => { var s = empSlips.FirstOrDefault(s => s.Period.PaymentDate.Month == taxYearStart.AddMonths(i).Month && s.Period.PaymentDate.Year == taxYearStart.AddMonths(i).Year); return s == null ? 0 : s.UIF + (s.GrossEarnings * 0.01m); }, Colors.Green.Medium);

                                // Line 4: Fringe Benefits
                                AddYearToDateRow(table, "4. Fringe Benefits", i => { var s = empSlips.FirstOrDefault(s => s.Period.PaymentDate.Month == taxYearStart.AddMonths(i).Month && s.Period.PaymentDate.Year == taxYearStart.AddMonths(i).Year); return s == null ? 0 : s.Lines.Where(l => l.LineType == "FringeBenefit").Sum(l => l.Amount); }, Colors.Grey.Medium);

                                // Line 5: Tax Deductible Sum (SARS codes 4001 + 4003)
                                AddYearToDateRow(table, "5. Tax Deductible Sum", i => { var s = empSlips.FirstOrDefault(s => s.Period.PaymentDate.Month == taxYearStart.AddMonths(i).Month && s.Period.PaymentDate.Year == taxYearStart.AddMonths(i).Year); return s == null ? 0 : s.Lines.Where(l => l.SarsCode == "4001" || l.SarsCode == "4003").Sum(l => l.Amount); });

                                // Line 6: Nett
                                AddYearToDateRow(table, "6. Nett Pay", i => empSlips.FirstOrDefault(s => s.Period.PaymentDate.Month == taxYearStart.AddMonths(i).Month && s.Period.PaymentDate.Year == taxYearStart.AddMonths(i).Year)?.NetPay ?? 0, Colors.Blue.Medium, true);

                                // Line 7: Total Cost
                                AddYearToDateRow(table, "7. Total Cost (CTC)", i => { var s = empSlips.FirstOrDefault(s => s.Period.PaymentDate.Month == taxYearStart.AddMonths(i).Month && s.Period.PaymentDate.Year == taxYearStart.AddMonths(i).Year); return s == null ? 0 : s.GrossEarnings + s.UIF + (s.GrossEarnings * 0.01m); }, Colors.Black, true);
                            });
                        }
                    });
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Builds the medical aid sheet. It uses the same window resolution and payslip load as the
        /// master sheet, but lists only employees who have a medical aid deduction record, whether
        /// or not they are active.
        /// </summary>
        public async Task<byte[]> GenerateMedicalAidReportPdfAsync(int periodId)
        {
            var period = await _context.PayrollPeriods.FindAsync(periodId);
            var currentFinYear = await _context.FinancialYears.FirstOrDefaultAsync(f => !f.IsClosed && DateTime.Today >= f.StartDate && DateTime.Today <= f.EndDate)
                              ?? await _context.FinancialYears.OrderByDescending(f => f.StartDate).FirstOrDefaultAsync();
            var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation();

            DateTime taxYearStart = currentFinYear?.StartDate ?? new DateTime(DateTime.Now.Year - 1, 3, 1);
            DateTime taxYearEnd = currentFinYear?.EndDate ?? new DateTime(DateTime.Now.Year, 2, 28);

            // Anyone with a medical aid deduction is kept. Several medical aid rows for one
            // employee collapse to a single entry through Distinct.
            var medEmps = await _context.EmployeeDeductions
                .Where(m => m.Type == DeductionType.MedicalAid)
                .Select(m => m.PayrollEmployee)
                .Distinct()
                .ToListAsync();

            var allSlips = await _context.Payslips.AsNoTracking()
                .Include(p => p.Period).Include(p => p.Lines)
                .Where(p => p.Period.PaymentDate >= taxYearStart && p.Period.PaymentDate <= taxYearEnd)
                .ToListAsync();

            // Finds the slip for month offset index from the window start by matching both month
            // and year. If several slips fall in that month, only the first is returned; null
            // means the month has no slip.
            Payslip GetSlip(List<Payslip> slips, int index) =>
                slips.FirstOrDefault(s => s.Period.PaymentDate.Month == taxYearStart.AddMonths(index).Month && s.Period.PaymentDate.Year == taxYearStart.AddMonths(index).Year);

            // Sums the amounts of lines whose Description contains desc as a substring.
            // string.Contains matches ordinally and case-sensitively, and a month without a slip
            // gives 0.
            decimal GetSlipLineAmount(List<Payslip> slips, int index, string desc)
            {
                var slip = GetSlip(slips, index);
                if (slip == null) return 0;
                // Several matching lines in one slip are added together, unlike the SARS-code
                // rows, which take a single line.
                return slip.Lines.Where(l => l.Description.Contains(desc)).Sum(l => l.Amount);
            }

            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily(Fonts.Arial));

                    page.Header().BorderBottom(1).PaddingBottom(5).Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(company.CompanyName).FontSize(12).SemiBold();
                            col.Item().Text("MEDICAL AID TAX YEAR REPORT").FontSize(9).SemiBold().FontColor(Colors.Blue.Medium);
                        });
                        row.RelativeItem().AlignRight().Column(col =>
                        {
                            col.Item().Text($"Tax Year: {taxYearStart.Year} / {taxYearEnd.Year}").SemiBold();
                            col.Item().Text($"Generated: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(6).Italic();
                        });
                    });

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        // No ordering is applied to medEmps, so the tables appear in whatever
                        // order the database returns the employees.
                        foreach (var emp in medEmps)
                        {
                            col.Item().PaddingBottom(15).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(3);
                                    for (int i = 0; i < 12; i++) columns.RelativeColumn();
                                    columns.RelativeColumn(1.5f);
                                });

                                // Employee Section Header
                                table.Cell().ColumnSpan(14).Element(EmpHeaderStyle).Text($"{emp.FirstName} {emp.LastName} - {emp.SA_ID}").SemiBold();

                                // Data Header
                                table.Cell().Element(ColHeaderStyle).Text("Data Category");
                                // Same start-month-based labels as the other report, so the
                                // same alignment rule holds.
                                string[] fyMonths = Enumerable.Range(0, 12).Select(i => taxYearStart.AddMonths(i).ToString("MMM", CultureInfo.InvariantCulture)).ToArray();
                                // The month labels use the same offsets as GetSlip, so each header
                                // sits above the values for its month.
                                foreach (var m in fyMonths) table.Cell().Element(ColHeaderStyle).AlignRight().Text(m);
                                table.Cell().Element(ColHeaderStyle).AlignRight().Text("YTD Total");

                                // Fetch slips for this employee
                                var empSlips = allSlips.Where(s => s.PayrollEmployeeId == emp.PayrollEmployeeId).ToList();

                                // Medical Rows
                                AddMedicalAidTextRow(table, "Beneficiaries (Dependents)", i => empSlips.FirstOrDefault(s => s.Period.PaymentDate.Month == taxYearStart.AddMonths(i).Month && s.Period.PaymentDate.Year == taxYearStart.AddMonths(i).Year)?.MedicalDependents.ToString() ?? "-");
                                // This row is selected by description text rather than by code, so
                                // a line whose description differs from this text is not counted.
                                AddMedicalAidRow(table, "Private Medical: Contribution", i => GetSlipLineAmount(empSlips, i, "Private Medical Aid (For Tax Credits)"));
                                // Only the first deduction line with SARS code 4005 is taken each
                                // month, not a sum; a missing slip or line yields 0.
                                AddMedicalAidRow(table, "Company Medical: EE Contribution", i => GetSlip(empSlips, i)?.Lines.FirstOrDefault(l => l.LineType == "Deduction" && l.SarsCode == "4005")?.Amount ?? 0);
                                // Uses the same single-line lookup as the row above, here for a
                                // fringe benefit line coded 4474.
                                AddMedicalAidRow(table, "Company Medical: ER Contribution", i => GetSlip(empSlips, i)?.Lines.FirstOrDefault(l => l.LineType == "FringeBenefit" && l.SarsCode == "4474")?.Amount ?? 0);
                                // Reads the credit stored on the payslip itself rather than
                                // summing its lines.
                                AddMedicalAidRow(table, "Tax Credit: Basic Applied (4116)", i => GetSlip(empSlips, i)?.MedicalTaxCredit ?? 0, Colors.Green.Medium);
                            });
                        }
                    });
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Shared style for the full-width employee name row: light grey background, padding, and
        /// semi-bold 9pt default text.
        /// </summary>
        static IContainer EmpHeaderStyle(IContainer container) => container.Background(Colors.Grey.Lighten3).PaddingVertical(4).PaddingHorizontal(5).DefaultTextStyle(x => x.SemiBold().FontSize(9));
        /// <summary>
        /// Column header style for the medical aid sheet: semi-bold text with a 1pt bottom border
        /// and small vertical padding.
        /// </summary>
        static IContainer ColHeaderStyle(IContainer container) => container.DefaultTextStyle(x => x.SemiBold()).BorderBottom(1).PaddingVertical(3);
    }
}
