/*
 * A window for one AI provider where the user picks a named API key and, for each of three
 * purposes, a default model. Once the form is shown, it fetches the model catalog. It then fills
 * the key list from saved settings and fills one grid per purpose from the catalog, ticking the
 * saved default. Ticking a grid checkbox writes that default to the settings store and rebuilds
 * every grid. The _loading flag is raised during each rebuild so the change handlers ignore events
 * raised by the code itself. With the vault store, key choice is disabled and defaults go through
 * the vault's own save call.
 */
using System.Windows.Forms;
using Serilog;
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Providers;
using ImageSystem.AIProvider.Services;

namespace ImageSystem.Document.Common;

public sealed class AiProviderSelectionProviderDocumentForm : Form
{
    /// <summary>
    /// Each entry becomes one tab and grid, in this order; its capability filters the listed models
    /// and chooses which default dictionary GetDefaults returns.
    /// </summary>
    private static readonly (AiModelCapability Capability, string Label)[] Purposes =
    [
        (AiModelCapability.TextGeneration, "Text generation"),
        (AiModelCapability.ImageInput, "Vision / image input"),
        (AiModelCapability.ImageGeneration, "Image generation")
    ];

    private readonly IAiProviderSettingsStore _settingsStore;
    private readonly AiModelCatalogService _catalog;
    private readonly bool _readOnly;
    private readonly ComboBox _keySelector;
    private readonly Label _status;
    private readonly Dictionary<AiModelCapability, DataGridView> _modelGrids = new();
    /// <summary>
    /// Cancelled and disposed when the form closes, so a catalog load still running then ends
    /// silently instead of reporting an error.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private AiProviderCatalog? _catalogData;
    private string _keyStatus = "No named API keys are available.";
    /// <summary>
    /// True while LoadSettings or PopulateModels refill controls; SaveSelectedKey and
    /// OnModelDefaultChanged return early while it is set, so filling the controls from code never
    /// writes settings.
    /// </summary>
    private bool _loading;

    internal AiProviderSelectionProviderDocumentForm(
        AiProviderKey provider,
        IAiProviderSettingsStore settingsStore,
        AiModelCatalogService catalog)
    {
        Provider = provider;
        _settingsStore = settingsStore;
        _catalog = catalog;
        // With the vault store, SaveSelectedKey never writes and the selector stays disabled,
        // though model defaults can still be saved.
        _readOnly = settingsStore is AiProviderVaultService;
        Text = $"AI Provider - {provider}";
        Size = new Size(1000, 700);
        MinimumSize = new Size(700, 500);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;

        _keySelector = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 300,
            Enabled = !_readOnly
        };
        var refresh = new Button { Text = "Refresh live catalogs", AutoSize = true };
        refresh.Click += async (_, _) => await LoadCatalogAsync(forceRefresh: true);
        _keySelector.SelectedIndexChanged += (_, _) => SaveSelectedKey();

