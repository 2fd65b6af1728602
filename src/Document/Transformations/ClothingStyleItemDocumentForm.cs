/*
 * Edits one clothing style, which is either new when request.Style is null or an existing one. It
 * can also ask the completion service to fill the fields from a free-text request. Saves and
 * deletes run as jobs on the background task queue; on success the saved callback receives the id
 * and the deleted callback receives the last loaded or saved item. Closing with content in the
 * form is intercepted: the close is cancelled, a save starts, and the form closes itself once that
 * save succeeds. _allowClose marks when a close may go through, and typing in the name,
 * description or definition clears it again.
 */
using ImageSystem.Services.TaskProcessing;
using ImageSystem.Services.Transformations;

namespace ImageSystem.Document.Transformations;

/// <summary>Edits and drafts one clothing style.</summary>
public sealed class ClothingStyleItemDocumentForm : Form
{
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly TextBox _name = CatalogDocumentSupport.CreateEditor(multiline: false);
    private readonly TextBox _description = CatalogDocumentSupport.CreateEditor(multiline: true);
    private readonly TextBox _definition = CatalogDocumentSupport.CreateEditor(multiline: true);
    private readonly TextBox _aiRequest = CatalogDocumentSupport.CreateEditor(multiline: true);
    private readonly NumericUpDown _sortOrder = new() { Minimum = 0, Maximum = 100000, Dock = DockStyle.Left, Width = 140 };
    /// <summary>
    /// These buttons are assigned in InitializeComponent rather than in field initializers, because
    /// their handlers call instance methods.
    /// </summary>
    private Button _save;
    private Button _delete;
    private Button _draftWithAi;
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    private TransformationCatalogStore? _store;
    private BackgroundTaskQueue? _taskQueue;
    private TransformationCatalogCompletionService? _suggestions;
    private Action<Guid?>? _saved;
    private Action<ClothingStyle>? _deleted;
    private ClothingStyle? _currentItem;
    /// <summary>
    /// This flag, like _savePending below, blocks a second draft or save from starting while one is
    /// still awaiting.
    /// </summary>
    private bool _draftPending;
    private Guid? _id;
    private bool _savePending;
    private bool _allowClose;

    public ClothingStyleItemDocumentForm() => InitializeComponent();

    public ClothingStyleItemDocumentForm(
        TransformationCatalogStore store,
        BackgroundTaskQueue taskQueue,
        TransformationCatalogCompletionService suggestions,
        ClothingStyleDocumentRequest request,
        Action<Guid?> saved,
        Action<ClothingStyle> deleted) : this()
    {
        ArgumentNullException.ThrowIfNull(request);
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
        _suggestions = suggestions ?? throw new ArgumentNullException(nameof(suggestions));
        _saved = saved;
        _deleted = deleted;
        _currentItem = request.Style;
        _id = request.Style?.Id;
        _name.Text = request.Style?.Name ?? string.Empty;
        _description.Text = request.Style?.Description ?? string.Empty;
        _definition.Text = request.Style?.Definition ?? string.Empty;
        // A new style defaults to the current style count, which places it last; for example, with
        // 12 styles it gets 12. The value is clamped to the control's range of 0 to 100000.
        _sortOrder.Value = Math.Clamp(request.Style?.SortOrder ?? store.GetClothingStyles().Count, 0, (int)_sortOrder.Maximum);
        _delete.Enabled = request.Style is not null;
        Text = request.Style is null ? "New clothing style" : "Clothing style — " + request.Style.Name;
        FormClosing += Form_Closing;
        // Edits to the AI request or the sort order do not clear _allowClose.
        foreach (var editor in new[] { _name, _description, _definition }) editor.TextChanged += (_, _) => _allowClose = false;
    }

