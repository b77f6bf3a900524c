/*
 * Computes a payslip's taxable income for one pay period, and supplies the QuestPDF styling and
 * number-formatting helpers for report, list, ledger, summary and statement tables. The
 * taxable-income calculation reads only the payslip lines and the employee's benefits, pay
 * frequency and private retirement-annuity amount, and touches no fields of the class. Each style
 * helper takes a container, chains padding, borders, background and a default text style onto it,
 * and returns it so the caller can add cell content. The statement helper sorts statement lines
 * into debits and credits by document type.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using System.Text.Json;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Data;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System.Globalization;
using Microsoft.AspNetCore.Cors;
namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        // ── WEEKLY TIMESHEET PDF ─────────────────────────────────────────────
        public async Task<byte[]> GenerateWeeklyTimesheetPdfAsync(int periodId)
        {
            return new byte[0];
        }


        /// <summary>
        /// Builds gross income from the earning lines, works out pension and retirement-annuity
        /// contributions, caps them at the lower of a per-period share of R350,000 and 27.5% of
        /// gross, then subtracts. Example: a weekly payslip with 10,000 gross and a 3,000 code 4001
        /// deduction gives a cap of min(6,730.77, 2,750) = 2,750, so taxable income is 7,250.
        /// </summary>
        private decimal CalculatePayslipTaxableIncome(Payslip p, PayrollEmployee emp)
        {
            // Calculate Total Gross (Earnings + Allowances + FringeBenefits)
            decimal totalGross = 0;
            foreach (var line in p.Lines)
            {
                // Line types are matched as exact, case-sensitive strings, so deduction lines and
                // any other type add nothing to gross.
                if (line.LineType == "Earnings" || line.LineType == "Allowance" || line.LineType == "FringeBenefit")
                {
                    // The percentage is divided by 100m, a decimal, so 80 becomes 0.8 rather than
                    // truncating to zero; a 1,000 line at 80% adds 800.
                    if (line.SarsCode == "3701") // use configured % taxable
                    {
                        // If several benefits share the code, only the first counts; with no match
                        // or a null Benefits list, the 80% default applies.
                        var benefit = emp.Benefits?.FirstOrDefault(b => b.SarsCode == "3701");
                        int pct = benefit?.TaxablePercentage ?? 80;
                        totalGross += line.Amount * (pct / 100m);
                    }
                    else if (line.SarsCode == "3703")
                    {
                        // Excluded from gross
                    }
                    else
                        totalGross += line.Amount;
                }
            }

            // Calculate Pension/Provident deductions (SARS Codes 4001, 4003, 4006 only)
            decimal pensionDeductions = p.Lines
                .Where(l => l.LineType == "Deduction" && (l.SarsCode == "4001" || l.SarsCode == "4003" || l.SarsCode == "4006"))
                .Sum(l => l.Amount);

            // Calculate RA deductions (only from FringeBenefit lines — 3817/3825/3828)
            decimal raDeductions = p.Lines
                .Where(l => l.LineType == "FringeBenefit" && (l.SarsCode == "3817" || l.SarsCode == "3825" || l.SarsCode == "3828"))
                .Sum(l => l.Amount);

            // SARS deductible contribution = pension deductions + RA deductions + private RA tracking
            decimal totalSarsPension = pensionDeductions + raDeductions + emp.PrivateRAContribution;

            // Annual deduction caps
            int periodsPerYear = emp.Frequency == PayFrequency.Weekly ? 52 : emp.Frequency == PayFrequency.Fortnightly ? 26 : 12;
            // Any frequency other than Weekly or Fortnightly is treated as monthly, so a monthly
            // cap is 350,000 / 12 ≈ 29,166.67.
            decimal annualCap = 350000m / periodsPerYear;       // SARS fixed cap: R350,000/year
            // Gross here already reflects the scaled 3701 amount and the excluded 3703 amount, so
            // both change this cap.
            decimal percentCap = (totalGross * 27.5m) / 100m;  // 27.5% of Gross Income

            // Retirement-annuity lines are fringe benefits, so they are counted in gross above and
            // are also offset here as deductible.
            decimal totalDeductible = Math.Min(totalSarsPension, Math.Min(annualCap, percentCap));

            // Taxable Income = Gross - Deductible Contributions
            return Math.Max(0, totalGross - totalDeductible);
        }

        // ── LABEL / VALUE ROW STYLES ─────────────────────────────────────────
        internal static IContainer LabelStyle(IContainer container) =>
            container.DefaultTextStyle(x => x.SemiBold()).BorderBottom(1).PaddingVertical(3);

        /// <summary>
        /// Label, SummaryLabel and SectionLabel apply the same semibold text with a 1-pt bottom
        /// rule, while Value, SummaryValue and SectionValue apply the same faint 0.1-pt grey rule.
        /// Changing one variant leaves its twins unchanged.
        /// </summary>
        internal static IContainer ValueStyle(IContainer container) =>
            container.PaddingVertical(2).BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten4);

        internal static IContainer SummaryLabelStyle(IContainer container) =>
            container.DefaultTextStyle(x => x.SemiBold()).BorderBottom(1).PaddingVertical(3);

        internal static IContainer SummaryValueStyle(IContainer container) =>
            container.PaddingVertical(2).BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten4);

        /// <summary>
        /// Detail, list and item rows are styled alike, with 1-pt vertical padding, tighter than
        /// the value styles' 2 pt.
        /// </summary>
        internal static IContainer DetailRowStyle(IContainer container) =>
            container.PaddingVertical(1).BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten4);

        internal static IContainer ListRowStyle(IContainer container) =>
            container.PaddingVertical(1).BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten4);

        internal static IContainer ItemRowStyle(IContainer container) =>
            container.PaddingVertical(1).BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten4);

        internal static IContainer SectionLabelStyle(IContainer container) =>
            container.DefaultTextStyle(x => x.SemiBold()).BorderBottom(1).PaddingVertical(3);

        internal static IContainer SectionValueStyle(IContainer container) =>
            container.PaddingVertical(2).BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten4);

        /// <summary>
        /// Whole values take the int path and get no thousands separator, while fractional ones get
        /// one: 1500 gives "1500", but 1500.5 gives "1,500.50".
        /// </summary>
        internal static string FormatNumber(decimal val)
        {
            if (val % 1 == 0) return ((int)val).ToString();
            return val.ToString("N2", CultureInfo.InvariantCulture);
        }

        // ── REPORT TABLE CELL STYLES ─────────────────────────────────────────
        internal static IContainer ReportHeaderCell(IContainer c) =>
            c.Background("#F1F5F9")
                .DefaultTextStyle(x => x.SemiBold().FontSize(9f).FontColor("#1E293B"))
                .PaddingVertical(5).PaddingHorizontal(8)
                .BorderBottom(1.5f).BorderColor("#CBD5E1");

        /// <summary>
        /// Uses 6-pt vertical padding, while the list and ledger data cells use 5 pt, so report
        /// rows sit slightly taller.
        /// </summary>
        internal static IContainer ReportDataCell(IContainer c) =>
            c.PaddingVertical(6).PaddingHorizontal(8)
                .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                .DefaultTextStyle(x => x.FontSize(9f).FontColor("#334155"));

        /// <summary>
        /// Footer cells use a lighter background and smaller 8-pt semibold text than the header
        /// cells.
        /// </summary>
        internal static IContainer ReportFooterCell(IContainer c) =>
            c.Background("#F8FAFC").Padding(5)
                .BorderBottom(1).BorderColor("#CBD5E1")
                .DefaultTextStyle(x => x.FontSize(8f).SemiBold());

        internal static IContainer ReportCompactCell(IContainer c) =>
            c.Padding(5).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                .DefaultTextStyle(x => x.FontSize(8.5f));

        internal static IContainer ListHeaderCell(IContainer container) =>
            container.Background("#F1F5F9")
                .DefaultTextStyle(x => x.SemiBold().FontSize(9f).FontColor("#1E293B"))
                .PaddingVertical(5).PaddingHorizontal(8)
                .BorderBottom(1.5f).BorderColor("#CBD5E1");

        internal static IContainer ListDataCell(IContainer container) =>
            container.PaddingVertical(5).PaddingHorizontal(8)
                .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                .DefaultTextStyle(x => x.FontSize(9f).FontColor("#334155"));

        /// <summary>
        /// Formats exactly like FormatNumber, so 2.0 gives "2" and 1234.567 gives "1,234.57".
        /// </summary>
        internal static string FormatTableNumber(decimal val)
        {
            if (val % 1 == 0) return ((int)val).ToString();
            return val.ToString("N2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Summary header, data, footer and compact cells repeat the report cell styling, and
        /// ledger cells repeat the list cells.
        /// </summary>
        internal static IContainer SummaryHeaderCell(IContainer c) =>
            c.Background("#F1F5F9")
                .DefaultTextStyle(x => x.SemiBold().FontSize(9f).FontColor("#1E293B"))
                .PaddingVertical(5).PaddingHorizontal(8)
                .BorderBottom(1.5f).BorderColor("#CBD5E1");

        internal static IContainer SummaryDataCell(IContainer c) =>
            c.PaddingVertical(6).PaddingHorizontal(8)
                .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                .DefaultTextStyle(x => x.FontSize(9f).FontColor("#334155"));

        internal static IContainer SummaryFooterCell(IContainer c) =>
            c.Background("#F8FAFC").Padding(5)
                .BorderBottom(1).BorderColor("#CBD5E1")
                .DefaultTextStyle(x => x.FontSize(8f).SemiBold());

        internal static IContainer SummaryCompactCell(IContainer c) =>
            c.Padding(5).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                .DefaultTextStyle(x => x.FontSize(8.5f));

        internal static IContainer LedgerHeaderCell(IContainer container) =>
            container.Background("#F1F5F9")
                .DefaultTextStyle(x => x.SemiBold().FontSize(9f).FontColor("#1E293B"))
                .PaddingVertical(5).PaddingHorizontal(8)
                .BorderBottom(1.5f).BorderColor("#CBD5E1");

        internal static IContainer LedgerDataCell(IContainer container) =>
            container.PaddingVertical(5).PaddingHorizontal(8)
                .BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                .DefaultTextStyle(x => x.FontSize(9f).FontColor("#334155"));

        // ── STATEMENT HELPERS ────────────────────────────────────────────────
        // Credit notes and receipts are credits; everything else is a debit.
        internal static bool IsDebitLine(StatementLine l)
        {
            // A null document type becomes empty and so falls through to debit.
            string type = l.DocumentType ?? "";
            // The type is matched against both the names and the strings "3" and "5", so either
            // stored form is treated as a credit.
            if (type == "CreditNote" || type == "3" || type == "Receipt" || type == "5") return false;
            return true;
        }

        /// <summary>
        /// The left, middle and right header cells together draw one box: only the left cell has a
        /// left border and only the right cell a right border. Each boundary between header cells
        /// therefore gets no vertical line from either side.
        /// </summary>
        internal static IContainer StatementHeaderLeftCell(IContainer container) =>
            container.Background(Colors.White)
                .BorderTop(0.75f).BorderBottom(0.75f).BorderLeft(0.75f).BorderColor("#CBD5E1")
                .PaddingVertical(6).PaddingHorizontal(8)
                .DefaultTextStyle(x => x.SemiBold().FontSize(7.5f).FontColor("#1E293B"));

        internal static IContainer StatementHeaderMiddleCell(IContainer container) =>
            container.Background(Colors.White)
                .BorderTop(0.75f).BorderBottom(0.75f).BorderColor("#CBD5E1")
                .PaddingVertical(6).PaddingHorizontal(8)
                .DefaultTextStyle(x => x.SemiBold().FontSize(7.5f).FontColor("#1E293B"));

        internal static IContainer StatementHeaderRightCell(IContainer container) =>
            container.Background(Colors.White)
                .BorderTop(0.75f).BorderBottom(0.75f).BorderRight(0.75f).BorderColor("#CBD5E1")
                .PaddingVertical(6).PaddingHorizontal(8)
                .DefaultTextStyle(x => x.SemiBold().FontSize(7.5f).FontColor("#1E293B"));

        /// <summary>
        /// Data rows use only a light bottom rule and smaller 8-pt text, without the header's side
        /// borders.
        /// </summary>
        internal static IContainer StatementDataCell(IContainer container) =>
            container.PaddingVertical(5).PaddingHorizontal(8)
                .BorderBottom(0.5f).BorderColor("#E2E8F0")
                .DefaultTextStyle(x => x.FontSize(8f).FontColor("#334155"));
    }
}
