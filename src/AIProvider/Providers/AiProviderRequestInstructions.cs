/*
 * Composes the system-instruction text for text requests. It starts with a provider/model context
 * paragraph, followed by a blank line and the caller's instructions merged with a current-time
 * block from CurrentAiContext. A second helper appends a JSON Schema and a raw-JSON output rule
 * after a prompt.
 */
using ImageSystem.AIProvider.Services;

namespace ImageSystem.AIProvider.Providers;

/// <summary>
/// Keeps provider/model context and current-time grounding in one path for both synchronous
/// and streamed text requests. The user's text remains the prompt; this is request metadata.
/// </summary>
internal static class AiProviderRequestInstructions
{
    public static string BuildSystemInstructions(
        Models.AiProviderKey provider,
        string modelId,
        string? systemInstructions)
    {
        // OpenAI, Gemini, Anthropic and Ollama get their own sentences; every other key falls back
        // to a sentence that interpolates the enum name.
        var documentedBehavior = provider switch
        {
            Models.AiProviderKey.OpenAI => "Use the OpenAI API's documented behavior for this selected model.",
            Models.AiProviderKey.Gemini => "Use Google's documented behavior for this selected Gemini model.",
            Models.AiProviderKey.Anthropic => "Use Anthropic's documented behavior for this selected model.",
            Models.AiProviderKey.Ollama => "Use the behavior and supported capabilities of the selected local Ollama model.",
            _ => $"Use the documented behavior and supported capabilities of the selected {provider} model."
        };

        var context =
            $"Provider/model context: {provider}/{modelId}. {documentedBehavior} Follow the provider's applicable safety requirements and do not claim unsupported capabilities.";
        // A null value is turned into an empty string because AddFreshnessInstructions throws on
        // null. That call returns the time block even when the instructions are empty.
        var freshness = CurrentAiContext.AddFreshnessInstructions(systemInstructions ?? string.Empty);
        return string.IsNullOrWhiteSpace(freshness)
            ? context
            : context + Environment.NewLine + Environment.NewLine + freshness;
    }

    /// <summary>
    /// The prompt is kept unchanged at the front; the rule and the schema follow after a blank
    /// line, with the schema text last.
    /// </summary>
    public static string AddJsonSchemaInstructions(string prompt, string schema) =>
        $"{prompt}{Environment.NewLine}{Environment.NewLine}Return one JSON value that conforms to this JSON Schema. Do not include markdown fences or text outside the JSON value.{Environment.NewLine}{schema}";
}
