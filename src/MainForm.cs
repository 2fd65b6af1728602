/*
 * Hosts the application's MDI window. Menu commands become named tasks on the background task
 * queue, and each task returns to the UI thread to create a document through the document factory,
 * parent it here, track its layout and show it. The form owns the live settings and persists
 * snapshot copies through the same queue, skipping writes while startup reported a settings
 * warning. Documents get callbacks into this form to open related documents, report exceptions and
 * save remembered choices. Closing is deferred: the first close request is cancelled, the newest
 * settings save is awaited, every child is closed, and then the form closes for real.
 */
using ImageSystem.Document.Common;
using ImageSystem.Services.TaskProcessing;
using ImageSystem.Services.Transformations;
using ImageSystem.AIProvider.Services;
using ImageSystem.AIProvider.Models;
using ImageSystem.Document.FileBrowser;
using ImageSystem.Services.Logging;
using ImageSystem.Services.JavaScript;
using ImageSystem.Document.Shared;
using ImageSystem.Document.Transformations;
using ImageSystem.Document.JavaScript;
using ImageSystem.Document.Markdown;
using ImageSystem.Document.Json;
using ImageSystem.Document.Image;
using ImageSystem.Document.Text;

namespace ImageSystem;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Every extension a document can be opened for, compared ignoring case, so "photo.PNG" passes.
    /// OpenFile refuses anything outside this set before creating a document, and the folder
    /// browser is handed IsOpenableFile, which is built on it.
    /// </summary>
    private static readonly HashSet<string> OpenableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".ico", ".svg",
        ".txt", ".text", ".md", ".markdown", ".json"
    };

    /// <summary>
    /// Image subset of OpenableExtensions. A match routes to the image document; the remaining
    /// openable extensions (.txt, .text, .md, .markdown, .json) go to the text, Markdown or JSON
    /// documents.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".ico", ".svg"
    };

    private readonly AppDataStore _store;
    private readonly Serilog.Core.LoggingLevelSwitch _levelSwitch;
    private readonly ApplicationLogBuffer _logBuffer;
    private readonly BackgroundTaskQueue _taskQueue;
    private readonly AiTaskQueueService _aiTaskQueue;
    private readonly JavaScriptDocumentStore _javaScriptStore;
    private readonly IDocumentFactory _documentFactory;
    private readonly WindowLayoutService _layout;
    private readonly TransformationCatalogStore _transformationStore;
    private readonly TransformationCatalogCompletionService _catalogCompletionService;
    private readonly AiProviderVaultService _aiVault;
    private readonly IAiProviderRouter _aiRouter;
    private readonly ImageTransformationRunner _transformationRunner;
    /// <summary>
    /// Spring makes the label take the status strip's free width. Warnings, settings confirmations
    /// and failure messages from across the form are all written here.
    /// </summary>
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    /// <summary>
    /// Live settings object. ApplySettings replaces it wholesale, while the browser-folder and
    /// transformation-option savers change it in place. Persisted values are always snapshot
    /// copies, so a save already queued cannot see later changes.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// False when startup passed a non-blank warning. While false, saves only update memory and log
    /// a warning, so the settings file on disk is left as it was. ApplySettings turns it on.
    /// </summary>
    private bool _settingsWritable;
    /// <summary>
    /// Holds only the most recently started settings save. Shutdown awaits it before closing
    /// documents. It starts completed, so an exit with no save in flight does not wait.
    /// </summary>
    private Task _pendingSettingsSave = Task.CompletedTask;
    /// <summary>
    /// Set once an exit is in progress, so further close requests re-ask the children instead of
    /// starting a second shutdown.
    /// </summary>
    private bool _closingDocuments;
    /// <summary>
    /// Set only after every child document has gone; it lets the final Close pass through
    /// FormClosing.
    /// </summary>
    private bool _allowApplicationClose;

    public MainForm(AppDataStore store, AppSettings settings, Serilog.Core.LoggingLevelSwitch levelSwitch,
        ApplicationLogBuffer logBuffer, BackgroundTaskQueue taskQueue,
        AiTaskQueueService aiTaskQueue, JavaScriptDocumentStore javaScriptStore,
        IDocumentFactory documentFactory, WindowLayoutService layout,
        TransformationCatalogStore transformationStore,
        TransformationCatalogCompletionService catalogCompletionService,
        AiProviderVaultService aiVault, IAiProviderRouter aiRouter,
        ImageTransformationRunner transformationRunner, string? startupWarning)
    {
        // Every dependency is required; a null argument throws before any UI is built.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _levelSwitch = levelSwitch ?? throw new ArgumentNullException(nameof(levelSwitch));
        _logBuffer = logBuffer ?? throw new ArgumentNullException(nameof(logBuffer));
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
        _aiTaskQueue = aiTaskQueue ?? throw new ArgumentNullException(nameof(aiTaskQueue));
        _javaScriptStore = javaScriptStore ?? throw new ArgumentNullException(nameof(javaScriptStore));
        _documentFactory = documentFactory ?? throw new ArgumentNullException(nameof(documentFactory));
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _transformationStore = transformationStore ?? throw new ArgumentNullException(nameof(transformationStore));
        _catalogCompletionService = catalogCompletionService ?? throw new ArgumentNullException(nameof(catalogCompletionService));
        _aiVault = aiVault ?? throw new ArgumentNullException(nameof(aiVault));
        _aiRouter = aiRouter ?? throw new ArgumentNullException(nameof(aiRouter));
        _transformationRunner = transformationRunner ?? throw new ArgumentNullException(nameof(transformationRunner));
        // A non-blank startup warning disables settings writes; the same warning is then shown in
        // the status bar.
        _settingsWritable = string.IsNullOrWhiteSpace(startupWarning);

        Text = "ImageSystem";
        // ExtractAssociatedIcon can return null, so the generic application icon is the fallback.
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? System.Drawing.SystemIcons.Application;
        // Has to be set before any document is given this form as MdiParent.
        IsMdiContainer = true;
        MinimumSize = new System.Drawing.Size(900, 600);

        // Assigning MainMenuStrip, not just adding the control, marks this strip as the form's
        // main menu, which WinForms uses when merging MDI child menus.
        MainMenuStrip = CreateMenu();
        Controls.Add(MainMenuStrip);
        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);
        Controls.Add(statusStrip);

        _layout.RestoreAndTrack(this, nameof(MainForm), FormWindowState.Maximized);
        if (!string.IsNullOrWhiteSpace(startupWarning))
            _status.Text = startupWarning;
        // The first browser opens only after the form is shown, and it goes through the task queue
        // like a menu command. A remembered folder that no longer exists becomes null, so
        // OpenBrowser applies its own fallback chain.
        Shown += (_, _) =>
        {
            Serilog.Log.Information("ImageSystem application session started; log file {LogFile}", AppRuntime.LogFilePath);
            QueueUiTask("Open file browser", "Open the initial file browser document.", () =>
            {
                string? initialFolder = _settings.LastBrowserFolder;
                OpenBrowser(initialFolder is { Length: > 0 } && Directory.Exists(initialFolder)
                    ? initialFolder : null);
            });
        };
        // Close requests are cancelled until CloseDocumentsBeforeExitAsync sets
        // _allowApplicationClose. The first request starts the asynchronous shutdown; later
        // requests during it only take the branch below.
        FormClosing += (_, e) =>
        {
            if (_allowApplicationClose)
                return;

            e.Cancel = true;
            if (_closingDocuments)
            {
                // A document that refused to close is asked again; the pending exit completes once all are gone.
                foreach (Form child in MdiChildren)
                    child.Close();
                return;
            }

            // Set before the asynchronous work starts, so a second close request cannot launch
            // another shutdown loop.
            _closingDocuments = true;
            Serilog.Log.Information("ImageSystem application shutdown requested; waiting for documents to save and close");
            _status.Text = "Saving and closing open documents...";
            // Fire-and-forget: the handler has to return at once with Cancel set. The async method
            // handles its own failures and calls Close again when it is done.
            _ = CloseDocumentsBeforeExitAsync();
        };
    }

    /// <summary>
    /// File, View and Help entries are queued as UI tasks, so they share the queue's failure
    /// logging, reporting and retry. Windows entries and Exit run directly on the click.
    /// </summary>
    private MenuStrip CreateMenu()
    {
        var menu = new MenuStrip();

        var file = new ToolStripMenuItem("File");
        file.DropDownItems.Add("Browse folders...", null, (_, _) => QueueUiTask("Open file browser", "Open a file browser document.", () => OpenBrowser()));
        file.DropDownItems.Add("Settings...", null, (_, _) => QueueUiTask("Open settings", "Open the application settings document.", OpenSettings));
        file.DropDownItems.Add("AI engines...", null, (_, _) => QueueUiTask("Open AI engine settings", "Load and open AI engine configuration.", OpenAiEngines));
        file.DropDownItems.Add("Transformation categories...", null, (_, _) => QueueUiTask("Open transformation categories", "Manage main image-transformation categories.", OpenTransformationCategories));
        file.DropDownItems.Add("Image styles...", null, (_, _) => QueueUiTask("Open image styles", "Manage image generation styles.", OpenImageStyles));
        file.DropDownItems.Add("Clothing styles...", null, (_, _) => QueueUiTask("Open clothing styles", "Manage clothing styles for image transformations.", OpenClothingStyles));
        file.DropDownItems.Add("Clothing qualities...", null, (_, _) => QueueUiTask("Open clothing qualities", "Manage clothing qualities for image transformations.", OpenClothingQualities));
        file.DropDownItems.Add("JavaScript...", null, (_, _) => QueueUiTask("Open JavaScript document", "Open the local JavaScript editor.", OpenJavaScript));
        file.DropDownItems.Add("Tasks...", null, (_, _) => QueueUiTask("Open Tasks document", "Open the application Tasks document.", OpenTasksDocument));
        file.DropDownItems.Add(new ToolStripSeparator());
        // Exit calls Close, so it goes through the deferred shutdown in FormClosing, the same as
        // the window's close box.
        file.DropDownItems.Add("Exit", null, (_, _) => Close());

        var view = new ToolStripMenuItem("View");
        view.DropDownItems.Add("Application log", null, (_, _) => QueueUiTask("Open application log", "Open the application log document.", OpenLog));

        // The Windows menu holds exactly six fixed items: five commands and a separator.
        // PopulateWindowsMenu relies on that count when it rebuilds the document list under them.
        var windows = new ToolStripMenuItem("Windows");
        windows.DropDownItems.Add("Cascade", null, (_, _) => LayoutMdi(MdiLayout.Cascade));
        windows.DropDownItems.Add("Tile horizontally", null, (_, _) => LayoutMdi(MdiLayout.TileHorizontal));
        windows.DropDownItems.Add("Tile vertically", null, (_, _) => LayoutMdi(MdiLayout.TileVertical));
        windows.DropDownItems.Add("Arrange icons", null, (_, _) => LayoutMdi(MdiLayout.ArrangeIcons));
        windows.DropDownItems.Add("Close all documents", null, (_, _) => CloseAllDocuments());
        windows.DropDownItems.Add(new ToolStripSeparator());
        windows.DropDownOpening += (_, _) => PopulateWindowsMenu(windows);

        var help = new ToolStripMenuItem("Help");
        help.DropDownItems.Add("User manual", null, (_, _) => QueueUiTask("Open user manual", "Open the Markdown user manual as an MDI document.", OpenHelp));

        menu.Items.AddRange([file, view, windows, help]);
        return menu;
    }

    /// <summary>
    /// Folder order: the argument if non-empty; otherwise the remembered folder if it exists;
    /// otherwise My Pictures. If the result is blank or missing, the user profile is used. For
    /// example, a non-empty argument naming a deleted folder goes straight to the profile, not to
    /// My Pictures. A null argument with a deleted remembered folder yields My Pictures.
    /// </summary>
    private void OpenBrowser(string? initialFolder = null)
    {
        string folder = string.IsNullOrEmpty(initialFolder)
            ? (_settings.LastBrowserFolder is { Length: > 0 } savedFolder && Directory.Exists(savedFolder)
                ? savedFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures))
            : initialFolder;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The browser gets callbacks rather than references to other forms. File and folder opens
        // are queued as UI tasks, silent warnings go straight to the status bar, each folder
        // change goes to SaveBrowserFolder, and image transformation opens directly by path.
        var child = _documentFactory.Create<FolderBrowserDocument>(new FolderBrowserDocumentOptions
        {
            OpenFile = path => QueueUiTask("Open file", $"Open supported document {Path.GetFileName(path)}.", () => OpenFile(path)),
            OpenFolder = path => QueueUiTask("Open folder browser", $"Browse folder {path}.", () => OpenBrowser(path)),
            ExceptionReporter = (exception, action) => ReportException(exception, action),
            SilentWarningReporter = message => _status.Text = message,
            InitialFolder = folder,
            FolderSelectionChanged = SaveBrowserFolder,
            IsOpenableFile = IsOpenableFile,
            TransformImage = OpenImageTransformation
        });
        child.MdiParent = this;
        DocumentManuals.Append(child, "FileBrowser");
        // Every browser uses the same layout key and shared size key, unlike the per-file keys
        // OpenFile builds.
        _layout.RestoreAndTrack(child, nameof(FolderBrowserDocument), sharedSizeKey: nameof(FolderBrowserDocument));
        child.Show();
        child.Activate();
        Serilog.Log.Information("Opened file browser at {FolderPath}", folder);
    }

    /// <summary>
    /// Called by the browser when its folder changes. The in-memory value is updated even while
    /// writes are disabled, so the next browser opened in this session still starts there.
    /// </summary>
    private void SaveBrowserFolder(string folder)
    {
        _settings.LastBrowserFolder = folder;
        if (!_settingsWritable)
        {
            Serilog.Log.Warning("Did not persist browser location because application settings failed to load; the original file was preserved");
            return;
        }

        // The snapshot copies every settings property, with the new folder, so the queued write
        // cannot see later edits to _settings. It matches CopySettings field for field. A new
        // settings property has to be added here, in CopySettings, in OpenSettings and in
        // ApplySettings.
        var snapshot = new AppSettings
        {
            OutputFolder = _settings.OutputFolder,
            LogLevel = _settings.LogLevel,
            LastBrowserFolder = folder,
            LongRunningTaskPromptSeconds = _settings.LongRunningTaskPromptSeconds,
            LastImageStyleId = _settings.LastImageStyleId,
            LastClothingStyleId = _settings.LastClothingStyleId,
            LastClothingQualityId = _settings.LastClothingQualityId,
            LastRippedClothes = _settings.LastRippedClothes,
            LastBarefoot = _settings.LastBarefoot
        };
        // Replaces the pending-save handle, so only this newest save is awaited at shutdown.
        _pendingSettingsSave = PersistSettingsSnapshotAsync(snapshot, $"Persist the selected browser folder {folder}.", "Save browser location");
    }

    /// <summary>
    /// Runs the blocking SaveSettings inside a queued task in the "Settings" category and awaits
    /// it. Cancellation is logged as a warning. Other errors are logged and shown through
    /// ReportException unless the form is being disposed. This lets the shutdown wait on
    /// _pendingSettingsSave continue after a failed write.
    /// </summary>
    private async Task PersistSettingsSnapshotAsync(AppSettings snapshot, string purpose, string taskName)
    {
        try
        {
            await _taskQueue.EnqueueAsync(taskName, purpose, _ =>
            {
                _store.SaveSettings(snapshot);
                return Task.CompletedTask;
            }, "Settings");
        }
        catch (OperationCanceledException)
        {
            Serilog.Log.Warning("Settings persistence task {TaskName} was cancelled", taskName);
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Unable to persist settings for task {TaskName}", taskName);
            if (!IsDisposed && !Disposing)
                ReportException(exception, taskName);
        }
    }

    /// <summary>
    /// Callback for documents that produced an image file. The open is queued like other UI tasks,
    /// so it runs on the UI thread.
    /// </summary>
    private void OpenGeneratedImage(string path)
    {
        QueueUiTask("Open generated image", $"Open generated image {Path.GetFileName(path)}.", () => OpenFile(path));
    }

    /// <summary>
    /// Rebuilds the remembered transformation choices from the current catalog. Each choice falls
    /// back from the remembered id, to a preferred item, to the first item. The preferred image
    /// style is the one flagged default; the preferred clothing style is named Casual and the
    /// preferred quality Practical, both matched ignoring case. If any list is empty the result is
    /// null rather than partial options. Example: a deleted remembered clothing style, with Formal
    /// and casual in the catalog, resolves to casual.
    /// </summary>
    private ImageTransformationOptions? GetLastTransformationOptions()
    {
        var styles = _transformationStore.GetStyles().ToArray();
        var clothingStyles = _transformationStore.GetClothingStyles().ToArray();
        var qualities = _transformationStore.GetClothingQualities().ToArray();
        var imageStyle = styles.FirstOrDefault(item => item.Id == _settings.LastImageStyleId)
            ?? styles.FirstOrDefault(item => item.IsDefault) ?? styles.FirstOrDefault();
        var clothingStyle = clothingStyles.FirstOrDefault(item => item.Id == _settings.LastClothingStyleId)
            ?? clothingStyles.FirstOrDefault(item => item.Name.Equals("Casual", StringComparison.OrdinalIgnoreCase))
            ?? clothingStyles.FirstOrDefault();
        var quality = qualities.FirstOrDefault(item => item.Id == _settings.LastClothingQualityId)
            ?? qualities.FirstOrDefault(item => item.Name.Equals("Practical", StringComparison.OrdinalIgnoreCase))
            ?? qualities.FirstOrDefault();
        return imageStyle is null || clothingStyle is null || quality is null ? null
            : new ImageTransformationOptions(imageStyle, clothingStyle, quality,
                _settings.LastRippedClothes, _settings.LastBarefoot);
    }

    /// <summary>
    /// Copies the options into _settings first, so the next image document gets them from
    /// GetLastTransformationOptions even when writing is disabled. Only then is a snapshot queued
    /// for saving.
    /// </summary>
    private void SaveLastTransformationOptions(ImageTransformationOptions options)
    {
        _settings.LastImageStyleId = options.ImageStyle.Id;
        _settings.LastClothingStyleId = options.ClothingStyle.Id;
        _settings.LastClothingQualityId = options.ClothingQuality.Id;
        _settings.LastRippedClothes = options.RippedClothes;
        _settings.LastBarefoot = options.Barefoot;
        if (!_settingsWritable)
        {
            Serilog.Log.Warning("Did not persist transformation options because application settings failed to load; the original file was preserved");
            return;
        }

        var snapshot = CopySettings(_settings);
        _pendingSettingsSave = PersistSettingsSnapshotAsync(snapshot, "Save the most recently used image transformation options.", "Save transformation options");
    }

    /// <summary>
    /// Field-by-field copy. The queued save owns the copy, so later edits to _settings do not
    /// change what gets written.
    /// </summary>
    private static AppSettings CopySettings(AppSettings settings) => new()
    {
        OutputFolder = settings.OutputFolder,
        LogLevel = settings.LogLevel,
        LastBrowserFolder = settings.LastBrowserFolder,
        LongRunningTaskPromptSeconds = settings.LongRunningTaskPromptSeconds,
        LastImageStyleId = settings.LastImageStyleId,
        LastClothingStyleId = settings.LastClothingStyleId,
        LastClothingQualityId = settings.LastClothingQualityId,
        LastRippedClothes = settings.LastRippedClothes,
        LastBarefoot = settings.LastBarefoot
    };

    private void OpenFile(string path)
    {
        // Normalising to a full path means the extension check, the layout key and the log entry
        // all use the same absolute form; "..\a.json" becomes an absolute path resolved against
        // the current directory.
        string filePath = Path.GetFullPath(path);
        // Generated-image opens and other callers reach here too. An unsupported extension only
        // changes the status bar and logs a warning.
        if (!IsOpenableFile(filePath))
        {
            _status.Text = $"This file type is not supported: {Path.GetExtension(filePath)}";
            Serilog.Log.Warning("Blocked attempt to open unsupported file type {FilePath}", filePath);
            return;
        }

        string extension = Path.GetExtension(filePath);
        Form child;
        string kind;
        string manualKind;
        // Routing: image extensions first, then .json, then .md or .markdown ignoring case;
        // whatever else is openable (.txt, .text) opens as plain text. The casts give each lambda
        // and method group a concrete delegate type before it is passed to the factory.
        if (IsImageExtension(extension))
        {
            // Image documents get the most wiring. The output folder is read through a Func when
            // it is needed, so later settings changes apply. Generated images and transformations
            // open through this form, and the last options are passed in together with the saver
            // that updates them.
            child = _documentFactory.Create<ImageDocumentForm>(filePath, _taskQueue,
                (Action<Exception, string>)((exception, action) => ReportException(exception, action)), _transformationStore,
                _transformationRunner, (Func<string>)(() => _settings.OutputFolder), (Action<string>)OpenGeneratedImage, (Action<ImageTransformationDocumentRequest>)OpenImageTransformation,
                (Action<Exception, string, Func<Task>?>)((exception, action, retry) => ReportException(exception, action, retry)),
                GetLastTransformationOptions(), (Action<ImageTransformationOptions>)SaveLastTransformationOptions);
            kind = "Image";
            manualKind = "ImageViewer";
        }
        else if (extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            child = _documentFactory.Create<JsonDocumentForm>(filePath, _taskQueue,
                (Action<Exception, string>)((exception, action) => ReportException(exception, action)), _layout);
            kind = "JSON";
            manualKind = "JsonViewer";
        }
        else if (extension.Equals(".md", StringComparison.OrdinalIgnoreCase) || extension.Equals(".markdown", StringComparison.OrdinalIgnoreCase))
        {
            child = _documentFactory.Create<MarkdownDocumentForm>(filePath, _taskQueue,
                (Action<Exception, string>)((exception, action) => ReportException(exception, action)));
            kind = "Markdown";
            manualKind = "MarkdownViewer";
        }
        else
        {
            child = _documentFactory.Create<TextDocumentForm>(filePath, _taskQueue,
                (Action<Exception, string>)((exception, action) => ReportException(exception, action)), false);
            kind = "Text";
            manualKind = "TextViewer";
        }
        child.MdiParent = this;
        DocumentManuals.Append(child, manualKind);
        // The layout key combines kind and full path, giving each file its own key, and the kind
        // serves as the shared size key for documents of that type.
        _layout.RestoreAndTrack(child, $"{kind}:{filePath}", FormWindowState.Normal, kind);
        child.Show();
        child.Activate();
        Serilog.Log.Information("Opened {DocumentKind} document for {FilePath}", kind, filePath);
    }

    /// <summary>
    /// Only the extension is checked. A path without one yields an empty string and is rejected.
    /// </summary>
    private static bool IsOpenableFile(string path)
        => OpenableExtensions.Contains(Path.GetExtension(path));

    private static bool IsImageExtension(string extension)
        => ImageExtensions.Contains(extension);

    /// <summary>
    /// The settings document gets a copy, so its edits do not touch the live settings until it
    /// calls ApplySettings.
    /// </summary>
    private void OpenSettings()
    {
        var child = _documentFactory.Create<SettingsDocumentForm>(_store, _taskQueue, _aiVault, new AppSettings
        {
            OutputFolder = _settings.OutputFolder,
            LogLevel = _settings.LogLevel,
            LastBrowserFolder = _settings.LastBrowserFolder,
            LongRunningTaskPromptSeconds = _settings.LongRunningTaskPromptSeconds,
            LastImageStyleId = _settings.LastImageStyleId,
            LastClothingStyleId = _settings.LastClothingStyleId,
            LastClothingQualityId = _settings.LastClothingQualityId,
            LastRippedClothes = _settings.LastRippedClothes,
            LastBarefoot = _settings.LastBarefoot
        }, (Action<AppSettings>)ApplySettings);
        child.MdiParent = this;
        DocumentManuals.Append(child, "Settings");
        _layout.RestoreAndTrack(child, nameof(SettingsDocumentForm), sharedSizeKey: nameof(SettingsDocumentForm));
        child.Show();
        child.Activate();
        Serilog.Log.Information("Opened application settings document");
    }

    /// <summary>
    /// Keeps the in-memory browser folder, because the browser may have moved since the settings
    /// document copied it. Example: the settings document opens at folder A, the browser then moves
    /// to B, and the settings are saved with A. The folders differ, so a snapshot with B is
    /// persisted. Writes are enabled from here on. Enum.Parse ignores case, so "warning" sets
    /// Warning; a name that is not a level throws after _settings was already replaced.
    /// </summary>
    private void ApplySettings(AppSettings settings)
    {
        string retainedBrowserFolder = _settings.LastBrowserFolder;
        bool browserFolderChanged = !string.Equals(settings.LastBrowserFolder, retainedBrowserFolder, StringComparison.OrdinalIgnoreCase);
        settings.LastBrowserFolder = retainedBrowserFolder;
        _settings = settings;
        _settingsWritable = true;
        if (browserFolderChanged)
        {
            var snapshot = new AppSettings
            {
                OutputFolder = settings.OutputFolder,
                LogLevel = settings.LogLevel,
                LastBrowserFolder = retainedBrowserFolder,
                LongRunningTaskPromptSeconds = settings.LongRunningTaskPromptSeconds,
                LastImageStyleId = settings.LastImageStyleId,
                LastClothingStyleId = settings.LastClothingStyleId,
                LastClothingQualityId = settings.LastClothingQualityId,
                LastRippedClothes = settings.LastRippedClothes,
                LastBarefoot = settings.LastBarefoot
            };
            _pendingSettingsSave = PersistSettingsSnapshotAsync(snapshot, "Save application settings without overwriting the current browser location.", "Preserve browser location");
        }
        _levelSwitch.MinimumLevel = System.Enum.Parse<Serilog.Events.LogEventLevel>(settings.LogLevel, true);
        _status.Text = $"Settings saved. Minimum log level: {settings.LogLevel}. Output: {settings.OutputFolder}";
        Serilog.Log.Information("Applied application settings; minimum log level {MinimumLevel}", settings.LogLevel);
    }

    /// <summary>
    /// The vault document is loaded synchronously here, on the UI thread, before the form is
    /// created.
    /// </summary>
    private void OpenAiEngines()
    {
        var document = _aiVault.LoadDocument();
        var child = _documentFactory.Create<AiEnginesDocumentForm>(_taskQueue, _aiVault, document);
        child.MdiParent = this;
        DocumentManuals.Append(child, "AiEngines");
        _layout.RestoreAndTrack(child, nameof(AiEnginesDocumentForm), sharedSizeKey: nameof(AiEnginesDocumentForm));
        child.Show();
        child.Activate();
        Serilog.Log.Information("Opened AI engine management document with {ProviderCount} providers", document.Providers.Count);
    }

    private void OpenJavaScript()
    {
        // Single instance: an open JavaScript editor is activated instead of creating a second
        // one.
        var existing = MdiChildren.OfType<JavaScriptDocumentForm>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        var child = _documentFactory.Create<JavaScriptDocumentForm>(_javaScriptStore, _taskQueue);
        child.MdiParent = this;
        _layout.RestoreAndTrack(child, nameof(JavaScriptDocumentForm), sharedSizeKey: nameof(JavaScriptDocumentForm));
        child.Show();
        child.Activate();
        Serilog.Log.Information("Opened JavaScript document editor");
    }

    /// <summary>
    /// Single instance as well. The Tasks document watches both the general queue and the AI queue.
    /// It reads the long-running prompt threshold through a Func, so a changed setting applies
    /// without reopening it.
    /// </summary>
    private void OpenTasksDocument()
    {
        var existing = MdiChildren.OfType<TasksDocumentForm>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }

        var child = _documentFactory.Create<TasksDocumentForm>(new IBackgroundTaskSource[] { _taskQueue, _aiTaskQueue }, _layout, _documentFactory,
            (Func<int>)(() => _settings.LongRunningTaskPromptSeconds));
        child.MdiParent = this;
        DocumentManuals.Append(child, "Tasks");
        _layout.RestoreAndTrack(child, nameof(TasksDocumentForm), sharedSizeKey: nameof(TasksDocumentForm));
        child.Show();
        child.Activate();
        Serilog.Log.Information("Opened application Tasks document");
    }

    /// <summary>
    /// Catalog documents open a new instance on each call, and the Guid keeps each instance's
    /// layout key distinct. Each level passes on the callback that opens the next level down, plus
    /// the AI prompt opener.
    /// </summary>
    private void OpenTransformationCategories()
    {
        var child = _documentFactory.Create<TransformationCategoriesDocumentForm>(_transformationStore, _catalogCompletionService,
            (Action<TransformationCategory>)OpenTransformationCategory, (OpenAiPromptDocument)OpenAiPrompt);
        ShowMdiDocument(child, $"TransformationCategories:{Guid.NewGuid():N}", nameof(TransformationCategoriesDocumentForm));
    }

    private void OpenTransformationCategory(TransformationCategory category)
    {
        var child = _documentFactory.Create<TransformationCategoryDocumentForm>(_transformationStore, _catalogCompletionService,
            new TransformationCategoryDocumentRequest(category),
            (Action<Guid?, TransformationChildCategory>)OpenTransformationChildCategory,
            (OpenAiPromptDocument)OpenAiPrompt);
        // A null category, used for a new one, gets a fresh Guid for its key.
        ShowMdiDocument(child, $"TransformationCategory:{category?.Id.ToString() ?? Guid.NewGuid().ToString("N")}",
            nameof(TransformationCategoryDocumentForm));
    }

    /// <summary>
    /// The parent id comes from the caller's category id, or else from the child's CategoryId; with
    /// neither, InvalidOperationException asks the user to save the main category first. The parent
    /// is re-read from the store, so a category deleted meanwhile raises KeyNotFoundException. The
    /// prompt callback closes over this parent.
    /// </summary>
    private void OpenTransformationChildCategory(Guid? categoryId, TransformationChildCategory child)
    {
        Guid parentId = categoryId ?? child?.CategoryId
            ?? throw new InvalidOperationException("Save the main category before adding child categories.");
        var parent = _transformationStore.GetCategories().FirstOrDefault(item => item.Id == parentId)
            ?? throw new KeyNotFoundException("The main category for this child no longer exists.");
        var document = _documentFactory.Create<TransformationChildCategoryDocumentForm>(_transformationStore, _catalogCompletionService,
            parent, new TransformationChildCategoryDocumentRequest(child),
            (Action<Guid?, ImageTransformationPrompt>)((childId, prompt) => OpenTransformationPrompt(parent, childId, prompt)),
            (OpenAiPromptDocument)OpenAiPrompt);
        ShowMdiDocument(document, $"TransformationChildCategory:{child?.Id.ToString() ?? Guid.NewGuid().ToString("N")}",
            nameof(TransformationChildCategoryDocumentForm));
    }

    /// <summary>
    /// Same resolution one level down: the child id comes from the caller or from the prompt's
    /// ChildCategoryId, and is looked up among that category's children in the store.
    /// </summary>
    private void OpenTransformationPrompt(TransformationCategory category, Guid? childId, ImageTransformationPrompt prompt)
    {
        Guid parentId = childId ?? prompt?.ChildCategoryId
            ?? throw new InvalidOperationException("Save the child category before adding transformation prompts.");
        var child = _transformationStore.GetChildren(category.Id).FirstOrDefault(item => item.Id == parentId)
            ?? throw new KeyNotFoundException("The child category for this transformation no longer exists.");
        var document = _documentFactory.Create<TransformationPromptDocumentForm>(_transformationStore, child,
            new TransformationPromptDocumentRequest(prompt), (OpenAiPromptDocument)OpenAiPrompt);
        ShowMdiDocument(document, $"TransformationPrompt:{prompt?.Id.ToString() ?? Guid.NewGuid().ToString("N")}",
            nameof(TransformationPromptDocumentForm));
    }

    /// <summary>
    /// applyResult is the caller's hook for taking the AI text back; this form only forwards it
    /// inside the request.
    /// </summary>
    private void OpenAiPrompt(string prompt, string systemInstructions, byte[]? referenceImageBytes, Action<string> applyResult)
    {
        var document = _documentFactory.Create<AiTextPromptDocumentForm>(_aiRouter, _aiVault, _aiTaskQueue,
            new AiTextPromptDocumentRequest(prompt, systemInstructions, referenceImageBytes, applyResult));
        ShowMdiDocument(document, $"AiPrompt:{Guid.NewGuid():N}", nameof(AiTextPromptDocumentForm));
    }

    private void OpenImageStyles()
    {
        var document = _documentFactory.Create<ImageStylesDocumentForm>(_transformationStore, _catalogCompletionService);
        ShowMdiDocument(document, $"ImageStyles:{Guid.NewGuid():N}", nameof(ImageStylesDocumentForm));
    }

    private void OpenClothingStyles()
    {
        // Declared before creation so the item callback can capture the variable. The
        // null-forgiving use relies on the callback not running before Create returns.
        ClothingStylesDocumentForm? document = null;
        document = _documentFactory.Create<ClothingStylesDocumentForm>(_transformationStore, _taskQueue,
            (Action<Guid?>)(id => OpenClothingStyleItem(document!, id)));
        ShowMdiDocument(document, $"ClothingStyles:{Guid.NewGuid():N}", nameof(ClothingStylesDocumentForm));
    }

    private void OpenClothingQualities()
    {
        ClothingQualitiesDocumentForm? document = null;
        document = _documentFactory.Create<ClothingQualitiesDocumentForm>(_transformationStore, _taskQueue,
            (Action<Guid?>)(id => OpenClothingQualityItem(document!, id)));
        ShowMdiDocument(document, $"ClothingQualities:{Guid.NewGuid():N}", nameof(ClothingQualitiesDocumentForm));
    }

    /// <summary>
    /// A null id opens an empty item document for a new style; a non-null id that no longer matches
    /// a stored style throws. Saves and deletions are relayed to the list document that opened it,
    /// and skipped once that list is disposed.
    /// </summary>
    private void OpenClothingStyleItem(ClothingStylesDocumentForm document, Guid? id)
    {
        var item = id is null
            ? null
            : _transformationStore.GetClothingStyles().FirstOrDefault(candidate => candidate.Id == id.Value);
        if (id is not null && item is null)
            throw new KeyNotFoundException("The selected clothing style no longer exists.");
        var child = _documentFactory.Create<ClothingStyleItemDocumentForm>(_transformationStore, _taskQueue,
            _catalogCompletionService,
            new ClothingStyleDocumentRequest(item), (Action<Guid?>)(selectedId =>
            {
                if (document is not null && !document.IsDisposed)
                    document.RefreshAfterItemSave(selectedId);
            }),
            (Action<ClothingStyle>)(deleted =>
            {
                if (document is not null && !document.IsDisposed)
                    document.RecordItemDeletion(deleted);
            }));
        ShowMdiDocument(child, $"ClothingStyle:{item?.Id.ToString() ?? Guid.NewGuid().ToString("N")}",
            nameof(ClothingStyleItemDocumentForm));
    }

    /// <summary>
    /// Same pattern as OpenClothingStyleItem, applied to clothing qualities.
    /// </summary>
    private void OpenClothingQualityItem(ClothingQualitiesDocumentForm document, Guid? id)
    {
        var item = id is null
            ? null
            : _transformationStore.GetClothingQualities().FirstOrDefault(candidate => candidate.Id == id.Value);
        if (id is not null && item is null)
            throw new KeyNotFoundException("The selected clothing quality no longer exists.");
        var child = _documentFactory.Create<ClothingQualityItemDocumentForm>(_transformationStore, _taskQueue,
            _catalogCompletionService,
            new ClothingQualityDocumentRequest(item), (Action<Guid?>)(selectedId =>
            {
                if (document is not null && !document.IsDisposed)
                    document.RefreshAfterItemSave(selectedId);
            }),
            (Action<ClothingQuality>)(deleted =>
            {
                if (document is not null && !document.IsDisposed)
                    document.RecordItemDeletion(deleted);
            }));
        ShowMdiDocument(child, $"ClothingQuality:{item?.Id.ToString() ?? Guid.NewGuid().ToString("N")}",
            nameof(ClothingQualityItemDocumentForm));
    }

    /// <summary>
    /// The file is not read here. The request carries a reader that loads the bytes when the
    /// transformation document calls it, and passes that document's cancellation token through.
    /// </summary>
    private void OpenImageTransformation(string imagePath)
    {
        string fullPath = Path.GetFullPath(imagePath);
        OpenImageTransformation(new ImageTransformationDocumentRequest(
            Path.GetFileName(fullPath), Path.GetExtension(fullPath),
            token => File.ReadAllBytesAsync(fullPath, token)));
    }

    /// <summary>
    /// This overload is also handed to the new document, so it can open further transformation
    /// documents itself.
    /// </summary>
    private void OpenImageTransformation(ImageTransformationDocumentRequest request)
    {
        var child = _documentFactory.Create<ImageTransformationDocumentForm>(request,
            (Func<string>)(() => _settings.OutputFolder), _transformationStore, _transformationRunner,
            (Action<Exception, string, Func<Task>?>)((exception, action, retry) => ReportException(exception, action, retry)),
            (Action<ImageTransformationDocumentRequest>)OpenImageTransformation, (OpenAiPromptDocument)OpenAiPrompt,
            (Action<string>)OpenGeneratedImage);
        ShowMdiDocument(child, $"{nameof(ImageTransformationDocumentForm)}:{Guid.NewGuid():N}",
            nameof(ImageTransformationDocumentForm));
    }

    private void OpenHelp()
    {
        var child = _documentFactory.Create<ApplicationHelpDocumentForm>();
        ShowMdiDocument(child, $"ApplicationHelp:{Guid.NewGuid():N}", nameof(ApplicationHelpDocumentForm));
    }

    /// <summary>
    /// Shared steps for documents opened without a manual section. MdiParent is set before Show so
    /// the form opens inside this window.
    /// </summary>
    private void ShowMdiDocument(Form document, string layoutKey, string sharedSizeKey)
    {
        document.MdiParent = this;
        _layout.RestoreAndTrack(document, layoutKey, sharedSizeKey: sharedSizeKey);
        document.Show();
        document.Activate();
    }

    /// <summary>
    /// Waits for the newest settings save, then closes children in rounds. Each round snapshots
    /// MdiChildren, hooks FormClosed, asks every child to close, and waits until each snapshotted
    /// child is disposed or no longer parented here. A child that cancels keeps the round waiting
    /// until a later close request closes it. Children opened during a round are picked up by the
    /// next iteration.
    /// </summary>
    private async Task CloseDocumentsBeforeExitAsync()
    {
        try
        {
            await _pendingSettingsSave;
            while (MdiChildren.Length > 0)
            {
                Form[] children = MdiChildren;
                // Continuations run asynchronously, so the awaiting loop does not resume inside a
                // child's FormClosed handler.
                var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                FormClosedEventHandler childClosed = (_, _) => CompleteWhenChildrenAreGone();
                foreach (Form child in children)
                    child.FormClosed += childClosed;
                try
                {
                    foreach (Form child in children)
                    {
                        if (!child.IsDisposed)
                            child.Close();
                    }

                    // The check also runs once directly after the Close calls, covering a round
                    // where every child closed synchronously and no later event will fire.
                    CompleteWhenChildrenAreGone();
                    await closed.Task;
                }
                finally
                {
                    // Unhooked in finally, so no child keeps this round's handler, even when the
                    // round throws.
                    foreach (Form child in children)
                        child.FormClosed -= childClosed;
                }

                void CompleteWhenChildrenAreGone()
                {
                    if (children.All(child => child.IsDisposed || !ReferenceEquals(child.MdiParent, this)))
                        closed.TrySetResult();
                }
            }

            // Only now does FormClosing let the close through, so this second Close ends the form.
            _allowApplicationClose = true;
            Close();
        }
        catch (Exception exception)
        {
            // Resetting the flag abandons the exit, so the next close request starts the whole
            // sequence again.
            _closingDocuments = false;
            Serilog.Log.Error(exception, "Unable to close ImageSystem after waiting for open documents");
            if (!IsDisposed)
                _status.Text = $"Close canceled because a document could not be saved: {exception.Message}";
        }
    }

    private void CloseAllDocuments()
    {
        // Closes each child once without waiting; a child may cancel its own close.
        foreach (var child in MdiChildren.ToArray()) child.Close();
    }

    /// <summary>
    /// Removes every entry after the six fixed items, then lists the open documents by title,
    /// ignoring case, with the active one checked. Example: after three documents were listed the
    /// menu holds nine items, so three are removed first. With no documents, a single disabled
    /// placeholder entry is shown. Clicking an entry for a window that has since been disposed does
    /// nothing.
    /// </summary>
    private void PopulateWindowsMenu(ToolStripMenuItem windows)
    {
        while (windows.DropDownItems.Count > 6) windows.DropDownItems.RemoveAt(6);
        if (MdiChildren.Length == 0)
        {
            windows.DropDownItems.Add(new ToolStripMenuItem("No open documents") { Enabled = false });
            return;
        }
        foreach (Form child in MdiChildren.OrderBy(item => item.Text, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new ToolStripMenuItem(child.Text) { Checked = ReferenceEquals(ActiveMdiChild, child), CheckOnClick = false };
            item.Click += (_, _) =>
            {
                if (!child.IsDisposed) child.Activate();
            };
            windows.DropDownItems.Add(item);
        }
    }

    private void OpenLog()
    {
        // Single instance viewer over the shared log buffer.
        var existing = MdiChildren.OfType<ApplicationLogDocumentForm>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        var child = _documentFactory.Create<ApplicationLogDocumentForm>(_logBuffer);
        child.MdiParent = this;
        DocumentManuals.Append(child, "Log");
        _layout.RestoreAndTrack(child, nameof(ApplicationLogDocumentForm), sharedSizeKey: nameof(ApplicationLogDocumentForm));
        child.Show();
        child.Activate();
        Serilog.Log.Information("Opened application log document");
    }

    /// <summary>
    /// Turns a UI action into a queued task in the "User interface" category. Cancellation is
    /// checked before marshalling, then the action runs on the UI thread through InvokeAsync with
    /// the task's token.
    /// </summary>
    private void QueueUiTask(string name, string purpose, Action action)
    {
        QueueBackgroundTask(name, purpose, async context =>
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            await this.InvokeAsync(action, context.CancellationToken);
        }, "User interface");
    }

    /// <summary>
    /// Fire-and-forget enqueue. The local async function observes the task, so failures are logged
    /// rather than lost. Cancellation is logged at information level. Other failures are reported
    /// on the UI thread with a retry that re-enqueues the same name, purpose, work and category.
    /// The report is skipped when the window is disposed or has no handle, and an
    /// InvalidOperationException raised while it is disposing is swallowed.
    /// </summary>
    private void QueueBackgroundTask(string name, string purpose,
        Func<BackgroundTaskContext, Task> work, string category)
    {
        _ = QueueBackgroundTaskAsync();

        async Task QueueBackgroundTaskAsync()
        {
            try
            {
                await _taskQueue.EnqueueAsync(name, purpose, work, category);
            }
            catch (OperationCanceledException)
            {
                Serilog.Log.Information("Application task {TaskName} was cancelled", name);
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Application task {TaskName} failed", name);
                if (!IsDisposed && IsHandleCreated)
                {
                    Func<Task> retry = () => _taskQueue.EnqueueAsync(name, purpose, work, category);
                    try
                    {
                        await this.InvokeAsync(() => ReportException(exception, name, retry));
                    }
                    catch (InvalidOperationException) when (IsDisposed || Disposing)
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// Entry point for unhandled exceptions from any thread. A call from another thread is
    /// re-posted to the UI thread when a handle exists, and otherwise only logged as fatal. On the
    /// UI thread it opens the exception document. If that fails, a message box with the full
    /// exception text is the last resort, and a failure of the box is only logged.
    /// </summary>
    internal void HandleUnhandledException(Exception exception)
    {
        if (IsDisposed || Disposing)
        {
            Serilog.Log.Fatal(exception, "An unhandled exception occurred after the application window was disposed");
            return;
        }

        if (InvokeRequired)
        {
            if (IsHandleCreated)
                BeginInvoke(() => HandleUnhandledException(exception));
            else
                Serilog.Log.Fatal(exception, "An unhandled exception occurred before the application window was ready");
            return;
        }

        try
        {
            ReportException(exception, "Unhandled application exception");
        }
        catch (Exception reportException)
        {
            Serilog.Log.Fatal(reportException, "Unable to open the unhandled-exception document");
            try
            {
                MessageBox.Show(exception.ToString(), "ImageSystem - Application exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception dialogException)
            {
                Serilog.Log.Error(dialogException, "Unable to display the application exception dialog");
            }
        }
    }

    /// <summary>
    /// Logs the failure, puts the action and message in the status bar, then opens the shared
    /// exception document. The optional retry is handed on to that document.
    /// </summary>
    private void ReportException(Exception exception, string action, Func<Task>? retry = null)
    {
        Serilog.Log.Error(exception, "Action {Action} failed", action);
        _status.Text = $"{action}: {exception.Message}";
        SharedExceptionDocuments.Show(_documentFactory, this, action, exception, _layout, retry);
    }
}
