using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Talnomex.Backend.Migrations;

/// <inheritdoc />
public partial class AddCsvImportTemplateToChartOfAccount : Migration
{
}
