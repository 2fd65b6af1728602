/*
 * Keeps per-user AI provider configuration (providers, endpoints, named API keys, models,
 * selections and defaults) in a single file encrypted with Windows DPAPI for the current user, and
 * converts it between that file, password-protected or plain JSON exports, an older DPAPI settings
 * file and a provider inventory JSON. Every read goes through ReadDocument and every write through
 * WriteDocument, and callers reach them only while holding one semaphore, so the file is always
 * replaced whole. Each import builds or loads a full document, checks it with Validate, saves it,
 * then blanks the key values it still holds. Consumers receive a read-only settings snapshot from
 * Load.
 */
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Providers;
using Serilog;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ImageSystem.AIProvider.Services;

/// <summary>
/// Stores provider endpoints, multiple named API keys, model definitions, and defaults in one Windows DPAPI-protected vault.
/// </summary>
public sealed class AiProviderVaultService : IAiProviderSettingsStore
{
    /// <summary>
    /// Shortest export password accepted by ValidatePassword, for both export and import.
    /// </summary>
    private const int MinimumPasswordLength = 8;
    /// <summary>
    /// PBKDF2-SHA256 work factor written into new encrypted exports; on import the count is read
    /// from the envelope and must lie between 100,000 and 2,000,000.
    /// </summary>
    private const int Pbkdf2Iterations = 600_000;
    /// <summary>
    /// Written as the envelope's Format field and also used as AES-GCM associated data, so an
    /// envelope whose marker is changed fails tag verification.
    /// </summary>
    private const string EncryptedExportMarker = "Galvaza.AiProviderVault.Encrypted.v1";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Fixed 32-byte entropy passed to every DPAPI call on the vault file itself; the older
    /// settings file and inventory key values are unprotected with null entropy instead, so the two
    /// kinds of blob are not interchangeable.
    /// </summary>
    private static readonly byte[] DpapiEntropy =
        SHA256.HashData(Encoding.UTF8.GetBytes("Galvaza.Providers.AiProviderVault.v1"));

