/*
 * Declares a migration whose Up and Down bodies are empty, so it changes no schema. Its identifier
 * sorts before the initial documents migration, so it is applied first.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ImageSystem.Services.JavaScript.Migrations;

[DbContext(typeof(JavaScriptDocumentDbContext))]
[Migration("202611300000_EnsureMigrationHistory")]
public sealed class EnsureMigrationHistory : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
