using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
#pragma warning disable IDE1006 // Namenskonventionen
    [Migration("20260713230937_AddLogisticsEmployees")]
    partial class AddLogisticsEmployees
    {
    }
}
