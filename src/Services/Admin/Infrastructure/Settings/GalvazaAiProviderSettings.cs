using ImageSystem.AIProvider.Services;

namespace ImageSystem.Services.Admin.Infrastructure.Settings;

/// <summary>The AI provider settings the admin analysis adapter works with: the shared settings plus the analysis provider.</summary>
public sealed class GalvazaAiProviderSettings : IAiProviderSettings
{
    /// <summary>Copies shared settings; the analysis provider is the default text-generation provider.</summary>
    public GalvazaAiProviderSettings(IAiProviderSettings settings)
    {
        OpenAiApiKey = settings.OpenAiApiKey;
        GeminiApiKey = settings.GeminiApiKey;
        GroqApiKey = settings.GroqApiKey;
        // The dictionaries are not copied here: this object keeps the instances the source
        // returns. Their comparers decide case handling in later lookups.
        ProviderApiKeys = settings.ProviderApiKeys;
        SelectedProviderApiKeys = settings.SelectedProviderApiKeys;
        DefaultTextModels = settings.DefaultTextModels;
        DefaultVisionModels = settings.DefaultVisionModels;
        DefaultImageModels = settings.DefaultImageModels;
        DefaultProviders = settings.DefaultProviders;
        // The analysis provider is the "TextGeneration" entry of DefaultProviders. It is empty
        // when that entry is missing, and ResolveConfiguredProvider then falls back to the first
        // keyed provider.
        SelectedAnalysisProvider = settings.DefaultProviders.GetValueOrDefault("TextGeneration") ?? string.Empty;
    }

    /// <summary>The provider key name (e.g. OpenAI, Gemini, Copilot) chosen for analyses.</summary>
    public string SelectedAnalysisProvider { get; set; } = string.Empty;

    public string OpenAiApiKey { get; set; } = string.Empty;
    public string GeminiApiKey { get; set; } = string.Empty;
    public string GroqApiKey { get; set; } = string.Empty;
    public Dictionary<string, Dictionary<string, string>> ProviderApiKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> SelectedProviderApiKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultTextModels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultVisionModels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultImageModels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultProviders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
