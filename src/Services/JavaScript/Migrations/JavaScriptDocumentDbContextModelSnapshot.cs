/*
 * Records the model as EF Core last saw it. EF Core compares the current context against this
 * snapshot when it adds the next migration. It describes both the documents table and the history
 * table, listing each table's column types, key and index. If the context mapping changes and the
 * snapshot is not regenerated to match, the next migration will be built from this stale view.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ImageSystem.Services.JavaScript.Migrations;

[DbContext(typeof(JavaScriptDocumentDbContext))]
public sealed class JavaScriptDocumentDbContextModelSnapshot : ModelSnapshot
{
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
        // Stamps the EF Core version that produced this snapshot.
        modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

        modelBuilder.Entity<JavaScriptDocumentEntity>(b =>
        {
            // Repeats the context's Guid-to-"D"-string conversion so the snapshot's view of the
            // key column matches the model.
            b.Property(item => item.Id)
                .HasConversion(value => value.ToString("D"), value => Guid.Parse(value))
                .HasColumnType("TEXT");

            // DateTimeOffset values are stored in TEXT columns.
            b.Property(item => item.CreatedUtc)
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property(item => item.Name)
                .IsRequired()
                .HasColumnType("TEXT COLLATE NOCASE");

            b.Property(item => item.Source)
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property(item => item.UpdatedUtc)
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey(item => item.Id);

            b.HasIndex(item => item.Name)
                .IsUnique();

            b.ToTable("JavaScriptDocuments");
        });

        // Here the history entity's MigrationId gets an explicit TEXT type and ProductVersion is
        // marked as required.
        modelBuilder.Entity<JavaScriptMigrationHistoryEntity>(b =>
        {
            b.Property(item => item.MigrationId)
                .HasColumnType("TEXT");

            b.Property(item => item.ProductVersion)
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey(item => item.MigrationId);

            b.ToTable("__EFMigrationsHistory");
        });
    }
}
