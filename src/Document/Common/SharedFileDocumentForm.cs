/*
 * Base form for windows that show one file. The constructor makes the path absolute, titles the
 * window after the file name and ties a cancellation source to the window's life. A derived
 * constructor builds its tabs with CreateTabs and passes them to InitializeDocument, which docks
 * them, adds the status bar and, when the form is first shown, reads the file through the task
 * queue and hands the text to the derived class's callback. Load failures and later ones go
 * through HandleFailure, which logs, updates the status bar and raises the reportFailure callback.
 */
using System.Globalization;
using ImageSystem.Services.TaskProcessing;
using Serilog;

namespace ImageSystem.Document.Common;

/// <summary>Base of the documents that show one file: its path, tabs, loading through the task queue and failure reporting.</summary>
public abstract class SharedFileDocumentForm : Form
{
    private readonly BackgroundTaskQueue _taskQueue;
    private readonly Action<Exception, string> _reportFailure;
    /// <summary>
    /// Its token is passed to the queued read, so closing the window cancels a load that is still
    /// pending.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    protected SharedFileDocumentForm(string filePath, BackgroundTaskQueue taskQueue, Action<Exception, string> reportFailure)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // A relative path is resolved against the current directory once, so later changes of that
        // directory do not move FilePath.
        FilePath = Path.GetFullPath(filePath);
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
        _reportFailure = reportFailure ?? throw new ArgumentNullException(nameof(reportFailure));
        Text = Path.GetFileName(FilePath);
        Size = new Size(900, 680);
        MinimumSize = new Size(600, 400);
        FormClosed += (_, _) =>
        {
            // Cancel must come before Dispose, because cancelling a disposed source throws
            // ObjectDisposedException.
            _lifetime.Cancel();
            _lifetime.Dispose();
        };
    }

    public string FilePath { get; }

    protected ToolStripStatusLabel Status { get; } = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };

    protected TabControl CreateTabs() => new() { Dock = DockStyle.Fill };

    /// <summary>Adds the tabs and the status bar, then loads the file through the task queue once the document is shown.</summary>
    protected void InitializeDocument(TabControl tabs, string kind, Action<string> show)
    {
        // The fill control is added before the status strip, so WinForms docks it last and it
        // takes only the space the strip leaves.
        Controls.Add(tabs);
        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(Status);
        Controls.Add(statusStrip);
        Status.Text = "Loading...";
        // Shown is raised once per form, so the file is read once. LoadTextAsync catches its own
        // exceptions, so none escape this async handler.
        Shown += async (_, _) => await LoadTextAsync(kind, show);
    }

    private async Task LoadTextAsync(string kind, Action<string> show)
    {
        // Read before the await, while the source cannot yet be disposed, so the catch filter
        // checks the same token the queue received.
        CancellationToken token = _lifetime.Token;
        try
        {
            string text = await _taskQueue.EnqueueAsync("Open " + kind, $"Load {kind} document {FilePath}.",
                context => File.ReadAllTextAsync(FilePath, context.CancellationToken), "Document", FilePath, token);
            // The window may close during the read. In that case the text is dropped and the
            // callback is never given disposed controls.
            if (!IsDisposed)
                show(text);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // A cancellation that did not come from closing the window reaches this catch and is
            // reported like any other failure.
            HandleFailure(exception, "Open " + kind);
        }
    }

    protected void HandleFailure(Exception exception, string action)
    {
        // Logging happens even after disposal; only the UI updates are skipped.
        Log.Error(exception, "{Action} failed for {FilePath}", action, FilePath);
        if (IsDisposed)
            return;
        Status.Text = $"{action} failed: {exception.Message}";
        _reportFailure(exception, action);
    }

    /// <summary>
    /// Builds multi-line text for a file. A missing file adds only a notice after name and folder.
    /// The size uses "N0", so 1234567 shows as "1,234,567" in an English culture.
    /// </summary>
    protected static string FileProperties(string path)
    {
        var file = new FileInfo(path);
        string text = $"File: {file.Name}{Environment.NewLine}Folder: {file.DirectoryName}";
        return !file.Exists
            ? text + Environment.NewLine + "The file does not exist."
            : text + Environment.NewLine + $"Size: {file.Length.ToString("N0", CultureInfo.CurrentCulture)} bytes"
                + Environment.NewLine + $"Created: {file.CreationTime.ToString("g", CultureInfo.CurrentCulture)}"
                + Environment.NewLine + $"Modified: {file.LastWriteTime.ToString("g", CultureInfo.CurrentCulture)}";
    }
}
