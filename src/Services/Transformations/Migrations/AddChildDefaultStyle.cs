/*
 * Adds a nullable DefaultStyleId column to TransformationChildCategories, stored as SQLite TEXT,
 * with a non-unique index on it. Down removes both again, index first.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ImageSystem.Services.Transformations.Migrations;

[DbContext(typeof(TransformationCatalogDbContext))]
[Migration("202611300002_AddChildDefaultStyle")]
public sealed class AddChildDefaultStyle : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so rows that already exist keep null and need no default value.
        migrationBuilder.AddColumn<Guid>(
            name: "DefaultStyleId",
            table: "TransformationChildCategories",
            type: "TEXT",
            nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_TransformationChildCategories_DefaultStyleId",
            table: "TransformationChildCategories",
            column: "DefaultStyleId");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index goes first because SQLite rejects DROP COLUMN on a column that an index still
        // uses.
        migrationBuilder.DropIndex(
            name: "IX_TransformationChildCategories_DefaultStyleId",
            table: "TransformationChildCategories");

        // SQLite drops the column itself; EF Core's DropColumn has no SQLite form.
        migrationBuilder.Sql("ALTER TABLE \"TransformationChildCategories\" DROP COLUMN \"DefaultStyleId\";");
    }
}
