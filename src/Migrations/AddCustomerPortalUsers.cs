/*
 * Entity Framework Core migration that adds the PORTAL_USERS table to the Firebird schema behind
 * CompanyDbContext. Up creates the table, its primary key, a lookup index on EXTERNAL_CLIENT_ID
 * and a unique email index that ignores soft-deleted rows. Down drops the table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260625152402_AddCustomerPortalUsers")]
    public partial class AddCustomerPortalUsers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Inserts that omit the flag columns get IS_ACTIVE = 1 and A_DELETED, A_INSUSER and
            // A_MODUSER = 0. PASSWORD_HASH is a text blob with no length cap, and LAST_USE stays
            // null until set.
            migrationBuilder.CreateTable(
                name: "PORTAL_USERS",
                columns: table => new
                {
                    PORTAL_USER_ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Firebird:Identity", "INT64 BY DEFAULT AS IDENTITY"),
                    EMAIL = table.Column<string>(type: "VARCHAR(150)", maxLength: 150, nullable: false),
                    PASSWORD_HASH = table.Column<string>(type: "BLOB SUB_TYPE TEXT", nullable: false),
                    USER_CODE = table.Column<string>(type: "VARCHAR(50)", maxLength: 50, nullable: true),
                    USER_DESCRIPTION = table.Column<string>(type: "VARCHAR(150)", maxLength: 150, nullable: true),
                    EXTERNAL_CLIENT_ID = table.Column<int>(type: "INTEGER", nullable: false),
                    IS_ACTIVE = table.Column<short>(type: "SMALLINT", nullable: false, defaultValue: (short)1),
                    A_DELETED = table.Column<short>(type: "SMALLINT", nullable: false, defaultValue: (short)0),
                    A_INSUSER = table.Column<short>(type: "SMALLINT", nullable: false, defaultValue: (short)0),
                    A_MODUSER = table.Column<short>(type: "SMALLINT", nullable: false, defaultValue: (short)0),
                    LAST_USE = table.Column<DateTime>(type: "TIMESTAMP", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PORTAL_USERS", x => x.PORTAL_USER_ID);
                });

            // Non-unique, so several portal users may point at the same external client.
            migrationBuilder.CreateIndex(
                name: "IX_PORTAL_USERS_EXTERNAL_CLIENT_ID",
                table: "PORTAL_USERS",
                column: "EXTERNAL_CLIENT_ID");

            // The filter limits uniqueness to live rows. A row with EMAIL x and A_DELETED = 1 does
            // not block a new row with x, but two rows with x and A_DELETED = 0 are rejected.
            migrationBuilder.CreateIndex(
                name: "IX_PORTAL_USERS_UNIQUE",
                table: "PORTAL_USERS",
                column: "EMAIL",
                unique: true,
                filter: "A_DELETED = 0");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its indexes and every stored row, so rolling back loses
            // all portal user data.
            migrationBuilder.DropTable(
                name: "PORTAL_USERS");
        }
    }
}
