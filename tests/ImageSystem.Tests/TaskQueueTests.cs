/*
 * Runs work through the background and AI task queues and checks what each queue records about it.
 * Each test enqueues work and then waits, either on the returned task or with TestUiThread.Until
 * for tasks it does not await. It then reads the queue's snapshots by task name through Single and
 * checks status, error, activity and parent details. The tests cover results and exceptions
 * reaching the caller, cancelling a running task, deleting a waiting one, asking the user from
 * inside AI work, follow-up plans, and retries.
 */
using ImageSystem.Services.TaskProcessing;

namespace ImageSystem.Tests;

public class TaskQueueTests
{
    /// <summary>
    /// LINQ Single throws when no task or more than one task has the name, so every test gives each
    /// of its tasks a distinct name.
    /// </summary>
    private static BackgroundTaskSnapshot Single(IBackgroundTaskSource source, string name)
        => source.GetTasks().Single(task => task.Name == name);

    [Fact]
    public async Task ResultAndOriginalExceptionReachTheCaller()
    {
        using var queue = new BackgroundTaskQueue(30);
        // The queue hands back the value the work returns, so awaiting the enqueue gives 42 here.
        var result = await queue.EnqueueAsync("Add", "Add two numbers.", context =>
        {
            context.ReportAction("Adding", "2 + 40");
            return Task.FromResult(42);
        }, "Tests");
        // The caller sees the exception type the work threw, and the queue still records the task
        // as failed instead of losing it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => queue.EnqueueAsync("Fail", "Fail.", _ => throw new InvalidOperationException("boom"), "Tests"));

        Assert.Equal(42, result);
        var added = Single(queue, "Add");
        Assert.Equal(BackgroundTaskStatus.Completed, added.Status);
        Assert.Equal("Tests", added.Category);
        // Whatever the work passes to ReportAction is kept in the snapshot's Activity list as an
        // action and details pair.
        Assert.Contains(added.Activity, activity => activity.Action == "Adding" && activity.Details == "2 + 40");
        var failed = Single(queue, "Fail");
        Assert.Equal(BackgroundTaskStatus.Failed, failed.Status);
        Assert.Equal("boom", failed.Error);

        // A timeout inside the work is a failure, not a cancellation, in both queues.
        using var aiQueue = new AiTaskQueueService();
        var timeout = new TaskCanceledException("The request timed out.");
        // Assert.Same requires the very instance thrown by the work, not a wrapper or a new
        // cancellation exception.
        Assert.Same(timeout, await Assert.ThrowsAsync<TaskCanceledException>(() => queue.EnqueueAsync<int>("Time out", "Time out.", _ => throw timeout, "Tests")));
        Assert.Same(timeout, await Assert.ThrowsAsync<TaskCanceledException>(() => aiQueue.Enqueue<int>("Time out", "OpenAI", _ => throw timeout)));
        Assert.All(new[] { Single(queue, "Time out"), Single(aiQueue, "Time out") },
            task => Assert.Equal((BackgroundTaskStatus.Failed, "The request timed out."), (task.Status, task.Error)));
    }

    [Fact]
    public async Task CancelStopsARunningTask()
    {
        using var queue = new BackgroundTaskQueue(30);
        var running = queue.EnqueueAsync("Wait", "Wait forever.", context => Task.Delay(Timeout.Infinite, context.CancellationToken), "Tests");
        // The test waits until the task reports Running, so Cancel acts on running work and not on
        // a queued entry.
        TestUiThread.Until(() => Single(queue, "Wait").Status == BackgroundTaskStatus.Running);

        Assert.True(queue.Cancel(Single(queue, "Wait").Id));
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException, which a cancelled
        // Task.Delay raises.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        Assert.Equal(BackgroundTaskStatus.Cancelled, Single(queue, "Wait").Status);
        // A cancelled task counts as finished, so RemoveFinished removes it and returns 1.
        Assert.Equal(1, queue.RemoveFinished());
        Assert.Empty(queue.GetTasks());
    }

