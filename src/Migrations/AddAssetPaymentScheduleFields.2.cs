#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Data.CompanyDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260702141439_AddAssetPaymentScheduleFields")]
    public partial class AddAssetPaymentScheduleFields : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
