/*
 * Holds one queued AI task's record and lets the work running for it log messages, fix the
 * provider metadata, ask the user questions and queue follow-up tasks. Every message goes into the
 * record's message list under a lock on that list, and then the optional update callback fires.
 * Asking the user and queuing follow-ups are handed to delegates given to the constructor.
 * Activate makes a context the ambient Current for the running async flow, and disposing the
 * returned scope brings back the context that was current before.
 */
namespace ImageSystem.Services.TaskProcessing;

public sealed class AiTaskContext
{
    private readonly AiTaskRecord _task;
    private readonly Func<AiUserQuestion, CancellationToken, Task<AiUserAnswer>> _askUser;
    /// <summary>
    /// Arguments are the parent task record, the follow-up name, its purpose text and the work to
    /// run; the delegate returns the new task's id.
    /// </summary>
    private readonly Func<AiTaskRecord, string, string, Func<AiTaskContext, Task>, Guid> _enqueueFollowUp;
    /// <summary>
    /// Optional; it is invoked after every metadata change or added message.
    /// </summary>
    private readonly Action? _updated;
    /// <summary>
    /// AsyncLocal keeps the value with the current execution context, so concurrent task flows each
    /// see their own Current.
    /// </summary>
    private static readonly AsyncLocal<AiTaskContext?> ActiveContext = new();

    public AiTaskContext(
        AiTaskRecord task,
        Func<AiUserQuestion, CancellationToken, Task<AiUserAnswer>> askUser,
        Func<AiTaskRecord, string, string, Func<AiTaskContext, Task>, Guid> enqueueFollowUp,
        CancellationToken cancellationToken,
        Action? updated = null)
    {
        _task = task;
        _askUser = askUser;
        _enqueueFollowUp = enqueueFollowUp;
        _updated = updated;
        TaskId = _task.Id;
        CancellationToken = cancellationToken;
    }

    public static AiTaskContext? Current => ActiveContext.Value;

    public Guid TaskId { get; }
    public string Engine => _task.Engine;
    public string Model => _task.Model;
    public string KeyName => _task.KeyName;
    public CancellationToken CancellationToken { get; }

    /// <summary>
    /// The engine may differ from the scheduled one only in letter case, and that new casing is
    /// stored; model and key name are overwritten. A null keyName is stored as an empty string.
    /// </summary>
    public void SetProviderMetadata(string engine, string model, string keyName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(engine);
        ArgumentException.ThrowIfNullOrWhiteSpace(model);
        if (!string.Equals(_task.Engine, engine, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"AI task '{_task.Name}' was scheduled for engine '{_task.Engine}' but attempted to use '{engine}'.");
        }

        _task.Engine = engine;
        _task.Model = model;
        _task.KeyName = keyName ?? string.Empty;
        _updated?.Invoke();
    }

    /// <summary>
    /// Nests: the scope remembers the context that was current before this call and restores it on
    /// dispose, so scopes should be disposed in reverse order of activation.
    /// </summary>
    internal static IDisposable Activate(AiTaskContext context)
    {
        var previous = ActiveContext.Value;
        ActiveContext.Value = context;
        return new ContextScope(previous);
    }

    /// <summary>
    /// Skips the message when one with the same role and content, compared with case-sensitive ==,
    /// is already in the list.
    /// </summary>
    public void AddInteractionMessage(string role, string content)
    {
        lock (_task.Messages)
        {
            if (_task.Messages.Any(message => message.Role == role && message.Content == content))
                return;
        }

        AddMessage(role, content);
    }

    public Guid EnqueueFollowUp(string name, Func<AiTaskContext, Task> work)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(work);
        AddMessage("Plan", $"Queued follow-up AI task: {name}");
        // The name is also passed as the purpose text.
        return _enqueueFollowUp(_task, name, name, work);
    }

    public IReadOnlyList<Guid> QueuePlan(
        string objective,
        IReadOnlyList<AiTaskPlanStep> steps)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(objective);
        ArgumentNullException.ThrowIfNull(steps);
        // Allows 1 to 64 steps.
        if (steps.Count is 0 or > 64)
        {
            throw new ArgumentOutOfRangeException(
                nameof(steps),
                "A plan must contain between 1 and 64 queued steps.");
        }
        if (steps.Any(step => step is null
            || string.IsNullOrWhiteSpace(step.Name)
            || string.IsNullOrWhiteSpace(step.Purpose)
            || step.Work is null))
        {
            throw new ArgumentException(
                "Every plan step needs a name, purpose, and work handler.",
                nameof(steps));
        }
        // Names are trimmed and compared ignoring case, so "Resize" and " resize " count as one
        // name: the distinct count is 1 against 2 steps, and this throws.
        if (steps.Select(step => step.Name.Trim()).Distinct(
                StringComparer.OrdinalIgnoreCase).Count() != steps.Count)
        {
            throw new ArgumentException("Plan step names must be unique.", nameof(steps));
        }

        // Cancellation is checked before anything is logged or queued; inside the loop it is
        // checked again before each step, so a cancel partway through leaves the earlier steps
        // queued and writes no Progress message.
        CancellationToken.ThrowIfCancellationRequested();
        // For objective "Tidy" with steps A (purpose x) and B (purpose y), this logs "Objective:
        // Tidy", "1. A: x" and "2. B: y" on separate lines.
        AddMessage("Plan", $"Objective: {objective.Trim()}{Environment.NewLine}" +
            string.Join(Environment.NewLine, steps.Select((step, index) =>
                $"{index + 1}. {step.Name.Trim()}: {step.Purpose.Trim()}")));
        var ids = new List<Guid>(steps.Count);
        foreach (var step in steps)
        {
            CancellationToken.ThrowIfCancellationRequested();
            var id = _enqueueFollowUp(_task, step.Name.Trim(), step.Purpose.Trim(), step.Work);
            ids.Add(id);
        }
        AddMessage("Progress", $"Queued {ids.Count} planned follow-up task(s).");
        return ids;
    }

    public void ReportProgress(string update)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(update);
        AddMessage("Progress", update.Trim());
    }

    public void ReportDecisionSummary(string summary)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(summary);
        AddMessage("Plan", $"Decision summary: {summary.Trim()}");
    }

    public void ReportResult(string result)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(result);
        AddMessage("Result", result.Trim());
    }

    /// <summary>
    /// The callback runs outside the lock, so a handler that reads the messages does not block
    /// other writers while it runs.
    /// </summary>
    public void AddMessage(string role, string content)
    {
        lock (_task.Messages)
            _task.Messages.Add(new AiTaskMessage(DateTimeOffset.Now, role, content));
        _updated?.Invoke();
    }

    public Task<AiUserAnswer> AskUserAsync(
        AiUserQuestion question,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(question);
        if (string.IsNullOrWhiteSpace(question.Question))
            throw new ArgumentException("The AI question must contain text.", nameof(question));
        // The question is logged before the delegate runs, so it shows in the history even if the
        // answer never arrives or fails.
        AddMessage("AI question", question.Question);
        return _askUser(question, cancellationToken);
    }

    private sealed class ContextScope : IDisposable
    {
        private AiTaskContext? _previous;
        private int _disposed;

        public ContextScope(AiTaskContext? previous) => _previous = previous;

        public void Dispose()
        {
            // Only the first Dispose restores the previous context; later calls do nothing, even
            // when made from different threads at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            ActiveContext.Value = _previous;
            _previous = null;
        }
    }
}

public sealed record AiTaskMessage(DateTimeOffset Timestamp, string Role, string Content);
