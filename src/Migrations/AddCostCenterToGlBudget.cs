/*
 * Adds a nullable CostCenterId column to GlBudgets, with an index and a foreign key to
 * CostCenters, through raw PostgreSQL statements guarded by existence checks so a database that
 * already has them is left unchanged. Down removes the three in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <summary>
    /// Adiciona suporte de Centro de Custo ao Orçamento — reconcilia a tabela GlBudgets
    /// com o modelo (GlBudget.CostCenterId).
    /// </summary>
    [DbContext(typeof(Data.CompanyDbContext))]
    [Migration("20261031140336_AddCostCenterToGlBudget")]
    public partial class AddCostCenterToGlBudget : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing budget rows stay valid without a cost center.
            migrationBuilder.Sql("ALTER TABLE \"GlBudgets\" ADD COLUMN IF NOT EXISTS \"CostCenterId\" uuid NULL;", suppressTransaction: false);
            migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS \"IX_GlBudgets_CostCenterId\" ON \"GlBudgets\" (\"CostCenterId\");", suppressTransaction: false);
            // PostgreSQL has no IF NOT EXISTS for ADD CONSTRAINT, so a DO block looks the name up
            // in pg_constraint first; RESTRICT blocks deleting a cost center still used by a
            // budget.
            migrationBuilder.Sql(@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = 'FK_GlBudgets_CostCenters_CostCenterId') THEN
        ALTER TABLE ""GlBudgets"" ADD CONSTRAINT ""FK_GlBudgets_CostCenters_CostCenterId""
            FOREIGN KEY (""CostCenterId"") REFERENCES ""CostCenters"" (""CostCenterId"") ON DELETE RESTRICT;
    END IF;
END $$;", suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint and index go before the column they depend on, each guarded by IF
            // EXISTS.
            migrationBuilder.Sql("ALTER TABLE \"GlBudgets\" DROP CONSTRAINT IF EXISTS \"FK_GlBudgets_CostCenters_CostCenterId\";", suppressTransaction: false);
            migrationBuilder.Sql("DROP INDEX IF EXISTS \"IX_GlBudgets_CostCenterId\";", suppressTransaction: false);
            migrationBuilder.Sql("ALTER TABLE \"GlBudgets\" DROP COLUMN IF EXISTS \"CostCenterId\";", suppressTransaction: false);
        }
    }
}
