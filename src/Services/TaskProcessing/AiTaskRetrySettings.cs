namespace ImageSystem.Services.TaskProcessing;

/// <summary>
/// Engine, model and key name, as produced by a task's RetrySettings delegate.
/// </summary>
public sealed record AiTaskRetrySettings(string Engine, string Model, string KeyName);
