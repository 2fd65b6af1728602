namespace ImageSystem.Services.TaskProcessing;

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
