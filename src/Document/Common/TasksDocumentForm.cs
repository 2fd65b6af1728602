/*
 * Shows the background tasks reported by one or more task sources in a Windows Forms window, with
 * the selected task's activity log below the task list. From this window the user can delete
 * queued tasks, cancel running ones, retry or remove failed and finished tasks, copy a task's
 * details, and open a details window for a task. RefreshRows rebuilds the task grid from fresh
 * snapshots and keeps the selection, current column and scroll position by task id. It runs when
 * the form is shown, on filter changes, from the toolbar or F5, and from the sources' Updated
 * events, which are merged into one queued refresh. Between rebuilds a one-second timer updates
 * only the elapsed times and the summary. Both paths feed UpdateLongRunningPrompts, which offers
 * cancellation of each running task once per configured interval.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ImageSystem.Document.Shared;
using ImageSystem.Services.TaskProcessing;
using Serilog;

namespace ImageSystem.Document.Common;

public sealed class TasksDocumentForm : Form
{
    /// <summary>
    /// Sources with duplicates removed; every query, action and subscription loops over all of
    /// them.
    /// </summary>
    private readonly IBackgroundTaskSource[] _sources;
    private readonly WindowLayoutService? _windowLayout;
    private readonly IDocumentFactory _documentFactory;
    /// <summary>
    /// Called each time a due time is computed, so a changed interval takes effect on the next
    /// computation rather than being fixed at construction.
    /// </summary>
    private readonly Func<int> _getCancellationPromptIntervalSeconds;
    private readonly TaskDataGridView _tasks;
    private readonly TaskDataGridView _activity;
    private readonly Label _summary;
    private readonly ToolStripStatusLabel _status;
    /// <summary>
    /// Drives RefreshElapsedTimes once per second; it is started in the Shown handler and stopped
    /// and disposed in the FormClosed handler.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 1000 };
    /// <summary>
    /// UTC time at which each running task's next cancellation prompt is due; entries are dropped
    /// once the task is no longer reported as running.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _nextLongRunningPrompt = [];
    /// <summary>
    /// Tasks already prompted at least once; only for these is the stored due time used instead of
    /// start time plus interval.
    /// </summary>
    private readonly HashSet<Guid> _promptedLongRunningTasks = [];
    /// <summary>
    /// Prompt forms that are currently open, keyed by task id, so a task never gets a second prompt
    /// and prompts can be closed when their task stops running.
    /// </summary>
    private readonly Dictionary<Guid, TaskCancellationPromptForm> _openCancellationPrompts = [];
    /// <summary>
    /// Snapshots from the last RefreshRows, used by sorting and copying so both read the same data
    /// the rows were built from.
    /// </summary>
    private readonly Dictionary<Guid, BackgroundTaskSnapshot> _taskSnapshotsById = [];
    private readonly ComboBox _statusFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    /// <summary>
    /// Remembered task-grid sort, re-applied after each rebuild because rows are re-added in
    /// creation order; the direction only matters once a column name is set.
    /// </summary>
    private string? _sortColumnName;
    private ListSortDirection _sortDirection = ListSortDirection.Descending;
    /// <summary>
    /// True while RefreshRows rebuilds the grid, so SelectionChanged does not reload the activity
    /// grid for every temporary selection.
    /// </summary>
    private bool _refreshingRows;
    /// <summary>
    /// Merges bursts of source Updated events into a single queued refresh.
    /// </summary>
    private bool _refreshPending;

    public TasksDocumentForm(
        IEnumerable<IBackgroundTaskSource> sources,
        WindowLayoutService? windowLayout,
        IDocumentFactory documentFactory,
        Func<int> getCancellationPromptIntervalSeconds)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // Duplicates are removed before the emptiness check, so a list holding only repeats of one
        // source still passes.
        _sources = sources.Distinct().ToArray();
        if (_sources.Length == 0) throw new ArgumentException("At least one task source is required.", nameof(sources));

        _windowLayout = windowLayout;
        _documentFactory = documentFactory ?? throw new ArgumentNullException(nameof(documentFactory));
        _getCancellationPromptIntervalSeconds = getCancellationPromptIntervalSeconds ?? throw new ArgumentNullException(nameof(getCancellationPromptIntervalSeconds));
        Text = "Tasks";
        MinimumSize = new Size(850, 560);
        Size = new Size(1200, 780);

        _tasks = new()
        {
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AutoGenerateColumns = false,
            BackgroundColor = SystemColors.Window,
            Dock = DockStyle.Fill,
            MultiSelect = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        _activity = new TaskDataGridView
        {
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AutoGenerateColumns = false,
            BackgroundColor = SystemColors.Window,
            Dock = DockStyle.Fill,
            MultiSelect = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        _summary = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };

        // Column order must match the positional values passed to Rows.Add in RefreshRows: Action
        // is index 0, which the double-click handler and the tooltip code rely on, and Copy is
        // last.
        AddTaskActionColumn();
        AddTaskColumn("Provider", "Category / provider", 150);
        AddTaskColumn("Name", "Task", 220);
        AddTaskColumn("Started", "Start time", 150);
        AddTaskColumn("Status", "Status", 110);
        AddTaskColumn("Elapsed", "Running time", 115);
        AddTaskColumn("Description", "Description", 340);
        AddTaskCopyColumn();
        AddActivityColumn("Timestamp", "Time", 170);
        AddActivityColumn("Action", "Update type", 140);
        AddActivityColumn("Details", "Plan, progress, and results", 680);

        var tasksTab = new TabPage("Tasks");
        var taskSplit = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        taskSplit.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        taskSplit.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        var detailsHost = new Panel { Dock = DockStyle.Fill };
        // Added before the summary so that the top-docked summary claims its strip first and the
        // fill-docked activity grid takes the space left.
        detailsHost.Controls.Add(_activity);
        detailsHost.Controls.Add(_summary);
        taskSplit.Controls.Add(_tasks, 0, 0);
        taskSplit.Controls.Add(detailsHost, 0, 1);
        tasksTab.Controls.Add(taskSplit);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(tasksTab);

        var toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        // Apart from "All statuses", these labels must match GetStatusText output, because
        // FilterTasks compares against that text.
        _statusFilter.Items.AddRange(["All statuses", "Queued", "Running", "Finished", "Finished (cancelled)", "Failed"]);
        _statusFilter.SelectedIndex = 0;
        // Subscribed after SelectedIndex is set, so the initial selection does not trigger a
        // refresh before the form is shown.
        _statusFilter.SelectedIndexChanged += (_, _) => RefreshRows();
        toolbar.Items.Add(new ToolStripLabel("Status:"));
        toolbar.Items.Add(new ToolStripControlHost(_statusFilter));
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(new ToolStripButton("Remove finished tasks", null, (_, _) => ClearFinishedTasks()));
        toolbar.Items.Add(new ToolStripButton("Remove failed tasks", null, (_, _) => ClearFailedTasks()));
        toolbar.Items.Add(new ToolStripButton("Retry failed tasks", null, (_, _) => RetryAllFailedTasks()));
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(new ToolStripButton("Open task details", null, (_, _) => OpenSelectedTask()));
        toolbar.Items.Add(new ToolStripButton("Refresh", null, (_, _) => RefreshRows()));

        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);

        Controls.Add(tabs);
        Controls.Add(toolbar);
        Controls.Add(statusStrip);

        // Columns use programmatic sort mode, so header clicks do not sort by themselves;
        // SortGridByHeader starts each sort and these handlers supply the comparisons.
        _tasks.SortCompare += CompareTaskRows;
        _tasks.ColumnHeaderMouseClick += (_, args) => SortGridByHeader(_tasks, args.ColumnIndex);
        _activity.SortCompare += CompareActivityRows;
        _activity.ColumnHeaderMouseClick += (_, args) => SortGridByHeader(_activity, args.ColumnIndex);
        _tasks.SelectionChanged += (_, _) =>
        {
            // During a rebuild this is skipped; RefreshRows reloads the activity once at its end.
            if (!_refreshingRows) RefreshSelectedActivity();
        };
        _tasks.CellContentClick += (_, args) =>
        {
            // A click on the header row arrives with RowIndex -1 and is ignored.
            if (args.RowIndex < 0) return;
            if (_tasks.Columns[args.ColumnIndex].Name == "Action")
                PerformTaskRowAction(args.RowIndex);
            else if (_tasks.Columns[args.ColumnIndex].Name == "Copy")
                CopyTaskDetails(_tasks.Rows[args.RowIndex]);
        };
        _tasks.CellDoubleClick += (_, args) =>
        {
            // Column 0 holds the Action button, so a double-click there does not also open the
            // details window.
            if (args.RowIndex >= 0 && args.ColumnIndex != 0) OpenSelectedTask();
        };
        _tasks.KeyDown += OnTaskGridKeyDown;
        _tasks.InsertKeyPressed += (_, _) => _status.Text = "Tasks cannot be added manually.";
        _activity.InsertKeyPressed += (_, _) => _status.Text = "Task activity is read-only.";
        foreach (var source in _sources) source.Updated += OnSourceUpdated;
        _refreshTimer.Tick += (_, _) => RefreshElapsedTimes();
        // Unsubscribing from the sources stops their events from reaching a closed form. The
        // prompts are closed over a copy of the dictionary because each prompt's own FormClosed
        // handler removes its entry.
        FormClosed += (_, _) =>
        {
            _refreshTimer.Stop();
            _refreshTimer.Dispose();
            foreach (var source in _sources) source.Updated -= OnSourceUpdated;
            foreach (var prompt in _openCancellationPrompts.Values.ToArray()) prompt.Close();
            _openCancellationPrompts.Clear();
        };
        // The first load and the timer start wait until the form is shown.
        Shown += (_, _) =>
        {
            RefreshRows();
            _refreshTimer.Start();
        };
    }

    public void RefreshRows()
    {
        // Calls queued through BeginInvoke can still arrive after the form has closed.
        if (IsDisposed || Disposing) return;
        // Selection, current column and top visible row are captured as a task id and a column
        // name, because row indices change when the grid is rebuilt.
        var selectedTaskId = GetSelectedTask()?.Id;
        var currentColumn = _tasks.CurrentCell?.OwningColumn?.Name;
        var firstVisibleRowIndex = _tasks.Rows.Count > 0 ? _tasks.FirstDisplayedScrollingRowIndex : (int?)null;
        var firstVisibleTaskId = firstVisibleRowIndex is >= 0 and var firstRowIndex && firstRowIndex < _tasks.Rows.Count
                                 && _tasks.Rows[firstRowIndex].Tag is Guid visibleTaskId
            ? visibleTaskId
            : (Guid?)null;
        // Newest-created tasks come first; this stays the display order when no sort column has
        // been chosen.
        var tasks = _sources
            .SelectMany(source => source.GetTasks())
            .OrderByDescending(task => task.CreatedUtc)
            .ToArray();
        // The cache holds every task, not only the filtered ones. Ids must be unique across
        // sources, because Dictionary.Add throws on a duplicate key.
        _taskSnapshotsById.Clear();
        foreach (var task in tasks) _taskSnapshotsById.Add(task.Id, task);
        var visibleTasks = FilterTasks(tasks);
        _refreshingRows = true;
        _tasks.SuspendLayout();
        _tasks.Rows.Clear();
        for (var index = 0; index < visibleTasks.Length; index++)
        {
            var task = visibleTasks[index];
            // Start time is shown in local time in the short "g" format, and is empty for tasks
            // that have not started.
            var rowIndex = _tasks.Rows.Add(
                GetRowActionText(task.Status),
                task.Category,
                task.Name,
                task.StartedUtc?.ToLocalTime().ToString("g") ?? string.Empty,
                GetStatusText(task.Status),
                FormatElapsed(task),
                task.Purpose,
                "Copy");
            var row = _tasks.Rows[rowIndex];
            // The task id in Tag is how every handler maps a row back to its task.
            row.Tag = task.Id;
            row.DefaultCellStyle.BackColor = GetStatusColor(task.Status);
            row.Cells[0].ToolTipText = task.Status switch
            {
                BackgroundTaskStatus.Waiting => "Delete this queued task before it starts.",
                BackgroundTaskStatus.Running => "Request cancellation of this running task.",
                _ => string.Empty
            };
        }

        if (_sortColumnName is not null && _tasks.Columns.Contains(_sortColumnName))
            _tasks.Sort(_tasks.Columns[_sortColumnName], _sortDirection);

        _tasks.ResumeLayout();

        // If the previously selected task is gone or filtered out, selection falls back to the
        // first row; an empty grid leaves nothing selected.
        var selectedRowIndex = selectedTaskId is { } taskId
            ? _tasks.Rows.Cast<DataGridViewRow>().ToList().FindIndex(row => row.Tag is Guid candidate && candidate == taskId)
            : -1;
        if (selectedRowIndex < 0 && _tasks.Rows.Count > 0) selectedRowIndex = 0;
        if (selectedRowIndex >= 0)
        {
            _tasks.Rows[selectedRowIndex].Selected = true;
            var columnIndex = currentColumn is not null && _tasks.Columns.Contains(currentColumn)
                ? _tasks.Columns[currentColumn].Index
                : 0;
            // Setting CurrentCell matters because GetSelectedTask reads CurrentRow, so the
            // activity reload below shows the row that was just selected.
            _tasks.CurrentCell = _tasks.Rows[selectedRowIndex].Cells[columnIndex];
        }

        // The scroll position is restored by task id; if that task is no longer listed, the grid
        // keeps the scroll position it chose itself.
        if (firstVisibleTaskId is { } visibleId)
        {
            var visibleIndex = _tasks.Rows
                    .Cast<DataGridViewRow>()
                    .ToList()
                    .FindIndex(row => row.Tag is Guid candidate && candidate == visibleId);

            if (visibleIndex >= 0)
                _tasks.FirstDisplayedScrollingRowIndex = visibleIndex;
        }

        _refreshingRows = false;
        // Counts cover all tasks, not only the filtered ones, and cancelled tasks count as
        // finished: 2 completed and 1 cancelled give "3 finished".
        _status.Text = $"{tasks.Length} task(s): "
                       + $"{tasks.Count(task => task.Status == BackgroundTaskStatus.Waiting)} queued, "
                       + $"{tasks.Count(task => task.Status == BackgroundTaskStatus.Running)} running, "
                       + $"{tasks.Count(task => task.Status is BackgroundTaskStatus.Completed or BackgroundTaskStatus.Cancelled)} finished, "
                       + $"{tasks.Count(task => task.Status == BackgroundTaskStatus.Failed)} failed.";
        RefreshSelectedActivity();
        UpdateLongRunningPrompts(tasks);
    }

    private BackgroundTaskSnapshot[] FilterTasks(BackgroundTaskSnapshot[] tasks)
    {
        var selectedStatus = _statusFilter.SelectedItem as string;
        // An empty selection or "All statuses" returns the input array without copying it.
        if (string.IsNullOrWhiteSpace(selectedStatus) || selectedStatus == "All statuses") return tasks;
        // The "Finished" filter matches only Completed tasks, because cancelled tasks display as
        // "Finished (cancelled)".
        return tasks.Where(task => GetStatusText(task.Status)
              .Equals(selectedStatus, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    private static string FormatElapsed(BackgroundTaskSnapshot task)
    {
        // Tasks that have not started show an empty cell.
        if (task.StartedUtc is not { } started) return string.Empty;
        // Running tasks are measured up to now and finished tasks up to CompletedUtc; a negative
        // span is clamped to zero. With "g", 65.5 seconds displays as "0:01:05.5".
        var elapsed = (task.CompletedUtc ?? DateTimeOffset.UtcNow) - started;
        return (elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed).ToString("g");
    }

    /// <summary>
    /// Only queued and running rows get button text. For other statuses the button is blank, and
    /// clicking it leaves the state-changed message in the status bar.
    /// </summary>
    private static string GetRowActionText(BackgroundTaskStatus status) => status switch
    {
        BackgroundTaskStatus.Waiting => "Delete",
        BackgroundTaskStatus.Running => "Cancel",
        _ => string.Empty
    };

    /// <summary>
    /// Status values not listed here fall back to the enum name.
    /// </summary>
    private static string GetStatusText(BackgroundTaskStatus status) => status switch
    {
        BackgroundTaskStatus.Waiting => "Queued",
        BackgroundTaskStatus.Running => "Running",
        BackgroundTaskStatus.Completed => "Finished",
        BackgroundTaskStatus.Failed => "Failed",
        BackgroundTaskStatus.Cancelled => "Finished (cancelled)",
        _ => status.ToString()
    };

    /// <summary>
    /// Timer path: only the Elapsed cells and the summary change, so selection and scrolling are
    /// left alone. New tasks, status changes and filtering wait for the next RefreshRows. Rows
    /// whose task is missing keep their old text.
    /// </summary>
    private void RefreshElapsedTimes()
    {
        if (IsDisposed || Disposing) return;
        var tasks = _sources.SelectMany(source => source.GetTasks()).ToArray();
        var tasksById = tasks.ToDictionary(task => task.Id);
        foreach (DataGridViewRow row in _tasks.Rows)
        {
            if (row.Tag is not Guid taskId || !tasksById.TryGetValue(taskId, out var task)) continue;
            row.Cells["Elapsed"].Value = FormatElapsed(task);
        }

        // Refreshes the summary's elapsed time; the activity grid is not rebuilt here.
        if (GetSelectedTask() is { } selected) _summary.Text = BuildTaskSummary(selected);
        UpdateLongRunningPrompts(tasks);
    }

    /// <summary>
    /// The summary shows the raw enum name for status, unlike the display text the grid uses.
    /// </summary>
    private static string BuildTaskSummary(BackgroundTaskSnapshot task) => $"{task.Name} | {task.Status} | {task.Category} | "
                                                                          + $"Purpose: {task.Purpose} | Current: {task.CurrentAction ?? "Idle"} | "
                                                                          + $"Elapsed: {FormatElapsed(task)}" + (task.ParentTaskName is null
                                                                                  ? string.Empty
                                                                                  : " | Parent: " + task.ParentTaskName) + (task.Error is null
                                                                                                                               ? string.Empty
                                                                                                                               : " | Error: " + task.Error);

    /// <summary>
    /// Decides when each running task gets a cancellation prompt and keeps the three prompt
    /// dictionaries in step with the set of running tasks.
    /// </summary>
    private void UpdateLongRunningPrompts(IReadOnlyList<BackgroundTaskSnapshot> tasks)
    {
        var now = DateTimeOffset.UtcNow;
        var runningTasks = tasks
           .Where(task => task.Status == BackgroundTaskStatus.Running)
           .ToDictionary(task => task.Id);
        // First, bookkeeping is dropped for tasks no longer running, and any prompt still open for
        // them is closed.
        foreach (var taskId in _nextLongRunningPrompt.Keys.Where(id => !runningTasks.ContainsKey(id)).ToArray())
        {
            _nextLongRunningPrompt.Remove(taskId);
            _promptedLongRunningTasks.Remove(taskId);
            if (_openCancellationPrompts.Remove(taskId, out var openPrompt)) openPrompt.Close();
        }

        foreach (var task in runningTasks.Values)
        {
            var startedUtc = task.StartedUtc ?? task.CreatedUtc;
            // A task not yet prompted is due at its start time plus the interval (its creation
            // time if it has no start time), recomputed on every pass. With a 300-second interval,
            // a task started at T is first due at T+300.
            var dueUtc = _promptedLongRunningTasks.Contains(task.Id) && _nextLongRunningPrompt.TryGetValue(task.Id, out var nextPromptUtc)
                ? nextPromptUtc
                : startedUtc.AddSeconds(_getCancellationPromptIntervalSeconds());
            // While a prompt is open no second prompt is shown; the due time is still stored so
            // the removal loop above tracks the task.
            if (now < dueUtc || _openCancellationPrompts.ContainsKey(task.Id))
            {
                _nextLongRunningPrompt[task.Id] = dueUtc;
                continue;
            }

            var elapsed = now - startedUtc;
            // The callback captures the task id, so the answer is applied to the right task even
            // if other prompts are open.
            var prompt = _documentFactory.Create<TaskCancellationPromptForm>(task.Name, elapsed, (bool cancel) => OnLongRunningPromptResponse(task.Id, cancel));
            _promptedLongRunningTasks.Add(task.Id);
            // The next prompt is counted from when this one is shown; a prompt shown at T+300 with
            // a 300-second interval schedules T+600, unless the answer resets it.
            _nextLongRunningPrompt[task.Id] = now.AddSeconds(_getCancellationPromptIntervalSeconds());
            _openCancellationPrompts[task.Id] = prompt;
            // Closing the prompt without answering only frees the slot; the next prompt still
            // comes at the stored time.
            prompt.FormClosed += (_, _) => _openCancellationPrompts.Remove(task.Id);
            prompt.Show(this);
        }
    }

    private void OnLongRunningPromptResponse(Guid taskId, bool cancelTask)
    {
        // Removed here as well as in the FormClosed handler, so a later pass does not treat the
        // prompt as still open.
        _openCancellationPrompts.Remove(taskId);
        if (cancelTask)
        {
            // Cancellation is tried source by source until one accepts it. Whether or not any
            // source accepts, the task's prompt bookkeeping is cleared.
            foreach (var source in _sources)
            {
                if (!source.Cancel(taskId)) continue;
                _nextLongRunningPrompt.Remove(taskId);
                _promptedLongRunningTasks.Remove(taskId);
                return;
            }

            _nextLongRunningPrompt.Remove(taskId);
            _promptedLongRunningTasks.Remove(taskId);
            return;
        }

        // On "keep running", the next prompt is counted from the moment of the answer: answering
        // at T+360 with a 300-second interval moves it to T+660.
        if (_sources.SelectMany(source => source.GetTasks()).Any(task => task.Id == taskId && task.Status == BackgroundTaskStatus.Running)) _nextLongRunningPrompt[taskId] = DateTimeOffset.UtcNow.AddSeconds(
            _getCancellationPromptIntervalSeconds());
    }

    /// <summary>
    /// UseColumnTextForButtonValue is false, so each button shows its own cell value ("Delete",
    /// "Cancel" or blank).
    /// </summary>
    private void AddTaskActionColumn() => _tasks.Columns.Add(new DataGridViewButtonColumn
    {
        Name = "Action",
        HeaderText = string.Empty,
        Width = 82,
        MinimumWidth = 82,
        SortMode = DataGridViewColumnSortMode.Programmatic,
        UseColumnTextForButtonValue = false
    });

    /// <summary>
    /// Only Description fills the remaining width; the other columns keep their given widths.
    /// </summary>
    private void AddTaskColumn(string name, string header, int width) => _tasks.Columns.Add(new DataGridViewTextBoxColumn
    {
        Name = name,
        HeaderText = header,
        Width = width,
        SortMode = DataGridViewColumnSortMode.Programmatic,
        AutoSizeMode = name == "Description" ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None
    });

    /// <summary>
    /// Every button shows the column's "Copy" text; the column cannot be sorted.
    /// </summary>
    private void AddTaskCopyColumn() => _tasks.Columns.Add(new DataGridViewButtonColumn
    {
        Name = "Copy",
        HeaderText = string.Empty,
        Text = "Copy",
        Width = 72,
        MinimumWidth = 72,
        SortMode = DataGridViewColumnSortMode.NotSortable,
        UseColumnTextForButtonValue = true
    });

    private void AddActivityColumn(string name, string header, int width) => _activity.Columns.Add(new DataGridViewTextBoxColumn
    {
        Name = name,
        HeaderText = header,
        Width = width,
        SortMode = DataGridViewColumnSortMode.Programmatic
    });

    /// <summary>
    /// Toggles the sort direction: the first click on a column sorts ascending, and a click on the
    /// column already sorted ascending sorts descending.
    /// </summary>
    private void SortGridByHeader(DataGridView grid, int columnIndex)
    {
        if (columnIndex < 0 || columnIndex >= grid.Columns.Count) return;
        var column = grid.Columns[columnIndex];
        var direction = grid.SortedColumn == column && grid.SortOrder == SortOrder.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        // Only the task grid's choice is stored, because only that grid re-applies its sort after
        // a rebuild.
        if (grid == _tasks)
        {
            _sortColumnName = column.Name;
            _sortDirection = direction;
        }

        grid.Sort(column, direction);
    }

    /// <summary>
    /// Compares cached snapshots found through each row's Tag, so Started and Elapsed sort by time
    /// rather than by formatted text.
    /// </summary>
    private void CompareTaskRows(object? sender, DataGridViewSortCompareEventArgs e)
    {
        // When a row has no cached snapshot, Handled stays false and the grid falls back to its
        // default comparison.
        if (sender is not DataGridView grid ||
            grid.Rows[e.RowIndex1].Tag is not Guid id1 ||
            grid.Rows[e.RowIndex2].Tag is not Guid id2 ||
            !_taskSnapshotsById.TryGetValue(id1, out var first) ||
            !_taskSnapshotsById.TryGetValue(id2, out var second))
        {
            return;
        }

        // Nullable.Compare orders tasks that have not started before any started task; unlisted
        // columns compare as equal.
        e.SortResult = e.Column.Name switch
        {
            "Provider" => CompareText(first.Category, second.Category),
            "Name" => CompareText(first.Name, second.Name),
            "Started" => Nullable.Compare(first.StartedUtc, second.StartedUtc),
            "Status" => CompareText(GetStatusText(first.Status), GetStatusText(second.Status)),
            "Elapsed" => Nullable.Compare(GetElapsed(first), GetElapsed(second)),
            "Description" => CompareText(first.Purpose, second.Purpose),
            "Action" => CompareText(GetRowActionText(first.Status), GetRowActionText(second.Status)),
            _ => 0
        };
        e.Handled = true;
    }

    /// <summary>
    /// Activity rows have no Tag, so this comparison works from the cell text.
    /// </summary>
    private static void CompareActivityRows(object? sender, DataGridViewSortCompareEventArgs e)
    {
        if (sender is not DataGridView grid) return;
        var first = Convert.ToString(grid.Rows[e.RowIndex1].Cells[e.Column.Index].Value, CultureInfo.CurrentCulture) ?? string.Empty;
        var second = Convert.ToString(grid.Rows[e.RowIndex2].Cells[e.Column.Index].Value, CultureInfo.CurrentCulture) ?? string.Empty;
        // Timestamps are parsed back from the displayed current-culture "g" text. That text has no
        // seconds, so entries within the same minute compare as equal. If either value fails to
        // parse, the cells are compared as text.
        if (e.Column.Name == "Timestamp" && DateTimeOffset.TryParse(
                first,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AssumeLocal,
                out var firstTime) && DateTimeOffset.TryParse(
                second,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AssumeLocal,
                out var secondTime))
            e.SortResult = firstTime.CompareTo(secondTime);
        else
            e.SortResult = CompareText(first, second);
        e.Handled = true;
    }

    /// <summary>
    /// Culture-aware comparison that ignores case; StringSort sorts hyphens and apostrophes as
    /// ordinary symbols instead of ignoring them.
    /// </summary>
    private static int CompareText(string first, string second) => CultureInfo.CurrentCulture.CompareInfo.Compare(
        first,
        second,
        CompareOptions.IgnoreCase | CompareOptions.StringSort);

    /// <summary>
    /// Unlike FormatElapsed, this is not clamped and returns null for tasks that have not started;
    /// it is used only for sorting.
    /// </summary>
    private static TimeSpan? GetElapsed(BackgroundTaskSnapshot task) => task.StartedUtc is not { } started
        ? null
        : (task.CompletedUtc ?? DateTimeOffset.UtcNow) - started;

    private void OnSourceUpdated(object? sender, EventArgs e)
    {
        // Events that arrive before the handle exists are ignored; the refresh in the Shown
        // handler picks up that state.
        if (IsDisposed || Disposing || !IsHandleCreated || _refreshPending) return;
        _refreshPending = true;
        // BeginInvoke runs the refresh later on the form's UI thread. The flag is cleared before
        // RefreshRows, so an update that arrives during the refresh queues another one.
        BeginInvoke(new Action(() =>
        {
            _refreshPending = false;
            RefreshRows();
        }));
    }

    private void OnTaskGridKeyDown(object? sender, KeyEventArgs e)
    {
        // SuppressKeyPress keeps the grid's default handling of these keys, such as Enter moving
        // to the next row.
        if (e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            OpenSelectedTask();
        }
        else if (e.KeyCode == Keys.Delete)
        {
            e.SuppressKeyPress = true;
            PerformSelectedTaskAction();
        }
        else if (e.KeyCode == Keys.F5)
        {
            e.SuppressKeyPress = true;
            RefreshRows();
        }
    }

    private BackgroundTaskSnapshot? GetSelectedTask()
    {
        // Returns a fresh snapshot from the sources rather than the cached one, or null when there
        // is no current row or the task is gone.
        if (_tasks.CurrentRow?.Tag is not Guid id) return null;
        return _sources.SelectMany(source => source.GetTasks()).FirstOrDefault(task => task.Id == id);
    }

    private void RefreshSelectedActivity()
    {
        var task = GetSelectedTask();
        // The activity grid is cleared before the null check, so it is empty whenever no task is
        // selected.
        _activity.Rows.Clear();
        if (task is null)
        {
            _summary.Text = "Select a task to view its purpose and processed items.";
            return;
        }

        _summary.Text = BuildTaskSummary(task);

        // Activity entries are listed newest first; any sort the user applied to this grid is
        // replaced on each reload.
        foreach (var item in task.Activity.OrderByDescending(item => item.Timestamp))
            _activity.Rows.Add(item.Timestamp.ToLocalTime().ToString("g"), item.Action, item.Details);
    }

    private void OpenSelectedTask()
    {
        if (GetSelectedTask() is not { } task) return;

        // If a BackgroundTaskDetailsDocumentForm window already exists for this task among
        // the MDI parent's children, just activate it.
        if (MdiParent?.MdiChildren.OfType<BackgroundTaskDetailsDocumentForm>().FirstOrDefault(form => form.TaskId == task.Id) is
                { } existingForm)
        {
            existingForm.Activate();
            return;
        }

        // Otherwise, open/track a new Task Details window
        var detailsForm = _documentFactory.Create<BackgroundTaskDetailsDocumentForm>(_sources, task.Id);
        // The details window shares this form's MDI parent, which may be null.
        detailsForm.MdiParent = MdiParent;
        // All details windows restore and save their layout under one shared key.
        _windowLayout?.RestoreAndTrack(detailsForm, nameof(BackgroundTaskDetailsDocumentForm), FormWindowState.Normal);
        detailsForm.Show();
        detailsForm.Activate();
    }

    private void CopyTaskDetails(DataGridViewRow row)
    {
        // Uses the cached snapshot from the last RefreshRows, which can be older than what the
        // grid's elapsed column shows.
        if (row.Tag is not Guid id || !_taskSnapshotsById.TryGetValue(id, out var task)) return;
        var text = new StringBuilder();
        text.AppendLine($"Task: {task.Name}")
            .AppendLine($"Status: {GetStatusText(task.Status)}")
            .AppendLine($"Category / provider: {task.Category}")
            .AppendLine($"Purpose: {task.Purpose}")
            .AppendLine($"Created: {task.CreatedUtc.ToLocalTime():g}")
            .AppendLine($"Started: {task.StartedUtc?.ToLocalTime().ToString("g") ?? "Not started"}")
            .AppendLine($"Completed: {task.CompletedUtc?.ToLocalTime().ToString("g") ?? "Not completed"}")
            .AppendLine($"Current action: {task.CurrentAction ?? "Idle"}");
        if (task.ParentTaskName is not null) text.AppendLine($"Parent: {task.ParentTaskName}");
        if (task.Error is not null) text.AppendLine($"Error: {task.Error}");
        text.AppendLine().AppendLine("Activity:");
        // Activity is copied oldest first, the reverse of the activity grid's order.
        foreach (var item in task.Activity.OrderBy(item => item.Timestamp))
            text.AppendLine($"[{item.Timestamp.ToLocalTime():g}] {item.Action}: {item.Details}");

        // Clipboard failures of these two exception types are logged and shown in the status bar;
        // any other exception propagates.
        try
        {
            Clipboard.SetText(text.ToString());
            _status.Text = "Details for '" + task.Name + "' copied to the clipboard.";
        }
        catch (Exception exception) when (exception is ExternalException or InvalidOperationException)
        {
            Log.Error(exception, "Unable to copy details for background task {TaskId}", task.Id);
            _status.Text = "Unable to copy task details: " + exception.Message;
        }
    }

    /// <summary>
    /// Runs the row's button action on a fresh snapshot: a queued task is deleted and a running
    /// task is cancelled.
    /// </summary>
    private void PerformTaskRowAction(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _tasks.Rows.Count || _tasks.Rows[rowIndex].Tag is not Guid id) return;
        var task = _sources.SelectMany(source => source.GetTasks()).FirstOrDefault(item => item.Id == id);
        if (task is null) return;
        var changed = false;
        // Sources are tried in turn until one reports a change. No refresh happens here, so the
        // grid changes on the next refresh.
        foreach (var source in _sources)
        {
            changed = task.Status switch
            {
                BackgroundTaskStatus.Waiting => source.DeleteQueued(id),
                BackgroundTaskStatus.Running => source.Cancel(id),
                _ => false
            };
            if (changed) break;
        }

        // Also reached for rows whose status has no action, because the switch then yields false
        // for every source.
        if (!changed) _status.Text = "The task changed state before the requested action could be applied.";
    }

    private void PerformSelectedTaskAction()
    {
        var row = _tasks.CurrentRow;
        if (row is not null && row.Index >= 0) PerformTaskRowAction(row.Index);
    }

    /// <summary>
    /// Each source is retried on its own, so a failing source does not stop the others. The message
    /// reports the number retried together with every error message.
    /// </summary>
    private void RetryAllFailedTasks()
    {
        var retriedTaskCount = 0;
        var retryExceptions = new List<Exception>();
        foreach (var source in _sources)
        {
            try
            {
                retriedTaskCount += source.RetryFailed();
            }
            catch (Exception exception)
            {
                retryExceptions.Add(exception);
                Log.Error(
                    exception,
                    "Unable to retry all failed tasks from {TaskSource}",
                    source.GetType().Name);
            }
        }

        _status.Text = retryExceptions.Count > 0
            ? $"Queued {retriedTaskCount} retry task(s), but some failed tasks could not be retried: "
              + string.Join("; ", retryExceptions.Select(exception => exception.Message))
            : retriedTaskCount == 0
                ? "There are no failed tasks to retry."
                : $"Queued {retriedTaskCount} failed task(s) for retry.";
    }

    private void ClearFinishedTasks() => ClearTasks(TaskCleanupKind.Finished);
    private void ClearFailedTasks() => ClearTasks(TaskCleanupKind.Failed);

    /// <summary>
    /// Removes tasks in the chosen group from every source and reports how many were removed.
    /// </summary>
    private void ClearTasks(TaskCleanupKind kind)
    {
        // "Finished" covers both completed and cancelled tasks, matching the counts in the status
        // bar.
        BackgroundTaskStatus[] statuses = kind == TaskCleanupKind.Finished
            ? [BackgroundTaskStatus.Completed, BackgroundTaskStatus.Cancelled]
            : [BackgroundTaskStatus.Failed];
        // Counting first gives a specific message when there is nothing to clear; in that case no
        // source is asked to remove anything.
        var taskCount = _sources.SelectMany(source => source.GetTasks()).Count(task => statuses.Contains(task.Status));
        if (taskCount == 0)
        {
            _status.Text = kind == TaskCleanupKind.Finished
                ? "There are no finished tasks to clear."
                : "There are no failed tasks to clear.";
            return;
        }

        var description = kind == TaskCleanupKind.Finished
            ? "finished (completed or cancelled)"
            : "failed";
        var removed = 0;
        // The total sums the counts returned by each source.
        foreach (var source in _sources)
            removed += kind == TaskCleanupKind.Finished
                ? source.RemoveFinished()
                : source.RemoveFailed();
        RefreshRows();
        // Shown after the refresh that the removal queued, which would otherwise replace it with the task counts.
        BeginInvoke(new Action(() => _status.Text = $"Cleared {removed} {description} task(s)."));
    }


    /// <summary>
    /// Waiting tasks and any status not listed here get the default yellow background.
    /// </summary>
    private static Color GetStatusColor(BackgroundTaskStatus status) => status switch
    {
        BackgroundTaskStatus.Running => Color.LightCyan,
        BackgroundTaskStatus.Completed => Color.Honeydew,
        BackgroundTaskStatus.Failed => Color.MistyRose,
        BackgroundTaskStatus.Cancelled => Color.Gainsboro,
        _ => Color.LemonChiffon
    };

    /// <summary>
    /// Chooses which status group ClearTasks removes and which messages it shows.
    /// </summary>
    private enum TaskCleanupKind
    {
        Finished = 0,
        Failed = 1
    }
}
