/*
 * Lists the clothing qualities from the catalog store in a grid, with buttons and keyboard
 * shortcuts to add, open, delete, refresh and undo the last deletion. Adding and opening pass an
 * id to the host's openItem callback, with null for a new item. Deletes and restores run as jobs
 * on the background task queue, and the grid and undo list change only after a job completes. The
 * item editor reports its own saves and deletions back through RefreshAfterItemSave and
 * RecordItemDeletion, so this grid and the undo history stay in step with it.
 */
using ImageSystem.Services.TaskProcessing;
using ImageSystem.Services.Transformations;

namespace ImageSystem.Document.Transformations;

/// <summary>Browses clothing qualities with task-backed deletion and undo support.</summary>
public sealed class ClothingQualitiesDocumentForm : Form
{
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly DataGridView _grid = CatalogDocumentSupport.CreateGrid(
        ("Name", "Quality"), ("Description", "Description"), ("Definition", "Prompt guidance"), ("SortOrder", "Order"));
    /// <summary>
    /// The buttons start with empty handlers. Real handlers are attached only by the constructor
    /// that takes a store, so a form built with the parameterless constructor has buttons that do
    /// nothing.
    /// </summary>
    private readonly Button _add = CatalogDocumentSupport.CreateButton("Add", (_, _) => { });
    private readonly Button _open = CatalogDocumentSupport.CreateButton("Open", (_, _) => { });
    private readonly Button _delete = CatalogDocumentSupport.CreateButton("Delete", (_, _) => { });
    private readonly Button _refresh = CatalogDocumentSupport.CreateButton("Refresh", (_, _) => { });
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    private TransformationCatalogStore? _store;
    private BackgroundTaskQueue? _taskQueue;
    private Action<Guid?>? _openItem;
    /// <summary>
    /// Holds deleted items with the oldest first. RememberDeletion caps the list at ten entries,
    /// and undo always takes the last one.
    /// </summary>
    private readonly List<ClothingQuality> _undoItems = [];

    public ClothingQualitiesDocumentForm() => InitializeComponent();

    public ClothingQualitiesDocumentForm(TransformationCatalogStore store, BackgroundTaskQueue taskQueue, Action<Guid?> openItem) : this()
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
        _openItem = openItem ?? throw new ArgumentNullException(nameof(openItem));
        // Refresh passes the current row's id so the selection survives the reload. The keyboard
        // delete and undo calls discard their tasks, which is acceptable because both methods
        // catch and report their own exceptions.
        Text = "Clothing qualities"; _add.Click += (_, _) => _openItem(null); _open.Click += (_, _) => OpenSelected(_grid.CurrentRow?.Index ?? -1); _delete.Click += async (_, _) => await DeleteSelectedAsync(); _refresh.Click += (_, _) => RefreshGrid((_grid.CurrentRow?.Tag as ClothingQuality)?.Id); _grid.CellDoubleClick += (_, e) => OpenSelected(e.RowIndex); CatalogDocumentSupport.SetGridKeyboardActions(_grid, () => _openItem(null), () => OpenSelected(_grid.CurrentRow?.Index ?? -1), () => _ = DeleteSelectedAsync(), () => _ = UndoDeletionAsync()); DocumentManuals.Append(this, "ClothingQualities"); RefreshGrid();
    }

    private void RefreshGrid(Guid? selectedId = null)
    {
        if (_store is null) return;
        // Only a row whose item id equals selectedId is selected. With a null selectedId no row
        // matches.
        CatalogDocumentSupport.FillGrid(_grid, _store.GetClothingQualities(), item => item.Id == selectedId);
        _status.Text = $"{_grid.Rows.Count} clothing quality(ies). Insert adds; Enter opens; Delete removes; Ctrl+Z restores the last deletion.";
    }

    private void OpenSelected(int rowIndex)
    {
        // The bounds check rejects -1, which comes from a header double-click or from having no
        // current row.
        if (rowIndex >= 0 && rowIndex < _grid.Rows.Count && _grid.Rows[rowIndex].Tag is ClothingQuality item) _openItem?.Invoke(item.Id);
    }

    private async Task DeleteSelectedAsync()
    {
        // The item is captured before the await, so changing the selection while the job runs does
        // not change which item gets remembered or reported.
        if (_store is null || _taskQueue is null || _grid.CurrentRow?.Tag is not ClothingQuality item) return;
        try
        {
            await _taskQueue.EnqueueAsync("Delete clothing quality", "Delete clothing quality " + item.Name + ".", context =>
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                _store.DeleteClothingQuality(item.Id);
                return Task.CompletedTask;
            }, "Transformation catalog");
            // The item is remembered only after the delete job succeeds. A failed delete leaves
            // the undo list unchanged.
            RememberDeletion(item);
            RefreshGrid();
            _status.Text = "Deleted " + item.Name + ". Press Ctrl+Z to undo.";
        }
        catch (Exception ex)
        {
            _status.Text = "Could not delete " + item.Name + ": " + ex.Message;
            Serilog.Log.Warning(ex, "Unable to delete clothing quality {QualityId}", item.Id);
        }
    }
    public void RefreshAfterItemSave(Guid? selectedId) => RefreshGrid(selectedId);

    public void RecordItemDeletion(ClothingQuality item)
    {
        RememberDeletion(item);
        RefreshGrid();
        _status.Text = "Deleted " + item.Name + ". Press Ctrl+Z to undo.";
    }

    private void RememberDeletion(ClothingQuality item)
    {
        _undoItems.Add(item);
        // For example, an eleventh deletion evicts the oldest entry, so at most ten deletions can
        // be restored.
        if (_undoItems.Count > 10) _undoItems.RemoveAt(0);
    }

    private async Task UndoDeletionAsync()
    {
        if (_store is null || _taskQueue is null || _undoItems.Count == 0) return;
        // This reads the last entry without removing it. It is removed only after the restore
        // succeeds, so a failed restore can be retried with Ctrl+Z.
        var item = _undoItems[^1];
        try
        {
            await _taskQueue.EnqueueAsync("Restore clothing quality", "Restore clothing quality " + item.Name + ".", context =>
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                _store.RestoreClothingQuality(item);
                return Task.CompletedTask;
            }, "Transformation catalog");
            _undoItems.RemoveAt(_undoItems.Count - 1);
            RefreshGrid(item.Id);
            _status.Text = "Restored " + item.Name + ".";
        }
        catch (Exception ex)
        {
            _status.Text = "Could not restore " + item.Name + ": " + ex.Message;
            Serilog.Log.Warning(ex, "Unable to restore clothing quality {QualityId}", item.Id);
        }
    }

    private void InitializeComponent()
    {
        _tabs.Dock = DockStyle.Fill;
        var clothingPage = new TabPage("Clothing qualities") { Controls = { _grid } };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        buttons.Controls.AddRange([_add, _open, _delete, _refresh]);
        clothingPage.Controls.Add(buttons);
        _tabs.TabPages.Add(clothingPage);
        Controls.Add(_tabs);
        var status = new StatusStrip();
        status.Items.Add(_status);
        Controls.Add(status);
        Text = "Clothing qualities";
        Size = new System.Drawing.Size(1000, 680);
        MinimumSize = new System.Drawing.Size(720, 480);
        AutoScaleMode = AutoScaleMode.Dpi;
    }
}
