/*
 * This form edits one transformation prompt under a child category and persists it through
 * TransformationCatalogStore. A new prompt has no id until its first successful save, and later
 * saves pass that id back. Closing the form saves automatically. Close is cancelled when that save
 * fails, but closing skips the save after a delete or when both the name and the editable prompt
 * are blank. The AI button sends the current fields to OpenAiPromptDocument, and ApplySuggestion
 * fills them from the reply only if it holds exactly one complete suggestion.
 */
using System.ComponentModel;
using System.Windows.Forms;
using ImageSystem.Services.Transformations;
using Serilog;

namespace ImageSystem.Document.Transformations;

public sealed class TransformationPromptDocumentForm : Form
{
    private readonly TransformationCatalogStore _store;
    private readonly TransformationChildCategory _parent;
    private readonly OpenAiPromptDocument _openAiPrompt;
    /// <summary>
    /// This stays null until the store returns a saved record. After that it is passed back on
    /// every save.
    /// </summary>
    private Guid? _id;
    /// <summary>
    /// A new prompt takes the number of prompts the parent already has. For example, three existing
    /// prompts give 3.
    /// </summary>
    private int _sortOrder;
    /// <summary>
    /// DeletePrompt sets this so the FormClosing handler does not save a prompt that was just
    /// removed.
    /// </summary>
    private bool _deleted;
    private readonly TextBox _name = CatalogDocumentSupport.CreateEditor(false, false);
    private readonly TextBox _description = CatalogDocumentSupport.CreateEditor(true, false);
    private readonly TextBox _systemInstructions = CatalogDocumentSupport.CreateEditor(true, false);
    private readonly TextBox _editablePrompt = CatalogDocumentSupport.CreateEditor(true, false);
    private readonly Label _status = new() { AutoSize = true };

    public TransformationPromptDocumentForm(TransformationCatalogStore store, TransformationChildCategory parent,
        TransformationPromptDocumentRequest request, OpenAiPromptDocument openAiPrompt)
    {
        ArgumentNullException.ThrowIfNull(request);
        var current = request.Prompt;
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _parent = parent ?? throw new ArgumentNullException(nameof(parent));
        _openAiPrompt = openAiPrompt ?? throw new ArgumentNullException(nameof(openAiPrompt));
        _id = current?.Id;
        _sortOrder = current?.SortOrder ?? store.GetPrompts(parent.Id).Count;
        Text = current is null ? "New transformation — " + parent.Name : "Transformation — " + current.Name;
        Size = new Size(980, 720);
        MinimumSize = new Size(700, 500);
        _name.Text = current?.Name ?? string.Empty;
        _description.Text = current?.Description ?? string.Empty;
        // The mandatory-instruction rule is applied even for a new prompt, which passes null.
        _systemInstructions.Text = TransformationPromptDefaults.EnforceMandatoryInstructions(current?.SystemInstructions);
        _editablePrompt.Text = current?.EditablePrompt ?? string.Empty;
        var details = CatalogDocumentSupport.CreateDetailsPage("Transformation prompt",
            [("Child category", new Label { Text = parent.Name, AutoSize = true }), ("Name", _name),
             ("Description", _description), ("Fixed system instructions", _systemInstructions),
             ("Editable prompt", _editablePrompt)], SavePrompt, DeletePrompt, SuggestPrompt, "AI prompt...");
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(details);
        Controls.Add(tabs);
        Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 30, Controls = { _status } });
        // A failed save cancels the close, so unsaved edits stay open with the error shown in the
        // status bar.
        FormClosing += (_, e) =>
        {
            if (_deleted || (string.IsNullOrWhiteSpace(_name.Text) && string.IsNullOrWhiteSpace(_editablePrompt.Text)))
                return;
            if (!TrySave())
                e.Cancel = true;
        };
        DocumentManuals.Append(this, "TransformationPrompt");
    }

    private void SavePrompt()
    {
        if (TrySave())
            _status.Text = "Transformation prompt saved.";
    }

    private bool TrySave()
    {
        try
        {
            var saved = _store.SavePrompt(_id, _parent.Id, _name.Text, _description.Text,
                _systemInstructions.Text, _editablePrompt.Text, _sortOrder);
            // Adopting the stored id and sort order means later saves, including the one on close,
            // target the same record.
            _id = saved.Id;
            _sortOrder = saved.SortOrder;
            Text = "Transformation — " + saved.Name;
            return true;
        }
        catch (Exception ex)
        {
            // Errors are shown and logged instead of thrown. The false result lets the closing
            // handler cancel the close.
            _status.Text = ex.Message;
            Log.Warning(ex, "Unable to save transformation prompt");
            return false;
        }
    }

    private void DeletePrompt()
    {
        // An unsaved prompt has nothing in the store, so it just closes. The flag is set before
        // Close so the closing handler does not save it.
        if (_id is not { } existing)
        {
            _deleted = true;
            Close();
            return;
        }
        try
        {
            _store.DeletePrompt(existing);
            // The flag is set only after the store delete succeeds. If the delete fails, the form
            // stays open and closing will still try to save.
            _deleted = true;
            Close();
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
            Log.Warning(ex, "Unable to delete transformation prompt");
        }
    }

    private void SuggestPrompt()
    {
        // Catalog context built from the store is embedded in the request text together with all
        // four current field values.
        var context = CatalogDocumentSupport.CreateCatalogContext(_store);
        _openAiPrompt.Invoke($"Improve the prompt named '{_name.Text}'. Current description: {_description.Text}. Current system instructions: {_systemInstructions.Text}. Current scene prompt: {_editablePrompt.Text}. Catalog context: {context}. Return a one-item JSON array with description, systemInstructions, and editablePrompt. Describe an original, detailed scene with suitable props and replacement clothing; mention bare feet when normal for the setting. Keep clothing opaque and non-explicit.",
            "You are an expert editor for the supplied in-app image prompt only. Do not request external files, Internet access, or tools. Return one valid JSON array item with an improved description, systemInstructions that preserve the original people and pose and replace their clothes, and a detailed editablePrompt.", null, ApplySuggestion);
    }

    private void ApplySuggestion(string result)
    {
        try
        {
            var suggestions = CatalogDocumentSupport.ParseSuggestions<PromptEditSuggestion>(result);
            // Anything other than exactly one item with all three fields non-blank throws into the
            // catch. The editors then stay unchanged.
            if (suggestions.Length != 1 || string.IsNullOrWhiteSpace(suggestions[0].Description) ||
                string.IsNullOrWhiteSpace(suggestions[0].EditablePrompt) ||
                string.IsNullOrWhiteSpace(suggestions[0].SystemInstructions))
                throw new InvalidDataException("The AI must return one complete prompt suggestion.");
            // The name is never replaced. The new values are only in the editors until the next
            // save or close.
            _description.Text = suggestions[0].Description.Trim();
            _systemInstructions.Text = suggestions[0].SystemInstructions.Trim();
            _editablePrompt.Text = suggestions[0].EditablePrompt.Trim();
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
            Log.Warning(ex, "Unable to apply AI-suggested transformation prompt edits");
        }
    }

    /// <summary>
    /// The shape expected for each item in the JSON array returned by the AI.
    /// </summary>
    private sealed record PromptEditSuggestion(string Description, string SystemInstructions, string EditablePrompt);
}
