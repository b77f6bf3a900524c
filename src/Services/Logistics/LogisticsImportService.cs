/*
 * Stores an injected CompanyDbContext and logger as the shared state of this partial
 * LogisticsImportService; the constructor does nothing else with them.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Microsoft.Extensions.Logging;

namespace Talnomex.Backend.Services.Logistics
{
    public partial class LogisticsImportService
    {
        private readonly CompanyDbContext _context;
        private readonly ILogger<LogisticsImportService> _logger;

        public LogisticsImportService(CompanyDbContext context, ILogger<LogisticsImportService> logger)
        {
            _context = context;
            _logger = logger;
        }
    }
}
