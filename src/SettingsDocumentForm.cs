/*
 * A settings window edits the output folder, the minimum log level, the long-running task prompt
 * delay, and, for text and image generation, a model, a key and one default provider per category.
 * The AI tabs are built from a vault snapshot loaded once in the constructor. Each listed provider
 * gets a ProviderRow, and the radio handlers keep at most one default checked per category.
 * Closing is intercepted: the first close is cancelled and selections are captured and validated
 * on the UI thread. A queued background task then reloads the vault, applies the selections and
 * saves the vault and settings, and the form marshals back to run the callback and close for real.
 */
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Services;
using ImageSystem.Document.Common;
using ImageSystem.Services.TaskProcessing;
using Serilog;

namespace ImageSystem;

internal sealed class SettingsDocumentForm : Form
{
    private readonly AppDataStore _store;
    private readonly BackgroundTaskQueue _taskQueue;
    private readonly AiProviderVaultService _vaultService;
    /// <summary>
    /// Snapshot used only to build the grids and choose initial selections; saving reloads a fresh
    /// copy, so this instance is never written.
    /// </summary>
    private readonly AiProviderVaultDocument _vault;
    /// <summary>
    /// Invoked on the UI thread only after both the vault and the settings have been saved.
    /// </summary>
    private readonly Action<AppSettings> _saved;
    private readonly AppSettings _settings;
    /// <summary>
    /// One entry per listed provider, in grid order; the model combo, key combo and radio of each
    /// row are read back when saving.
    /// </summary>
    private readonly List<ProviderRow> _textProviderRows = [];
    private readonly List<ProviderRow> _imageProviderRows = [];
    /// <summary>
    /// Provider id of the checked text default, or null when no text radio is checked.
    /// </summary>
    private string? _defaultTextProviderId;
    private string? _defaultImageProviderId;
    /// <summary>
    /// True while a save is queued or running, so further close attempts are cancelled without
    /// starting a second save.
    /// </summary>
    private bool _savePending;
    /// <summary>
    /// Set only after a successful save, so the Close call it precedes passes straight through
    /// SaveOnClose.
    /// </summary>
    private bool _allowClose;
    private readonly TextBox _outputFolder = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _logLevel = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Left, Width = 220 };
    /// <summary>
    /// The 15 to 600 range matches the label text; the constructor clamps the stored value because
    /// assigning Value outside Minimum and Maximum throws.
    /// </summary>
    private readonly NumericUpDown _longRunningTaskPromptSeconds = new()
    {
        Minimum = 15,
        Maximum = 600,
        Increment = 15,
        Width = 140
    };
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

    public SettingsDocumentForm(
        AppDataStore store,
        BackgroundTaskQueue taskQueue,
        AiProviderVaultService vaultService,
        AppSettings settings,
        Action<AppSettings> saved)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
        _vaultService = vaultService ?? throw new ArgumentNullException(nameof(vaultService));
        _vault = _vaultService.LoadDocument();
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _saved = saved ?? throw new ArgumentNullException(nameof(saved));
        Text = "ImageSystem Settings";
        Size = new System.Drawing.Size(1180, 680);
        MinimumSize = new System.Drawing.Size(900, 520);

        _outputFolder.Text = settings.OutputFolder;
        _logLevel.Items.AddRange(["Debug", "Information", "Warning", "Error", "Fatal"]);
        // An unknown or null stored level matches no item, which leaves SelectedIndex at -1, so
        // the next line falls back to Debug.
        _logLevel.SelectedItem = settings.LogLevel;
        if (_logLevel.SelectedIndex < 0) _logLevel.SelectedItem = "Debug";
        _longRunningTaskPromptSeconds.Value = Math.Clamp(settings.LongRunningTaskPromptSeconds, 15, 600);

        var general = new TabPage("General");
        var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(18), Width = 800 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.Controls.Add(new Label { Text = "Output folder", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 10, 3, 3) }, 0, 0);
        grid.Controls.Add(_outputFolder, 1, 0);
        grid.Controls.Add(new Label { Text = "Minimum log level", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 10, 3, 3) }, 0, 1);
        grid.Controls.Add(_logLevel, 1, 1);
        grid.Controls.Add(new Label { Text = "Ask before canceling a running task after", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 10, 3, 3) }, 0, 2);
        var promptPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        promptPanel.Controls.Add(_longRunningTaskPromptSeconds);
        promptPanel.Controls.Add(new Label { Text = "seconds (15 seconds to 10 minutes)", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(4, 8, 3, 3) });
        grid.Controls.Add(promptPanel, 1, 2);
        grid.Controls.Add(new Label { Text = "Settings are saved automatically when this document closes. Log files are created once per application session.", AutoSize = true, MaximumSize = new System.Drawing.Size(680, 0), Margin = new Padding(3, 14, 3, 3) }, 1, 3);
        general.Controls.Add(grid);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(general);
        tabs.TabPages.Add(CreateAiProvidersPage(imageGeneration: false));
        tabs.TabPages.Add(CreateAiProvidersPage(imageGeneration: true));
        Controls.Add(tabs);

        var statusBar = new StatusStrip();
        statusBar.Items.Add(_status);
        Controls.Add(statusBar);
        // Every close goes through SaveOnClose, which cancels it until a save has succeeded.
        FormClosing += SaveOnClose;
        Shown += (_, _) => WinFormsDocumentStyler.Apply(this);
    }

    /// <summary>
    /// Builds one AI tab; the capability flag decides which models are offered and which row list
    /// and default field the rows feed.
    /// </summary>
    private TabPage CreateAiProvidersPage(bool imageGeneration)
    {
        var capability = imageGeneration ? AiModelCapability.ImageGeneration : AiModelCapability.TextGeneration;
        var categoryName = imageGeneration ? "Image generation" : "Text generation";
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 4,
            Padding = new Padding(8),
            MinimumSize = new System.Drawing.Size(1050, 0)
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10));
        AddGridHeader(grid, "Provider", 0);
        AddGridHeader(grid, "Model", 1);
        AddGridHeader(grid, "Key", 2);
        AddGridHeader(grid, "Default", 3);

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        scroll.Controls.Add(grid);
        var help = new Label
        {
            Text = $"Choose a model and saved key for each provider, then select its radio button to make it the default for {categoryName.ToLowerInvariant()}. Key values remain protected in the AI vault; manage providers, keys, and model catalogs in AI engines.",
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(1050, 0),
            Padding = new Padding(10),
            Dock = DockStyle.Top
        };
        var page = new TabPage(categoryName) { Controls = { scroll, help } };
        // Moves the help label to the front of the page's control collection, which sets the order
        // in which its Top dock and the scroll panel's Fill dock are applied.
        page.Controls.SetChildIndex(help, 0);
        PopulateProviderGrid(grid, imageGeneration, capability);
        return page;
    }

    /// <summary>
    /// Header labels sit in row 0 and use a bold copy of the form's font; provider rows start at
    /// row 1.
    /// </summary>
    private void AddGridHeader(TableLayoutPanel grid, string text, int column)
    {
        grid.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
            Padding = new Padding(4, 8, 4, 8),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        }, column, 0);
    }

    /// <summary>
    /// Fills one grid with a row per enabled, resolvable provider and decides which radio starts
    /// checked. The radios are checked in their initializers before CheckedChanged is hooked, so
    /// building the grid fires no handlers.
    /// </summary>
    private void PopulateProviderGrid(
        TableLayoutPanel grid,
        bool imageGeneration,
        AiModelCapability capability)
    {
        // The task default is a full provider, model and key triple and is preferred when it is
        // still usable.
        var taskKey = imageGeneration ? "ImageTransformationImage" : "ImageTransformationText";
        var savedDefault = _vault.TaskDefaults.GetValueOrDefault(taskKey);
        // Key into DefaultProviders, which only names a provider; it is used when the task default
        // is missing or unusable.
        var legacyKey = imageGeneration ? "ImageGeneration" : "TextGeneration";
        var categoryName = imageGeneration ? "image generation" : "text generation";
        var rows = imageGeneration ? _imageProviderRows : _textProviderRows;
        // Providers that are disabled or fail to resolve to a runtime provider get no row, so they
        // can never be chosen as default.
        var providers = _vault.Providers
            .Where(provider => provider.Enabled &&
                AiModelGroups.TryResolveRuntimeProvider(provider.Id, out _))
            .OrderBy(provider => provider.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // The saved task default counts only if its provider is listed and its model still exists,
        // is not obsolete and has the capability. For example, a saved text default whose model is
        // now obsolete makes this false, and the provider named in
        // DefaultProviders["TextGeneration"] is used instead.
        var hasSavedDefault = savedDefault is not null && providers.Any(provider =>
            provider.Id.Equals(savedDefault.ProviderId, StringComparison.OrdinalIgnoreCase) &&
            _vault.Models.Any(model => !model.IsObsolete &&
                model.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase) &&
                model.Id.Equals(savedDefault.ModelId, StringComparison.OrdinalIgnoreCase) &&
                model.Capabilities.HasFlag(capability)));
        // The fallback id may name a provider with no row; then no radio checks and the check
        // after the loop clears the field again.
        var savedDefaultProviderId = hasSavedDefault
            ? savedDefault!.ProviderId
            : _vault.DefaultProviders.GetValueOrDefault(legacyKey);
        if (imageGeneration) _defaultImageProviderId = savedDefaultProviderId;
        else _defaultTextProviderId = savedDefaultProviderId;

        // Row 0 holds the headers.
        var row = 1;
        foreach (var provider in providers)
        {
            // Same filter as the saved-default check, so any model selected here already has the
            // capability.
            var models = _vault.Models
                .Where(model => !model.IsObsolete &&
                    model.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase) &&
                    model.Capabilities.HasFlag(capability))
                .OrderBy(model => model.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            var model = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                Enabled = models.Length > 0,
                BindingContext = new BindingContext()
            };
            // With no capable models the combo is bound to an empty array and disabled, and the
            // row's radio is disabled too.
            model.DataSource = models;
            model.DisplayMember = nameof(AiProviderVaultModel.DisplayName);
            var key = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, BindingContext = new BindingContext() };
            var keys = _vault.Keys
                .Where(item => item.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase))
                .Select(item => new KeyChoice(item.Name, item.Name))
                .ToList();
            var noKeyLabel = provider.Id.Equals("Copilot", StringComparison.OrdinalIgnoreCase)
                ? "GitHub Copilot CLI account (no API key)"
                : "No key (local or environment credentials)";
            // The no-key choice goes first so keys[0] is the fallback when the preferred key is
            // not found.
            keys.Insert(0, new KeyChoice(null, noKeyLabel));
            key.DataSource = keys;
            // The task default's model applies only to its own provider; other providers use their
            // per-category default model map.
            var preferredModel = hasSavedDefault &&
                savedDefault!.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase)
                ? savedDefault.ModelId
                : (imageGeneration ? _vault.DefaultImageModels : _vault.DefaultTextModels).GetValueOrDefault(provider.Id);
            if (models.Length > 0)
            {
                // An unknown or missing preferred id falls back to the first model by display
                // name.
                model.SelectedItem = models.FirstOrDefault(item =>
                    item.Id.Equals(preferredModel, StringComparison.OrdinalIgnoreCase)) ?? models[0];
            }
            var providerKeys = imageGeneration ? _vault.DefaultImageKeys : _vault.DefaultTextKeys;
            // Task default key for its own provider, otherwise the per-category key map, then
            // SelectedKeys. Saving stores an empty string for no key, and that value stops the
            // fallback to SelectedKeys. It matches no named key, so the no-key entry at keys[0] is
            // selected.
            var preferredKey = hasSavedDefault &&
                savedDefault!.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase)
                ? savedDefault.KeyName
                : providerKeys.GetValueOrDefault(provider.Id) ??
                  _vault.SelectedKeys.GetValueOrDefault(provider.Id);
            key.SelectedItem = keys.FirstOrDefault(item =>
                string.Equals(item.Name, preferredKey, StringComparison.OrdinalIgnoreCase)) ?? keys[0];
            // Checked only for the default provider and only when a capable model is actually
            // selected.
            var defaultRadio = new RadioButton
            {
                AutoSize = true,
                AccessibleName = $"Use {provider.Name} for {categoryName}",
                Enabled = models.Length > 0,
                Checked = provider.Id.Equals(savedDefaultProviderId, StringComparison.OrdinalIgnoreCase) &&
                    model.SelectedItem is AiProviderVaultModel selected && selected.Capabilities.HasFlag(capability)
            };
            // Each radio sits alone in its own panel, so WinForms does not uncheck siblings
            // automatically; OnDefaultRadioChanged does that by hand across the row list.
            var radioHost = new Panel { Dock = DockStyle.Fill };
            radioHost.Controls.Add(defaultRadio);
            // Recentres the radio whenever the cell is resized.
            radioHost.Resize += (_, _) => defaultRadio.Location = new System.Drawing.Point(
                (radioHost.ClientSize.Width - defaultRadio.Width) / 2,
                (radioHost.ClientSize.Height - defaultRadio.Height) / 2);

            var providerRow = new ProviderRow(provider, models, model, key, defaultRadio);
            rows.Add(providerRow);
            grid.Controls.Add(new Label { Text = provider.Name, AutoSize = true, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(4) }, 0, row);
            grid.Controls.Add(model, 1, row);
            grid.Controls.Add(key, 2, row);
            grid.Controls.Add(radioHost, 3, row);
            // Each provider row is 42 pixels high; the header row's 38-pixel style is inserted at
            // index 0 after the loop.
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            row++;

            defaultRadio.CheckedChanged += (_, _) => OnDefaultRadioChanged(providerRow, imageGeneration);
            model.SelectedValueChanged += (_, _) => OnProviderModelChanged(providerRow, imageGeneration);
        }
        grid.RowStyles.Insert(0, new RowStyle(SizeType.Absolute, 38));
        // Clears the default id when no row ended up checked, for example when the fallback
        // provider has no row or no models.
        if (!rows.Any(row => row.Default.Checked))
        {
            if (imageGeneration) _defaultImageProviderId = null;
            else _defaultTextProviderId = null;
        }
    }

    /// <summary>
    /// Only check events are handled. Unchecking the other rows fires their CheckedChanged, and
    /// those calls return at the first test.
    /// </summary>
    private void OnDefaultRadioChanged(ProviderRow row, bool imageGeneration)
    {
        if (!row.Default.Checked) return;
        var capability = imageGeneration ? AiModelCapability.ImageGeneration : AiModelCapability.TextGeneration;
        if (row.Model.SelectedItem is not AiProviderVaultModel selected ||
            !selected.Capabilities.HasFlag(capability))
        {
            // Reverts a check on a row without a capable selected model and explains why in the
            // status bar.
            row.Default.Checked = false;
            _status.Text = $"Choose a model that supports {(imageGeneration ? "image generation" : "text generation")} before setting a default.";
            return;
        }
        foreach (var other in (imageGeneration ? _imageProviderRows : _textProviderRows).Where(other => other != row))
            other.Default.Checked = false;
        if (imageGeneration) _defaultImageProviderId = row.Provider.Id;
        else _defaultTextProviderId = row.Provider.Id;
        _status.Text = string.Empty;
    }

    /// <summary>
    /// Drops the default only when a checked row's selection stops being a model; switching between
    /// two models keeps the row as default.
    /// </summary>
    private void OnProviderModelChanged(ProviderRow row, bool imageGeneration)
    {
        if (!row.Default.Checked || row.Model.SelectedItem is AiProviderVaultModel) return;
        row.Default.Checked = false;
        if (imageGeneration) _defaultImageProviderId = null;
        else _defaultTextProviderId = null;
    }

    /// <summary>
    /// Reads every row into plain records on the UI thread. A category with at least one usable
    /// model must have a checked default; a category with none yields a null selection. The
    /// exceptions are shown in the status bar by SaveOnClose.
    /// </summary>
    private AiProviderSelections CreateProviderSelections()
    {
        var defaultText = _textProviderRows.FirstOrDefault(row => row.Default.Checked);
        var defaultImage = _imageProviderRows.FirstOrDefault(row => row.Default.Checked);
        if (_textProviderRows.Any(row => row.Models.Length > 0) && defaultText is null)
            throw new InvalidOperationException("Select a default provider for text generation.");
        if (_imageProviderRows.Any(row => row.Models.Length > 0) && defaultImage is null)
            throw new InvalidOperationException("Select a default provider for image generation.");
        var textSelection = defaultText is null ? null : CreateSelection(defaultText);
        var imageSelection = defaultImage is null ? null : CreateSelection(defaultImage);
        var textRows = _textProviderRows.Select(CreateSavedSelection).ToArray();
        var imageRows = _imageProviderRows.Select(CreateSavedSelection).ToArray();
        return new AiProviderSelections(textSelection, imageSelection, textRows, imageRows);
    }

    /// <summary>
    /// Every row needs a key choice; the model id is null when the row's combo is empty.
    /// </summary>
    private static ProviderSavedSelection CreateSavedSelection(ProviderRow row)
    {
        if (row.Key.SelectedItem is not KeyChoice key)
            throw new InvalidOperationException($"Choose a key for {row.Provider.Name}.");
        var modelId = (row.Model.SelectedItem as AiProviderVaultModel)?.Id;
        return new ProviderSavedSelection(row.Provider.Id, modelId, key.Name);
    }

    /// <summary>
    /// A null KeyName in the result means the no-key choice.
    /// </summary>
    private static AiTaskProviderSelection CreateSelection(ProviderRow row)
    {
        if (row.Model.SelectedItem is not AiProviderVaultModel model ||
            row.Key.SelectedItem is not KeyChoice key)
        {
            throw new InvalidOperationException($"Choose a model and key for {row.Provider.Name}.");
        }
        return new AiTaskProviderSelection
        {
            ProviderId = row.Provider.Id,
            ModelId = model.Id,
            KeyName = key.Name
        };
    }

    /// <summary>
    /// Per-row model and key choice, saved even for rows that are not the default.
    /// </summary>
    private sealed record ProviderSavedSelection(
        string ProviderId,
        string? ModelId,
        string? KeyName);

    /// <summary>
    /// Immutable snapshot of the choices so the queued background work never touches controls.
    /// </summary>
    private sealed record AiProviderSelections(
        AiTaskProviderSelection? Text,
        AiTaskProviderSelection? Image,
        IReadOnlyList<ProviderSavedSelection> TextRows,
        IReadOnlyList<ProviderSavedSelection> ImageRows);

    /// <summary>
    /// Applies the choices to a freshly loaded vault. SelectedKeys is updated only from the text
    /// default; a null key removes that provider's entry.
    /// </summary>
    private static void SaveAiProviders(
        AiProviderVaultDocument vault,
        AiProviderSelections selections)
    {
        SaveCapability(
            vault,
            selections.Text,
            selections.TextRows,
            AiModelCapability.TextGeneration,
            "TextGeneration",
            "ImageTransformationText",
            vault.DefaultTextModels,
            vault.DefaultTextKeys);
        SaveCapability(
            vault,
            selections.Image,
            selections.ImageRows,
            AiModelCapability.ImageGeneration,
            "ImageGeneration",
            "ImageTransformationImage",
            vault.DefaultImageModels,
            vault.DefaultImageKeys);

        if (selections.Text is not null)
        {
            if (selections.Text.KeyName is null)
                vault.SelectedKeys.Remove(selections.Text.ProviderId);
            else vault.SelectedKeys[selections.Text.ProviderId] = selections.Text.KeyName;
        }
    }

    /// <summary>
    /// Validates and writes the category default first, then the model and key of every row. Any
    /// exception leaves the queued work before SaveDocument, so the partly changed vault copy is
    /// never saved.
    /// </summary>
    private static void SaveCapability(
        AiProviderVaultDocument vault,
        AiTaskProviderSelection? selection,
        IReadOnlyList<ProviderSavedSelection> rows,
        AiModelCapability capability,
        string category,
        string taskName,
        Dictionary<string, string> modelsByProvider,
        Dictionary<string, string> keysByProvider)
    {
        if (selection is not null)
        {
            ValidateSelection(vault, selection, capability);
            vault.TaskDefaults[taskName] = selection;
            vault.DefaultProviders[category] = selection.ProviderId;
            modelsByProvider[selection.ProviderId] = selection.ModelId;
            // An empty string stands for no key in these maps; on the next load it matches no
            // named key and selects the no-key entry.
            keysByProvider[selection.ProviderId] = selection.KeyName ?? string.Empty;
        }

        foreach (var row in rows)
        {
            // A row's model is written only if it is still valid in the reloaded vault; otherwise
            // that provider's existing map entry is left untouched.
            var model = vault.Models.FirstOrDefault(item =>
                !item.IsObsolete &&
                item.ProviderId.Equals(row.ProviderId, StringComparison.OrdinalIgnoreCase) &&
                item.Id.Equals(row.ModelId, StringComparison.OrdinalIgnoreCase) &&
                item.Capabilities.HasFlag(capability));
            if (model is not null) modelsByProvider[row.ProviderId] = model.Id;

            if (row.KeyName is null)
            {
                keysByProvider[row.ProviderId] = string.Empty;
                continue;
            }
            if (!vault.Keys.Any(key =>
                    key.ProviderId.Equals(row.ProviderId, StringComparison.OrdinalIgnoreCase) &&
                    key.Name.Equals(row.KeyName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(
                    $"The saved key '{row.KeyName}' is no longer available for {row.ProviderId}.");
            }
            keysByProvider[row.ProviderId] = row.KeyName;
        }
    }

    /// <summary>
    /// Rechecks the default against the vault as loaded at save time, which can differ from the
    /// snapshot the form shows.
    /// </summary>
    private static void ValidateSelection(
        AiProviderVaultDocument vault,
        AiTaskProviderSelection selection,
        AiModelCapability capability)
    {
        if (!vault.Models.Any(model =>
                !model.IsObsolete &&
                model.ProviderId.Equals(selection.ProviderId, StringComparison.OrdinalIgnoreCase) &&
                model.Id.Equals(selection.ModelId, StringComparison.OrdinalIgnoreCase) &&
                model.Capabilities.HasFlag(capability)))
        {
            throw new InvalidOperationException(
                $"The selected model for {selection.ProviderId} no longer supports {capability}. Refresh the models and select a current model.");
        }
        if (selection.KeyName is not null && !vault.Keys.Any(key =>
                key.ProviderId.Equals(selection.ProviderId, StringComparison.OrdinalIgnoreCase) &&
                key.Name.Equals(selection.KeyName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                $"The saved key '{selection.KeyName}' is no longer available for {selection.ProviderId}.");
        }
    }

    /// <summary>
    /// The close is cancelled unless a save has already succeeded, and a second attempt while
    /// saving is ignored. Validation errors keep the form open with the message in the status bar.
    /// A valid set of choices starts the asynchronous save.
    /// </summary>
    private void SaveOnClose(object? sender, FormClosingEventArgs e)
    {
        if (_allowClose) return;
        e.Cancel = true;
        if (_savePending) return;
        _settings.OutputFolder = _outputFolder.Text.Trim();
        _settings.LogLevel = _logLevel.SelectedItem?.ToString() ?? "Debug";
        AiProviderSelections selections;
        try
        {
            selections = CreateProviderSelections();
        }
        catch (InvalidOperationException exception)
        {
            _status.Text = exception.Message;
            return;
        }
        _savePending = true;
        _status.Text = "Saving settings...";
        _settings.LongRunningTaskPromptSeconds = decimal.ToInt32(_longRunningTaskPromptSeconds.Value);
        // Not awaited; SaveAndCloseAsync catches and logs its own failures.
        _ = SaveAndCloseAsync(selections);
    }

    /// <summary>
    /// Runs the save on the background queue, then returns to the UI thread to notify, close or
    /// report. After a failure the form stays open and can be closed again to retry.
    /// </summary>
    private async Task SaveAndCloseAsync(AiProviderSelections selections)
    {
        try
        {
            await _taskQueue.EnqueueAsync(
                "Save settings",
                "Persist application settings and AI selections.",
                context =>
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    // Reloading inside the work item applies the choices to the vault's current
                    // contents, not to the form's snapshot.
                    var vault = _vaultService.LoadDocument();
                    SaveAiProviders(vault, selections);
                    _vaultService.SaveDocument(vault);
                    _store.SaveSettings(_settings);
                    return Task.CompletedTask;
                },
                "Settings");
            await this.InvokeAsync(() =>
            {
                _saved(_settings);
                Log.Information("Saved application settings to {SettingsPath}", _store.SettingsPath);
                _status.Text = "Settings saved.";
                // Must be set before Close so SaveOnClose lets this close through.
                _allowClose = true;
                Close();
            });
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Unable to save application settings");
            if (!IsDisposed && IsHandleCreated)
                await this.InvokeAsync(() => _status.Text = $"Settings were not saved: {exception.Message}");
        }
        finally
        {
            // Resets the pending flag on the UI thread after success or failure, unless the form
            // is already gone.
            if (!IsDisposed && IsHandleCreated)
                await this.InvokeAsync(() => _savePending = false);
        }
    }

    /// <summary>
    /// Bundles one grid row's provider, its capable models and its controls; the Models array
    /// decides whether the category requires a default.
    /// </summary>
    private sealed class ProviderRow(
        AiProviderVaultProvider provider,
        AiProviderVaultModel[] models,
        ComboBox model,
        ComboBox key,
        RadioButton defaultRadio)
    {
        public AiProviderVaultProvider Provider { get; } = provider;
        public AiProviderVaultModel[] Models { get; } = models;
        public ComboBox Model { get; } = model;
        public ComboBox Key { get; } = key;
        public RadioButton Default { get; } = defaultRadio;
    }

    /// <summary>
    /// Name is null for the no-key entry. The key combo has no DisplayMember, so ToString supplies
    /// the text it shows.
    /// </summary>
    private sealed record KeyChoice(string? Name, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }
}
