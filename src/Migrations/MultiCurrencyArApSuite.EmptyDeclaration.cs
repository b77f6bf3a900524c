using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    public partial class MultiCurrencyArApSuite : Migration
    {
    }
}
