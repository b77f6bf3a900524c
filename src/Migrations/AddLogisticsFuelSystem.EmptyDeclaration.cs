using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    public partial class AddLogisticsFuelSystem : Migration
    {
    }
}