    [Fact]
    public async Task DeleteQueuedRemovesAWaitingTaskWithoutRunningIt()
    {
        using var queue = new BackgroundTaskQueue(30);
        var release = new TaskCompletionSource<bool>();
        // Each blocker awaits release.Task, so together they take every concurrent slot until the
        // test releases them.
        var blockers = Enumerable.Range(0, BackgroundTaskQueue.MaxConcurrentTasks)
            .Select(index => queue.EnqueueAsync("Block " + index, "Block.", _ => release.Task, "Tests")).ToArray();
        TestUiThread.Until(() => queue.GetTasks().Count(task => task.Status == BackgroundTaskStatus.Running) == BackgroundTaskQueue.MaxConcurrentTasks);
        var ran = false;
        // With every slot taken, this task must stay Waiting, which lets DeleteQueued act before
        // it could start.
        var waiting = queue.EnqueueAsync("Queued", "Never runs.", _ => { ran = true; return Task.CompletedTask; }, "Tests");
        Assert.Equal(BackgroundTaskStatus.Waiting, Single(queue, "Queued").Status);

        Assert.True(queue.DeleteQueued(Single(queue, "Queued").Id));
        // Deleting a waiting task cancels the caller's await instead of leaving it pending.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        // The blockers are released only after the delete, so a free slot can never pick up the
        // deleted task.
        release.SetResult(true);
        await Task.WhenAll(blockers);
        Assert.False(ran);
        Assert.DoesNotContain(queue.GetTasks(), task => task.Name == "Queued");
    }

    [Fact]
    public async Task AiTaskRunsInsideItsContextAndAsksTheUser()
    {
        using var queue = new AiTaskQueueService();
        // The handler answers at once by completing the Response task that AskUserAsync awaits.
        queue.UserQuestionAsked += (_, args) => args.Response.SetResult(new AiUserAnswer { Values = { ["Answer"] = "blue" } });
        var (current, answer) = await queue.Enqueue("Ask", "OpenAI", async context =>
        {
            var reply = await context.AskUserAsync(new AiUserQuestion { Question = "Colour?" });
            // Inside the work, AiTaskContext.Current refers to the same context object the work
            // was given.
            return (AiTaskContext.Current == context, reply.Values["Answer"]);
        });

        Assert.True(current);
        Assert.Equal("blue", answer);
        var task = Single(queue, "Ask");
        Assert.Equal(BackgroundTaskStatus.Completed, task.Status);
        // Each question put to the user is also written into the task's activity as an AI
        // question.
        Assert.Contains(task.Activity, activity => activity.Action == "AI question" && activity.Details == "Colour?");
    }

    [Fact]
    public async Task AiFollowUpInheritsEngineAndParent()
    {
        using var queue = new AiTaskQueueService();
        string? childEngine = null;
        await queue.Enqueue("Plan", "OpenAI", context =>
        {
            // The metadata is set before QueuePlan so that the planned child can read engine,
            // model and key name from its own context.
            context.SetProviderMetadata("OpenAI", "gpt-test", "main");
            context.QueuePlan("Repair", [new AiTaskPlanStep("Repair one", "Repair one item.", child =>
            {
                childEngine = $"{child.Engine}/{child.Model}/{child.KeyName}";
                return Task.CompletedTask;
            })]);
            return Task.FromResult(true);
        });

        // The enqueue does not await the planned step, so the test waits for it to complete before
        // reading childEngine.
        TestUiThread.Until(() => Single(queue, "Repair one").Status == BackgroundTaskStatus.Completed);
        Assert.Equal("OpenAI/gpt-test/main", childEngine);
        Assert.Equal("Plan", Single(queue, "Repair one").ParentTaskName);
    }

    [Fact]
    public async Task AiRetryUsesTheRetrySettingsAndAction()
    {
        using var queue = new AiTaskQueueService();
        string? retriedWith = null;
        // The first run throws. retrySettings and retryAction come into play only when Retry is
        // called later.
        await Assert.ThrowsAsync<InvalidDataException>(() => queue.Enqueue<int>("Draft", "OpenAI",
            _ => throw new InvalidDataException("bad"),
            retrySettings: () => new AiTaskRetrySettings("Gemini", "gemini-test", "second"),
            retryAction: context =>
            {
                retriedWith = $"{context.Engine}/{context.Model}/{context.KeyName}";
                return Task.FromResult(1);
            }));
        Assert.Equal(BackgroundTaskStatus.Failed, Single(queue, "Draft").Status);

        // Retry returns true for this failed task and runs retryAction with the engine, model and
        // key name from retrySettings.
        Assert.True(queue.Retry(Single(queue, "Draft").Id));
        TestUiThread.Until(() => Single(queue, "Draft").Status == BackgroundTaskStatus.Completed);
        Assert.Equal("Gemini/gemini-test/second", retriedWith);
    }
}
