/*
 * Declares providers whose services accept OpenAI-compatible requests but need no request code of
 * their own. Each one passes its key, credential name and default API endpoint to the base
 * definition, which builds and sends every request. Some also override the capability flags or the
 * anonymous-local flag. None of them adds ImageGeneration, so GenerateImageAsync throws
 * NotSupportedException for every provider here.
 */
using ImageSystem.AIProvider.Models;

namespace ImageSystem.AIProvider.Providers;

// Providers whose services speak the OpenAI-compatible chat-completions API, each at its own default endpoint.

public sealed class GroqProviderDefinition()
    : OpenAiCompatibleProviderDefinition(AiProviderKey.Groq, "Groq", "https://api.groq.com/openai/v1")
{
    /// <summary>
    /// Adds image analysis to the base's text generation, so callers may offer image input to Groq
    /// models.
    /// </summary>
    public override AiProviderCapabilities Capabilities => AiProviderCapabilities.TextGeneration | AiProviderCapabilities.ImageAnalysis;
}

/// <summary>
/// Overrides nothing, so it keeps the base capability of text generation only.
/// </summary>
public sealed class DeepSeekProviderDefinition()
    : OpenAiCompatibleProviderDefinition(AiProviderKey.DeepSeek, "DeepSeek", "https://api.deepseek.com");

public sealed class MistralProviderDefinition()
    : OpenAiCompatibleProviderDefinition(AiProviderKey.Mistral, "Mistral", "https://api.mistral.ai/v1")
{
    public override AiProviderCapabilities Capabilities => AiProviderCapabilities.TextGeneration | AiProviderCapabilities.ImageAnalysis;
}

public sealed class PerplexityProviderDefinition()
    : OpenAiCompatibleProviderDefinition(AiProviderKey.Perplexity, "Perplexity", "https://api.perplexity.ai");

public sealed class OllamaProviderDefinition()
    : OpenAiCompatibleProviderDefinition(AiProviderKey.Ollama, "Ollama", "http://localhost:11434/v1")
{
    /// <summary>
    /// When no key is stored, CreateRequest builds the request without an Authorization header
    /// instead of throwing, which suits the localhost default endpoint.
    /// </summary>
    public override bool IsAnonymousLocalProvider => true;
    public override AiProviderCapabilities Capabilities => AiProviderCapabilities.TextGeneration | AiProviderCapabilities.ImageAnalysis;
}

public sealed class HuggingFaceProviderDefinition()
    : OpenAiCompatibleProviderDefinition(AiProviderKey.HuggingFace, "HuggingFace", "https://router.huggingface.co/v1");

public sealed class OpenRouterProviderDefinition()
    : OpenAiCompatibleProviderDefinition(AiProviderKey.OpenRouter, "OpenRouter", "https://openrouter.ai/api/v1")
{
    public override AiProviderCapabilities Capabilities => AiProviderCapabilities.TextGeneration | AiProviderCapabilities.ImageAnalysis;
}

public sealed class AnthropicProviderDefinition()
    : OpenAiCompatibleProviderDefinition(AiProviderKey.Anthropic, "Anthropic", "https://api.anthropic.com/v1")
{
    public override AiProviderCapabilities Capabilities => AiProviderCapabilities.TextGeneration | AiProviderCapabilities.ImageAnalysis;
}

/// <summary>
/// Overrides nothing; its default endpoint is the OpenAI-compatible path under the service's host.
/// </summary>
public sealed class CohereProviderDefinition()
    : OpenAiCompatibleProviderDefinition(AiProviderKey.Cohere, "Cohere", "https://api.cohere.ai/compatibility/v1");
