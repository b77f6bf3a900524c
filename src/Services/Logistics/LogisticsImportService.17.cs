namespace Talnomex.Backend.Services.Logistics;

public partial class LogisticsImportService
{
}
