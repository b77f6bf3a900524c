using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260610193823_AddIsBankAccountToChartOfAccount")]
    public partial class AddIsBankAccountToChartOfAccount : Migration
    {
    }
}
