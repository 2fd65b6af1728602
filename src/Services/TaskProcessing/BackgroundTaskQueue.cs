/*
 * Queues work items and runs them on the thread pool behind a shared limit of four slots, keeping
 * each item's status and activity log in memory for observers. EnqueueAsync wraps the delegate in
 * a QueuedTask whose Deliver callback completes the caller's awaited task. Start then attaches a
 * linked cancellation source and hands off to RunAsync, which waits for a slot, runs the work and
 * records the outcome. Task state is read and written under one lock, and most changes raise
 * Updated after that lock is released. Cancel and Dispose act on the per-run source that Start
 * stores.
 */
namespace ImageSystem.Services.TaskProcessing;

/// <summary>
/// Observer surface: snapshots, removal, and cancel or retry by id, with Updated signalling
/// changes.
/// </summary>
public interface IBackgroundTaskSource
{
    event EventHandler Updated;
    IReadOnlyList<BackgroundTaskSnapshot> GetTasks();
    int RemoveFinished();
    int RemoveFailed();
    bool DeleteQueued(Guid id);
    bool Cancel(Guid id);
    bool Retry(Guid id);
    int RetryFailed();
}

public enum BackgroundTaskStatus
{
    Waiting,
    Running,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// Runs application work off the UI thread, a few tasks at a time, and keeps a snapshot of every task for the
/// Tasks document. The awaiting caller receives the work's result, or its original exception.
/// </summary>
public sealed class BackgroundTaskQueue : IBackgroundTaskSource, IDisposable
{
    /// <summary>
    /// Initial and maximum count of the slot semaphore; a fifth item waits in WaitAsync until a
    /// running one releases its slot.
    /// </summary>
    internal const int MaxConcurrentTasks = 4;

    /// <summary>
    /// Guards _tasks, _disposed and the mutable fields of every QueuedTask, including its activity
    /// log.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<QueuedTask> _tasks = [];
    private readonly SemaphoreSlim _slots = new(MaxConcurrentTasks, MaxConcurrentTasks);
    private bool _disposed;

    public BackgroundTaskQueue(int longRunningTaskPromptSeconds)
    {
        LongRunningTaskPromptSeconds = longRunningTaskPromptSeconds;
    }

    /// <summary>Seconds after which a running task offers the cancellation prompt.</summary>
    public int LongRunningTaskPromptSeconds { get; }

    /// <summary>
    /// Raised on whichever thread made the change, often a thread-pool thread, so UI handlers must
    /// marshal to their own thread.
    /// </summary>
    public event EventHandler? Updated;

    /// <summary>
    /// Adapts untyped work into the generic overload by returning null, so both forms share one
    /// path.
    /// </summary>
    public Task EnqueueAsync(
        string name,
        string purpose,
        Func<BackgroundTaskContext, Task> work,
        string source,
        string? path = null,
        CancellationToken cancellationToken = default)
        => EnqueueAsync<object?>(name, purpose, async context =>
        {
            await work(context).ConfigureAwait(false);
            return null;
        }, source, path, cancellationToken);

