/*
 * Displays one background task, found by id across all supplied task sources, as a window with a
 * one-line summary and a grid of its activity entries. Three paths refresh it: source Updated
 * events (passed to the UI thread), a one-second timer that redraws only the summary so elapsed
 * time keeps moving, and the Refresh button. Each refresh queries the sources again rather than
 * keeping a snapshot. Source subscriptions are made in the constructor and the timer starts on
 * Shown, and both are released on FormClosed. Copy details formats the same lookup as text for the
 * clipboard and reports the outcome in the status bar.
 */
namespace ImageSystem.Document.Common;

using System.ComponentModel;
using System.Linq;
using System.Text;
using Serilog;
using ImageSystem.Services.TaskProcessing;

public sealed class BackgroundTaskDetailsDocumentForm : Form
{
    /// <summary>
    /// Copied to an array so the same sources that are subscribed here are the ones unsubscribed on
    /// close.
    /// </summary>
    private readonly IBackgroundTaskSource[] _sources;
    private readonly Guid _taskId;
    public Guid TaskId => _taskId;
    private readonly System.Windows.Forms.Timer _elapsedTimer = new() { Interval = 1000 };
    private readonly Label _summary = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
    private readonly TaskDataGridView _activity = new()
    {
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AutoGenerateColumns = false,
        BackgroundColor = SystemColors.Window,
        Dock = DockStyle.Fill,
        ReadOnly = true,
        RowHeadersVisible = false,
    };

