/*
 * Lets the user pick an AI provider, model and saved key from the vault document, then generates
 * text and hands it to a callback. Only models whose capabilities include every flag in
 * RequiredCapability are offered. The constructor builds the layout and calls LoadProviders, which
 * picks a default provider and fills the model and key lists through RefreshModelsAndKeys. The
 * button runs GenerateAsync: it writes the choice back to the vault, then queues
 * GenerateAndApplyAsync, which passes the router's text to the request's apply callback on the UI
 * thread. Retries read the vault again through ResolveCurrentRetrySettings instead of reusing the
 * form's lists.
 */
using System.Drawing;
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Services;
using ImageSystem.Services.TaskProcessing;

namespace ImageSystem.Document.Transformations;

public sealed class AiTextPromptDocumentForm : Form
{
    private readonly IAiProviderRouter _aiRouter;
    private readonly AiProviderVaultService _vaultService;
    private readonly AiTaskQueueService _aiTaskQueue;
    private readonly string _systemInstructions;
    private readonly byte[]? _referenceImageBytes;
    private readonly Action<string>? _applyResult;

    /// <summary>
    /// If the reference image has at least one byte, models need both text generation and image
    /// input. HasFlag checks every bit, so a text-only model drops out. A null or empty array needs
    /// text generation alone.
    /// </summary>
    private AiModelCapability RequiredCapability =>
        _referenceImageBytes is { Length: > 0 } ? AiModelCapability.TextGeneration | AiModelCapability.ImageInput : AiModelCapability.TextGeneration;
    private readonly ComboBox _provider = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _model = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _key = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _prompt = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly Button _generate = new() { Text = "Generate and apply", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true };
    /// <summary>
    /// Set while RefreshModelsAndKeys runs, so a call that starts during a refresh returns at once
    /// instead of refilling the lists halfway through.
    /// </summary>
    private bool _refreshing;

    public AiTextPromptDocumentForm(
        IAiProviderRouter aiRouter,
        AiProviderVaultService vaultService,
        AiTaskQueueService aiTaskQueue,
        AiTextPromptDocumentRequest request)
    {
        _aiRouter = aiRouter ?? throw new ArgumentNullException(nameof(aiRouter));
        _vaultService = vaultService ?? throw new ArgumentNullException(nameof(vaultService));
        _aiTaskQueue = aiTaskQueue ?? throw new ArgumentNullException(nameof(aiTaskQueue));
        ArgumentNullException.ThrowIfNull(request);
        // Blank or null system instructions throw here. The prompt text and the image bytes may be
        // empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SystemInstructions);
        _systemInstructions = request.SystemInstructions;
        _referenceImageBytes = request.ReferenceImageBytes;
        _applyResult = request.ApplyResult;

        _prompt.Text = request.Prompt;
        Text = "AI prompt";
        Size = new Size(900, 720);
        MinimumSize = new Size(680, 520);

        // This also fires when LoadProviders assigns DataSource and SelectedItem, so the model and
        // key lists follow each provider change.
        _provider.SelectedIndexChanged += (_, _) => RefreshModelsAndKeys();
        // Async void event lambda. GenerateAsync catches its own failures, so none reach the
        // message loop.
        _generate.Click += async (_, _) => await GenerateAsync();

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5,
            Padding = new Padding(10)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Three fixed 36-pixel rows hold the combo boxes, the prompt row takes the remaining
        // height, and a 42-pixel row holds the button and status.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        AddField(layout, 0, "AI provider", _provider);
        AddField(layout, 1, "Model", _model);
        AddField(layout, 2, "Saved key", _key);
        AddField(layout, 3, "Edit request", _prompt);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        actions.Controls.Add(_generate);
        actions.Controls.Add(_status);
        // The action row spans both columns so the button and status start at the left edge.
        layout.Controls.Add(actions, 0, 4);
        layout.SetColumnSpan(actions, 2);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(new TabPage("AI prompt") { Controls = { layout } });
        Controls.Add(tabs);
        DocumentManuals.Append(this, "AiPrompt");
        // Runs last, after the SelectedIndexChanged handler is attached, so choosing the default
        // provider fills the model and key lists.
        LoadProviders();
    }

    private static void AddField(TableLayoutPanel panel, int row, string label, Control control)
    {
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        panel.Controls.Add(control, 1, row);
    }

