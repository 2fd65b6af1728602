/*
 * First migration of the transformation catalog. It creates four tables: categories and image
 * styles, child categories that belong to a category, and prompts that belong to a child category,
 * with each link cascading on delete. Unique indexes keep names unique, either across the table or
 * within the parent, and Down drops the tables in reverse dependency order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ImageSystem.Services.Transformations.Migrations;

/// <summary>
/// The attributes bind the migration to the catalog context. The id orders it before migrations
/// whose ids sort later as strings.
/// </summary>
[DbContext(typeof(TransformationCatalogDbContext))]
[Migration("202611300001_InitialTransformationCatalog")]
public sealed class InitialTransformationCatalog : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Guids are stored as TEXT. The collation in the Name type makes the unique index
        // case-insensitive, so "Fantasy" and "fantasy" conflict.
        migrationBuilder.CreateTable(
            name: "TransformationCategories",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT COLLATE NOCASE", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: false),
                SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TransformationCategories", x => x.Id);
            });

        // The bool IsDefault is stored as an INTEGER, 0 or 1.
        migrationBuilder.CreateTable(
            name: "ImageTransformationStyles",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT COLLATE NOCASE", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: false),
                Definition = table.Column<string>(type: "TEXT", nullable: false),
                IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ImageTransformationStyles", x => x.Id);
            });

        // Created after the category table, because its foreign key references that table.
        migrationBuilder.CreateTable(
            name: "TransformationChildCategories",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CategoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT COLLATE NOCASE", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: false),
                SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TransformationChildCategories", x => x.Id);
                // Deleting a category deletes its child categories, and through the prompt key
                // below, their prompts too.
                table.ForeignKey(
                    name: "FK_TransformationChildCategories_TransformationCategories_CategoryId",
                    column: x => x.CategoryId,
                    principalTable: "TransformationCategories",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "ImageTransformationPrompts",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ChildCategoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT COLLATE NOCASE", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: false),
                SystemInstructions = table.Column<string>(type: "TEXT", nullable: false),
                EditablePrompt = table.Column<string>(type: "TEXT", nullable: false),
                SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ImageTransformationPrompts", x => x.Id);
                table.ForeignKey(
                    name: "FK_ImageTransformationPrompts_TransformationChildCategories_ChildCategoryId",
                    column: x => x.ChildCategoryId,
                    principalTable: "TransformationChildCategories",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Unique over the NOCASE name, so two categories cannot differ only in case.
        migrationBuilder.CreateIndex(
            name: "IX_TransformationCategories_Name",
            table: "TransformationCategories",
            column: "Name",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_ImageTransformationStyles_Name",
            table: "ImageTransformationStyles",
            column: "Name",
            unique: true);

        // The composite key lets the same child name appear under different categories, but only
        // once within one category.
        migrationBuilder.CreateIndex(
            name: "IX_TransformationChildCategories_CategoryId_Name",
            table: "TransformationChildCategories",
            columns: new[] { "CategoryId", "Name" },
            unique: true);

        // Prompt names are unique only within their child category.
        migrationBuilder.CreateIndex(
            name: "IX_ImageTransformationPrompts_ChildCategoryId_Name",
            table: "ImageTransformationPrompts",
            columns: new[] { "ChildCategoryId", "Name" },
            unique: true);
    }

    /// <summary>
    /// Dependent tables are dropped before the tables they reference.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Prompts go first because they reference child categories.
        migrationBuilder.DropTable(name: "ImageTransformationPrompts");
        migrationBuilder.DropTable(name: "TransformationChildCategories");
        migrationBuilder.DropTable(name: "ImageTransformationStyles");
        migrationBuilder.DropTable(name: "TransformationCategories");
    }
}
