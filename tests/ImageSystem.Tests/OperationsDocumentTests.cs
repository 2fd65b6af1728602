/*
 * Creates the Tasks, task details, application log, settings and AI engines documents through
 * LocalDocumentFactory and drives them on the UI thread. The factory's service provider is a small
 * nested class that resolves only the window layout service and the factory itself; the tests pass
 * the queues, buffer, store, vault and callbacks to Create directly. Each instance works in its
 * own temporary folder, which holds the layout file, the vault and the settings profile, and
 * Dispose deletes it. The collection definition here has parallelization disabled, and the other
 * test classes that name it run in the same non-parallel collection.
 */
using ImageSystem;
using ImageSystem.AIProvider.Services;
using ImageSystem.Document.Common;
using ImageSystem.Document.Shared;
using ImageSystem.Services.Logging;
using ImageSystem.Services.TaskProcessing;
using ImageSystem.StandIns;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace ImageSystem.Tests;

/// <summary>Runs on its own after the parallel tests: it changes the profile folder and Mono's DPAPI key must not be
/// created by two threads at once.</summary>
[CollectionDefinition(nameof(OperationsDocumentTests), DisableParallelization = true)]
public sealed class OperationsCollection;

/// <summary>The Tasks, log, settings and AI engines documents, created through the document factory as MainForm creates them.</summary>
[Collection(nameof(OperationsDocumentTests))]
public sealed class OperationsDocumentTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ImageSystem.OperationsTests." + Guid.NewGuid().ToString("N"));
    private readonly IDocumentFactory _factory;
    private readonly WindowLayoutService _layout;

    public OperationsDocumentTests()
    {
        Directory.CreateDirectory(_folder);
        _layout = new WindowLayoutService(Path.Combine(_folder, "layout.json"));
        // The provider holds the test instance, not the factory, because _factory is not yet
        // assigned while the factory is being constructed; GetService reads the field only later,
        // when documents ask for it.
        _factory = new LocalDocumentFactory(new Services(this));
    }

    private sealed class Services(OperationsDocumentTests owner) : IServiceProvider
    {
        /// <summary>
        /// Any other type yields null.
        /// </summary>
        public object? GetService(Type type) => type == typeof(WindowLayoutService) ? owner._layout
            : type == typeof(IDocumentFactory) ? owner._factory : null;
    }

    public void Dispose() => Directory.Delete(_folder, true);



    /// <summary>
    /// Finds the one combo box hosted in any tool strip of the document; Single fails if there are
    /// none or several.
    /// </summary>
    private static ComboBox HostedCombo(Form document)
        => TestUiThread.All<ToolStrip>(document).SelectMany(strip => strip.Items.OfType<ToolStripControlHost>()).Select(host => host.Control).OfType<ComboBox>().Single();

    private static void Click(Form document, string text)
        => TestUiThread.All<ToolStrip>(document).SelectMany(strip => strip.Items.Cast<ToolStripItem>()).Single(item => item.Text == text).PerformClick();

    [Fact]
    public async Task TasksDocumentListsBothQueuesFiltersOpensDetailsAndRetriesAFailedTask()
    {
        using var queue = new BackgroundTaskQueue(30);
        using var aiQueue = new AiTaskQueueService();
        var attempts = 0;
        // The first attempt throws, so the task ends up failed and EnqueueAsync rethrows the
        // exception; attempts counts the runs for the retry check at the end.
        await Assert.ThrowsAsync<InvalidOperationException>(() => queue.EnqueueAsync("Flaky", "Fails the first time.",
            _ => ++attempts == 1 ? throw new InvalidOperationException("first attempt") : Task.CompletedTask, "Tests"));
        await aiQueue.Enqueue("Describe", "OpenAI", _ => Task.FromResult("done"));

        TestUiThread.Run(() =>
        {
            // The document lists both queues through IBackgroundTaskSource.
            using var tasks = _factory.Create<TasksDocumentForm>(new IBackgroundTaskSource[] { queue, aiQueue }, _layout, _factory, (Func<int>)(() => 120));
            tasks.Show();
            var grid = TestUiThread.All<DataGridView>(tasks).First(view => view.Columns.Contains("Name"));
            // Names are sorted because rows from the two queues may come in either order.
            string[] Names() => grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells["Name"].Value).OrderBy(name => name).ToArray();
            Assert.Equal(["Describe", "Flaky"], Names());

            HostedCombo(tasks).SelectedItem = "Failed";
            Assert.Equal(["Flaky"], Names());
            Click(tasks, "Open task details");
            using var details = Application.OpenForms.OfType<BackgroundTaskDetailsDocumentForm>().Single();
            // The details form is titled with the task name and holds the id of the one task in
            // the queue.
            Assert.Equal(("Flaky", queue.GetTasks().Single().Id), (details.Text, details.TaskId));
            var activity = TestUiThread.All<DataGridView>(details).Single();
            // The descending sort on column 1 must survive Refresh.
            activity.Sort(activity.Columns[1], System.ComponentModel.ListSortDirection.Descending);
            Click(details, "Refresh");
            Assert.Equal((1, SortOrder.Descending), (activity.SortedColumn!.Index, activity.SortOrder));

            Click(tasks, "Retry failed tasks");
            // The retry runs the flaky task a second time, and this time it succeeds, which makes
            // attempts 2.
            TestUiThread.Until(() => queue.GetTasks().Single().Status == BackgroundTaskStatus.Completed);
            // The cleared count stays in the status line after the refresh that the removal queues.
            Click(tasks, "Remove finished tasks");
            var status = TestUiThread.All<StatusStrip>(tasks).Single().Items[0];
            // Both the retried task and the AI task are completed, hence 2 cleared.
            TestUiThread.Until(() => status.Text == "Cleared 2 finished (completed or cancelled) task(s).");
            tasks.Close();
        });
        Assert.Equal(2, attempts);
    }

    [Fact]
    public async Task LongRunningTaskPromptCancelsTheTask()
    {
        using var queue = new BackgroundTaskQueue(30);
        // The task waits until its token is cancelled.
        var running = queue.EnqueueAsync("Wait", "Wait until cancelled.", context => Task.Delay(Timeout.Infinite, context.CancellationToken), "Tests");
        TestUiThread.Until(() => queue.GetTasks().Single().Status == BackgroundTaskStatus.Running);

        TestUiThread.Run(() =>
        {
            // With the function returning 0, showing the document is expected to open the
            // cancellation prompt for the task that is already running.
            using var tasks = _factory.Create<TasksDocumentForm>(new IBackgroundTaskSource[] { queue }, _layout, _factory, (Func<int>)(() => 0));
            tasks.Show();
            var prompt = Application.OpenForms.OfType<TaskCancellationPromptForm>().Single();
            TestUiThread.All<Button>(prompt).Single(button => button.Text == "Cancel task").PerformClick();
            TestUiThread.Until(() => queue.GetTasks().Single().Status == BackgroundTaskStatus.Cancelled);
            tasks.Close();
        });
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
    }

    [Fact]
    public void LogDocumentShowsLoggedEntriesAndFiltersByLevel()
    {
        var buffer = new ApplicationLogBuffer();
        // The buffer receives events as a Serilog sink; disposing the logger ends logging before
        // the document reads the buffer.
        using (var logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(buffer).CreateLogger())
        {
            logger.Information("Opened {File}", "a.png");
            logger.Warning("Disk almost full");
        }

        TestUiThread.Run(() =>
        {
            using var log = _factory.Create<ApplicationLogDocumentForm>(buffer);
            log.Show();
            var grid = TestUiThread.All<DataGridView>(log).Single();
            string[] Messages() => grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells["Details"].Value).ToArray();
            // The warning, logged last, is listed first, so the grid shows the newest entries
            // first; the message renders the file name in quotes.
            Assert.Equal(["Disk almost full", "Opened \"a.png\""], Messages());

            HostedCombo(log).SelectedItem = nameof(LogEventLevel.Warning);
            Assert.Equal(["Disk almost full"], Messages());
            log.Close();
        });
    }

    [Fact]
    public void SettingsApplyChangesTheLevelSwitchAndSavesSettingsAndDefaultModels()
    {
        var previousProfile = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The variable points at this folder only while the store is created and is restored right
        // away; the store keeps the root folder it resolved, which is then created by hand.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_folder, "profile"));
        var store = new AppDataStore();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousProfile);
        Directory.CreateDirectory(store.RootFolder);
        var output = Path.Combine(_folder, "output");
        var settings = new AppSettings { OutputFolder = Path.Combine(_folder, "before") };
        var vault = new AiProviderVaultService(Path.Combine(_folder, "vault"));
        ProvidersManagerStandIn.Configure(vault, "OpenAI", "http://127.0.0.1:9/v1", "first", "key-one", ["gpt-4o-mini", "dall-e-3"]);
        var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);
        using var queue = new BackgroundTaskQueue(30);

        TestUiThread.Run(() =>
        {
            var document = _factory.Create<SettingsDocumentForm>(store, queue, vault, settings,
                (Action<AppSettings>)(applied => levelSwitch.MinimumLevel = (LogEventLevel)Enum.Parse(typeof(LogEventLevel), applied.LogLevel, true)));
            document.Show();
            // The log-level combo is the one that offers "Fatal".
            TestUiThread.All<ComboBox>(document).Single(combo => combo.Items.Contains("Fatal")).SelectedItem = "Warning";
            TestUiThread.All<TextBox>(document).First().Text = output;
            // Every "Use OpenAI" choice is checked, and every key combo that offers the "first"
            // key is set to it.
            foreach (var useOpenAi in TestUiThread.All<RadioButton>(document).Where(radio => radio.AccessibleName.StartsWith("Use OpenAI", StringComparison.Ordinal)))
                useOpenAi.Checked = true;
            foreach (var key in TestUiThread.All<ComboBox>(document).Where(combo => combo.Items.Cast<object>().Any(item => item.ToString() == "first")))
                key.SelectedIndex = key.FindStringExact("first");
            // Closing the document is expected to save the settings and the default models; the
            // checks after reopening and after Run depend on that.
            document.Close();
            TestUiThread.Until(() => document.IsDisposed);

            var reopened = _factory.Create<SettingsDocumentForm>(store, queue, vault, store.LoadSettings(), (Action<AppSettings>)(_ => { }));
            reopened.Show();
            Assert.All(TestUiThread.All<RadioButton>(reopened).Where(radio => radio.AccessibleName.StartsWith("Use OpenAI", StringComparison.Ordinal)), radio => Assert.True(radio.Checked));
            // Two key combos are expected to show "first" after reopening.
            Assert.Equal(["first", "first"], TestUiThread.All<ComboBox>(reopened).Where(combo => combo.Items.Count > 1 && combo.Items[1].ToString() == "first").Select(combo => combo.Text));
            reopened.Close();
            TestUiThread.Until(() => reopened.IsDisposed);
        });

        Assert.Equal(LogEventLevel.Warning, levelSwitch.MinimumLevel);
        var saved = store.LoadSettings();
        Assert.Equal(("Warning", output), (saved.LogLevel, saved.OutputFolder));
        var defaults = vault.LoadDocument().TaskDefaults;
        // Both image transformation defaults are expected to use the configured models, with
        // "first" as the text task's key.
        Assert.Equal(("gpt-4o-mini", "dall-e-3", "first"), (defaults["ImageTransformationText"].ModelId, defaults["ImageTransformationImage"].ModelId, defaults["ImageTransformationText"].KeyName));
    }

    [Fact]
    public void AiEnginesDocumentSavesTheSelectedKeyAndShowsTheCopilotAccount()
    {
        var vault = new AiProviderVaultService(Path.Combine(_folder, "vault"));
        // Two keys for the same provider, so selecting and removing one can be told apart from the
        // other.
        ProvidersManagerStandIn.Configure(vault, "OpenAI", "http://127.0.0.1:9/v1", "first", "key-one", ["gpt-4o-mini"]);
        ProvidersManagerStandIn.Configure(vault, "OpenAI", "http://127.0.0.1:9/v1", "second", "key-two", ["gpt-4o-mini"]);
        using var queue = new BackgroundTaskQueue(30);

        TestUiThread.Run(() =>
        {
            var document = _factory.Create<AiEnginesDocumentForm>(queue, vault, vault.LoadDocument());
            document.Show();
            var pages = TestUiThread.All<TabPage>(document).ToDictionary(page => page.Text);
            var copilotStatus = TestUiThread.All<Label>(pages["Copilot"]).Last();
            // A fresh vault is expected to show the Copilot account as not signed in.
            TestUiThread.Until(() => copilotStatus.Text.StartsWith("Not signed in", StringComparison.Ordinal));
            TestUiThread.All<ComboBox>(pages["OpenAI"]).Single(combo => combo.Items.Contains("second")).SelectedItem = "second";
            document.Close();
            TestUiThread.Until(() => document.IsDisposed);
            // Closing the document stores the key selected on the OpenAI page as that provider's
            // selected key.
            Assert.Equal("second", vault.LoadDocument().SelectedKeys["OpenAI"]);

            // Remove saved key deletes the selected key only.
            document = _factory.Create<AiEnginesDocumentForm>(queue, vault, vault.LoadDocument());
            document.Show();
            // With "Remove key when saving" checked, closing deletes only the selected key
            // "second", so "first" is the only OpenAI key left.
            TestUiThread.All<CheckBox>(TestUiThread.All<TabPage>(document).Single(page => page.Text == "OpenAI")).Single(box => box.Text == "Remove key when saving").Checked = true;
            document.Close();
            TestUiThread.Until(() => document.IsDisposed);
        });

        Assert.Equal(["first"], vault.LoadDocument().Keys.Where(key => key.ProviderId == "OpenAI").Select(key => key.Name));
    }
}
