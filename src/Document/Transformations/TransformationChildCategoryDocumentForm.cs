/*
 * Edits one child category under a fixed parent category, with its prompts listed on a second tab.
 * Anything that reads or writes the child's prompts needs the id that only a successful save
 * provides, so prompt actions on a new child stop with a status message; completion saves the
 * child first. Each save writes the returned id, sort order and title back into the form and
 * reloads the prompt grid. Errors from the store and services go to the status bar and the log
 * instead of being thrown. Closing triggers a save, and a failed save keeps the form open.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ImageSystem.Services.Transformations;

namespace ImageSystem.Document.Transformations;

public sealed class TransformationChildCategoryDocumentForm : Form
{
    private readonly TransformationCatalogStore _store;
    private readonly TransformationCatalogCompletionService _completionService;
    private readonly TransformationCategory _parent;
    private readonly Action<Guid?, ImageTransformationPrompt> _openPrompt;
    private readonly OpenAiPromptDocument _openAiPrompt;
    /// <summary>
    /// Null until the first successful save. It is the key for every prompt lookup and tells saves
    /// apart as inserts or updates.
    /// </summary>
    private Guid? _id;
    /// <summary>
    /// Kept from the loaded child or from the store's reply, so repeated saves keep the child in
    /// the same position.
    /// </summary>
    private int _sortOrder;
    /// <summary>
    /// Set only by DeleteChild, so the closing handler does not save a child that was just removed.
    /// </summary>
    private bool _deleted;
    private readonly DataGridView _prompts = CatalogDocumentSupport.CreateGrid(("Name", "Transformation prompt"), ("Description", "Description"));
    /// <summary>
    /// Prompts removed in this form, newest last, kept so they can be restored. The list holds at
    /// most ten, and the oldest is dropped first.
    /// </summary>
    private readonly System.Collections.Generic.List<ImageTransformationPrompt> _undoItems = [];
    private readonly TextBox _name = CatalogDocumentSupport.CreateEditor(false, false), _description = CatalogDocumentSupport.CreateEditor(true, false);
    /// <summary>
    /// A private binding context lets the data source fill the list during construction, so
    /// SelectedItem can be set before the control has a parent form.
    /// </summary>
    private readonly ComboBox _defaultStyle = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BindingContext = new() };
    private readonly Label _status = new() { AutoSize = true };
    public TransformationChildCategoryDocumentForm(TransformationCatalogStore store, TransformationCatalogCompletionService completionService, TransformationCategory parent, TransformationChildCategoryDocumentRequest request, Action<Guid?, ImageTransformationPrompt> openPrompt, OpenAiPromptDocument openAiPrompt)
    {
        ArgumentNullException.ThrowIfNull(request);
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _completionService = completionService ?? throw new ArgumentNullException(nameof(completionService));
        _parent = parent ?? throw new ArgumentNullException(nameof(parent));
        _openPrompt = openPrompt ?? throw new ArgumentNullException(nameof(openPrompt));
        _openAiPrompt = openAiPrompt ?? throw new ArgumentNullException(nameof(openAiPrompt));
        var child = request.Child;
        // A new child gets the current sibling count as its sort order, which places it last. With
        // three siblings it gets 3.
        _id = child?.Id; _sortOrder = child?.SortOrder ?? _store.GetChildren(parent.Id).Count;
        Text = child is null ? "New child category — " + parent.Name : "Child category — " + child.Name;
        Size = new(1000, 700); MinimumSize = new(720, 480);
        _name.Text = child?.Name ?? string.Empty; _description.Text = child?.Description ?? string.Empty;
        var styles = _store.GetStyles().ToArray();
        _defaultStyle.DataSource = styles; _defaultStyle.DisplayMember = nameof(ImageTransformationStyle.Name);
        // The child's stored style is chosen first, then the style flagged IsDefault, then the
        // first style. If there are no styles at all, nothing is selected and the save passes a
        // null style id.
        _defaultStyle.SelectedItem = styles.FirstOrDefault(style => style.Id == child?.DefaultStyleId) ?? styles.FirstOrDefault(style => style.IsDefault) ?? styles.FirstOrDefault();
        var details = CatalogDocumentSupport.CreateDetailsPage("Child category",
            [("Main category", new Label { Text = parent.Name, AutoSize = true }),
            ("Name", _name),
            ("Description", _description),
            ("Default image style", _defaultStyle)],
            onSave: SaveChild, onDelete: DeleteChild, onAi: SuggestDescription, aiText: "AI prompt...");
        // Refresh reloads the grid and reselects the row that was current, matched by prompt id.
        var promptsTab = CatalogDocumentSupport.CreateGridPage("Prompts", _prompts, () => AddPromptDocument(), () => OpenPromptSelected(), () => DeletePromptSelected(), SuggestPrompts, refresh: () => RefreshPrompts(_prompts.CurrentRow?.Tag is ImageTransformationPrompt item ? item.Id : null), complete: () => CompletePromptsAsync());
        _prompts.CellDoubleClick += (_, e) => OpenPromptAt(e.RowIndex);
        CatalogDocumentSupport.SetGridKeyboardActions(_prompts, AddPromptDocument, () => OpenPromptAt(_prompts.CurrentRow?.Index ?? -1), DeletePromptSelected, UndoPromptDeletion);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(details); tabs.TabPages.Add(promptsTab);
        Controls.Add(tabs); Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 30, Controls = { _status } });
        // Saves on close unless the child was deleted, or it is new with a blank name (treated as
        // abandoned). A failed save cancels the close so the edits are not lost.
        FormClosing += (_, e) => { if (!_deleted && (_id is not null || !string.IsNullOrWhiteSpace(_name.Text))) e.Cancel = !TrySaveChild(); };
        DocumentManuals.Append(this, "TransformationChildCategory");
        RefreshPrompts();
    }
    private void SaveChild() { if (TrySaveChild()) _status.Text = "Child category saved."; }
    private bool TrySaveChild()
    {
        // The store's returned record is copied back, so the next save updates this child instead
        // of inserting a second one.
        try { var saved = _store.SaveChild(_id, _parent.Id, _name.Text, _description.Text, _sortOrder, (_defaultStyle.SelectedItem as ImageTransformationStyle)?.Id); _id = saved.Id; _sortOrder = saved.SortOrder; Text = "Child category — " + saved.Name; RefreshPrompts(); return true; }
        catch (Exception exception) { ShowError(exception, "Unable to save child category"); return false; }
    }
    private void DeleteChild()
    {
        // A child that was never saved has nothing in the store. It is only flagged and closed,
        // which also skips the closing save.
        if (_id is not Guid id) { _deleted = true; Close(); return; }
        try { _store.DeleteChild(id); _deleted = true; _status.Text = "Child category and its prompts deleted."; Close(); }
        catch (Exception exception) { ShowError(exception, "Unable to delete child category"); }
    }
    /// <summary>
    /// Without an id the grid is filled with an empty set. Rows whose id equals selectedId are
    /// selected.
    /// </summary>
    private void RefreshPrompts(Guid? selectedId = null) => CatalogDocumentSupport.FillGrid(_prompts, _id is Guid id ? _store.GetPrompts(id).ToArray() : [], item => item.Id == selectedId);
    /// <summary>
    /// A null prompt asks the opener for a new prompt under this child.
    /// </summary>
    private void AddPromptDocument() { if (_id is null) { _status.Text = "Save the child category before adding prompts."; return; } _openPrompt(_id, null); }
    private void OpenPromptSelected() => OpenPromptAt(_prompts.CurrentRow?.Index ?? -1);
    private void OpenPromptAt(int rowIndex)
    {
        // Rejects -1, which comes from header double-clicks and from an empty grid, any index past
        // the last row, and rows without a prompt tag.
        if (rowIndex < 0 || rowIndex >= _prompts.Rows.Count || _prompts.Rows[rowIndex].Tag is not ImageTransformationPrompt item) return;
        _openPrompt(_id, item);
    }
    private void DeletePromptSelected()
    {
        if (_prompts.CurrentRow?.Tag is not ImageTransformationPrompt item) return;
        // The store hands back the removed prompt for the undo list. An eleventh entry pushes out
        // the oldest, so only the last ten deletions can be undone.
        try { _undoItems.Add(_store.DeletePromptForUndo(item.Id)); if (_undoItems.Count > 10) _undoItems.RemoveAt(0); _status.Text = $"Deleted prompt {item.Name}. Press Ctrl+Z to restore it."; RefreshPrompts(); }
        catch (Exception exception) { ShowError(exception, "Unable to delete transformation prompt"); }
    }
    private void UndoPromptDeletion()
    {
        if (_undoItems.Count == 0) return;
        // The most recent deletion is restored first. It leaves the list only after the restore
        // succeeds, so a failed restore can be tried again.
        var item = _undoItems[^1];
        try { _store.RestorePrompt(item); _undoItems.RemoveAt(_undoItems.Count - 1); RefreshPrompts(item.Id); _status.Text = $"Restored prompt {item.Name}."; }
        catch (Exception exception) { ShowError(exception, "Unable to restore transformation prompt"); }
    }
    private async Task CompletePromptsAsync()
    {
        // A new child is saved before completion. If that save fails, or there is still no id,
        // nothing is queued.
        if ((_id is null && !TrySaveChild()) || _id is not Guid id) return;
        _status.Text = "Planning repairs for prompts in this child category...";
        try
        {
            var result = await _completionService.CompletePromptsAsync(id);
            // Work is only planned and queued here. A zero count means no prompt needed repair.
            _status.Text = result.QueuedTaskCount == 0
                ? "The prompts already meet completeness requirements."
                : $"Planned {result.QueuedTaskCount} prompt repair task(s). See Tasks for progress.";
        }
        catch (Exception exception) { ShowError(exception, "Unable to complete child-category prompts"); }
    }
    private void SuggestDescription()
    {
        var context = CatalogDocumentSupport.CreateCatalogContext(_store);
        // The reply replaces the description after trimming. Nothing is saved until the user saves
        // the child.
        _openAiPrompt(
            $"Write a concise description for the child category '{_name.Text}' under '{_parent.Name}'. Current description: {_description.Text}. Related catalog: {context}. Return only the description.",
            "You write concise descriptions for the supplied in-app catalog only. Return only the requested description; do not request external files, Internet access, or tools.",
            null,
            result => _description.Text = result.Trim());
    }
    private void SuggestPrompts()
    {
        if (_id is not Guid id) { _status.Text = "Save the child category before adding prompts."; return; }
        var context = CatalogDocumentSupport.CreateCatalogContext(_store);
        var existing = string.Join(", ", _store.GetPrompts(id).Select(item => item.Name));
        // The style comes from the stored child, so a style picked in the combo but not yet saved
        // is not sent.
        var currentChild = _store.GetChildren(_parent.Id).FirstOrDefault(item => item.Id == id);
        var childStyle = _store.GetStyles().FirstOrDefault(item => item.Id == currentChild?.DefaultStyleId)?.Name ?? "default";
        _openAiPrompt(
            $"Suggest 3 to 5 distinct, detailed image transformations for the specific situation '{_name.Text}' within the generic world '{_parent.Name}'. Child situation description: {_description.Text}. Default image style: {childStyle}. Existing prompts: {existing}. Full in-app catalog context: {context}. Return JSON objects containing name, description, systemInstructions, and editablePrompt. Every field must be complete. Each prompt should add a different concrete detail to this child situation; do not reuse scenes or motifs from other prompts or introduce objects/events inconsistent with the world's era. Describe meaningful props, setting details, and replacement clothing appropriate to that situation. Keep the scene non-explicit and clothing opaque.",
            "You author only the supplied in-app image-transformation catalog. Return valid JSON only with 3 to 5 complete prompts that are specific to the given child situation and distinct from sibling and cross-world prompts. Add details rather than redefining the generic world or repeating the child's setup. Avoid anachronisms. Include a distinct name, useful description, systemInstructions, and detailed editablePrompt for each. System instructions preserve the original people, identity, pose, and replace the source clothing; keep clothing opaque and age-appropriate. Do not request external files, Internet access, or tools.",
            null,
            result => {
                try {
                    var items = CatalogDocumentSupport.ParseSuggestions<CatalogPromptSuggestion>(result);
                    // One incomplete suggestion rejects the whole batch before anything is
                    // written.
                    if (items.Any(item => string.IsNullOrWhiteSpace(item.Description) || string.IsNullOrWhiteSpace(item.SystemInstructions) || string.IsNullOrWhiteSpace(item.EditablePrompt))) throw new System.IO.InvalidDataException("Every suggestion must include a name, description, systemInstructions, and editablePrompt.");
                    // New names are checked against each other and against this child's existing
                    // prompt names.
                    CatalogDocumentSupport.ValidateUniqueNames(items.Select(item => item.Name), _store.GetPrompts(id).Select(item => item.Name));
                    // Suggestions are appended after the existing prompts. With four existing
                    // prompts and three suggestions, they get sort orders 4, 5 and 6.
                    var sortOrder = _store.GetPrompts(id).Count;
                    foreach (var item in items) _store.SavePrompt(null, id, item.Name, item.Description, item.SystemInstructions, item.EditablePrompt, sortOrder++);
                    _status.Text = $"Added {items.Length} prompts."; RefreshPrompts();
                } catch (Exception exception) { ShowError(exception, "Unable to apply AI-suggested prompts"); }
            });
    }
    /// <summary>
    /// Shows only the message to the user and logs the full exception under the action text.
    /// </summary>
    private void ShowError(Exception exception, string action) { _status.Text = exception.Message; Serilog.Log.Warning(exception, action); }
}
