/*
 * Tests the admin SQLite store and the DPAPI-wrapped vault against files in a temporary folder
 * that each test instance creates and deletes. The analysis test saves through one
 * AdminDataService and reads through another on the same file, so the order and timestamps must
 * survive a round trip. The vault tests reopen DpapiAesVaultService on one path, then splice a
 * different wrapped key into its byte layout to check that the payload no longer decrypts.
 */
using System.Security.Cryptography;
using ImageSystem.Services.Admin.Core.Models;
using ImageSystem.Services.Admin.Infrastructure.Security;
using ImageSystem.Services.Admin.Infrastructure.Storage;

namespace ImageSystem.Tests;

public sealed class AdminServicesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every [Fact], so both vault tests can use vault.bin without
    /// sharing a file.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "admin-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task AnalysisHistoryIsSavedToTheAdminDatabaseAndListedNewestFirst()
    {
        var service = new AdminDataService(new AdminDbContextFactory(Path.Combine(_folder, "admin.db")));
        var now = DateTimeOffset.UtcNow;
        await service.SaveAnalysisAsync(new AiAnalysisHistory { SourceModule = "DNS", Title = "Older", Markdown = "# a", CreatedUtc = now.AddHours(-1) });
        await service.SaveAnalysisAsync(new AiAnalysisHistory { SourceModule = "DNS", Title = "Newer", Markdown = "# b", CreatedUtc = now });

        var history = await new AdminDataService(new AdminDbContextFactory(Path.Combine(_folder, "admin.db"))).GetAnalysisHistoryAsync();

        Assert.Equal(new[] { "Newer", "Older" }, history.Select(report => report.Title));
        // Compares whole milliseconds (10,000 ticks each), which allows the store to drop finer
        // precision; for example, ticks 12,345,678 and 12,340,000 both give 1,234.
        Assert.Equal(now.AddHours(-1).UtcTicks / 10000, history[1].CreatedUtc.UtcTicks / 10000);

        // A first use that fails (its folder cannot be made yet) leaves the schema to the next use.
        var blocked = Path.Combine(_folder, "later");
        // A plain file named "later" blocks that folder path, so creating admin.db beneath it
        // fails with an IOException.
        File.WriteAllText(blocked, string.Empty);
        var later = new AdminDataService(new AdminDbContextFactory(Path.Combine(blocked, "admin.db")));
        await Assert.ThrowsAnyAsync<IOException>(() => later.GetAnalysisHistoryAsync());
        File.Delete(blocked);
        // With the blocker gone, this same instance must now create the schema, so the failed
        // first use cannot have left it marked as ready.
        await later.SaveAnalysisAsync(new AiAnalysisHistory { SourceModule = "DNS", Title = "After", Markdown = "# c" });
        Assert.Equal("After", Assert.Single(await later.GetAnalysisHistoryAsync()).Title);
    }

    [Fact]
    public async Task AnalysisWithoutTitleOrMarkdownIsRefused()
    {
        using var factory = new AdminDbContextFactory();
        var service = new AdminDataService(factory);
        // A whitespace title and a missing Markdown are both refused, and the single row listed
        // afterwards shows that neither was stored.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => service.SaveAnalysisAsync(new AiAnalysisHistory { SourceModule = "DNS", Title = " ", Markdown = "x" }));
        await Assert.ThrowsAnyAsync<ArgumentException>(() => service.SaveAnalysisAsync(new AiAnalysisHistory { SourceModule = "DNS", Title = "t" }));
        await service.SaveAnalysisAsync(new AiAnalysisHistory { SourceModule = "DNS", Title = "t", Markdown = "x" });
        Assert.Equal("t", Assert.Single(await service.GetAnalysisHistoryAsync()).Title);
    }

    [Fact]
    public async Task VaultKeepsAutofillEntriesAndSecretsEncrypted()
    {
        string path = Path.Combine(_folder, "vault.bin");
        var entry = new VaultAutofillEntry { Label = "Login", Category = "Web", Value = "s3cret-value", TargetDomainHint = "example.org" };
        await new DpapiAesVaultService(path).SaveAutofillEntryAsync(entry);
        await new DpapiAesVaultService(path).SetSecretAsync("TransIP", "private-key");

        var vault = new DpapiAesVaultService(path);
        var saved = Assert.Single(await vault.GetAutofillEntriesAsync());
        Assert.Equal((entry.Id, "s3cret-value", "example.org"), (saved.Id, saved.Value, saved.TargetDomainHint));
        Assert.Equal("private-key", await vault.GetSecretAsync("TransIP"));
        Assert.DoesNotContain("s3cret-value", File.ReadAllText(path));
        await vault.DeleteAutofillEntryAsync(entry.Id);
        Assert.Empty(await vault.GetAutofillEntriesAsync());
    }

    [Fact]
    public async Task VaultRefusesInvalidEntriesAndAWrongKey()
    {
        string path = Path.Combine(_folder, "vault.bin");
        var vault = new DpapiAesVaultService(path);
        // A 161-character label must be out of range, which caps labels at 160 characters at most.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => vault.SaveAutofillEntryAsync(new VaultAutofillEntry { Label = new string('x', 161), Category = "Web", Value = "v" }));
        await Assert.ThrowsAnyAsync<ArgumentException>(() => vault.SaveAutofillEntryAsync(new VaultAutofillEntry { Label = "Login", Category = "Web", Value = "" }));
        await vault.SetSecretAsync("name", "value");

        // Replace the wrapped AES key with another valid wrapped key.
        byte[] file = File.ReadAllBytes(path);
        // Reads the file as 8 header bytes, a 4-byte key length at offset 8, and then the wrapped
        // key; for example, a 230-byte key puts the payload at 12 + 230 = 242.
        int keyLength = BitConverter.ToInt32(file, 8);
        byte[] otherKey = ProtectedData.Protect(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray(), null, DataProtectionScope.CurrentUser);
        // Keeps the header and payload but wraps a different 32-byte key (two GUIDs), so
        // unwrapping still succeeds and only decrypting the payload can fail.
        File.WriteAllBytes(path, file.Take(8).Concat(BitConverter.GetBytes(otherKey.Length)).Concat(otherKey).Concat(file.Skip(12 + keyLength)).ToArray());

        // This passes only if the existing instance reads the file again on this call instead of
        // reusing the key it had before.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => vault.GetSecretAsync("name"));
    }
}
