using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using WindowPlacement = ImageSystem.Document.Common.WindowLayoutService.WindowPlacement;

namespace ImageSystem.Document.Common;

/// <summary>
/// Persists window placements (position, size, maximized state,
/// selected tab) for every named window across app restarts.
///
/// Cross-process visibility is NOT needed (each window is owned
/// by exactly one process). Concurrent saves race-protect via a
/// simple in-memory lock; the on-disk file is small enough that
/// we don't need atomic rename.
/// </summary>
internal static class WindowLayoutFile
{
    private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string FilePath = Path.Combine(AppData, "ImageSystem", "window_layout.json");
    private static readonly object _lock = new();

    /// <summary>
    /// Get a saved placement for the window with the given key.
    /// </summary>
    /// <param name="key">The saved key.</param>
    public static WindowPlacement? Get(string key)
    {
        // Each public method loads, changes and saves under this lock, so two callers in this
        // process never interleave their read-modify-write.
        lock (_lock)
        {
            Dictionary<string, WindowPlacement>? all = Load();
            return all.TryGetValue(key, out WindowPlacement? p) ? p : null;
        }
    }

    /// <summary>
    /// Update the placement under <paramref name="key"/>. Pass
    /// <paramref name="placement"/> as <c>null</c> to clear it.
    /// </summary>
    /// <param name="key">The saved key.</param>
    public static void Set(string key, WindowPlacement? placement)
    {
        lock (_lock)
        {
            Dictionary<string, WindowPlacement> all = Load();
            if (placement == null) all.Remove(key);
            else all[key] = placement;
            Save(all);
        }
    }

    /// <summary>
    /// Drop keys whose last segment ends with "#{windowId}".
    /// Reads, filters, writes back the file.
    /// </summary>
    /// <param name="windowId">The window id.</param>
    public static void ClearByWindowId(string windowId)
    {
        lock (_lock)
        {
            Dictionary<string, WindowPlacement> all = Load();
            string windowSuffix = "#" + windowId;
            List<string> drop = new();
            foreach (string key in all.Keys)
            {
                // Only the segment after the last '/' is tested. For windowId "7", "main/viewer#7"
                // is dropped, while "main/viewer#17" and "a#7/viewer" are kept.
                int slash = key.LastIndexOf('/');
                string tail = slash >= 0 ? key[(slash + 1)..] : key;
                if (tail.EndsWith(windowSuffix)) drop.Add(key);
            }
            foreach (string k in drop) all.Remove(k);
            // Skip the write when nothing matched.
            if (drop.Count > 0) Save(all);
        }
    }

    private static Dictionary<string, WindowPlacement> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new();
            string json = File.ReadAllText(FilePath);
            // A file holding the JSON literal null deserializes to null and is treated like a
            // missing file.
            return JsonSerializer.Deserialize(json, WindowLayoutJsonContext.Default.DictionaryStringWindowPlacement) ?? new();
        }
        catch (Exception ex)
        {
            // Rename the corrupt file aside so the next Save() doesn't
            // overwrite it — preserve the user's intent in case it's
            // recoverable, and give restore a visible signal.
            try
            {
                // The timestamp has one-second resolution. A second failure within the same second
                // finds the target name taken, so the move throws and the fallback branch below
                // logs instead.
                string bad = FilePath + ".bad." + DateTime.Now.ToString("yyyyMMddHHmmss");
                File.Move(FilePath, bad);
                Log.Warning(ex, "Window layout corrupt; renamed to {Path}", bad);
            }
            catch
            {
                // Move failed too — fall back to returning empty so the
                // caller can still render defaults rather than crash.
                Log.Warning(ex, "Failed to load {Path}; returning empty", FilePath);
            }
            // Either way the caller gets an empty map, so the next Set writes a file holding only
            // its own key.
            return new();
        }
    }

    private static void Save(Dictionary<string, WindowPlacement> all)
    {
        // Save never throws. A failure is logged, and the change lives only in the map that is
        // about to be discarded.
        try
        {
            string dir = Path.GetDirectoryName(FilePath)!;
            Directory.CreateDirectory(dir);
            string json = JsonSerializer.Serialize(all, WindowLayoutJsonContext.Default.DictionaryStringWindowPlacement);
            File.WriteAllText(FilePath, json);
        }
        catch (Exception ex) { Log.Warning(ex, "Failed to save {Path}", FilePath); }
    }
}

/// <summary>
/// Source-generated JSON context for WindowLayoutService (AOT compatibility).
/// </summary>
[JsonSerializable(typeof(Dictionary<string, WindowLayoutService.WindowPlacement>))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class WindowLayoutJsonContext : JsonSerializerContext;
