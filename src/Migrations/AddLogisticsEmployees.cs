using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    public partial class AddLogisticsEmployees : Migration
    {
    }
}
