/*
 * Minimal database surface: the analysis history set and an async save returning the written-entry
 * count.
 */
using ImageSystem.Services.Admin.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace ImageSystem.Services.Admin.Infrastructure.Storage;

public interface IAppDbContext
{
    DbSet<AiAnalysisHistory> AnalysisHistory { get; }
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
