#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    public partial class AddAssetPaymentScheduleFields : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
