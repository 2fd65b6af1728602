/*
 * Keeps autofill entries and named secrets in one encrypted file that holds a single serialized
 * JSON document. Every public operation takes a one-slot semaphore and reads and decrypts the
 * whole file, and any change rewrites the file completely. The semaphore keeps these
 * read-modify-write cycles from interleaving within one instance. Each write encrypts the JSON
 * with a fresh random AES-GCM key and nonce, wraps the key with Windows DPAPI for the current
 * user, and swaps the new file in through a temporary file. Buffers that held key material or
 * plaintext are zeroed in finally blocks.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ImageSystem.Services.Admin.Core.Contracts;
using ImageSystem.Services.Admin.Core.Models;

namespace ImageSystem.Services.Admin.Infrastructure.Security;

public sealed class DpapiAesVaultService : IVaultService
{
    /// <summary>
    /// An 8-byte format marker at the start of the file; reads reject any file that does not begin
    /// with it.
    /// </summary>
    private static readonly byte[] Magic = "KJVAULT1"u8.ToArray();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _vaultPath;
    private readonly SemaphoreSlim _gate;

    /// <summary>
    /// The whole vault is one instance of this type, serialized with web defaults, which use
    /// camelCase property names.
    /// </summary>
    private sealed class VaultDocument
    {
        public Dictionary<Guid, VaultAutofillEntry> Autofill { get; set; } = new();
        public Dictionary<string, string> Secrets { get; set; } = new(StringComparer.Ordinal);
    }

    public DpapiAesVaultService(string vaultPath)
    {
        _vaultPath = vaultPath;
        _gate = new SemaphoreSlim(1, 1);
    }

    public async Task<IReadOnlyList<VaultAutofillEntry>> GetAutofillEntriesAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // Sorts by category, then by label, ignoring case in both.
            return document.Autofill.Values.OrderBy(entry => entry.Category, StringComparer.OrdinalIgnoreCase).ThenBy(entry => entry.Label, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAutofillEntryAsync(VaultAutofillEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.Label);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.Category);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.Value);
        // A null domain hint passes, because null?.Length > 253 is false. The label, category and
        // value were already required to be non-blank.
        if (entry.Label.Length > 160 || entry.Category.Length > 120 || entry.TargetDomainHint?.Length > 253)
        { throw new ArgumentOutOfRangeException(nameof(entry), "Autofill labels, categories, or domain hints exceed their supported lengths."); }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // Upserts by Id: an existing entry with the same Id is replaced.
            document.Autofill[entry.Id] = entry;
            await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAutofillEntryAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // An unknown id causes no write, so a vault that does not exist yet is not created.
            if (document.Autofill.Remove(id)) { await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false); }
        }
        finally { _gate.Release(); }
    }

    public async Task<string?> GetSecretAsync(string name, CancellationToken cancellationToken = default)
    {
        ValidateSecretName(name);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // Returns null for an absent name, including when no vault file exists yet.
            return document.Secrets.GetValueOrDefault(name);
        }
        finally { _gate.Release(); }
    }

    public async Task SetSecretAsync(string name, string value, CancellationToken cancellationToken = default)
    {
        ValidateSecretName(name);
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            document.Secrets[name] = value;
            await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteSecretAsync(string name, CancellationToken cancellationToken = default)
    {
        ValidateSecretName(name);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            if (document.Secrets.Remove(name)) { await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false); }
        }
        finally { _gate.Release(); }
    }

    private async Task<VaultDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        // A missing file reads as an empty vault, so the first save creates the file.
        if (!File.Exists(_vaultPath)) { return new VaultDocument(); }

        byte[] file = await File.ReadAllBytesAsync(_vaultPath, cancellationToken).ConfigureAwait(false);
        byte[]? key = null;
        byte[]? plaintext = null;
        try
        {
            // The layout is marker (8 bytes), wrapped-key length (4 bytes, BitConverter byte
            // order), wrapped key, nonce (12), tag (16), then ciphertext. That gives a 40-byte
            // floor.
            if (file.Length < Magic.Length + 4 + 12 + 16 || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            { throw new InvalidDataException("The vault file is invalid or has an unsupported format."); }
            int keyLength = BitConverter.ToInt32(file, Magic.Length);
            int keyEnd = Magic.Length + 4 + keyLength;
            // For example, a 230-byte wrapped key gives keyEnd = 8 + 4 + 230 = 242. The nonce then
            // spans 242–253, the tag 254–269, and the ciphertext starts at 270. The check requires
            // at least one ciphertext byte.
            if (keyLength <= 0 || keyEnd + 12 + 16 >= file.Length) { throw new InvalidDataException("The vault file is truncated or invalid."); }
            // DPAPI with CurrentUser scope can only unwrap the key for the Windows user who wrote
            // it; otherwise it throws a CryptographicException.
            key = ProtectedData.Unprotect(file.AsSpan(Magic.Length + 4, keyLength).ToArray(), null, DataProtectionScope.CurrentUser);
            if (key.Length != 32) { throw new InvalidDataException("The vault encryption key has an invalid length."); }

            int ciphertextOffset = keyEnd + 12 + 16;
            plaintext = new byte[file.Length - ciphertextOffset];
            using var aes = new AesGcm(key, 16);
            // GCM verifies the tag while decrypting and throws if the nonce, tag or ciphertext was
            // altered, so altered data never reaches the JSON parser.
            aes.Decrypt(file.AsSpan(keyEnd, 12), file.AsSpan(ciphertextOffset), file.AsSpan(keyEnd + 12, 16), plaintext);
            return JsonSerializer.Deserialize<VaultDocument>(plaintext, JsonOptions) ?? throw new InvalidDataException("The vault contents could not be decoded.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(file);
            if (key is not null) { CryptographicOperations.ZeroMemory(key); }
            if (plaintext is not null) { CryptographicOperations.ZeroMemory(plaintext); }
        }
    }

    private async Task WriteDocumentAsync(VaultDocument document, CancellationToken cancellationToken)
    {
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        // A new key and nonce are created on every write, so no key is used with more than one
        // nonce.
        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] tag = new byte[16];
        byte[]? wrappedKey = null;
        byte[]? ciphertext = null;
        string? temporaryPath = null;
        try
        {
            wrappedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
            ciphertext = new byte[plaintext.Length];
            using var aes = new AesGcm(key, tag.Length);
            aes.Encrypt(nonce, plaintext, ciphertext, tag);

            // The output follows the layout ReadDocumentAsync expects. The stored length tells the
            // reader where the variable-size wrapped key ends.
            var output = new byte[Magic.Length + 4 + wrappedKey.Length + nonce.Length + tag.Length + ciphertext.Length];
            Magic.CopyTo(output, 0);
            BitConverter.GetBytes(wrappedKey.Length).CopyTo(output, Magic.Length);
            int offset = Magic.Length + 4;
            wrappedKey.CopyTo(output, offset);
            offset += wrappedKey.Length;
            nonce.CopyTo(output, offset);
            offset += nonce.Length;
            tag.CopyTo(output, offset);
            offset += tag.Length;
            ciphertext.CopyTo(output, offset);

            // Creates the parent folder if needed, which matters on the very first write.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_vaultPath))!);
            temporaryPath = _vaultPath + ".tmp";
            // The new bytes go to a sibling .tmp file first, so a failed or cancelled write leaves
            // the existing vault in place. Replace swaps the new file over an existing vault, and
            // Move places it when there is no vault yet.
            await File.WriteAllBytesAsync(temporaryPath, output, cancellationToken).ConfigureAwait(false);
            if (File.Exists(_vaultPath)) { File.Replace(temporaryPath, _vaultPath, null); }
            else { File.Move(temporaryPath, _vaultPath); }
            CryptographicOperations.ZeroMemory(output);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(tag);
            if (wrappedKey is not null) { CryptographicOperations.ZeroMemory(wrappedKey); }
            if (ciphertext is not null) { CryptographicOperations.ZeroMemory(ciphertext); }
            // Deletes a leftover temporary file if the write or the swap did not complete.
            if (temporaryPath is not null && File.Exists(temporaryPath)) { File.Delete(temporaryPath); }
        }
    }

    /// <summary>
    /// Secret names must be non-blank and at most 200 characters, and every secret operation checks
    /// this before taking the gate.
    /// </summary>
    private static void ValidateSecretName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (name.Length > 200) { throw new ArgumentOutOfRangeException(nameof(name)); }
    }
}
