/*
 * Shows the clothing styles from the catalog store in a grid, with buttons and keyboard shortcuts
 * to add, open, delete, refresh and undo. Adding and opening go through the openItem callback,
 * which receives a null id for a new item. Deletes and restores run as jobs on the background task
 * queue. Only when that awaited call succeeds does the form update its undo list, reload the grid
 * and set the status text. The owner calls RefreshAfterItemSave and RecordItemDeletion so the grid
 * and undo list reflect edits made elsewhere.
 */
using ImageSystem.Services.Transformations;
using ImageSystem.Services.TaskProcessing;
using Serilog;

namespace ImageSystem.Document.Transformations;

public sealed record ClothingStyleDocumentRequest(ClothingStyle Style);

public sealed record ClothingQualityDocumentRequest(ClothingQuality Quality);

public sealed class ClothingStylesDocumentForm : Form
{
    /// <summary>
    /// Stays null when only the parameterless constructor runs, so refresh, delete and undo each
    /// check it and return early.
    /// </summary>
    private TransformationCatalogStore? _store;
    private BackgroundTaskQueue? _taskQueue;
    private Action<Guid?>? _openItem;
    private DataGridView _grid;
    private Button _add;
    private Button _open;
    private Button _delete;
    private Button _refresh;
    private ToolStripStatusLabel _status;
    private TabControl _tabs;
    /// <summary>
    /// Deleted styles, newest last, capped at ten entries by RememberDeletion; Ctrl+Z restores them
    /// in reverse order.
    /// </summary>
    private readonly List<ClothingStyle> _undoItems = [];

    public ClothingStylesDocumentForm() => InitializeComponent();

    public ClothingStylesDocumentForm(
        TransformationCatalogStore store,
        BackgroundTaskQueue taskQueue,
        Action<Guid?> openItem) : this()
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
        _openItem = openItem ?? throw new ArgumentNullException(nameof(openItem));
        Text = "Clothing styles";
        _add.Click += (_, _) => _openItem(null);
        _open.Click += (_, _) => OpenSelected(_grid.CurrentRow?.Index ?? -1);
        _delete.Click += async (_, _) => await DeleteSelectedAsync();
        // Passes the current row's id so the same style stays selected after the reload.
        _refresh.Click += (_, _) => RefreshGrid((_grid.CurrentRow?.Tag as ClothingStyle)?.Id);
        _grid.CellDoubleClick += (_, e) => OpenSelected(e.RowIndex);
        // The delete and undo delegates discard their tasks, which is workable because both
        // methods catch their own exceptions and report them in the status bar.
        CatalogDocumentSupport.SetGridKeyboardActions(
            _grid,
            () => _openItem(null),
            () => OpenSelected(_grid.CurrentRow?.Index ?? -1),
            () => _ = DeleteSelectedAsync(),
            () => _ = UndoDeletionAsync());
        DocumentManuals.Append(this, "ClothingStyles");
        RefreshGrid();
    }

    private void RefreshGrid(Guid? selectedId = null)
    {
        if (_store is null)
            return;
        // A null selectedId matches no row, because a Guid id never equals null.
        CatalogDocumentSupport.FillGrid(_grid, _store.GetClothingStyles(), item => item.Id == selectedId);
        _status.Text = $"{_grid.Rows.Count} clothing style(s). Insert adds; Enter opens; Delete removes; Ctrl+Z restores the last deletion.";
    }

    private void OpenSelected(int rowIndex)
    {
        // A row index of -1 comes from having no current row or from double-clicking the column
        // header.
        if (rowIndex < 0 || rowIndex >= _grid.Rows.Count
            || _grid.Rows[rowIndex].Tag is not ClothingStyle item)
            return;
        _openItem?.Invoke(item.Id);
    }

    private async Task DeleteSelectedAsync()
    {
        if (_store is null || _taskQueue is null || _grid.CurrentRow?.Tag is not ClothingStyle item)
            return;
        try
        {
            await _taskQueue.EnqueueAsync(
                "Delete clothing style",
                $"Delete clothing style {item.Name}.",
                context =>
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    _store.DeleteClothingStyle(item.Id);
                    return Task.CompletedTask;
                },
                "Transformation catalog");
            // Reached only if the queued job completed without throwing, so a failed delete is
            // never offered for undo.
            RememberDeletion(item);
            RefreshGrid();
            _status.Text = $"Deleted {item.Name}. Press Ctrl+Z to undo.";
        }
        catch (Exception exception)
        {
            _status.Text = $"Could not delete {item.Name}: {exception.Message}";
            Log.Warning(exception, "Unable to delete clothing style {StyleId}", item.Id);
        }
    }

    public void RefreshAfterItemSave(Guid? selectedId) => RefreshGrid(selectedId);

    public void RecordItemDeletion(ClothingStyle item)
    {
        RememberDeletion(item);
        RefreshGrid();
        _status.Text = $"Deleted {item.Name}. Press Ctrl+Z to undo.";
    }

    private void RememberDeletion(ClothingStyle item)
    {
        // With ten entries stored, an eleventh deletion pushes the oldest one out, so only the
        // last ten deletions can be undone.
        _undoItems.Add(item);
        if (_undoItems.Count > 10)
            _undoItems.RemoveAt(0);
    }

    private async Task UndoDeletionAsync()
    {
        if (_store is null || _taskQueue is null || _undoItems.Count == 0)
            return;
        // Peeks at the newest entry without removing it, so a failed restore leaves it in place to
        // be retried.
        var item = _undoItems[^1];
        try
        {
            await _taskQueue.EnqueueAsync(
                "Restore clothing style",
                $"Restore clothing style {item.Name}.",
                context =>
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    _store.RestoreClothingStyle(item);
                    return Task.CompletedTask;
                },
                "Transformation catalog");
            // Removes the entry only after the restore has succeeded.
            _undoItems.RemoveAt(_undoItems.Count - 1);
            RefreshGrid(item.Id);
            _status.Text = $"Restored {item.Name}.";
        }
        catch (Exception exception)
        {
            _status.Text = $"Could not restore {item.Name}: {exception.Message}";
            Log.Warning(exception, "Unable to restore clothing style {StyleId}", item.Id);
        }
    }

    /// <summary>
    /// Buttons get empty click handlers here; the store-backed constructor attaches the real ones.
    /// </summary>
    private void InitializeComponent()
    {
        _tabs = new() { Dock = DockStyle.Fill };
        _grid = CatalogDocumentSupport.CreateGrid(
        [
            ("Name", "Style"), ("Description", "Description"),
            ("Definition", "Prompt guidance"), ("SortOrder", "Order")
        ]);
        var stylesPage = new TabPage("Clothing styles");
        _add = CatalogDocumentSupport.CreateButton("Add", delegate { });
        _open = CatalogDocumentSupport.CreateButton("Open", delegate { });
        _delete = CatalogDocumentSupport.CreateButton("Delete", delegate { });
        _refresh = CatalogDocumentSupport.CreateButton("Refresh", delegate { });
        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6)
        };
        actions.Controls.AddRange([_add, _open, _delete, _refresh]);
        stylesPage.Controls.Add(_grid);
        stylesPage.Controls.Add(actions);
        _tabs.TabPages.Add(stylesPage);
        Controls.Add(_tabs);
        StatusStrip status = new();
        _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        status.Items.Add(_status);
        Controls.Add(status);
        Text = "Clothing styles";
        Size = new Size(1000, 680);
        MinimumSize = new Size(720, 480);
        AutoScaleMode = AutoScaleMode.Dpi;
    }
}
