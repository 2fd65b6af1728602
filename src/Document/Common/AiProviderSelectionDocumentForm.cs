/*
 * Shows one MDI document that lists AI providers with checkboxes for choosing the default provider
 * for each purpose, and opens a separate document per provider on request. Open validates the
 * owner, reuses an existing selection window if there is one, and builds the form through the
 * factory with a callback into OpenProvider. The form loads the model catalog asynchronously once
 * it is shown. RefreshRows rebuilds the grid from the saved settings plus that catalog. Ticking a
 * checkbox saves the default and rebuilds the grid. The _loading flag stops value-change handling
 * during a rebuild, and _lifetime cancels loads when the form closes.
 */
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Providers;
using ImageSystem.AIProvider.Services;
using ImageSystem.Document.Shared;
using Serilog;

namespace ImageSystem.Document.Common;

public static class AiProviderSelectionDocuments
{
    /// <summary>
    /// Throws before anything is shown if any argument is null, the prefix is blank, or the owner
    /// is not an MDI container.
    /// </summary>
    public static void Open(IDocumentFactory documentFactory, Form owner, IAiProviderSettingsStore settingsStore, AiModelCatalogService catalog, WindowLayoutService layout, string layoutKeyPrefix)
    {
        ArgumentNullException.ThrowIfNull(documentFactory);
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentException.ThrowIfNullOrWhiteSpace(layoutKeyPrefix);

        if (!owner.IsMdiContainer)
        {
            throw new ArgumentException("The owner must be an MDI container.", nameof(owner));
        }

        // Only one selection document exists per owner; a second call activates it instead of
        // creating another.
        var existing = owner.MdiChildren.OfType<AiProviderSelectionDocumentForm>().FirstOrDefault();
        if (existing != null)
        {
            existing.Activate();
            return;
        }

        // The callback captures all of Open's arguments, so provider documents opened from the
        // grid share this owner and layout prefix.
        var form = documentFactory.Create<AiProviderSelectionDocumentForm>(settingsStore, catalog, new Action<AiProviderKey>(provider => OpenProvider(documentFactory, owner, settingsStore, catalog, layout, layoutKeyPrefix, provider)));
        form.MdiParent = owner;
        // With prefix "Main" the key is "Main.AiProviderSelection", and the same string is passed
        // as the last argument; OpenProvider passes a different, provider-wide string there.
        var layoutKey = layoutKeyPrefix + ".AiProviderSelection";
        layout.RestoreAndTrack(form, layoutKey, FormWindowState.Normal, layoutKey);
        form.Show();
    }

    private static void OpenProvider(IDocumentFactory documentFactory, Form owner, IAiProviderSettingsStore settingsStore, AiModelCatalogService catalog, WindowLayoutService layout, string layoutKeyPrefix, AiProviderKey provider)
    {
        // At most one document per provider key; an existing one is matched by its Provider value
        // and activated.
        var existing = owner.MdiChildren.OfType<AiProviderSelectionProviderDocumentForm>().FirstOrDefault(form => form.Provider == provider);
        if (existing != null)
        {
            existing.Activate();
            return;
        }

        var form = documentFactory.Create<AiProviderSelectionProviderDocumentForm>(provider, settingsStore, catalog);
        form.MdiParent = owner;
        // With prefix "Main" and a key printing "K", this gives "Main.AiProviderSelection.K",
        // while the last argument is "Main.AiProviderSelection.Provider" for every provider.
        var layoutKey = $"{layoutKeyPrefix}.AiProviderSelection.{provider}";
        layout.RestoreAndTrack(form, layoutKey, FormWindowState.Normal, layoutKeyPrefix + ".AiProviderSelection.Provider");
        form.Show();
    }
}

public sealed class AiProviderSelectionDocumentForm : Form
{
    /// <summary>
    /// The order here fixes the checkbox columns: grid columns 2, 3 and 4 map to entries 0, 1 and 2
    /// through ColumnIndex - 2. Filter index n maps to entry n - 1. Inserting columns before them
    /// breaks both mappings.
    /// </summary>
    private static readonly (AiModelCapability Capability, string Name)[] Purposes =
    [
        (AiModelCapability.TextGeneration, "Text"),
        (AiModelCapability.ImageInput, "Vision"),
        (AiModelCapability.ImageGeneration, "Image generation")
    ];

