/*
 * Migrates an older JSON settings file into the vault document once. ImportIfNeeded stops early if
 * the document is already flagged or the file is missing. Otherwise it treats each top-level
 * property, and each entry under AdditionalEngines, as a provider and merges its models, keys,
 * selected key and default models into the document. It then sets the flag and saves. Entries that
 * cannot be resolved or have the wrong JSON kind are skipped rather than failing the import. Once
 * the file has been read, the raw bytes are zeroed and the key values in memory are cleared,
 * whether or not the import succeeds.
 */
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Providers;
using System.Security.Cryptography;
using System.Text.Json;

namespace ImageSystem.AIProvider.Services;

public static class LegacyAiSettingsImporter
{
    public static bool ImportIfNeeded(AiProviderVaultService vault, string settingsPath)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsPath);
        var document = vault.LoadDocument();
        if (document.LegacySettingsImported || !File.Exists(settingsPath))
        {
            return false;
        }

        // The bytes are held in a local buffer so the finally block can wipe them.
        var bytes = File.ReadAllBytes(settingsPath);
        try
        {
            // Invalid JSON throws here, before the flag is set, so the document is not saved and a
            // later call will try the import again.
            using var json = JsonDocument.Parse(bytes);
            var root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("The legacy AI settings file must contain a JSON object.");
            }

            foreach (var property in root.EnumerateObject())
            {
                // NameEquals is an exact, case-sensitive match, unlike the case-insensitive TryGet
                // used for nested fields. A non-object AdditionalEngines value is ignored.
                if (property.NameEquals("AdditionalEngines"))
                {
                    if (property.Value.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var engine in property.Value.EnumerateObject())
                        {
                            ImportProvider(document, engine.Name, engine.Value);
                        }
                    }
                    continue;
                }

                if (property.NameEquals("PreferFreeEngines"))
                {
                    continue;
                }

                ImportProvider(document, property.Name, property.Value);
            }

            // The flag is set only after every entry has been processed, so a throw partway
            // through leaves the vault unsaved.
            document.LegacySettingsImported = true;
            vault.SaveDocument(document);
            return true;
        }
        finally
        {
            // The finally block also runs after a successful SaveDocument, so the caller's
            // document object ends up with empty key values and must not be reused for them.
            CryptographicOperations.ZeroMemory(bytes);
            foreach (var key in document.Keys)
            {
                key.Value = string.Empty;
            }
        }
    }

    private static void ImportProvider(AiProviderVaultDocument document, string sourceId, JsonElement source)
    {
        // Aliases are normalized first. A provider that TryResolveRuntimeProvider rejects, or a
        // source value that is not an object, is skipped silently.
        var providerId = NormalizeProviderId(sourceId);
        if (!AiModelGroups.TryResolveRuntimeProvider(providerId, out var runtimeProvider) ||
            source.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        // The id is replaced with the enum name, so entries named chatgpt and OpenAI merge into
        // one provider.
        providerId = runtimeProvider.ToString();

        // An existing provider is reused, keeping its name and models endpoint; only Enabled and
        // Endpoint can be changed below.
        var provider = document.Providers.FirstOrDefault(item =>
            item.Id.Equals(providerId, StringComparison.OrdinalIgnoreCase));
        if (provider is null)
        {
            var definition = AiProviderFactory.Get(runtimeProvider);
            provider = new AiProviderVaultProvider
            {
                Id = providerId,
                Name = providerId,
                Endpoint = definition.DefaultApiEndpoint,
                ModelsEndpoint = definition.DefaultModelsEndpoint
            };
            document.Providers.Add(provider);
        }

        // Enabled keeps its earlier value unless IsEnabled is an actual JSON boolean.
        provider.Enabled = ReadBoolean(source, "IsEnabled", provider.Enabled);
        var endpoint = ReadString(source, "EndpointUrl");
        if (!string.IsNullOrWhiteSpace(endpoint))
        {
            provider.Endpoint = endpoint;
        }

        if (TryGet(source, "Models", out var models) && models.ValueKind == JsonValueKind.Array)
        {
            foreach (var modelValue in models.EnumerateArray())
            {
                // A model entry can be a plain string or an object with an Id; any other shape
                // yields null and is skipped.
                var modelId = modelValue.ValueKind == JsonValueKind.String
                    ? modelValue.GetString()
                    : ReadString(modelValue, "Id");
                if (string.IsNullOrWhiteSpace(modelId))
                {
                    continue;
                }
                var existing = document.Models.FirstOrDefault(item =>
                    item.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) &&
                    item.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase));
                var inferred = InferCapabilities(modelId);
                if (existing is null)
                {
                    document.Models.Add(new AiProviderVaultModel
                    {
                        ProviderId = providerId,
                        Id = modelId,
                        DisplayName = modelId,
                        Details = "Imported from the user's existing AI settings.",
                        Capabilities = inferred
                    });
                }
                else
                {
                    // Capabilities on an existing model are OR-ed with the inferred ones, so flags
                    // are added but never removed.
                    existing.Capabilities |= inferred;
                }
            }
        }

        var selectedKeyName = ReadString(source, "SelectedKeyName");
        AiProviderVaultKey? selectedKey = null;
        if (TryGet(source, "Keys", out var keys) && keys.ValueKind == JsonValueKind.Array)
        {
            foreach (var keyValue in keys.EnumerateArray())
            {
                var keyName = ReadString(keyValue, "Name");
                var keyValueText = ReadString(keyValue, "Key");
                if (string.IsNullOrWhiteSpace(keyName) || string.IsNullOrWhiteSpace(keyValueText))
                {
                    continue;
                }
                var existing = document.Keys.FirstOrDefault(item =>
                    item.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) &&
                    item.Name.Equals(keyName, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    existing = new AiProviderVaultKey { ProviderId = providerId, Name = keyName, Value = keyValueText };
                    document.Keys.Add(existing);
                }
                else
                {
                    existing.Value = keyValueText;
                }
                // selectedKeyName may be null, in which case Equals returns false. If several keys
                // match, the last one wins.
                if (keyName.Equals(selectedKeyName, StringComparison.OrdinalIgnoreCase))
                {
                    selectedKey = existing;
                }
            }
        }
        if (selectedKey is not null)
        {
            // TryAdd leaves a selection already in the document unchanged.
            document.SelectedKeys.TryAdd(providerId, selectedKey.Name);
        }

        var preferredModel = ReadString(source, "PreferredModel");
        if (!string.IsNullOrWhiteSpace(preferredModel))
        {
            // The preferred model is applied only if it exists in the document, whether it was
            // just imported or was there before. The TryAdd calls below do not overwrite existing
            // defaults.
            var model = document.Models.FirstOrDefault(item =>
                item.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) &&
                item.Id.Equals(preferredModel, StringComparison.OrdinalIgnoreCase));
            if (model is not null)
            {
                if (model.Capabilities.HasFlag(AiModelCapability.TextGeneration))
                {
                    document.DefaultTextModels.TryAdd(providerId, model.Id);
                }
                if (model.Capabilities.HasFlag(AiModelCapability.ImageGeneration))
                {
                    document.DefaultImageModels.TryAdd(providerId, model.Id);
                }
            }
        }
    }

    /// <summary>
    /// Aliases are compared trimmed and uppercased, so " chatgpt " becomes OpenAI. Any other id is
    /// returned trimmed with its original case.
    /// </summary>
    private static string NormalizeProviderId(string providerId) => providerId.Trim().ToUpperInvariant() switch
    {
        "CHATGPT" => "OpenAI",
        "IMAGEN" => "Gemini",
        _ => providerId.Trim()
    };

    /// <summary>
    /// The order of the checks decides the result. Excluded markers come first, so text-embedding-3
    /// or gpt-4o-mini-tts gives None. Vision markers then add ImageInput, so llava-13b gives
    /// TextGeneration plus ImageInput. An image marker returns ImageGeneration alone, dropping any
    /// flags set earlier.
    /// </summary>
    private static AiModelCapability InferCapabilities(string modelId)
    {
        var id = modelId.ToLowerInvariant();
        if (id.Contains("embed", StringComparison.Ordinal) ||
            id.Contains("rerank", StringComparison.Ordinal) ||
            id.Contains("whisper", StringComparison.Ordinal) ||
            id.Contains("tts", StringComparison.Ordinal) ||
            id.Contains("audio", StringComparison.Ordinal) ||
            id.Contains("moderation", StringComparison.Ordinal))
        {
            return AiModelCapability.None;
        }

        var capabilities = AiModelCapability.TextGeneration;
        if (id.Contains("vision", StringComparison.Ordinal) ||
            id.Contains("-vl", StringComparison.Ordinal) ||
            id.Contains("llava", StringComparison.Ordinal) ||
            id.Contains("4o", StringComparison.Ordinal) ||
            id.Contains("gemini", StringComparison.Ordinal) ||
            id.Contains("gpt-4.1", StringComparison.Ordinal) ||
            id.Contains("gpt-5", StringComparison.Ordinal))
        {
            capabilities |= AiModelCapability.ImageInput;
        }
        if (id.Contains("image", StringComparison.Ordinal) ||
            id.Contains("dall-e", StringComparison.Ordinal) ||
            id.Contains("imagen", StringComparison.Ordinal))
        {
            return AiModelCapability.ImageGeneration;
        }
        return capabilities;
    }

    /// <summary>
    /// Missing or non-string values give null; numbers and other kinds are not converted.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName) =>
        element.ValueKind == JsonValueKind.Object &&
        TryGet(element, propertyName, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool ReadBoolean(JsonElement element, string propertyName, bool fallback) =>
        TryGet(element, propertyName, out var value) &&
        value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : fallback;

    /// <summary>
    /// The search is a linear, case-insensitive scan, and the first property that matches wins. A
    /// non-object element reports not found.
    /// </summary>
    private static bool TryGet(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }
}
