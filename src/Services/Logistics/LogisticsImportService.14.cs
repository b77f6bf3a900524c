using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Logistics;

public partial class LogisticsImportService
{
}
