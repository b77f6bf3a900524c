/*
 * Runs a timed loop that, after a five-second startup pause, reads system settings and runs the
 * logistics transaction import when it is enabled. Each pass creates its own DI scope, so the
 * DbContext and import service are fresh for each run and disposed afterwards. Settings are reread
 * on every pass, so changes to the enable flag or interval take effect on the next cycle.
 */
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Logistics;

public class LogisticsImportWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<LogisticsImportWorker> _logger;

    public LogisticsImportWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<LogisticsImportWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Logistics MySQL Import Background Worker starting...");

        // Wait a few seconds on startup to allow application services to fully initialize
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Reset on each pass, so a failure before the interval is read, or a missing or
            // non-positive value, waits the default 15 minutes.
            int delayMinutes = 15;
            
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Talnomex.Backend.Data.CompanyDbContext>();
                
                var settings = await db.SystemSettings.ToListAsync(stoppingToken);
                
                var enabledVal = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_IMPORT_ENABLED")?.SettingValue;
                // Only the text "true", in any letter case, enables the import; a missing row or
                // any other value disables it.
                bool importEnabled = string.Equals(enabledVal, "true", StringComparison.OrdinalIgnoreCase);

                var intervalVal = settings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_IMPORT_INTERVAL_MINUTES")?.SettingValue;
                if (int.TryParse(intervalVal, out int val) && val > 0)
                {
                    delayMinutes = val;
                }

                if (importEnabled)
                {
                    _logger.LogInformation("Background import is enabled. Invoking LogisticsImportService...");
                    var importService = scope.ServiceProvider.GetRequiredService<LogisticsImportService>();
                    // The settings list already loaded is handed over, so the import works from
                    // the same snapshot this pass used to decide.
                    await importService.ImportTransactionsAsync(settings, stoppingToken);
                }
                else
                {
                    _logger.LogInformation("Background import is currently disabled by system setting (LOGISTICS_MYSQL_IMPORT_ENABLED=false).");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the loop carries on, so one failed run does not stop later
                // ones.
                _logger.LogError(ex, "An error occurred during background logistics transaction import execution.");
            }

            _logger.LogInformation("Waiting for {Minutes} minutes before the next synchronization run...", delayMinutes);
            await Task.Delay(TimeSpan.FromMinutes(delayMinutes), stoppingToken);
        }
        
        _logger.LogInformation("Logistics MySQL Import Background Worker stopping.");
    }
}
