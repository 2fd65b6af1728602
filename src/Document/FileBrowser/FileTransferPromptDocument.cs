/*
 * Lets the user copy or move a fixed set of files into one folder and announces the outcome to the
 * rest of the program. The form normalizes and checks its inputs once, at construction. A Copy or
 * Move click queues the work on the BackgroundTaskQueue, and each file lands under a name that
 * never overwrites an existing one. After success, cancellation or a handled failure,
 * FileTransferNotifications.Publish raises the static Completed event. Closing the form cancels
 * the token given to the queued work.
 */
using ImageSystem.Services.TaskProcessing;
using Serilog;

namespace ImageSystem.Document.FileBrowser;

/// <summary>Raised after a file transfer completes.</summary>
public sealed class FileTransferCompletedEventArgs(string[] sourcePaths, string destination)
    : EventArgs
{
    /// <summary>The original source paths. Moved items no longer exist there.</summary>
    public IReadOnlyList<string> SourcePaths { get; } = sourcePaths.ToArray();

    /// <summary>The user-specified destination folder.</summary>
    public string Destination { get; } = destination;
}

/// <summary>
/// Publishes file-transfer completions.
/// </summary>
public static class FileTransferNotifications
{
    /// <summary>
    /// Static event: handlers stay referenced until they unsubscribe, and they are raised with a
    /// null sender.
    /// </summary>
    public static event EventHandler<FileTransferCompletedEventArgs>? Completed;

    /// <summary>
    /// The event args copy the source array, so later changes to the caller's array do not reach
    /// handlers.
    /// </summary>
    public static void Publish(string[] sourcePaths, string destination) =>
        Completed?.Invoke(null, new FileTransferCompletedEventArgs(sourcePaths, destination));
}

