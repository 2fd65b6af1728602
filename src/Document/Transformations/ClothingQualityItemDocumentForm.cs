/*
 * Edits one clothing-quality catalog entry (name, description, prompt definition, sort order) on a
 * WinForms document tab, starting blank when the request carries no quality. Save and delete run
 * the store call through the background task queue, then update the form's id, title and Delete
 * button and invoke the caller's callbacks. An AI draft fills the fields from a free-text request,
 * sending the current values when there are any. Closing with content cancels the close and saves
 * first, and `_allowClose` lets the follow-up `Close()` through.
 */
using ImageSystem.Services.TaskProcessing;
using ImageSystem.Services.Transformations;

namespace ImageSystem.Document.Transformations;

/// <summary>
/// Shows all catalog details for one clothing quality on its own document tab.
/// The form does not render a picker.
/// </summary>
public sealed class ClothingQualityItemDocumentForm : Form
{
    /// <summary>
    /// These stay null when the parameterless constructor is used, and Save, Delete and Draft then
    /// return without doing anything.
    /// </summary>
    private TransformationCatalogStore? _store;
    private BackgroundTaskQueue? _taskQueue;
    private TransformationCatalogCompletionService? _suggestions;
    private Action<Guid?>? _saved;
    private Action<ClothingQuality>? _deleted;
    private TextBox _name;
    private TextBox _description;
    private TextBox _definition;
    private TextBox _aiRequest;
    private NumericUpDown _sortOrder;
    private Button _save;
    private Button _delete;
    private Button _draftWithAi;
    private ToolStripStatusLabel _status;
    /// <summary>
    /// Set while the matching await is in flight so repeated clicks or close attempts do not start
    /// a second draft or save.
    /// </summary>
    private bool _draftPending;
    private Guid? _id;
    private ClothingQuality? _currentItem;
    private bool _savePending;
    /// <summary>
    /// Set to true after a successful save-on-close, after a delete, or after a failed
    /// save-on-close. Any edit to the three text boxes resets it to false, but a sort-order change
    /// does not.
    /// </summary>
    private bool _allowClose;

    /// <summary>
    /// Builds the controls only; no store or callbacks are attached.
    /// </summary>
    public ClothingQualityItemDocumentForm()
    {
        InitializeComponent();
    }

    public ClothingQualityItemDocumentForm(
        TransformationCatalogStore store,
        BackgroundTaskQueue taskQueue,
        TransformationCatalogCompletionService suggestions,
        ClothingQualityDocumentRequest request,
        Action<Guid?> saved,
        Action<ClothingQuality> deleted) : this()
    {
        ArgumentNullException.ThrowIfNull(request);
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
        _suggestions = suggestions ?? throw new ArgumentNullException(nameof(suggestions));
        _saved = saved;
        _deleted = deleted;
        _currentItem = request.Quality;
        _id = request.Quality?.Id;
        _name.Text = request.Quality?.Name ?? string.Empty;
        _description.Text = request.Quality?.Description ?? string.Empty;
        _definition.Text = request.Quality?.Definition ?? string.Empty;
        // A new entry defaults to the current number of stored qualities, which puts it last if
        // orders run from 0. For example, 7 existing qualities give 7. The value is clamped to the
        // editor's 0–100000 range, so setting `Value` cannot throw.
        _sortOrder.Value = Math.Clamp(request.Quality?.SortOrder ?? store.GetClothingQualities().Count, 0, (int)_sortOrder.Maximum);
        _delete.Enabled = request.Quality is not null;
        Text = request.Quality is null ? "New clothing quality" : $"Clothing quality — {request.Quality.Name}";
        FormClosing += HandleFormClosing;
        // Editing after a failed save-on-close means the next close tries to save again instead of
        // discarding.
        foreach (var editor in new[] { _name, _description, _definition }) editor.TextChanged += (_, _) => _allowClose = false;
    }

    private async Task DraftWithAiAsync()
    {
        if (_draftPending || _suggestions is null) return;
        _draftPending = true;
        _draftWithAi.Enabled = false;
        _status.Text = "Generating a clothing-quality draft...";
        try
        {
            // The current values are sent only if the entry has an id or any text field is
            // non-blank. An unsaved entry is sent with `Guid.Empty` as its id.
            ClothingQuality? current =
                _id is not null || !string.IsNullOrWhiteSpace(_name.Text)
                    || !string.IsNullOrWhiteSpace(_description.Text) || !string.IsNullOrWhiteSpace(_definition.Text)
                    ? new ClothingQuality(_id ?? Guid.Empty, _name.Text,
                        _description.Text, _definition.Text, (int)_sortOrder.Value)
                    : null;
            var suggestion = await _suggestions.SuggestClothingQualityAsync(_aiRequest.Text, current);
            // The form may have been closed while the suggestion was awaited, so the disposed
            // controls are left alone.
            if (IsDisposed) return;
            _name.Text = suggestion.Name;
            _description.Text = suggestion.Description;
            _definition.Text = suggestion.Definition;
            _sortOrder.Value = Math.Clamp(suggestion.SortOrder, 0, (int)_sortOrder.Maximum);
            _status.Text = "AI draft ready. Review the fields and save the clothing quality when you are satisfied.";
        }
        catch (Exception ex)
        {
            if (!IsDisposed) _status.Text = $"Could not draft clothing quality: {ex.Message}";
            Serilog.Log.Error(ex, "Unable to generate a clothing-quality catalog draft");
        }
        finally
        {
            _draftPending = false;
            if (!IsDisposed) _draftWithAi.Enabled = true;
        }
    }

