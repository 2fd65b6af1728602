using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ImageSystem.Services.Transformations.Migrations;

/// <summary>
/// Adds the clothing style and quality tables. Adopted legacy databases are not marked
/// with this migration, so the tables and indexes are created only where absent.
/// </summary>
[DbContext(typeof(TransformationCatalogDbContext))]
[Migration("202611300003_AddClothingCatalog")]
public sealed class AddClothingCatalog : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        foreach (var table in new[] { "ClothingStyles", "ClothingQualities" })
        {
            migrationBuilder.Sql(
                $"CREATE TABLE IF NOT EXISTS \"{table}\" (" +
                "\"Id\" TEXT NOT NULL CONSTRAINT \"PK_" + table + "\" PRIMARY KEY, " +
                "\"Name\" TEXT COLLATE NOCASE NOT NULL, " +
                "\"Description\" TEXT NOT NULL, " +
                "\"Definition\" TEXT NOT NULL, " +
                "\"SortOrder\" INTEGER NOT NULL);");
            migrationBuilder.Sql(
                $"CREATE UNIQUE INDEX IF NOT EXISTS \"IX_{table}_Name\" ON \"{table}\" (\"Name\");");
        }
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "ClothingQualities");
        migrationBuilder.DropTable(name: "ClothingStyles");
    }
}
