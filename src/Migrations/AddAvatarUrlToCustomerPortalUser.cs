/*
 * An Entity Framework Core migration for CompanyDbContext that adds a nullable avatar_url column
 * to the mbuser_groups2 table when it is applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;
namespace Talnomex.Backend.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260625164252_AddAvatarUrlToCustomerPortalUser")]
    public partial class AddAvatarUrlToCustomerPortalUser : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable lets existing rows stay NULL without a default value, and the
            // explicit varchar(500) type matches the 500-character maxLength.
            migrationBuilder.AddColumn<string>(
                name: "avatar_url",
                table: "mbuser_groups2",
                type: "varchar(500)",
                maxLength: 500,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder) {}
    }
}
