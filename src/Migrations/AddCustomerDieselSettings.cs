#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260713210902_AddCustomerDieselSettings")]
    public partial class AddCustomerDieselSettings : Migration
    {
    }
}
