/*
 * Migration that creates the catalog's key/value metadata table, with a text key as primary key
 * and a required text value. Up uses IF NOT EXISTS, so it also succeeds on a database that already
 * has the table; Down drops it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ImageSystem.Services.Transformations.Migrations;

/// <summary>
/// Ensures the key/value table that records one-time catalog content updates.
/// </summary>
[DbContext(typeof(TransformationCatalogDbContext))]
[Migration("202611300004_EnsureTransformationCatalogMetadata")]
public sealed class EnsureTransformationCatalogMetadata : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Raw SQL is used because it can say IF NOT EXISTS, which CreateTable cannot.
        migrationBuilder.Sql(
            "CREATE TABLE IF NOT EXISTS \"TransformationCatalogMetadata\" (" +
            "\"Key\" TEXT NOT NULL CONSTRAINT \"PK_TransformationCatalogMetadata\" PRIMARY KEY, " +
            "\"Value\" TEXT NOT NULL);");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "TransformationCatalogMetadata");
    }
}
