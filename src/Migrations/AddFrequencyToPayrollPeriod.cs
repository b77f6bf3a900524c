#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable CC0021
#pragma warning disable SA1205
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260702050849_AddFrequencyToPayrollPeriod")]
    /// <inheritdoc />
    public partial class AddFrequencyToPayrollPeriod : Migration
    {
    }
}
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
#pragma warning restore CC0021
#pragma warning restore SA1205
