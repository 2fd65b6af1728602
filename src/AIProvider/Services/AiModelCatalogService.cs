/*
 * Caches the combined model listing of all providers and picks a model id for a provider and
 * capability. GetCatalogAsync queries every provider in parallel behind a one-at-a-time gate, so
 * concurrent callers wait for a single fetch and then share its result. ResolveModelAsync prefers
 * the default stored in settings and falls back to that cached catalog.
 */
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Providers;

namespace ImageSystem.AIProvider.Services;

/// <summary>
/// Reads the live model lists of all providers (kept until a refresh is asked for) and resolves the model for a
/// purpose: the vault's default for the provider, else the first listed model with the capability.
/// </summary>
public sealed class AiModelCatalogService(IAiProviderSettingsStore settingsStore)
{
    /// <summary>
    /// Each provider's model listing request is limited to 30 seconds.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Lets only one caller read or fill the cache at a time; it is released in finally, even when
    /// the caller's cancellation throws.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AiProviderCatalog? _catalog;

    public async Task<AiProviderCatalog> GetCatalogAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_catalog is not null && !forceRefresh) return _catalog;
            var settings = settingsStore.Load();
            // Providers catch their own listing errors, so one provider's failure leaves an entry
            // with its error text instead of failing the whole list.
            var entries = await Task.WhenAll(AiProviderFactory.All.Select(provider =>
                provider.GetModelsAsync(HttpClient, settings, cancellationToken))).ConfigureAwait(false);
            return _catalog = new AiProviderCatalog(entries);
        }
        finally { _gate.Release(); }
    }

    public async Task<string> ResolveModelAsync(AiProviderKey provider, AiModelCapability capability, CancellationToken cancellationToken = default)
    {
        var settings = settingsStore.Load();
        // The first matching flag picks the defaults table: ImageGeneration wins over ImageInput,
        // and any other capability uses the text defaults.
        var defaults = capability.HasFlag(AiModelCapability.ImageGeneration) ? settings.DefaultImageModels
            : capability.HasFlag(AiModelCapability.ImageInput) ? settings.DefaultVisionModels
            : settings.DefaultTextModels;
        // Defaults are keyed by the enum name, and an empty string counts as unset.
        if (defaults?.GetValueOrDefault(provider.ToString()) is { Length: > 0 } defaultModel) return defaultModel;

        var entry = (await GetCatalogAsync(false, cancellationToken).ConfigureAwait(false)).Providers
            .FirstOrDefault(item => item.Provider == provider);
        // A model qualifies only if it has every requested flag. The exception message includes
        // the provider's listing error when there was one.
        return entry?.Models.FirstOrDefault(model => (model.Capabilities & capability) == capability)?.Id
            ?? throw new InvalidOperationException(
                $"No {provider} model for {capability} is set as default or listed by the provider. {entry?.Error}".Trim());
    }
}