/// <summary>
/// A prompt to copy or move an exact set of already selected files.
/// </summary>
internal sealed class FileTransferPromptDocument : Form
{
    private readonly BackgroundTaskQueue _taskQueue;
    private readonly string[] _sourcePaths;
    private readonly string _destination;
    private readonly Action<Exception, string> _report;
    /// <summary>
    /// Cancelled when the form closes; its token is handed to the queued transfer.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Button _move, _copy;
    private readonly Label _status = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        Padding = new Padding(8)
    };

    public FileTransferPromptDocument(
        BackgroundTaskQueue taskQueue,
        IEnumerable<string> sourcePaths,
        string destination,
        Action<Exception, string> report)
    {
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
        // Sources become absolute and are deduplicated ignoring case, so one file named two ways
        // counts once; the emptiness check runs on this cleaned list.
        _sourcePaths = [.. sourcePaths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)];
        _destination = Path.GetFullPath(destination);
        _report = report;
        if (_sourcePaths.Length == 0)
        {
            throw new ArgumentException("At least one source file is required.", nameof(sourcePaths));
        }

        // Checked once at construction, so the form cannot be created for a folder that is already
        // missing.
        if (!Directory.Exists(_destination))
        {
            throw new DirectoryNotFoundException("The destination folder no longer exists: " + _destination);
        }

        Text = "Copy or move files";
        Size = new Size(520, 240);
        MinimumSize = new Size(420, 200);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 1,
            RowCount = 3
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = $"Transfer {_sourcePaths.Length:N0} selected file(s) to:{Environment.NewLine}{_destination}{Environment.NewLine}{Environment.NewLine}Existing names are preserved by adding a numbered suffix; files are never overwritten.",
            TextAlign = ContentAlignment.TopLeft
        }, 0, 0);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft
        };
        // With right-to-left flow the first control added sits rightmost, so the buttons read
        // Copy, Move, Cancel from left to right.
        buttons.Controls.Add(CreateButton("Cancel", (_, _) => Close()));
        buttons.Controls.Add(_move = CreateButton("Move", async (_, _) => await TransferAsync(move: true)));
        buttons.Controls.Add(_copy = CreateButton("Copy", async (_, _) => await TransferAsync(move: false)));
        layout.Controls.Add(buttons, 0, 1);
        layout.Controls.Add(_status, 0, 2);

        var page = new TabPage("Transfer");
        page.Controls.Add(layout);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(page);
        Controls.Add(tabs);

        FormClosed += (_, _) => _lifetime.Cancel();
    }

    private static Button CreateButton(string label, EventHandler handler)
    {
        var button = new Button
        {
            Text = label,
            AutoSize = true
        };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Runs the whole batch as one queued task that returns the new paths. Files are processed in
    /// order, and the first error stops the batch, leaving earlier files already copied or moved.
    /// </summary>
    private async Task TransferAsync(bool move)
    {
        // Both buttons stay disabled for the whole await, so a second click cannot queue an
        // overlapping transfer.
        _move.Enabled = _copy.Enabled = false;
        try
        {
            var destinations = await _taskQueue.EnqueueAsync(
                move ? "Move files" : "Copy files",
                $"{(move ? "Move" : "Copy")} {_sourcePaths.Length} selected file(s) to {_destination}.",
                context =>
                {
                    var results = new List<string>(_sourcePaths.Length);
                    foreach (var source in _sourcePaths)
                    {
                        // Checked before each file, so cancellation takes effect between files,
                        // not during one.
                        context.CancellationToken.ThrowIfCancellationRequested();
                        if (!File.Exists(source))
                        {
                            throw new FileNotFoundException(
                                "A selected source file no longer exists.",
                                source);
                        }

                        var sourceFolder = Path.GetDirectoryName(source);
                        // A file already in the destination is rejected instead of duplicated
                        // under a numbered name, and the rejection aborts the rest of the batch.
                        if (string.Equals(sourceFolder, _destination, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException(
                                "The file is already in the destination folder: "
                                + Path.GetFileName(source));
                        }

                        // Picks "name (2).ext" and upward when the name is taken; with overwrite
                        // false, the copy also throws if a file appears at that path first.
                        var destination = BrowserFileSystem.GetNonCollidingPath(
                            _destination,
                            Path.GetFileName(source));
                        if (move)
                        {
                            File.Move(source, destination);
                        }
                        else
                        {
                            File.Copy(source, destination, overwrite: false);
                        }

                        results.Add(destination);
                    }

                    // The work is synchronous, so its result is wrapped in a completed task.
                    return Task.FromResult(results.ToArray());
                },
                source: "File system",
                path: _destination,
                cancellationToken: _lifetime.Token);

            _status.Text = (move ? "Moved " : "Copied ") + destinations.Length.ToString("N0") + " file(s).";
            Log.Information(
                "{Operation} {FileCount} files to {DestinationFolder}",
                move ? "Moved" : "Copied",
                destinations.Length,
                _destination);
            // Published with the requested sources, not the new paths, so after a move those
            // sources no longer exist.
            FileTransferNotifications.Publish(_sourcePaths, _destination);
            // On success the form closes with an OK result; on failure or cancellation it stays
            // open with the status text.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
            _status.Text = "File transfer was cancelled.";
            // Files transferred before the cancellation are shown where they now are.
            FileTransferNotifications.Publish(_sourcePaths, _destination);
        }
        catch (Exception exception) when
            (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            Log.Error(exception, "File transfer to {DestinationFolder} failed", _destination);
            // Files transferred before the failure are shown where they now are.
            FileTransferNotifications.Publish(_sourcePaths, _destination);
            _status.Text = "Transfer failed: " + exception.Message;
            // Besides logging, the exception goes to the report callback together with a label
            // naming the requested operation.
            _report(exception, move ? "Move selected files" : "Copy selected files");
        }
        finally
        {
            // The form may have closed during the await, so the buttons are re-enabled only while
            // it is still alive.
            if (!IsDisposed) _move.Enabled = _copy.Enabled = true;
        }
    }
}