    /// <summary>
    /// `closeAfterSave` is true only when called from `HandleFormClosing`.
    /// </summary>
    private async Task SaveAsync(bool closeAfterSave)
    {
        if (_savePending || (_store is null) || (_taskQueue is null)) return;
        _savePending = true;
        _save.Enabled = false;
        try
        {
            // The values are copied into locals first so the queued work does not read the
            // controls.
            string name = _name.Text;
            string description = _description.Text;
            string definition = _definition.Text;
            int sortOrder = (int)_sortOrder.Value;
            Guid? id = _id;
            var item = await _taskQueue.EnqueueAsync(
                "Save clothing quality",
                $"Save clothing quality {name}.",
                context =>
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    return Task.FromResult(_store.SaveClothingQuality(id, name, description, definition, sortOrder));
                },
                "Transformation catalog");
            // Keeping the returned id makes later saves from this tab target the same entry.
            _id = item.Id;
            _currentItem = item;
            _delete.Enabled = true;
            Text = $"Clothing quality — {item.Name}";
            _status.Text = "Clothing quality saved.";
            _saved?.Invoke(item.Id);
            if (closeAfterSave)
            {
                // Without this flag, `Close()` would re-enter `HandleFormClosing`, cancel the
                // close and save again.
                _allowClose = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            // After a failed save-on-close, the next close is allowed and the edits are discarded.
            // A failed plain save leaves closing guarded.
            _allowClose = closeAfterSave;
            _status.Text = $"Clothing quality was not saved: {ex.Message}" + (closeAfterSave ? " Close again to discard the changes." : string.Empty);
            Serilog.Log.Error(ex, "Unable to save clothing quality");
        }
        finally
        {
            _savePending = false;
            if (!IsDisposed) _save.Enabled = true;
        }
    }

    private async Task DeleteAsync()
    {
        // Deleting needs both a stored id and the loaded item, because the item is passed to the
        // `deleted` callback.
        if ((_id is not Guid id) || (_store is null) || (_taskQueue is null) || (_currentItem is not { } item)) return;
        try
        {
            await _taskQueue.EnqueueAsync(
                "Delete clothing quality",
                "Delete a clothing quality from the catalog.",
                context =>
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    _store.DeleteClothingQuality(id);
                    return Task.CompletedTask;
                },
                "Transformation catalog");
            _deleted?.Invoke(item);
            _allowClose = true;
            Close();
        }
        catch (Exception ex)
        {
            _status.Text = $"Clothing quality was not deleted: {ex.Message}";
            Serilog.Log.Error(ex, "Unable to delete clothing quality {QualityId}", id);
        }
    }

    private void InitializeComponent()
    {
        _tabs = new TabControl { Dock = DockStyle.Fill };
        _name = CatalogDocumentSupport.CreateEditor(multiline: false, readOnly: false);
        _description = CatalogDocumentSupport.CreateEditor(multiline: true, readOnly: false);
        _definition = CatalogDocumentSupport.CreateEditor(multiline: true, readOnly: false);
        _aiRequest = CatalogDocumentSupport.CreateEditor(multiline: true, readOnly: false);
        _aiRequest.PlaceholderText = "Describe the clothing quality to add or the changes to make.";
        _sortOrder = new NumericUpDown { Minimum = 0, Maximum = 100000, Dock = DockStyle.Left, Width = 140 };
        _save = CatalogDocumentSupport.CreateButton("Save", SaveButtonClicked);
        _delete = CatalogDocumentSupport.CreateButton("Delete", DeleteButtonClicked);
        _draftWithAi = CatalogDocumentSupport.CreateButton("Draft with AI", DraftButtonClicked);

        // Clothing-quality tab.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 6,
            Padding = new Padding(12),
            AutoScroll = true
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 30f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        AddField(layout, 0, "Name", _name);
        AddField(layout, 1, "Description", _description);
        AddField(layout, 2, "Prompt definition", _definition);
        AddField(layout, 3, "AI request", _aiRequest);
        AddField(layout, 4, "Sort order", _sortOrder);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        buttons.Controls.AddRange(new Control[] { _save, _delete, _draftWithAi });
        layout.Controls.Add(buttons, 0, 5);
        layout.SetColumnSpan(buttons, 2);

        _tabs.TabPages.Add(new TabPage("Clothing quality") { Controls = { layout } });
        Controls.Add(_tabs);

        var statusStrip = new StatusStrip();
        _status = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        statusStrip.Items.Add(_status);
        Controls.Add(statusStrip);

        Text = "Clothing quality";
        Size = new System.Drawing.Size(900, 680);
        MinimumSize = new System.Drawing.Size(640, 480);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    private async void SaveButtonClicked(object? sender, EventArgs e)
    {
        await SaveAsync(closeAfterSave: false);
    }

    private async void DeleteButtonClicked(object? sender, EventArgs e)
    {
        await DeleteAsync();
    }

    private async void DraftButtonClicked(object? sender, EventArgs e)
    {
        await DraftWithAiAsync();
    }

    private static void AddField(TableLayoutPanel panel, int row, string label, Control control)
    {
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left }, 0, row);
        panel.Controls.Add(control, 1, row);
    }

    private TabControl _tabs = null!;

    private async void HandleFormClosing(object? sender, FormClosingEventArgs e)
    {
        // A new entry whose three text fields are all blank closes without saving.
        if (_allowClose || (_id is null && string.IsNullOrWhiteSpace(_name.Text)
            && string.IsNullOrWhiteSpace(_description.Text) && string.IsNullOrWhiteSpace(_definition.Text))) return;
        // The close is always cancelled here, and `SaveAsync` closes the form again only if the
        // save succeeds. If a save is already running, the close is simply refused.
        e.Cancel = true;
        if (!_savePending) await SaveAsync(closeAfterSave: true);
    }
}
