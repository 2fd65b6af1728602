/*
 * Answers the file browser's file-system questions: it lists a folder's entries, or a server
 * root's shares through Win32 network APIs, and supplies helpers for categories, icons, sizes,
 * unique names, drag data and Explorer. ReadEntries calls EnumerateDirectories, which tries
 * NetShareEnum first and falls back to EnumerateNetworkResourceShares when that fails.
 * IsServerRoot decides which of these paths a folder takes. Native buffers are released in finally
 * blocks, so they are freed even when reading them throws. The class keeps no state beyond its
 * fixed extension sets.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ImageSystem.Document.FileBrowser;

internal static class BrowserFileSystem
{
    /// <summary>
    /// Fills a buffer of ServerInfo101 records at level 101; the buffer must be released with
    /// NetApiBufferFree.
    /// </summary>
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetServerEnum(
        string? serverName,
        int level,
        out nint buffer,
        uint preferredMaximumLength,
        out uint entriesRead,
        out uint totalEntries,
        uint serverType,
        string? domain,
        ref nint resumeHandle);

    /// <summary>
    /// Fills a buffer of ShareInfo1 records at level 1; resumeHandle carries the position between
    /// calls that report more data.
    /// </summary>
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetShareEnum(
        string serverName,
        int level,
        out nint buffer,
        uint preferredMaximumLength,
        out uint entriesRead,
        out uint totalEntries,
        ref uint resumeHandle);

    [DllImport("Netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    /// <summary>
    /// WNetOpenEnum, WNetEnumResource and WNetCloseEnum form the fallback share listing: open a
    /// handle, read batches into a buffer the caller allocates, then close the handle.
    /// </summary>
    [DllImport("Mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetOpenEnum(
        uint scope,
        uint type,
        uint usage,
        ref NetworkResource resource,
        out nint enumeration);

    [DllImport("Mpr.dll")]
    private static extern int WNetEnumResource(
        nint enumeration,
        ref uint entryCount,
        nint buffer,
        ref uint bufferSize);

    [DllImport("Mpr.dll")]
    private static extern int WNetCloseEnum(nint enumeration);

    /// <summary>
    /// The extension sets compare case-insensitively and include the leading dot, matching what
    /// Path.GetExtension returns, so ".PNG" matches ".png".
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".ico", ".svg"
    };

    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".csv", ".json"
    };

    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".7z", ".rar", ".tar", ".gz", ".bz2"
    };

    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".js", ".mjs", ".ts", ".py", ".java", ".go", ".rs", ".cpp", ".h", ".ps1", ".sh", ".css", ".html", ".htm", ".sql", ".ini", ".yaml", ".yml", ".toml"
    };

    /// <summary>
    /// Checks Images, Documents, Archives and Code in that order and falls back to Other. A path
    /// with no extension yields an empty string, which no set holds. Only the last extension
    /// counts, so "backup.tar.gz" is an archive because of ".gz".
    /// </summary>
    public static BrowserFileCategory GetCategory(string path)
    {
        var extension = Path.GetExtension(path);

        return ImageExtensions.Contains(extension)
            ? BrowserFileCategory.Images
            : DocumentExtensions.Contains(extension)
                ? BrowserFileCategory.Documents
                : ArchiveExtensions.Contains(extension)
                    ? BrowserFileCategory.Archives
                    : CodeExtensions.Contains(extension)
                        ? BrowserFileCategory.Code
                        : BrowserFileCategory.Other;
    }

    /// <summary>
    /// Maps a category to its display label; any value outside the four named ones, Other included,
    /// gets "Other".
    /// </summary>
    public static string CategoryName(BrowserFileCategory category)
    {
        return category switch
        {
            BrowserFileCategory.Images => "Images",
            BrowserFileCategory.Documents => "Documents",
            BrowserFileCategory.Archives => "Archives",
            BrowserFileCategory.Code => "Code",
            _ => "Other"
        };
    }

    /// <summary>
    /// Returns directories first, then files, each group sorted by name ignoring case. A server
    /// root such as \\srv lists only its shares, with MinValue dates and only the Directory
    /// attribute. Ordinary folders skip reparse-point directories, and skip hidden or system items
    /// unless the flags allow them. Cancellation is checked before each item and surfaces as
    /// OperationCanceledException.
    /// </summary>
    public static BrowserFileEntry[] ReadEntries(
        string folder,
        bool includeHidden,
        bool includeSystem,
        CancellationToken cancellationToken)
    {
        var entries = new List<BrowserFileEntry>();
        var isServerRoot = IsServerRoot(folder);

        foreach (var directory in EnumerateDirectories(folder))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (isServerRoot)
            {
                // Shares whose name ends in '$' count as hidden and appear only when includeHidden
                // is set; includeSystem plays no part for shares.
                if (includeHidden || !IsHiddenServerShare(folder, directory))
                {
                    entries.Add(new BrowserFileEntry(
                        GetPathLeaf(directory),
                        directory,
                        true,
                        "Network share",
                        null,
                        DateTime.MinValue,
                        DateTime.MinValue,
                        FileAttributes.Directory));
                }

                continue;
            }

            var attributes = File.GetAttributes(directory);
            // Directories carrying the ReparsePoint attribute are dropped whatever the flags are.
            if ((attributes & FileAttributes.ReparsePoint) != 0 || !IsVisible(attributes, includeHidden, includeSystem))
            {
                continue;
            }

            var info = new DirectoryInfo(directory);
            entries.Add(new BrowserFileEntry(
                info.Name,
                directory,
                true,
                "Folder",
                null,
                info.LastWriteTime,
                info.CreationTime,
                attributes));
        }

        // A server root holds no files, so only ordinary folders are scanned for them.
        if (!isServerRoot)
        {
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var attributes = File.GetAttributes(file);
                if (!IsVisible(attributes, includeHidden, includeSystem))
                {
                    continue;
                }

                var info = new FileInfo(file);
                // Type holds the raw extension, such as ".png", or an empty string for a file
                // without one; Size is set only for files, and directories leave it null.
                entries.Add(new BrowserFileEntry(
                    info.Name,
                    file,
                    false,
                    info.Extension,
                    info.Length,
                    info.LastWriteTime,
                    info.CreationTime,
                    attributes));
            }
        }

        // Sort key 0 puts directories before files; within each group, names sort ordinally
        // ignoring case.
        return entries
            .OrderBy(item => item.IsDirectory ? 0 : 1)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// An item is shown only if every flag it carries is allowed. With includeHidden false and
    /// includeSystem true, a file marked Hidden and System is still dropped.
    /// </summary>
    public static bool IsVisible(FileAttributes attributes, bool includeHidden, bool includeSystem)
    {
        return (includeHidden || (attributes & FileAttributes.Hidden) == 0)
            && (includeSystem || (attributes & FileAttributes.System) == 0);
    }

    /// <summary>
    /// For ordinary paths this is a plain directory listing. For a server root it pages through
    /// NetShareEnum until the result is no longer ErrorMoreData. The collected names are used only
    /// if the final call succeeded; any other outcome discards them and tries the WNet enumeration
    /// instead.
    /// </summary>
    public static string[] EnumerateDirectories(string path)
    {
        if (!IsServerRoot(path))
        {
            return Directory.EnumerateDirectories(path).ToArray();
        }

        const int ErrorMoreData = 234;

        var directories = new List<string>();
        uint resumeHandle = 0;
        int result;

        do
        {
            // Reset on every page so the finally block frees only a buffer that the current call
            // returned.
            var buffer = IntPtr.Zero;

            try
            {
                // Level 1 matches the ShareInfo1 layout read below; resumeHandle keeps the paging
                // position across iterations.
                result = NetShareEnum(
                    path,
                    1,
                    out buffer,
                    0xFFFFFFFF,
                    out var entriesRead,
                    out _,
                    ref resumeHandle);

                if (result is 0 or ErrorMoreData)
                {
                    var structSize = Marshal.SizeOf<ShareInfo1>();
                    for (var index = 0; index < entriesRead; index++)
                    {
                        var current = Marshal.PtrToStructure<ShareInfo1>(
                            IntPtr.Add(buffer, index * structSize));
                        // Keeps only entries whose Type has a zero low byte; entries with any
                        // other Type, and unnamed entries, are skipped.
                        if (current.Name is not null && (current.Type & 0x000000FF) == 0)
                        {
                            // Yields paths like \\srv\share, because the server root is the base
                            // of the combine.
                            directories.Add(Path.Combine(path, current.Name));
                        }
                    }
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    _ = NetApiBufferFree(buffer);
                }
            }
        }
        while (result == ErrorMoreData);

        if (result == 0)
        {
            return directories.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // The first error code is kept so that, if the fallback also fails, the IOException
        // carries both messages.
        var netShareError = result;
        try
        {
            return EnumerateNetworkResourceShares(path);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new IOException(
                $"Could not list shares on {path}. NetShareEnum failed: {new System.ComponentModel.Win32Exception(netShareError).Message} Network resource enumeration failed: {exception.Message}",
                exception);
        }
    }

    /// <summary>
    /// Lists a server's shares through a WNet enumeration rooted at the server. Only disk entries
    /// displayed as shares are kept, and only when their remote name is exactly \\server\share. A
    /// failure to open or enumerate is thrown as Win32Exception, which EnumerateDirectories wraps
    /// in an IOException.
    /// </summary>
    private static string[] EnumerateNetworkResourceShares(string serverPath)
    {
        const uint ResourceGlobalNet = 2;
        const uint ResourceTypeDisk = 1;
        const uint ResourceDisplayTypeServer = 2;
        const uint ResourceDisplayTypeShare = 3;
        const uint ResourceUsageContainer = 2;
        const int ErrorMoreData = 234;
        const int ErrorNoMoreItems = 259;

        // A trailing backslash is removed so that "\\srv\" and "\\srv" both compare equal to the
        // server part rebuilt below.
        var normalizedServer = serverPath.TrimEnd('\\');
        // This unmanaged copy of the name backs RemoteName for the whole enumeration and is freed
        // only after the enumeration is closed.
        var serverNameBuffer = Marshal.StringToHGlobalUni(normalizedServer);
        var enumeration = IntPtr.Zero;
        var opened = false;
        try
        {
            var rootResource = new NetworkResource
            {
                Scope = ResourceGlobalNet,
                Type = ResourceTypeDisk,
                DisplayType = ResourceDisplayTypeServer,
                Usage = ResourceUsageContainer,
                RemoteName = serverNameBuffer
            };
            var result = WNetOpenEnum(
                ResourceGlobalNet,
                ResourceTypeDisk,
                0,
                ref rootResource,
                out enumeration);
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }

            // Set only after a successful open, so the finally block never closes a handle that
            // was not obtained.
            opened = true;
            var shares = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Starts at 16 KB and grows on ErrorMoreData. A fresh buffer is allocated on each pass
            // and freed in the finally below, including when the loop continues.
            uint bufferSize = 16 * 1024;
            while (true)
            {
                var buffer = Marshal.AllocHGlobal(checked((int)bufferSize));
                uint entryCount = 0xFFFFFFFF;
                var currentBufferSize = bufferSize;
                try
                {
                    result = WNetEnumResource(enumeration, ref entryCount, buffer, ref currentBufferSize);
                    if (result == ErrorMoreData)
                    {
                        // Grows to the larger of the size the call reported and double the current
                        // size: from 16 KB with a reported 20 KB, the next pass uses 32 KB. The
                        // checked context makes an overflow throw instead of wrapping.
                        bufferSize = Math.Max(currentBufferSize, checked(bufferSize * 2));
                        continue;
                    }

                    // ErrorNoMoreItems is the normal end of the enumeration.
                    if (result == ErrorNoMoreItems)
                    {
                        break;
                    }

                    if (result != 0)
                    {
                        throw new System.ComponentModel.Win32Exception(result);
                    }

                    var structSize = Marshal.SizeOf<NetworkResource>();
                    for (var index = 0; index < entryCount; index++)
                    {
                        var current = Marshal.PtrToStructure<NetworkResource>(IntPtr.Add(buffer, checked(index * structSize)));
                        if (current.Type != ResourceTypeDisk || current.DisplayType != ResourceDisplayTypeShare || current.RemoteName == 0)
                        {
                            continue;
                        }

                        var remoteName = Marshal.PtrToStringUni(current.RemoteName);
                        if (string.IsNullOrWhiteSpace(remoteName))
                        {
                            continue;
                        }

                        // For "\\srv\photos" the parts are ["srv","photos"]. Entries with a
                        // different number of parts, or from another server, are ignored, and the
                        // HashSet drops case-insensitive duplicates.
                        var parts = remoteName.Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 2 && string.Equals(@"\\" + parts[0], normalizedServer, StringComparison.OrdinalIgnoreCase))
                        {
                            shares.Add(Path.Combine(normalizedServer, parts[1]));
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            return shares.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        finally
        {
            if (opened)
            {
                var closeResult = WNetCloseEnum(enumeration);
                if (closeResult != 0)
                {
                    // A failing close is only logged, so it cannot replace the result or the
                    // exception already in flight.
                    Serilog.Log.Debug("WNetCloseEnum returned {Result} for {ServerPath}", closeResult, serverPath);
                }
            }

            Marshal.FreeHGlobal(serverNameBuffer);
        }
    }

    /// <summary>
    /// True for "\\srv" or "\\srv\", which leave one segment after trimming backslashes. False for
    /// "\\srv\share", and for drive paths like "C:\" that lack the leading double backslash.
    /// </summary>
    public static bool IsServerRoot(string path)
    {
        return path.StartsWith(@"\\", StringComparison.Ordinal)
            && path.Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Length == 1;
    }

    /// <summary>
    /// Applies only inside a server root: "\\srv\admin$" under "\\srv" is hidden, but a '$' folder
    /// under any other path is not.
    /// </summary>
    public static bool IsHiddenServerShare(string serverPath, string sharePath)
    {
        return IsServerRoot(serverPath) && GetPathLeaf(sharePath).EndsWith('$');
    }

    /// <summary>
    /// Pages through NetServerEnum at level 101 until no more data is reported, prefixing each name
    /// with "\\" so every result is a server root for IsServerRoot. Any other error is thrown as
    /// Win32Exception, and cancellation is checked before each page.
    /// </summary>
    public static string[] DiscoverNetworkServers(CancellationToken cancellationToken)
    {
        const int ErrorMoreData = 234;

        var servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var resumeHandle = IntPtr.Zero;
        int result;

        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var buffer = IntPtr.Zero;
            try
            {
                result = NetServerEnum(
                    null,
                    101,
                    out buffer,
                    0xFFFFFFFF,
                    out var entriesRead,
                    out _,
                    0xFFFFFFFF,
                    null,
                    ref resumeHandle);

                // Entries are read on ErrorMoreData as well as on success, and the loop then asks
                // for the next page.
                if (result is not 0 and not ErrorMoreData)
                {
                    throw new System.ComponentModel.Win32Exception(result);
                }

                var structSize = Marshal.SizeOf<ServerInfo101>();
                for (var index = 0; index < entriesRead; index++)
                {
                    var current = Marshal.PtrToStructure<ServerInfo101>(IntPtr.Add(buffer, index * structSize));
                    if (!string.IsNullOrWhiteSpace(current.Name))
                    {
                        servers.Add(@"\\" + current.Name);
                    }
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    _ = NetApiBufferFree(buffer);
                }
            }
        }
        while (result == ErrorMoreData);

        // Unlike the share lists, which sort ordinally, servers sort by the current culture
        // ignoring case.
        return servers.OrderBy(server => server, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Takes the last segment after trimming trailing separators: "\\srv\share\" gives "share", and
    /// "C:\" gives "C:" because no separator remains.
    /// </summary>
    public static string GetPathLeaf(string path)
    {
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var separator = trimmed.LastIndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        return separator < 0 ? trimmed : trimmed[(separator + 1)..];
    }

    /// <summary>
    /// Files get a clone of their associated shell icon, and the extracted original is disposed.
    /// Directories, and files whose icon read fails with one of the listed exception types, get a
    /// clone of the application icon. Each call returns a new Icon that the caller owns and
    /// disposes.
    /// </summary>
    public static Icon GetIcon(string path, bool directory)
    {
        if (!directory)
        {
            try
            {
                if (Icon.ExtractAssociatedIcon(path) is { } associatedIcon)
                {
                    using (associatedIcon) return (Icon)associatedIcon.Clone();
                }
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or ExternalException)
            {
                Serilog.Log.Debug(exception, "Unable to read the shell icon for {FilePath}", path);
            }
        }

        return (Icon)SystemIcons.Application.Clone();
    }

    /// <summary>
    /// Uses 1024-based units with culture formatting. In an English culture, null gives an empty
    /// string, 512 gives "512 B", 1536 gives "1.5 KB" and 5,242,880 gives "5.00 MB".
    /// </summary>
    public static string FormatSize(long? length)
    {
        if (length is not { } value)
        {
            return string.Empty;
        }

        return value switch
        {
            < 1024 => $"{value:N0} B",
            < 1024L * 1024 => $"{value / 1024d:N1} KB",
            < 1024L * 1024 * 1024 => $"{value / 1024d / 1024d:N2} MB",
            _ => $"{value / 1024d / 1024d / 1024d:N2} GB"
        };
    }

    /// <summary>
    /// Returns folder\fileName when neither a file nor a directory has that name; otherwise it
    /// counts up from 2. With "photo.png" and "photo (2).png" taken, the result is "photo (3).png".
    /// Only the last extension is kept separate, so "a.tar.gz" becomes "a.tar (2).gz".
    /// </summary>
    public static string GetNonCollidingPath(string folder, string fileName)
    {
        var candidate = Path.Combine(folder, fileName);
        if (!File.Exists(candidate) && !Directory.Exists(candidate))
        {
            return candidate;
        }

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var index = 2; ; index++)
        {
            candidate = Path.Combine(folder, $"{stem} ({index}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Paths are made absolute and deduplicated ignoring case before being stored as the FileDrop
    /// list; an empty list after that throws ArgumentException.
    /// </summary>
    public static DataObject CreateFileDropData(IEnumerable<string> paths)
    {
        var values = paths
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (values.Length == 0)
        {
            throw new ArgumentException("At least one file is required for drag and drop.", nameof(paths));
        }

        var data = new DataObject();
        data.SetData(DataFormats.FileDrop, values);
        return data;
    }

    /// <summary>
    /// A folder opens in its own Explorer window, while a file opens its parent folder with the
    /// file selected through /select. The path is quoted so spaces survive, and a path that is
    /// neither a file nor a folder throws FileNotFoundException.
    /// </summary>
    public static void OpenInExplorer(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        var isDirectory = Directory.Exists(fullPath);
        if (!isDirectory && !File.Exists(fullPath))
        {
            throw new FileNotFoundException("The selected file or folder no longer exists.", fullPath);
        }

        var arguments = isDirectory
            ? $"\"{fullPath}\""
            : $"/select,\"{fullPath}\"";
        _ = Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
    }

    /// <summary>
    /// Mirrors the native resource record. String fields stay raw pointers, so RemoteName is
    /// checked for zero and read with PtrToStringUni. The field order also sets the stride used to
    /// walk the buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetworkResource
    {
        public uint Scope;
        public uint Type;
        public uint DisplayType;
        public uint Usage;
        public nint LocalName;
        public nint RemoteName;
        public nint Comment;
        public nint Provider;
    }

    /// <summary>
    /// Field order must match the level-101 record; PtrToStructure copies Name and Comment out as
    /// managed strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServerInfo101
    {
        public uint PlatformId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Name;
        public uint VersionMajor;
        public uint VersionMinor;
        public uint Type;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Comment;
    }

    /// <summary>
    /// Level-1 share record; its marshalled size is the stride between entries in the NetShareEnum
    /// buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShareInfo1
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Name;
        public uint Type;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Remark;
    }
}
