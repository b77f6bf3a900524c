namespace Talnomex.Backend.Services;

public partial class LegacyFirebirdImportService
{
}
