/*
 * Keeps the application's per-user files: a JSON settings file, and a JSON vault of AI providers,
 * models and keys whose key values are encrypted with Windows DPAPI for the current user. Both
 * files go through WriteJsonAtomically, which writes a temporary file and then swaps it in, so a
 * failure while writing the temporary file leaves the previous file untouched. Loading either file
 * creates the root folder first and, when the file is missing, builds defaults and saves them
 * before returning. Settings are validated on load and save. Every provider id the vault
 * references must resolve to a registered runtime provider. Keys are decrypted after loading and
 * encrypted only in the copy that is saved.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Providers;
using Serilog.Events;

namespace ImageSystem;

/// <summary>
/// Plain settings object serialized to and from settings.json; LoadSettings and SaveSettings
/// enforce its ranges, not the property setters.
/// </summary>
internal sealed class AppSettings
{
    public string OutputFolder { get; set; } = string.Empty;
    /// <summary>
    /// Stored as a level name rather than the enum; only Debug, Information, Warning, Error and
    /// Fatal pass validation, so Verbose is rejected even though it parses.
    /// </summary>
    public string LogLevel { get; set; } = nameof(LogEventLevel.Debug);
    public string? LastBrowserFolder { get; set; }
    public Guid? LastImageStyleId { get; set; }
    public Guid? LastClothingStyleId { get; set; }
    public Guid? LastClothingQualityId { get; set; }
    public bool LastRippedClothes { get; set; }
    public bool LastBarefoot { get; set; }
    /// <summary>
    /// Must stay within 15 to 600 inclusive, checked by ValidateLongRunningTaskPromptSeconds on
    /// load and on save.
    /// </summary>
    public int LongRunningTaskPromptSeconds { get; set; } = 120;
}

internal sealed class AppDataStore
{
    /// <summary>
    /// Shared by reads and writes: indented output for the files on disk, and case-insensitive
    /// property matching so files whose property names differ in casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Extra entropy passed to both DPAPI Protect and Unprotect; the same bytes must be used for
    /// both, so changing this value makes every key already saved fail to decrypt.
    /// </summary>
    private static readonly byte[] VaultEntropy = Encoding.UTF8.GetBytes("ImageSystem.AIProvider.ModelsKey.v1");

    /// <summary>
    /// Serializes settings writes made through this instance, so two concurrent SaveSettings calls
    /// do not write the same temporary file at once.
    /// </summary>
    private readonly object _settingsSync = new();

    /// <summary>
    /// Only computes paths; no folder or file is created until a Load or Save call runs.
    /// </summary>
    public AppDataStore()
    {
        RootFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Galvaza",
            "ImageSystem");

        SettingsPath = Path.Combine(RootFolder, "settings.json");
        VaultPath = Path.Combine(RootFolder, "vault.dat");
        JavaScriptDatabasePath = Path.Combine(RootFolder, "documents.sqlite");
        TransformationDatabasePath = Path.Combine(RootFolder, "transformations.sqlite");
        LogFolder = Path.Combine(RootFolder, "Logs");
    }

    public string RootFolder { get; }
    public string SettingsPath { get; }
    public string VaultPath { get; }
    public string JavaScriptDatabasePath { get; }
    public string TransformationDatabasePath { get; }
    public string LogFolder { get; }

    /// <summary>
    /// Returns settings from disk, or on first run creates defaults with the output folder under
    /// the user's Pictures folder and saves them, which also creates that folder. I/O errors other
    /// than bad JSON propagate unchanged.
    /// </summary>
    public AppSettings LoadSettings()
    {
        Directory.CreateDirectory(RootFolder);

        if (!File.Exists(SettingsPath))
        {
            var settings = new AppSettings
            {
                OutputFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                    "ImageSystem")
            };

            SaveSettings(settings);
            return settings;
        }

        try
        {
            using var stream = File.OpenRead(SettingsPath);
            var settings = JsonSerializer.Deserialize<AppSettings>(stream, JsonOptions)
                ?? throw new InvalidDataException("The ImageSystem settings file is empty.");

            // Enum.TryParse also accepts numeric text, so a stored "2" parses as Information and
            // passes, while "Verbose" or "0" parses but is rejected by the pattern.
            if (!Enum.TryParse<LogEventLevel>(settings.LogLevel, ignoreCase: true, out var logLevel) ||
                logLevel is not (LogEventLevel.Debug
                    or LogEventLevel.Information
                    or LogEventLevel.Warning
                    or LogEventLevel.Error
                    or LogEventLevel.Fatal))
            {
                throw new InvalidDataException(
                    "The settings file contains an unsupported log level: " + settings.LogLevel);
            }

            // A blank output folder is replaced in memory only; the file keeps the blank value
            // until the next save.
            if (string.IsNullOrWhiteSpace(settings.OutputFolder))
            {
                settings.OutputFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                    "ImageSystem");
            }

            ValidateLongRunningTaskPromptSeconds(settings.LongRunningTaskPromptSeconds);

            return settings;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The ImageSystem settings file is not valid JSON: " + SettingsPath,
                exception);
        }
    }

    /// <summary>
    /// Validates, normalizes and writes settings. The caller's object is changed in place:
    /// OutputFolder becomes a trimmed absolute path, so " out " becomes out resolved against the
    /// current directory.
    /// </summary>
    public void SaveSettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!Enum.TryParse<LogEventLevel>(settings.LogLevel, ignoreCase: true, out var logLevel) ||
            logLevel is not (LogEventLevel.Debug
                or LogEventLevel.Information
                or LogEventLevel.Warning
                or LogEventLevel.Error
                or LogEventLevel.Fatal))
        {
            throw new ArgumentOutOfRangeException(nameof(settings), "Choose a supported log level.");
        }

        // Checked before trimming, so a whitespace-only folder is rejected rather than resolved to
        // the current directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(settings.OutputFolder);
        ValidateLongRunningTaskPromptSeconds(settings.LongRunningTaskPromptSeconds);
        settings.OutputFolder = Path.GetFullPath(settings.OutputFolder.Trim());

        lock (_settingsSync)
        {
            WriteJsonAtomically(SettingsPath, settings);
            // Created after the file is written, so a folder that cannot be created still leaves
            // the new settings saved while the exception reaches the caller.
            Directory.CreateDirectory(settings.OutputFolder);
        }
    }

    /// <summary>
    /// Bounds are inclusive: 15 and 600 pass, 14 and 601 throw. The same InvalidDataException is
    /// raised on save as on load.
    /// </summary>
    private static void ValidateLongRunningTaskPromptSeconds(int seconds)
    {
        if (seconds is < 15 or > 600)
        {
            throw new InvalidDataException(
                "The long-running task cancellation prompt interval must be between 15 seconds and 10 minutes.");
        }
    }

    /// <summary>
    /// Returns the vault with plaintext key values. A missing file is replaced by an initial vault
    /// listing each registered provider, which is saved before it is returned.
    /// </summary>
    public AiProviderVaultDocument LoadVault()
    {
        Directory.CreateDirectory(RootFolder);

        if (!File.Exists(VaultPath))
        {
            var initial = CreateInitialVault();
            SaveVault(initial);
            return initial;
        }

        try
        {
            using var stream = File.OpenRead(VaultPath);
            var document = JsonSerializer.Deserialize<AiProviderVaultDocument>(stream, JsonOptions)
                ?? throw new InvalidDataException("The AI vault file is empty.");

            // Fills any collection the JSON left null so later code can iterate without null
            // checks; the new dictionaries compare provider ids case-insensitively.
            document.Providers ??= [];
            document.Models ??= [];
            document.Keys ??= [];
            document.SelectedKeys ??= new(StringComparer.OrdinalIgnoreCase);
            document.DefaultProviders ??= new(StringComparer.OrdinalIgnoreCase);
            document.DefaultTextModels ??= new(StringComparer.OrdinalIgnoreCase);
            document.DefaultVisionModels ??= new(StringComparer.OrdinalIgnoreCase);
            document.DefaultImageModels ??= new(StringComparer.OrdinalIgnoreCase);
            document.TaskDefaults ??= new(StringComparer.OrdinalIgnoreCase);
            // Validation runs before decryption, so a vault naming an unregistered provider fails
            // without decrypting any key.
            ValidateProviderVault(document);

            foreach (var key in document.Keys)
            {
                // Decrypts in place; the returned document holds plaintext values and must go back
                // through SaveVault to be stored encrypted again.
                key.Value = UnprotectKey(key.Value);
            }

            return document;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The AI vault is not valid JSON: " + VaultPath,
                exception);
        }
    }

    /// <summary>
    /// Writes an encrypted copy rather than the caller's object, so the in-memory vault keeps
    /// plaintext keys after saving while the file receives only protected values.
    /// </summary>
    public void SaveVault(AiProviderVaultDocument vault)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ValidateProviderVault(vault);

        Directory.CreateDirectory(RootFolder);

        // Dictionaries are rebuilt with case-insensitive comparers; if two ids differ only by
        // case, the dictionary constructor throws on the duplicate.
        var protectedDocument = new AiProviderVaultDocument
        {
            SchemaVersion = vault.SchemaVersion,
            Providers = vault.Providers.Select(provider => new AiProviderVaultProvider
            {
                Id = provider.Id,
                Name = provider.Name,
                Endpoint = provider.Endpoint,
                ModelsEndpoint = provider.ModelsEndpoint,
                Enabled = provider.Enabled,
                SupportsFreeUsage = provider.SupportsFreeUsage,
                SupportsPaidUsage = provider.SupportsPaidUsage,
                AuthenticationMode = provider.AuthenticationMode,
                WebsiteUrl = provider.WebsiteUrl,
                LoginUrl = provider.LoginUrl,
                FreeUsageDetails = provider.FreeUsageDetails,
                PaidUsageDetails = provider.PaidUsageDetails,
                ApiCompatibility = provider.ApiCompatibility,
                SourceUrls = [.. provider.SourceUrls]
            }).ToList(),
            Models = vault.Models.Select(model => new AiProviderVaultModel
            {
                ProviderId = model.ProviderId,
                Id = model.Id,
                DisplayName = model.DisplayName,
                Details = model.Details,
                Capabilities = model.Capabilities,
                ChatEnabled = model.ChatEnabled,
                IsObsolete = model.IsObsolete,
                IsFavorite = model.IsFavorite,
                ProviderCreatedUtc = model.ProviderCreatedUtc,
                AddedUtc = model.AddedUtc
            }).ToList(),
            Keys = vault.Keys.Select(key => new AiProviderVaultKey
            {
                Id = key.Id,
                ProviderId = key.ProviderId,
                Name = key.Name,
                Value = ProtectKey(key.Value)
            }).ToList(),
            SelectedKeys = new(vault.SelectedKeys, StringComparer.OrdinalIgnoreCase),
            DefaultTextModels = new(vault.DefaultTextModels, StringComparer.OrdinalIgnoreCase),
            DefaultVisionModels = new(vault.DefaultVisionModels, StringComparer.OrdinalIgnoreCase),
            DefaultImageModels = new(vault.DefaultImageModels, StringComparer.OrdinalIgnoreCase),
            DefaultProviders = new(vault.DefaultProviders, StringComparer.OrdinalIgnoreCase),
            TaskDefaults = vault.TaskDefaults.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase),
            ManagerMinimumLogLevel = vault.ManagerMinimumLogLevel
        };

        WriteJsonAtomically(VaultPath, protectedDocument);
    }

    /// <summary>
    /// One enabled entry per provider in AiProviderFactory.All, using the provider key's string as
    /// both Id and Name. Anonymous local providers get the "None" authentication mode and the rest
    /// get "API key".
    /// </summary>
    private static AiProviderVaultDocument CreateInitialVault()
    {
        var document = new AiProviderVaultDocument();

        foreach (var provider in AiProviderFactory.All)
        {
            var key = provider.Key.ToString();
            document.Providers.Add(new AiProviderVaultProvider
            {
                Id = key,
                Name = key,
                Endpoint = provider.DefaultApiEndpoint,
                ModelsEndpoint = provider.DefaultModelsEndpoint,
                Enabled = true,
                AuthenticationMode = provider.IsAnonymousLocalProvider ? "None" : "API key"
            });
        }

        return document;
    }

    /// <summary>
    /// Every provider id referenced in these collections must resolve through
    /// AiModelGroups.TryResolveRuntimeProvider; the first that does not stops validation with an
    /// InvalidDataException naming it.
    /// </summary>
    private static void ValidateProviderVault(AiProviderVaultDocument vault)
    {
        void ValidateProviderId(string providerId)
        {
            if (!AiModelGroups.TryResolveRuntimeProvider(providerId, out _))
            {
                throw new InvalidDataException(
                    "Provider '" + providerId + "' is not registered and cannot be added to the AI vault.");
            }
        }

        foreach (var provider in vault.Providers) ValidateProviderId(provider.Id);
        foreach (var model in vault.Models) ValidateProviderId(model.ProviderId);
        foreach (var key in vault.Keys) ValidateProviderId(key.ProviderId);
        foreach (var providerId in vault.SelectedKeys.Keys) ValidateProviderId(providerId);
        foreach (var providerId in vault.DefaultTextKeys.Keys) ValidateProviderId(providerId);
        foreach (var providerId in vault.DefaultImageKeys.Keys) ValidateProviderId(providerId);
        foreach (var providerId in vault.DefaultTextModels.Keys) ValidateProviderId(providerId);
        foreach (var providerId in vault.DefaultVisionModels.Keys) ValidateProviderId(providerId);
        foreach (var providerId in vault.DefaultImageModels.Keys) ValidateProviderId(providerId);
        // DefaultProviders holds provider ids as values, so its values are checked instead of its
        // keys.
        foreach (var providerId in vault.DefaultProviders.Values) ValidateProviderId(providerId);
        foreach (var selection in vault.TaskDefaults.Values) ValidateProviderId(selection.ProviderId);
    }

    /// <summary>
    /// Empty values and values that already carry the dpapi: prefix are returned unchanged, so
    /// saving an already encrypted key does not encrypt it twice. Otherwise the UTF-8 bytes are
    /// encrypted for the current Windows user and returned as "dpapi:" plus Base64.
    /// </summary>
    private static string ProtectKey(string value)
    {
        if (string.IsNullOrEmpty(value) || value.StartsWith("dpapi:", StringComparison.Ordinal))
        {
            return value;
        }

        byte[] plainBytes = Encoding.UTF8.GetBytes(value);
        try
        {
            byte[] encryptedBytes = ProtectedData.Protect(
                plainBytes,
                VaultEntropy,
                DataProtectionScope.CurrentUser);
            try
            {
                return "dpapi:" + Convert.ToBase64String(encryptedBytes);
            }
            finally
            {
                // Both byte buffers are cleared once the Base64 string exists, limiting how long
                // key material stays in managed arrays.
                CryptographicOperations.ZeroMemory(encryptedBytes);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    /// <summary>
    /// Reverses ProtectKey. Values without the prefix pass through as plaintext, so an unencrypted
    /// key in the file loads as it is and is encrypted on the next save.
    /// </summary>
    private static string UnprotectKey(string value)
    {
        if (!value.StartsWith("dpapi:", StringComparison.Ordinal))
        {
            return value;
        }

        byte[] encryptedBytes;
        try
        {
            // value[6..] drops the six-character "dpapi:" prefix before decoding.
            encryptedBytes = Convert.FromBase64String(value[6..]);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("An encrypted AI key in the vault is malformed.", exception);
        }

        byte[]? plainBytes = null;
        try
        {
            plainBytes = ProtectedData.Unprotect(
                encryptedBytes,
                VaultEntropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (CryptographicException exception)
        {
            // DPAPI with CurrentUser scope decrypts only for the Windows user that encrypted the
            // value, so a vault copied from another account fails here.
            throw new InvalidDataException(
                "An AI key in the vault cannot be decrypted for this Windows user.",
                exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encryptedBytes);
            if (plainBytes is not null)
            {
                CryptographicOperations.ZeroMemory(plainBytes);
            }
        }
    }

    /// <summary>
    /// Serializes to bytes, writes them to path plus ".tmp", flushes to disk, then replaces or
    /// moves that file onto path; for settings.json the temporary file is settings.json.tmp.
    /// </summary>
    private static void WriteJsonAtomically<T>(string path, T value)
    {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        string temporaryPath = path + ".tmp";

        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(data);
                stream.Flush(flushToDisk: true);
            }

            // File.Replace requires an existing destination, so the first write of a file uses
            // File.Move instead.
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
        finally
        {
            // The serialized bytes are cleared and any leftover temporary file is removed whether
            // or not the write succeeded; after a successful replace or move the temporary file no
            // longer exists.
            CryptographicOperations.ZeroMemory(data);

            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
