using System.Text.Json;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
    [MigrationAttribute("20260423172348_EnterpriseBootstrapFix")]
    public partial class EnterpriseBootstrapFix : Migration
    {
    }
}
