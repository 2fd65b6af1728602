/*
 * Runtime AI provider identities, used by the catalog and provider resolution.
 */
namespace ImageSystem.AIProvider.Models;

public enum AiProviderKey
{
    OpenAI,
    Gemini,
    Groq,
    DeepSeek,
    Mistral,
    Perplexity,
    Ollama,
    HuggingFace,
    OpenRouter,
    Anthropic,
    Cohere,
    Copilot
}
