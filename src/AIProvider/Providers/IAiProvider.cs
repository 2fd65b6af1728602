/*
 * Declares what every provider definition offers and what the catalog service enumerates: identity
 * and credential name, default endpoints, capability flags, and the calls for listing models, free
 * text, typed structured output and image generation.
 */
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Services;

namespace ImageSystem.AIProvider.Providers;

/// <summary>
/// One AI service: its identity, default endpoints, capabilities and the calls the program makes to it.
/// </summary>
public interface IAiProvider
{
    AiProviderKey Key { get; }
    string CredentialProviderName { get; }
    string DefaultApiEndpoint { get; }
    string DefaultModelsEndpoint { get; }
    /// <summary>
    /// True lets the provider be called without a stored API key.
    /// </summary>
    bool IsAnonymousLocalProvider { get; }
    /// <summary>
    /// Flags that callers test before using a provider for text, image input or image output.
    /// </summary>
    AiProviderCapabilities Capabilities { get; }

    Task<AiProviderCatalogEntry> GetModelsAsync(HttpClient httpClient, IAiProviderSettings credentials, CancellationToken cancellationToken = default);

    /// <summary>
    /// When jsonSchema is given, the reply is asked to match that schema; when jsonOutput alone is
    /// true, it is asked to be JSON of any shape.
    /// </summary>
    Task<string> GenerateResponseAsync(IAiProviderSettings credentials, string modelId, string systemInstructions, string prompt,
        bool jsonOutput = false, byte[]? imageBytes = null, CancellationToken cancellationToken = default, string? jsonSchema = null);

    /// <summary>
    /// T is deserialized from a JSON reply that the model is asked to shape after T.
    /// </summary>
    Task<T> GenerateStructuredResponseAsync<T>(IAiProviderSettings credentials, string modelId, string systemInstructions, string prompt,
        byte[]? imageBytes = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// A reference image turns generation into an edit of that image.
    /// </summary>
    Task<byte[]> GenerateImageAsync(IAiProviderSettings credentials, string modelId, string prompt, string aspectRatio,
        CancellationToken cancellationToken = default, byte[]? referenceImageBytes = null);
}
