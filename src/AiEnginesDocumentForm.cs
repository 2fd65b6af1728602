/*
 * Edits the AI provider vault in a WinForms window, with one tab per provider from
 * AiProviderFactory, each backed by an EngineEditor that holds that tab's controls. The
 * constructor adds missing providers to the in-memory vault and fills each editor from it. Closing
 * the form is intercepted: the editor values are copied into EngineConfiguration records, and a
 * queued background task reloads the vault, applies those records and saves it before the form is
 * closed again. The Copilot tab shows account sign-in and status controls instead of key fields,
 * and both of its actions also run through the task queue.
 */
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Providers;
using ImageSystem.AIProvider.Services;
using ImageSystem.Services.TaskProcessing;
using ImageSystem.Document.Common;

namespace ImageSystem;

internal sealed class AiEnginesDocumentForm : Form
{
    private readonly AiProviderVaultService _vaultService;
    private readonly BackgroundTaskQueue _taskQueue;
    /// <summary>
    /// Holds the constructor's copy, plus any providers added by AddProviderIfMissing, until
    /// SaveConfiguration replaces it with a freshly loaded document.
    /// </summary>
    private AiProviderVaultDocument _vault;
    /// <summary>
    /// True while a save is queued, so repeated close attempts do not enqueue a second save;
    /// cleared in the finally block of SaveAndCloseAsync.
    /// </summary>
    private bool _savePending;
    /// <summary>
    /// Set only after a save succeeds, so the Close call made by SaveAndCloseAsync gets past
    /// SaveOnClose instead of being cancelled again.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Keyed by provider id ignoring case, so the literal lookup of "Copilot" in the Shown handler
    /// finds the editor whatever the key's casing.
    /// </summary>
    private readonly Dictionary<string, EngineEditor> _editors = new(StringComparer.OrdinalIgnoreCase);
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

    public AiEnginesDocumentForm(
        BackgroundTaskQueue taskQueue,
        AiProviderVaultService vaultService,
        AiProviderVaultDocument vault)
    {
        _vaultService = vaultService ?? throw new ArgumentNullException(nameof(vaultService));
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
        _vault = vault ?? throw new ArgumentNullException(nameof(vault));
        Text = "AI Engines and Models";
        Size = new System.Drawing.Size(980, 700);
        MinimumSize = new System.Drawing.Size(720, 520);

        var tabs = new TabControl { Dock = DockStyle.Fill, Alignment = TabAlignment.Top, Multiline = true };
        // Tabs are sorted by provider key text ignoring case. AddProviderIfMissing must run before
        // InitializeEditor, because InitializeEditor uses First on the vault's providers and
        // throws if that provider has no entry.
        foreach (IAiProvider definition in AiProviderFactory.All.OrderBy(item => item.Key.ToString(), StringComparer.CurrentCultureIgnoreCase))
        {
            string providerId = definition.Key.ToString();
            var editor = new EngineEditor(providerId);
            _editors.Add(providerId, editor);
            AddProviderIfMissing(definition);
            InitializeEditor(editor);
            tabs.TabPages.Add(new TabPage(providerId) { Controls = { CreateEnginePage(editor, definition) } });
        }

        Controls.Add(tabs);
        var status = new StatusStrip();
        status.Items.Add(_status);
        Controls.Add(status);
        FormClosing += SaveOnClose;
        // The Copilot account status is checked once, when the window is first shown, after the
        // styler has been applied to the finished controls.
        Shown += async (_, _) =>
        {
            WinFormsDocumentStyler.Apply(this);
            if (_editors.TryGetValue("Copilot", out EngineEditor? copilot))
                await RefreshCopilotAuthenticationStatusAsync(copilot);
        };
    }

