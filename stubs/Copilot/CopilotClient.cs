// Stand-in for the GitHub Copilot SDK (namespace GitHub.Copilot.SDK), which no package registry serves here.
// It holds only the members ImageSystem calls and reports that no GitHub account is signed in.
namespace GitHub.Copilot.SDK;

public sealed class GetAuthStatusResponse
{
    public bool IsAuthenticated { get; init; }
    public string? Login { get; init; }
    public string? Host { get; init; }
}

public sealed class CopilotClient
{
    public Task<GetAuthStatusResponse> GetAuthStatusAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new GetAuthStatusResponse { IsAuthenticated = false, Host = "github.com" });
    }
}
