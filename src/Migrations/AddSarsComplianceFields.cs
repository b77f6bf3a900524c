using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Talnomex.Backend.Data;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260420224109_AddSarsComplianceFields")]
    public partial class AddSarsComplianceFields : Migration
    {
    }
}