    private async Task DraftWithAiAsync()
    {
        if (_draftPending || _suggestions is null)
        {
            return;
        }
        _draftPending = true;
        _draftWithAi.Enabled = false;
        _status.Text = "Generating a clothing-style draft...";
        try
        {
            // With no id and all three fields blank, null is passed so the service drafts from
            // scratch. Otherwise the current values are sent, and a style that has not been saved
            // yet uses Guid.Empty as its id.
            var current = _id is null && string.IsNullOrWhiteSpace(_name.Text) && string.IsNullOrWhiteSpace(_description.Text) && string.IsNullOrWhiteSpace(_definition.Text)
                ? null
                : new ClothingStyle(_id ?? Guid.Empty, _name.Text, _description.Text, _definition.Text, decimal.ToInt32(_sortOrder.Value));
            var suggestion = await _suggestions.SuggestClothingStyleAsync(_aiRequest.Text, current);
            // The form may have closed while the draft was awaited, so its controls are left
            // untouched in that case.
            if (IsDisposed)
            {
                return;
            }
            _name.Text = suggestion.Name;
            _description.Text = suggestion.Description;
            _definition.Text = suggestion.Definition;
            _sortOrder.Value = Math.Clamp(suggestion.SortOrder, 0, (int)_sortOrder.Maximum);
            _status.Text = "AI draft ready. Review the fields and save the clothing style when you are satisfied.";
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                _status.Text = "Could not draft clothing style: " + ex.Message;
            }
            Serilog.Log.Error(ex, "Unable to generate a clothing-style catalog draft");
        }
        finally
        {
            _draftPending = false;
            if (!IsDisposed)
            {
                _draftWithAi.Enabled = true;
            }
        }
    }

    private async Task SaveAsync(bool closeAfterSave)
    {
        if (_savePending || _store is null || _taskQueue is null) return;
        _savePending = true;
        _save.Enabled = false;
        try
        {
            // All values are read into locals on the UI thread before the job is queued, so edits
            // made while the save runs do not change what gets stored.
            var name = _name.Text;
            var description = _description.Text;
            var definition = _definition.Text;
            var sortOrder = decimal.ToInt32(_sortOrder.Value);
            var id = _id;
            var saved = await _taskQueue.EnqueueAsync(
                "Save clothing style",
                "Save clothing style " + name + ".",
                context =>
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    return Task.FromResult(_store.SaveClothingStyle(id, name, description, definition, sortOrder));
                },
                "Transformation catalog");
            // Once the style is saved, later saves pass this id to SaveClothingStyle instead of
            // null.
            _id = saved.Id;
            _currentItem = saved;
            _delete.Enabled = true;
            Text = "Clothing style — " + saved.Name;
            _status.Text = "Clothing style saved.";
            _saved?.Invoke(saved.Id);
            if (closeAfterSave)
            {
                _allowClose = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            // If a save started by closing fails, _allowClose is set to true so the next close
            // discards the changes. A failed save from the Save button sets it to false.
            _allowClose = closeAfterSave;
            _status.Text = "Clothing style was not saved: " + ex.Message + (closeAfterSave ? " Close again to discard the changes." : string.Empty);
            Serilog.Log.Error(ex, "Unable to save clothing style");
        }
        finally
        {
            _savePending = false;
            if (!IsDisposed)
            {
                _save.Enabled = true;
            }
        }
    }

    private async Task DeleteAsync()
    {
        // Both the id and the item are needed, and a new style that has not been saved has
        // neither. The Delete button is disabled in that case as well.
        if (_id is not { } id || _store is null || _taskQueue is null || _currentItem is not { } item)
        {
            return;
        }
        try
        {
            await _taskQueue.EnqueueAsync(
                "Delete clothing style",
                "Delete a clothing style from the catalog.",
                context =>
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    _store.DeleteClothingStyle(id);
                    return Task.CompletedTask;
                },
                "Transformation catalog");
            // The callback receives the item as last loaded or saved, not the text currently in
            // the editors.
            _deleted?.Invoke(item);
            _allowClose = true;
            Close();
        }
        catch (Exception ex)
        {
            _status.Text = "Clothing style was not deleted: " + ex.Message;
            Serilog.Log.Error(ex, "Unable to delete clothing style {StyleId}", id);
        }
    }

    private void InitializeComponent()
    {
        _tabs.Dock = DockStyle.Fill;
        _aiRequest.PlaceholderText = "Describe the clothing style to add or the changes to make.";
        _save = CatalogDocumentSupport.CreateButton("Save", async (_, _) => await SaveAsync(closeAfterSave: false));
        _delete = CatalogDocumentSupport.CreateButton("Delete", async (_, _) => await DeleteAsync());
        _draftWithAi = CatalogDocumentSupport.CreateButton("Draft with AI", async (_, _) => await DraftWithAiAsync());

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 6,
            Padding = new Padding(12),
            AutoScroll = true
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        AddField(content, 0, "Name", _name);
        AddField(content, 1, "Description", _description);
        AddField(content, 2, "Prompt definition", _definition);
        AddField(content, 3, "AI request", _aiRequest);
        AddField(content, 4, "Sort order", _sortOrder);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        buttons.Controls.AddRange([_save, _delete, _draftWithAi]);
        content.Controls.Add(buttons, 0, 5);
        content.SetColumnSpan(buttons, 2);

        _tabs.TabPages.Add(new TabPage("Clothing style") { Controls = { content } });
        Controls.Add(_tabs);
        var status = new StatusStrip();
        status.Items.Add(_status);
        Controls.Add(status);
        Text = "Clothing style";
        Size = new System.Drawing.Size(900, 680);
        MinimumSize = new System.Drawing.Size(640, 480);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    /// <summary>
    /// Puts the label in column 0 and the control in column 1 of the given row.
    /// </summary>
    private static void AddField(TableLayoutPanel panel, int row, string label, Control control)
    {
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left }, 0, row);
        panel.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// An empty new style closes at once. An existing style closes only when _allowClose is set;
    /// otherwise it is saved first, even if nothing changed. e.Cancel must be set before the await,
    /// because the close proceeds as soon as this async void handler returns.
    /// </summary>
    private async void Form_Closing(object? sender, FormClosingEventArgs e)
    {
        if (_allowClose || (_id is null && string.IsNullOrWhiteSpace(_name.Text)
            && string.IsNullOrWhiteSpace(_description.Text) && string.IsNullOrWhiteSpace(_definition.Text)))
        {
            return;
        }
        e.Cancel = true;
        // If a save is already running, this close is simply cancelled and the user has to close
        // again.
        if (!_savePending)
        {
            await SaveAsync(closeAfterSave: true);
        }
    }
}
