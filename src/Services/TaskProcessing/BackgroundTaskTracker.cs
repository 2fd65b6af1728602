/*
 * Immutable records describing background tasks: timestamped activity entries, and point-in-time
 * snapshots of a task's identity, status, timing, error and activity history.
 */
using System.Runtime.CompilerServices;

namespace ImageSystem.Services.TaskProcessing;

// ── Background task tracking infrastructure ──────────
public sealed record BackgroundTaskActivity(DateTimeOffset Timestamp, string Action, string Details);
/// <summary>
/// Start, completion, current action, error and parent name are nullable, so a snapshot may leave
/// them unset.
/// </summary>
public sealed record BackgroundTaskSnapshot(
    Guid Id, string Name, string Purpose, string Category, BackgroundTaskStatus Status,
    DateTimeOffset CreatedUtc, DateTimeOffset? StartedUtc, DateTimeOffset? CompletedUtc,
    string? CurrentAction, string? Error, string? ParentTaskName, IReadOnlyList<BackgroundTaskActivity> Activity);
