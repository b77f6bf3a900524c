using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Shared.Utils;



namespace Talnomex.Backend.Services.Accounting;

public partial class PdfService : IPdfService
{
    private readonly CompanyDbContext _context;

    public async Task<byte[]> GenerateLoanSummaryPdfAsync(int periodId)
    {
        var period     = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId)
                         ?? throw new Exception("Period not found");
        var payPeriodEnd = period.PaymentDate;
        // The window runs from the first day of the payment month to the payment date itself. A
        // period paid on 25 March therefore picks up every period paid from 1 to 25 March, not
        // only this one.
        var payPeriodStart = new DateTime(payPeriodEnd.Year, payPeriodEnd.Month, 1);

        // Matches loan lines by SARS code 4007 or 4008, or by any description containing "loan" in
        // any letter case. A line that meets more than one of these tests is still returned once,
        // because the filter acts on single rows.
        var lines = await _context.PayslipLines
            .Join(_context.Payslips, l => l.PayslipId, p => p.PayslipId, (l, p) => new { l, p })
            .Join(_context.PayrollPeriods, x => x.p.PayrollPeriodId, pr => pr.PeriodId, (x, pr) => new { x.l, x.p, pr })
            .Where(x => x.pr.PaymentDate >= payPeriodStart && x.pr.PaymentDate <= payPeriodEnd)
            .Where(x => x.l.SarsCode == "4007" || x.l.SarsCode == "4008" ||
                        x.l.Description.ToLower().Contains("loan"))
            .Select(x => x.l)
            .ToListAsync();

        // Each employee appears once here, however many loan lines they have. If no lines match,
        // the list is empty and the table shows only the grand total row with zero.
        var employeeIds = lines.Select(l => l.Payslip.PayrollEmployeeId).Distinct().ToList();
        // The employees are sorted by last name and then first name in the database, and this
        // order sets the row order of the PDF.
        var employees   = await _context.PayrollEmployees
            .Where(e => employeeIds.Contains(e.PayrollEmployeeId))
            .OrderBy(e => e.LastName).ThenBy(e => e.FirstName)
            .ToListAsync();

        var company = await _context.CompanyInformation.FirstOrDefaultAsync();

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Inter"));

