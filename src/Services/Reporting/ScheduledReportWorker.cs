/*
 * Runs a hosted polling loop that waits 15 seconds at start, then every 60 seconds finds active
 * report subscriptions whose next run time has passed and executes each through
 * ScheduledReportService. Each cycle opens its own DI scope for the database context and report
 * service. Errors are logged per cycle and per subscription, so one failure neither stops the loop
 * nor skips the remaining subscriptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Reporting
{
    public class ScheduledReportWorker : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<ScheduledReportWorker> _logger;

        public ScheduledReportWorker(IServiceProvider serviceProvider, ILogger<ScheduledReportWorker> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("ScheduledReportWorker background service started.");

            // Initial startup delay of 15 seconds
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await ProcessDueSchedulesAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in ScheduledReportWorker polling loop.");
                }

                // Poll every 60 seconds
                await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
            }

            _logger.LogInformation("ScheduledReportWorker background service stopped.");
        }

        private async Task ProcessDueSchedulesAsync(CancellationToken cancellationToken)
        {
            // A fresh scope per cycle gives a new context and report service each poll, both
            // disposed when the method returns.
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<CompanyDbContext>();
            var reportService = scope.ServiceProvider.GetRequiredService<ScheduledReportService>();

            // Evaluate due subscriptions in the database query
            var now = DateTime.Now;
            // Only ids are fetched, earliest due time first, and NextRunAt is compared with local
            // time from DateTime.Now.
            var dueSubIds = await context.ScheduledReportSubscriptions
                .Where(s => s.IsActive && s.NextRunAt != null && s.NextRunAt <= now)
                .OrderBy(s => s.NextRunAt)
                .Select(s => s.SubscriptionId)
                .ToListAsync(cancellationToken);

            foreach (var subId in dueSubIds)
            {
                // Cancellation is checked only between subscriptions; the token is not passed to
                // ExecuteSubscriptionAsync, so a report already running is not interrupted.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    _logger.LogInformation("Executing due scheduled report subscription {SubscriptionId}...", subId);
                    var log = await reportService.ExecuteSubscriptionAsync(subId, isManualTrigger: false);
                    if (log.IsSuccess)
                    {
                        _logger.LogInformation("Scheduled report {SubscriptionId} sent successfully to {Recipients}.", subId, log.Recipients);
                    }
                    else
                    {
                        _logger.LogWarning("Scheduled report {SubscriptionId} failed: {ErrorMessage}", subId, log.ErrorMessage);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unhandled error executing scheduled report {SubscriptionId}.", subId);
                }
            }
        }
    }
}