    /// <summary>
    /// Current vault file; all writes go here, including the one that migrates a file found at the
    /// legacy path.
    /// </summary>
    private readonly string _vaultPath;
    /// <summary>
    /// Set only when the default storage directory is used; ReadDocument falls back to it when the
    /// current file does not exist.
    /// </summary>
    private readonly string? _legacyVaultPath;
    /// <summary>
    /// Serializes vault reads and writes on this instance. SemaphoreSlim is not reentrant, so code
    /// holding it must call ReadDocument/WriteDocument directly and never LoadDocument or
    /// SaveDocument.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Builds a per-user file name: characters that are invalid in file names are replaced with
    /// '_', so a user name "a/b" gives "providers-a_b.vault" where '/' is invalid.
    /// </summary>
    public AiProviderVaultService(string? storageDirectory = null)
    {
        string userName = string.Concat(Environment.UserName.Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
        string directory = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Galvaza", "ImageSystem");
        _vaultPath = Path.Combine(directory, $"providers-{userName}.vault");
        // A caller-supplied directory disables the legacy fallback entirely, so test or custom
        // stores never read the shared default location.
        if (storageDirectory is null)
        {
            _legacyVaultPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Galvaza", "Providers", $"providers-{userName}.vault");
        }
    }

    public string VaultPath => _vaultPath;

    /// <summary>
    /// Returns a fully decrypted document including key values; on first use with no vault file
    /// this also creates and writes the initial document.
    /// </summary>
    public AiProviderVaultDocument LoadDocument()
    {
        _gate.Wait();
        try { return ReadDocument(); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Snapshots are detached copies built from one load; later vault changes are not reflected in
    /// them.
    /// </summary>
    public IAiProviderSettings Load() => CreateSettings(LoadDocument());
    /// <summary>
    /// The settings interface is read-only here; writes go through SaveDefaults or SaveDocument
    /// instead.
    /// </summary>
    public void Save(IAiProviderSettings settings) =>
        throw new NotSupportedException("AI provider settings are read-only in consuming applications. Use the Providers manager to edit them.");

    /// <summary>
    /// Read-modify-write under one hold of the gate, so only the four default maps change and
    /// providers, keys and models already in the file are kept. Copies use case-insensitive
    /// comparers so lookups match Validate's provider checks.
    /// </summary>
    public void SaveDefaults(IAiProviderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _gate.Wait();
        try
        {
            var document = ReadDocument();
            document.DefaultProviders = new(settings.DefaultProviders, StringComparer.OrdinalIgnoreCase);
            document.DefaultTextModels = new(settings.DefaultTextModels, StringComparer.OrdinalIgnoreCase);
            document.DefaultVisionModels = new(settings.DefaultVisionModels, StringComparer.OrdinalIgnoreCase);
            document.DefaultImageModels = new(settings.DefaultImageModels, StringComparer.OrdinalIgnoreCase);
            // Validation runs before writing, so defaults that name a provider missing from the
            // vault throw and leave the file untouched.
            Validate(document);
            WriteDocument(document);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Replaces the whole vault with the given document; nothing is merged with the stored file.
    /// </summary>
    public void SaveDocument(AiProviderVaultDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Validated before taking the gate so a bad document fails without waiting on other
        // callers.
        Validate(document);
        _gate.Wait();
        try { WriteDocument(document); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Writes the full document, key values included, either as indented JSON or, when a password
    /// is given, as an AES-GCM envelope; empty and null passwords both mean plain JSON.
    /// </summary>
    public void Export(string filePath, string? password = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var document = LoadDocument();
        // This serialized buffer and the document's key values are cleared in the finally block
        // whatever happens to the write.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        try
        {
            // The plain branch copies the buffer so output and plaintext are separate arrays that
            // can each be zeroed.
            byte[] output = string.IsNullOrEmpty(password)
                ? plaintext.ToArray()
                : EncryptExport(plaintext, password);
            try { File.WriteAllBytes(Path.GetFullPath(filePath), output); }
            finally { CryptographicOperations.ZeroMemory(output); }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            // Blanks key values in the loaded copy only; the vault file is not affected.
            ClearSecrets(document);
        }
    }

    /// <summary>
    /// Merges keys, key selections and default models from the older DPAPI settings file into the
    /// current vault and returns how many key values were written; replaced keys are counted too.
    /// The file must be readable by the current Windows user.
    /// </summary>
    public int ImportFacePageVault(string? filePath = null)
    {
        string path = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FbPageManager", "vault.dat");
        if (!File.Exists(path))
            throw new FileNotFoundException("The original FacePage vault was not found.", path);
        // DPAPI is reached only on Windows or when a Mono runtime type is present; any other
        // platform stops here before reading the file.
        if (!OperatingSystem.IsWindows() && Type.GetType("Mono.Runtime") is null)
            throw new PlatformNotSupportedException("The FacePage vault uses Windows DPAPI CurrentUser protection.");

        byte[] protectedBytes = File.ReadAllBytes(path);
        byte[]? decrypted = null;
        LegacyFacePageSettings settings;
        try
        {
            // This file was protected without entropy, unlike the vault itself; a wrong user or
            // machine surfaces as CryptographicException and is rethrown as InvalidDataException.
            decrypted = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
            settings = JsonSerializer.Deserialize<LegacyFacePageSettings>(decrypted,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("The FacePage vault did not contain valid settings.");
        }
        catch (CryptographicException ex) { throw new InvalidDataException("The FacePage vault cannot be opened by this Windows user.", ex); }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            if (decrypted != null) CryptographicOperations.ZeroMemory(decrypted);
        }

        var document = LoadDocument();
        int importedKeys = 0;
        // Provider names are normalized first, so "ChatGPT" and "OpenAI" entries land on the same
        // provider; keys with a blank name or value are skipped.
        foreach (var (rawId, keys) in settings.ProviderApiKeys)
        {
            string providerId = NormalizeProviderId(rawId);
            EnsureProvider(document, providerId);
            foreach (var (name, value) in keys)
            {
                // Skipped entries are not counted toward the returned total.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value)) continue;
                UpsertKey(document, providerId, name, value);
                importedKeys++;
            }
        }
        // Single-key fields from the older format become named keys with fixed labels; blank
        // fields are ignored by ImportLegacyKey.
        ImportLegacyKey(document, "OpenAI", "FacePage OpenAI key", settings.OpenAiApiKey, ref importedKeys);
        ImportLegacyKey(document, "Gemini", "FacePage Gemini key", settings.GeminiApiKey, ref importedKeys);
        ImportLegacyKey(document, "Groq", "FacePage Groq key", settings.GroqApiKey, ref importedKeys);

        // A stored selection is applied only when a key with that name now exists for the
        // provider, so selections of skipped or missing keys are dropped; it overwrites any
        // selection UpsertKey made.
        foreach (var (rawId, selectedKey) in settings.SelectedProviderApiKeys)
        {
            string providerId = NormalizeProviderId(rawId);
            if (document.Keys.Any(key =>
                key.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) &&
                key.Name.Equals(selectedKey, StringComparison.OrdinalIgnoreCase)))
                document.SelectedKeys[providerId] = selectedKey;
        }
        // Vision defaults are recorded as text models that also accept image input.
        ImportLegacyModels(document, settings.DefaultTextModels, AiModelCapability.TextGeneration);
        ImportLegacyModels(document, settings.DefaultVisionModels,
            AiModelCapability.TextGeneration | AiModelCapability.ImageInput);
        ImportLegacyModels(document, settings.DefaultImageModels, AiModelCapability.ImageGeneration);

        // SaveDocument validates and writes; LoadDocument earlier released the gate, so the two
        // are separate gate holds.
        SaveDocument(document);
        ClearSecrets(document);
        settings.ClearSecrets();

        // If an inventory file ships beside the application, it is merged afterward through
        // Import, which recognizes it by its providers array.
        string inventoryPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AIProviders.json");
        if (File.Exists(inventoryPath))
            Import(inventoryPath);
        return importedKeys;
    }


    /// <summary>
    /// Accepts three JSON shapes: a provider inventory (merged into the vault), an encrypted export
    /// envelope, or a plain vault document; the latter two replace the vault outright. Content that
    /// is not JSON throws from the shape checks.
    /// </summary>
    public void Import(string filePath, string? password = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        byte[] input = File.ReadAllBytes(Path.GetFullPath(filePath));
        byte[]? decryptedOutput = null;
        try
        {
            // The inventory check runs first; the finally block still zeroes the input when this
            // branch returns.
            if (IsProviderInventory(input))
            {
                ImportProviderInventory(input);
                return;
            }

            // A password is required only for the envelope; it is ignored for plain documents.
            byte[] jsonBytes = IsEncryptedExport(input)
                ? DecryptExport(input, password)
                : input.ToArray();
            // Both branches produce a new array, so the JSON bytes are recorded for zeroing in
            // addition to the input.
            if (!ReferenceEquals(jsonBytes, input))
                decryptedOutput = jsonBytes;
            var document = JsonSerializer.Deserialize<AiProviderVaultDocument>(jsonBytes)
                ?? throw new InvalidDataException("The selected file does not contain a provider vault.");
            // Validated here for a clear failure before the gate is taken; SaveDocument validates
            // again.
            Validate(document);
            SaveDocument(document);
            ClearSecrets(document);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            if (decryptedOutput != null)
                CryptographicOperations.ZeroMemory(decryptedOutput);
        }
    }

    /// <summary>
    /// Callers must hold the gate. Falls back to the legacy file, creates a new vault if neither
    /// exists, backfills missing model timestamps and migrates legacy content, writing the file in
    /// each of those cases.
    /// </summary>
    private AiProviderVaultDocument ReadDocument()
    {
        // The current file wins when both exist, so a migrated legacy file is never read again.
        string? sourcePath = File.Exists(_vaultPath)
            ? _vaultPath
            : _legacyVaultPath != null && File.Exists(_legacyVaultPath) ? _legacyVaultPath : null;
        if (sourcePath is null)
        {
            // The default document is written immediately, so a first LoadDocument leaves a vault
            // file on disk.
            var initial = CreateInitialDocument();
            WriteDocument(initial);
            return initial;
        }
        // Placed after the no-file branch because WriteDocument repeats this check for that path.
        if (!OperatingSystem.IsWindows() && Type.GetType("Mono.Runtime") is null)
            throw new PlatformNotSupportedException("The provider vault requires Windows DPAPI CurrentUser protection.");

        byte[] protectedBytes = File.ReadAllBytes(sourcePath);
        byte[]? decrypted = null;
        try
        {
            // Only a blob written by WriteDocument with the same entropy and Windows user decrypts
            // here.
            decrypted = ProtectedData.Unprotect(protectedBytes, DpapiEntropy, DataProtectionScope.CurrentUser);
            var document = JsonSerializer.Deserialize<AiProviderVaultDocument>(decrypted)
                ?? throw new InvalidDataException("The AI provider vault is empty or invalid.");
            Validate(document);

            // The raw JSON is parsed again because the deserialized model cannot show whether
            // AddedUtc was absent or just defaulted.
            using var json = JsonDocument.Parse(decrypted);
            if (json.RootElement.TryGetProperty("Models", out var models) &&
                models.ValueKind == JsonValueKind.Array)
            {
                // Models saved without AddedUtc are stamped with the file's last write time,
                // checking both name casings, and matched to deserialized models by array
                // position.
                var fileDate = new DateTimeOffset(File.GetLastWriteTimeUtc(sourcePath), TimeSpan.Zero);
                var jsonModels = models.EnumerateArray().ToArray();
                for (int index = 0; index < Math.Min(jsonModels.Length, document.Models.Count); index++)
                {
                    if (!jsonModels[index].TryGetProperty("AddedUtc", out _) &&
                        !jsonModels[index].TryGetProperty("addedUtc", out _))
                        document.Models[index].AddedUtc = fileDate;
                }
                // Rewriting persists the stamps, so the next load finds AddedUtc present and keeps
                // these values instead of a later write time.
                if (jsonModels.Any(model => !model.TryGetProperty("AddedUtc", out _) &&
                    !model.TryGetProperty("addedUtc", out _)))
                    WriteDocument(document);
            }
            // Legacy content is copied to the current path; the legacy file is left in place and
            // ignored on later reads.
            if (!string.Equals(sourcePath, _vaultPath, StringComparison.OrdinalIgnoreCase))
            {
                WriteDocument(document);
                Log.Information("Migrated the protected AI provider vault to {VaultPath}; the source file was retained", _vaultPath);
            }
            return document;
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("The AI provider vault cannot be opened by this Windows user. Restore the original profile or import a provider-vault export.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            if (decrypted != null) CryptographicOperations.ZeroMemory(decrypted);
        }
    }

    /// <summary>
    /// Callers must hold the gate. Serializes, protects with DPAPI and writes to a temporary file
    /// that is then moved over the vault, so the vault file is replaced as a whole.
    /// </summary>
    private void WriteDocument(AiProviderVaultDocument document)
    {
        if (!OperatingSystem.IsWindows() && Type.GetType("Mono.Runtime") is null)
            throw new PlatformNotSupportedException("The provider vault requires Windows DPAPI CurrentUser protection.");
        string? directory = Path.GetDirectoryName(_vaultPath);
        if (directory == null) throw new InvalidOperationException("The provider vault path has no parent directory.");
        Directory.CreateDirectory(directory);

        var plaintext = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        byte[]? protectedBytes = null;
        // A fixed temporary name beside the vault; concurrent writers are excluded only by the
        // gate on this instance.
        string temporaryPath = _vaultPath + ".tmp";
        try
        {
            protectedBytes = ProtectedData.Protect(plaintext, DpapiEntropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(temporaryPath, protectedBytes);
            // Move with overwrite replaces the existing vault in a single rename step.
            File.Move(temporaryPath, _vaultPath, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            if (protectedBytes != null) CryptographicOperations.ZeroMemory(protectedBytes);
            // Removes a temporary file left behind when protection, the write or the move fails.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Merges an inventory into the loaded vault and saves it once at the end, so any exception
    /// (unknown provider, unencrypted key, DPAPI failure) leaves the stored vault unchanged.
    /// </summary>
    private void ImportProviderInventory(ReadOnlySpan<byte> inventoryBytes)
    {
        byte[] rootData = inventoryBytes.ToArray();
        using var inventory = JsonDocument.Parse(rootData);
        if (!inventory.RootElement.TryGetProperty("providers", out var providers) ||
            providers.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The provider inventory does not contain a providers array.");

        var document = LoadDocument();
        foreach (var entry in providers.EnumerateArray())
        {
            // Entries without a string name are skipped; a name the provider registry cannot
            // resolve aborts the whole import.
            string? rawId = ReadString(entry, "name");
            if (string.IsNullOrWhiteSpace(rawId))
                continue;
            // The resolved enum name becomes the stored ID, so different spellings that resolve to
            // one provider merge.
            if (!AiModelGroups.TryResolveRuntimeProvider(rawId, out var runtimeProvider))
                throw new InvalidDataException($"Provider '{rawId}' is not registered and cannot be imported.");

            string providerId = runtimeProvider.ToString();
            // A non-blank endpointUrl overrides the stored endpoint for new and existing providers
            // alike; the models endpoint is never changed here.
            string endpoint = ReadString(entry, "endpointUrl") ?? string.Empty;
            var provider = document.Providers.FirstOrDefault(item =>
                item.Id.Equals(providerId, StringComparison.OrdinalIgnoreCase));
            if (provider is null)
            {
                var definition = AiProviderFactory.Create(runtimeProvider);
                provider = new AiProviderVaultProvider
                {
                    Id = providerId,
                    Name = providerId,
                    Endpoint = definition.DefaultApiEndpoint,
                    ModelsEndpoint = definition.DefaultModelsEndpoint,
                    AuthenticationMode = GetDefaultAuthenticationMode(providerId)
                };
                document.Providers.Add(provider);
            }
            // A missing or blank endpoint keeps whatever the provider already had.
            if (!string.IsNullOrWhiteSpace(endpoint)) provider.Endpoint = endpoint;

            if (entry.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array)
                foreach (var modelElement in models.EnumerateArray())
                {
                    // Models may be listed as bare strings or as objects with an id property;
                    // other shapes yield null and are skipped.
                    string? modelId = modelElement.ValueKind == JsonValueKind.String
                        ? modelElement.GetString() : ReadString(modelElement, "id");
                    // Only models not already present for this provider are added, so existing
                    // display names and capabilities stay untouched.
                    if (!string.IsNullOrWhiteSpace(modelId) && !document.Models.Any(model =>
                        model.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) &&
                        model.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase)))
                        document.Models.Add(new AiProviderVaultModel
                        {
                            ProviderId = providerId,
                            Id = modelId,
                            DisplayName = modelId,
                            Details = "Imported model ID from the current-user AI provider inventory.",
                            Capabilities = InferCapabilities(modelId)
                        });
                }

            // Keys without a name or encryptedValue string are skipped; present keys must carry
            // the DPAPI prefix or the import fails.
            if (entry.TryGetProperty("keys", out var keys) && keys.ValueKind == JsonValueKind.Array)
                foreach (var keyElement in keys.EnumerateArray())
                {
                    string? keyName = ReadString(keyElement, "name");
                    string? encryptedValue = ReadString(keyElement, "encryptedValue");
                    if (string.IsNullOrWhiteSpace(keyName) || string.IsNullOrWhiteSpace(encryptedValue))
                        continue;
                    // Expected format is this prefix followed by Base64 of a DPAPI CurrentUser
                    // blob protected without entropy.
                    const string prefix = "dpapi-currentuser:";
                    if (!encryptedValue.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"The inventory key named '{keyName}' for {providerId} is not encrypted with Windows DPAPI CurrentUser.");
                    if (!OperatingSystem.IsWindows() && Type.GetType("Mono.Runtime") is null)
                        throw new PlatformNotSupportedException("The provider inventory uses Windows DPAPI CurrentUser encryption.");

                    // Invalid Base64 throws FormatException and aborts the import.
                    byte[] encrypted = Convert.FromBase64String(encryptedValue[prefix.Length..]);
                    byte[]? plaintext = null;
                    try
                    {
                        // A decrypted value that is blank is skipped, and the finally block still
                        // zeroes both buffers on that continue.
                        plaintext = ProtectedData.Unprotect(encrypted, optionalEntropy: null, DataProtectionScope.CurrentUser);
                        string value = Encoding.UTF8.GetString(plaintext);
                        if (string.IsNullOrWhiteSpace(value))
                            continue;

                        var existing = document.Keys.FirstOrDefault(key =>
                            key.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) &&
                            key.Name.Equals(keyName, StringComparison.OrdinalIgnoreCase));
                        if (existing is null)
                            document.Keys.Add(new AiProviderVaultKey
                            {
                                ProviderId = providerId,
                                Name = keyName,
                                Value = value
                            });
                        else
                            existing.Value = value;
                        // Selects this key only when the provider has no selection yet, so the
                        // first imported key wins and existing choices are kept.
                        document.SelectedKeys.TryAdd(providerId, keyName);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(encrypted);
                        if (plaintext != null)
                            CryptographicOperations.ZeroMemory(plaintext);
                    }
                }
        }
        // The merged document is validated and written in one SaveDocument call, then its key
        // values are blanked in memory.
        SaveDocument(document);
        ClearSecrets(document);
    }

    /// <summary>
    /// True only for a JSON object whose providers property is an array; vault documents and
    /// envelopes do not match.
    /// </summary>
    private static bool IsProviderInventory(ReadOnlySpan<byte> input)
    {
        using var document = JsonDocument.Parse(input.ToArray());
        return document.RootElement.ValueKind == JsonValueKind.Object &&
            document.RootElement.TryGetProperty("providers", out var providers) &&
            providers.ValueKind == JsonValueKind.Array;
    }

    /// <summary>
    /// Returns null for non-objects, missing properties and non-string values, so callers need only
    /// a blank check.
    /// </summary>
    private static string? ReadString(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(property, out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
    /// <summary>
    /// Adds a single-value key under a fixed name, creating the provider if needed; blank values do
    /// nothing and are not counted.
    /// </summary>
    private static void ImportLegacyKey(AiProviderVaultDocument document, string providerId, string name,
        string value, ref int importedKeys)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        EnsureProvider(document, providerId);
        UpsertKey(document, providerId, name, value);
        importedKeys++;
    }

    /// <summary>
    /// Matches provider and name ignoring case; an existing key keeps its stored name casing and
    /// only its value is replaced.
    /// </summary>
    private static void UpsertKey(AiProviderVaultDocument document, string providerId, string name, string value)
    {
        var existing = document.Keys.FirstOrDefault(item =>
            item.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) &&
            item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is null) document.Keys.Add(new AiProviderVaultKey { ProviderId = providerId, Name = name, Value = value });
        else existing.Value = value;
        // The first key stored for a provider becomes its selection; later keys do not displace
        // it.
        document.SelectedKeys.TryAdd(providerId, name);
    }

    /// <summary>
    /// Maps legacy aliases to canonical IDs after trimming; for example " chatgpt " gives "OpenAI"
    /// and " Groq " gives "Groq", with other names keeping their original casing.
    /// </summary>
    private static string NormalizeProviderId(string providerId) => providerId.Trim().ToUpperInvariant() switch
    {
        "CHATGPT" or "OPENAI" => "OpenAI",
        "IMAGEN" or "GEMINI" => "Gemini",
        _ => providerId.Trim()
    };

    /// <summary>
    /// Adds a provider with the registry's default endpoints when none matches the ID ignoring
    /// case; an unregistered ID throws NotSupportedException.
    /// </summary>
    private static void EnsureProvider(AiProviderVaultDocument document, string providerId)
    {
        if (document.Providers.Any(provider => provider.Id.Equals(providerId, StringComparison.OrdinalIgnoreCase)))
            return;
        if (!AiModelGroups.TryResolveRuntimeProvider(providerId, out var runtimeProvider))
            throw new NotSupportedException($"Provider '{providerId}' is not registered and cannot be added to the provider vault.");

        // The stored ID comes from the resolved enum, not from the caller's string.
        var definition = AiProviderFactory.Get(runtimeProvider);
        string id = runtimeProvider.ToString();
        document.Providers.Add(new AiProviderVaultProvider
        {
            Id = id,
            Name = id,
            Endpoint = definition.DefaultApiEndpoint,
            ModelsEndpoint = definition.DefaultModelsEndpoint
        });
    }

    /// <summary>
    /// Each non-blank default model is added if missing or has the capability OR-ed into an
    /// existing entry, so a model listed as both text and vision ends up with both flags.
    /// </summary>
    private static void ImportLegacyModels(AiProviderVaultDocument document,
        Dictionary<string, string> models, AiModelCapability capability)
    {
        foreach (var (rawProviderId, modelId) in models)
        {
            if (string.IsNullOrWhiteSpace(modelId)) continue;
            string providerId = NormalizeProviderId(rawProviderId);
            EnsureProvider(document, providerId);
            var existing = document.Models.FirstOrDefault(item =>
                item.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) &&
                item.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase));
            // New models get their capability from the following line after the add.
            if (existing is null) document.Models.Add(new AiProviderVaultModel { ProviderId = providerId, Id = modelId, DisplayName = modelId });
            else existing.Capabilities |= capability;
            // Last() is the model added just above, since nothing else is appended in between.
            if (existing is null) document.Models.Last().Capabilities = capability;
        }
    }

    /// <summary>
    /// Guesses capabilities from substrings of the lower-cased ID. Examples: "text-embedding-3"
    /// gives None, "gpt-4o-mini" gives TextGeneration with ImageInput, "imagen-3" gives
    /// ImageGeneration alone.
    /// </summary>
    internal static AiModelCapability InferCapabilities(string modelId)
    {
        string value = modelId.ToLowerInvariant();
        // Non-generative model families are excluded before any other rule is checked.
        if (value.Contains("embed", StringComparison.Ordinal) ||
            value.Contains("rerank", StringComparison.Ordinal) ||
            value.Contains("whisper", StringComparison.Ordinal) ||
            value.Contains("tts", StringComparison.Ordinal) ||
            value.Contains("audio", StringComparison.Ordinal) ||
            value.Contains("moderation", StringComparison.Ordinal))
            return AiModelCapability.None;

        AiModelCapability capabilities = AiModelCapability.TextGeneration;
        // Vision markers add image input on top of text generation.
        if (value.Contains("vision", StringComparison.Ordinal) ||
            value.Contains("-vl", StringComparison.Ordinal) ||
            value.Contains("llava", StringComparison.Ordinal) ||
            value.Contains("4o", StringComparison.Ordinal))
            capabilities |= AiModelCapability.ImageInput;
        // Image-generation markers replace the flags collected so far rather than adding to them,
        // so a match returns only ImageGeneration.
        if (value.Contains("imagen", StringComparison.Ordinal) ||
            value.Contains("dall-e", StringComparison.Ordinal) ||
            value.Contains("imagegen", StringComparison.Ordinal) ||
            value.Contains("image-generation", StringComparison.Ordinal))
            return AiModelCapability.ImageGeneration;
        return capabilities;
    }

    /// <summary>
    /// Seeds one provider for every registered definition, with default endpoints and
    /// authentication labels and no keys or models.
    /// </summary>
    private static AiProviderVaultDocument CreateInitialDocument()
    {
        return new AiProviderVaultDocument
        {
            Providers =
            [
                .. AiProviderFactory.All.Select(definition => new AiProviderVaultProvider
                {
                    Id = definition.Key.ToString(),
                    Name = definition.Key.ToString(),
                    Endpoint = definition.DefaultApiEndpoint,
                    ModelsEndpoint = definition.DefaultModelsEndpoint,
                    AuthenticationMode = GetDefaultAuthenticationMode(definition.Key.ToString())
                })
            ]
        };
    }

    /// <summary>
    /// Display label for how a provider authenticates; IDs other than the two special cases,
    /// compared ignoring case, get "API key".
    /// </summary>
    private static string GetDefaultAuthenticationMode(string providerId)
    {
        if (providerId.Equals("Copilot", StringComparison.OrdinalIgnoreCase))
            return "GitHub Copilot CLI account";
        if (providerId.Equals("Ollama", StringComparison.OrdinalIgnoreCase))
            return "Local / no key";
        return "API key";
    }

    /// <summary>
    /// Flattens the document into nested dictionaries keyed by provider then key name; keys with
    /// blank provider or name are dropped, and if duplicate names remain the last value wins.
    /// </summary>
    private static IAiProviderSettings CreateSettings(AiProviderVaultDocument document)
    {
        var settings = new AiProviderSettingsSnapshot
        {
            ProviderApiKeys = document.Keys
                .Where(key => !string.IsNullOrWhiteSpace(key.ProviderId) && !string.IsNullOrWhiteSpace(key.Name))
                .GroupBy(key => key.ProviderId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group
                    .GroupBy(key => key.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(keys => keys.Key, keys => keys.Last().Value, StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase),
            SelectedProviderApiKeys = new(document.SelectedKeys, StringComparer.OrdinalIgnoreCase),
            DefaultTextModels = new(document.DefaultTextModels ?? new(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
            DefaultVisionModels = new(document.DefaultVisionModels ?? new(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
            DefaultImageModels = new(document.DefaultImageModels ?? new(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
            DefaultProviders = new(document.DefaultProviders ?? new(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
        };
        // The three single-key properties are filled from the selected key, falling back as
        // GetSelectedKey describes.
        settings.OpenAiApiKey = GetSelectedKey(settings, "OpenAI");
        settings.GeminiApiKey = GetSelectedKey(settings, "Gemini");
        settings.GroqApiKey = GetSelectedKey(settings, "Groq");
        return settings;
    }

    /// <summary>
    /// Plain settings holder returned by Load; its dictionaries are copies, so edits do not touch
    /// the vault.
    /// </summary>
    private sealed class AiProviderSettingsSnapshot : IAiProviderSettings
    {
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

    /// <summary>
    /// On-disk shape of an encrypted export; byte fields are Base64 strings and Iterations is the
    /// PBKDF2 count used.
    /// </summary>
    private sealed class EncryptedExportEnvelope
    {
        public string Format { get; set; } = string.Empty;
        public int Iterations { get; set; }
        public string Salt { get; set; } = string.Empty;
        public string Nonce { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
        public string Ciphertext { get; set; } = string.Empty;
    }

    /// <summary>
    /// Deserialization target for the older settings file; properties bind ignoring case through
    /// the options used at import.
    /// </summary>
    private sealed class LegacyFacePageSettings
    {
        public string OpenAiApiKey { get; set; } = string.Empty;
        public string GeminiApiKey { get; set; } = string.Empty;
        public string GroqApiKey { get; set; } = string.Empty;
        public Dictionary<string, Dictionary<string, string>> ProviderApiKeys { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> SelectedProviderApiKeys { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> DefaultTextModels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> DefaultVisionModels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> DefaultImageModels { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Blanks every key value in place; the names are copied to an array first because values
        /// are written back while looping.
        /// </summary>
        public void ClearSecrets()
        {
            OpenAiApiKey = string.Empty;
            GeminiApiKey = string.Empty;
            GroqApiKey = string.Empty;
            foreach (var keys in ProviderApiKeys.Values)
                foreach (string name in keys.Keys.ToArray())
                    keys[name] = string.Empty;
        }
    }

    /// <summary>
    /// Returns the selected key's value, else the provider's first key value, else empty. For
    /// example, with keys {a, b} and selection "c", the value of the first key enumerated is
    /// returned.
    /// </summary>
    private static string GetSelectedKey(AiProviderSettingsSnapshot settings, string providerId)
    {
        if (!settings.ProviderApiKeys.TryGetValue(providerId, out var keys))
            return string.Empty;
        string? selected = settings.SelectedProviderApiKeys.GetValueOrDefault(providerId);
        // A selection naming a missing key falls through to the first value instead of returning
        // empty.
        return selected is not null && keys.TryGetValue(selected, out string? value)
            ? value
            : keys.Values.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Enforces the vault's invariants: schema version 1, non-blank unique provider IDs, and every
    /// model, key, task default, selection and default pointing at providers and keys present in
    /// the document. Any violation throws InvalidDataException.
    /// </summary>
    private static void Validate(AiProviderVaultDocument document)
    {
        if (document.SchemaVersion != 1)
            throw new InvalidDataException($"Unsupported provider vault schema version {document.SchemaVersion}.");
        if (document.Providers.Any(provider => string.IsNullOrWhiteSpace(provider.Id) || string.IsNullOrWhiteSpace(provider.Name)))
            throw new InvalidDataException("Every provider must have an ID and a name.");
        // Uniqueness ignores case, matching every other provider lookup in this class.
        EnsureUnique(document.Providers.Select(provider => provider.Id), "provider ID");

        var providerIds = new HashSet<string>(document.Providers.Select(provider => provider.Id),
            StringComparer.OrdinalIgnoreCase);
        if (document.Models.Any(model =>
            string.IsNullOrWhiteSpace(model.ProviderId) ||
            string.IsNullOrWhiteSpace(model.Id) ||
            !providerIds.Contains(model.ProviderId)))
            throw new InvalidDataException("Every model must have a model ID and belong to a provider in the vault.");
        if (document.Keys.Any(key =>
            string.IsNullOrWhiteSpace(key.ProviderId) ||
            string.IsNullOrWhiteSpace(key.Name) ||
            !providerIds.Contains(key.ProviderId)))
            throw new InvalidDataException("Every API key must have a name and belong to a provider in the vault.");
        // A task default's KeyName may be null, meaning no specific key; when set it must name a
        // saved key of that provider.
        if (document.TaskDefaults.Any(pair =>
            string.IsNullOrWhiteSpace(pair.Key) ||
            string.IsNullOrWhiteSpace(pair.Value.ProviderId) ||
            string.IsNullOrWhiteSpace(pair.Value.ModelId) ||
            !providerIds.Contains(pair.Value.ProviderId) ||
            (pair.Value.KeyName != null && !document.Keys.Any(key =>
                key.ProviderId.Equals(pair.Value.ProviderId, StringComparison.OrdinalIgnoreCase) &&
                key.Name.Equals(pair.Value.KeyName, StringComparison.OrdinalIgnoreCase)))))
            throw new InvalidDataException("Every AI task default must reference a valid usage, provider, model, and saved key.");
        // Selections and most default maps are keyed by provider ID, but DefaultProviders stores
        // provider IDs as its values, so its values are checked.
        if (document.SelectedKeys.Keys
            .Concat(document.DefaultTextKeys.Keys)
            .Concat(document.DefaultImageKeys.Keys)
            .Concat(document.DefaultTextModels.Keys)
            .Concat(document.DefaultVisionModels.Keys)
            .Concat(document.DefaultImageModels.Keys)
            .Concat(document.DefaultProviders.Values)
            .Any(providerId => !providerIds.Contains(providerId)))
            throw new InvalidDataException("Provider selections and defaults must reference providers in the vault.");
        // Empty key names mean no selection and are allowed; non-empty names must match a saved
        // key of that provider.
        if (document.DefaultTextKeys.Concat(document.DefaultImageKeys).Any(pair =>
            pair.Value.Length > 0 && !document.Keys.Any(key =>
                key.ProviderId.Equals(pair.Key, StringComparison.OrdinalIgnoreCase) &&
                key.Name.Equals(pair.Value, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidDataException("Every saved operation-specific key selection must reference a key in the vault.");

        // The NUL separator keeps distinct pairs distinct: "ab"+"c" and "a"+"bc" differ, while
        // "OpenAI"+"x" and "openai"+"X" collide as intended.
        EnsureUnique(document.Models.Select(model => model.ProviderId + "\0" + model.Id), "provider/model ID");
        EnsureUnique(document.Keys.Select(key => key.ProviderId + "\0" + key.Name), "provider/key name");
    }

    /// <summary>
    /// Throws on the first value that appears more than once when case is ignored; an empty
    /// sequence passes.
    /// </summary>
    private static void EnsureUnique(IEnumerable<string> values, string description)
    {
        if (values.GroupBy(value => value, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            throw new InvalidDataException($"The provider vault contains a duplicate {description}.");
    }

    /// <summary>
    /// Derives a 256-bit AES-GCM key from the password with a fresh 16-byte salt and 12-byte nonce
    /// per export, and returns the serialized envelope; the caller owns the returned bytes.
    /// </summary>
    private static byte[] EncryptExport(ReadOnlySpan<byte> plaintext, string password)
    {
        ValidatePassword(password);
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        // A new random salt per export means the same password yields a different key each time.
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Pbkdf2Iterations,
            HashAlgorithmName.SHA256, 32);
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[16];
        try
        {
            using var aes = new AesGcm(key, tag.Length);
            // Encrypts with the marker as associated data; the 16-byte tag authenticates both
            // ciphertext and marker.
            aes.Encrypt(nonce, plaintext, ciphertext, tag, Encoding.UTF8.GetBytes(EncryptedExportMarker));
            var envelope = new EncryptedExportEnvelope
            {
                Format = EncryptedExportMarker,
                Iterations = Pbkdf2Iterations,
                Salt = Convert.ToBase64String(salt),
                Nonce = Convert.ToBase64String(nonce),
                Tag = Convert.ToBase64String(tag),
                Ciphertext = Convert.ToBase64String(ciphertext)
            };
            return JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(tag);
        }
    }

    /// <summary>
    /// Reverses EncryptExport: checks the marker and iteration range, re-derives the key with the
    /// stored salt and count, and returns plaintext that the caller must zero.
    /// </summary>
    private static byte[] DecryptExport(ReadOnlySpan<byte> input, string? password)
    {
        if (string.IsNullOrEmpty(password))
            throw new InvalidDataException("This export is encrypted; provide its password to import it.");
        ValidatePassword(password);
        var envelope = JsonSerializer.Deserialize<EncryptedExportEnvelope>(input)
            ?? throw new InvalidDataException("The encrypted provider export is invalid.");
        // Bounding the stored count rejects envelopes too weak to accept or too slow to derive.
        if (!string.Equals(envelope.Format, EncryptedExportMarker, StringComparison.Ordinal) ||
            envelope.Iterations is < 100_000 or > 2_000_000)
            throw new InvalidDataException("The encrypted provider export has unsupported encryption settings.");
        byte[] salt = Convert.FromBase64String(envelope.Salt);
        byte[] nonce = Convert.FromBase64String(envelope.Nonce);
        byte[] tag = Convert.FromBase64String(envelope.Tag);
        byte[] ciphertext = Convert.FromBase64String(envelope.Ciphertext);
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, envelope.Iterations,
            HashAlgorithmName.SHA256, 32);
        byte[] plaintext = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, tag.Length);
            // A wrong password or altered envelope fails tag verification with a
            // CryptographicException, which propagates after the plaintext is zeroed.
            aes.Decrypt(nonce, ciphertext, tag, plaintext, Encoding.UTF8.GetBytes(EncryptedExportMarker));
            return plaintext;
        }
        catch
        {
            // Clears the plaintext buffer before rethrowing on failure.
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(tag);
        }
    }

    /// <summary>
    /// Checks for a Format property in either casing equal to the marker; a non-string Format
    /// throws from GetString.
    /// </summary>
    private static bool IsEncryptedExport(ReadOnlySpan<byte> input)
    {
        using var document = JsonDocument.Parse(input.ToArray());
        return (document.RootElement.TryGetProperty("Format", out var format) ||
                document.RootElement.TryGetProperty("format", out format)) &&
            string.Equals(format.GetString(), EncryptedExportMarker, StringComparison.Ordinal);
    }

    /// <summary>
    /// Counts UTF-16 characters, so an eight-character password passes and seven fails.
    /// </summary>
    private static void ValidatePassword(string password)
    {
        if (password.Length < MinimumPasswordLength)
            throw new ArgumentException("Export passwords must contain at least eight characters.", nameof(password));
    }

    /// <summary>
    /// Blanks key values on an in-memory document once it has been saved or exported; providers,
    /// models and selections are left as they are.
    /// </summary>
    private static void ClearSecrets(AiProviderVaultDocument document)
    {
        foreach (var key in document.Keys) key.Value = string.Empty;
    }
}
