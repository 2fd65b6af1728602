/*
 * Mutable provider settings: three dedicated API keys, plus string-keyed maps for named keys per
 * provider, the selected key, default models and default providers.
 */
namespace ImageSystem.AIProvider.Services;

public interface IAiProviderSettings
{
    string OpenAiApiKey { get; set; }
    string GeminiApiKey { get; set; }
    string GroqApiKey { get; set; }
    Dictionary<string, Dictionary<string, string>> ProviderApiKeys { get; set; }
    Dictionary<string, string> SelectedProviderApiKeys { get; set; }
    Dictionary<string, string> DefaultTextModels { get; set; }
    Dictionary<string, string> DefaultVisionModels { get; set; }
    Dictionary<string, string> DefaultImageModels { get; set; }
    Dictionary<string, string> DefaultProviders { get; set; }
}
