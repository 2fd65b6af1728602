/*
 * EF Core context with one set of analysis reports. It maps them to a table keyed by Id, stores
 * CreatedUtc as a long, and requires the module, title and body, with length limits on module and
 * title.
 */
using ImageSystem.Services.Admin.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace ImageSystem.Services.Admin.Infrastructure.Storage;

public sealed class AdminDbContext : DbContext, IAppDbContext
{
    public AdminDbContext(DbContextOptions<AdminDbContext> options) : base(options)
    {
    }

    public DbSet<AiAnalysisHistory> AnalysisHistory => Set<AiAnalysisHistory>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AiAnalysisHistory>().HasKey(report => report.Id);
        // The long conversion gives CreatedUtc an integer column, matching the migration and the
        // snapshot. Changing it needs a new migration.
        modelBuilder.Entity<AiAnalysisHistory>().Property(report => report.CreatedUtc).HasConversion<long>();
        modelBuilder.Entity<AiAnalysisHistory>().Property(report => report.SourceModule).HasMaxLength(120).IsRequired();
        modelBuilder.Entity<AiAnalysisHistory>().Property(report => report.Title).HasMaxLength(300).IsRequired();
        modelBuilder.Entity<AiAnalysisHistory>().Property(report => report.Markdown).IsRequired();
    }
}
