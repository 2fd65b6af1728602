/*
 * Event data pairing a question with a completion source that a handler can complete with an
 * answer or null.
 */
namespace ImageSystem.Services.TaskProcessing;

public sealed class AiUserQuestionEventArgs(
    AiUserQuestion question,
    TaskCompletionSource<AiUserAnswer?> response) : EventArgs
{
    public AiUserQuestion Question { get; } = question;
    public TaskCompletionSource<AiUserAnswer?> Response { get; } = response;
}
