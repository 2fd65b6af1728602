/*
 * Keeps AI work as AiTaskRecord entries in one list guarded by _gate. Each record is started on
 * the thread pool, where it waits for the single _slot, so at most one runs at a time. Enqueue
 * wraps the typed work to return object and awaits the record's completion source; RunAsync moves
 * the status from Queued through Running to Succeeded, Failed or Cancelled and completes that
 * source. While running, work can add child records through EnqueueFollowUp and ask the user
 * through the UserQuestionAsked event. The edit methods change the list under _gate and raise
 * Updated, after which GetTasks gives fresh snapshots.
 */
namespace ImageSystem.Services.TaskProcessing;

/// <summary>
/// Runs AI tasks one at a time, in the order queued, off the UI thread. Each task runs inside its
/// <see cref="AiTaskContext"/>, which can queue visible follow-up tasks and ask the user a question.
/// </summary>
public sealed class AiTaskQueueService : IBackgroundTaskSource, IDisposable
{
    /// <summary>
    /// Guards _tasks, _disposed and each record's status fields. Lock order is _gate, then a
    /// record's Messages, in both OnTaskUpdated and GetTasks.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<AiTaskRecord> _tasks = [];
    /// <summary>
    /// A count of one lets only one task's work run at a time; others wait in WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _slot = new(1, 1);
    /// <summary>
    /// Once set, Add throws, so both Enqueue and follow-ups are refused.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Raised from pool threads as well as the caller's thread, so UI handlers must marshal to
    /// their own thread.
    /// </summary>
    public event EventHandler? Updated;

    /// <summary>Raised when a running task asks the user a question; without a handler the AI decides.</summary>
    public event EventHandler<AiUserQuestionEventArgs>? UserQuestionAsked;

