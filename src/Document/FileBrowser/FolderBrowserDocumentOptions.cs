using System.Windows.Forms;

namespace ImageSystem.Document.FileBrowser;

/// <summary>
/// The points where the host replaces parts of the folder browser's UI.
/// Where a provider (favorites or server folders) is missing, that feature keeps its standard behaviour.
/// </summary>
public sealed record FolderBrowserDocumentOptions
{
    /// <summary>
    /// This is required together with OpenFolder. Every other member may be left null.
    /// </summary>
    public required Action<string> OpenFile { get; init; }

    public required Action<string> OpenFolder { get; init; }

    public Action<Exception, string>? ExceptionReporter { get; init; }

    public Action<string>? SilentWarningReporter { get; init; }

    public Func<string, ContextMenuStrip>? FolderMenuFactory { get; init; }

    public Func<string, ContextMenuStrip>? FileMenuFactory { get; init; }

    public Action<string>? AddToFavorites { get; init; }

    /// <summary>
    /// The provider receives a cancellation token and returns the favorites as pairs of strings.
    /// </summary>
    public Func<CancellationToken, Task<IReadOnlyList<KeyValuePair<string, string>>>>? FavoritesProvider
    {
        get;
        init;
    }

    public Func<CancellationToken, Task<IReadOnlyList<string>>>? ServerProvider { get; init; }

    public Action? OpenFavoritesManager { get; init; }

    public Action? OpenServerSettings { get; init; }

    public string? InitialFolder { get; init; }

    /// <summary>
    /// A notification-only hook, called when the user changes the selected folder.
    /// </summary>
    public Action<string>? FolderSelectionChanged { get; init; }

    /// <summary>
    /// FileBrowserCleanupService skips rules whose Enabled is false, so a provider may return
    /// disabled rules unchanged.
    /// </summary>
    public Func<CancellationToken, Task<IReadOnlyList<FileCleanupRule>>>? CleanupRulesProvider
    {
        get;
        init;
    }

    public Func<string, bool>? IsOpenableFile { get; init; }

    public Action<string>? TransformImage { get; init; }
}
