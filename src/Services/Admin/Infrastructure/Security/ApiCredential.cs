namespace ImageSystem.Services.Admin.Infrastructure.Security;

/// <summary>
/// Represents a provider credential.
/// </summary>
/// <param name="Id">The credential identifier.</param>
/// <param name="Provider">The provider name.</param>
/// <param name="Name">The human-readable credential label.</param>
/// <param name="TransIpLogin">The TransIP login.</param>
/// <param name="TransIpPrivateKey">The TransIP private key.</param>
/// <param name="TransIpAccessToken">A TransIP access token.</param>
public sealed record ApiCredential(
    Guid Id,
    string Provider,
    string Name,
    string? TransIpLogin,
    string? TransIpPrivateKey,
    string? TransIpAccessToken);
