/*
 * Standalone editor for the scripts of a JavaScriptDocumentStore: a list on the left, a name box
 * and source box on the right. _id holds the id of the script in the editor, or null for a new
 * unsaved one. Every store call goes through the background task queue. The list loads when the
 * form is shown, and Save queues a store save, then reloads the list with the saved script
 * selected. Errors are logged and shown in the status label; they are never rethrown.
 */
using ImageSystem.Services.JavaScript;
using ImageSystem.Services.TaskProcessing;
using Serilog;

namespace ImageSystem.Document.JavaScript;

/// <summary>Lists, creates, edits and saves the named scripts of the local JavaScript store.</summary>
public sealed class JavaScriptDocumentForm : Form
{
    private readonly JavaScriptDocumentStore _store;
    private readonly BackgroundTaskQueue _taskQueue;
    /// <summary>
    /// With IntegralHeight off, the list fills its docked height instead of snapping to whole rows.
    /// </summary>
    private readonly ListBox _scripts = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _name = new() { Dock = DockStyle.Top };
    private readonly TextBox _source = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        AcceptsTab = true,
        AcceptsReturn = true,
        ScrollBars = ScrollBars.Both,
        WordWrap = false,
        Font = new Font(FontFamily.GenericMonospace, 10F)
    };
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Null means the editor holds a new script. This value is passed to the store's SaveAsync
    /// together with the name and source.
    /// </summary>
    private Guid? _id;

    public JavaScriptDocumentForm(JavaScriptDocumentStore store, BackgroundTaskQueue taskQueue)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
        Text = "JavaScript";
        Size = new Size(1000, 700);
        MinimumSize = new Size(640, 420);

        var toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        toolbar.Items.Add(new ToolStripButton("New script", null, (_, _) => ShowScript(null)));
        toolbar.Items.Add(new ToolStripButton("Save", null, async (_, _) => await SaveAsync()));
        // Passing the current _id keeps the shown script selected after the reload.
        toolbar.Items.Add(new ToolStripButton("Refresh", null, async (_, _) => await LoadScriptsAsync(_id)));
        var editor = new Panel { Dock = DockStyle.Fill };
        // Order matters for docking: the source box is added first so it fills last, and the label
        // is added after the name box so it docks above it.
        editor.Controls.Add(_source);
        editor.Controls.Add(_name);
        editor.Controls.Add(new Label { Text = "Name", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 4, 0, 2) });
        // Size is set before SplitterDistance. At the default small size, a distance of 240 is out
        // of range and the setter throws.
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1000, 600), SplitterDistance = 240 };
        split.Panel1.Controls.Add(_scripts);
        split.Panel2.Controls.Add(editor);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(new TabPage("Scripts") { Controls = { split } });
        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);
        // The tabs are added first so they fill the area between the toolbar and the status strip.
        Controls.Add(tabs);
        Controls.Add(toolbar);
        Controls.Add(statusStrip);

        _scripts.SelectedIndexChanged += (_, _) =>
        {
            // The id check keeps a reselection of the script already shown from overwriting the
            // editor. Because of it, Refresh and the post-save reload keep unsaved edits.
            if (_scripts.SelectedItem is JavaScriptDocumentRecord record && record.Id != _id)
                ShowScript(record);
        };
        Shown += async (_, _) => await LoadScriptsAsync(null);
    }

    /// <summary>
    /// With null, clears the editor for a new script. Clearing the selection raises
    /// SelectedIndexChanged, but the handler ignores a null item.
    /// </summary>
    private void ShowScript(JavaScriptDocumentRecord? record)
    {
        _id = record?.Id;
        _name.Text = record?.Name ?? string.Empty;
        _source.Text = record?.Source ?? string.Empty;
        if (record is null)
        {
            _scripts.ClearSelected();
            _name.Focus();
        }
        _status.Text = record is null ? "New script: enter a unique name and save." : $"{record.Name}, last saved {record.UpdatedUtc.ToLocalTime():g}";
    }

    /// <summary>
    /// Replaces the list contents and reselects the item whose Id equals selectedId. With null or
    /// an unknown id nothing is selected, and the editor text is left as it was.
    /// </summary>
    private async Task LoadScriptsAsync(Guid? selectedId)
    {
        try
        {
            var scripts = await _taskQueue.EnqueueAsync("Load JavaScript documents", "List the saved JavaScript documents.",
                context => _store.GetDocumentsAsync(context.CancellationToken), "Document");
            if (IsDisposed) return;
            _scripts.Items.Clear();
            _scripts.Items.AddRange([.. scripts]);
            var selected = scripts.FirstOrDefault(item => item.Id == selectedId);
            if (selected is not null)
                _scripts.SelectedItem = selected;
            _status.Text = $"{scripts.Count:N0} script(s).";
        }
        catch (Exception exception)
        {
            Fail(exception, "Unable to load JavaScript documents");
        }
    }

    /// <summary>
    /// Id, name and source are captured before the queued save, so edits made while it waits do not
    /// change what gets saved. A blank name returns before anything is queued. The name goes to the
    /// store untrimmed and is trimmed only in messages.
    /// </summary>
    private async Task SaveAsync()
    {
        Guid? id = _id;
        string name = _name.Text;
        string source = _source.Text;
        if (string.IsNullOrWhiteSpace(name))
        {
            _status.Text = "Enter a name before saving.";
            return;
        }

        try
        {
            var saved = await _taskQueue.EnqueueAsync("Save JavaScript document", $"Save the JavaScript document {name.Trim()}.",
                context => _store.SaveAsync(id, name, source, context.CancellationToken), "Document");
            if (IsDisposed) return;
            // A new script now has an id, so the next save passes this id instead of null.
            _id = saved.Id;
            // _id already equals saved.Id, so the reload selects the item without reloading the
            // editor.
            await LoadScriptsAsync(saved.Id);
            // Set after the reload, so it replaces the count message that the reload wrote.
            _status.Text = $"Saved {saved.Name}.";
        }
        catch (Exception exception)
        {
            Fail(exception, $"Unable to save {name.Trim()}");
        }
    }

    private void Fail(Exception exception, string message)
    {
        Log.Error(exception, "{Message}", message);
        // An inner exception's message is shown when one exists; otherwise the exception's own
        // message is shown.
        if (!IsDisposed)
            _status.Text = message + ": " + (exception.InnerException ?? exception).Message;
    }
}