    public BackgroundTaskDetailsDocumentForm(IEnumerable<IBackgroundTaskSource> sources, Guid taskId)
    {
        _sources = [.. sources];
        _taskId = taskId;
        Text = "Background Task Details";
        MinimumSize = new(680, 460);
        Size = new(960, 660);
        _activity.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Time", Width = 180, SortMode = DataGridViewColumnSortMode.Automatic });
        _activity.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Update type", Width = 160, SortMode = DataGridViewColumnSortMode.Automatic });
        _activity.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Plan, progress, and results", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.Automatic });
        ToolStrip toolbar = new() { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        ToolStripStatusLabel copyStatus = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        toolbar.Items.Add(new ToolStripButton("Refresh", null, (_, _) => RefreshTask()));
        toolbar.Items.Add(new ToolStripButton("Copy details", null, (_, _) => CopyTaskDetails(copyStatus)));
        // The Fill grid is added before the Top summary because WinForms docks the last-added
        // control first; in the other order the grid would extend under the label.
        TabPage processedItems = new("Processed items") { Controls = { _activity, _summary } };
        TabControl tabs = new() { Dock = DockStyle.Fill };
        tabs.TabPages.Add(processedItems);
        StatusStrip statusBar = new();
        statusBar.Items.Add(copyStatus);
        Controls.Add(tabs);
        Controls.Add(statusBar);
        Controls.Add(toolbar);
        foreach (IBackgroundTaskSource source in _sources)
        {
            source.Updated += OnSourceUpdated;
        }
        // Timer ticks pass false so the grid is not rebuilt every second; only the summary, with
        // its elapsed time, changes.
        _elapsedTimer.Tick += (_, _) => RefreshTask(false);
        // Unsubscribing stops sources from calling into a closed form, and their event delegates
        // would otherwise keep the form reachable.
        FormClosed += (_, _) =>
        {
            _elapsedTimer.Stop();
            _elapsedTimer.Dispose();
            foreach (IBackgroundTaskSource source in _sources)
            {
                source.Updated -= OnSourceUpdated;
            }
        };
        Shown += (_, _) =>
        {
            RefreshTask();
            _elapsedTimer.Start();
        };
        DocumentManuals.Append(this, "TaskDetails");
    }

    private void OnSourceUpdated(object? sender, EventArgs e)
    {
        // BeginInvoke needs a window handle, so events that arrive before the handle exists or
        // during disposal are dropped.
        if (IsDisposed || Disposing || !IsHandleCreated)
        {
            return;
        }
        // Updated may be raised off the UI thread, so the refresh is queued there without blocking
        // the code that raised the event.
        if (InvokeRequired)
        {
            BeginInvoke(() => RefreshTask());
            return;
        }
        RefreshTask();
    }

    private void CopyTaskDetails(ToolStripStatusLabel status)
    {
        // When more than one source reports the same id, the first in source order wins.
        BackgroundTaskSnapshot? task = _sources.SelectMany(source => source.GetTasks()).FirstOrDefault(item => item.Id == _taskId);
        if (task is null)
        {
            status.Text = "This task is no longer available.";
            return;
        }

        StringBuilder details = new();
        details.AppendLine($"Task: {task.Name}")
            .AppendLine($"Status: {task.Status}")
            .AppendLine($"Category: {task.Category}")
            .AppendLine($"Purpose: {task.Purpose}")
            .AppendLine($"Created: {task.CreatedUtc.ToLocalTime():g}")
            .AppendLine($"Started: {task.StartedUtc?.ToLocalTime().ToString("g") ?? "Not started"}")
            .AppendLine($"Completed: {task.CompletedUtc?.ToLocalTime().ToString("g") ?? "Not completed"}")
            .AppendLine($"Current action: {task.CurrentAction ?? "Idle"}");
        if (task.ParentTaskName is not null)
        {
            details.AppendLine($"Parent: {task.ParentTaskName}");
        }
        if (task.Error is not null)
        {
            details.AppendLine($"Error: {task.Error}");
        }
        details.AppendLine().AppendLine("Activity:");
        // The copied text lists activity oldest first, while the grid is filled newest first.
        foreach (BackgroundTaskActivity activity in task.Activity.OrderBy(activity => activity.Timestamp))
        {
            details.AppendLine($"[{activity.Timestamp.ToLocalTime():g}] {activity.Action}: {activity.Details}");
        }

        // Only ExternalException and InvalidOperationException are handled here; any other
        // exception propagates.
        try
        {
            Clipboard.SetText(details.ToString());
            status.Text = "Task details copied to the clipboard.";
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            Log.Error(ex, "Unable to copy details for background task {TaskId}", _taskId);
            status.Text = "Unable to copy task details: " + ex.Message;
        }
    }

    private void RefreshTask(bool refreshActivity = true)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }
        BackgroundTaskSnapshot? task = _sources.SelectMany(source => source.GetTasks()).FirstOrDefault(item => item.Id == _taskId);
        if (task is null)
        {
            // The previous title and grid rows stay as they are; only the summary says the task is
            // gone.
            _summary.Text = "This task is no longer available.";
            return;
        }
        Text = task.Name;
        // Elapsed runs from the start, or from creation if the task never started, to completion
        // or now. For example, started 10:00:00 and still running at 10:02:30 gives 0:02:30 with
        // the "g" format.
        DateTimeOffset started = task.StartedUtc ?? task.CreatedUtc;
        TimeSpan elapsed = (task.CompletedUtc ?? DateTimeOffset.UtcNow) - started;
        _summary.Text = $"{task.Name} | {task.Status} | {task.Category} | Purpose: {task.Purpose} | Current: {task.CurrentAction ?? "Idle"} | Elapsed: {elapsed:g}"
            + (task.ParentTaskName is null ? string.Empty : " | Parent: " + task.ParentTaskName)
            + (task.Error is null ? string.Empty : " | Error: " + task.Error);
        if (!refreshActivity)
        {
            return;
        }
        // Sort column, direction and current row are captured first because Rows.Clear discards
        // them.
        DataGridViewColumn? sortColumn = _activity.SortedColumn;
        // SortOrder.None maps to Ascending, but the direction is used only when a sorted column
        // exists.
        ListSortDirection sortDirection = _activity.SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        BackgroundTaskActivity? selectedActivity = _activity.CurrentRow?.Tag as BackgroundTaskActivity;
        _activity.Rows.Clear();
        // Rows are added newest first, and this order holds unless a column sort was active.
        foreach (BackgroundTaskActivity activity in task.Activity.OrderByDescending(item => item.Timestamp))
        {
            int row = _activity.Rows.Add(activity.Timestamp.ToLocalTime().ToString("g"), activity.Action, activity.Details);
            // The activity object is kept in Tag so the selection can be found again after the
            // rebuild.
            _activity.Rows[row].Tag = activity;
        }
        if (sortColumn is not null && _activity.Columns.Contains(sortColumn))
        {
            _activity.Sort(sortColumn, sortDirection);
        }
        if (selectedActivity is not null)
        {
            // A row is reselected only if its tag is equal under == to the previously selected
            // activity; if none matches, nothing is selected.
            int restored = _activity.Rows.Cast<DataGridViewRow>().ToList().FindIndex(row => row.Tag is BackgroundTaskActivity candidate && candidate == selectedActivity);
            if (restored >= 0)
            {
                _activity.Rows[restored].Selected = true;
                // Setting CurrentCell also moves the current row, so the next refresh captures
                // this selection again.
                _activity.CurrentCell = _activity.Rows[restored].Cells[0];
            }
        }
    }
}
