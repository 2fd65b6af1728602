/*
 * Exposes dataset and image analysis through the IAiAnalysisService contract by forwarding each
 * call, with its arguments and cancellation token unchanged, to the injected
 * IGalvazaAiModuleAdapter. It holds no other state, so validation, provider choice and queuing all
 * happen in the adapter.
 */
using ImageSystem.Services.Admin.Core.Contracts;

namespace ImageSystem.Services.Admin.Infrastructure.AI;

public sealed class AiAnalysisService : IAiAnalysisService
{
    private readonly IGalvazaAiModuleAdapter _adapter;

    public AiAnalysisService(IGalvazaAiModuleAdapter adapter)
    {
        _adapter = adapter;
    }

    public Task<string> AnalyzeDatasetAsync(string contextTitle, string jsonPayload, string promptInstruction, CancellationToken cancellationToken = default)
    {
        return _adapter.AnalyzeDatasetAsync(contextTitle, jsonPayload, promptInstruction, cancellationToken);
    }

    public Task<string> AnalyzeImageAsync(string contextTitle, string promptInstruction, byte[] pngImage, CancellationToken cancellationToken = default)
        => _adapter.AnalyzeImageAsync(contextTitle, promptInstruction, pngImage, cancellationToken);
}
