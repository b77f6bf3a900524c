using System.Text.Json;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Migrations
{
    public partial class EnterpriseBootstrapFix : Migration
    {
    }
}
