/*
 * Checks that the cleanup service deletes only the files directly in the given folder whose names
 * match an enabled rule's wildcard pattern, that it reports files it cannot delete instead of
 * throwing, and that it throws for a missing folder. Each test instance creates its own uniquely
 * named temporary folder in a field initializer, and Dispose deletes that folder recursively, so
 * tests never see each other's files.
 */
using ImageSystem.Document.FileBrowser;

namespace ImageSystem.Tests;

public sealed class FileBrowserCleanupTests : IDisposable
{
    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens, which gives every instance
    /// a distinct folder name; CreateDirectory returns a DirectoryInfo, and its FullName is kept as
    /// the folder path.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cleanup-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Touch(string name)
    {
        string path = Path.Combine(_folder, name);
        // This creates the parent of nested names such as "sub/c.tmp". For a plain name the parent
        // is _folder itself, which already exists, so the call changes nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, name);
        return path;
    }

    [Fact]
    public async Task DeletesOnlyTheSelectedFolderFilesMatchingEnabledRules()
    {
        foreach (string name in new[] { "a.tmp", "B.TMP", "Thumbs.db", "keep.jpg", "notes.tmp.txt", Path.Combine("sub", "c.tmp") }) Touch(name);
        FileCleanupRule[] rules = [new("Temporary", "*.tmp"), new("Thumbnails", "thumbs.d?"), new("Images", "*.jpg", Enabled: false)];

        var result = await FileBrowserCleanupService.DeleteMatchingFilesAsync(_folder, rules);

        // Three files match. "*.tmp" matches a.tmp and B.TMP, so matching is expected to ignore
        // case, and "thumbs.d?" matches Thumbs.db. keep.jpg matches only the disabled rule,
        // notes.tmp.txt ends in .txt, and sub/c.tmp sits in a subfolder, which the service is
        // expected not to search.
        Assert.Equal(3, result.DeletedCount);
        Assert.Empty(result.Failures);
        // Names are sorted ordinally, so the expected array has a fixed order whatever order the
        // file system lists files in.
        Assert.Equal(new[] { "keep.jpg", "notes.tmp.txt" }, Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        Assert.True(File.Exists(Path.Combine(_folder, "sub", "c.tmp")));
    }

    private static int Run(string file, string arguments)
    {
        // Standard error is redirected so that messages from a tool that fails, such as chattr
        // without root rights, are not written to the test output. Only the exit code is used.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public async Task ReportsFilesThatCannotBeDeletedAndRefusesAMissingFolder()
    {
        string locked = Touch("locked.tmp");
        // An immutable file (as root), else a read-only folder.
        if (Run("chattr", $"+i \"{locked}\"") != 0) Run("chmod", $"555 \"{_folder}\"");
        // The finally block undoes both possible locks, because the folder must be writable again
        // for the missing-folder check and for Dispose. Whichever undo command had nothing to undo
        // just returns a nonzero code, and that code is ignored.
        try
        {
            var result = await FileBrowserCleanupService.DeleteMatchingFilesAsync(_folder, [new FileCleanupRule("Temporary", "*.tmp")]);

            Assert.Equal(0, result.DeletedCount);
            // locked.tmp is the only file the rule matches, so exactly one failure is expected,
            // and it must carry the file's full path.
            Assert.Equal(locked, Assert.Single(result.Failures).Path);
            Assert.True(File.Exists(locked));
        }
        finally
        {
            Run("chattr", $"-i \"{locked}\"");
            Run("chmod", $"755 \"{_folder}\"");
        }

        // A nonexistent folder is expected to raise DirectoryNotFoundException even when the rule
        // list is empty, rather than return an empty result.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => FileBrowserCleanupService.DeleteMatchingFilesAsync(Path.Combine(_folder, "missing"), []));
    }
}
