/*
 * Provides a screen that lists image-style catalog entries in a grid and edits one of them on a
 * details tab. _selectedId links the editor to a stored style, or is null while a new one is
 * drafted. Save, delete and AI drafting all act through it, and each save, delete or restore
 * reloads the grid from the store. Deletions keep undo records that are restored last-deleted
 * first. Closing the form tries to save the editor's contents and stays open if that save fails.
 */
using ImageSystem.Services.Transformations;
using Serilog;

namespace ImageSystem.Document.Transformations;

public sealed class ImageStylesDocumentForm : Form
{
    private readonly TransformationCatalogStore _store;
    private readonly TransformationCatalogCompletionService _suggestions;
    private readonly DataGridView _grid = CatalogDocumentSupport.CreateGrid(("Name", "Style"), ("Description", "Description"));
    private readonly TextBox _name = CatalogDocumentSupport.CreateEditor();
    private readonly TextBox _description = CatalogDocumentSupport.CreateEditor(multiline: true);
    private readonly TextBox _definition = CatalogDocumentSupport.CreateEditor(multiline: true);
    private readonly TextBox _aiRequest = CatalogDocumentSupport.CreateEditor(multiline: true);
    /// <summary>
    /// Stored sort orders are clamped into this 0 to 100000 range before they are shown.
    /// </summary>
    private readonly NumericUpDown _sortOrder = new() { Minimum = 0, Maximum = 100000, Dock = DockStyle.Left, Width = 140 };
    private readonly CheckBox _isDefault = new() { Text = "Default style", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true };
    /// <summary>
    /// Null means the editor holds a new style that has not been saved yet.
    /// </summary>
    private Guid? _selectedId;
    /// <summary>
    /// Blocks a second AI draft while one is still awaiting its result.
    /// </summary>
    private bool _draftPending;
    /// <summary>
    /// Deletion records for undo, newest last. DeleteStyle keeps at most 10 of them.
    /// </summary>
    private readonly List<DeletedImageTransformationStyle> _undoItems = [];

    public ImageStylesDocumentForm(TransformationCatalogStore store, TransformationCatalogCompletionService suggestions)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _suggestions = suggestions ?? throw new ArgumentNullException(nameof(suggestions));
        Text = "Image styles";
        Size = new Size(1000, 680);
        MinimumSize = new Size(720, 480);
        // Changing the grid selection overwrites the editor fields with the selected row,
        // including any unsaved edits.
        _grid.SelectionChanged += (_, _) => LoadSelection();
        _aiRequest.PlaceholderText = "Describe the style to add or the changes to make to the selected style.";

        var fields = CatalogDocumentSupport.CreateDetailsPage(
            "Style",
            [("Name", _name),
            ("Description", _description),
            ("Style definition", _definition),
            ("AI request", _aiRequest),
            ("Sort order", _sortOrder),
            ("", _isDefault)],
            onSave: SaveStyle,
            onDelete: DeleteStyle,
            onAi: SuggestStyle,
            aiText: "Draft with AI");
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var styles = new TabPage("Styles");
        var commands = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        commands.Controls.Add(CatalogDocumentSupport.CreateButton("Add", (_, _) => AddStyle()));
        // Refresh keeps the current row's style selected once the grid is reloaded.
        commands.Controls.Add(CatalogDocumentSupport.CreateButton("Refresh", (_, _) => RefreshRows(_grid.CurrentRow?.Tag is ImageTransformationStyle item ? item.Id : null)));
        styles.Controls.Add(_grid);
        styles.Controls.Add(commands);

