using System.Windows.Forms;

namespace ImageSystem.Document.FileBrowser;

/// <summary>
/// 第一級フォルダビューアのUI差し替えポイント。
/// 提供元（お気に入りやサーバーフォルダ）が無い場合、該当機能は標準動作を維持する。
/// </summary>
public sealed record FolderBrowserDocumentOptions
{
    public required Action<string> OpenFile { get; init; }

    public required Action<string> OpenFolder { get; init; }

    public Action<Exception, string>? ExceptionReporter { get; init; }

    public Action<string>? SilentWarningReporter { get; init; }

    public Func<string, ContextMenuStrip>? FolderMenuFactory { get; init; }

    public Func<string, ContextMenuStrip>? FileMenuFactory { get; init; }

    public Action<string>? AddToFavorites { get; init; }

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
    /// ユーザーがフォルダ選択を変更したときに呼ばれる通知のみのフック。
    /// </summary>
    public Action<string>? FolderSelectionChanged { get; init; }

    public Func<CancellationToken, Task<IReadOnlyList<FileCleanupRule>>>? CleanupRulesProvider
    {
        get;
        init;
    }

    public Func<string, bool>? IsOpenableFile { get; init; }

    public Action<string>? TransformImage { get; init; }
}
