using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace ImageSystem.Services.Admin.Infrastructure.Storage;

public sealed class AdminDbContextFactory : IDesignTimeDbContextFactory<AdminDbContext>
{
    public AdminDbContext CreateDbContext(string[] args)
    {
        DbContextOptionsBuilder<AdminDbContext> builder = new();
        builder.UseSqlite("Data Source=:memory:");
        return new AdminDbContext(builder.Options);
    }
}
