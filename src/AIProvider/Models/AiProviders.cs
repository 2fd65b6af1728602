/*
 * Provider choices for text, image and video work; text's first member is ChatGPT.
 */
namespace ImageSystem.AIProvider.Models;
public enum AiTextProvider
{
    ChatGPT,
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

public enum AiImageProvider
{
    OpenAIImage,
    GoogleImage
}

public enum AiVideoProvider
{
    GoogleGeminiOmni
}
