/*
 * Collects Serilog events in memory as flat entries for display and copying. Emit turns each event
 * into an entry, lifting the "Action" property out and rendering the other properties as sorted
 * strings. It queues the entry under a lock and drops the oldest entries once an optional capacity
 * is passed. Readers get sorted snapshot arrays, and removal matches entries by object identity.
 * Updated is raised outside the lock after each add and after a removal that changed the queue.
 */
using Serilog.Core;
using Serilog.Events;

namespace ImageSystem.Services.Logging;

public sealed record ApplicationLogEntry(
    DateTimeOffset Timestamp,
    LogEventLevel Level,
    string Message,
    string? Exception,
    string? Action = null,
    IReadOnlyDictionary<string, string>? Properties = null)
{
    /// <summary>
    /// Builds a header line of local time and level, then the optional Action, the message, the
    /// properties sorted case-insensitively, and the exception text, all joined with the platform
    /// newline.
    /// </summary>
    public string ToClipboardText()
    {
        var lines = new List<string>
        {
            $"[{Timestamp.ToLocalTime():yyyy-MM-dd HH:mm:ss.fff zzz}] [{Level}]"
        };

        if (!string.IsNullOrWhiteSpace(Action))
        {
            lines.Add($"Action: {Action}");
        }

        lines.Add(Message);

        if (Properties is { Count: > 0 })
        {
            lines.Add("Properties:");
            lines.AddRange(Properties
                .OrderBy(property => property.Key, StringComparer.OrdinalIgnoreCase)
                .Select(property => property.Key + ": " + property.Value));
        }

        if (!string.IsNullOrWhiteSpace(Exception))
        {
            lines.Add("Exception:");
            lines.Add(Exception);
        }

        return string.Join(Environment.NewLine, lines);
    }
}

public sealed class ApplicationLogBuffer : ILogEventSink
{
    private readonly Queue<ApplicationLogEntry> _entries = new();
    private readonly object _sync = new();
    private readonly int? _capacity;

    public ApplicationLogBuffer(int? capacity = null)
    {
        // A null capacity passes this check and means the buffer has no limit.
        if (capacity is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be positive.");
        }

        _capacity = capacity;
    }

    public event EventHandler? Updated;

    public void Emit(LogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);

        string? action = logEvent.Properties.TryGetValue("Action", out var actionValue)
            ? RenderPropertyValue(actionValue)
            : null;
        // Case-insensitive sorting keeps property order stable, whatever order the event supplied.
        SortedDictionary<string, string> properties =
            new(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, propertyValue) in logEvent.Properties)
        {
            // The action is already held in its own field, so it is left out of the property list.
            if (key.Equals("Action", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            properties[key] = RenderPropertyValue(propertyValue);
        }

        var entry = new ApplicationLogEntry(
            logEvent.Timestamp,
            logEvent.Level,
            logEvent.RenderMessage(),
            logEvent.Exception?.ToString(),
            action,
            properties);

        lock (_sync)
        {
            _entries.Enqueue(entry);
            // Trims down to the limit; with capacity 3, queuing a fourth entry drops the oldest
            // one.
            while (_capacity is int capacity && _entries.Count > capacity)
            {
                _entries.Dequeue();
            }
        }

        // Subscribers run on the thread that logged the event, after the lock has been released.
        Updated?.Invoke(this, EventArgs.Empty);
    }

    private static string RenderPropertyValue(LogEventPropertyValue value)
        => value is ScalarValue { Value: string text }
            ? text
            : value.ToString();

    public IReadOnlyList<ApplicationLogEntry> GetNewestFirst()
    {
        lock (_sync)
        {
            // The ordering uses each event's timestamp, not the order it arrived; the array is a
            // copy made under the lock.
            return _entries.OrderByDescending(entry => entry.Timestamp).ToArray();
        }
    }

    /// <summary>
    /// Removes the supplied entry objects. Log notifications are raised only when something changed.
    /// </summary>
    public int Remove(IEnumerable<ApplicationLogEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        HashSet<ApplicationLogEntry> toRemove =
            new(entries, ReferenceEqualityComparer.Instance);

        if (toRemove.Count == 0)
        {
            return 0;
        }

        int removed;
        lock (_sync)
        {
            // Rebuilds the queue from the kept entries, which keeps their original order.
            ApplicationLogEntry[] retained = _entries.Where(entry => !toRemove.Contains(entry)).ToArray();
            removed = _entries.Count - retained.Length;
            _entries.Clear();
            foreach (ApplicationLogEntry entry in retained)
            {
                _entries.Enqueue(entry);
            }
        }

        if (removed > 0)
        {
            Updated?.Invoke(this, EventArgs.Empty);
        }

        return removed;
    }
}