    private readonly IAiProviderSettingsStore _settingsStore;
    private readonly AiModelCatalogService _catalog;
    private readonly Action<AiProviderKey> _openProvider;
    private readonly DataGridView _providers = CreateGrid();
    private readonly ComboBox _purposeFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly Label _status = new() { AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Passed to every catalog load; if the form closes mid-load, the resulting cancellation is
    /// swallowed.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Stays null until a load succeeds; until then every provider has no capabilities and shows
    /// "Catalog not loaded".
    /// </summary>
    private AiProviderCatalog? _catalogData;
    /// <summary>
    /// True while RefreshRows repopulates the grid, so OnProviderDefaultChanged ignores changes
    /// made by the rebuild.
    /// </summary>
    private bool _loading;

    internal AiProviderSelectionDocumentForm(IAiProviderSettingsStore settingsStore, AiModelCatalogService catalog, Action<AiProviderKey> openProvider)
    {
        _settingsStore = settingsStore;
        _catalog = catalog;
        _openProvider = openProvider;
        Text = "AI Providers & Models";
        Size = new Size(1100, 720);
        MinimumSize = new Size(780, 500);
        // Index 0 is "All purposes" and the purpose names follow, which is why the filter
        // subtracts one.
        _purposeFilter.Items.AddRange(["All purposes", .. Purposes.Select(item => item.Name)]);
        _purposeFilter.SelectedIndex = 0;
        // Changing the filter only rebuilds rows from the cached catalog; it does not reload.
        _purposeFilter.SelectedIndexChanged += (_, _) => RefreshRows();

        _providers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Provider", HeaderText = "Provider", Width = 180, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Programmatic });
        _providers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Capabilities", HeaderText = "Available purposes", Width = 220, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Programmatic });
        foreach (var purpose in Purposes)
        {
            _providers.Columns.Add(new DataGridViewCheckBoxColumn { Name = GetDefaultColumn(purpose.Capability), HeaderText = $"Default {purpose.Name}", Width = 130, SortMode = DataGridViewColumnSortMode.Programmatic });
        }
        _providers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Catalog status", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Programmatic });
        _providers.CellValueChanged += OnProviderDefaultChanged;
        // A checkbox edit normally raises CellValueChanged only when the cell loses focus;
        // committing on the dirty state makes a tick take effect at once.
        _providers.CurrentCellDirtyStateChanged += (_, _) => { if (_providers.IsCurrentCellDirty) _providers.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _providers.CellDoubleClick += (_, args) =>
        {
            // Row index -1 is the header; the Tag holds the provider key set by RefreshRows.
            if (args.RowIndex >= 0 && _providers.Rows[args.RowIndex].Tag is AiProviderKey provider)
                _openProvider(provider);
        };

        var refresh = new Button { Text = "Refresh live catalogs", AutoSize = true };
        refresh.Click += async (_, _) => await LoadCatalogAsync(forceRefresh: true);
        var edit = new Button { Text = "Open provider", AutoSize = true };
        edit.Click += (_, _) =>
        {
            if (_providers.CurrentRow?.Tag is AiProviderKey provider)
                _openProvider(provider);
        };
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(8) };
        top.Controls.Add(new Label { Text = "Show providers for:", AutoSize = true, Margin = new Padding(3, 8, 6, 3) });
        top.Controls.Add(_purposeFilter);
        top.Controls.Add(refresh);
        top.Controls.Add(edit);
        top.Controls.Add(_status);

        var providerTab = new TabPage("Providers");
        providerTab.Controls.Add(_providers);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(providerTab);
        Controls.Add(tabs);
        Controls.Add(top);
        DocumentManuals.Append(this, "AiProviderSelection");
        // Cancel runs before Dispose so pending loads see the cancellation.
        FormClosed += (_, _) => { _lifetime.Cancel(); _lifetime.Dispose(); };
        // The first load does not force a refresh, and the grid has no rows until it finishes; if
        // it fails, the grid stays empty.
        Shown += async (_, _) => await LoadCatalogAsync();
    }

    private async Task LoadCatalogAsync(bool forceRefresh = false)
    {
        _status.Text = "Loading model catalogs...";
        try
        {
            _catalogData = await _catalog.GetCatalogAsync(forceRefresh, _lifetime.Token);
            RefreshRows();
            // For example, two providers with 3 and 5 models give "Loaded 8 models across 2
            // providers."
            _status.Text = $"Loaded {_catalogData.Providers.Sum(entry => entry.Models.Count):N0} models across {_catalogData.Providers.Count} providers.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Other exceptions, and cancellations not caused by closing, end here; the grid keeps
            // its previous rows.
            Log.Error(ex, "Unable to load AI provider selection catalog");
            _status.Text = "Catalog load failed: " + ex.Message;
        }
    }

    private void RefreshRows()
    {
        if (IsDisposed) return;
        _loading = true;
        try
        {
            // Settings are reloaded on every rebuild, so the checkboxes show what is stored rather
            // than earlier grid edits.
            var settings = _settingsStore.Load();
            settings.DefaultProviders ??= new(StringComparer.OrdinalIgnoreCase);
            _providers.Rows.Clear();
            // Index 0 or an out-of-range index gives null, meaning no filter; index 2 gives
            // Purposes[1], ImageInput.
            var filter = _purposeFilter.SelectedIndex > 0 && _purposeFilter.SelectedIndex <= Purposes.Length ? (AiModelCapability?)Purposes[_purposeFilter.SelectedIndex - 1].Capability : null;
            // Sorting by the key's string form keeps the row order stable between rebuilds.
            foreach (var definition in AiProviderFactory.All.OrderBy(item => item.Key.ToString()))
            {
                var catalog = _catalogData?.Providers.FirstOrDefault(item => item.Provider == definition.Key);
                // The union of all model flags: one text model and one vision model give
                // TextGeneration | ImageInput, shown as "Text, Vision".
                var capabilities = catalog is null ? AiModelCapability.None : catalog.Models.Aggregate(AiModelCapability.None, (current, model) => current | model.Capabilities);
                // Without catalog data the capabilities are None, so any specific filter hides
                // every provider.
                if (filter is { } selectedPurpose && !capabilities.HasFlag(selectedPurpose)) continue;
                // A default box is ticked only when the stored provider string for that capability
                // equals this key's string. The status text is the catalog error, "Catalog not
                // loaded" when there is no entry, or empty.
                var row = _providers.Rows.Add(definition.Key.ToString(), string.Join(", ", Purposes.Where(item => capabilities.HasFlag(item.Capability)).Select(item => item.Name)),
                    settings.DefaultProviders.GetValueOrDefault(AiModelCapability.TextGeneration.ToString()) == definition.Key.ToString(),
                    settings.DefaultProviders.GetValueOrDefault(AiModelCapability.ImageInput.ToString()) == definition.Key.ToString(),
                    settings.DefaultProviders.GetValueOrDefault(AiModelCapability.ImageGeneration.ToString()) == definition.Key.ToString(),
                    catalog?.Error ?? (catalog is null ? "Catalog not loaded" : string.Empty));
                _providers.Rows[row].Tag = definition.Key;
                // A provider cannot be ticked as the default for a purpose none of its models
                // support.
                for (var i = 0; i < Purposes.Length; i++)
                    _providers.Rows[row].Cells[i + 2].ReadOnly = !capabilities.HasFlag(Purposes[i].Capability);
            }
        }
        catch (Exception ex)
        {
            // If loading the settings throws, the grid is left cleared or partly filled.
            Log.Error(ex, "Unable to display AI provider selection settings");
            _status.Text = "Unable to load saved selections: " + ex.Message;
        }
        finally { _loading = false; }
    }

    private void OnProviderDefaultChanged(object? sender, DataGridViewCellEventArgs args)
    {
        // Skips rebuild events, the header row, the two text columns and rows without a provider
        // tag.
        if (_loading || args.RowIndex < 0 || args.ColumnIndex < 2 || _providers.Rows[args.RowIndex].Tag is not AiProviderKey provider) return;
        // A default is replaced by ticking another provider; unticking it shows the saved default again.
        if (_providers.Rows[args.RowIndex].Cells[args.ColumnIndex].Value is not true)
        {
            RefreshRows();
            return;
        }
        // Column 2 maps to TextGeneration, 3 to ImageInput and 4 to ImageGeneration.
        var purpose = Purposes[args.ColumnIndex - 2].Capability;
        try
        {
            // Freshly loaded settings are used so only this one purpose entry changes on top of
            // the stored state.
            var settings = _settingsStore.Load();
            settings.DefaultProviders ??= new(StringComparer.OrdinalIgnoreCase);
            // Overwrites the previous default, so after the rebuild the previous provider's box is
            // cleared.
            settings.DefaultProviders[purpose.ToString()] = provider.ToString();
            SaveDefaults(settings);
            RefreshRows();
            Log.Information("Selected default AI provider {Provider} for {Purpose}", provider, purpose);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unable to save default AI provider for {Purpose}", purpose);
            _status.Text = "Unable to save default provider: " + ex.Message;
            // The rebuild puts the box back to the saved state after a failed save.
            RefreshRows();
        }
    }

    private void SaveDefaults(IAiProviderSettings settings)
    {
        // A vault store is saved through its own SaveDefaults; any other store saves the whole
        // settings object.
        if (_settingsStore is AiProviderVaultService vault)
            vault.SaveDefaults(settings);
        else
            _settingsStore.Save(settings);
    }

    /// <summary>
    /// Produces names such as "DefaultTextGeneration"; the rest of the code reaches these columns
    /// by index, not by name.
    /// </summary>
    private static string GetDefaultColumn(AiModelCapability capability) => $"Default{capability}";
    /// <summary>
    /// The grid itself is editable so the checkbox columns work, while the text columns are set
    /// read-only one by one. With no new-row placeholder, every row index is a provider row.
    /// </summary>
    private static DataGridView CreateGrid() => new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        AutoGenerateColumns = false,
        RowHeadersVisible = false,
        ColumnHeadersVisible = true,
        BackgroundColor = SystemColors.Window
    };
}
