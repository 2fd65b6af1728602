namespace ImageSystem.Document.FileBrowser;

/// <summary>Immutable view of one immediate file system child of the browsed folder.</summary>
/// <param name="Name">The item name without its path.</param>
/// <param name="Path">The complete file system path.</param>
/// <param name="IsDirectory">Whether this item is a folder.</param>
/// <param name="Type">The compact type description displayed in the Type column.</param>
/// <param name="Size">The file size in bytes, or no value for folders and unavailable files.</param>
/// <param name="Modified">The file modification time in the local clock convention.</param>
/// <param name="Created">The file creation time in the local clock convention.</param>
/// <param name="Attributes">The item's known Windows file attributes.</param>
public sealed record BrowserFileEntry(
    string Name,
    string Path,
    bool IsDirectory,
    string Type,
    long? Size,
    DateTime Modified,
    DateTime Created,
    FileAttributes Attributes)
{
    /// <summary>Gets the shared document-browser classification for files and library items.</summary>
    public BrowserFileCategory Category => IsDirectory
        ? BrowserFileCategory.None
        : BrowserFileSystem.GetCategory(Path);
}
