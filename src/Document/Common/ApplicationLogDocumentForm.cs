/*
 * Shows the newest application log entries in a sortable, level-filtered grid and keeps it current
 * as the log buffer changes. Every refresh path (Shown, the Refresh button, F5, the level filter,
 * header clicks and buffer updates) goes through RefreshRows, which rebuilds all rows from the
 * buffer. The sort column and direction are form state that RefreshRows reads on each rebuild.
 * Each row's Tag holds its ApplicationLogEntry, and the open, copy and tooltip handlers read the
 * entry back from there instead of parsing cell text. Opening an entry creates an
 * ApplicationLogEntryDocumentForm in the same MDI parent.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Serilog.Events;
using ImageSystem.Document.Shared;
using ImageSystem.Services.Logging;

namespace ImageSystem.Document.Common;

public sealed class ApplicationLogDocumentForm : Form
{
    /// <summary>
    /// Applied before the level filter, so the grid shows only those of the 200 newest entries that
    /// match the level, not 200 entries of that level.
    /// </summary>
    private const int DisplayLimit = 200;
    private const string CopyColumnName = "CopyEntry";

    private readonly ApplicationLogBuffer _buffer;
    private readonly IDocumentFactory _documentFactory;
    private readonly WindowLayoutService _windowLayout;
    private readonly DataGridView _grid = new()
    {
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        AutoGenerateColumns = false,
        BackgroundColor = SystemColors.Window,
        BorderStyle = BorderStyle.None,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
        Dock = DockStyle.Fill,
        MultiSelect = false,
        ReadOnly = true,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
    };

    private readonly ComboBox _levelFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// The grid starts sorted newest first, and the Timestamp column shows the descending glyph.
    /// </summary>
    private string? _sortColumn = nameof(ApplicationLogEntry.Timestamp);
    private SortOrder _sortOrder = SortOrder.Descending;

    public ApplicationLogDocumentForm(
        ApplicationLogBuffer buffer,
        IDocumentFactory documentFactory,
        WindowLayoutService windowLayout)
    {
        _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        _documentFactory = documentFactory ?? throw new ArgumentNullException(nameof(documentFactory));
        _windowLayout = windowLayout ?? throw new ArgumentNullException(nameof(windowLayout));

        Text = "Application Log (latest 200 entries)";
        MinimumSize = new Size(800, 500);
        Size = new Size(1180, 720);

        // Index 0 means no filter; the remaining items are the exact LogEventLevel names, which is
        // what the string comparison in RefreshRows relies on.
        _levelFilter.Items.Add("All levels");
        _levelFilter.Items.AddRange(Enum.GetNames<LogEventLevel>().Cast<object>().ToArray());
        _levelFilter.SelectedIndex = 0;

        var toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        toolbar.Items.Add(new ToolStripLabel("Log level:"));
        toolbar.Items.Add(new ToolStripControlHost(_levelFilter));
        toolbar.Items.Add(new ToolStripButton("Refresh", null,
            (_, _) => RefreshRows()));

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = nameof(ApplicationLogEntry.Timestamp),
            HeaderText = "Date / time",
            Width = 190,
            SortMode = DataGridViewColumnSortMode.Programmatic,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = nameof(ApplicationLogEntry.Action),
            HeaderText = "Action",
            Width = 180,
            SortMode = DataGridViewColumnSortMode.Programmatic,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = nameof(ApplicationLogEntry.Level),
            HeaderText = "Level",
            Width = 90,
            SortMode = DataGridViewColumnSortMode.Programmatic,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Details",
            HeaderText = "Details",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            SortMode = DataGridViewColumnSortMode.Programmatic,
        });
        _grid.Columns.Add(new DataGridViewButtonColumn
        {
            Name = CopyColumnName,
            HeaderText = "",
            Text = "Copy",
            UseColumnTextForButtonValue = true,
            Width = 72,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.CellContentClick += OnCellContentClick;
        // Double-clicks on the Copy button column are excluded so that pressing the button twice
        // does not also open the entry window. Header double-clicks (row -1) are ignored.
        _grid.CellDoubleClick += (_, args) =>
        {
            if (args.RowIndex >= 0 && _grid.Columns[args.ColumnIndex].Name != CopyColumnName)
                OpenEntry(_grid.Rows[args.RowIndex]);
        };
        _grid.KeyDown += OnGridKeyDown;
        _grid.ColumnHeaderMouseClick += OnColumnHeaderMouseClick;
        _grid.CellToolTipTextNeeded += (_, args) =>
        {
            if (args.RowIndex < 0)
                return;

            if (_grid.Rows[args.RowIndex].Tag is ApplicationLogEntry entry)
                args.ToolTipText = entry.Message;
        };

        _levelFilter.SelectedIndexChanged += (_, _) => RefreshRows();

        // The toolbar is added after the grid. WinForms docks later-added controls first, so the
        // toolbar takes the top edge and the filled grid gets the remaining space. The same rule
        // places the status strip below the tab control.
        var entriesTab = new TabPage("Entries");
        entriesTab.Controls.Add(_grid);
        entriesTab.Controls.Add(toolbar);

        var tabControl = new TabControl { Dock = DockStyle.Fill };
        tabControl.TabPages.Add(entriesTab);

        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);

        Controls.Add(tabControl);
        Controls.Add(statusStrip);

        _buffer.Updated += OnBufferUpdated;
        // Unsubscribing on close stops the buffer from calling back into a closed form.
        FormClosed += (_, _) => _buffer.Updated -= OnBufferUpdated;
        Shown += (_, _) => RefreshRows();
    }

    public void RefreshRows()
    {
        // Buffer updates can arrive after the form is closed, so a disposed form is left alone.
        if (IsDisposed || Disposing)
            return;

        // The previous selection is matched by reference to the entry object its row held. If no
        // new row holds that object, the first row is selected instead.
        var selected = _grid.CurrentRow?.Tag as ApplicationLogEntry;
        string? selectedLevel = _levelFilter.SelectedIndex <= 0
            ? null
            : _levelFilter.SelectedItem?.ToString();

        // Example: with the filter on Error and 12 Error entries among the 200 newest, the status
        // line reads "Showing 12 of the latest 200 entries."
        var allEntries = _buffer.GetNewestFirst()
            .Take(DisplayLimit)
            .Where(entry => selectedLevel is null || entry.Level.ToString().Equals(selectedLevel, StringComparison.OrdinalIgnoreCase));

        _grid.SuspendLayout();
        _grid.Rows.Clear();
        var selectedRow = -1;
        foreach (var entry in SortEntries(allEntries))
        {
            var rowIndex = _grid.Rows.Add(
                entry.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.CurrentCulture),
                entry.Action ?? string.Empty,
                entry.Level,
                entry.Message,
                "Copy");
            var row = _grid.Rows[rowIndex];
            row.Tag = entry;
            // Background colour encodes the level using the same mapping as the entry window.
            row.DefaultCellStyle.BackColor = GetLevelColor(entry.Level);
            row.Cells["Details"].ToolTipText = entry.Message;
            if (ReferenceEquals(entry, selected))
                selectedRow = rowIndex;
        }
        _grid.ResumeLayout();

        if (selectedRow < 0 && _grid.Rows.Count > 0)
            selectedRow = 0;
        if (selectedRow >= 0)
        {
            _grid.Rows[selectedRow].Selected = true;
            _grid.CurrentCell = _grid.Rows[selectedRow].Cells[0];
        }

        // Columns use programmatic sort mode, so the grid does not draw sort arrows itself. They
        // are set here after each rebuild.
        foreach (DataGridViewColumn column in _grid.Columns)
            column.HeaderCell.SortGlyphDirection = column.Name == _sortColumn ? _sortOrder : SortOrder.None;

        _status.Text = $"Showing {_grid.Rows.Count} of the latest {DisplayLimit} entries.";
    }

    private void OnColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.ColumnIndex < 0)
            return;

        var columnName = _grid.Columns[e.ColumnIndex].Name;
        if (columnName == CopyColumnName)
            return;

        // Clicking the current sort column toggles its direction, while a different column always
        // starts ascending. The Copy column is excluded above because SortEntries has no case for
        // it.
        if (columnName == _sortColumn)
            _sortOrder = _sortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
        else
        {
            _sortColumn = columnName;
            _sortOrder = SortOrder.Ascending;
        }

        RefreshRows();
    }

    /// <summary>
    /// Level is ordered by its name rather than its severity. Ascending therefore gives Debug,
    /// Error, Fatal, Information, Verbose, Warning. The final arm handles Details descending and
    /// also any other column name.
    /// </summary>
    private IOrderedEnumerable<ApplicationLogEntry> SortEntries(IEnumerable<ApplicationLogEntry> entries) =>
        (_sortColumn, _sortOrder) switch
        {
            (nameof(ApplicationLogEntry.Timestamp), SortOrder.Ascending) =>
                entries.OrderBy(entry => entry.Timestamp),
            (nameof(ApplicationLogEntry.Timestamp), _) =>
                entries.OrderByDescending(entry => entry.Timestamp),
            (nameof(ApplicationLogEntry.Action), SortOrder.Ascending) =>
                entries.OrderBy(entry => entry.Action, StringComparer.CurrentCultureIgnoreCase),
            (nameof(ApplicationLogEntry.Action), _) =>
                entries.OrderByDescending(entry => entry.Action, StringComparer.CurrentCultureIgnoreCase),
            (nameof(ApplicationLogEntry.Level), SortOrder.Ascending) =>
                entries.OrderBy(entry => entry.Level.ToString(), StringComparer.CurrentCultureIgnoreCase),
            (nameof(ApplicationLogEntry.Level), _) =>
                entries.OrderByDescending(entry => entry.Level.ToString(), StringComparer.CurrentCultureIgnoreCase),
            ("Details", SortOrder.Ascending) =>
                entries.OrderBy(entry => entry.Message, StringComparer.CurrentCultureIgnoreCase),
            _ =>
                entries.OrderByDescending(entry => entry.Message, StringComparer.CurrentCultureIgnoreCase),
        };

    private void OnBufferUpdated(object? sender, EventArgs e)
    {
        // Without a window handle, BeginInvoke cannot marshal the call. The Shown handler performs
        // the first refresh anyway.
        if (IsDisposed || Disposing || !IsHandleCreated)
            return;

        // The buffer may raise Updated on a non-UI thread. BeginInvoke queues the refresh on the
        // UI thread without blocking the thread that logged.
        if (InvokeRequired)
            BeginInvoke(RefreshRows);
        else
            RefreshRows();
    }

    private void OnCellContentClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == CopyColumnName)
            CopyEntry(_grid.Rows[e.RowIndex]);
    }

    private void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter && _grid.CurrentRow is not null)
        {
            // Suppressing the key press stops the grid's default handling of Enter, such as moving
            // to the next row, and likewise its built-in Ctrl+C copy of cell text.
            e.SuppressKeyPress = true;
            OpenEntry(_grid.CurrentRow);
            return;
        }

        if (e.Control && e.KeyCode == Keys.C && _grid.CurrentRow is not null)
        {
            e.SuppressKeyPress = true;
            CopyEntry(_grid.CurrentRow);
            return;
        }

        if (e.KeyCode == Keys.F5)
        {
            e.SuppressKeyPress = true;
            RefreshRows();
        }
    }

    private void OpenEntry(DataGridViewRow row)
    {
        if (row.Tag is not ApplicationLogEntry entry)
            return;

        var document = _documentFactory.Create<ApplicationLogEntryDocumentForm>(entry);
        document.MdiParent = MdiParent;
        // A fresh GUID per window gives each opened entry its own tracking key, so several entry
        // windows can be open at once without sharing one key.
        _windowLayout.RestoreAndTrack(
            document,
            $"{nameof(ApplicationLogEntryDocumentForm)}:{Guid.NewGuid():N}",
            FormWindowState.Normal,
            nameof(ApplicationLogEntryDocumentForm));
        document.Show();
        document.Activate();
    }

    private void CopyEntry(DataGridViewRow row)
    {
        if (row.Tag is not ApplicationLogEntry entry)
            return;

        // Clipboard access raises ExternalException when another process holds the clipboard. Only
        // that and InvalidOperationException are logged and reported in the status bar; other
        // exceptions propagate.
        try
        {
            Clipboard.SetText(entry.ToClipboardText());
            _status.Text = "Log entry copied to the clipboard.";
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            Serilog.Log.Error(ex, "Unable to copy an application log entry to the clipboard");
            _status.Text = "Unable to copy the log entry: " + ex.Message;
        }
    }

    /// <summary>
    /// Levels outside the six named values fall back to grey.
    /// </summary>
    private static Color GetLevelColor(LogEventLevel level) => level switch
    {
        LogEventLevel.Fatal => Color.LightCoral,
        LogEventLevel.Error => Color.MistyRose,
        LogEventLevel.Warning => Color.LemonChiffon,
        LogEventLevel.Information => Color.Honeydew,
        LogEventLevel.Debug => Color.AliceBlue,
        LogEventLevel.Verbose => Color.Lavender,
        _ => Color.Gainsboro,
    };
}
