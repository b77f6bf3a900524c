namespace Talnomex.Backend.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Talnomex.Backend.Data.CompanyDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260630190639_AddProjectsAndCostCenters")]
public partial class AddProjectsAndCostCenters : global::Microsoft.EntityFrameworkCore.Migrations.Migration {
}
