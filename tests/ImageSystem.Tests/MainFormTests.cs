/*
 * Starts the whole program through AppRuntime.Run under a temporary XDG_CONFIG_HOME and drives it
 * through its menus. The constructor points the variable at a fresh profile and saves settings
 * whose last browser folder is a folder inside it, so startup opens a file browser there; Dispose
 * restores the variable and deletes the profile. Run registers an Application.Idle handler that
 * waits until the main window has a folder browser child, runs the test's action, and then chooses
 * File > Exit. A failure caught inside the message loop is rethrown after AppRuntime.Run returns,
 * with its original stack trace.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using ImageSystem;
using ImageSystem.Document.FileBrowser;
using ImageSystem.Document.Image;
using ImageSystem.Document.Json;
using ImageSystem.Document.Shared;

namespace ImageSystem.Tests;

/// <summary>The program started as Program.Main starts it (AppRuntime.Run) in a fresh profile, driven through its menus.</summary>
[Collection(nameof(OperationsDocumentTests))]
public sealed class MainFormTests : IDisposable
{
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "ImageSystem.MainFormTests." + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The previous value, possibly null, is kept so Dispose can restore it; setting null removes
    /// the variable.
    /// </summary>
    private readonly string? _previousProfile = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _lastFolder;

    public MainFormTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _profile);
        _lastFolder = Directory.CreateDirectory(Path.Combine(_profile, "last")).FullName;
        // The store is created after the variable is set, so its settings are written under the
        // temporary profile.
        var store = new AppDataStore();
        var settings = store.LoadSettings();
        settings.LastBrowserFolder = _lastFolder;
        store.SaveSettings(settings);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousProfile);
        Directory.Delete(_profile, true);
    }

    [Fact]
    public void StartOpensAFileBrowserAtTheLastFolderAndExitClosesEverything()
    {
        File.WriteAllText(Path.Combine(_lastFolder, "readme.txt"), "hello");
        MainForm? main = null;

        // The action waits until readme.txt shows in the browser, which proves that startup listed
        // the saved folder.
        int exitCode = Run(form =>
        {
            main = form;
            var list = TestUiThread.All<ListView>(form.MdiChildren.OfType<FolderBrowserDocument>().Single()).Single();
            TestUiThread.Until(() => list.Items.Cast<ListViewItem>().Any(item => item.Text == "readme.txt"));
        });

        Assert.Equal(0, exitCode);
        Assert.True(main!.IsDisposed);
        Assert.DoesNotContain(Application.OpenForms.OfType<Form>(), form => form.Visible);
        // Exiting must keep the last browser folder in the saved settings.
        Assert.Equal(_lastFolder, new AppDataStore().LoadSettings().LastBrowserFolder);
    }

    [Fact]
    public void WindowsMenuListsTheDocumentsAndClosesThemAll() => Run(main =>
    {
        Menu(main, "File", "Tasks...").PerformClick();
        Menu(main, "View", "Application log").PerformClick();
        // The start-up file browser plus Tasks and the application log make three child windows.
        TestUiThread.Until(() => main.MdiChildren.Length == 3);
        var windows = (ToolStripMenuItem)main.MainMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == "Windows");
        // The window entries are read only after the drop-down has opened and pending messages
        // have run.
        windows.ShowDropDown();
        Application.DoEvents();

        // The first six drop-down items are skipped as fixed commands; the test expects one entry
        // per open document after them, each containing that document's title.
        var listed = windows.DropDownItems.Cast<ToolStripItem>().Skip(6).Select(item => item.Text).ToArray();
        Assert.Equal(3, listed.Length);
        Assert.All(main.MdiChildren, child => Assert.Contains(listed, text => text.Contains(child.Text)));
        windows.HideDropDown();
        Menu(main, "Windows", "Cascade").PerformClick();
        Menu(main, "Windows", "Close all documents").PerformClick();
        TestUiThread.Until(() => main.MdiChildren.Length == 0);
    });

    [Fact]
    public void FilesOpenFromTheBrowserInTheirViewerAndAFailureOpensTheExceptionDocument()
    {
        File.WriteAllText(Path.Combine(_lastFolder, "data.json"), "{\"name\":\"fox\"}");
        // A text file with a .png name: the JSON file should open in its viewer, while this one
        // fails to load as an image.
        File.WriteAllText(Path.Combine(_lastFolder, "broken.png"), "not an image");

        Run(main =>
        {
            var list = TestUiThread.All<ListView>(main.MdiChildren.OfType<FolderBrowserDocument>().Single()).Single();
            TestUiThread.Until(() => list.Items.Count == 2);
            foreach (ListViewItem item in list.Items)
            {
                list.SelectedItems.Clear();
                item.Selected = true;
                // OnItemActivate is protected, so it is called through reflection to act like a
                // double-click on the selected item.
                typeof(ListView).GetMethod("OnItemActivate", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(list, [EventArgs.Empty]);
            }

            // The exception document appears asynchronously, so the test waits for it before
            // counting the documents.
            TestUiThread.Until(() => main.MdiChildren.OfType<SharedExceptionDocumentForm>().Any());
            // The broken image still opens an image document, next to the single exception report.
            Assert.Single(main.MdiChildren.OfType<JsonDocumentForm>());
            Assert.Single(main.MdiChildren.OfType<ImageDocumentForm>());
            // Each report is summarized by the first line of every text box, so the assertion
            // message can show all reports if more than one opened.
            var reports = main.MdiChildren.OfType<SharedExceptionDocumentForm>().Select(form => string.Join(" | ", TestUiThread.All<TextBox>(form).Select(box => box.Text.Split('\n')[0]))).ToArray();
            Assert.True(reports.Length == 1, string.Join(" || ", reports));
            Assert.StartsWith("Open image", reports[0]);
        });
    }

    [Fact]
    public void ExitAsksADocumentThatRefusedToCloseAgain()
    {
        ImageSystem.Document.Transformations.ClothingQualityItemDocumentForm? quality = null;
        Run(main =>
        {
            Menu(main, "File", "Clothing qualities...").PerformClick();
            TestUiThread.Until(() => main.MdiChildren.OfType<ImageSystem.Document.Transformations.ClothingQualitiesDocumentForm>().Any());
            TestUiThread.All<Button>(main.MdiChildren.OfType<ImageSystem.Document.Transformations.ClothingQualitiesDocumentForm>().Single()).First(button => button.Text == "Add").PerformClick();
            TestUiThread.Until(() => (quality = main.MdiChildren.OfType<ImageSystem.Document.Transformations.ClothingQualityItemDocumentForm>().SingleOrDefault()) is not null);
            // Gives the new quality a name but no definition, so saving it is refused.
            TestUiThread.All<TextBox>(quality!).First().Text = "Unfinished";

            // Without a definition the save is refused and the exit waits; File > Exit again closes the document.
            Menu(main, "File", "Exit").PerformClick();
            var status = TestUiThread.All<StatusStrip>(quality!).Single().Items[0];
            TestUiThread.Until(() => status.Text.Contains("Close again to discard"));
            Assert.False(main.IsDisposed);
            Menu(main, "File", "Exit").PerformClick();
            // The finally block closes the document even if the wait fails, so File > Exit in Run
            // can still end the program.
            try { TestUiThread.Until(() => quality!.IsDisposed); }
            finally { quality!.Close(); }
        });
        Assert.True(quality!.IsDisposed);
    }

    [Fact]
    public void SettingsKeepTheirRulesOnSaveAndLoad()
    {
        var store = new AppDataStore();
        // LogLevel "Verbose" is rejected with ArgumentOutOfRangeException, while prompt seconds of
        // 14 and 601 raise InvalidDataException.
        Assert.Throws<ArgumentOutOfRangeException>(() => store.SaveSettings(new AppSettings { OutputFolder = _lastFolder, LogLevel = "Verbose" }));
        Assert.Throws<InvalidDataException>(() => store.SaveSettings(new AppSettings { OutputFolder = _lastFolder, LongRunningTaskPromptSeconds = 14 }));
        Assert.Throws<InvalidDataException>(() => store.SaveSettings(new AppSettings { OutputFolder = _lastFolder, LongRunningTaskPromptSeconds = 601 }));

        // 600 seconds is accepted, so the upper bound includes 600. The output folder does not
        // exist yet and is expected to be created by the save.
        store.SaveSettings(new AppSettings { OutputFolder = Path.Combine(_lastFolder, "out"), LogLevel = "Warning", LongRunningTaskPromptSeconds = 600 });
        var saved = store.LoadSettings();
        Assert.Equal(("Warning", 600), (saved.LogLevel, saved.LongRunningTaskPromptSeconds));
        Assert.True(Directory.Exists(saved.OutputFolder));

        // Writing "Verbose" into the file directly must make loading fail as well, so loading
        // checks the same rule as saving. Replace changes every occurrence of "Warning" in the
        // file.
        File.WriteAllText(store.SettingsPath, File.ReadAllText(store.SettingsPath).Replace("Warning", "Verbose"));
        Assert.Throws<InvalidDataException>(() => store.LoadSettings());
    }

    /// <summary>Runs the program; once its main window shows the file browser, drives it, then chooses File > Exit.</summary>
    private static int Run(Action<MainForm> drive)
    {
        // Stays -1 unless AppRuntime.Run returns.
        int exitCode = -1;
        Exception? failure = null;
        // Earlier tests' unobserved task exceptions surface before the program installs its handler for them.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        TestUiThread.Run(() =>
        {
            void Ready(object? sender, EventArgs e)
            {
                // The main form may not exist yet, or may not have its browser yet, on early idle
                // events; the handler returns and tries again on the next one.
                var main = Application.OpenForms.OfType<MainForm>().SingleOrDefault();
                if (main is null || !main.MdiChildren.OfType<FolderBrowserDocument>().Any()) return;
                // Unsubscribing before drive runs means idle events raised while drive waits
                // cannot start it a second time.
                Application.Idle -= Ready;
                try { drive(main); }
                catch (Exception exception) { failure = exception; }
                Menu(main, "File", "Exit").PerformClick();
            }

            Application.Idle += Ready;
            exitCode = AppRuntime.Run();
        });
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        return exitCode;
    }

    /// <summary>
    /// Finds a top-level menu by text, then a command in its drop-down. Single throws if either is
    /// missing or appears twice.
    /// </summary>
    private static ToolStripItem Menu(MainForm main, string menu, string command)
        => ((ToolStripMenuItem)main.MainMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == menu))
            .DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == command);


}
