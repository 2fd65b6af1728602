/*
 * Builds the WinForms pieces of the transformation catalog documents and handles the JSON passed
 * to and from the AI. CreateGrid names each column after an item property, and FillGrid later
 * reads that property by reflection to fill the cell. CreateGridPage and CreateDetailsPage wrap a
 * grid or a set of editors with buttons that call the caller's actions. CreateCatalogContext turns
 * the store into JSON for a prompt. ParseSuggestions pulls typed items out of the AI's answer, and
 * ValidateUniqueNames rejects names that are blank or that clash with each other or with existing
 * ones.
 */
using System.Text.Json;
using ImageSystem.Services.Transformations;

namespace ImageSystem.Document.Transformations;

/// <summary>
/// Builds the grids, editors, pages and buttons that the transformation catalog documents share,
/// and reads the AI's JSON suggestions for them.
/// </summary>
internal static class CatalogDocumentSupport
{
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase, so an AI answer with
    /// "name" binds to a Name property.
    /// </summary>
    private static readonly JsonSerializerOptions SuggestionOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Creates a read-only, full-row grid with one column per (property, header) pair.</summary>
    public static CatalogDataGridView CreateGrid(params (string Property, string Header)[] columns)
    {
        // SetGridKeyboardActions casts its grid back to this type, so only grids made here can be
        // passed to it; any other DataGridView throws InvalidCastException there.
        var grid = new CatalogDataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        // The property name becomes both the column Name and its DataPropertyName; FillGrid finds
        // the item property through DataPropertyName, so it must match a public property of the
        // item type exactly, e.g. ("Name", "Name").
        foreach (var (property, header) in columns)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = property, DataPropertyName = property, HeaderText = header });
        }
        return grid;
    }

    /// <summary>Binds Insert, Enter, Delete and Ctrl+Z of a catalog grid to the document's actions.</summary>
    public static void SetGridKeyboardActions(DataGridView grid, Action insert, Action open, Action delete, Action undo)
        => ((CatalogDataGridView)grid).SetKeyboardActions(insert, open, delete, undo);

    /// <summary>Replaces the grid's rows with the items (each row's Tag is its item) and selects the first match.</summary>
    public static void FillGrid<T>(DataGridView grid, IEnumerable<T> items, Func<T, bool> isSelected)
    {
        // Looked up once per fill and kept in column order, because CreateCells fills cells in
        // that order. A column with no matching property gets null here, and its cell stays empty
        // through the ?. below.
        var properties = grid.Columns.Cast<DataGridViewColumn>()
            .Select(column => typeof(T).GetProperty(column.DataPropertyName)).ToArray();
        // Rows are rebuilt from scratch, so any earlier selection is lost and only isSelected sets
        // the new one.
        grid.Rows.Clear();
        DataGridViewRow? selected = null;
        foreach (var item in items)
        {
            var row = new DataGridViewRow { Tag = item };
            row.CreateCells(grid, properties.Select(property => property?.GetValue(item)).ToArray());
            grid.Rows.Add(row);
            // Only the first matching item is selected; later matches are ignored.
            if (selected is null && isSelected(item))
            {
                selected = row;
            }
        }
        // When nothing matches, this code sets no current cell.
        if (selected is not null)
        {
            // With full-row selection, making the first cell current selects the whole row. This
            // needs at least one column.
            grid.CurrentCell = selected.Cells[0];
        }
    }

    /// <summary>
    /// AutoSize makes the button as wide as its text, e.g. "AI prompt...".
    /// </summary>
    public static Button CreateButton(string text, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Starts with one titled page; callers add further pages themselves.
    /// </summary>
    public static TabControl CreateTabs(string title)
    {
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(new TabPage(title));
        return tabs;
    }

    /// <summary>
    /// Multi-line editors get a vertical scroll bar; single-line ones get none.
    /// </summary>
    public static TextBox CreateEditor(bool multiline = false, bool readOnly = false) => new()
    {
        Dock = DockStyle.Fill,
        Multiline = multiline,
        ReadOnly = readOnly,
        ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None
    };

    /// <summary>A page with the grid and a toolbar of its commands.</summary>
    public static TabPage CreateGridPage(string title, DataGridView grid, Action add, Action open, Action delete,
        Action suggest, Action complete, Action refresh)
    {
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        toolbar.Controls.AddRange([
            CreateButton("Add", (_, _) => add()),
            CreateButton("Open", (_, _) => open()),
            CreateButton("Delete", (_, _) => delete()),
            CreateButton("AI prompt...", (_, _) => suggest()),
            CreateButton("Complete", (_, _) => complete()),
            CreateButton("Refresh", (_, _) => refresh())]);
        var page = new TabPage(title);
        page.Controls.Add(grid);
        // The toolbar is added after the grid, so WinForms docks it first; it takes the top strip
        // and the Fill grid takes the rest. Reversing these two adds lets the grid cover the
        // toolbar.
        page.Controls.Add(toolbar);
        return page;
    }

    /// <summary>A page of labelled fields (multi-line editors take the spare height) with Save, Delete and the AI command.</summary>
    public static TabPage CreateDetailsPage(string title, (string Label, Control Editor)[] fields, Action onSave,
        Action onDelete, Action onAi, string aiText)
    {
        // The extra row holds the button bar under the fields.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = fields.Length + 1,
            Padding = new Padding(12),
            AutoScroll = true
        };
        // Labels get a fixed 170-pixel column; editors get all remaining width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Multi-line text boxes share the spare height equally; with two of them, each row gets
        // 50%. Math.Max keeps the divisor at least 1 when there are none.
        var growing = Math.Max(1, fields.Count(field => field.Editor is TextBox { Multiline: true }));
        for (var row = 0; row < fields.Length; row++)
        {
            var (label, editor) = fields[row];
            // Every other editor, including single-line text boxes and non-TextBox controls, gets
            // a fixed 36-pixel row.
            layout.RowStyles.Add(editor is TextBox { Multiline: true }
                ? new RowStyle(SizeType.Percent, 100f / growing)
                : new RowStyle(SizeType.Absolute, 36));
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left }, 0, row);
            layout.Controls.Add(editor, 1, row);
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        buttons.Controls.AddRange([
            CreateButton("Save", (_, _) => onSave()),
            CreateButton("Delete", (_, _) => onDelete()),
            CreateButton(aiText, (_, _) => onAi())]);
        // The button bar starts in the label column of the last row and spans both columns.
        layout.Controls.Add(buttons, 0, fields.Length);
        layout.SetColumnSpan(buttons, 2);
        // The collection initializer adds the layout to the new page's Controls.
        return new TabPage(title) { Controls = { layout } };
    }

    /// <summary>
    /// Reads the AI's answer as a JSON array of suggestions. Code fences and text around the JSON are ignored;
    /// an object holding one array property, or a single object, are accepted too.
    /// </summary>
    public static T[] ParseSuggestions<T>(string result)
    {
        // A null answer is treated as empty text, so it ends in the "no JSON" error below.
        var text = result ?? string.Empty;
        // From the first opening bracket or brace to the last closing one: "```json\n[{...}]\n```"
        // is cut down to "[{...}]", which drops code fences and any prose around them.
        var start = text.IndexOfAny(['[', '{']);
        var end = text.LastIndexOfAny([']', '}']);
        // Also catches text where the last closer comes before the first opener, such as "} then
        // [".
        if (start < 0 || end < start)
        {
            throw new InvalidDataException("The AI answer contains no JSON suggestions.");
        }
        T[]? items;
        JsonDocument? wrapped = null;
        try
        {
            // The length includes both end characters: start 8 and end 20 give 13 characters.
            using var document = JsonDocument.Parse(text.Substring(start, end - start + 1));
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                var arrays = root.EnumerateObject().Where(property => property.Value.ValueKind == JsonValueKind.Array).ToArray();
                // {"items":[...]} becomes its one array. An object with no array property, or with
                // two or more, is read as a single suggestion by wrapping it as [{...}]. That
                // wrapped document must outlive Deserialize, so it is disposed in finally rather
                // than by a using.
                root = arrays.Length == 1 ? arrays[0].Value : (wrapped = JsonDocument.Parse($"[{root.GetRawText()}]")).RootElement;
            }
            items = root.Deserialize<T[]>(SuggestionOptions);
        }
        catch (JsonException exception)
        {
            // Malformed JSON and items that do not fit T both throw JsonException and are reported
            // as InvalidDataException.
            throw new InvalidDataException("The AI answer does not hold the expected JSON suggestions: " + exception.Message, exception);
        }
        finally
        {
            wrapped?.Dispose();
        }
        // The root here is always an array, but a null result is still mapped to empty so the next
        // check rejects it.
        items ??= [];
        // An empty array or any null element, such as [null], counts as no suggestions.
        if (items.Length == 0 || items.Any(item => item is null))
        {
            throw new InvalidDataException("The AI answer contains no suggestions.");
        }
        return items;
    }

    /// <summary>Throws when a suggested name is empty, repeated, or already in use.</summary>
    public static void ValidateUniqueNames(IEnumerable<string> names, IEnumerable<string> existingNames)
    {
        // Existing names are trimmed and compared without regard to case.
        var used = new HashSet<string>(existingNames.Select(name => name.Trim()), StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidDataException("Every suggestion needs a name.");
            }
            // Add returns false for a name already in the set, whether it came from the catalog or
            // from an earlier suggestion. For example, the existing name "Sepia" rejects the
            // suggestion " sepia ". Checking stops at the first clash.
            if (!used.Add(name.Trim()))
            {
                throw new InvalidDataException($"The name '{name.Trim()}' already exists or is suggested twice.");
            }
        }
    }

    /// <summary>A compact outline of the catalog (categories, children, prompt names, styles) for AI prompts.</summary>
    public static string CreateCatalogContext(TransformationCatalogStore store)
    {
        // A lookup returns an empty sequence for a missing key, so a category without children
        // gets "children": [] rather than an error.
        var children = store.GetAllChildren().ToLookup(child => child.CategoryId);
        var prompts = store.GetAllPrompts().ToLookup(prompt => prompt.ChildCategoryId);
        // The LINQ queries are lazy and run while the JSON is written. The output has the form
        // {"categories":[{"name","description","children":[{"name","description","prompts":[...]}]}],"imageStyles":[...]}.
        return JsonSerializer.Serialize(new
        {
            categories = store.GetCategories().Select(category => new
            {
                name = category.Name,
                description = category.Description,
                children = children[category.Id].Select(child => new
                {
                    name = child.Name,
                    description = child.Description,
                    prompts = prompts[child.Id].Select(prompt => prompt.Name)
                })
            }),
            imageStyles = store.GetStyles().Select(style => style.Name)
        });
    }
}
