/*
 * Holds the dependencies a PDF service works with (the company database context, the statutory
 * payroll calculator and the web host environment) and sets QuestPDF's Community license whenever
 * an instance is constructed.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Data;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Payroll;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        private readonly CompanyDbContext _context;
        private readonly StatutoryCalculatorService _statutoryCalculator;
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;

        public PdfService(
            CompanyDbContext context,
            StatutoryCalculatorService statutoryCalculator,
            Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        {
            _context = context;
            _statutoryCalculator = statutoryCalculator;
            _env = env;
            // The license is a static, process-wide QuestPDF setting, so every construction
            // reassigns the same value before any document is built.
            QuestPDF.Settings.License = LicenseType.Community;
        }
    }
}
