/*
 * Shows image-transformation prompts grouped by category and lets the user apply or edit one with
 * the style and clothing options chosen on the page. The tree on the left holds the store's
 * categories and their child categories. Selecting a node, or clicking the node that is already
 * selected, fills the grid with that node's prompts. Both grid actions read the current option
 * controls through GetOptions. Option changes go to the optional callback, except while the
 * constructor is still loading them. Apply failures are shown on the status label and passed to
 * the exception callback, together with a follow-up action that opens the prompt in the editor.
 */
using ImageSystem.Services.Transformations;

namespace ImageSystem.Document.Transformations;

public sealed class ImageTransformationsPage : UserControl
{
    readonly TransformationCatalogStore _store;
    readonly Action<Exception, string, Func<Task>?> _reportException;
    /// <summary>
    /// The click handler starts this without awaiting it. ApplyTransformationAsync awaits it and
    /// writes the outcome to the status label.
    /// </summary>
    readonly Func<ImageTransformationPrompt, ImageTransformationOptions, Task> _applyTransformation;
    readonly Action<ImageTransformationPrompt, ImageTransformationOptions> _editTransformation;
    /// <summary>
    /// Optional. When set, it gets a fresh options snapshot after each option change once
    /// construction has finished, and once at the end of construction.
    /// </summary>
    readonly Action<ImageTransformationOptions>? _optionsChanged;

    /// <summary>
    /// Each root node's Tag is a TransformationCategory and each nested node's Tag is a
    /// TransformationChildCategory. RefreshPrompts and the Refresh button branch on that type.
    /// </summary>
    readonly TreeView _categories = new()
    {
        Dock = DockStyle.Fill,
        HideSelection = false
    };

    readonly ComboBox _imageStyle = new()
    {
        Dock = DockStyle.Fill,
        DropDownStyle = ComboBoxStyle.DropDownList
    };

    readonly ComboBox _clothingStyle = new()
    {
        Dock = DockStyle.Fill,
        DropDownStyle = ComboBoxStyle.DropDownList
    };

    readonly ComboBox _clothingQuality = new()
    {
        Dock = DockStyle.Fill,
        DropDownStyle = ComboBoxStyle.DropDownList
    };

    readonly CheckBox _rippedClothes = new() { Text = "Ripped/damaged clothing", AutoSize = true };
    readonly CheckBox _barefoot = new() { Text = "Barefoot", AutoSize = true };

    /// <summary>
    /// Read-only grid. Each data row's Tag holds the PromptRow that the action click handler acts
    /// on.
    /// </summary>
    readonly DataGridView _prompts = new()
    {
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        Dock = DockStyle.Fill,
        MultiSelect = false,
        ReadOnly = true,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect
    };

    readonly Label _status = new() { AutoSize = true, Text = "Choose a category to view its transformations." };
    /// <summary>
    /// Stays true while LoadOptions sets DataSource, SelectedItem and Checked. Those assignments
    /// raise the change events wired below, and the flag keeps them from reporting options that are
    /// only partly loaded.
    /// </summary>
    bool _initializingOptions;

