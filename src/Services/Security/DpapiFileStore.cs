/*
 * Encrypts byte payloads with Windows DPAPI under the current user's scope and keeps them in
 * files. Write encrypts, writes to a sibling ".tmp" file, then replaces or moves it into place.
 * Read decrypts and passes the plaintext to a callback. Both methods zero every buffer they handle
 * once they are done.
 */
using System.Security.Cryptography;

namespace ImageSystem.Services.Security;

/// <summary>Current-user DPAPI storage for small local secret documents.</summary>
public static class DpapiFileStore
{
    public static T Read<T>(string path, Func<byte[], T> deserialize)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(deserialize);

        byte[] encrypted = File.ReadAllBytes(path);
        byte[]? plaintext = null;
        try
        {
            plaintext = ProtectedData.Unprotect(
                encrypted,
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
            // The plaintext is zeroed right after this returns, so deserialize must copy out
            // anything it keeps rather than hold on to the array.
            return deserialize(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encrypted);
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    public static void Write(string path, byte[] plaintext)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(plaintext);

        byte[] encrypted;
        try
        {
            encrypted = ProtectedData.Protect(
                plaintext,
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
        }
        finally
        {
            // The caller's plaintext array is wiped even when encryption fails, so callers cannot
            // reuse it after calling Write.
            CryptographicOperations.ZeroMemory(plaintext);
        }

        string? temporaryPath = null;

        try
        {
            string fullPath = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // The temporary name is built from the path as given, next to the target.
            temporaryPath = path + ".tmp";
            File.WriteAllBytes(temporaryPath, encrypted);

            if (File.Exists(path))
            {
                // Replacing an existing file swaps in the new content in one step, so no
                // half-written target is left.
                File.Replace(temporaryPath, path, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encrypted);
            // Removes a leftover temporary file if the write or the move failed.
            if (temporaryPath is not null && File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
