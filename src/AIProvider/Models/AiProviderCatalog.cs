/*
 * Records for a per-provider model listing, plus mutable classes for the persisted provider vault:
 * providers, their models, named API keys, and per-name maps of default keys, models, providers
 * and task selections. Nullable annotations are off, so members such as Error and KeyName may be
 * null. Every dictionary starts with a case-insensitive comparer, so "openai" and "OpenAI" address
 * the same entry. Every list starts empty rather than null, so a freshly constructed document can
 * be filled at once.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
#nullable disable

namespace ImageSystem.AIProvider.Models;

public sealed record AiProviderCatalog(
    IReadOnlyList<AiProviderCatalogEntry> Providers);

/// <summary>One provider's live model list, or the reason it could not be read.</summary>
public sealed record AiProviderCatalogEntry(AiProviderKey Provider, IReadOnlyList<AiCatalogModel> Models, string Error = null);

/// <summary>
/// One model as a provider reported it; Capabilities may combine several flags.
/// </summary>
public sealed record AiCatalogModel(string Id, string DisplayName, string Details, AiModelCapability Capabilities);
public sealed class AiProviderVaultDocument
{
    /// <summary>
    /// Layout version of the document, starting at 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public bool LegacySettingsImported { get; set; }
    public List<AiProviderVaultProvider> Providers { get; set; } = [];
    public List<AiProviderVaultModel> Models { get; set; } = [];
    public List<AiProviderVaultKey> Keys { get; set; } = [];
    /// <summary>
    /// This map and the Default* maps below hold plain string values under case-insensitive string
    /// keys.
    /// </summary>
    public Dictionary<string, string> SelectedKeys { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultTextKeys { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultImageKeys { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultTextModels { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultVisionModels { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultImageModels { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DefaultProviders { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Task selections share the same case-insensitive keying as the other maps.
    /// </summary>
    public Dictionary<string, AiTaskProviderSelection> TaskDefaults { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string ManagerMinimumLogLevel { get; set; } = "Debug";
}

public sealed class AiTaskProviderSelection
{
    public string ProviderId { get; set; } = string.Empty;
    public string ModelId { get; set; } = string.Empty;
    /// <summary>
    /// Unlike ProviderId and ModelId, KeyName has no initializer and stays null until set.
    /// </summary>
    public string KeyName { get; set; }
}
public sealed class AiProviderVaultProvider
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string ModelsEndpoint { get; set; } = string.Empty;
    /// <summary>
    /// A new provider starts enabled and in API-key authentication mode.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string AuthenticationMode { get; set; } = "API key";
    public string WebsiteUrl { get; set; } = string.Empty;
    public string LoginUrl { get; set; } = string.Empty;
    public bool SupportsFreeUsage { get; set; }
    public bool SupportsPaidUsage { get; set; }
    public string FreeUsageDetails { get; set; } = string.Empty;
    public string PaidUsageDetails { get; set; } = string.Empty;
    public string ApiCompatibility { get; set; } = "Unknown";
    public List<string> SourceUrls { get; set; } = [];
}

public sealed class AiProviderVaultModel
{
    public string ProviderId { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public AiModelCapability Capabilities { get; set; }
    /// <summary>
    /// A new model starts chat-enabled, with AddedUtc stamped when the object is constructed.
    /// </summary>
    public bool ChatEnabled { get; set; } = true;
    public bool IsObsolete { get; set; }
    public bool IsFavorite { get; set; }
    public DateTimeOffset AddedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Null unless assigned.
    /// </summary>
    public DateTimeOffset? ProviderCreatedUtc { get; set; }
}

public sealed class AiProviderVaultKey
{
    /// <summary>
    /// Each new key gets a fresh id of 32 hex digits, the GUID "N" format without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ProviderId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
