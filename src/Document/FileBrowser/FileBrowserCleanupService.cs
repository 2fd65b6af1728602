namespace ImageSystem.Document.FileBrowser;

/// <summary>Represents the outcome of a file cleanup.</summary>
/// <param name="DeletedCount">The number of deleted matching files.</param>
/// <param name="Failures">The matching files that Windows could not delete.</param>
public sealed record FileCleanupResult(
    int DeletedCount,
    IReadOnlyList<FileCleanupFailure> Failures);

/// <summary>Deletes matching files from one explicitly selected dataset folder.</summary>
public static class FileBrowserCleanupService
{
    /// <summary>Asynchronously deletes immediate-child files matching any enabled rule.</summary>
    /// <param name="folder">The selected folder whose immediate files should be examined.</param>
    /// <param name="rules">The ordered wildcard rules supplied by the user interface.</param>
    /// <param name="cancellationToken">Allows callers to cancel correctly before deletion.</param>
    /// <returns>The deletion count and any per-file failures.</returns>
    /// <exception cref="DirectoryNotFoundException">Thrown when <paramref name="folder"/> is absent.</exception>
    public static Task<FileCleanupResult> DeleteMatchingFilesAsync(
        string folder,
        IReadOnlyList<FileCleanupRule> rules,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(rules);

        // The existence check and the enumeration both use the absolute path, so a relative folder
        // resolves against the process's current directory.
        string fullFolder = Path.GetFullPath(folder);
        if (!Directory.Exists(fullFolder))
            throw new DirectoryNotFoundException("The folder does not exist: " + fullFolder);

        // With no enabled rules nothing matches, and the result is zero deletions with no
        // failures.
        FileCleanupRule[] enabledRules = rules.Where(rule => rule.Enabled).ToArray();
        // The work runs synchronously on the caller's thread and the returned task is already
        // complete. Cancellation is thrown from this call, not carried by the task.
        return Task.FromResult(DeleteMatchingFiles(fullFolder, enabledRules, cancellationToken));
    }

    private static FileCleanupResult DeleteMatchingFiles(
        string folder,
        IReadOnlyList<FileCleanupRule> rules,
        CancellationToken cancellationToken)
    {
        List<FileCleanupFailure> failures = [];
        int deletedCount = 0;

        // The listing is copied first so deletions cannot disturb an enumeration in progress. Only
        // immediate children are visited, never subfolders.
        foreach (string path in Directory.EnumerateFiles(folder).ToArray())
        {
            // Cancellation is checked once per file. Files already deleted stay deleted, and the
            // partial count is lost with the exception.
            cancellationToken.ThrowIfCancellationRequested();
            string name = Path.GetFileName(path);
            if (rules.Any(rule => FileSystemName.MatchesSimpleExpression(
                    rule.Pattern.AsSpan(), name.AsSpan(), ignoreCase: true)))
            {
                // Only IO, access and security errors become failures. Any other exception ends
                // the whole run, and earlier deletions stand.
                try
                {
                    File.Delete(path);
                    deletedCount++;
                }
                catch (Exception exception) when (exception is IOException or
                    UnauthorizedAccessException or System.Security.SecurityException)
                {
                    failures.Add(new FileCleanupFailure(path, exception));
                }
            }

            // Windows stores downloaded-file provenance in a separate stream whose name
            // appends ":Zone.Identifier" to the file's own name. Remove it when that name
            // matches a rule.
            string sidecarPath = path + ":Zone.Identifier";
            // The stream is matched by its own name, so a rule can select it without the file:
            // "*.Identifier" matches "a.jpg:Zone.Identifier" but not "a.jpg".
            if (rules.Any(rule => FileSystemName.MatchesSimpleExpression(
                    rule.Pattern.AsSpan(), (name + ":Zone.Identifier").AsSpan(), ignoreCase: true))
                && File.Exists(sidecarPath))
            {
                try
                {
                    File.Delete(sidecarPath);
                    // Each removed stream adds one to DeletedCount, just as a removed file does.
                    deletedCount++;
                }
                catch (Exception exception) when (exception is IOException or
                    UnauthorizedAccessException or System.Security.SecurityException)
                {
                    failures.Add(new FileCleanupFailure(sidecarPath, exception));
                }
            }
        }

        return new FileCleanupResult(deletedCount, failures);
    }
}
