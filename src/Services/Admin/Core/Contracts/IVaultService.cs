/*
 * Holds two kinds of stored data, each with get, save or set, and delete calls: autofill entries
 * addressed by Guid, and secret strings addressed by name.
 */
namespace ImageSystem.Services.Admin.Core.Contracts;

public interface IVaultService
{
    Task<IReadOnlyList<ImageSystem.Services.Admin.Core.Models.VaultAutofillEntry>> GetAutofillEntriesAsync(CancellationToken cancellationToken = default);
    Task SaveAutofillEntryAsync(ImageSystem.Services.Admin.Core.Models.VaultAutofillEntry entry, CancellationToken cancellationToken = default);
    Task DeleteAutofillEntryAsync(Guid id, CancellationToken cancellationToken = default);
    Task<string> GetSecretAsync(string name, CancellationToken cancellationToken = default);
    Task SetSecretAsync(string name, string value, CancellationToken cancellationToken = default);
    Task DeleteSecretAsync(string name, CancellationToken cancellationToken = default);
}
