using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Talnomex.Backend.Data;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Services.Billing;
using Talnomex.Backend.Services.BankIntegration;
using Talnomex.Backend.Services.Payroll;
using Talnomex.Backend.Services.Security;

// The start of the program: registers the services, creates the schema and sets up the pipeline
// with the helpers of the other half of this class.
internal partial class Program
{
    private static async Task Main(string[] args)
    {
        // The schema stores DateTime as "timestamp without time zone", as the migrations name it.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        var builder = WebApplication.CreateBuilder(args);
        var configuration = builder.Configuration;

        builder.Services.AddControllers().AddJsonOptions(ConfigureJsonOptions);
        builder.Services.AddCors(ConfigureCors);
        builder.Services.AddDbContext<CompanyDbContext>(options => ConfigureDatabase(options, configuration.GetConnectionString("DefaultConnection")!));
        string jwtKey = configuration["Jwt:Key"]!;
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(options => ConfigureJwtBearer(options, configuration, jwtKey));
        builder.Services.AddAuthorization();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddHttpClient();
        builder.Services.AddScoped<IBankConnector>(CreateBankConnector);

        builder.Services.AddScoped<PublicHolidayService>();
        // area registrations
        // rep1: GL, customer and supplier reports (ReportsController, MonthEndStatementsController)
        builder.Services.AddScoped<GlReportingService>();
        builder.Services.AddScoped<CustomerReportingService>();
        builder.Services.AddScoped<SupplierReportingService>();
        builder.Services.AddScoped<VatComplianceService>();
        builder.Services.AddScoped<InventoryReconciliationService>();
        builder.Services.AddScoped<DebtServiceReportingService>();
        // pay: VIP payroll, employee and leave imports (system tools)
        builder.Services.AddScoped<VipPayrollPdfImportService>();
        builder.Services.AddScoped<VipEmployeeExcelImportService>();
        builder.Services.AddScoped<VipLeavePdfImportService>();
        // logi: logistics import (MariaDB source), its timer worker, legacy Firebird import
        builder.Services.AddScoped<Talnomex.Backend.Services.Logistics.LogisticsImportService>();
        builder.Services.AddHostedService<Talnomex.Backend.Services.Logistics.LogisticsImportWorker>();
        builder.Services.AddScoped<Talnomex.Backend.Services.LegacyFirebirdImportService>();
        // pdf: document PDFs, mail, and the statutory calculator the payslip PDFs use
        builder.Services.AddScoped<StatutoryCalculatorService>();
        builder.Services.AddScoped<Talnomex.Backend.Services.Accounting.IPdfService, Talnomex.Backend.Services.Accounting.PdfService>();
        builder.Services.AddScoped<IEmailService, Talnomex.Backend.Services.EmailService>();
        // setup: company, settings, currencies, periods, year end, chart of accounts
        builder.Services.AddScoped<Talnomex.Backend.Services.Accounting.YearEndService>();
        // gl: general ledger, cash book and bank
        builder.Services.AddScoped<ForexService>();
        builder.Services.AddScoped<SubLedgerAllocationService>();
        builder.Services.AddScoped<IBankConnector, FnbBankConnector>();
        builder.Services.AddScoped<IBankConnectorFactory, BankConnectorFactory>();
        builder.Services.AddScoped<IEncryptionService, AesEncryptionService>();
        builder.Services.AddScoped<BankSyncService>();
        builder.Services.AddScoped<IStdbBillingService, StdbBillingService>();
        builder.Services.AddScoped<BankPdfImportService>();
        builder.Services.AddScoped<BankReconciliationService>();
        builder.Services.AddScoped<CsvImportService>();
        // master data: fixed assets
        builder.Services.AddScoped<Talnomex.Backend.Services.Accounting.FixedAssetService>();
        // sales: sales, purchases, inventory, recurring invoices, invoice scanning
        builder.Services.AddScoped<Talnomex.Backend.Services.Accounting.SalesService>();
        builder.Services.AddScoped<Talnomex.Backend.Services.Accounting.PurchaseService>();
        builder.Services.AddScoped<Talnomex.Backend.Services.Accounting.RecurringInvoiceService>();
        builder.Services.AddScoped<Talnomex.Backend.Services.Accounting.InvoiceOcrService>();
        // rep2: cost-centre reports, VAT submissions, tax forecast, dashboard, analytics, cash forecast, scheduled reports
        builder.Services.AddScoped<Talnomex.Backend.Services.Accounting.TaxForecastingService>();
        builder.Services.AddScoped<Talnomex.Backend.Services.Accounting.CashKpiService>();
        builder.Services.AddScoped<Talnomex.Backend.Services.Accounting.DirectCashFlowService>();
        builder.Services.AddScoped<Talnomex.Backend.Services.Accounting.CashFlowForecastingService>();
        builder.Services.AddScoped<Talnomex.Backend.Services.Reporting.AnalyticsService>();
        builder.Services.AddScoped<Talnomex.Backend.Services.Reporting.ScheduledReportService>();
        builder.Services.AddHostedService<Talnomex.Backend.Services.Reporting.ScheduledReportWorker>();

        var app = builder.Build();

        string contentRoot = app.Environment.ContentRootPath;
        string? frontendPath = new[] { Path.Combine(contentRoot, "..", "Frontend"), Path.Combine(contentRoot, "Frontend") }
            .Where(DirectoryExists)
            .Select(GetFullPath)
            .FirstOrDefault(d => IsDirectoryNamed(d, "Frontend"));

        using (var scope = app.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<CompanyDbContext>();
            await context.Database.EnsureCreatedAsync();
            PermissionSyncHelper.SyncPermissions(frontendPath ?? Path.Combine(contentRoot, "Frontend"), context);
            await scope.ServiceProvider.GetRequiredService<PublicHolidayService>().SeedPublicHolidaysAsync();
        }

        app.Use(RewriteApiPathBaseAsync);
        app.UseCors("AllowAll");

        string uploadsPath = Path.Combine(contentRoot, "Uploads");
        Directory.CreateDirectory(uploadsPath);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(uploadsPath),
            RequestPath = "/Uploads",
            OnPrepareResponse = ApplyUploadSecurityHeaders
        });

        if (frontendPath != null)
        {
            app.Use((context, next) => RewriteFrontendRouteAsync(context, next, frontendPath));
            var frontendFiles = new PhysicalFileProvider(frontendPath);
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = frontendFiles });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = frontendFiles, OnPrepareResponse = ApplyNoCacheHeaders });
        }

        app.UseAuthentication();
        app.Use(RestrictPortalAccessAsync);
        app.UseAuthorization();
        app.MapControllers();

        await app.RunAsync();
    }
}
