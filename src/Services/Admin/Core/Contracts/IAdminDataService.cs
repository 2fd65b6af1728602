/*
 * Saves AI analysis reports and reads back the stored history, asynchronously and with
 * cancellation.
 */
using ImageSystem.Services.Admin.Core.Models;

namespace ImageSystem.Services.Admin.Core.Contracts;

public interface IAdminDataService
{
    Task SaveAnalysisAsync(AiAnalysisHistory report, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AiAnalysisHistory>> GetAnalysisHistoryAsync(CancellationToken cancellationToken = default);
}
