/*
 * Provides a WinForms editor for one main transformation category, with a details tab for its name
 * and description and a grid tab listing its child categories. All reads and writes go through
 * TransformationCatalogStore. The form keeps the category id and sort order itself; the id stays
 * null until the first successful save, and child actions that need a parent refuse until then.
 * Opening or creating a child is handed to the openChild callback, while deleted children sit in a
 * bounded undo list for Ctrl+Z. AI suggestions come back through the prompt callback and are
 * validated before anything is stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using ImageSystem.Services.Transformations;
using Serilog;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ImageSystem.Document.Transformations;

public sealed class TransformationCategoryDocumentForm : Form
{
    private readonly TransformationCatalogStore _store;
    private readonly TransformationCatalogCompletionService _completionService;
    /// <summary>
    /// Called with the parent id and either null, to create a child, or the existing child to open.
    /// </summary>
    private readonly Action<Guid?, TransformationChildCategory?> _openChild;
    private readonly OpenAiPromptDocument _openAiPrompt;
    /// <summary>
    /// Null means the category has not been stored yet; after a save it holds the id the store
    /// returned.
    /// </summary>
    private Guid? _id;
    /// <summary>
    /// A new category defaults to the current category count, so with 4 existing categories it gets
    /// 4 and sorts after them.
    /// </summary>
    private int _sortOrder;
    private readonly TextBox _name = CatalogDocumentSupport.CreateEditor(false, false);
    private readonly TextBox _description = CatalogDocumentSupport.CreateEditor(true, false);
    private readonly DataGridView _children = CatalogDocumentSupport.CreateGrid(("Name", "Child category"), ("Description", "Description"));
    private readonly Label _status = new() { AutoSize = true };
    /// <summary>
    /// Undo stack with the newest deletion last, capped at 10 entries by DeleteChildSelected.
    /// </summary>
    private readonly List<DeletedTransformationChildCategory> _undoItems = [];
    /// <summary>
    /// True while the grid is refilled, so OpenChildAt ignores row events raised during the refill.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set once the category is deleted or discarded, so the closing handler does not save it
    /// again.
    /// </summary>
    private bool _deleted;

    public TransformationCategoryDocumentForm(
        TransformationCatalogStore store,
        TransformationCatalogCompletionService completionService,
        TransformationCategoryDocumentRequest request,
        Action<Guid?, TransformationChildCategory?> openChild,
        OpenAiPromptDocument openAiPrompt)
    {
        ArgumentNullException.ThrowIfNull(request);
        var category = request.Category;
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _completionService = completionService ?? throw new ArgumentNullException(nameof(completionService));
        _openChild = openChild ?? throw new ArgumentNullException(nameof(openChild));
        _openAiPrompt = openAiPrompt ?? throw new ArgumentNullException(nameof(openAiPrompt));
        _id = category?.Id;
        _sortOrder = category?.SortOrder ?? _store.GetCategories().Count;
        Text = category is null ? "New main category" : $"Main category — {category.Name}";
        MinimumSize = new Size(720, 480);
        Size = new Size(1000, 700);
        _name.Text = category?.Name ?? string.Empty;
        _description.Text = category?.Description ?? string.Empty;
        var details = CatalogDocumentSupport.CreateDetailsPage(
            "Main category",
            [("Name", _name),
            ("Description", _description)],
            SaveCategory,
            DeleteCategory,
            SuggestDescription,
            "AI prompt...");
        var childPage = CatalogDocumentSupport.CreateGridPage(
            "Child categories",
            _children,
            AddChildDocument, OpenChildSelected, DeleteChildSelected, SuggestChildren,
            () => _ = CompleteChildrenAsync(),
            () => RefreshChildren((_children.CurrentRow?.Tag as TransformationChildCategory)?.Id));
        _children.CellDoubleClick += (_, e) => OpenChildAt(e.RowIndex);
        CatalogDocumentSupport.SetGridKeyboardActions(
            _children,
            AddChildDocument,
            () => OpenChildAt(_children.CurrentRow?.Index ?? -1),
            DeleteChildSelected,
            UndoChildDeletion);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(details);
        tabs.TabPages.Add(childPage);
        Controls.Add(tabs);
        Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 30, Controls = { _status } });
        FormClosing += (_, e) =>
        {
            // Existing categories, and new ones with a non-blank name, are saved on close; a
            // failed save cancels the close. A new category with a blank name is discarded.
            if (!_deleted && (_id is not null || !string.IsNullOrWhiteSpace(_name.Text)))
                e.Cancel = !TrySaveCategory();
        };
        DocumentManuals.Append(this, "TransformationCategory");
        RefreshChildren();
    }

    private void SaveCategory()
    {
        if (TrySaveCategory()) _status.Text = "Main category saved.";
    }

    private bool TrySaveCategory()
    {
        try
        {
            // The id and sort order come back from the store so later saves pass the stored id
            // instead of null.
            var category = _store.SaveCategory(_id, _name.Text, _description.Text, _sortOrder);
            _id = category.Id;
            _sortOrder = category.SortOrder;
            Text = $"Main category — {category.Name}";
            // Reloads the children because the first save gives the grid a parent id to query.
            RefreshChildren();
            return true;
        }
        catch (Exception exception)
        {
            ShowError(exception, "Unable to save main category");
            return false;
        }
    }

    private void DeleteCategory()
    {
        // An unsaved category has nothing in the store, so it is only marked deleted and closed.
        if (_id is not Guid id) { _deleted = true; Close(); return; }
        try { _store.DeleteCategory(id); _deleted = true; _status.Text = "Main category and child entries deleted."; Close(); }
        catch (Exception exception) { ShowError(exception, "Unable to delete main category"); }
    }
    private void RefreshChildren(Guid? selectedId = null)
    {
        _loading = true;
        try
        {
            // Without an id there are no stored children and the grid is emptied.
            var children = _id is Guid id ? _store.GetChildren(id).ToArray() : [];
            // With no selectedId the predicate matches no row.
            CatalogDocumentSupport.FillGrid(_children, children, item => selectedId is Guid selected && item.Id == selected);
        }
        finally { _loading = false; }
    }

    private void AddChildDocument()
    {
        if (_id is null) { _status.Text = "Save the main category before adding child categories."; return; }
        _openChild(_id, null);
    }

    private void OpenChildSelected() => OpenChildAt(_children.CurrentRow?.Index ?? -1);

    private void OpenChildAt(int rowIndex)
    {
        // Double-clicking a header gives row index -1, and an empty grid gives -1 through
        // CurrentRow, so both fall outside the bounds check.
        if (!_loading && rowIndex >= 0 && rowIndex < _children.Rows.Count
            && _children.Rows[rowIndex].Tag is TransformationChildCategory child)
        {
            _openChild(_id, child);
        }
    }

    private void DeleteChildSelected()
    {
        if (_children.CurrentRow?.Tag is not TransformationChildCategory child) return;
        try
        {
            // The record returned by the store is what RestoreChild later needs to bring back the
            // child and its prompts.
            _undoItems.Add(_store.DeleteChildForUndo(child.Id));
            // An eleventh deletion drops the oldest entry, so only the last 10 can be restored.
            if (_undoItems.Count > 10) _undoItems.RemoveAt(0);
            _status.Text = $"Deleted {child.Name}. Press Ctrl+Z to restore it and its prompts.";
            RefreshChildren();
        }
        catch (Exception exception) { ShowError(exception, "Unable to delete child category"); }
    }

    private void UndoChildDeletion()
    {
        if (_undoItems.Count == 0) return;
        // Restores in last-in, first-out order.
        var deleted = _undoItems[^1];
        try
        {
            _store.RestoreChild(deleted);
            // The entry is removed only after the restore succeeds, so a failed restore can be
            // retried with Ctrl+Z.
            _undoItems.RemoveAt(_undoItems.Count - 1);
            RefreshChildren(deleted.Child.Id);
            _status.Text = $"Restored {deleted.Child.Name} and its prompts.";
        }
        catch (Exception exception) { ShowError(exception, "Unable to restore child category"); }
    }

    private async Task CompleteChildrenAsync()
    {
        // An unsaved category is saved first; if that save fails, TrySaveCategory has already
        // reported the error.
        if (_id is null && !TrySaveCategory()) return;
        if (_id is not Guid id) return;
        _status.Text = "Planning repairs for child categories and their prompts...";
        try
        {
            // Only planning happens here; the status reports how many repair tasks the service
            // queued, zero meaning nothing to do.
            var result = await _completionService.CompleteChildrenAsync(id);
            _status.Text = result.QueuedTaskCount == 0
                ? "The child categories and prompts already meet completeness requirements."
                : $"Planned {result.QueuedTaskCount} repair task(s) for this category. See Tasks for progress.";
        }
        catch (Exception exception) { ShowError(exception, "Unable to complete child categories"); }
    }

    private void SuggestDescription()
    {
        var context = CatalogDocumentSupport.CreateCatalogContext(_store);
        // The reply is trimmed and written straight into the description box, where the user still
        // has to save it.
        _openAiPrompt(
            $"Write a concise description for the transformation main category '{_name.Text}'. Current description: {_description.Text}. Related catalog: {context}. Return only the description.",
            "You write concise descriptions for the supplied in-app catalog only. Return only the requested description; do not request external files, Internet access, or tools.",
            null,
            result => _description.Text = result.Trim());
    }

    private void SuggestChildren()
    {
        if (_id is not Guid categoryId) { _status.Text = "Save the main category before adding child categories."; return; }
        // Existing names go into the prompt only as a list to avoid; the reply is still checked
        // against them below.
        var existingChildNames = string.Join(", ", _store.GetChildren(categoryId).Select(item => item.Name));
        var styles = _store.GetStyles().Select(style => style.Name).ToArray();
        _openAiPrompt(
            $"Create exactly 3 to 5 new child categories belonging to '{_name.Text}', whose description defines the generic world and era. Do not return any existing child category or a full catalog. Existing child names are provided only to avoid duplicates: {existingChildNames}. Each new child must establish a specific, distinct situation within that world and include 3 to 5 prompts that add different scene details. Each child and prompt needs a name and description. Each child needs a defaultStyle selected exactly from: {string.Join(", ", styles)}. Each prompt needs systemInstructions and editablePrompt. Do not repeat scenes or motifs from the existing entries, and keep period-specific details consistent. Return only one JSON array of new child objects containing name, description, defaultStyle, and prompts.",
            "You maintain the supplied in-app image-transformation catalog. Return valid JSON only containing only the newly requested child categories; never return existing categories or a complete catalog. Generate 3 to 5 distinct situation-based children with 3 to 5 distinct prompts for each. The main category defines the world; each child defines a situation in it; each prompt adds unique, specific details. Do not recycle scenes or include anachronisms. Include a valid default style, names, descriptions, system instructions, and editable prompts. Prompt system instructions preserve the original people, identity, pose, and replace their clothes; keep clothing age-appropriate, opaque, and non-explicit. Do not request external files, network access, or tools.",
            null,
            result =>
            {
                try
                {
                    var suggestions = CatalogDocumentSupport.ParseSuggestions<CatalogChildSuggestion>(result);
                    // Names are checked against the stored children's names before anything is
                    // added.
                    CatalogDocumentSupport.ValidateUniqueNames(suggestions.Select(item => item.Name),
                        _store.GetChildren(categoryId).Select(item => item.Name));
                    // Style names match case-insensitively, so "Watercolor" resolves the stored
                    // "watercolor".
                    var stylesByName = _store.GetStyles().ToDictionary(item => item.Name, StringComparer.OrdinalIgnoreCase);
                    GeneratedTransformationChildCategory[] newChildren = [.. suggestions.Select(child =>
                    {
                        // A missing or unknown style throws before AddGeneratedChildren, so the
                        // whole batch is rejected, not just that child.
                        if (child.DefaultStyle is null || !stylesByName.TryGetValue(child.DefaultStyle, out var style))
                            throw new InvalidDataException($"Child '{child.Name}' must select a valid image style.");
                        return new GeneratedTransformationChildCategory(
                            child.Name, child.Description, style.Id,
                            child.Prompts?.Select(prompt => new GeneratedTransformationPrompt(
                                prompt.Name, prompt.Description, prompt.SystemInstructions, prompt.EditablePrompt)).ToArray()
                            ?? throw new InvalidDataException($"Child '{child.Name}' must include prompts."));
                    })];
                    var added = _store.AddGeneratedChildren(categoryId, newChildren);
                    // The prompt total is summed from the generated input, while the child count
                    // comes from what the store returned.
                    _status.Text = $"Added {added.Count} child categories and {newChildren.Sum(item => item.Prompts.Count)} prompts.";
                    RefreshChildren();
                }
                catch (Exception exception) { ShowError(exception, "Unable to apply AI-suggested child categories and prompts"); }
            });
    }

    /// <summary>
    /// Errors never show a dialog; the message goes to the status bar and the exception is logged
    /// as a warning.
    /// </summary>
    private void ShowError(Exception exception, string action)
    {
        _status.Text = exception.Message;
        Log.Warning(exception, action);
    }
}
