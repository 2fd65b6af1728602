/*
 * Same two analysis calls as IAiAnalysisService. Note that the image call takes the instruction
 * before the image bytes.
 */
namespace ImageSystem.Services.Admin.Core.Contracts;

public interface IGalvazaAiModuleAdapter
{
    Task<string> AnalyzeDatasetAsync(string contextTitle, string jsonPayload, string promptInstruction, CancellationToken cancellationToken = default);

    Task<string> AnalyzeImageAsync(string contextTitle, string promptInstruction, byte[] pngImage, CancellationToken cancellationToken = default);
}
