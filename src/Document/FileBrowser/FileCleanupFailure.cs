using System;

namespace ImageSystem.Document.FileBrowser
{
    /// <summary>Records a file operation that could not be completed.</summary>
    public sealed record FileCleanupFailure(string Path, Exception Exception);
}