    public ImageTransformationsPage(
        TransformationCatalogStore store,
        Action<Exception, string, Func<Task>?> reportException,
        Func<ImageTransformationPrompt, ImageTransformationOptions, Task> applyTransformation,
        Action<ImageTransformationPrompt, ImageTransformationOptions> editTransformation,
        ImageTransformationOptions? initialOptions = null,
        Action<ImageTransformationOptions>? optionsChanged = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _reportException = reportException ?? throw new ArgumentNullException(nameof(reportException));
        _applyTransformation = applyTransformation ?? throw new ArgumentNullException(nameof(applyTransformation));
        _editTransformation = editTransformation ?? throw new ArgumentNullException(nameof(editTransformation));
        _optionsChanged = optionsChanged;
        _initializingOptions = true;

        // These handlers are attached before LoadOptions runs, which is why SaveOptionsIfChanged
        // checks _initializingOptions.
        _imageStyle.SelectedIndexChanged += (_, _) => SaveOptionsIfChanged();
        _clothingStyle.SelectedIndexChanged += (_, _) => SaveOptionsIfChanged();
        _clothingQuality.SelectedIndexChanged += (_, _) => SaveOptionsIfChanged();
        _rippedClothes.CheckedChanged += (_, _) => SaveOptionsIfChanged();
        _barefoot.CheckedChanged += (_, _) => SaveOptionsIfChanged();

        _prompts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Name",
            HeaderText = "Transformation",
            SortMode = DataGridViewColumnSortMode.Automatic
        });
        _prompts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "ChildCategory",
            HeaderText = "Child category",
            SortMode = DataGridViewColumnSortMode.Automatic
        });
        _prompts.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Description",
            HeaderText = "Description",
            SortMode = DataGridViewColumnSortMode.Automatic
        });
        // OnPromptActionClick dispatches on the column Name, so "Apply" and "Edit" here must match
        // the strings it compares against.
        _prompts.Columns.Add(CreateActionColumn("Apply", "Apply"));
        _prompts.Columns.Add(CreateActionColumn("Edit", "Edit"));
        _prompts.CellContentClick += OnPromptActionClick;
        _categories.AfterSelect += (_, _) => RefreshPrompts();
        // AfterSelect does not fire when the user clicks the node that is already selected, so
        // that case refreshes directly. Any other click sets SelectedNode, which raises
        // AfterSelect and refreshes through it.
        _categories.NodeMouseClick += (_, e) =>
        {
            if (_categories.SelectedNode == e.Node)
            {
                RefreshPrompts();
                return;
            }
            _categories.SelectedNode = e.Node!;
        };

        // Setting Size first gives the container a width of 1000. The splitter distance and the
        // minimum panel sizes assigned after it then fit inside that width.
        SplitContainer split = new()
        {
            Size = new Size(1000, 600),
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterDistance = 280,
            Panel1MinSize = 180,
            Panel2MinSize = 280
        };
        split.Panel1.Controls.Add(_categories);
        split.Panel2.Controls.Add(_prompts);
        // The fill-docked grid is added before the bottom options panel and the top actions panel.
        // Those panels therefore claim their edges, and the grid takes the space that remains.
        split.Panel2.Controls.Add(CreateOptionsPanel());

        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(4)
        };
        Button refresh = new() { Text = "Refresh", AutoSize = true };
        refresh.Click += (_, _) =>
        {
            // Records the selected node's id and whether it is a child, so the rebuilt tree can
            // reselect the same node. For example, a selected child with id X reloads as
            // LoadCategories(X, true).
            Guid? selectedId = _categories.SelectedNode?.Tag is TransformationCategory category
                ? category.Id
                : _categories.SelectedNode?.Tag is TransformationChildCategory child
                    ? child.Id
                    : null;
            LoadCategories(selectedId, _categories.SelectedNode?.Tag is TransformationChildCategory);
        };
        actions.Controls.Add(refresh);
        split.Panel2.Controls.Add(actions);

        Panel statusPanel = new()
        {
            Dock = DockStyle.Bottom,
            Height = 30,
            Padding = new Padding(6, 4, 6, 2)
        };
        statusPanel.Controls.Add(_status);
        Controls.Add(split);
        Controls.Add(statusPanel);

        // Order matters here. Options load while the flag is set, the flag is cleared, and then a
        // single SaveOptionsIfChanged reports the resolved starting options, such as the fallback
        // defaults, before the categories are loaded.
        LoadOptions(initialOptions);
        _initializingOptions = false;
        SaveOptionsIfChanged();
        LoadCategories();
    }

    /// <summary>
    /// Rebuilds the tree from the store. selectChild decides whether selectedId is matched against
    /// child ids or root category ids. If nothing matches, or the node no longer exists, the first
    /// root is selected. If the tree ends up empty, no node is selected at all.
    /// </summary>
    private void LoadCategories(Guid? selectedId = null, bool selectChild = false)
    {
        // BeginUpdate suspends tree redrawing during the rebuild. The finally block runs EndUpdate
        // even if a store call throws.
        _categories.BeginUpdate();
        try
        {
            _categories.Nodes.Clear();
            foreach (TransformationCategory category in _store.GetCategories())
            {
                TreeNode node = new(category.Name) { Tag = category };
                _categories.Nodes.Add(node);
                foreach (TransformationChildCategory child in _store.GetChildren(category.Id))
                {
                    TreeNode childNode = new(child.Name) { Tag = child };
                    node.Nodes.Add(childNode);
                    if (selectChild && child.Id == selectedId)
                    {
                        _categories.SelectedNode = childNode;
                    }
                }

                if (!selectChild && category.Id == selectedId)
                {
                    _categories.SelectedNode = node;
                }
            }

            if (_categories.SelectedNode is null && _categories.Nodes.Count > 0)
            {
                _categories.SelectedNode = _categories.Nodes[0]!;
            }
        }
        finally
        {
            _categories.EndUpdate();
        }

        // Assigning SelectedNode during the rebuild already raises AfterSelect. This explicit call
        // still clears the grid and updates the status when the tree is empty and no selection
        // event fires.
        RefreshPrompts();
    }

    /// <summary>
    /// Builds the rows for the selected node. A root category gathers the prompts of all its
    /// children, and a child node shows only its own prompts.
    /// </summary>
    private void RefreshPrompts()
    {
        _prompts.Rows.Clear();

        TransformationChildCategory[] children = _categories.SelectedNode?.Tag switch
        {
            TransformationCategory category => _store.GetChildren(category.Id).ToArray(),
            TransformationChildCategory child => [child],
            _ => []
        };

        // DistinctBy keeps the first occurrence of each prompt id. For example, if prompt P
        // belongs to children A and B under one category, it appears once, labelled with A.
        foreach (PromptRow item in children
            .SelectMany(child => _store.GetPrompts(child.Id).Select(prompt => new PromptRow(prompt, child.Name)))
            .DistinctBy(item => item.Prompt.Id))
        {
            int row = _prompts.Rows.Add(
                item.Prompt.Name,
                item.ChildName,
                item.Prompt.Description,
                "Apply",
                "Edit");
            _prompts.Rows[row].Tag = item;
        }

        // The counts shown come from the grid after duplicates are removed. With no rows, the same
        // message appears whether the node is a category or a child.
        _status.Text = _prompts.Rows.Count > 0
            ? _categories.SelectedNode?.Tag is TransformationChildCategory selectedChild
                ? $"Showing only {selectedChild.Name}: {_prompts.Rows.Count} transformation(s)."
                : $"Showing transformations from {_prompts.Rows.Count} child-category prompt(s)."
            : "This category has no transformations yet. Add prompts in Transformation categories.";
    }

    /// <summary>
    /// Each combo picks the item whose id matches the initial options. Otherwise it takes the style
    /// marked IsDefault, or the clothing entry named "Casual" or "Practical" (case-insensitive),
    /// and otherwise the first item. An empty store list leaves the combo without a selection.
    /// </summary>
    private void LoadOptions(ImageTransformationOptions? initialOptions)
    {
        ImageTransformationStyle[] imageStyles = _store.GetStyles().ToArray();
        _imageStyle.DataSource = imageStyles;
        _imageStyle.DisplayMember = nameof(ImageTransformationStyle.Name);
        _imageStyle.SelectedItem = imageStyles.FirstOrDefault(item => item.Id == initialOptions?.ImageStyle.Id)
            ?? imageStyles.FirstOrDefault(item => item.IsDefault)
            ?? imageStyles.FirstOrDefault();

        ClothingStyle[] clothingStyles = _store.GetClothingStyles().ToArray();
        _clothingStyle.DataSource = clothingStyles;
        _clothingStyle.DisplayMember = nameof(ClothingStyle.Name);
        _clothingStyle.SelectedItem = clothingStyles.FirstOrDefault(item => item.Id == initialOptions?.ClothingStyle.Id)
            ?? clothingStyles.FirstOrDefault(item => item.Name.Equals("Casual", StringComparison.OrdinalIgnoreCase))
            ?? clothingStyles.FirstOrDefault();

        ClothingQuality[] clothingQualities = _store.GetClothingQualities().ToArray();
        _clothingQuality.DataSource = clothingQualities;
        _clothingQuality.DisplayMember = nameof(ClothingQuality.Name);
        _clothingQuality.SelectedItem = clothingQualities.FirstOrDefault(item => item.Id == initialOptions?.ClothingQuality.Id)
            ?? clothingQualities.FirstOrDefault(item => item.Name.Equals("Practical", StringComparison.OrdinalIgnoreCase))
            ?? clothingQualities.FirstOrDefault();
        _rippedClothes.Checked = initialOptions?.RippedClothes ?? false;
        _barefoot.Checked = initialOptions?.Barefoot ?? false;
    }

    /// <summary>
    /// Does nothing while options are still initializing or while any combo lacks a selection. In
    /// that case the callback is not called.
    /// </summary>
    private void SaveOptionsIfChanged()
    {
        if (_initializingOptions || GetOptions() is not { } options)
        {
            return;
        }

        _optionsChanged?.Invoke(options);
    }

    /// <summary>
    /// Lays out a 3×2 grid. Row one holds the three labelled combos in equal-width columns, and row
    /// two holds the two checkboxes and a note.
    /// </summary>
    private Control CreateOptionsPanel()
    {
        TableLayoutPanel panel = new()
        {
            Dock = DockStyle.Bottom,
            Height = 112,
            ColumnCount = 3,
            RowCount = 2,
            Padding = new Padding(8)
        };
        for (int column = 0; column < 3; column++)
        {
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        }
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 35));

        panel.Controls.Add(CreateOptionField("Clothing quality", _clothingQuality), 0, 0);
        panel.Controls.Add(CreateOptionField("Clothing style", _clothingStyle), 1, 0);
        panel.Controls.Add(CreateOptionField("Image style", _imageStyle), 2, 0);
        FlowLayoutPanel rippedPanel = new()
        {
            Dock = DockStyle.Fill,
            WrapContents = false
        };
        rippedPanel.Controls.Add(_rippedClothes);
        FlowLayoutPanel barefootPanel = new()
        {
            Dock = DockStyle.Fill,
            WrapContents = false
        };
        barefootPanel.Controls.Add(_barefoot);
        panel.Controls.Add(rippedPanel, 0, 1);
        panel.Controls.Add(barefootPanel, 1, 1);
        panel.Controls.Add(new Label { Text = "Options apply to both actions.", AutoSize = true, Anchor = AnchorStyles.Left }, 2, 1);
        return panel;
    }

    private static Control CreateOptionField(string label, Control control)
    {
        TableLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(3)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.Controls.Add(new Label { Text = label, AutoSize = true }, 0, 0);
        panel.Controls.Add(control, 0, 1);
        return panel;
    }

    /// <summary>
    /// UseColumnTextForButtonValue makes every button in the column show Text, whatever value the
    /// row supplies for that cell.
    /// </summary>
    private static DataGridViewButtonColumn CreateActionColumn(string name, string text)
    {
        return new DataGridViewButtonColumn
        {
            Name = name,
            HeaderText = string.Empty,
            Text = text,
            UseColumnTextForButtonValue = true,
            Width = 76,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };
    }

    /// <summary>
    /// Builds a new options object from the current controls on every call. It returns null if any
    /// combo has no selected item.
    /// </summary>
    private ImageTransformationOptions? GetOptions()
    {
        if (_imageStyle.SelectedItem is not ImageTransformationStyle imageStyle ||
            _clothingStyle.SelectedItem is not ClothingStyle clothingStyle ||
            _clothingQuality.SelectedItem is not ClothingQuality quality)
        {
            return null;
        }

        return new ImageTransformationOptions(imageStyle, clothingStyle, quality, _rippedClothes.Checked, _barefoot.Checked);
    }

    /// <summary>
    /// CellContentClick fires for content in any column. A negative index means a header was
    /// clicked. Clicks on text columns fall through because their names match neither action. The
    /// click is silently ignored when options are incomplete.
    /// </summary>
    private void OnPromptActionClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 ||
            e.ColumnIndex < 0 ||
            _prompts.Rows[e.RowIndex].Tag is not PromptRow row ||
            GetOptions() is not { } options)
        {
            return;
        }

        string action = _prompts.Columns[e.ColumnIndex].Name;
        if (action == "Apply")
        {
            _status.Text = $"Queued {row.Prompt.Name}; transformations run one at a time.";
            // The returned task is discarded. ApplyTransformationAsync catches exceptions itself
            // and reports them.
            _ = ApplyTransformationAsync(row, options);
            return;
        }

        if (action == "Edit")
        {
            try
            {
                // The status only changes after the edit callback returns. If the callback throws,
                // the error is shown on the status label and reported with no follow-up action.
                _editTransformation(row.Prompt, options);
                _status.Text = $"Opened {row.Prompt.Name} for editing.";
            }
            catch (Exception ex)
            {
                _status.Text = $"Could not open {row.Prompt.Name}: {ex.Message}";
                _reportException(ex, $"Edit image transformation: {row.Prompt.Name}", null);
            }
        }
    }

    /// <summary>
    /// The page may be disposed while the transformation is awaited, so both paths check IsDisposed
    /// before touching the status label. On failure, the report carries a callback that opens the
    /// same prompt in the editor with the options that were used.
    /// </summary>
    private async Task ApplyTransformationAsync(PromptRow item, ImageTransformationOptions options)
    {
        try
        {
            await _applyTransformation(item.Prompt, options);
            if (IsDisposed)
            {
                return;
            }
            _status.Text = $"Applied {item.Prompt.Name}; generated image opened.";
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }
            _status.Text = $"Could not apply {item.Prompt.Name}: {ImageTransformationFailure.GetSummary(ex)}";

            _reportException(ex, $"Apply image transformation: {item.Prompt.Name}", () =>
            {
                _editTransformation(item.Prompt, options);
                return Task.CompletedTask;
            });
        }
    }

    /// <summary>
    /// Pairs a prompt with the name of the child category it was found under. That name fills the
    /// "Child category" column, and the record is stored as the row's Tag.
    /// </summary>
    private sealed record PromptRow(ImageTransformationPrompt Prompt, string ChildName);
}