        fields.Text = "Style details";
        tabs.TabPages.Add(styles);
        tabs.TabPages.Add(fields);
        // The second action loads the current row and switches to the details tab. It does nothing
        // when the grid has no current row.
        CatalogDocumentSupport.SetGridKeyboardActions(_grid, AddStyle, () =>
        {
            if (_grid.CurrentRow is not null)
            {
                LoadSelection();
                tabs.SelectedTab = fields;
            }
        }, DeleteStyle, UndoStyleDeletion);
        Controls.Add(tabs);
        Controls.Add(new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 30,
            Controls = { _status }
        });
        // A save is attempted only when an existing style is open or a name has been typed. A
        // failed save cancels the close and leaves the error in the status bar.
        FormClosing += (_, e) =>
        {
            if (_selectedId is not null || !string.IsNullOrWhiteSpace(_name.Text))
                e.Cancel = !TrySaveStyle();
        };
        DocumentManuals.Append(this, "ImageStyles");
        RefreshRows();
    }

    private void RefreshRows(Guid? selectedId = null)
    {
        var items = _store.GetStyles().ToArray();
        CatalogDocumentSupport.FillGrid(_grid, items, item => item.Id == selectedId);
        // An empty grid raises no selection to load, so the editor is reset here to drop any stale
        // id.
        if (_grid.Rows.Count == 0) ClearEditor();
    }

    private void LoadSelection()
    {
        if (_grid.CurrentRow?.Tag is not ImageTransformationStyle item)
            return;
        _selectedId = item.Id;
        _name.Text = item.Name;
        _description.Text = item.Description;
        _definition.Text = item.Definition;
        // NumericUpDown.Value throws on values outside its range, so stored values are clamped
        // first. For example, -5 becomes 0 and 200000 becomes 100000.
        _sortOrder.Value = Math.Clamp(item.SortOrder, (int)_sortOrder.Minimum, (int)_sortOrder.Maximum);
        _isDefault.Checked = item.IsDefault;
    }

    private void AddStyle()
    {
        _selectedId = null;
        _name.Clear();
        _description.Clear();
        _definition.Clear();
        // A new style's sort order starts at the number of stored styles. For example, with three
        // styles it is 3.
        _sortOrder.Value = Math.Clamp(_store.GetStyles().Count, (int)_sortOrder.Minimum, (int)_sortOrder.Maximum);
        _isDefault.Checked = false;
        _name.Focus();
    }

    private void SaveStyle()
    {
        if (TrySaveStyle())
            _status.Text = "Style saved.";
    }

    private bool TrySaveStyle()
    {
        try
        {
            // _selectedId is null for a new style. The returned Id is kept so that later saves
            // update the same record.
            var saved = _store.SaveStyle(
                _selectedId,
                _name.Text,
                _description.Text,
                _definition.Text,
                _isDefault.Checked,
                decimal.ToInt32(_sortOrder.Value));
            _selectedId = saved.Id;
            RefreshRows(saved.Id);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or Microsoft.Data.Sqlite.SqliteException or KeyNotFoundException)
        {
            _status.Text = ex.Message;
            Log.Warning(ex, "Unable to save image style");
            return false;
        }
    }

    private void DeleteStyle()
    {
        if (_selectedId is not { } id)
            return;
        try
        {
            // The returned record is what RestoreStyle needs later. Past 10 records the oldest is
            // dropped, so it can no longer be restored.
            _undoItems.Add(_store.DeleteStyleForUndo(id));
            if (_undoItems.Count > 10)
                _undoItems.RemoveAt(0);
            _status.Text = "Style deleted. Press Ctrl+Z to restore it.";
            _selectedId = null;
            RefreshRows();
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or KeyNotFoundException or InvalidOperationException)
        {
            _status.Text = ex.Message;
            Log.Warning(ex, "Unable to delete image style");
        }
    }

    private void UndoStyleDeletion()
    {
        if (_undoItems.Count == 0)
            return;
        // The newest deletion is restored first. Its record is removed only after the restore
        // succeeds, so a failed restore can be tried again.
        var deleted = _undoItems[^1];
        try
        {
            _store.RestoreStyle(deleted);
            _undoItems.RemoveAt(_undoItems.Count - 1);
            _selectedId = deleted.Style.Id;
            RefreshRows(deleted.Style.Id);
            _status.Text = $"Restored style {deleted.Style.Name}.";
        }
        catch (Exception ex)
        {
            _status.Text = $"Could not restore {deleted.Style.Name}: {ex.Message}";
            Log.Warning(ex, "Unable to restore image style {StyleId}", deleted.Style.Id);
        }
    }

    private async void SuggestStyle()
    {
        if (_draftPending) return;
        try
        {
            _draftPending = true;
            _status.Text = "Generating an image-style draft...";
            // The stored style is fetched only to confirm it still exists. The draft is built from
            // the editor fields.
            var existing = _selectedId is { } id
                ? _store.GetStyles().FirstOrDefault(style => style.Id == id)
                : null;
            if (_selectedId is not null && existing is null)
                throw new KeyNotFoundException("The selected image style no longer exists. Refresh and try again.");
            // The editor contents go to the AI only if something is open or typed. An unsaved
            // style uses Guid.Empty as its id. With an empty editor, null is sent and a fresh
            // style is drafted.
            var current = _selectedId is not null || !string.IsNullOrWhiteSpace(_name.Text) ||
                          !string.IsNullOrWhiteSpace(_description.Text) || !string.IsNullOrWhiteSpace(_definition.Text)
                ? new ImageTransformationStyle(
                    _selectedId ?? Guid.Empty,
                    _name.Text,
                    _description.Text,
                    _definition.Text,
                    _isDefault.Checked,
                    decimal.ToInt32(_sortOrder.Value))
                : null;
            var suggestion = await _suggestions.SuggestImageStyleAsync(_aiRequest.Text, current);
            // The form may close during the await, so no control is touched after it is disposed.
            if (IsDisposed) return;
            _name.Text = suggestion.Name;
            _description.Text = suggestion.Description;
            _definition.Text = suggestion.Definition;
            // The suggested sort order is clamped like a stored one before it is assigned.
            _sortOrder.Value = Math.Clamp(suggestion.SortOrder, (int)_sortOrder.Minimum, (int)_sortOrder.Maximum);
            _isDefault.Checked = suggestion.IsDefault;
            _status.Text = "AI draft ready. Review the fields and save the style when you are satisfied.";
        }
        catch (Exception ex)
        {
            // The failure is always logged, but the status bar is updated only while the form is
            // alive.
            if (!IsDisposed) _status.Text = $"Could not draft image style: {ex.Message}";
            Log.Error(ex, "Unable to generate an image-style catalog draft");
        }
        finally
        {
            // Cleared on both success and failure, so a later draft can start.
            _draftPending = false;
        }
    }

    /// <summary>
    /// Matches AddStyle but leaves focus alone. It is used when the grid becomes empty.
    /// </summary>
    private void ClearEditor()
    {
        _selectedId = null;
        _name.Clear();
        _description.Clear();
        _definition.Clear();
        _sortOrder.Value = Math.Clamp(_store.GetStyles().Count, (int)_sortOrder.Minimum, (int)_sortOrder.Maximum);
        _isDefault.Checked = false;
    }
}
