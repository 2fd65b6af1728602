/*
 * Holds the state of one AI task. It records identity and parent links, status, the engine, model
 * and key in use, timings and messages. It also keeps the internal delegates, the completion
 * source and the cancellation used while the task runs.
 */
namespace ImageSystem.Services.TaskProcessing;

public sealed class AiTaskRecord
{
    /// <summary>
    /// Each record gets a fresh Guid unless one is supplied at initialization.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public string Purpose { get; init; } = string.Empty;
    public string CurrentAction { get; internal set; }
    public Guid? ParentTaskId { get; init; }
    public string ParentTaskName { get; init; }
    internal Guid? RootTaskId { get; init; }
    internal int Depth { get; init; }
    public AiTaskStatus Status { get; internal set; }
    public string Engine { get; internal set; } = string.Empty;
    public string Model { get; internal set; } = string.Empty;
    public string KeyName { get; internal set; } = string.Empty;
    public string Error { get; internal set; }
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedUtc { get; internal set; }
    public DateTimeOffset? CompletedUtc { get; internal set; }
    /// <summary>
    /// The list instance cannot be replaced, but messages can be added to it.
    /// </summary>
    public List<AiTaskMessage> Messages { get; } = [];
    internal Func<AiTaskContext, Task<object?>>? Work { get; init; }
    internal Func<AiTaskRetrySettings>? RetrySettings { get; init; }
    internal Func<AiTaskContext, Task<object?>>? RetryWork { get; init; }
    /// <summary>
    /// The result type is object?, matching the return type of Work and RetryWork.
    /// </summary>
    internal TaskCompletionSource<object?>? Completion { get; init; }
    /// <summary>
    /// Each record creates its own source, separate from any caller token; the caller's
    /// registration is kept in CallerCancellation.
    /// </summary>
    internal CancellationTokenSource Cancellation { get; } = new();
    internal CancellationTokenRegistration CallerCancellation { get; set; }
}
