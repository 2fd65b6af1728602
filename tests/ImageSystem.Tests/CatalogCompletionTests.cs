/*
 * Tests the catalog completion service against a freshly seeded catalog, with the AI reached only
 * through the shared fixture's router, vault and recording server. CatalogSetup writes text
 * generation defaults into the fixture's vault. It opens a catalog store in a new temporary folder
 * and joins the completion service to its own AI task queue. Each test builds one setup and
 * disposes it, which disposes both queues and deletes the folder. Every class tagged with the
 * collection name shares one AiStandInFixture, so vault contents and recorded requests carry over
 * between tests.
 */
using ImageSystem.AIProvider.Services;
using ImageSystem.Services.TaskProcessing;
using ImageSystem.Services.Transformations;

namespace ImageSystem.Tests;

/// <summary>
/// The AI stand-in and the one provider vault of the test process: the provider key store reads the default vault
/// of the process, so every test class that reaches the AI shares this fixture.
/// </summary>
[CollectionDefinition(Name)]
public sealed class AiStandInCollection : ICollectionFixture<AiStandInFixture>
{
    /// <summary>
    /// The collection definition and every Collection attribute match on this string, so a test
    /// class that names any other collection does not share this fixture or its vault.
    /// </summary>
    public const string Name = "AI stand-in";

    /// <summary>
    /// Mono creates its DPAPI user key on first use without a lock; two test classes protecting data at once
    /// may each make one. Create it once, before any test runs.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void CreateDpapiKey() => System.Security.Cryptography.ProtectedData.Protect([1], null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
}

/// <summary>A freshly seeded catalog joined as the program joins it: the completion service over the AI task queue.</summary>
internal sealed class CatalogSetup : IDisposable
{
    /// <summary>
    /// A new GUID in N format (32 hex digits) per setup keeps tests from sharing a catalog
    /// database; Dispose deletes this folder with everything in it.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ImageSystem.CatalogTests." + Guid.NewGuid().ToString("N"));

    public CatalogSetup(AiStandInFixture fixture)
    {
        // The vault is shared by every test in the collection, so these saved defaults stay for
        // later tests as well as this one.
        var document = fixture.Vault.LoadDocument();
        document.DefaultProviders["TextGeneration"] = "OpenAI";
        document.DefaultTextModels["OpenAI"] = "gpt-4o-mini";
        fixture.Vault.SaveDocument(document);
        Store = new TransformationCatalogStore(Path.Combine(Folder, "transformations.sqlite"));
        // The completion service gets the store, the AI queue and the fixture's vault and router.
        // Because it takes the store, the store has to be built on the line before.
        Completion = new TransformationCatalogCompletionService(Store, AiQueue, fixture.Vault, fixture.Router);
    }

    public TransformationCatalogStore Store { get; }
    public AiTaskQueueService AiQueue { get; } = new();
    /// <summary>
    /// A general background queue with 60 as its argument, used by the document forms in other
    /// tests rather than by the completion service.
    /// </summary>
    public BackgroundTaskQueue Queue { get; } = new(60);
    public TransformationCatalogCompletionService Completion { get; }

    /// <summary>
    /// Polls every 20 ms until no AI task is Waiting or Running, and throws TimeoutException after
    /// 30 seconds; a task queued while the loop runs is seen at the next poll.
    /// </summary>
    public async Task WaitForAiTasksAsync()
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (AiQueue.GetTasks().Any(task => task.Status is BackgroundTaskStatus.Waiting or BackgroundTaskStatus.Running))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The AI tasks did not finish.");
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        AiQueue.Dispose();
        Queue.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}

[Collection(AiStandInCollection.Name)]
public sealed class CatalogCompletionTests(AiStandInFixture fixture)
{
    [Fact]
    public async Task SeededLegacyInstructionsAreRepairedWithoutAskingTheAi()
    {
        using var catalog = new CatalogSetup(fixture);
        var store = catalog.Store;
        // Records the server's last request before completion runs. The final assertion compares
        // by reference, so any new request fails the test, even one identical to an earlier
        // request.
        var lastRequest = fixture.Server.Requests.LastOrDefault();

        var result = await catalog.Completion.CompleteAsync();

        // Every seeded child category is reported as one issue, yet no task is queued: the repair
        // is done without the AI.
        Assert.Equal((store.GetAllChildren().Count, 0), (result.IssueCount, result.QueuedTaskCount));
        Assert.All(store.GetAllPrompts(), prompt =>
        {
            Assert.StartsWith("Use the original image", prompt.SystemInstructions);
            Assert.Contains(TransformationPromptDefaults.MandatoryInstructions, prompt.SystemInstructions);
        });
        Assert.Same(lastRequest, fixture.Server.Requests.LastOrDefault());
    }

    [Fact]
    public async Task AiPlanQueuesFollowUpTasksThatWriteTheirResults()
    {
        using var catalog = new CatalogSetup(fixture);
        var store = catalog.Store;
        // Shapes the catalog so the plan is predictable: the first category's first child loses
        // one prompt, and every other child of that category is deleted.
        var category = store.GetCategories()[0];
        var child = store.GetChildren(category.Id)[0];
        var removed = store.GetPrompts(child.Id)[0];
        store.DeletePrompt(removed.Id);
        var kept = store.GetPrompts(child.Id).Select(item => item.Id).ToArray();
        foreach (var other in store.GetChildren(category.Id).Skip(1)) store.DeleteChild(other.Id);

        var result = await catalog.Completion.CompleteChildrenAsync(category.Id);

        Assert.Equal(2, result.QueuedTaskCount);
        await catalog.WaitForAiTasksAsync();
        // Only tasks with a parent name are follow-ups, and each of them must have completed
        // rather than failed.
        Assert.All(catalog.AiQueue.GetTasks().Where(task => task.ParentTaskName is not null),
            followUp => Assert.Equal(BackgroundTaskStatus.Completed, followUp.Status));
        Assert.Equal(3, store.GetChildren(category.Id).Count);
        // The category ends with three children, so the follow-ups added two, each holding three
        // to five prompts.
        Assert.All(store.GetChildren(category.Id).Skip(1), added => Assert.InRange(store.GetPrompts(added.Id).Count, 3, 5));
        var prompts = store.GetPrompts(child.Id);
        // The trimmed child is back to three prompts. Exactly one of them has an id outside the
        // kept ones, and that added prompt must carry text and the mandatory instructions.
        Assert.Equal(3, prompts.Count);
        var added = Assert.Single(prompts, item => !kept.Contains(item.Id));
        Assert.False(string.IsNullOrWhiteSpace(added.Description + added.EditablePrompt));
        Assert.Contains(TransformationPromptDefaults.MandatoryInstructions, added.SystemInstructions);
    }
}
