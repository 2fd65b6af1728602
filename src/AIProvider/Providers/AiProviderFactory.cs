/*
 * Keeps one instance of each provider definition in a static dictionary keyed by the definition's
 * Key, built once on first use. Create and Get hand out that shared instance rather than
 * constructing a new one.
 */
using ImageSystem.AIProvider.Models;

namespace ImageSystem.AIProvider.Providers;

public static class AiProviderFactory
{
    /// <summary>
    /// ToDictionary throws if two definitions report the same Key, and that exception would fail
    /// the initialization of the whole type.
    /// </summary>
    private static readonly IReadOnlyDictionary<AiProviderKey, IAiProvider> Providers =
        new IAiProvider[]
        {
            new OpenAiProviderDefinition(),
            new GeminiProviderDefinition(),
            new GroqProviderDefinition(),
            new DeepSeekProviderDefinition(),
            new MistralProviderDefinition(),
            new PerplexityProviderDefinition(),
            new OllamaProviderDefinition(),
            new HuggingFaceProviderDefinition(),
            new OpenRouterProviderDefinition(),
            new AnthropicProviderDefinition(),
            new CohereProviderDefinition(),
            new CopilotProviderDefinition()
        }.ToDictionary(provider => provider.Key);

    /// <summary>
    /// Each read copies the values into a new array.
    /// </summary>
    public static IReadOnlyCollection<IAiProvider> All => Providers.Values.ToArray();

    /// <summary>
    /// No object is constructed here; the registered shared instance is returned, and an
    /// unregistered key throws ArgumentOutOfRangeException.
    /// </summary>
    public static IAiProvider Create(AiProviderKey provider)
    {
        if (!Providers.TryGetValue(provider, out var definition))
        {
            throw new ArgumentOutOfRangeException(nameof(provider), provider, "No provider implementation is registered.");
        }
        return definition;
    }

    public static IAiProvider Get(AiProviderKey provider) => Create(provider);
}