    private void LoadProviders()
    {
        var document = _vaultService.LoadDocument();
        // A provider is kept only if it is enabled, resolves to a runtime provider, and owns at
        // least one model with the required capabilities. The list is sorted by name without
        // regard to case.
        var providers = document.Providers
            .Where(item => item.Enabled && AiModelGroups.TryResolveRuntimeProvider(item.Id, out _) &&
                document.Models.Any(model => model.ProviderId.Equals(item.Id, StringComparison.OrdinalIgnoreCase) && model.Capabilities.HasFlag(RequiredCapability)))
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        _provider.DataSource = providers;
        _provider.DisplayMember = nameof(AiProviderVaultProvider.Name);
        // The default provider is chosen in this order: the task default for
        // "ImageTransformationText", then the "TextGeneration" default, then "Gemini", then the
        // first listed provider. With an empty list the result is null, and RefreshModelsAndKeys
        // then disables the button.
        var defaultProvider = document.TaskDefaults.GetValueOrDefault("ImageTransformationText")?.ProviderId
            ?? document.DefaultProviders.GetValueOrDefault("TextGeneration");
        AiProviderVaultProvider? provider = providers.FirstOrDefault(item => item.Id.Equals(defaultProvider, StringComparison.OrdinalIgnoreCase));
        provider ??= providers.FirstOrDefault(item => item.Id.Equals("Gemini", StringComparison.OrdinalIgnoreCase)) ??
            providers.FirstOrDefault();
        _provider.SelectedItem = provider;
        RefreshModelsAndKeys();
    }
    private void RefreshModelsAndKeys()
    {
        if (_refreshing)
        {
            return;
        }
        _refreshing = true;
        try
        {
            // The vault is read again on each refresh, so the lists match the latest saved
            // settings.
            var document = _vaultService.LoadDocument();
            // With no provider selected, both lists are cleared and generation is disabled.
            if (_provider.SelectedItem is not AiProviderVaultProvider provider)
            {
                _model.DataSource = null;
                _key.DataSource = null;
                _generate.Enabled = false;
                return;
            }
            var models = document.Models
                .Where(item => item.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase) && item.Capabilities.HasFlag(RequiredCapability))
                .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            _model.DataSource = models;
            _model.DisplayMember = nameof(AiProviderVaultModel.DisplayName);
            // Vision defaults apply when a reference image is present, and text defaults
            // otherwise. SaveSelection and retries pick the dictionary the same way.
            var defaults = _referenceImageBytes is { Length: > 0 } ? document.DefaultVisionModels : document.DefaultTextModels;
            var taskDefault = document.TaskDefaults.GetValueOrDefault("ImageTransformationText");
            // The task default model is used only if it belongs to the selected provider;
            // otherwise the per-provider default is used. If the default is missing from the
            // filtered list, the first model is chosen. `== true` treats a null task default as
            // false.
            var defaultModel = taskDefault?.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase) == true
                ? taskDefault.ModelId
                : defaults.GetValueOrDefault(provider.Id);
            var model = models.FirstOrDefault(item => item.Id.Equals(defaultModel, StringComparison.OrdinalIgnoreCase)) ?? models.FirstOrDefault();
            _model.SelectedItem = model;

