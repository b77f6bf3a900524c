/*
 * Configures and starts the web host. It registers controllers, CORS, the database context, JWT
 * bearer authentication, the application's scoped services and two hosted workers, then builds the
 * app. Before serving, it creates the database if absent, syncs permissions from the frontend
 * folder and seeds public holidays inside a temporary scope. The pipeline rewrites API paths,
 * applies CORS, serves uploads and any frontend files, and only then runs authentication, the
 * portal access check, authorization and the controllers.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Talnomex.Backend.Data;
using Talnomex.Backend.Services;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Services.Billing;
using Talnomex.Backend.Services.BankIntegration;
using Talnomex.Backend.Services.Logistics;
using Talnomex.Backend.Services.Payroll;
using Talnomex.Backend.Services.Reporting;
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
        // The signing key is read once, at startup, and captured by the bearer options callback.
        string jwtKey = configuration["Jwt:Key"]!;
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(options => ConfigureJwtBearer(options, configuration, jwtKey));
        builder.Services.AddAuthorization();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddHttpClient();
        builder.Services.AddScoped<IBankConnector>(CreateBankConnector);

        builder.Services.AddScoped<PublicHolidayService>();
        // GL, customer and supplier reports, month-end statements
        builder.Services.AddScoped<GlReportingService>();
        builder.Services.AddScoped<CustomerReportingService>();
        builder.Services.AddScoped<SupplierReportingService>();
        builder.Services.AddScoped<VatComplianceService>();
        builder.Services.AddScoped<InventoryReconciliationService>();
        builder.Services.AddScoped<DebtServiceReportingService>();
        // VIP payroll, employee and leave imports (system tools)
        builder.Services.AddScoped<VipPayrollPdfImportService>();
        builder.Services.AddScoped<VipEmployeeExcelImportService>();
        builder.Services.AddScoped<VipLeavePdfImportService>();
        // Logistics import (MariaDB source), its timer worker, legacy Firebird import
        builder.Services.AddScoped<LogisticsImportService>();
        // As a hosted service, this worker is started by the host when RunAsync begins and runs
        // alongside request handling.
        builder.Services.AddHostedService<LogisticsImportWorker>();
        builder.Services.AddScoped<LegacyFirebirdImportService>();
        // Document PDFs, mail, and the statutory calculator the payslip PDFs use
        builder.Services.AddScoped<StatutoryCalculatorService>();
        builder.Services.AddScoped<IPdfService, PdfService>();
        builder.Services.AddScoped<IEmailService, EmailService>();
        // Year end
        builder.Services.AddScoped<YearEndService>();
        // General ledger, cash book and bank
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
        // Fixed assets
        builder.Services.AddScoped<FixedAssetService>();
        // Sales, purchases, inventory, recurring invoices, invoice scanning
        builder.Services.AddScoped<SalesService>();
        builder.Services.AddScoped<PurchaseService>();
        builder.Services.AddScoped<RecurringInvoiceService>();
        builder.Services.AddScoped<InvoiceOcrService>();
        // Tax forecast, analytics, cash forecast, scheduled reports
        builder.Services.AddScoped<TaxForecastingService>();
        builder.Services.AddScoped<CashKpiService>();
        builder.Services.AddScoped<DirectCashFlowService>();
        builder.Services.AddScoped<CashFlowForecastingService>();
        builder.Services.AddScoped<AnalyticsService>();
        builder.Services.AddScoped<ScheduledReportService>();
        builder.Services.AddHostedService<ScheduledReportWorker>();

        // Registrations must all happen above this line; the service collection cannot be changed
        // after Build.
        var app = builder.Build();

        string contentRoot = app.Environment.ContentRootPath;
        // Two candidates are tried in order: a Frontend folder beside the content root, then one
        // inside it. The first that exists, is made absolute by GetFullPath and passes
        // IsDirectoryNamed(d, "Frontend") is kept. For a content root of /srv/app/Backend,
        // /srv/app/Frontend is tried first. Null means no frontend is served.
        string? frontendPath = new[] { Path.Combine(contentRoot, "..", "Frontend"), Path.Combine(contentRoot, "Frontend") }
            .Where(DirectoryExists)
            .Select(GetFullPath)
            .FirstOrDefault(d => IsDirectoryNamed(d, "Frontend"));

        // The scope lets the scoped context and holiday service be resolved and disposed before
        // the app starts taking requests.
        using (var scope = app.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<CompanyDbContext>();
            // EnsureCreatedAsync creates the database and its tables only when the database does
            // not exist. It does not change an existing schema or apply migrations.
            await context.Database.EnsureCreatedAsync();
            // Runs after the schema exists because it uses the context. When no frontend folder
            // was found, the content root's Frontend path is passed anyway.
            PermissionSyncHelper.SyncPermissions(frontendPath ?? Path.Combine(contentRoot, "Frontend"), context);
            await scope.ServiceProvider.GetRequiredService<PublicHolidayService>().SeedPublicHolidaysAsync();
        }

        // Registered first, so whatever RewriteApiPathBaseAsync does to the request happens before
        // CORS, file serving and routing see it.
        app.Use(RewriteApiPathBaseAsync);
        app.UseCors("AllowAll");

        string uploadsPath = Path.Combine(contentRoot, "Uploads");
        // CreateDirectory does nothing when the folder exists. Creating it first matters because
        // PhysicalFileProvider throws when its root directory is missing.
        Directory.CreateDirectory(uploadsPath);
        // Placed before authentication, so requests under /Uploads are answered by this middleware
        // without a signed-in user being checked.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(uploadsPath),
            RequestPath = "/Uploads",
            OnPrepareResponse = ApplyUploadSecurityHeaders
        });

        if (frontendPath != null)
        {
            // Added ahead of the default-file and static-file handlers, so a route rewritten by
            // RewriteFrontendRouteAsync can then be served from the frontend folder.
            app.Use((context, next) => RewriteFrontendRouteAsync(context, next, frontendPath));
            var frontendFiles = new PhysicalFileProvider(frontendPath);
            // UseDefaultFiles only rewrites a folder request to its default file, so it has to
            // come before UseStaticFiles, which serves that file.
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = frontendFiles });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = frontendFiles, OnPrepareResponse = ApplyNoCacheHeaders });
        }

        // Authentication must precede RestrictPortalAccessAsync and UseAuthorization so both see
        // the user built from the bearer token.
        app.UseAuthentication();
        // Sits between authentication and authorization, so it sees the authenticated user before
        // any endpoint policy is checked.
        app.Use(RestrictPortalAccessAsync);
        app.UseAuthorization();
        app.MapControllers();

        await app.RunAsync();
    }
}
