/*
 * Looks up provider API keys and endpoint URLs in a vault document loaded through
 * AiProviderVaultService, calling LoadDocument on every lookup. Key lookups first map a provider
 * name to a list of aliases, so ChatGPT/OpenAI and Gemini/Imagen share keys. They then try the
 * caller's chosen key name, then the vault's selected key for each alias, then the first key
 * stored under any alias. Endpoint lookups find a provider definition by the enum member's name
 * and use the caller's default when none is stored.
 */
using ImageSystem.AIProvider.Models;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ImageSystem.AIProvider.Services;

/// <summary>
/// Resolves provider API keys from the shared AI vault.
/// </summary>
public static class AiProviderKeyStore
{
    /// <summary>
    /// The match is exact and case-sensitive, so "chatgpt" returns false, while alias resolution
    /// ignores case.
    /// </summary>
    public static bool SupportsProvider(string provider)
    {
        return provider is "ChatGPT" or "Mistral" or "Gemini" or "Imagen" or "Ollama"
            or "Cohere" or "Groq" or "DeepSeek" or "Perplexity" or "OpenRouter"
            or "HuggingFace" or "Anthropic";
    }

    public static IReadOnlyList<string> GetAvailableKeyNames(
        IAiProviderSettings credentials, string provider)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        // Names are deduplicated ignoring case and sorted, so a key "Main" saved under both
        // ChatGPT and OpenAI is listed once.
        return GetSharedKeyNames(provider);
    }

    public static string GetApiKey(IAiProviderSettings credentials, string provider)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        // The per-provider choice is matched ignoring case; with no entry this yields null, which
        // lets the vault's own selection decide.
        var requestedName = FindValue(credentials.SelectedProviderApiKeys, provider);
        // Returns an empty string when no alias has any key.
        return GetSharedApiKey(provider, requestedName) ?? string.Empty;
    }

    /// <summary>
    /// One vault service instance serves every key lookup.
    /// </summary>
    private static readonly AiProviderVaultService SharedVault = new(null);

    private static string[] GetSharedKeyNames(string provider)
    {
        var document = SharedVault.LoadDocument();
        var aliases = GetProviderAliases(provider);
        return document.Keys
            .Where(key => aliases.Contains(key.ProviderId, StringComparer.OrdinalIgnoreCase))
            .Select(key => key.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string? GetSharedApiKey(string provider, string? preferredName)
    {
        var document = SharedVault.LoadDocument();
        var aliases = GetProviderAliases(provider);
        foreach (var currentAlias in aliases)
        {
            // A preferred name replaces the vault selection for every alias: with "Work" for
            // ChatGPT, ChatGPT then OpenAI are searched for "Work", and if neither has it, the
            // fallback below returns the first stored key, not a selected one.
            var selected = preferredName ?? document.SelectedKeys.GetValueOrDefault(currentAlias);
            var entry = selected is null
                ? null
                : document.Keys.FirstOrDefault(item =>
                    string.Equals(item.ProviderId, currentAlias, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.Name, selected, StringComparison.OrdinalIgnoreCase));
            if (entry is not null) return entry.Value;
        }
        // No alias holds the preferred or selected key: the first key saved under any alias.
        return aliases.Select(currentAlias => document.Keys.FirstOrDefault(item =>
                string.Equals(item.ProviderId, currentAlias, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(entry => entry is not null)?.Value;
    }

    private static string[] GetProviderAliases(string provider)
    {
        // For example, "openai" gives ["ChatGPT", "OpenAI"], while an unlisted provider is its
        // only alias, with its case kept.
        return provider.ToUpperInvariant() switch
        {
            "OPENAI" or "CHATGPT" => ["ChatGPT", "OpenAI"],
            "GEMINI" or "IMAGEN" => ["Gemini", "Imagen"],
            _ => [provider]
        };
    }

    private static string? FindValue(
        Dictionary<string, string> values,
        string name)
    {
        if (values is null) return null;
        foreach (var (key, value) in values)
        {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                return value;
        }

        return null;
    }
}

public static class AiProviderVaultEndpoints
{
    public static string GetApiEndpoint(AiProviderKey provider, string defaultValue)
        => GetEndpoint(provider, defaultValue, models: false);

    public static string GetModelsEndpoint(AiProviderKey provider, string defaultValue)
        => GetEndpoint(provider, defaultValue, models: true);

    private static string GetEndpoint(AiProviderKey provider, string defaultValue, bool models)
    {
        // Creates a fresh service instance per call rather than using SharedVault.
        var document = new AiProviderVaultService(null).LoadDocument();
        var definition = document.Providers.FirstOrDefault(item =>
            string.Equals(item.Id, provider.ToString(), StringComparison.OrdinalIgnoreCase));
        var endpoint = models ? definition?.ModelsEndpoint : definition?.Endpoint;
        // A missing definition or a blank or whitespace endpoint yields defaultValue.
        return string.IsNullOrWhiteSpace(endpoint) ? defaultValue : endpoint;
    }
}