        _status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(1000, 0),
            ForeColor = Color.DimGray
        };
        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(8)
        };
        toolbar.Controls.Add(new Label
        {
            Text = "Named API key used for all purposes:",
            AutoSize = true,
            Margin = new Padding(3, 8, 6, 3)
        });
        toolbar.Controls.Add(_keySelector);
        toolbar.Controls.Add(refresh);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        foreach (var purpose in Purposes)
        {
            var capability = purpose.Capability;
            var grid = CreateModelGrid();
            grid.CellValueChanged += (_, args) => OnModelDefaultChanged(capability, args);
            // Checkbox cells raise CellValueChanged only after the edit is committed, so
            // committing on every dirty change makes a tick save at once rather than when the cell
            // loses focus.
            grid.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (grid.IsCurrentCellDirty)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _modelGrids.Add(capability, grid);
            var page = new TabPage(purpose.Label);
            page.Controls.Add(grid);
            tabs.TabPages.Add(page);
        }

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(8) };
        bottom.Controls.Add(_status);

        Controls.Add(tabs);
        // The tab control is added first so the fill-docked tabs take the space left over by the
        // top toolbar and bottom status panel.
        Controls.Add(bottom);
        Controls.Add(toolbar);
        DocumentManuals.Append(this, "AiProviderSelectionProvider");
        FormClosed += (_, _) =>
        {
            _lifetime.Cancel();
            _lifetime.Dispose();
        };
        // The catalog loads after the window is visible, with "Loading models..." shown in the
        // status label meanwhile.
        Shown += async (_, _) => await LoadCatalogAsync();
    }

    public AiProviderKey Provider { get; }

    /// <summary>
    /// LoadSettings runs before PopulateModels so _keyStatus is current when the status line is
    /// built; a cancellation is swallowed only when the form's own token was cancelled.
    /// </summary>
    private async Task LoadCatalogAsync(bool forceRefresh = false)
    {
        _status.Text = "Loading models...";
        try
        {
            _catalogData = await _catalog.GetCatalogAsync(forceRefresh, _lifetime.Token);
            LoadSettings();
            PopulateModels();
            var entry = GetProviderEntry();
            var count = entry?.Models.Count ?? 0;
            // A catalog error for this provider replaces the count message; with no entry the
            // count is 0, and 1234 entries read "1,234" in cultures that use comma grouping.
            _status.Text = $"{entry?.Error ?? $"{count:N0} model entries loaded for {Provider}."} {_keyStatus}";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Unable to load models for {Provider}", Provider);
            _status.Text = $"Unable to load provider models: {exception.Message}";
        }
    }

    private void LoadSettings()
    {
        _loading = true;
        try
        {
            var settings = _settingsStore.Load();
            // Creating the dictionary on the loaded settings lets the lookup below run even when
            // no key was ever chosen.
            settings.SelectedProviderApiKeys ??= new(StringComparer.OrdinalIgnoreCase);
            var credentialName = AiProviderFactory.Get(Provider).CredentialProviderName;
            var names = AiProviderKeyStore.GetAvailableKeyNames(settings, credentialName);
            _keySelector.Items.Clear();
            _keySelector.Items.AddRange(names.Cast<object>().ToArray());
            var selectedName = settings.SelectedProviderApiKeys.GetValueOrDefault(credentialName);
            // The match ignores case, so a saved name selects the list's own spelling; with no
            // match SelectedItem is null and nothing is selected.
            _keySelector.SelectedItem = names.FirstOrDefault(name => string.Equals(name, selectedName, StringComparison.OrdinalIgnoreCase));
            // An empty key list disables the selector even when the store is not read-only.
            _keySelector.Enabled = names.Count > 0 && !_readOnly;
            _keyStatus = names.Count == 0
                ? "No named API keys are available; add one in the Providers manager."
                : _keySelector.SelectedItem is string selected
                    ? $"Using named key '{selected}' for all purposes."
                    : "Select a named key to use for all purposes.";
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Rebuilds every grid from scratch, ticking the Default box where the model id equals this
    /// provider's saved default, ignoring case.
    /// </summary>
    private void PopulateModels()
    {
        _loading = true;
        try
        {
            var settings = _settingsStore.Load();
            var entry = GetProviderEntry();
            foreach (var (capability, grid) in _modelGrids)
            {
                grid.Rows.Clear();
                var selectedId = GetDefaults(settings, capability).GetValueOrDefault(Provider.ToString());
                // A model with several capability flags appears in every matching tab; with no
                // catalog entry for the provider the grids stay empty.
                foreach (var model in entry?.Models.Where(model => model.Capabilities.HasFlag(capability)) ?? [])
                {
                    var row = grid.Rows.Add(
                        string.Equals(model.Id, selectedId, StringComparison.OrdinalIgnoreCase),
                        model.Id, model.DisplayName, model.Details, model.Capabilities.ToString());
                    // The row Tag carries the model id that OnModelDefaultChanged saves.
                    grid.Rows[row].Tag = model.Id;
                }
            }
        }
        finally
        {
            _loading = false;
        }
    }

    private void SaveSelectedKey()
    {
        // Also ignores selection changes raised while LoadSettings refills the list.
        if (_readOnly || _loading || _keySelector.SelectedItem is not string keyName)
            return;
        var providerName = AiProviderFactory.Get(Provider).CredentialProviderName;
        try
        {
            var settings = _settingsStore.Load();
            // Keyed by the credential provider name, the same key LoadSettings reads back.
            settings.SelectedProviderApiKeys[providerName] = keyName;
            _settingsStore.Save(settings);
            _keyStatus = $"Using named key '{keyName}' for all purposes.";
            _status.Text = _keyStatus;
            Log.Information("Selected named AI key {KeyName} for provider {Provider}", keyName, Provider);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Unable to save selected key for {Provider}", Provider);
            _status.Text = $"Unable to save selected key: {exception.Message}";
        }
    }

    private void OnModelDefaultChanged(AiModelCapability capability, DataGridViewCellEventArgs args)
    {
        // Only changes in column 0, the Default checkbox, are acted on; header events and rows
        // without a string Tag are ignored.
        if (_loading || args.RowIndex < 0 || args.ColumnIndex != 0 || _modelGrids[capability].Rows[args.RowIndex].Tag is not string modelId)
            return;
        // A default is replaced by ticking another model; unticking it shows the saved default again.
        if (_modelGrids[capability].Rows[args.RowIndex].Cells[0].Value is not true)
        {
            // An untick is never saved; rebuilding from settings restores the tick on the stored
            // default.
            PopulateModels();
            return;
        }
        try
        {
            var settings = _settingsStore.Load();
            // Keyed by Provider.ToString(), matching the lookup in PopulateModels; the rebuild
            // that follows clears the tick on the previous default.
            GetDefaults(settings, capability)[Provider.ToString()] = modelId;
            SaveDefaults(settings);
            PopulateModels();
            Log.Information("Selected default AI model {ModelId} for {Provider}/{Purpose}", modelId, Provider, capability);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Unable to save default model for {Provider}/{Purpose}", Provider, capability);
            _status.Text = $"Unable to save default model: {exception.Message}";
            // Rebuilding here makes the grid show the default still stored instead of the tick
            // that failed to save.
            PopulateModels();
        }
    }

    private void SaveDefaults(IAiProviderSettings settings)
    {
        // The vault store saves defaults through its own SaveDefaults; any other store saves the
        // whole settings object.
        if (_settingsStore is AiProviderVaultService vault)
            vault.SaveDefaults(settings);
        else
            _settingsStore.Save(settings);
    }

    private AiProviderCatalogEntry? GetProviderEntry() =>
        _catalogData?.Providers.FirstOrDefault(entry => entry.Provider == Provider);

    /// <summary>
    /// Any capability other than ImageGeneration and ImageInput, TextGeneration included, maps to
    /// the text defaults; a missing dictionary is created on the settings object with
    /// case-insensitive keys.
    /// </summary>
    private static Dictionary<string, string> GetDefaults(IAiProviderSettings settings, AiModelCapability capability) => capability switch
    {
        AiModelCapability.ImageGeneration => settings.DefaultImageModels ??= new(StringComparer.OrdinalIgnoreCase),
        AiModelCapability.ImageInput => settings.DefaultVisionModels ??= new(StringComparer.OrdinalIgnoreCase),
        _ => settings.DefaultTextModels ??= new(StringComparer.OrdinalIgnoreCase)
    };

    /// <summary>
    /// Column order must match the value order passed to Rows.Add in PopulateModels, and
    /// OnModelDefaultChanged treats column 0 as the Default checkbox.
    /// </summary>
    private static DataGridView CreateModelGrid() => new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        AutoGenerateColumns = false,
        RowHeadersVisible = false,
        ColumnHeadersVisible = true,
        BackgroundColor = SystemColors.Window,
        Columns =
        {
            new DataGridViewCheckBoxColumn { HeaderText = "Default", Width = 75, SortMode = DataGridViewColumnSortMode.Automatic },
            new DataGridViewTextBoxColumn { HeaderText = "Model ID", Width = 220, SortMode = DataGridViewColumnSortMode.Automatic, ReadOnly = true },
            new DataGridViewTextBoxColumn { HeaderText = "Name", Width = 220, SortMode = DataGridViewColumnSortMode.Automatic, ReadOnly = true },
            new DataGridViewTextBoxColumn { HeaderText = "Details", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.Automatic, ReadOnly = true },
            new DataGridViewTextBoxColumn { HeaderText = "Capabilities", Width = 150, SortMode = DataGridViewColumnSortMode.Automatic, ReadOnly = true }
        }
    };
}
