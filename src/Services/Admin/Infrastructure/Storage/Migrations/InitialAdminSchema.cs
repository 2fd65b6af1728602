/*
 * Creates the AnalysisHistory table when the migration is applied and drops it when it is rolled
 * back. Its columns, lengths and primary key match the context mapping and the snapshot.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ImageSystem.Services.Admin.Infrastructure.Storage;

/// <summary>
/// The id in the Migration attribute sets this migration's order among others. EF Core records it
/// in its history table once the migration is applied.
/// </summary>
[DbContext(typeof(AdminDbContext))]
[Migration("202611200001_InitialAdminSchema")]
public sealed class InitialAdminSchema : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "AnalysisHistory",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                SourceModule = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                Title = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                Markdown = table.Column<string>(type: "TEXT", nullable: false),
                CreatedUtc = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AnalysisHistory", x => x.Id);
            });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back drops the whole table, so every stored report is deleted with it.
        migrationBuilder.DropTable(name: "AnalysisHistory");
    }
}
