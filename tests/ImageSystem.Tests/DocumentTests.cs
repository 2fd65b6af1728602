/*
 * Provides one dedicated STA thread for Windows Forms tests, and tests the standalone document
 * forms on it. TestUiThread starts a background thread on first use and gives it a synchronization
 * context that posts to a control it owns. It runs each action passed to Run there, one at a time,
 * and rethrows the action's exception on the caller. Until pumps that thread's messages while
 * waiting, and All walks a control tree to find controls by type. DocumentTests gives each test a
 * new temporary folder and deletes it on dispose.
 */
using ImageSystem.Document.Common;
using ImageSystem.Document.Image;
using ImageSystem.Document.JavaScript;
using ImageSystem.Document.Json;
using ImageSystem.Document.Markdown;
using ImageSystem.Document.Shared;
using ImageSystem.Document.Text;
using ImageSystem.Services.JavaScript;
using ImageSystem.Services.TaskProcessing;

namespace ImageSystem.Tests;

/// <summary>
/// A UI thread for the document tests. Mono's WindowsFormsSynchronizationContext posts every continuation to one
/// static control, made on whichever thread first created a control, and creating a control installs it; this
/// thread keeps a context that posts to its own control.
/// </summary>
internal static class TestUiThread
{
    /// <summary>
    /// Static initialisation starts the thread on the class's first use. Every Run adds to this one
    /// collection, so all test UI work runs on a single thread, one action at a time.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = Start();

    private static System.Collections.Concurrent.BlockingCollection<Action> Start()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // Turned off before the first control is made, so creating a control does not install
            // a context over the one set below.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // A control with a created handle is needed before BeginInvoke and Invoke can marshal
            // calls onto this thread.
            var marshal = new Control();
            marshal.CreateControl();
            SynchronizationContext.SetSynchronizationContext(new ControlContext(marshal));
            // Blocks until work arrives, then runs each action on this thread. The collection is
            // not completed in this class, so the loop lasts as long as the process; IsBackground
            // lets the process exit anyway.
            foreach (Action action in work.GetConsumingEnumerable())
                action();
        }) { IsBackground = true };
        // Set before Start, since a thread's apartment cannot be changed once it runs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>Pumps the UI thread's messages until the condition holds, or fails after a minute.</summary>
    public static void Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The document did not reach the expected state.");
            // DoEvents runs queued messages and posted continuations. Async work a form started on
            // this thread can therefore finish while the test waits; without it, a condition set
            // by such work would never become true.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Depth first, each child before its own descendants, in Controls order, and the root itself
    /// is not included; index-based lookups in the tests depend on this order.
    /// </summary>
    public static IEnumerable<T> All<T>(Control root) where T : Control
        => root.Controls.Cast<Control>().SelectMany(child => (child is T found ? [found] : Enumerable.Empty<T>()).Concat(All<T>(child)));

    /// <summary>Calls the control's protected event method, as Windows Forms does on input.</summary>
    public static void Raise(Control control, string method, EventArgs args)
        => control.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, [args.GetType()], null)!.Invoke(control, [args]);

    public static void Run(Action action)
    {
        // The caller blocks on this until the action ends on the UI thread, and exceptions, failed
        // asserts included, are rethrown on the caller. Calling Run from inside an action would
        // block the UI thread on itself.
        var done = new TaskCompletionSource<bool>();
        Work.Add(() =>
        {
            try { action(); done.SetResult(true); }
            catch (Exception exception) { done.SetException(exception); }
        });
        done.Task.GetAwaiter().GetResult();
    }

    private sealed class ControlContext(Control control) : SynchronizationContext
    {
        /// <summary>
        /// Post queues the callback on the control's thread without waiting, while Send waits for
        /// it; CreateCopy hands back the same instance, since the context holds only the control.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => control.BeginInvoke(callback, state);
        public override void Send(SendOrPostCallback callback, object? state) => control.Invoke(callback, state);
        public override SynchronizationContext CreateCopy() => this;
    }
}

