namespace ImageSystem.Services.TaskProcessing;

/// <summary>
/// Gives a running background task cooperative cancellation and a callback for reporting its activity.
/// </summary>
public sealed class BackgroundTaskContext
{
    /// <summary>
    /// The last argument is true for a completed sub-item and false for the current action.
    /// </summary>
    private readonly Action<Guid, string, string, bool> reportActivity;

    /// <summary>
    /// Cancellation is cooperative: the task must check the token itself, since nothing here stops
    /// it.
    /// </summary>
    public BackgroundTaskContext(
        Guid taskId,
        CancellationToken cancellationToken,
        Action<Guid, string, string, bool> reportActivity)
    {
        this.reportActivity = reportActivity;
        TaskId = taskId;
        CancellationToken = cancellationToken;
    }

    public Guid TaskId { get; }

    public CancellationToken CancellationToken { get; }

    /// <summary>Reports the operation currently executing.</summary>
    public void ReportAction(string action, string details)
        => reportActivity(TaskId, action, details, false);

    /// <summary>
    /// Reports one completed sub-item of the current operation.
    /// </summary>
    public void ReportProcessedItem(string action, string itemDescription)
        => reportActivity(TaskId, action, itemDescription, true);
}