                page.Header().Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        // Keeps header consistent with other generators
                        col.Item().Text(company?.CompanyName ?? "Talnomex Solutions")
                            .FontSize(12).SemiBold();
                        col.Item().Text("LOAN SUMMARY REPORT (EASYPAY: 4007 / 4008 / Other)")
                            .FontSize(9).SemiBold().FontColor(Colors.Blue.Medium);
                    });
                    row.RelativeItem().AlignRight().Column(col =>
                    {
                        col.Item().Text($"Processing Period: {period.Description}").SemiBold();
                        col.Item().Text($"Generated: {DateTime.Now:dd/MM/yyyy}").FontSize(8).Italic();
                    });
                });

                page.Content().PaddingVertical(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(2);        // Employee name
                        columns.ConstantColumn(72);       // ID number
                        columns.ConstantColumn(60);       // Payroll #
                        columns.RelativeColumn(1);        // Lender
                        columns.RelativeColumn(1.5f);     // Agreement / ref
                        columns.RelativeColumn(2);        // Description
                        columns.ConstantColumn(45);       // Qty
                        columns.ConstantColumn(45);       // Amount
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderStyle).Text("Employee");
                        header.Cell().Element(HeaderStyle).Text("ID Number");
                        header.Cell().Element(HeaderStyle).Text("Payroll #");
                        header.Cell().Element(HeaderStyle).Text("Lender");
                        header.Cell().Element(HeaderStyle).Text("Loan Agreement");
                        header.Cell().Element(HeaderStyle).Text("Description");
                        header.Cell().Element(HeaderStyle).AlignRight().Text("Qty");
                        header.Cell().Element(HeaderStyle).AlignRight().Text("Amount");
                    });

                    decimal grandTotal = 0;
                    int loanCount = 0;

                    foreach (var emp in employees)
                    {
                        // This is a synchronous database query that runs once per employee, from
                        // inside the layout callback. It is restricted to payslips of the
                        // requested period only, so lines from other periods in the same month are
                        // left off the rows.
                        var empPayslipIds = _context.Payslips
                            .Where(p => p.PayrollPeriodId == periodId && p.PayrollEmployeeId == emp.PayrollEmployeeId)
                            .Select(p => p.PayslipId)
                            .ToList();

                        // Sorting by SARS code groups each employee's 4007 lines before their 4008
                        // lines. Lines matched only by description are ordered by their own code
                        // value.
                        var empLines = lines
                            .Where(l => empPayslipIds.Contains(l.PayslipId))
                            .OrderBy(l => l.SarsCode)
                            .ToList();

                        // Skips any employee whose loan lines all came from other periods in the
                        // month, so that no empty rows are printed.
                        if (empLines.Count == 0) continue;

                        foreach (var line in empLines)
                        {
                            // The count and the total are built up from the rows that are actually
                            // printed, so the footer always agrees with the table body.
                            loanCount++;
                            grandTotal += line.Amount;

                            var empFull = emp.FirstName + " " + emp.LastName;
                            table.Cell().Element(RowStyle).Text(empFull);
                            table.Cell().Element(RowStyle).Text(emp.IdNumber);
                            table.Cell().Element(RowStyle).Text(emp.EmployeeNumber);
                            table.Cell().Element(RowStyle).Text(GetLenderName(line));
                            table.Cell().Element(RowStyle).Text(GetAgreementRef(line));
                            table.Cell().Element(RowStyle).Text(line.Description);
                            // Quantity is always shown with two decimals, for example 1 becomes
                            // "1.00".
                            table.Cell().Element(RowStyle).AlignRight().Text(line.Quantity.ToString("0.00"));
                            table.Cell().Element(RowStyle).AlignRight().Text($"{line.Amount:N2}");
                        }
                    }

                    // Grand total row spanning all 8 columns
                    table.Cell().ColumnSpan(7).Element(FooterStyle).Text(
                        $"GRAND TOTAL: LOAN DEDUCTIONS ({loanCount} Batch Item(s))"
                    ).ExtraBold();
                    // This is the eighth cell and closes the row that the seven-column label
                    // opened. The number of spanned columns plus one must stay equal to the column
                    // definitions, or the table will shift.
                    table.Cell().Element(FooterStyle).AlignRight()
                        .Text($"{grandTotal:N2}").SemiBold();
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("Loan Summary Report - Page ");
                    x.CurrentPageNumber();
                });
            });
        });

        using var stream = new MemoryStream();
        document.GeneratePdf(stream);
        return stream.ToArray();
    }
    public async Task<byte[]> GenerateRetirementFundingReportPdfAsync(int periodId)
    {
        // Throws when the id is unknown, so no PDF is produced for a missing period.
        var period = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId)
                     ?? throw new Exception("Period not found");

        // Tax year runs from 1 March to the end of February
        DateTime taxYearStart = period.PaymentDate.Month >= 3
            ? new DateTime(period.PaymentDate.Year, 3, 1)
            : new DateTime(period.PaymentDate.Year - 1, 3, 1);

        // This gives the last day of February in the next year, leap day included. For a payment
        // date of 15 January 2025, the tax year starts on 1 March 2024 and ends on 28 February
        // 2025.
        DateTime taxYearEnd = taxYearStart.AddYears(1).AddDays(-1);

        // Both include paths are needed because the code below reads the employee and the period
        // date from every line in memory.
        var lines = await _context.PayslipLines
            .Include(l => l.Payslip)
                .ThenInclude(ps => ps.PayrollEmployee)
            .Include(l => l.Payslip)
                .ThenInclude(ps => ps.Period)
            .Where(l => l.SarsCode == "4001" &&
                        l.Payslip.Period.PaymentDate >= taxYearStart &&
                        l.Payslip.Period.PaymentDate <= taxYearEnd)
            .ToListAsync();

        // If no company record exists, a fallback name is used so that the header never prints
        // null.
        var company = await _context.CompanyInformation.FirstOrDefaultAsync()
                      ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

        // Finding all employees who had a 4001 line in this tax year
        var employees = lines.Select(l => l.Payslip.PayrollEmployee)
                            .DistinctBy(e => e.PayrollEmployeeId)
                            .OrderBy(e => e.LastName).ToList();

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(7).FontFamily("Inter"));

                page.Header().Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text(company.CompanyName).FontSize(12).SemiBold();
                        col.Item().Text("RETIREMENT FUNDING REPORT (SARS 4001)").FontSize(9).SemiBold().FontColor(Colors.Blue.Medium);
                    });

                    row.RelativeItem().AlignRight().Column(col =>
                    {
                        col.Item().Text($"Tax Year: {taxYearStart.Year} / {taxYearEnd.Year}").SemiBold();
                        col.Item().Text($"Generated: {DateTime.Now:dd/MM/yyyy}").FontSize(6).Italic();
                    });
                });

                page.Content().PaddingVertical(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(3); // Name
                        // The twelve month columns must line up with the twelve header labels and
                        // the twelve loop passes below. Together with the name and total columns
                        // this makes fourteen cells per row.
                        for (int i = 0; i < 12; i++) columns.RelativeColumn(1); // Months
                        columns.RelativeColumn(1); // Total YTD
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderStyle).Text("Employee Name");
                        // Months from March to February
                        var months = new[] { "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec", "Jan", "Feb" };
                        foreach (var m in months) header.Cell().Element(HeaderStyle).AlignRight().Text(m);
                        header.Cell().Element(HeaderStyle).AlignRight().Text("YTD Total");
                    });

                    foreach (var emp in employees)
                    {
                        table.Cell().Element(RowStyle).Text(emp.FirstName + " " + emp.LastName);

                        decimal rowTotal = 0;

                        // Loop through exactly 12 months starting from March to fill the table row
                        for (int m = 0; m < 12; m++)
                        {
                            // AddMonths from 1 March walks from March through February, moving
                            // into the next calendar year after December. For example, m = 10
                            // gives January of the following year.
                            DateTime currentMonth = taxYearStart.AddMonths(m);

                            // Filter sum specifically for this month and year
                            var monthlySum = lines
                                .Where(l => l.Payslip.PayrollEmployeeId == emp.PayrollEmployeeId &&
                                            l.Payslip.Period.PaymentDate.Month == currentMonth.Month &&
                                            l.Payslip.Period.PaymentDate.Year == currentMonth.Year)
                                .Sum(l => l.Amount);

                            // A dash is printed for zero and also for negative sums. Negative sums
                            // are still added into the row total.
                            table.Cell().Element(RowStyle).AlignRight().Text(monthlySum > 0 ? $"{monthlySum:N2}" : "-");
                            rowTotal += monthlySum;
                        }

                        // Employee YTD Total
                        table.Cell().Element(RowStyle).AlignRight().Text($"{rowTotal:N2}").SemiBold();
                    }

                    // --- Grand Totals Footer ---
                    table.Cell().Element(FooterStyle).Text("GRAND TOTALS").ExtraBold();
                    decimal grandTotal = 0;
                    for (int m = 0; m < 12; m++)
                    {
                        DateTime currentMonth = taxYearStart.AddMonths(m);
                        // This column total is taken over all lines, not only the employees
                        // listed. It ends up the same because every line's employee is one of the
                        // listed employees.
                        var colTotal = lines
                            .Where(l => l.Payslip.Period.PaymentDate.Month == currentMonth.Month &&
                                        l.Payslip.Period.PaymentDate.Year == currentMonth.Year)
                            .Sum(l => l.Amount);

                        table.Cell().Element(FooterStyle).AlignRight().Text($"{colTotal:N2}").SemiBold();
                        grandTotal += colTotal;
                    }
                    // The grand total equals the sum of the twelve column totals, which is also
                    // the sum of all the row totals.
                    table.Cell().Element(FooterStyle).AlignRight().Text($"{grandTotal:N2}").ExtraBold();
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("Retirement Funding Report - Page ");
                    x.CurrentPageNumber();
                });
            });
        });

        using var stream = new MemoryStream();
        document.GeneratePdf(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Year-to-Date Detailed Report.
    /// The primary (first) employer is resolved from the AccountingCodes table.
    /// </summary>
    public async Task<byte[]> GenerateYearToDateDetailPdfAsync(int periodId)
    {
        var company = await _context.CompanyInformation.FirstOrDefaultAsync()
                      ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

        // The active payroll company with the lowest id is treated as the primary company. If
        // there is none, every account-derived value below stays null.
        var primaryCompany = await _context.PayrollCompanies
            .Where(c => c.Status == "Active")
            .OrderBy(c => c.PayrollCompanyId)
            .FirstOrDefaultAsync();

        // Only an active account flagged as primary is used. If more than one row qualifies,
        // FirstOrDefault returns an unspecified one.
        var account = primaryCompany != null
            ? await _context.AccountingCodes
                .FirstOrDefaultAsync(a => a.PayrollCompanyId == primaryCompany.PayrollCompanyId
                    && a.IsActive && a.IsPrimaryAccount)
            : null;

        // Names are tried in this order: the account name first, then the company information
        // name, then a fixed placeholder.
        var companyName  = account?.CompanyName ?? company.CompanyName ?? "Our Company";
        var employerNumber = account?.EmployerNumber;
        var pensionFund    = account?.PensionFund;
        var pensionFundCode = account?.PensionFundCode;
        var medicalScheme    = account?.MedicalScheme;
        var medicalSchemeCode = account?.MedicalSchemeCode;

        if (primaryCompany != null)
        {
            var lookup = await _context.BankLookups
                .Where(b => b.PayrollCompanyId == primaryCompany.PayrollCompanyId && b.LookupType == "MedicalScheme")
                .ToListAsync();
            // When a lookup code matches, it replaces the scheme name taken from the account, even
            // if that name was already set. When nothing matches, the account value is kept.
            foreach (var l in lookup)
            {
                if (l.Code == medicalSchemeCode) { medicalScheme = l.Name; break; }
            }
        }

        // This query has no filter on periodId or on the tax year, so it covers every payment
        // month in the data. Grouping by year and month merges all periods paid in the same month
        // into one row.
        var yearToDateData = await _context.PayslipLines
            .Where(l => l.SarsCode == "A" || l.SarsCode == "B" || l.SarsCode == "S" || l.SarsCode == "T")
            .GroupBy(l => new { l.Payslip.Period.PaymentDate.Month, l.Payslip.Period.PaymentDate.Year })
            .Select(g => new 
            {
                PaymentDate = $"{g.Key.Year}-{g.Key.Month:D2}-01",
                TotalAmount = g.Sum(l => l.SarsCode == "A"              ? l.Amount : 0),
                TaxAmount   = g.Sum(l => l.SarsCode == "T" ? l.Amount :  0),           // Medical credit 
                PensionRaw  = g.Sum(l => l.SarsCode == "S" ? l.Amount :  0)            // Travel credit 
            })
            .OrderByDescending(x => x.PaymentDate)
            .ToListAsync();

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                // A4 Portrait format
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Inter"));

                page.Header().Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text(companyName).FontSize(12).SemiBold();
                        col.Item().Text("Year to Date Detail Report").FontSize(14).SemiBold().FontColor(Colors.Blue.Medium);
                        col.Item().PaddingTop(5).Text(t =>
                        {
                            t.Span("Period Ending: ").FontColor(Colors.Grey.Darken2);
                            t.Span(DateTime.Now.ToString("dd/MM/yyyy")).SemiBold();
                        });
                    });
                    
                    row.RelativeItem().AlignRight().Column(col =>
                    {
                        // When a value is missing, the placeholder label takes its place, so each
                        // of these lines always prints.
                        col.Item().Text(employerNumber ?? "Our Payroll - No Employer Number").Italic().FontSize(8);
                        col.Item().Text(pensionFund ?? "Pension or Provident Fund - BP No").Italic().FontSize(8);
                        col.Item().Text(medicalScheme ?? "Medical Scheme - Certificate No").Italic().FontSize(8);
                    });
                });

                page.Content().PaddingVertical(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(2.5f); // Month
                        columns.RelativeColumn(2f);   // Gross / Total
                        columns.RelativeColumn(2f);   // Pension / Provident
                        columns.RelativeColumn(2f);   // Medical
                        columns.RelativeColumn(2f);   // Taxable
                        columns.RelativeColumn(2f);   // Tax
                        columns.RelativeColumn(2.5f); // Net
                    });

                    // Header Row
                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderStyle).Text("Month");
                        header.Cell().Element(HeaderStyle).AlignRight().Text("Allowances");
                        header.Cell().Element(HeaderStyle).AlignRight().Text("Pension/Provident");
                        header.Cell().Element(HeaderStyle).AlignRight().Text("Medical Credit");
                        header.Cell().Element(HeaderStyle).AlignRight().Text("Travel Credit");
                        header.Cell().Element(HeaderStyle).AlignRight().Text("PAYE");
                        header.Cell().Element(HeaderStyle).AlignRight().Text("UIF");
                        header.Cell().Element(HeaderStyle).AlignRight().Text("FET");
                    });

                    // Data Rows
                    foreach (var item in yearToDateData)
                    {
                        // Parses the "YYYY-MM-dd" string (e.g., "2024-02-01") into the text for the PDF (e.g., February 2024)
                        string monthLabel = DateTime.TryParse(item.PaymentDate, out var d) 
                            ? d.ToString("MMMM yyyy") 
                            : item.PaymentDate;

                        table.Cell().Element(RowStyle).Text(monthLabel);
                        table.Cell().Element(RowStyle).AlignRight().Text($"R {item.TotalAmount:N2}");
                        table.Cell().Element(RowStyle).AlignRight().Text($"R {item.PensionRaw:N2}");
                        table.Cell().Element(RowStyle).AlignRight().Text($"R {item.TaxAmount:N2}");
                    }

                    // Grand Total Footer Row
                    decimal grandGross = yearToDateData.Sum(x => x.TotalAmount);
                    decimal grandPension = yearToDateData.Sum(x => x.PensionRaw);
                    decimal grandMed = yearToDateData.Sum(x => x.TaxAmount);
                    int ytdEmployeesDistinct = 0;

                    table.Cell().Element(FooterStyle).Text($"Grand Total - {ytdEmployeesDistinct} Employees").ExtraBold();
                    table.Cell().Element(FooterStyle).AlignRight().Text($"R {grandGross:N2}").SemiBold();
                    table.Cell().Element(FooterStyle).AlignRight().Text($"R {grandPension:N2}").SemiBold();
                    table.Cell().Element(FooterStyle).AlignRight().Text($"R {grandMed:N2}").SemiBold();
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("Year to Date Detail Report - Page ");
                    x.CurrentPageNumber();
                });
            });
        });

        using var stream = new MemoryStream();
        document.GeneratePdf(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Generates a PDF of the Medical Aid Detail Report (Deductions vs Credits)
    /// for the specific period. Covers A, T, and S SARS codes.
    /// </summary>
    public async Task<byte[]> GenerateMedicalAidReportPdfAsync(int periodId)
    {
        // Throws on an unknown period, before any other query runs.
        var period = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId)
                     ?? throw new Exception("Period not found");

        // These lines are loaded with their employees so that they can be grouped per person. Both
        // this query and the next one filter on the exact period id rather than a date range.
        var employeeLines = await _context.PayslipLines
            .Include(l => l.Payslip)
                .ThenInclude(ps => ps.PayrollEmployee)
            .Where(l => l.Payslip.PayrollPeriodId == periodId && (l.SarsCode == "A" || l.SarsCode == "T" || l.SarsCode == "S"))
            .ToListAsync();

        // This loads the same set of lines again without includes, for the company section, which
        // groups by code and description rather than by employee.
        var companyLines = await _context.PayslipLines
            .Where(l => l.Payslip.PayrollPeriodId == periodId && (l.SarsCode == "A" || l.SarsCode == "T" || l.SarsCode == "S"))
            .ToListAsync();

        var company = await _context.CompanyInformation.FirstOrDefaultAsync()
                      ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

        // ── Employer number + Medical Scheme name (resolved same way as YTD report) ──
        var primaryCompany = await _context.PayrollCompanies
            .Where(c => c.Status == "Active")
            .OrderBy(c => c.PayrollCompanyId)
            .FirstOrDefaultAsync();

        var medAccount = primaryCompany != null
            ? await _context.AccountingCodes
                .FirstOrDefaultAsync(a => a.PayrollCompanyId == primaryCompany.PayrollCompanyId
                                       && a.IsActive && a.IsPrimaryAccount)
            : null;

        var companyName    = medAccount?.CompanyName     ?? company.CompanyName ?? "Our Company";
        var employerNumber = medAccount?.EmployerNumber;
        var medicalScheme  = medAccount?.MedicalScheme;
        var medicalCode    = medAccount?.MedicalSchemeCode;

        // Resolve scheme name from BankLookups if only the code is stored
        if (medicalScheme == null && medicalCode != null && primaryCompany != null)
        {
            var lookup = await _context.BankLookups
                .Where(b => b.PayrollCompanyId == primaryCompany.PayrollCompanyId
                         && b.LookupType == "MedicalScheme"
                         && b.Code == medicalCode)
                .FirstOrDefaultAsync();
            medicalScheme = lookup?.Name;
        }

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Inter"));

                page.Header().Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text(companyName).FontSize(12).SemiBold();
                        col.Item().Text("Medical Aid Detail Report").FontSize(14).SemiBold().FontColor(Colors.Blue.Medium);
                        col.Item().PaddingTop(4).Text(t =>
                        {
                            t.Span("Period: ").FontColor(Colors.Grey.Darken2);
                            t.Span($"{period.Description}").SemiBold();
                        });
                    });
                    row.RelativeItem().AlignRight().Column(col =>
                    {
                        col.Item().Text(employerNumber ?? "Our Payroll - No Employer Number").Italic().FontSize(8);
                        col.Item().Text(medicalScheme ?? "Medical Scheme - Certificate No").FontSize(8).FontColor(Colors.Grey.Darken2);
                        col.Item().Text($"Generated: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(7).Italic();
                    });
                });

                page.Content().PaddingVertical(15).Column(col =>
                {
                    // ─── EMPLOYEE REGISTER ───
                    col.Item().Text("Employee Medical Aid Registration").FontSize(11).SemiBold();
                    col.Item().PaddingBottom(5).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);

                    col.Item().PaddingBottom(15).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2.2f); // Employee
                            columns.RelativeColumn(1.2f); // ID Number
                            columns.RelativeColumn(0.8f); // Payroll #
                            columns.RelativeColumn(2.0f); // Medical Scheme
                            columns.RelativeColumn(0.7f); // Members
                            columns.RelativeColumn(0.7f); // Dependants
                            columns.RelativeColumn(0.9f); // Deduction
                            columns.RelativeColumn(0.9f); // Credit
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderStyle).Text("Employee");
                            header.Cell().Element(HeaderStyle).Text("ID Number");
                            header.Cell().Element(HeaderStyle).Text("Payroll #");
                            header.Cell().Element(HeaderStyle).Text("Medical Scheme");
                            header.Cell().Element(HeaderStyle).AlignRight().Text("Members");
                            header.Cell().Element(HeaderStyle).AlignRight().Text("Dep.");
                            header.Cell().Element(HeaderStyle).AlignRight().Text("Deduction");
                            header.Cell().Element(HeaderStyle).AlignRight().Text("Credit");
                        });

                        decimal grandTotalDed = 0;
                        decimal grandTotalCred = 0;
                        int totalMembers = 0;
                        int totalDependants = 0;

                        // Grouping by the employee entity depends on EF Core returning one tracked
                        // instance per employee, so that lines from the same person fall into one
                        // group.
                        foreach (var group in employeeLines.GroupBy(l => l.Payslip.PayrollEmployee))
                        {
                            var emp = group.Key;
                            const string SCHEME_CODE = "030046";
                            // Only the first A line and the first T line with the scheme account
                            // code are used. Any other matching lines for the same employee are
                            // left out of the row and the totals.
                            var medDed = group.Where(l => l.SarsCode == "A").FirstOrDefault();
                            var medCredit = group.Where(l => l.SarsCode == "T" && l.AccountingCode == SCHEME_CODE).FirstOrDefault();

                            // Skip employees with no medical activity this period
                            if (medDed == null && (medCredit == null || medCredit.Amount == 0)) continue;

                            decimal deduction = medDed?.Amount ?? 0;
                            // The credit is shown and totalled as a positive value, so a stored
                            // -350.00 appears as 350.00.
                            decimal credit    = medCredit?.Amount ?? 0; // This is negative from stored procedure
                            decimal absoluteCredit = Math.Abs(credit);

                            // The member and dependant counts come only from the credit line. If
                            // there is a deduction but no credit, both counts show 0.
                            int members     = (int?)medCredit?.Quantity ?? 0;
                            int dependants  = (int?)medCredit?.DependantsOnScheme ?? 0;

                            grandTotalDed  += deduction;
                            grandTotalCred += absoluteCredit;
                            totalMembers   += members;
                            totalDependants += dependants;

                            var fullName = $"{emp.FirstName} {emp.LastName}";

                            table.Cell().Element(RowStyle).Text(fullName);
                            table.Cell().Element(RowStyle).Text(emp.IdNumber);
                            table.Cell().Element(RowStyle).Text(emp.EmployeeNumber);
                            table.Cell().Element(RowStyle).Text(medicalScheme ?? "-");
                            table.Cell().Element(RowStyle).AlignRight().Text($"{members}");
                            table.Cell().Element(RowStyle).AlignRight().Text($"{dependants}");
                            table.Cell().Element(RowStyle).AlignRight().Text($"{deduction:N2}");
                            table.Cell().Element(RowStyle).AlignRight().Text($"{absoluteCredit:N2}");
                        }

                        // The empty notice appears only when both the member total and the
                        // deduction total are zero. It spans all eight columns so that the footer
                        // row below still starts on a fresh row.
                        if (totalMembers == 0 && grandTotalDed == 0)
                        {
                            table.Cell().ColumnSpan(8).Element(RowStyle).AlignCenter().Text("No medical aid records found for this period.").Italic();
                        }

                        // ─── EMPLOYEE GRAND TOTALS ───
                        table.Cell().ColumnSpan(4).Element(FooterStyle).Text("EMPLOYEE SUB-TOTALS").Bold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{totalMembers}").SemiBold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{totalDependants}").SemiBold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{grandTotalDed:N2}").SemiBold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{grandTotalCred:N2}").SemiBold();
                    });

                    // ─── COMPANY CONTRIBUTIONS ───
                    col.Item().Text("Company Medical Aid Contributions").FontSize(11).SemiBold();
                    col.Item().PaddingBottom(5).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);

                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1.5f); // Category
                            columns.RelativeColumn(2.5f); // Profile
                            columns.RelativeColumn(0.8f); // Members
                            columns.RelativeColumn(0.8f); // Dependants
                            columns.RelativeColumn(1.5f); // Amount
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderStyle).Text("Category");
                            header.Cell().Element(HeaderStyle).Text("Profile");
                            header.Cell().Element(HeaderStyle).AlignRight().Text("Members");
                            header.Cell().Element(HeaderStyle).AlignRight().Text("Dependants");
                            header.Cell().Element(HeaderStyle).AlignRight().Text("Amount");
                        });

                        decimal grandTotalComp = 0;
                        int compMembers = 0;
                        int compDependants = 0;

                        const string CO_SCHEME_CODE = "030021";

                        // Group by category + profile so multiple A/T pairs with the same label stay unmerged
                        foreach (var group in companyLines.GroupBy(l => new { l.SarsCode, l.Description }))
                        {
                            // For T codes, only sum rows belonging to this scheme's company account code
                            decimal amt;
                            if (group.Key.SarsCode == "T")
                            {
                                // For T groups, only the first line with the company scheme
                                // account code counts, taken as a positive value. Groups that have
                                // no such line are skipped entirely.
                                var schemeLine = group.FirstOrDefault(l => l.AccountingCode == CO_SCHEME_CODE);
                                if (schemeLine == null) continue; // no company contribution for this scheme
                                amt = Math.Abs(schemeLine.Amount);
                            }
                            else
                            {
                                // For A and S groups, every line in the group is summed with its
                                // sign kept.
                                amt = group.Sum(l => l.Amount);
                            }

                            // Counts are read only from T lines, so A and S rows always show 0
                            // members and 0 dependants.
                            var members    = (int?)group.Where(l => l.SarsCode == "T").Select(l => l.Quantity).FirstOrDefault() ?? 0;
                            var dependants = (int?)group.Where(l => l.SarsCode == "T").Select(l => l.DependantsOnScheme).FirstOrDefault() ?? 0;
                            
                            grandTotalComp  += amt;
                            compMembers     += members;
                            compDependants  += dependants;

                            string catTarget = group.Key.SarsCode switch
                            {
                                "A" => "Company Contribution",
                                "T" => "Medical Credit",
                                "S" => "Travel Credit",
                                _   => group.Key.SarsCode
                            };
                            // Strip any epoch/time noise that may be stored in the description
                            var cleanDescription = StringFormat.CleanMedicalSchemeCode(group.Key.Description) ?? "—";

                            table.Cell().Element(RowStyle).Text(catTarget);
                            table.Cell().Element(RowStyle).Text(cleanDescription);
                            table.Cell().Element(RowStyle).AlignRight().Text($"{members}");
                            table.Cell().Element(RowStyle).AlignRight().Text($"{dependants}");
                            table.Cell().Element(RowStyle).AlignRight().Text($"{amt:N2}");
                        }

                        // Two spanned cells plus three value cells fill the five columns.
                        table.Cell().ColumnSpan(2).Element(FooterStyle).Text("COMPANY SUB-TOTALS").Bold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{compMembers}").SemiBold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{compDependants}").SemiBold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{grandTotalComp:N2}").SemiBold();
                    });
                });
                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("Medical Aid Detail Report - Page ");
                    x.CurrentPageNumber();
                    // The total page count requires QuestPDF to lay out the whole document before
                    // the numbers are final.
                    x.Span(" of ");
                    x.TotalPages();
                });
            });
        });

        // The finished PDF is rendered into memory and returned as a byte array. The stream is
        // disposed once the bytes have been copied out.
        using var stream = new MemoryStream();
        document.GeneratePdf(stream);
        return stream.ToArray();
    }
}