            var saved = document.Keys.Where(item => item.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase)).ToArray();
            // A provider with no saved keys gets a single placeholder whose Name is null. The list
            // therefore always has one or more entries, and keys[0] below cannot fail.
            var keys = saved.Length == 0
                ? [new KeyChoice(null, "No key (local or sign-in provider)")]
                : saved.Select(item => new KeyChoice(item.Name, item.Name)).ToList();
            _key.DataSource = keys;
            var selectedKey = taskDefault?.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase) == true
                ? taskDefault.KeyName
                : document.SelectedKeys.GetValueOrDefault(provider.Id);
            // A saved key name that matches no entry falls back to the first entry. For example,
            // with keys "A" and "B" and a stored name "C", "A" is selected.
            _key.SelectedItem = keys.FirstOrDefault(item => string.Equals(item.Name, selectedKey, StringComparison.OrdinalIgnoreCase)) ?? keys[0];
            _generate.Enabled = model is not null;
        }
        finally
        {
            _refreshing = false;
        }
    }

    private async Task GenerateAsync()
    {
        // Generation is skipped silently if any of the three lists has no selection.
        if (_provider.SelectedItem is not AiProviderVaultProvider provider || _model.SelectedItem is not AiProviderVaultModel model ||
            _key.SelectedItem is not KeyChoice key)
        {
            return;
        }
        // The button stays disabled while the task is pending, so a second click cannot queue a
        // duplicate.
        _generate.Enabled = false;
        _status.Text = "Queued AI generation...";
        try
        {
            // The choice is saved before queueing, so ResolveCurrentRetrySettings reads these same
            // values on a retry.
            SaveSelection(provider, model, key);
            // The prompt and key name are captured before the await, so later edits in the form do
            // not change the queued work. ResolveProvider may throw NotSupportedException, which
            // the catch below reports.
            var prompt = _prompt.Text;
            var keyName = key.Name;
            var providerKey = ResolveProvider(provider.Id);
            // A retry maps context.Engine back through ResolveProvider and turns an empty KeyName
            // into null. This undoes the empty string that ResolveCurrentRetrySettings stores when
            // no key is chosen.
            await _aiTaskQueue.Enqueue("Generate and apply AI suggestion", provider.Id,
                context => GenerateAndApplyAsync(context, providerKey, model.Id, keyName, prompt),
                retrySettings: ResolveCurrentRetrySettings,
                retryAction: context => GenerateAndApplyAsync(context, ResolveProvider(context.Engine), context.Model,
                    string.IsNullOrEmpty(context.KeyName) ? null : context.KeyName, prompt));
            _status.Text = "Generation completed and the result was applied.";
        }
        catch (Exception exception)
        {
            _status.Text = $"AI prompt failed: {exception.Message}";
            Serilog.Log.Error(exception, "AI prompt generation failed");
        }
        finally
        {
            // The button is re-enabled on success or failure, as long as a model is still
            // selected.
            _generate.Enabled = _model.SelectedItem is AiProviderVaultModel;
        }
    }

    private async Task<string> GenerateAndApplyAsync(
        AiTaskContext context,
        AiProviderKey provider,
        string modelId,
        string? keyName,
        string prompt)
    {
        // Provider, model and key are recorded on the task context before the call. The key name
        // is stored raw, while the router gets null for an empty name.
        context.SetProviderMetadata(provider.ToString(), modelId, keyName);
        var result = await _aiRouter.GenerateTransformationTextAsync(provider, _systemInstructions, prompt, _referenceImageBytes, context.CancellationToken,
            string.IsNullOrEmpty(keyName) ? null : keyName, modelId, true);
        if (_applyResult is not null)
        {
            // The callback can run off the UI thread from the queue. Invoke marshals it and waits,
            // so the result is applied before the task reports completion.
            if (InvokeRequired)
            {
                Invoke(() => _applyResult(result));
            }
            else
            {
                _applyResult(result);
            }
        }
        context.ReportResult(_applyResult is null ? "AI generation completed." : "Generated result applied to its document.");
        return result;
    }

    /// <summary>
    /// Retry settings come from the vault, not from the form: the task default provider first, then
    /// the "TextGeneration" default, and otherwise an error. The task model is kept only if the
    /// vault still lists it with every required capability bit; otherwise the vision or text
    /// default for that provider is used. For example, if the stored model was removed and no
    /// default exists, the retry throws. A missing key becomes an empty string.
    /// </summary>
    private AiTaskRetrySettings ResolveCurrentRetrySettings()
    {
        var document = _vaultService.LoadDocument();
        var taskDefault = document.TaskDefaults.GetValueOrDefault("ImageTransformationText");
        var providerId = taskDefault?.ProviderId ?? document.DefaultProviders.GetValueOrDefault("TextGeneration")
            ?? throw new InvalidOperationException("Choose a text-generation engine in Settings before retrying this task.");
        var provider = ResolveProvider(providerId);
        var modelId = taskDefault?.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) == true ? taskDefault.ModelId : null;
        if (modelId is null ||
            !document.Models.Any(item => item.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) && item.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase) &&
                (item.Capabilities & RequiredCapability) == RequiredCapability))
        {
            var defaults = _referenceImageBytes is { Length: > 0 } ? document.DefaultVisionModels : document.DefaultTextModels;
            modelId = defaults.GetValueOrDefault(providerId);
        }
        if (string.IsNullOrWhiteSpace(modelId))
        {
            throw new InvalidOperationException($"Choose a compatible model for {providerId} in Settings before retrying this task.");
        }
        var keyName = taskDefault?.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase) == true
            ? taskDefault.KeyName : document.SelectedKeys.GetValueOrDefault(providerId);
        return new AiTaskRetrySettings(provider.ToString(), modelId, keyName ?? string.Empty);
    }

    private void SaveSelection(AiProviderVaultProvider provider, AiProviderVaultModel model, KeyChoice key)
    {
        var document = _vaultService.LoadDocument();
        var defaults = _referenceImageBytes is { Length: > 0 } ? document.DefaultVisionModels : document.DefaultTextModels;
        // The model is stored per provider in the vision or text dictionary, matching the lookup
        // in RefreshModelsAndKeys.
        defaults[provider.Id] = model.Id;
        // The placeholder key removes the provider's saved key choice instead of storing null.
        if (key.Name is null) document.SelectedKeys.Remove(provider.Id); else document.SelectedKeys[provider.Id] = key.Name;
        document.DefaultProviders["TextGeneration"] = provider.Id;
        // The task default entry is replaced as a whole. It takes precedence the next time the
        // form opens and on retries.
        document.TaskDefaults["ImageTransformationText"] = new AiTaskProviderSelection
        {
            ProviderId = provider.Id, ModelId = model.Id, KeyName = key.Name
        };
        // The whole vault document is saved.
        _vaultService.SaveDocument(document);
        _status.Text = $"Selected {model.DisplayName} and saved key choice.";
    }

    /// <summary>
    /// Turns a stored provider id into the router's key. An unknown id throws
    /// NotSupportedException, which fails the generation or the retry.
    /// </summary>
    private static AiProviderKey ResolveProvider(string providerId)
    {
        if (!AiModelGroups.TryResolveRuntimeProvider(providerId, out var provider))
        {
            throw new NotSupportedException($"AI provider '{providerId}' is not supported by this application.");
        }
        return provider;
    }
    /// <summary>
    /// The key list has no DisplayMember, so the combo box shows each entry through ToString.
    /// </summary>
    private sealed record KeyChoice(string? Name, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }
}
