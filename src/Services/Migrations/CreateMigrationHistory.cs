/*
 * An empty migration bound to the bootstrap context: applying it changes no schema and only adds
 * its id to the migration history.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ImageSystem.Services.Migrations;

[DbContext(typeof(MigrationHistoryBootstrapDbContext))]
[Migration("202611300000_CreateMigrationHistory")]
public sealed class CreateMigrationHistory : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
