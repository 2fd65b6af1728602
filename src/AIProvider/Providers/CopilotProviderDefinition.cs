/*
 * Lists Copilot models only when the GitHub Copilot SDK reports a signed-in account. Otherwise it
 * returns an empty catalog entry with a sign-in message and never calls the models endpoint; every
 * other call goes through the base class unchanged.
 */
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Services;

namespace ImageSystem.AIProvider.Providers;

/// <summary>
/// GitHub Copilot: uses the account signed in through the GitHub Copilot CLI/SDK rather than a stored API key.
/// </summary>
public sealed class CopilotProviderDefinition()
    : OpenAiCompatibleProviderDefinition(AiProviderKey.Copilot, "Copilot", "https://api.githubcopilot.com")
{
    /// <summary>
    /// Creates a new SDK client on every call and asks it for the current authentication status.
    /// </summary>
    public static Task<GitHub.Copilot.SDK.GetAuthStatusResponse> GetAuthenticationStatusAsync(CancellationToken cancellationToken = default)
        => new GitHub.Copilot.SDK.CopilotClient().GetAuthStatusAsync(cancellationToken);

    public override async Task<AiProviderCatalogEntry> GetModelsAsync(HttpClient httpClient, IAiProviderSettings credentials, CancellationToken cancellationToken = default)
    {
        // The check comes first, so a signed-out account shows the message in the catalog instead
        // of a list of models.
        var status = await GetAuthenticationStatusAsync(cancellationToken).ConfigureAwait(false);
        return status.IsAuthenticated
            ? await base.GetModelsAsync(httpClient, credentials, cancellationToken).ConfigureAwait(false)
            : new AiProviderCatalogEntry(Key, [], "Not signed in to GitHub Copilot.");
    }
}