    /// <summary>
    /// A provider entry is added only when no entry with the same id, ignoring case, exists. The
    /// authentication mode is the Copilot CLI account for Copilot, "None" for anonymous local
    /// providers, and "API key" for the rest. This changes only the vault held in _vault.
    /// </summary>
    private void AddProviderIfMissing(IAiProvider definition)
    {
        string id = definition.Key.ToString();
        if (_vault.Providers.Any(provider => provider.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _vault.Providers.Add(new AiProviderVaultProvider
        {
            Id = id,
            Name = id,
            Endpoint = definition.DefaultApiEndpoint,
            ModelsEndpoint = definition.DefaultModelsEndpoint,
            Enabled = true,
            AuthenticationMode = definition.Key == AiProviderKey.Copilot ? "GitHub Copilot CLI account" : definition.IsAnonymousLocalProvider ? "None" : "API key"
        });
    }

    private void InitializeEditor(EngineEditor editor)
    {
        // Loads one editor from the vault. It must run before CreateEnginePage, which reads
        // ExistingKey to choose the key box placeholder.
        AiProviderVaultProvider provider = _vault.Providers.First(item => item.Id.Equals(editor.ProviderId, StringComparison.OrdinalIgnoreCase));
        editor.Enabled.Checked = provider.Enabled;

        // Model lists are filtered by provider and capability flag and deduplicated by id ignoring
        // case, so a model flagged for both text and image appears in both lists.
        editor.TextModel.Items.AddRange([.. _vault.Models
            .Where(model => model.ProviderId.Equals(editor.ProviderId, StringComparison.OrdinalIgnoreCase) && model.Capabilities.HasFlag(AiModelCapability.TextGeneration))
            .Select(model => model.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)]);
        editor.ImageModel.Items.AddRange([.. _vault.Models
            .Where(model => model.ProviderId.Equals(editor.ProviderId, StringComparison.OrdinalIgnoreCase) && model.Capabilities.HasFlag(AiModelCapability.ImageGeneration))
            .Select(model => model.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)]);
        // When no default is stored, GetValueOrDefault gives null and the drop-down starts with
        // nothing selected.
        editor.TextModel.SelectedItem = _vault.DefaultTextModels.GetValueOrDefault(editor.ProviderId);
        editor.ImageModel.SelectedItem = _vault.DefaultImageModels.GetValueOrDefault(editor.ProviderId);

        AiProviderVaultKey[] keys = [.. _vault.Keys.Where(item => item.ProviderId.Equals(editor.ProviderId, StringComparison.OrdinalIgnoreCase))];
        editor.SavedKey.Items.AddRange([.. keys.Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase)]);
        string? selectedKey = _vault.SelectedKeys.GetValueOrDefault(editor.ProviderId);
        // Falls back to the provider's first key when the stored selection is missing or matches
        // no key. For example, keys "a" and "b" with a stored selection of "c" select "a".
        AiProviderVaultKey? selected = keys.FirstOrDefault(item => item.Name.Equals(selectedKey, StringComparison.OrdinalIgnoreCase)) ?? keys.FirstOrDefault();
        editor.SavedKey.SelectedItem = selected?.Name;
        editor.ExistingKey = selected;
        editor.KeyName.Clear();
        editor.RemoveKey.Checked = false;
        // Removal can only be requested when a saved key is selected.
        editor.RemoveKey.Enabled = selected is not null;
    }

    private Control CreateEnginePage(EngineEditor editor, IAiProvider definition)
    {
        bool imageEngine = IsImageEngine(editor.ProviderId);
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(18), Width = 850 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each branch places its last row without incrementing the counter, because no row follows
        // it.
        int row = 0;

        AddRow(panel, row++, "Engine", new Label { Text = imageEngine ? "Text generation and image modification" : "Text generation", AutoSize = true, Anchor = AnchorStyles.Left });
        AddRow(panel, row++, "Enabled", editor.Enabled);
        AddRow(panel, row++, "Default text model", editor.TextModel);
        if (imageEngine)
            AddRow(panel, row++, "Default image model", editor.ImageModel);

        if (editor.ProviderId.Equals("Copilot", StringComparison.OrdinalIgnoreCase))
        {
            AddRow(panel, row++, "Authentication", new Label
            {
                Text = "Uses the account authenticated by the official GitHub Copilot CLI. No API key is stored here.",
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(620, 0),
                Anchor = AnchorStyles.Left
            });
            var accountActions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            accountActions.Controls.Add(editor.SignIn);
            accountActions.Controls.Add(editor.RefreshAccount);
            AddRow(panel, row++, "GitHub account", accountActions);
            AddRow(panel, row, "Account status", editor.AccountStatus);
            // Handlers are attached only on the Copilot page, so the SignIn and RefreshAccount
            // buttons of other editors are never shown or wired.
            editor.SignIn.Click += async (_, _) => await LaunchCopilotLoginAsync(editor);
            editor.RefreshAccount.Click += async (_, _) => await RefreshCopilotAuthenticationStatusAsync(editor);
        }
        else
        {
            AddRow(panel, row++, "Select saved key", editor.SavedKey);
            AddRow(panel, row++, "New/replacement key name", editor.KeyName);
            AddRow(panel, row++, "New/replacement API key", editor.Key);
            AddRow(panel, row++, "Remove saved key", editor.RemoveKey);
            AddRow(panel, row, "Endpoint", new Label
            {
                Text = string.IsNullOrWhiteSpace(definition.DefaultApiEndpoint) ? "Provider-defined" : definition.DefaultApiEndpoint,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                MaximumSize = new System.Drawing.Size(620, 0)
            });
            editor.Key.UseSystemPasswordChar = true;
            // The placeholder depends on ExistingKey, which InitializeEditor has already set.
            editor.Key.PlaceholderText = editor.ExistingKey is null ? "Enter an API key" : "Leave blank to keep the saved key";
        }

        return panel;
    }

    /// <summary>
    /// Adds one auto-sized row, with a caption label in column 0 and the control in column 1. Text
    /// boxes and combo boxes are docked to fill the column.
    /// </summary>
    private static void AddRow(TableLayoutPanel panel, int row, string label, Control control)
    {
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.Margin = new Padding(3, 7, 3, 7);
        if (control is TextBox or ComboBox)
            control.Dock = DockStyle.Fill;
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 10, 3, 3) }, 0, row);
        panel.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Every close is cancelled until _allowClose is set. The first attempt copies all editor
    /// values on the UI thread, so the background work never reads controls. A later attempt while
    /// a save is pending is simply cancelled.
    /// </summary>
    private void SaveOnClose(object? sender, FormClosingEventArgs e)
    {
        if (_allowClose)
            return;

        e.Cancel = true;
        if (_savePending)
            return;

        _savePending = true;
        _status.Text = "Saving AI engine settings...";
        // ExistingKeyId is looked up in the current _vault by provider and selected key name, and
        // is null when no saved key is selected.
        EngineConfiguration[] configurations = [.. _editors.Values.Select(editor => new EngineConfiguration(
            editor.ProviderId,
            editor.Enabled.Checked,
            editor.TextModel.SelectedItem as string ?? string.Empty,
            editor.ImageModel.SelectedItem as string ?? string.Empty,
            editor.SavedKey.SelectedItem as string,
            editor.KeyName.Text,
            editor.Key.Text,
            editor.RemoveKey.Checked,
            _vault.Keys.FirstOrDefault(key => key.ProviderId.Equals(editor.ProviderId, StringComparison.OrdinalIgnoreCase) && key.Name.Equals(editor.SavedKey.SelectedItem as string, StringComparison.OrdinalIgnoreCase))?.Id))];
        // The task is discarded because SaveAndCloseAsync catches and reports its own failures.
        _ = SaveAndCloseAsync(configurations);
    }

    /// <summary>
    /// Awaits the queued save, then returns to the UI thread to log, show the result and close for
    /// real. On failure the form stays open with the error shown in the status bar. The finally
    /// block clears _savePending, so a later close attempt tries again.
    /// </summary>
    private async Task SaveAndCloseAsync(IReadOnlyList<EngineConfiguration> configurations)
    {
        try
        {
            await _taskQueue.EnqueueAsync(
                "Save AI engine settings",
                "Persist selected AI providers, models, and protected keys.",
                context =>
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    SaveConfiguration(configurations);
                    return Task.CompletedTask;
                },
                source: "AI configuration");
            await this.InvokeAsync(() =>
            {
                Serilog.Log.Information("Saved AI engine configuration to {VaultPath}", _vaultService.VaultPath);
                _status.Text = "AI engine settings saved.";
                _allowClose = true;
                Close();
            });
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Unable to save AI engine settings");
            if (!IsDisposed && IsHandleCreated)
                await this.InvokeAsync(() => _status.Text = $"AI settings were not saved: {exception.Message}");
        }
        finally
        {
            if (!IsDisposed && IsHandleCreated)
                await this.InvokeAsync(() => _savePending = false);
        }
    }

    private void SaveConfiguration(IEnumerable<EngineConfiguration> configurations)
    {
        // Reloads the stored document, so the edits are applied on top of what is on disk rather
        // than on the form's copy. One SaveDocument call at the end writes all providers together.
        _vault = _vaultService.LoadDocument();
        foreach (EngineConfiguration configuration in configurations)
        {
            AiProviderVaultProvider provider = _vault.Providers.First(item => item.Id.Equals(configuration.ProviderId, StringComparison.OrdinalIgnoreCase));
            provider.Enabled = configuration.Enabled;
            // Copilot's authentication mode is always reset to the CLI account on save.
            if (configuration.ProviderId.Equals("Copilot", StringComparison.OrdinalIgnoreCase))
                provider.AuthenticationMode = "GitHub Copilot CLI account";
            SetDefaultModel(_vault.DefaultTextModels, configuration.ProviderId, configuration.TextModel);
            if (IsImageEngine(configuration.ProviderId))
                SetDefaultModel(_vault.DefaultImageModels, configuration.ProviderId, configuration.ImageModel);

            // The selected key name is recorded only when a key with that name still exists for
            // this provider.
            if (configuration.SelectedKeyName is not null &&
                _vault.Keys.Any(item => item.ProviderId.Equals(configuration.ProviderId, StringComparison.OrdinalIgnoreCase) && item.Name.Equals(configuration.SelectedKeyName, StringComparison.OrdinalIgnoreCase)))
            {
                _vault.SelectedKeys[configuration.ProviderId] = configuration.SelectedKeyName;
            }

            // Removal takes precedence, so a typed key value is ignored when RemoveKey is checked.
            // If ExistingKeyId is null, no key matches and none is removed, but the provider's
            // selection is still cleared.
            if (configuration.RemoveKey)
            {
                _vault.Keys.RemoveAll(item => item.Id.Equals(configuration.ExistingKeyId, StringComparison.Ordinal));
                _vault.SelectedKeys.Remove(configuration.ProviderId);
            }
            else if (!string.IsNullOrWhiteSpace(configuration.KeyValue))
            {
                // The name is the typed name trimmed, otherwise the selected key's name, otherwise
                // "Default". For example, a blank name with "work" selected stores the new value
                // under "work".
                string keyName = string.IsNullOrWhiteSpace(configuration.KeyName) ? configuration.SelectedKeyName ?? "Default" : configuration.KeyName.Trim();
                // A selected saved key is updated in place, and renamed if a new name is typed. A
                // new key record is added only when no saved key is selected. For example, with
                // "work" selected, typing the name "home" and a value turns the "work" record into
                // "home".
                AiProviderVaultKey? existing = configuration.ExistingKeyId is null
                    ? null
                    : _vault.Keys.FirstOrDefault(item => item.Id.Equals(configuration.ExistingKeyId, StringComparison.Ordinal));
                if (existing is null)
                {
                    existing = new AiProviderVaultKey { ProviderId = configuration.ProviderId };
                    _vault.Keys.Add(existing);
                }

                existing.Name = keyName;
                existing.Value = configuration.KeyValue;
                _vault.SelectedKeys[configuration.ProviderId] = keyName;
            }

            // Records any default model id in the model list, so it appears in the drop-downs the
            // next time they are filled.
            AddModelIfMissing(configuration.ProviderId, configuration.TextModel, AiModelCapability.TextGeneration);
            if (IsImageEngine(configuration.ProviderId))
                AddModelIfMissing(configuration.ProviderId, configuration.ImageModel, AiModelCapability.ImageGeneration);
        }

        _vaultService.SaveDocument(_vault);
    }

    /// <summary>
    /// Blank ids are ignored. An existing model gets the capability OR-ed in, so a model used as
    /// both the text and the image default ends up carrying both flags.
    /// </summary>
    private void AddModelIfMissing(string providerId, string modelId, AiModelCapability capability)
    {
        string normalized = modelId.Trim();
        if (normalized.Length == 0)
            return;

        AiProviderVaultModel? existing = _vault.Models.FirstOrDefault(item => item.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) && item.Id.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            _vault.Models.Add(new AiProviderVaultModel { ProviderId = providerId, Id = normalized, DisplayName = normalized, Capabilities = capability });
            return;
        }

        existing.Capabilities |= capability;
    }

    /// <summary>
    /// A blank model removes the provider's default; otherwise the trimmed id is stored.
    /// </summary>
    private static void SetDefaultModel(Dictionary<string, string> defaults, string providerId, string model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            defaults.Remove(providerId);
            return;
        }

        defaults[providerId] = model.Trim();
    }

    /// <summary>
    /// Starts "copilot login --web-flow" through the shell inside a queued task. The process handle
    /// is disposed right after the start and is never waited on, so the sign-in finishes outside
    /// this form.
    /// </summary>
    private async Task LaunchCopilotLoginAsync(EngineEditor editor)
    {
        editor.AccountStatus.Text = "Opening GitHub Copilot sign-in...";
        try
        {
            await _taskQueue.EnqueueAsync(
                "Sign in to GitHub Copilot",
                "Open the official Copilot CLI GitHub sign-in flow.",
                context =>
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "copilot",
                        ArgumentList = { "login", "--web-flow" },
                        UseShellExecute = true
                    });
                    // With UseShellExecute, Process.Start can return null when no new process is
                    // started; this is reported as a failure.
                    if (process is null)
                        throw new InvalidOperationException("Windows could not start the GitHub Copilot CLI.");
                    return Task.CompletedTask;
                },
                source: "AI configuration");
            editor.AccountStatus.Text = "Complete the browser sign-in, then refresh the account status.";
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Unable to start the GitHub Copilot CLI sign-in flow");
            editor.AccountStatus.Text = $"Could not start Copilot CLI. Install it with 'winget install GitHub.Copilot'. {exception.Message}";
        }
    }

    /// <summary>
    /// Reads the authentication status through CopilotProviderDefinition inside a queued task, and
    /// sends the message to the UI thread only while the form is still alive. For example, an
    /// authenticated status with a null Login shows "Signed in as GitHub user".
    /// </summary>
    private async Task RefreshCopilotAuthenticationStatusAsync(EngineEditor editor)
    {
        editor.AccountStatus.Text = "Checking GitHub Copilot account...";
        try
        {
            await _taskQueue.EnqueueAsync(
                "Check GitHub Copilot account",
                "Read the authentication status from the official Copilot SDK.",
                async context =>
                {
                    GitHub.Copilot.SDK.GetAuthStatusResponse status = await CopilotProviderDefinition.GetAuthenticationStatusAsync(context.CancellationToken);
                    string message = status.IsAuthenticated
                        ? $"Signed in as {status.Login ?? "GitHub user"} ({status.Host ?? "GitHub"})."
                        : "Not signed in. Choose 'Sign in with GitHub'.";
                    if (!IsDisposed && IsHandleCreated)
                        await this.InvokeAsync(() => editor.AccountStatus.Text = message);
                },
                source: "AI configuration");
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(exception, "Unable to read GitHub Copilot authentication status");
            if (!IsDisposed && IsHandleCreated)
                await this.InvokeAsync(() => editor.AccountStatus.Text = $"Unable to check the account: {exception.Message}");
        }
    }

    /// <summary>
    /// Decides three things: whether the image model row is shown, whether the image default is
    /// saved, and whether the image model is registered.
    /// </summary>
    private static bool IsImageEngine(string providerId)
        => providerId.Equals("OpenAI", StringComparison.OrdinalIgnoreCase) ||
           providerId.Equals("Gemini", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Holds the controls for one provider tab. ImageModel is placed only on image engine pages,
    /// yet SaveOnClose reads it for every editor; there it yields an empty string when nothing is
    /// selected.
    /// </summary>
    private sealed class EngineEditor(string providerId)
    {
        public string ProviderId { get; } = providerId;
        public CheckBox Enabled { get; } = new() { Text = "Use this engine", AutoSize = true };
        public ComboBox TextModel { get; } = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox ImageModel { get; } = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox SavedKey { get; } = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        public TextBox KeyName { get; } = new();
        public TextBox Key { get; } = new();
        public CheckBox RemoveKey { get; } = new() { Text = "Remove key when saving", AutoSize = true };
        public Button SignIn { get; } = new() { Text = "Sign in with GitHub", AutoSize = true };
        public Button RefreshAccount { get; } = new() { Text = "Refresh account", AutoSize = true };
        public Label AccountStatus { get; } = new() { Text = "Account status has not been checked.", AutoSize = true, MaximumSize = new System.Drawing.Size(620, 0) };
        public AiProviderVaultKey? ExistingKey { get; set; }
    }

    /// <summary>
    /// A snapshot of one editor at close time, passed to the background save. TextModel and
    /// ImageModel are empty when nothing is selected, while SelectedKeyName and ExistingKeyId are
    /// null when no saved key is chosen.
    /// </summary>
    private sealed record EngineConfiguration(
        string ProviderId,
        bool Enabled,
        string TextModel,
        string ImageModel,
        string? SelectedKeyName,
        string KeyName,
        string KeyValue,
        bool RemoveKey,
        string? ExistingKeyId);
}