    public async Task<T> Enqueue<T>(
        string name,
        string engine,
        Func<AiTaskContext, Task<T>> work,
        CancellationToken cancellationToken = default,
        Func<AiTaskRetrySettings>? retrySettings = null,
        Func<AiTaskContext, Task<T>>? retryAction = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(work);
        // The name also serves as the purpose; only follow-ups get a separate purpose.
        var task = new AiTaskRecord
        {
            Name = name,
            Purpose = name,
            Engine = engine ?? string.Empty,
            Work = Box(work),
            RetrySettings = retrySettings,
            RetryWork = retryAction is null ? null : Box(retryAction),
            Completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously)
        };
        // Starts the task before the registration below exists, which is why the registration must
        // handle a task that has already ended.
        Add(task);
        if (cancellationToken.CanBeCanceled)
        {
            // A task that ended before its registration is stored cannot dispose it, so it is disposed here.
            var registration = cancellationToken.Register(() => Cancel(task.Id));
            bool ended;
            lock (_gate)
            {
                // RunAsync sets the final status under the same lock and reads CallerCancellation
                // only after that. So either the task has already ended and the registration is
                // disposed here, or it is stored in time for RunAsync to dispose it.
                ended = task.Status is not (AiTaskStatus.Queued or AiTaskStatus.Running);
                if (!ended) task.CallerCancellation = registration;
            }
            if (ended) registration.Dispose();
        }
        // A cancelled task surfaces as TaskCanceledException, and a failure rethrows the work's
        // exception. The cast unboxes the object result back to T.
        return (T)(await task.Completion.Task.ConfigureAwait(false))!;
    }

    public IReadOnlyList<BackgroundTaskSnapshot> GetTasks()
    {
        // Snapshots are built under _gate so that statuses and messages are read consistently.
        lock (_gate) return _tasks.Select(ToSnapshot).ToArray();
    }

    public bool Cancel(Guid id)
    {
        AiTaskRecord? task;
        lock (_gate)
        {
            task = Find(id);
            if (task is null || task.Status is not (AiTaskStatus.Queued or AiTaskStatus.Running)) return false;
        }
        // Cancelled outside _gate, so callbacks on the token run without the lock held. A waiting
        // task then leaves WaitAsync; a running one stops only if its work observes the token.
        task.Cancellation.Cancel();
        OnUpdated();
        return true;
    }

    public bool DeleteQueued(Guid id)
    {
        AiTaskRecord? task;
        lock (_gate)
        {
            task = Find(id);
            // Only tasks still waiting are removed. RunAsync later sees the Cancelled status and
            // returns without running the work.
            if (task is null || task.Status != AiTaskStatus.Queued) return false;
            _tasks.Remove(task);
            task.Status = AiTaskStatus.Cancelled;
        }
        task.Cancellation.Cancel();
        task.CallerCancellation.Dispose();
        task.Completion?.TrySetCanceled();
        OnUpdated();
        return true;
    }

    /// <summary>Queues a failed or cancelled task again, with the current retry settings and the retry action.</summary>
    public bool Retry(Guid id)
    {
        AiTaskRecord retry;
        lock (_gate)
        {
            var task = Find(id);
            if (task is null || task.Status is not (AiTaskStatus.Failed or AiTaskStatus.Cancelled)) return false;
            // The settings callback runs while _gate is held. Any value it leaves null keeps the
            // failed task's own engine, model or key.
            var settings = task.RetrySettings?.Invoke();
            retry = new AiTaskRecord
            {
                Name = task.Name,
                Purpose = task.Purpose,
                ParentTaskId = task.ParentTaskId,
                ParentTaskName = task.ParentTaskName,
                RootTaskId = task.RootTaskId,
                Depth = task.Depth,
                Engine = settings?.Engine ?? task.Engine,
                Model = settings?.Model ?? task.Model,
                KeyName = settings?.KeyName ?? task.KeyName,
                Work = task.RetryWork ?? task.Work,
                RetrySettings = task.RetrySettings,
                RetryWork = task.RetryWork
            };
            // The new record takes the old one's place in the list. The original Enqueue caller,
            // already completed with the failure, does not see the retry's result.
            _tasks[_tasks.IndexOf(task)] = retry;
        }
        Start(retry);
        return true;
    }

    public int RetryFailed()
    {
        Guid[] failed;
        lock (_gate) failed = _tasks.Where(task => task.Status == AiTaskStatus.Failed).Select(task => task.Id).ToArray();
        // Ids are collected under the lock first, because Retry takes _gate itself. The count
        // includes only tasks that Retry actually queued again.
        return failed.Count(Retry);
    }

    /// <summary>
    /// Cancelled tasks are removed along with succeeded ones; failed ones stay until RemoveFailed.
    /// </summary>
    public int RemoveFinished() => Remove(AiTaskStatus.Succeeded, AiTaskStatus.Cancelled);

    public int RemoveFailed() => Remove(AiTaskStatus.Failed);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Only cancels tokens; running work ends as Cancelled once it observes its token.
            foreach (var task in _tasks.Where(task => task.Status is AiTaskStatus.Queued or AiTaskStatus.Running))
                task.Cancellation.Cancel();
        }
    }

    /// <summary>
    /// Boxing to object lets tasks of different result types share one list and one completion
    /// type.
    /// </summary>
    private static Func<AiTaskContext, Task<object?>> Box<T>(Func<AiTaskContext, Task<T>> work)
        => async context => await work(context).ConfigureAwait(false);

    private void Add(AiTaskRecord task)
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AiTaskQueueService));
            _tasks.Add(task);
        }
        // Started after the lock is released, because Start raises Updated and handlers may call
        // back into the queue.
        Start(task);
    }

    private void Start(AiTaskRecord task)
    {
        OnUpdated();
        // Task.Run keeps the caller's thread, such as the UI, free of the work and of the wait for
        // the slot.
        _ = Task.Run(() => RunAsync(task));
    }

    private async Task RunAsync(AiTaskRecord task)
    {
        var token = task.Cancellation.Token;
        var acquired = false;
        object? result = null;
        Exception? failure = null;
        try
        {
            // If the token is cancelled while waiting, this throws, acquired stays false, and the
            // task ends as Cancelled without releasing a slot it never took.
            await _slot.WaitAsync(token).ConfigureAwait(false);
            acquired = true;
            lock (_gate)
            {
                // A record deleted while it waited returns here; the finally block still releases
                // the slot.
                if (task.Status != AiTaskStatus.Queued) return;
                task.Status = AiTaskStatus.Running;
                task.CurrentAction = "Running";
                task.StartedUtc = DateTimeOffset.UtcNow;
            }
            OnUpdated();
            var context = new AiTaskContext(task, AskUserAsync, EnqueueFollowUp, token, () => OnTaskUpdated(task));
            // Activate makes the context reachable during the work; the using ends that on
            // completion or on an exception.
            using (AiTaskContext.Activate(context))
                result = await task.Work!(context).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            if (acquired) _slot.Release();
        }

        // An OperationCanceledException from another source, such as an HTTP timeout, while this
        // task's token is not cancelled, counts as Failed.
        var cancelled = failure is OperationCanceledException && token.IsCancellationRequested;
        lock (_gate)
        {
            // A record that has already reached a final status is not finished a second time.
            if (task.Status is not (AiTaskStatus.Queued or AiTaskStatus.Running)) return;
            task.Status = failure is null ? AiTaskStatus.Succeeded : cancelled ? AiTaskStatus.Cancelled : AiTaskStatus.Failed;
            // The message is kept only for failures; cancellation leaves Error empty.
            task.Error = cancelled ? null : failure?.Message;
            task.CurrentAction = null;
            task.CompletedUtc = DateTimeOffset.UtcNow;
        }
        task.CallerCancellation.Dispose();
        // The ?. skips records that carry no completion source.
        if (failure is null) task.Completion?.TrySetResult(result);
        else if (cancelled) task.Completion?.TrySetCanceled();
        else task.Completion?.TrySetException(failure);
        OnUpdated();
    }

    private Guid EnqueueFollowUp(AiTaskRecord parent, string name, string purpose, Func<AiTaskContext, Task> work)
    {
        var child = new AiTaskRecord
        {
            Name = name,
            Purpose = purpose,
            ParentTaskId = parent.Id,
            ParentTaskName = parent.Name,
            RootTaskId = parent.RootTaskId ?? parent.Id,
            Depth = parent.Depth + 1,
            Engine = parent.Engine,
            Model = parent.Model,
            KeyName = parent.KeyName,
            Work = async context =>
            {
                // The work's result is dropped; a follow-up returns only its id, and nobody awaits
                // its completion.
                await work(context).ConfigureAwait(false);
                return null;
            },
            RetrySettings = parent.RetrySettings
        };
        Add(child);
        return child.Id;
    }

    private async Task<AiUserAnswer> AskUserAsync(AiUserQuestion question, CancellationToken cancellationToken)
    {
        // Copied to a local so an unsubscribe between the check and the call cannot leave a null
        // handler.
        var handler = UserQuestionAsked;
        if (handler is null) return new AiUserAnswer { LetAiDecide = true };
        var response = new TaskCompletionSource<AiUserAnswer?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler must complete response; a null answer means the AI decides.
        handler(this, new AiUserQuestionEventArgs(question, response));
        // Cancelling the task's token cancels the wait, so the await throws instead of hanging on
        // an unanswered question.
        using (cancellationToken.Register(() => response.TrySetCanceled()))
            return await response.Task.ConfigureAwait(false) ?? new AiUserAnswer { LetAiDecide = true };
    }

    private void OnTaskUpdated(AiTaskRecord task)
    {
        // The newest message's role becomes the current action, but only while the task runs; a
        // finished task keeps the null set by RunAsync.
        lock (_gate)
        lock (task.Messages)
            if (task.Status == AiTaskStatus.Running && task.Messages.Count > 0)
                task.CurrentAction = task.Messages[task.Messages.Count - 1].Role;
        OnUpdated();
    }

    private int Remove(params AiTaskStatus[] statuses)
    {
        int removed;
        // Removing entries does not cancel them; only records with the given final statuses match.
        lock (_gate) removed = _tasks.RemoveAll(task => statuses.Contains(task.Status));
        if (removed > 0) OnUpdated();
        return removed;
    }

    private AiTaskRecord? Find(Guid id) => _tasks.FirstOrDefault(task => task.Id == id);

    private void OnUpdated() => Updated?.Invoke(this, EventArgs.Empty);

    private static BackgroundTaskSnapshot ToSnapshot(AiTaskRecord task)
    {
        BackgroundTaskActivity[] activity;
        lock (task.Messages)
            activity = task.Messages.Select(message => new BackgroundTaskActivity(message.Timestamp, message.Role, message.Content)).ToArray();
        // Every status other than the four named here, Cancelled included, maps to Cancelled.
        var status = task.Status switch
        {
            AiTaskStatus.Queued => BackgroundTaskStatus.Waiting,
            AiTaskStatus.Running => BackgroundTaskStatus.Running,
            AiTaskStatus.Succeeded => BackgroundTaskStatus.Completed,
            AiTaskStatus.Failed => BackgroundTaskStatus.Failed,
            _ => BackgroundTaskStatus.Cancelled
        };
        // Engine "E" with no model gives "AI E"; with model "M" it gives "AI E / M".
        var category = string.IsNullOrEmpty(task.Model) ? "AI " + task.Engine : $"AI {task.Engine} / {task.Model}";
        return new BackgroundTaskSnapshot(task.Id, task.Name, task.Purpose, category, status, task.CreatedUtc,
            task.StartedUtc, task.CompletedUtc, task.CurrentAction, task.Error, task.ParentTaskName, activity);
    }
}
