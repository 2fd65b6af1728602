/*
 * Creates the JavaScriptDocuments table and a unique index on Name, and removes them on rollback.
 * The columns match the context's mapping, so the database and the model agree once this migration
 * has run.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ImageSystem.Services.JavaScript.Migrations;

[DbContext(typeof(JavaScriptDocumentDbContext))]
[Migration("202611300001_InitialJavaScriptDocuments")]
public sealed class InitialJavaScriptDocuments : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every column is NOT NULL. The Id and the two timestamps are stored as TEXT, so the key's
        // text conversion and the DateTimeOffset values are both held as strings.
        migrationBuilder.CreateTable(
            name: "JavaScriptDocuments",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT COLLATE NOCASE", nullable: false),
                Source = table.Column<string>(type: "TEXT", nullable: false),
                CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_JavaScriptDocuments", x => x.Id);
            });

        // Because the Name column uses NOCASE, this unique index rejects a second name that
        // differs only in case.
        migrationBuilder.CreateIndex(
            name: "IX_JavaScriptDocuments_Name",
            table: "JavaScriptDocuments",
            column: "Name",
            unique: true);
    }

    /// <summary>
    /// Dropping the table also removes its index, so no separate DropIndex is needed.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "JavaScriptDocuments");
    }
}
