/*
 * Stores and lists analysis reports. Each call opens its own context from the injected factory and
 * disposes it before returning, so no context is shared between operations. Saves check the
 * required text fields first, and reads return every report with the newest first.
 */
using ImageSystem.Services.Admin.Core.Contracts;
using ImageSystem.Services.Admin.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace ImageSystem.Services.Admin.Infrastructure.Storage;

public sealed class AdminDataService : IAdminDataService
{
    private readonly IDbContextFactory<AdminDbContext> _contextFactory;

    public AdminDataService(IDbContextFactory<AdminDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task SaveAnalysisAsync(AiAnalysisHistory report, CancellationToken cancellationToken = default)
    {
        // These checks throw before any context is created, so a report with a missing or blank
        // module, title or body never reaches the database.
        ArgumentNullException.ThrowIfNull(report);
        ArgumentException.ThrowIfNullOrWhiteSpace(report.SourceModule);
        ArgumentException.ThrowIfNullOrWhiteSpace(report.Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(report.Markdown);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        context.AnalysisHistory.Add(report);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AiAnalysisHistory>> GetAnalysisHistoryAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Entities come back untracked because the context is disposed as the method returns. The
        // whole table is loaded and sorted by CreatedUtc, newest first.
        return await context.AnalysisHistory
            .AsNoTracking()
            .OrderByDescending(report => report.CreatedUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