public sealed class DocumentTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, created in the
    /// constructor and deleted with its contents in Dispose.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ImageSystem.DocumentTests." + Guid.NewGuid().ToString("N"));

    public DocumentTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void MarkdownRendersHeadingsEmphasisListsAndCode()
    {
        // Rendering to RTF needs no control; only loading the result into a box runs on the UI
        // thread.
        string rtf = MarkdownDocumentForm.RenderMarkdownToRtf(
            "# Title\n\nSome **bold**, *italic* and `code` with a [link](https://example.org) {braces}.\n\n- first\n- second\n1. one\n\n```\nvar x = 1;\n```");
        TestUiThread.Run(() =>
        {
            using var form = new Form();
            var box = new RichTextBox { Dock = DockStyle.Fill };
            form.Controls.Add(box);
            form.Show();
            box.Rtf = rtf;
            string text = box.Text;
            Assert.Contains("Title", text);
            // The Markdown markers must be consumed rather than shown as text.
            Assert.DoesNotContain("#", text);
            Assert.DoesNotContain("*", text);
            Assert.DoesNotContain("`", text);
            // A link is rendered as its text followed by its target in parentheses, and braces,
            // which are special in RTF, come through as plain text.
            Assert.Contains("link (https://example.org) {braces}", text);
            Assert.Contains("first", text);
            Assert.Contains("1.", text);
            Assert.Contains("var x = 1;", text);
            box.Select(text.IndexOf("Title", StringComparison.Ordinal), 5);
            Assert.True(box.SelectionFont.Bold);
            box.Select(text.IndexOf("bold", StringComparison.Ordinal), 4);
            Assert.True(box.SelectionFont.Bold);
            box.Select(text.IndexOf("italic", StringComparison.Ordinal), 6);
            Assert.True(box.SelectionFont.Italic);
            box.Select(text.IndexOf("var x", StringComparison.Ordinal), 5);
            // Code is set in a font other than the box's default.
            Assert.NotEqual(box.Font.Name, box.SelectionFont.Name);
        });
    }

    [Fact]
    public void UserManualAndEveryDocumentManualAreEmbeddedAndRendered()
    {
        string[] manuals = ["Main", "FileBrowser", "ImageViewer", "JsonViewer", "MarkdownViewer", "TextViewer", "Settings",
            "AiEngines", "Tasks", "Log", "LogEntry", "TaskDetails", "TransformationCategories", "TransformationCategory",
            "TransformationChildCategory", "TransformationPrompt", "AiPrompt", "ImageStyles", "ClothingStyles", "ClothingQualities",
            "ImageTransformation", "AiProviderSelection", "AiProviderSelectionProvider", "FileTransfer"];
        var resources = typeof(ApplicationHelpDocumentForm).Assembly.GetManifestResourceNames();
        // Comparing against an empty array makes a failure list every missing resource name,
        // rather than failing on the first one.
        Assert.Equal([], manuals.Where(name => !resources.Contains($"ImageSystem.Manuals.{name}.md")));
        TestUiThread.Run(() =>
        {
            using var help = new ApplicationHelpDocumentForm();
            help.Show();
            // The help document has exactly one tab, titled Manual, which shows the main manual.
            TabPage manual = Assert.Single(help.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>());
            Assert.Equal("Manual", manual.Text);
            Assert.StartsWith("ImageSystem user manual", ((RichTextBox)manual.Controls[0]).Text);
        });
    }

    [Fact]
    public void TextAndJsonDocumentsLoadTheirFileThroughTheQueue()
    {
        string textPath = Path.Combine(_folder, "notes.txt");
        File.WriteAllText(textPath, "alpha\nbeta");
        string jsonPath = Path.Combine(_folder, "data.json");
        File.WriteAllText(jsonPath, "{\"name\":\"demo\",\"items\":[1,2,3]}");
        var failures = new List<string>();
        using var queue = new BackgroundTaskQueue(30);
        TestUiThread.Run(() =>
        {
            // Failures are recorded by the action the form reports, and the list must still be
            // empty at the end.
            using var text = new TextDocumentForm(textPath, queue, (_, action) => failures.Add(action), false);
            text.Show();
            var textBox = TestUiThread.All<TextBox>(text).First();
            // The file is loaded through the queue, so the box fills later, and the wait pumps
            // messages until it does.
            TestUiThread.Until(() => textBox.Text.Length > 0);
            // The file's line feed is shown as Environment.NewLine.
            Assert.Equal("alpha" + Environment.NewLine + "beta", textBox.Text);

            var layout = new WindowLayoutService(Path.Combine(_folder, "layout.json"));
            using var json = new JsonDocumentForm(jsonPath, queue, (_, action) => failures.Add(action), layout);
            json.Show();
            var tree = TestUiThread.All<TreeView>(json).First();
            TestUiThread.Until(() => tree.Nodes.Count > 0);
            tree.Nodes[0].Expand();
            // Expanding the root object shows each property as name and value, with an array
            // summarised by its item count.
            Assert.Equal(["name: \"demo\"", "items: [3 items]"], tree.Nodes[0].Nodes.Cast<TreeNode>().Select(node => node.Text));
            tree.SelectedNode = tree.Nodes[0].Nodes[1];
            // Selecting the items node shows its content in the first text box, which must contain
            // 3.
            Assert.Contains("3", TestUiThread.All<TextBox>(json).First().Text);
        });
        Assert.Empty(failures);
    }

    [Fact]
    public async Task ImagesDecodeFromRasterWebPAndSvgAndSaveAsPng()
    {
        using var source = new SkiaSharp.SKBitmap(4, 3);
        using var skia = SkiaSharp.SKImage.FromBitmap(source);
        // A blank 4 by 3 bitmap encoded as WebP at quality 90 checks that decoding keeps its size.
        using var webp = ImageDocumentForm.DecodeImage(skia.Encode(SkiaSharp.SKEncodedImageFormat.Webp, 90).ToArray(), ".webp");
        using var svg = ImageDocumentForm.DecodeImage(
            System.Text.Encoding.UTF8.GetBytes("<svg xmlns='http://www.w3.org/2000/svg' width='20' height='10'><rect width='20' height='10'/></svg>"), ".svg");
        string path = Path.Combine(_folder, "saved.png");

        // The SVG decoded at its declared 20 by 10 is saved as PNG and decoded again, to check the
        // size survives the round trip.
        await ImageDocumentForm.SaveDecodedImageFromBytesAsync(path, ".png", svg);

        using var saved = ImageDocumentForm.DecodeImage(File.ReadAllBytes(path), ".png");
        Assert.Equal((4, 3), (webp.Width, webp.Height));
        Assert.Equal((20, 10), (saved.Width, saved.Height));
    }

    [Fact]
    public void ExceptionDocumentShowsTheExceptionAndRetryRunsTheRetry()
    {
        var services = new Services();
        var factory = new LocalDocumentFactory(services);
        services.Add<IDocumentFactory>(factory);
        var retried = 0;
        TestUiThread.Run(() =>
        {
            using var owner = new Form { IsMdiContainer = true };
            owner.Show();
            var layout = new WindowLayoutService(Path.Combine(_folder, "layout.json"));
            SharedExceptionDocuments.Show(factory, owner, "Open file",
                new InvalidOperationException("The file is locked."), layout, () => { retried++; return Task.CompletedTask; });
            Form document = Assert.Single(owner.MdiChildren);
            // The first tab's first control holds the text boxes in order: the action, the
            // message, then details that name the exception type.
            var boxes = document.Controls.OfType<TabControl>().Single().TabPages[0].Controls[0].Controls.OfType<TextBox>().ToArray();
            Assert.Equal("Open file", boxes[0].Text);
            Assert.Equal("The file is locked.", boxes[1].Text);
            Assert.Contains(typeof(InvalidOperationException).FullName!, boxes[2].Text);
            var toolbar = document.Controls.OfType<ToolStrip>().First(strip => strip is not StatusStrip);
            toolbar.Items.Cast<ToolStripItem>().Single(item => item.Text == "Retry").PerformClick();
            // The retry delegate is invoked from the toolbar click, and the counter is polled
            // while messages are pumped.
            TestUiThread.Until(() => retried == 1);
        });
    }

    [Fact]
    public void JavaScriptDocumentSavesNamedScriptsThroughTheStore()
    {
        var store = new JavaScriptDocumentStore(Path.Combine(_folder, "scripts.db"));
        using var queue = new BackgroundTaskQueue(30);
        TestUiThread.Run(() =>
        {
            using var document = new JavaScriptDocumentForm(store, queue);
            document.Show();
            // The editor is the second pane of the first split container. Of its text boxes, the
            // single-line one holds the name and the multi-line one the source.
            var boxes = TestUiThread.All<SplitContainer>(document).First().Panel2.Controls[0].Controls.OfType<TextBox>().ToArray();
            var save = document.Controls.OfType<ToolStrip>().First(strip => strip is not StatusStrip).Items.Cast<ToolStripItem>().Single(item => item.Text == "Save");
            boxes.Single(box => !box.Multiline).Text = "greet";
            boxes.Single(box => box.Multiline).Text = "console.log('hi');";
            save.PerformClick();
            var scripts = TestUiThread.All<ListBox>(document).First();
            // The saved script appears in the list once the queued save has finished.
            TestUiThread.Until(() => scripts.Items.Count == 1);
        });
        // The store is read again after the UI work has ended; blocking on the task here runs on
        // the test thread, not on the UI thread.
        var saved = Assert.Single(store.GetDocumentsAsync().GetAwaiter().GetResult());
        Assert.Equal(("greet", "console.log('hi');"), (saved.Name, saved.Source));
    }

    /// <summary>
    /// A minimal provider: GetService returns the instance registered for exactly that type, or
    /// null, and Add replaces any earlier registration.
    /// </summary>
    private sealed class Services : IServiceProvider
    {
        private readonly Dictionary<Type, object> _services = [];
        public void Add<T>(T service) where T : notnull => _services[typeof(T)] = service;
        public object? GetService(Type type) => _services.TryGetValue(type, out var service) ? service : null;
    }

    [Fact]
    public void FactoryFillsParametersTheCallerDoesNotPassFromServices()
    {
        var services = new Services();
        var factory = new LocalDocumentFactory(services);
        services.Add<IDocumentFactory>(factory);
        services.Add(new WindowLayoutService(Path.Combine(_folder, "layout.json")));
        var buffer = new ImageSystem.Services.Logging.ApplicationLogBuffer();
        TestUiThread.Run(() =>
        {
            // Create passes the given arguments to the form and fills the rest from services. A
            // string where a log buffer is expected fits no parameter, so the next line expects
            // InvalidOperationException.
            using var log = factory.Create<ApplicationLogDocumentForm>(buffer);
            Assert.Throws<InvalidOperationException>(() => factory.Create<ApplicationLogDocumentForm>("not a log buffer"));
            // A null retry delegate leaves the exception document without a Retry button.
            using var withoutRetry = factory.Create<SharedExceptionDocumentForm>("Open file", new IOException("gone"), null!);
            Assert.DoesNotContain("Retry", withoutRetry.Controls.OfType<ToolStrip>().SelectMany(strip => strip.Items.Cast<ToolStripItem>()).Select(item => item.Text));
        });
    }
}
