/*
 * Drives the folder browser document on the UI thread through its grouped list, sorting, filters,
 * image preview, special folders, item activation, drag-and-drop transfers and closing during
 * startup. Each instance builds a small service provider that holds one BackgroundTaskQueue, a
 * WindowLayoutService writing into the instance's root folder, and LocalDocumentFactory, and it
 * creates every browser through that factory as the main window does. The option callbacks append
 * to lists, so each test checks afterwards which files and folders were opened, which folders were
 * remembered and which exceptions were reported. The tests poll with TestUiThread.Until rather
 * than reading the list right after Show, because the list content is awaited as it fills.
 */
using ImageSystem.Document.Common;
using ImageSystem.Document.FileBrowser;
using ImageSystem.Document.Shared;
using ImageSystem.Services.TaskProcessing;
using Microsoft.Extensions.DependencyInjection;

namespace ImageSystem.Tests;

/// <summary>Runs apart from the parallel tests, which keep changing the temporary folder while the browser walks its tree.</summary>
[Collection(nameof(OperationsDocumentTests))]
public sealed class FileBrowserTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "FileBrowserTests-" + Guid.NewGuid().ToString("N"));
    private readonly BackgroundTaskQueue _queue = new(30);
    private readonly IDocumentFactory _factory;
    /// <summary>
    /// Each list records the values passed to one callback in OpenBrowser: opened files, opened
    /// folders and folders reported by FolderSelectionChanged.
    /// </summary>
    private readonly List<string> _openedFiles = [], _openedFolders = [], _remembered = [];
    private readonly List<Exception> _failures = [];

    public FileBrowserTests()
    {
        Directory.CreateDirectory(_root);
        // The test keeps the queue instance it registers, so Dispose can dispose it itself.
        _factory = new ServiceCollection()
            .AddSingleton(_queue)
            .AddSingleton(new WindowLayoutService(Path.Combine(_root, "layout.json")))
            .AddSingleton<IDocumentFactory, LocalDocumentFactory>()
            .BuildServiceProvider()
            .GetRequiredService<IDocumentFactory>();
    }

    public void Dispose()
    {
        _queue.Dispose();
        Directory.Delete(_root, true);
    }

    private string Folder(string name, params (string Name, int Bytes)[] files)
    {
        string folder = Path.Combine(_root, name);
        Directory.CreateDirectory(folder);
        // Each file gets the given number of 'x' characters. WriteAllText writes UTF-8 without a
        // byte order mark, so the file size in bytes equals that count, which the size checks
        // later depend on.
        foreach (var (file, bytes) in files) File.WriteAllText(Path.Combine(folder, file), new string('x', bytes));
        return folder;
    }

    // As MainForm.OpenBrowser creates it: the factory fills the document factory, layout service and queue.
    private FolderBrowserDocument OpenBrowser(string folder)
    {
        var browser = _factory.Create<FolderBrowserDocument>((FolderBrowserDocumentOptions?)new FolderBrowserDocumentOptions
        {
            // Method groups such as _openedFiles.Add become the callbacks, so every call appends
            // its path to the matching list.
            OpenFile = _openedFiles.Add,
            OpenFolder = _openedFolders.Add,
            ExceptionReporter = (exception, _) => _failures.Add(exception),
            InitialFolder = folder,
            FolderSelectionChanged = _remembered.Add
        });
        browser.Show();
        return browser;
    }

    /// <summary>
    /// Returns the item texts in the order the list currently displays them, which is what the
    /// sorting and filtering assertions compare.
    /// </summary>
    private static string[] Names(ListView list) => list.Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();

    [Fact]
    public void BrowserListsTheFolderGroupedFilteredAndSortedWithPreviewAndRemembersIt() => TestUiThread.Run(() =>
    {
        // .secret.txt starts with a dot. It is expected to stay out of the list until "Show
        // hidden" is checked.
        string folder = Folder("browse", ("small.txt", 1), ("large.txt", 3000), ("archive.zip", 5000), (".secret.txt", 10));
        Directory.CreateDirectory(Path.Combine(folder, "photos"));
        using (var image = new Bitmap(40, 30)) image.Save(Path.Combine(folder, "picture.png"));
        using var browser = OpenBrowser(folder);
        var list = TestUiThread.All<ListView>(browser).First();
        // The PNG is the last file written, so the test waits for it before reading the groups.
        TestUiThread.Until(() => Names(list).Contains("picture.png"));

        // FolderSelectionChanged is expected to report the initial folder as soon as it is listed.
        Assert.Equal(folder, _remembered.Last());
        // Items are bucketed by the header of their ListView group. Each expected group holds only
        // the items of its type, and .secret.txt appears in no group.
        var groups = list.Items.Cast<ListViewItem>().GroupBy(item => item.Group.Header).ToDictionary(group => group.Key, group => group.Select(item => item.Text).ToArray());
        Assert.Equal(["photos"], groups["Folders"]);
        Assert.Equal(["picture.png"], groups["Images"]);
        Assert.Equal(["large.txt", "small.txt"], groups["Documents"]);
        Assert.Equal(["archive.zip"], groups["Archives"]);

        // The column click is raised twice on column 2, and the order is checked only after the
        // second click; the expected order lists the four files first and the subfolder last.
        TestUiThread.Raise(list, "OnColumnClick", new ColumnClickEventArgs(2));
        TestUiThread.Raise(list, "OnColumnClick", new ColumnClickEventArgs(2));
        Assert.Equal(["archive.zip", "large.txt", "picture.png", "small.txt", "photos"], Names(list));

        TestUiThread.All<CheckBox>(browser).First(box => box.Text == "Show hidden").Checked = true;
        TestUiThread.Until(() => Names(list).Contains(".secret.txt"));
        // The Images filter is expected to keep folders visible, with the subfolder after the
        // matching image.
        TestUiThread.All<ComboBox>(browser).First(box => box.Items.Contains("Images")).SelectedItem = "Images";
        TestUiThread.Until(() => Names(list).SequenceEqual(["picture.png", "photos"]));

        // Selecting the image should load it into the preview PictureBox; its 40×30 size must
        // match the bitmap saved above.
        list.Items.Cast<ListViewItem>().Single(item => item.Text == "picture.png").Selected = true;
        var preview = TestUiThread.All<PictureBox>(browser).First();
        TestUiThread.Until(() => preview.Image is not null);
        Assert.Equal(new Size(40, 30), preview.Image.Size);

        // The special-folder combo box is found by its "User profile" entry. Picking that entry
        // should navigate there, and FolderSelectionChanged reports the path, which the wait
        // compares with Environment.GetFolderPath.
        var specialFolders = TestUiThread.All<ComboBox>(browser).First(box => box.Items.Cast<object>().Any(item => item.ToString() == "User profile"));
        specialFolders.SelectedItem = specialFolders.Items.Cast<object>().First(item => item.ToString() == "User profile");
        TestUiThread.Until(() => _remembered.Last() == Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        Assert.Empty(_failures);
    });

    [Fact]
    public void ActivatingAFileOpensItAndAFolderOpensANewBrowser() => TestUiThread.Run(() =>
    {
        string folder = Folder("open", ("notes.md", 5));
        Directory.CreateDirectory(Path.Combine(folder, "inner"));
        using var browser = OpenBrowser(folder);
        var list = TestUiThread.All<ListView>(browser).First();
        TestUiThread.Until(() => Names(list).SequenceEqual(["inner", "notes.md"]));

        // Clearing the selection before each activation leaves exactly one item selected. The file
        // should then reach OpenFile and the subfolder OpenFolder, each exactly once.
        foreach (ListViewItem item in list.Items)
        {
            list.SelectedItems.Clear();
            item.Selected = true;
            TestUiThread.Raise(list, "OnItemActivate", EventArgs.Empty);
        }

        Assert.Equal([Path.Combine(folder, "notes.md")], _openedFiles);
        Assert.Equal([Path.Combine(folder, "inner")], _openedFolders);
    });

    [Fact]
    public void DroppedFilesAreCopiedOrMovedUnderAFreeNameAndTheBrowsersRefresh() => TestUiThread.Run(() =>
    {
        // Source and target hold files with the same name but different sizes (3 and 7 bytes), so
        // the lengths show which file ended up where after each transfer.
        string source = Folder("source", ("note.txt", 3));
        string target = Folder("target", ("note.txt", 7));
        // A browser is open on each folder, so the test can check that a transfer refreshes both
        // the target and the source.
        using var targetBrowser = OpenBrowser(target);
        using var sourceBrowser = OpenBrowser(source);
        var targetList = TestUiThread.All<ListView>(targetBrowser).First();
        var sourceList = TestUiThread.All<ListView>(sourceBrowser).First();
        TestUiThread.Until(() => Names(targetList).SequenceEqual(["note.txt"]) && Names(sourceList).SequenceEqual(["note.txt"]));

        // Drops the source file on the target list and answers the transfer prompt. The button is
        // clicked twice, and the later assertion of exactly two files after Copy shows that the
        // second click must not start another transfer.
        void DropAndChoose(string button)
        {
            var data = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(source, "note.txt") });
            TestUiThread.Raise(targetList, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.Copy));
            var prompt = Application.OpenForms.OfType<FileTransferPromptDocument>().Single(form => form.Visible);
            var choice = TestUiThread.All<Button>(prompt).First(item => item.Text == button);
            choice.PerformClick();
            choice.PerformClick();
            TestUiThread.Until(() => prompt.IsDisposed);
        }

        DropAndChoose("Copy");
        // note.txt is already taken in the target, so the copy is expected as "note (2).txt". The
        // move that follows expects "note (3).txt", because "(2)" is taken by then.
        TestUiThread.Until(() => Names(targetList).Contains("note (2).txt"));
        Assert.Equal(2, Directory.GetFiles(target).Length);
        Assert.Equal(7, new FileInfo(Path.Combine(target, "note.txt")).Length);
        Assert.Equal(3, new FileInfo(Path.Combine(target, "note (2).txt")).Length);
        Assert.True(File.Exists(Path.Combine(source, "note.txt")));

        DropAndChoose("Move");
        // After the move the source folder is empty, so its browser's list must refresh down to
        // zero items.
        TestUiThread.Until(() => Names(targetList).Contains("note (3).txt") && sourceList.Items.Count == 0);
        Assert.False(File.Exists(Path.Combine(source, "note.txt")));
        Assert.Empty(_failures);

        // A move that stops at a missing file still refreshes the browsers for the file it moved.
        string more = Folder("more", ("first.txt", 1));
        // The second path does not exist, so the move is expected to fail on it after moving
        // first.txt.
        var dropped = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(more, "first.txt"), Path.Combine(more, "gone.txt") });
        TestUiThread.Raise(targetList, "OnDragDrop", new DragEventArgs(dropped, 0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.Move));
        // The using disposes the prompt when the test ends, whether or not the move closed it.
        using var failing = Application.OpenForms.OfType<FileTransferPromptDocument>().Single(form => form.Visible);
        TestUiThread.All<Button>(failing).First(item => item.Text == "Move").PerformClick();
        // Exactly one failure is expected, a FileNotFoundException for gone.txt, while first.txt
        // still shows in the target list.
        TestUiThread.Until(() => _failures.Count == 1 && Names(targetList).Contains("first.txt"));
        Assert.IsType<FileNotFoundException>(_failures[0]);
    });

    [Fact]
    public void ClosingTheBrowserWhileItsServersLoadEndsTheStartupQuietly() => TestUiThread.Run(() =>
    {
        // The server list task stays pending until the test completes it, which holds the
        // browser's startup at that await.
        var servers = new TaskCompletionSource<IReadOnlyList<string>>();
        var browser = _factory.Create<FolderBrowserDocument>((FolderBrowserDocumentOptions?)new FolderBrowserDocumentOptions
        {
            OpenFile = _openedFiles.Add,
            OpenFolder = _openedFolders.Add,
            ExceptionReporter = (exception, _) => _failures.Add(exception),
            InitialFolder = Folder("servers"),
            ServerProvider = _ => servers.Task
        });
        // The startup handler is async void: what it throws reaches the synchronization context.
        var thrown = new List<Exception>();
        // The current UI context is wrapped, so exceptions thrown by callbacks posted through it
        // are recorded instead of surfacing on the message loop.
        var previous = SynchronizationContext.Current!;
        SynchronizationContext.SetSynchronizationContext(new RecordingContext(previous, thrown));
        try
        {
            browser.Show();
            // Nodes in the tree show that startup has begun and is now waiting for the servers.
            TestUiThread.Until(() => TestUiThread.All<TreeView>(browser).Single().Nodes.Count > 0);
            browser.Close();
            // The task is completed after the form closes, so the startup continuation resumes
            // against a closed browser.
            servers.SetResult(["files"]);
            // Twenty rounds of DoEvents, 10 ms apart (about 200 ms), give the posted continuation
            // time to run while the recording context is still installed.
            for (var pump = 0; pump < 20; pump++) { Application.DoEvents(); Thread.Sleep(10); }
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
        Assert.Empty(thrown);
        Assert.Empty(_failures);
    });

    /// <summary>
    /// Overrides only Post. Each posted callback is forwarded to the wrapped context inside a
    /// try/catch, and the value the wrapper receives is the original state, so the callback sees
    /// its own state unchanged.
    /// </summary>
    private sealed class RecordingContext(SynchronizationContext inner, List<Exception> thrown) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => inner.Post(value =>
        {
            try { callback(value); }
            catch (Exception exception) { thrown.Add(exception); }
        }, state);
    }
}
