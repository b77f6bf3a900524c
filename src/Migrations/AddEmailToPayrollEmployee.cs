/*
 * Registers an Entity Framework Core migration that is bound to CompanyDbContext by attribute; EF
 * Core orders and records migrations by the identifier in the Migration attribute.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260420203718_AddEmailToPayrollEmployee")]
    public partial class AddEmailToPayrollEmployee : Migration
    {
        /// <summary>
        /// The public parameterless constructor lets the migration be created without arguments,
        /// and it sets no state.
        /// </summary>
        public AddEmailToPayrollEmployee()
        {
        }
    }
}
