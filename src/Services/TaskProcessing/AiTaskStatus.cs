/*
 * Lifecycle states of an AI task, from queued to a final outcome.
 */
namespace ImageSystem.Services.TaskProcessing;

public enum AiTaskStatus
{
    Queued,
    Running,
    Succeeded,
    Failed,
    Cancelled
}
