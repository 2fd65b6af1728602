/*
 * Holds the model state EF Core compares against when it scaffolds the next migration. The model
 * is one AnalysisHistory table of SQLite TEXT columns, with CreatedUtc stored as INTEGER.
 */
using ImageSystem.Services.Admin.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace ImageSystem.Services.Admin.Infrastructure.Storage;

[DbContext(typeof(AdminDbContext))]
public sealed class AdminDbContextModelSnapshot : ModelSnapshot
{
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
        modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

        modelBuilder.Entity<AiAnalysisHistory>(entity =>
        {
            entity.Property(item => item.Id).HasColumnType("TEXT");
            // This must match the conversion configured in AdminDbContext. A mismatch shows up as
            // a column change in the next scaffolded migration.
            entity.Property(item => item.CreatedUtc).HasConversion<long>().HasColumnType("INTEGER");
            entity.Property(item => item.Markdown).IsRequired().HasColumnType("TEXT");
            entity.Property(item => item.SourceModule).IsRequired().HasMaxLength(120).HasColumnType("TEXT");
            entity.Property(item => item.Title).IsRequired().HasMaxLength(300).HasColumnType("TEXT");
            entity.HasKey(item => item.Id);
            entity.ToTable("AnalysisHistory");
        });
    }
}