    public Task<T> EnqueueAsync<T>(
        string name,
        string purpose,
        Func<BackgroundTaskContext, Task<T>> work,
        string source,
        string? path = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
        // inline on the thread that calls Deliver inside RunAsync.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        T result = default!;
        var task = new QueuedTask(name, purpose, source, async context => result = await work(context).ConfigureAwait(false));
        // The TrySet calls ignore a second completion. The awaited task therefore reflects only
        // the first outcome, and a later Retry updates the snapshot but not the caller's task.
        task.Deliver = (exception, cancelled) =>
        {
            if (cancelled) completion.TrySetCanceled();
            else if (exception is not null) completion.TrySetException(exception);
            else completion.TrySetResult(result);
        };
        // The disposed check and the insertion share the lock, so no task is added once Dispose
        // has set the flag.
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(BackgroundTaskQueue));
            _tasks.Add(task);
            task.AddActivity("Queued", path ?? purpose);
        }
        // Runs outside the lock; Start takes the lock itself only to store the cancellation
        // source.
        Start(task, cancellationToken);
        return completion.Task;
    }

    public IReadOnlyList<BackgroundTaskSnapshot> GetTasks()
    {
        // Snapshots are built under the lock and copied into an array, so callers can enumerate
        // them while the queue keeps changing.
        lock (_gate) return _tasks.Select(task => task.ToSnapshot()).ToArray();
    }

    public bool Cancel(Guid id)
    {
        CancellationTokenSource? cancellation;
        lock (_gate)
        {
            var task = Find(id);
            // Only waiting or running tasks qualify. A waiting task is stopped through the token
            // that RunAsync passes to the slot wait.
            if (task is null || task.Status is not (BackgroundTaskStatus.Running or BackgroundTaskStatus.Waiting)) return false;
            task.AddActivity("Cancellation requested", task.Name);
            cancellation = task.Cancellation;
        }
        // The source is cancelled outside the lock because cancellation callbacks run
        // synchronously and would otherwise execute while the lock is held.
        Cancel(cancellation);
        OnUpdated();
        return true;
    }

    public bool DeleteQueued(Guid id)
    {
        QueuedTask? task;
        lock (_gate)
        {
            task = Find(id);
            // Only waiting tasks can be deleted. The item leaves the list at once, and the
            // caller's task completes as cancelled.
            if (task is null || task.Status != BackgroundTaskStatus.Waiting) return false;
            _tasks.Remove(task);
            task.Status = BackgroundTaskStatus.Cancelled;
        }
        task.Deliver(null, true);
        // Cancelling afterwards makes the pending RunAsync leave its slot wait. It then finds the
        // status final and neither records an outcome nor delivers again.
        Cancel(task.Cancellation);
        OnUpdated();
        return true;
    }

    public bool Retry(Guid id)
    {
        QueuedTask? task;
        lock (_gate)
        {
            task = Find(id);
            // Retry accepts failed or cancelled tasks still in the list, clears their error and
            // timings, and starts a new run.
            if (task is null || task.Status is not (BackgroundTaskStatus.Failed or BackgroundTaskStatus.Cancelled)) return false;
            task.Status = BackgroundTaskStatus.Waiting;
            task.Error = null;
            task.StartedUtc = null;
            task.CompletedUtc = null;
            task.AddActivity("Retry queued", task.Name);
        }
        // The original caller token is not kept, so a retry can only be stopped through this
        // queue's Cancel or Dispose.
        Start(task, CancellationToken.None);
        return true;
    }

    public int RetryFailed()
    {
        Guid[] failed;
        // Ids are gathered under the lock, and each Retry runs after it is released so its Updated
        // event fires without the lock held. The count includes only retries that succeed, so a
        // task retried meanwhile is skipped.
        lock (_gate) failed = _tasks.Where(task => task.Status == BackgroundTaskStatus.Failed).Select(task => task.Id).ToArray();
        return failed.Count(Retry);
    }

    /// <summary>
    /// Completed and cancelled tasks count as finished; failed ones stay for RetryFailed or
    /// RemoveFailed.
    /// </summary>
    public int RemoveFinished() => Remove(BackgroundTaskStatus.Completed, BackgroundTaskStatus.Cancelled);

    public int RemoveFailed() => Remove(BackgroundTaskStatus.Failed);

    /// <summary>
    /// Cancels waiting and running tasks and returns without waiting for them; a second call does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        QueuedTask[] pending;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            pending = _tasks.Where(task => task.Status is BackgroundTaskStatus.Waiting or BackgroundTaskStatus.Running).ToArray();
        }
        foreach (var task in pending) Cancel(task.Cancellation);
    }

    /// <summary>
    /// A null source is a no-op, and cancelling a source that RunAsync has already disposed throws
    /// the exception swallowed below.
    /// </summary>
    private static void Cancel(CancellationTokenSource? cancellation)
    {
        try
        {
            cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The task already finished.
        }
    }

    private void Start(QueuedTask task, CancellationToken cancellationToken)
    {
        // Linking lets either the caller's token or this queue's Cancel stop the run; each run,
        // including a retry, gets its own source.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_gate) task.Cancellation = cancellation;
        OnUpdated();
        // The returned task is discarded; callers learn the outcome through Deliver and the
        // snapshot instead.
        _ = Task.Run(() => RunAsync(task, cancellation));
    }

    private async Task RunAsync(QueuedTask task, CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        var acquired = false;
        Exception? failure = null;
        try
        {
            // The slot wait honours the token, so a task cancelled while queued throws here
            // without ever holding a slot, and acquired stays false.
            await _slots.WaitAsync(token).ConfigureAwait(false);
            acquired = true;
            lock (_gate)
            {
                // A task deleted while it waited is not started; returning here still runs the
                // finally block, which releases the slot.
                if (task.Status != BackgroundTaskStatus.Waiting) return;
                task.Status = BackgroundTaskStatus.Running;
                task.StartedUtc = DateTimeOffset.UtcNow;
                task.AddActivity("Started", task.Name);
            }
            OnUpdated();
            // Work runs outside the lock; the context carries the task id, the token and
            // ReportActivity for progress.
            await task.Work(new BackgroundTaskContext(task.Id, token, ReportActivity)).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            // Releases only a slot actually taken; releasing one more would exceed the maximum of
            // four and throw.
            if (acquired) _slots.Release();
        }

        // A run counts as cancelled only when an OperationCanceledException meets this run's
        // cancelled token. One raised for another reason, such as an inner timeout, is recorded as
        // Failed.
        var cancelled = failure is OperationCanceledException && token.IsCancellationRequested;
        lock (_gate)
        {
            // Clears the stored reference only while it is still this run's source and then
            // disposes it, so later Cancel calls see null.
            if (ReferenceEquals(task.Cancellation, cancellation)) task.Cancellation = null;
            cancellation.Dispose();
            // A task already in a final state, such as one deleted while queued, keeps its status
            // and gets no second Deliver.
            if (task.Status is not (BackgroundTaskStatus.Waiting or BackgroundTaskStatus.Running)) return;
            task.CompletedUtc = DateTimeOffset.UtcNow;
            task.CurrentAction = null;
            // No failure gives Completed. An OperationCanceledException with a cancelled token
            // gives Cancelled with a null Error. Any other exception gives Failed with its
            // Message.
            task.Status = failure is null ? BackgroundTaskStatus.Completed : cancelled ? BackgroundTaskStatus.Cancelled : BackgroundTaskStatus.Failed;
            task.Error = cancelled ? null : failure?.Message;
            // The log keeps the full exception text, while Error holds only its message.
            task.AddActivity(task.Status.ToString(), failure?.ToString() ?? task.Name);
        }
        // Deliver and Updated run after the lock is released, so continuations and handlers can
        // query the queue.
        task.Deliver(failure, cancelled);
        OnUpdated();
    }

    /// <summary>
    /// Called by work through the context. Ids not in the list, such as removed tasks, are ignored,
    /// and processedItem appends " (item)" to the logged action.
    /// </summary>
    private void ReportActivity(Guid id, string action, string details, bool processedItem)
    {
        lock (_gate)
        {
            var task = Find(id);
            if (task is null) return;
            task.CurrentAction = action;
            task.AddActivity(processedItem ? action + " (item)" : action, details);
        }
        OnUpdated();
    }

    private int Remove(params BackgroundTaskStatus[] statuses)
    {
        int removed;
        // Matches on status alone; tasks in any other state stay in the list.
        lock (_gate) removed = _tasks.RemoveAll(task => statuses.Contains(task.Status));
        if (removed > 0) OnUpdated();
        return removed;
    }

    /// <summary>
    /// Linear search over the list; callers hold _gate.
    /// </summary>
    private QueuedTask? Find(Guid id) => _tasks.FirstOrDefault(task => task.Id == id);

    private void OnUpdated() => Updated?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Per-task state whose mutable members are read and written under the queue's _gate; purpose
    /// and category are kept only for snapshots.
    /// </summary>
    private sealed class QueuedTask(string name, string purpose, string category, Func<BackgroundTaskContext, Task> work)
    {
        private readonly List<BackgroundTaskActivity> _activity = [];

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; } = name;
        public Func<BackgroundTaskContext, Task> Work { get; } = work;
        /// <summary>
        /// Does nothing until EnqueueAsync replaces it.
        /// </summary>
        public Action<Exception?, bool> Deliver { get; set; } = static (_, _) => { };
        public CancellationTokenSource? Cancellation { get; set; }
        public BackgroundTaskStatus Status { get; set; } = BackgroundTaskStatus.Waiting;
        public DateTimeOffset CreatedUtc { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? StartedUtc { get; set; }
        public DateTimeOffset? CompletedUtc { get; set; }
        public string? CurrentAction { get; set; }
        public string? Error { get; set; }

        public void AddActivity(string action, string details) => _activity.Add(new BackgroundTaskActivity(DateTimeOffset.UtcNow, action, details));

        /// <summary>
        /// The activity log is copied into an array, so a snapshot stays fixed while the log grows.
        /// </summary>
        public BackgroundTaskSnapshot ToSnapshot() => new(Id, Name, purpose, category, Status, CreatedUtc, StartedUtc, CompletedUtc,
            CurrentAction, Error, null, _activity.ToArray());
    }
}
