/*
 * Browses local drives and network servers in a lazily filled folder tree, shows the selected
 * folder's entries in a grouped, filterable list, previews images, and starts file transfers by
 * drag and drop. Selecting a tree node sets _selectedFolder, which RefreshAsync reads to fill the
 * list. LoadChildrenAsync fills a node only while it still holds a "Loading..." placeholder child.
 * Folder listing, directory enumeration, previews, server discovery and cleanup run through
 * BackgroundTaskQueue, and their results are dropped if the form is disposed or a newer request
 * has started. Host behaviour comes from FolderBrowserDocumentOptions callbacks, and the _lifetime
 * token cancels pending work when the form closes.
 */
using ImageSystem.Document.Common;
using ImageSystem.Document.Image;
using ImageSystem.Document.Shared;
using ImageSystem.Services.TaskProcessing;
using Serilog;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ImageSystem.Document.FileBrowser;

public sealed class FolderBrowserDocument : Form
{
    private readonly IDocumentFactory _documentFactory;
    private readonly WindowLayoutService _windowLayout;
    private readonly BackgroundTaskQueue _taskQueue;
    /// <summary>
    /// Required callback that receives a file path when the user opens a non-folder entry that
    /// passes _isOpenableFile.
    /// </summary>
    private readonly Action<string> _openFile;
    /// <summary>
    /// Optional predicate; when it is null every file counts as openable, because each caller falls
    /// back with "?? true" or "!= false".
    /// </summary>
    private readonly Func<string, bool>? _isOpenableFile;
    /// <summary>
    /// Optional callback; while it is null the Transform button stays disabled whatever is
    /// selected.
    /// </summary>
    private readonly Action<string>? _transformImage;
    private readonly Action<string> _openFolder;
    /// <summary>
    /// Receives an exception and a short action name; when the options supply none, the constructor
    /// substitutes a Serilog error entry.
    /// </summary>
    private readonly Action<Exception, string> _report;
    /// <summary>
    /// Used in this class only when restoring the initial folder fails because the tree cannot
    /// reach it.
    /// </summary>
    private readonly Action<string>? _silentWarningReporter;
    /// <summary>
    /// Optional factories for right-click menus; a returned menu that is already disposed is
    /// ignored and a built-in menu is built instead.
    /// </summary>
    private readonly Func<string, ContextMenuStrip>? _folderMenuFactory;
    private readonly Func<string, ContextMenuStrip>? _fileMenuFactory;
    private readonly Action<string>? _addToFavorites;
    /// <summary>
    /// Supplies the favorites bar: each Key becomes a button caption and each Value is the folder
    /// path that button navigates to.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<KeyValuePair<string, string>>>>? _favoritesProvider;
    /// <summary>
    /// Supplies configured server names without leading backslashes; callers prefix each name with
    /// "\\" before showing it.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>>? _serverProvider;
    private readonly Action? _openFavoritesManager;
    private readonly Action? _openServerSettings;
    /// <summary>
    /// Folder restored once on the first Shown event, and only if it exists at that moment.
    /// </summary>
    private readonly string? _initialFolder;
    /// <summary>
    /// Invoked with the node's path each time a tree node with a path is selected.
    /// </summary>
    private readonly Action<string>? _folderSelectionChanged;
    private readonly Func<CancellationToken, Task<IReadOnlyList<FileCleanupRule>>>? _cleanupRulesProvider;
    /// <summary>
    /// Holds one button per favorite; RefreshFavoritesAsync disposes and rebuilds its contents on
    /// every call.
    /// </summary>
    private readonly FlowLayoutPanel _favoriteItems = new() { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, FlowDirection = FlowDirection.LeftToRight };
    private readonly ComboBox _specialFolders = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    /// <summary>
    /// Editable combo: the typed text is parsed by ConnectToServerAsync, and
    /// ReplaceServerSuggestions swaps its items while keeping the typed text.
    /// </summary>
    private readonly ComboBox _serverAddress = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 190, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems, AccessibleDescription = "Select a discovered server or type a server name, IP address, or \\\\server\\share path." };
    /// <summary>
    /// Every real folder, drive or server node stores its full path as a string Tag; the
    /// "Loading..." and "Unavailable" marker nodes have no Tag, so handlers that match on a string
    /// Tag skip them.
    /// </summary>
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false, ShowNodeToolTips = false };
    /// <summary>
    /// Each list item's Tag is the BrowserFileEntry it was built from, which selection, drag, open
    /// and context-menu handlers read back.
    /// </summary>
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, ShowItemToolTips = false };
    private readonly PictureBox _imagePreview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(32, 32, 32) };
    private readonly Label _previewLabel = new() { Dock = DockStyle.Top, AutoSize = true, Text = "Select an image to preview it.", Padding = new Padding(6) };
    private readonly Button _transformSelectedImage = new() { Text = "Transform selected image", AutoSize = true, Enabled = false };
    /// <summary>
    /// Shared by the tree and the list; it starts with four fixed keys, EnsureIcon adds one key per
    /// lower-case file extension, and it is disposed in FormClosed.
    /// </summary>
    private readonly ImageList _icons = new() { ImageSize = new Size(20, 20), ColorDepth = ColorDepth.Depth32Bit };
    private readonly CheckBox _hidden = new() { Text = "Show hidden", AutoSize = true };
    private readonly CheckBox _system = new() { Text = "Show system", AutoSize = true };
    private readonly ComboBox _typeFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    private readonly ToolStripStatusLabel _status = new("Ready") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Its token is passed to every provider call and queued task; FormClosed cancels it, and the
    /// "when (_lifetime.IsCancellationRequested)" catches then end that work without a message.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Path of the last selected tree node, or null before any selection; refresh, cleanup, list
    /// drops and transfer notifications all work against it.
    /// </summary>
    private string? _selectedFolder;
    /// <summary>
    /// Path of the image whose preview is loading or shown; it lets UpdateImagePreview skip
    /// reloading the same image and lets LoadImagePreviewAsync drop results for an image that is no
    /// longer selected.
    /// </summary>
    private string? _previewedImagePath;
    /// <summary>
    /// Source for the current preview load; whichever of CancelImagePreview or
    /// LoadImagePreviewAsync's finally block runs first clears and disposes it.
    /// </summary>
    private CancellationTokenSource? _previewLoadCancellation;
    /// <summary>
    /// Incremented by each RefreshAsync call, which keeps its own copy; a result whose copy no
    /// longer matches is thrown away, so when refreshes overlap only the newest one fills the list.
    /// </summary>
    private int _refreshId;
    /// <summary>
    /// -1 means no column has been sorted yet, so the first click on any column sorts ascending.
    /// </summary>
    private int _sortColumn = -1;
    private bool _sortAscending = true;

    /// <summary>
    /// Validates the services and the two required callbacks, copies the optional callbacks, builds
    /// the whole layout and wires events; drives, servers, the initial folder and favorites load
    /// later, in the Shown handler.
    /// </summary>
    public FolderBrowserDocument(IDocumentFactory documentFactory, WindowLayoutService layout, BackgroundTaskQueue taskQueue, FolderBrowserDocumentOptions options)
    {
        _documentFactory = documentFactory ?? throw new ArgumentNullException(nameof(documentFactory));
        _windowLayout = layout ?? throw new ArgumentNullException(nameof(layout));
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
        ArgumentNullException.ThrowIfNull(options);
        // OpenFile and OpenFolder are the only required callbacks; the other options may be null
        // and their controls or menu items are disabled or left out.
        _openFile = options.OpenFile ?? throw new ArgumentNullException(nameof(options.OpenFile));
        _isOpenableFile = options.IsOpenableFile;
        _transformImage = options.TransformImage;
        _transformSelectedImage.Click += (_, _) => TransformSelectedImage();
        _openFolder = options.OpenFolder ?? throw new ArgumentNullException(nameof(options.OpenFolder));
        _report = options.ExceptionReporter ?? new Action<Exception, string>((exception, action) => Log.Error(exception, "Action {Action} failed", action));
        _silentWarningReporter = options.SilentWarningReporter;
        _folderMenuFactory = options.FolderMenuFactory;
        _fileMenuFactory = options.FileMenuFactory;
        _addToFavorites = options.AddToFavorites;
        _favoritesProvider = options.FavoritesProvider;
        _serverProvider = options.ServerProvider;
        _openFavoritesManager = options.OpenFavoritesManager;
        _openServerSettings = options.OpenServerSettings;
        _initialFolder = options.InitialFolder;
        _folderSelectionChanged = options.FolderSelectionChanged;
        _cleanupRulesProvider = options.CleanupRulesProvider;
        Text = "Folder Browser";
        Size = new Size(1200, 800);
        MinimumSize = new Size(760, 500);
        // Controls look these keys up with IndexOfKey, so the names must match the strings used by
        // PopulateDrives, GetOrCreateServerNodeAsync, LoadChildrenAsync and EnsureIcon.
        _icons.Images.Add("drive", SystemIcons.WinLogo);
        _icons.Images.Add("network", SystemIcons.Application);
        _icons.Images.Add("folder", SystemIcons.WinLogo);
        _icons.Images.Add("file", SystemIcons.Application);
        _tree.ImageList = _icons;
        _list.SmallImageList = _icons;
        // AfterSelect later sets each selected node's SelectedImageIndex to its own ImageIndex, so
        // drive and server nodes keep their icon when selected.
        _tree.SelectedImageKey = "folder";
        // The outer split puts the tree on the left and the list with its preview on the right;
        // the minimum panel sizes are the bounds SetSplitter clamps to.
        var split = new SplitContainer { Size = new Size(1200, 700), Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Panel1MinSize = 180, Panel2MinSize = 360 };
        var filePreviewSplit = new SplitContainer { Size = new Size(800, 700), Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Panel1MinSize = 220, Panel2MinSize = 180 };
        var previewArea = new Panel { Dock = DockStyle.Fill };
        previewArea.Controls.Add(_imagePreview);
        previewArea.Controls.Add(_previewLabel);
        filePreviewSplit.Panel1.Controls.Add(_list);
        filePreviewSplit.Panel2.Controls.Add(previewArea);
        split.Panel1.Controls.Add(_tree);
        split.Panel2.Controls.Add(filePreviewSplit);
        // Reapplies the 72% ratio on every resize, so the list keeps most of the width; for
        // example a 1000 px client width gives the list about 720 px, minus clamping.
        filePreviewSplit.SizeChanged += (_, _) => SetSplitter(filePreviewSplit, 0.72d);
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6) };
        // The button is disabled when the host supplied no server-settings callback.
        var serverSettingsButton = CreateButton("Server settings...", (_, _) => _openServerSettings?.Invoke()); serverSettingsButton.Enabled = _openServerSettings is not null;
        var cleanGarbageFilesButton = CreateButton("Clean garbage files", async (_, _) => await CleanGarbageFilesAsync());
        cleanGarbageFilesButton.Enabled = _cleanupRulesProvider is not null;
        cleanGarbageFilesButton.AccessibleDescription = "Delete files matching enabled garbage-file rules from the currently selected folder only.";
        // Controls appear in this order and wrap onto extra rows when the window is narrow.
        toolbar.Controls.AddRange(
        [
            _hidden,
            _system,
            new Label { Text = "File type:", AutoSize = true, Margin = new Padding(10, 5, 2, 0) },
            _typeFilter,
            CreateColumnSelector(_list),
            CreateButton("Refresh", async (_, _) => await ReloadTreeAsync()),
            cleanGarbageFilesButton,
            _transformSelectedImage,
            new Label { Text = "Special folders:", AutoSize = true, Margin = new Padding(10, 5, 2, 0) },
            _specialFolders,
            new Label { Text = "Server:", AutoSize = true, Margin = new Padding(10, 5, 2, 0) },
            _serverAddress,
            CreateButton("Find servers", async (_, _) => await DiscoverNetworkServersAsync()),
            CreateButton("Connect", async (_, _) => await ConnectToServerAsync()),
            serverSettingsButton
        ]);
        // Fills the special-folder drop-down before its handler is attached; adding items selects
        // nothing, so no navigation happens until the user picks one.
        PopulateSpecialFolders();
        _specialFolders.SelectedIndexChanged += async (_, _) => await NavigateToSpecialFolderAsync();
        // Enter in the server box connects directly; SuppressKeyPress stops the combo from also
        // handling the key.
        _serverAddress.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await ConnectToServerAsync();
        };
        // The order of these items must match the index switch in SelectedCategory: index 0 is
        // All, 1 Images, up to 5 Other.
        _typeFilter.Items.AddRange(["All types", "Images", "Documents", "Archives", "Code", "Other"]);
        // Set before the SelectedIndexChanged handler is attached further down, so building the
        // form does not start a refresh.
        _typeFilter.SelectedIndex = 0;
        // The fill panel is added first so the label and Manage button, added after it, take their
        // left and right edges before it fills the rest.
        var favoriteBar = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(4, 2, 4, 2) };
        var favoriteLabel = new Label { Text = "Favorites", AutoSize = true, Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(2, 0, 8, 0) };
        var manageButton = CreateButton("Manage...", (_, _) => _openFavoritesManager?.Invoke()); manageButton.Dock = DockStyle.Right; manageButton.Enabled = _openFavoritesManager is not null;
        favoriteBar.Controls.Add(_favoriteItems);
        favoriteBar.Controls.Add(manageButton);
        favoriteBar.Controls.Add(favoriteLabel);
        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);
        // The split is added first so the status strip, toolbar and favorites bar claim their
        // edges before it fills the rest; the toolbar is added after the favorites bar and
        // therefore sits above it.
        var browse = new TabPage("Browse");
        browse.Controls.Add(split);
        browse.Controls.Add(favoriteBar);
        browse.Controls.Add(toolbar);
        browse.Controls.Add(statusStrip);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(browse);
        Controls.Add(tabs);
        // RefreshAsync adds sub-items in this column order, and the sort comparer receives the
        // column index, so any change here must be made in both places.
        _list.Columns.Add("Name", 270); _list.Columns.Add("Type", 95); _list.Columns.Add("Size", 100, HorizontalAlignment.Right); _list.Columns.Add("Modified", 155); _list.Columns.Add("Created", 155); _list.Columns.Add("Attributes", 110); _list.Columns.Add("Path", 240);
        // Overrides the widths just set: Created, Attributes and Path get width 0 and stay hidden
        // until the Columns menu turns them on.
        foreach (ColumnHeader column in _list.Columns) column.Width = column.Text switch { "Name" => 270, "Type" => 95, "Size" => 100, "Modified" => 155, _ => 0 };
        _list.ColumnClick += (_, e) => SortList(e.Column);
        // Loads a node's children lazily as it expands; the expand goes ahead while the load is
        // awaited, so the placeholder shows until the real children replace it.
        _tree.BeforeExpand += async (_, e) => { if (e.Node is { } node) await LoadChildrenAsync(node); };
        // On selection: records the folder, notifies the host, keeps the node's own icon,
        // collapses unrelated branches, expands the node, then refreshes the list; marker nodes
        // without a path are ignored.
        _tree.AfterSelect += async (_, e) =>
        {
            if (e.Node is { Tag: string path } node) { _selectedFolder = path; _folderSelectionChanged?.Invoke(path); node.SelectedImageIndex = node.ImageIndex; CollapseUnrelatedBranches(node); node.Expand(); await RefreshAsync(); }
        };
        // A double-click hands an existing folder to the host's OpenFolder callback rather than
        // only selecting it in this tree.
        _tree.NodeMouseDoubleClick += (_, e) => { if (e.Node is { Tag: string path } && Directory.Exists(path)) _openFolder(path); };
        _list.ItemActivate += (_, _) => OpenSelected();
        _list.ItemSelectionChanged += (_, _) => UpdateImagePreview();
        _list.ItemDrag += (_, e) => BeginFileDrag(e);
        // The list accepts files dragged from elsewhere; ReceiveFiles sends them to the currently
        // selected folder.
        _list.AllowDrop = true; _list.DragEnter += static (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None; _list.DragDrop += (_, e) => ReceiveFiles(e);
        // DragOver recomputes the effect as the pointer moves, because whether a drop is allowed
        // depends on the node under the pointer.
        _tree.AllowDrop = true; _tree.DragEnter += (_, e) => SetTreeDropEffect(e); _tree.DragOver += (_, e) => SetTreeDropEffect(e); _tree.DragDrop += (_, e) => ReceiveFilesOnTree(e);
        _list.MouseUp += OnListMouseUp;
        _tree.MouseUp += OnTreeMouseUp;
        // Hidden and system settings change which child folders exist in the tree, so they rebuild
        // the tree; the type filter affects only the list, so it only refreshes.
        _hidden.CheckedChanged += async (_, _) => await ReloadTreeAsync(); _system.CheckedChanged += async (_, _) => await ReloadTreeAsync(); _typeFilter.SelectedIndexChanged += async (_, _) => await RefreshAsync();
        // Runs after the window has its real size, which the splitter ratios need; selecting the
        // first drive fires AfterSelect and so its first refresh, and the IsDisposed checks stop
        // the sequence if the form closes during an await.
        Shown += async (_, _) =>
        {
            SetInitialSplitter(split); SetSplitter(filePreviewSplit, 0.72d);
            PopulateDrives(); if (_tree.Nodes.Count > 0) _tree.SelectedNode = _tree.Nodes[0];
            await LoadConfiguredServersAsync();
            if (IsDisposed) return;
            // A saved folder that no longer exists is skipped without a message; the
            // DirectoryNotFoundException caught below comes from NavigateToFolderAsync when the
            // folder exists but the tree could not reach it.
            if (!string.IsNullOrWhiteSpace(_initialFolder) && Directory.Exists(_initialFolder))
            {
                try
                {
                    await NavigateToFolderAsync(_initialFolder);
                }
                catch (DirectoryNotFoundException exception)
                {
                    Log.Warning(exception, "The saved Folder Browser location could not be restored: {FolderPath}", _initialFolder);
                    _status.Text = "The last folder could not be restored; it may be unavailable.";
                    _silentWarningReporter?.Invoke(_status.Text);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or Win32Exception)
                {
                    _status.Text = "Could not restore the last folder: " + exception.Message;
                    _report(exception, "Restore last Folder Browser location");
                }
            }
            if (!IsDisposed) await RefreshFavoritesAsync();
        };
        // Keeps the tree at about 30% of the width on resize; for a 1200 px client width that is
        // 360 px, within the clamp bounds.
        split.SizeChanged += (_, _) => SetSplitter(split, 0.30d);
        layout.TrackSplitterDistance(this, split, "FolderBrowserDocument.Folders", 300);
        // The subscription is removed again in FormClosed, together with the rest of the cleanup
        // below.
        FileTransferNotifications.Completed += OnFileTransferCompleted;
        // Cancels the preview and disposes the shown image first, then cancels _lifetime so
        // pending awaits end through their cancellation catches, and only after that disposes the
        // token source and icon list.
        FormClosed += (_, _) => { FileTransferNotifications.Completed -= OnFileTransferCompleted; CancelImagePreview(); _imagePreview.Image?.Dispose(); _lifetime.Cancel(); _lifetime.Dispose(); _icons.Dispose(); };
    }

    /// <summary>
    /// Builds an auto-sized button with the given caption and click handler; async lambdas passed
    /// here run as event handlers.
    /// </summary>
    private static Button CreateButton(string label, EventHandler handler)
    {
        var button = new Button { Text = label, AutoSize = true };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Builds one drop-down entry per existing special folder; enum members that resolve to the
    /// same full path are merged, case-insensitively, into a single entry. For example Desktop and
    /// DesktopDirectory both get the label "Desktop", so when they share a path only one entry
    /// remains, chosen by the position of its label in preferred and then by name.
    /// </summary>
    private void PopulateSpecialFolders()
    {
        string[] preferred = [nameof(Environment.SpecialFolder.UserProfile), nameof(Environment.SpecialFolder.Desktop), nameof(Environment.SpecialFolder.DesktopDirectory), nameof(Environment.SpecialFolder.Personal), nameof(Environment.SpecialFolder.MyDocuments), "Downloads", nameof(Environment.SpecialFolder.MyPictures), nameof(Environment.SpecialFolder.MyMusic), nameof(Environment.SpecialFolder.MyVideos), nameof(Environment.SpecialFolder.Favorites), nameof(Environment.SpecialFolder.CommonDocuments)];
        string[] order = ["User profile", "Desktop", "Documents", "Downloads", "Pictures", "Music", "Videos", "Favorites", "Public documents"];
        // Maps each label in order to its position, ignoring case; entries whose label is missing
        // from order sort after them.
        var orderIndex = order.Select(static (name, index) => (name, index)).ToDictionary(static item => item.name, static item => item.index, StringComparer.OrdinalIgnoreCase);
        var options = Enum.GetNames<Environment.SpecialFolder>()
            .Select(static name => (name, folder: Enum.Parse<Environment.SpecialFolder>(name)))
            .Select(static item => new SpecialFolderOption(GetSpecialFolderLabel(item.name), Environment.GetFolderPath(item.folder)))
            .Where(static item => !string.IsNullOrWhiteSpace(item.Path) && Directory.Exists(item.Path))
            .GroupBy(static item => Path.GetFullPath(item.Path), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderBy(item => Array.FindIndex(preferred, name => string.Equals(GetSpecialFolderLabel(name), item.Name, StringComparison.OrdinalIgnoreCase)))
                .ThenBy(static item => item.Name, StringComparer.CurrentCultureIgnoreCase).First())
            .OrderBy(item => orderIndex.GetValueOrDefault(item.Name, 100))
            .ThenBy(static item => item.Name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var option in options)
            _specialFolders.Items.Add(option);
    }

    /// <summary>
    /// Gives friendly labels to the main user folders; any other enum name is shown as it is, for
    /// example "ProgramFiles".
    /// </summary>
    private static string GetSpecialFolderLabel(string name) => name switch
    {
        nameof(Environment.SpecialFolder.UserProfile) => "User profile",
        nameof(Environment.SpecialFolder.Desktop) or nameof(Environment.SpecialFolder.DesktopDirectory) => "Desktop",
        nameof(Environment.SpecialFolder.MyDocuments) or nameof(Environment.SpecialFolder.Personal) => "Documents",
        nameof(Environment.SpecialFolder.MyPictures) => "Pictures",
        nameof(Environment.SpecialFolder.MyMusic) => "Music",
        nameof(Environment.SpecialFolder.MyVideos) => "Videos",
        nameof(Environment.SpecialFolder.CommonDocuments) => "Public documents",
        _ => name
    };

    /// <summary>
    /// Walks the tree to the chosen special folder and checks that the selected node's path equals
    /// it, ignoring case; when the walk stops short, the DirectoryNotFoundException thrown here
    /// derives from IOException, so the catch below reports it like any other failure.
    /// </summary>
    private async Task NavigateToSpecialFolderAsync()
    {
        if (_specialFolders.SelectedItem is not SpecialFolderOption option)
            return;
        try
        {
            await RestoreFolderSelectionAsync(option.Path);
            if (_tree.SelectedNode?.Tag is not string selected || !string.Equals(selected, option.Path, StringComparison.OrdinalIgnoreCase))
                throw new DirectoryNotFoundException("The special folder could not be located in the tree: " + option.Path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _status.Text = "Could not open " + option.Name + ": " + exception.Message;
            _report(exception, "Open special folder");
        }
    }

    /// <summary>
    /// ToString returns the label, which is what the ComboBox shows for each item.
    /// </summary>
    private sealed record SpecialFolderOption(string Name, string Path)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Public so the host can call it after favorites change; it rebuilds the bar from the
    /// provider, shows a notice label when there are no favorites, and returns at once if no
    /// provider was given.
    /// </summary>
    public async Task RefreshFavoritesAsync()
    {
        if (_favoritesProvider is null) return;
        try
        {
            var favorites = await _favoritesProvider(_lifetime.Token);
            if (IsDisposed) return;
            // Controls.Clear removes controls without disposing them, so they are disposed first;
            // ToArray is needed because disposing a control removes it from the collection being
            // enumerated.
            foreach (var control in _favoriteItems.Controls.Cast<Control>().ToArray()) control.Dispose();
            _favoriteItems.Controls.Clear();
            if (favorites.Count == 0)
            {
                _favoriteItems.Controls.Add(new Label { Text = "No folder favorites saved", AutoSize = true, Padding = new Padding(4, 6, 4, 0) });
                return;
            }
            foreach (var favorite in favorites)
            {
                // Each button captures its own favorite, so clicking it navigates to that
                // favorite's Value path.
                var button = CreateButton(favorite.Key, async (_, _) => await OpenFavoriteAsync(favorite.Value));
                button.AccessibleDescription = favorite.Value;
                button.Margin = new Padding(2, 1, 2, 1);
                _favoriteItems.Controls.Add(button);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            _status.Text = "Could not load folder favorites: " + exception.Message;
            _report(exception, "Load folder favorites bar");
        }
    }

    private async Task OpenFavoriteAsync(string path)
    {
        // NavigateToFolderAsync throws DirectoryNotFoundException when the tree cannot reach the
        // path; that type derives from IOException, so it is shown in the status bar and reported
        // here.
        try { await NavigateToFolderAsync(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or Win32Exception)
        {
            _status.Text = "Could not open favorite: " + exception.Message;
            _report(exception, "Open folder favorite");
        }
    }

    /// <summary>
    /// Public so the host can reload after server settings change; configured names become "\\name"
    /// suggestions, for example "fileserver" becomes "\\fileserver".
    /// </summary>
    public async Task LoadConfiguredServersAsync()
    {
        if (_serverProvider is null) return;
        try
        {
            var configured = await _serverProvider(_lifetime.Token);
            if (IsDisposed) return;
            ReplaceServerSuggestions(configured.Select(static server => @"\\" + server));
            _status.Text = $"Loaded {configured.Count:N0} configured server(s). Select one or type a server/share path.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException)
        {
            _status.Text = "Could not load network server settings: " + exception.Message;
            _report(exception, "Load network server settings");
        }
    }

    /// <summary>
    /// Merges configured servers with those Windows discovery finds; a Win32Exception from
    /// discovery counts as finding nothing, so configured servers are still listed. The final
    /// status text depends on which of the two lists is non-empty.
    /// </summary>
    private async Task DiscoverNetworkServersAsync()
    {
        _status.Text = "Searching Windows network discovery...";
        try
        {
            // With no provider the configured list is empty, so the status messages below fall
            // through to the discovered-only or nothing-found cases.
            var configured = _serverProvider is null ? [] : await _serverProvider(_lifetime.Token);
            if (IsDisposed) return;
            string[] discovered;
            try
            {
                discovered = await _taskQueue.EnqueueAsync("Discover network servers", "Discover visible Windows network servers.", static context => Task.FromResult(BrowserFileSystem.DiscoverNetworkServers(context.CancellationToken)), "File browser", cancellationToken: _lifetime.Token);
            }
            catch (Win32Exception exception)
            {
                discovered = [];
                Log.Warning(exception, "Windows network discovery could not list servers");
                _status.Text = "Windows did not report servers (" + exception.Message + "); showing configured servers instead.";
            }
            if (IsDisposed) return;
            // Configured names are prefixed first, so when the same name also appears in the
            // discovered list the configured spelling is kept, because Distinct ignores case and
            // keeps the first occurrence.
            var combined = configured.Select(static server => @"\\" + server).Concat(discovered).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            ReplaceServerSuggestions(combined);
            if (discovered.Length > 0)
                _status.Text = $"Windows found {discovered.Length:N0} server(s); {configured.Count:N0} configured server(s) are also listed.";
            else if (configured.Count > 0)
                _status.Text = $"Windows network discovery found none; showing {configured.Count:N0} configured server(s).";
            else
                _status.Text = "Windows network discovery found no servers; use Server settings to add them manually.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            _status.Text = "Could not load configured servers: " + exception.Message;
            _report(exception, "Find network servers");
        }
    }

    /// <summary>
    /// Replaces the drop-down items without losing what the user typed: the text is saved before
    /// clearing the items and written back afterwards. BeginUpdate and EndUpdate, paired in a
    /// finally block, hold back repainting while the list is rebuilt.
    /// </summary>
    private void ReplaceServerSuggestions(IEnumerable<string> servers)
    {
        var typed = _serverAddress.Text;
        _serverAddress.BeginUpdate();
        try
        {
            _serverAddress.Items.Clear();
            _serverAddress.Items.AddRange(servers.Distinct(StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
        }
        finally
        {
            _serverAddress.EndUpdate();
        }
        _serverAddress.Text = typed;
    }

    /// <summary>
    /// Public entry used for favorites and the initial folder: rebuilds drives if the tree is
    /// empty, walks the tree to the path, and throws DirectoryNotFoundException when the selected
    /// node does not match. The AfterSelect refresh and the explicit refresh below can overlap;
    /// _refreshId makes only the later one fill the list.
    /// </summary>
    public async Task NavigateToFolderAsync(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (_tree.Nodes.Count == 0) PopulateDrives();
        // UNC paths only lose trailing backslashes, for example "\\srv\share\" becomes
        // "\\srv\share"; local paths go through Path.GetFullPath, so both sides of the comparison
        // below are normalized the same way.
        var normalized = path.StartsWith(@"\\", StringComparison.Ordinal) ? path.TrimEnd('\\') : Path.GetFullPath(path);
        await RestoreFolderSelectionAsync(path);
        if (_tree.SelectedNode?.Tag is not string selected || !string.Equals(NormalizeFolderPath(selected), NormalizeFolderPath(normalized), StringComparison.OrdinalIgnoreCase))
            throw new DirectoryNotFoundException("The favorite folder could not be located in the tree: " + path);
        await RefreshAsync();
        Activate();
    }

    /// <summary>
    /// Key used for every case-insensitive path comparison between tree tags and requested paths;
    /// UNC paths are trimmed rather than passed to Path.GetFullPath.
    /// </summary>
    private static string NormalizeFolderPath(string path)
        => path.StartsWith(@"\\", StringComparison.Ordinal)
            ? path.TrimEnd('\\')
            : Path.GetFullPath(path);

    /// <summary>
    /// Accepts "server" or "server\share" with either slash style and optional leading or trailing
    /// slashes; for example " \\srv\docs\ " is trimmed to "srv\docs" and split into ["srv",
    /// "docs"].
    /// </summary>
    private async Task ConnectToServerAsync()
    {
        var input = _serverAddress.Text.Trim().Trim('\\', '/');
        if (input.Length == 0) return;
        var parts = input.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        // Rejects anything with more than two segments, and any first segment that is neither an
        // IPv4 address nor a DNS-style host name; because && binds tighter than ||, the host check
        // only runs when the segment count is 1 or 2.
        if (parts.Length is < 1 or > 2 || !(IPAddress.TryParse(parts[0], out var address) && address.AddressFamily == AddressFamily.InterNetwork) && Uri.CheckHostName(parts[0]) != UriHostNameType.Dns)
        {
            // Bad input is reported through the exception callback and the status bar instead of
            // being thrown, since this runs from a click or key handler.
            var argumentException = new ArgumentException("Enter a server name/IP or a UNC server/share path.", nameof(input));
            _status.Text = argumentException.Message;
            _report(argumentException, "Connect to network server");
            return;
        }

        var server = parts[0];
        var serverPath = @"\\" + server;
        var shareName = parts.Length == 2 ? parts[1] : null;
        try
        {
            // The server node is created without listing shares, so a named share can be added
            // even when Windows cannot enumerate that server's shares.
            var serverNode = await GetOrCreateServerNodeAsync(serverPath, loadChildren: false);
            var targetNode = serverNode;
            if (shareName is null)
            {
                // With only a server given, its shares are listed; LoadChildrenAsync adds an
                // "Unavailable" child on failure, which is the marker checked here.
                await LoadChildrenAsync(serverNode);
                if (serverNode.Nodes.Cast<TreeNode>().Any(child => child.Text == "Unavailable"))
                {
                    _status.Text = $"Windows could not list shares on {server}. Enter a known UNC path such as \\\\{server}\\share, or manage servers in Server settings.";
                    return;
                }
            }
            else
            {
                // For example "\\srv" and "docs" combine to "\\srv\docs"; a marker left by an
                // earlier failed share listing is removed so the share node stands on its own.
                var sharePath = Path.Combine(serverPath, shareName);
                foreach (var unavailable in serverNode.Nodes.Cast<TreeNode>().Where(static child => child.Text == "Unavailable").ToArray()) unavailable.Remove();
                targetNode = GetOrCreateDirectoryNode(serverNode, sharePath, "network");
            }

            // Selecting the node fires AfterSelect, which already refreshes; the explicit refresh
            // after it supersedes that one through _refreshId.
            _tree.SelectedNode = targetNode;
            targetNode.Expand();
            await RefreshAsync();
            // Set after the refresh so it replaces the "folder — N items" text that RefreshAsync
            // writes.
            _status.Text = shareName is null ? "Shares on " + server : @"Browsing \\" + server + @"\" + shareName;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or Win32Exception)
        {
            _status.Text = "Could not connect to " + server + ": " + exception.Message;
            _report(exception, "Connect to network server");
        }
    }

    /// <summary>
    /// Server nodes sit at the root of the tree next to the drives and are found by
    /// case-insensitive tag; a new one shows the server name without backslashes and gets a
    /// "Loading..." child, so it shows an expand glyph and LoadChildrenAsync will fill it.
    /// </summary>
    private async Task<TreeNode> GetOrCreateServerNodeAsync(string serverPath, bool loadChildren = true)
    {
        var node = _tree.Nodes.Cast<TreeNode>().FirstOrDefault(candidate => candidate.Tag is string tag && string.Equals(tag, serverPath, StringComparison.OrdinalIgnoreCase));
        if (node is not null)
        {
            if (loadChildren) await LoadChildrenAsync(node);
            return node;
        }
        var display = serverPath.TrimStart('\\');
        node = new TreeNode(display, _icons.Images.IndexOfKey("network"), _icons.Images.IndexOfKey("network")) { Tag = serverPath };
        node.Nodes.Add(new TreeNode("Loading..."));
        _tree.Nodes.Add(node);
        if (loadChildren) await LoadChildrenAsync(node);
        return node;
    }

    /// <summary>
    /// Returns the child of parent whose normalized path equals path, or adds a new child with a
    /// "Loading..." placeholder; callers use it to add share nodes that enumeration did not list.
    /// </summary>
    private TreeNode GetOrCreateDirectoryNode(TreeNode parent, string path, string imageKey)
    {
        var existing = parent.Nodes.Cast<TreeNode>().FirstOrDefault(candidate => candidate.Tag is string tag && string.Equals(NormalizeFolderPath(tag), NormalizeFolderPath(path), StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;
        var node = new TreeNode(BrowserFileSystem.GetPathLeaf(path), _icons.Images.IndexOfKey(imageKey), _icons.Images.IndexOfKey(imageKey)) { Tag = path };
        node.Nodes.Add(new TreeNode("Loading..."));
        parent.Nodes.Add(node);
        return node;
    }

    /// <summary>
    /// Uses the same 30% ratio as the outer split's resize handler.
    /// </summary>
    private static void SetInitialSplitter(SplitContainer split)
    {
        SetSplitter(split, 0.30d);
    }

    /// <summary>
    /// Sets the splitter to ratio of the client width, clamped to the panel minimums. For example,
    /// width 1200 and ratio 0.30 give 360, clamped between 180 and 1200 - 360 - splitter width. It
    /// does nothing while the control is too narrow to honour both minimums, which avoids an
    /// out-of-range SplitterDistance.
    /// </summary>
    private static void SetSplitter(SplitContainer split, double ratio)
    {
        if (split.IsDisposed || split.Width <= split.Panel1MinSize + split.Panel2MinSize + split.SplitterWidth) return;
        var target = (int)Math.Round(split.ClientSize.Width * ratio);
        split.SplitterDistance = Math.Clamp(target, split.Panel1MinSize, split.ClientSize.Width - split.Panel2MinSize - split.SplitterWidth);
    }

    /// <summary>
    /// Clears the whole tree, including server nodes and every loaded child, then adds one node per
    /// logical drive sorted by name; each has a placeholder child so it can be expanded lazily.
    /// </summary>
    private void PopulateDrives()
    {
        _tree.BeginUpdate();
        try
        {
            _tree.Nodes.Clear();
            foreach (var path in Environment.GetLogicalDrives().OrderBy(static path => path, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var info = new DriveInfo(path);
                    var image = info.DriveType == DriveType.Network ? "network" : "drive";
                    var node = new TreeNode(path, _icons.Images.IndexOfKey(image), _icons.Images.IndexOfKey(image)) { Tag = path };
                    node.Nodes.Add(new TreeNode("Loading..."));
                    _tree.Nodes.Add(node);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // A drive that cannot be queried is logged at debug level and left out,
                    // without interrupting the other drives.
                    Log.Debug(exception, "Drive {DrivePath} is unavailable", path);
                }
            }
        }
        finally
        {
            _tree.EndUpdate();
        }
    }

    /// <summary>
    /// Rebuilding drops every loaded child, so folders are enumerated again under the current
    /// hidden and system settings; the previous selection is then walked back to, and if it cannot
    /// be reached the first root is selected.
    /// </summary>
    private async Task ReloadTreeAsync()
    {
        var previous = _selectedFolder;
        PopulateDrives();
        if (previous is not null) await RestoreFolderSelectionAsync(previous);
        if (_tree.SelectedNode is null && _tree.Nodes.Count > 0) _tree.SelectedNode = _tree.Nodes[0];
        await RefreshAsync();
    }

    /// <summary>
    /// Walks from a root node down to path, loading each level on the way, and selects the final
    /// node; if any level is missing it returns without changing the selection, which callers
    /// detect by comparing the selected node's tag. For "\\srv\docs\reports" the segments are srv,
    /// docs and reports: the server node is found or created, the share is added if absent, and the
    /// docs node is then loaded to find reports.
    /// </summary>
    private async Task RestoreFolderSelectionAsync(string path)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var segments = path.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0) return;
            var serverPath = @"\\" + segments[0];
            // The server's shares are listed only when the path is the bare server; otherwise the
            // share is looked up among whatever children it already has or is added directly.
            var current = await GetOrCreateServerNodeAsync(serverPath, loadChildren: segments.Length == 1);
            for (var index = 1; index < segments.Length; index++)
            {
                // Levels below the share are loaded before searching; the first step skips loading
                // so the share can be added without enumerating shares.
                if (index > 1) await LoadChildrenAsync(current);
                var expectedPath = Path.Combine(current.Tag as string ?? serverPath, segments[index]);
                var next = current.Nodes.Cast<TreeNode>().FirstOrDefault(node => node.Tag is string tag && string.Equals(NormalizeFolderPath(tag), NormalizeFolderPath(expectedPath), StringComparison.OrdinalIgnoreCase));
                if (next is null && index == 1)
                {
                    foreach (var unavailable in current.Nodes.Cast<TreeNode>().Where(static child => child.Text == "Unavailable").ToArray()) unavailable.Remove();
                    next = GetOrCreateDirectoryNode(current, expectedPath, "network");
                }
                if (next is null) return;
                current.Expand();
                current = next;
            }
            _tree.SelectedNode = current;
            return;
        }

        // For "C:\Data\Raw" the root is "C:\" and the relative path "Data\Raw"; a root that is not
        // a drive node in the tree ends the walk.
        var root = Path.GetPathRoot(path);
        var local = _tree.Nodes.Cast<TreeNode>().FirstOrDefault(node => node.Tag is string tag && string.Equals(tag, root, StringComparison.OrdinalIgnoreCase));
        if (local is null) return;
        var relative = Path.GetRelativePath(root!, path);
        if (relative != ".")
        {
            foreach (var segment in relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
            {
                await LoadChildrenAsync(local);
                // Local levels are matched by the folder's leaf name, ignoring case, rather than
                // by full path.
                var next = local.Nodes.Cast<TreeNode>().FirstOrDefault(node => node.Tag is string tag && string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(tag)), segment, StringComparison.OrdinalIgnoreCase));
                if (next is null) return;
                local.Expand();
                local = next;
            }
        }
        _tree.SelectedNode = local;
    }

    /// <summary>
    /// The "Loading..." placeholder marks a node as not yet loaded, so repeated calls do nothing
    /// once it is gone. The checkbox states are read on the UI thread before the enumeration is
    /// queued.
    /// </summary>
    private async Task LoadChildrenAsync(TreeNode node)
    {
        if (node.Tag is not string path) return;
        if (!node.Nodes.Cast<TreeNode>().Any(child => child.Text == "Loading...")) return;
        try
        {
            var includeHidden = _hidden.Checked;
            var includeSystem = _system.Checked;
            var children = await _taskQueue.EnqueueAsync(
                "Enumerate folders",
                "List child folders for " + path + ".",
                context => Task.FromResult(BrowserFileSystem.EnumerateDirectories(path)
                    .Where(directory =>
                    {
                        context.CancellationToken.ThrowIfCancellationRequested();
                        // At a server root the children are shares, filtered only by the
                        // hidden-share rule; below that, reparse points are skipped and the hidden
                        // and system attributes decide visibility.
                        if (BrowserFileSystem.IsServerRoot(path))
                            return includeHidden || !BrowserFileSystem.IsHiddenServerShare(path, directory);
                        var attributes = File.GetAttributes(directory);
                        return (attributes & FileAttributes.ReparsePoint) == 0 && BrowserFileSystem.IsVisible(attributes, includeHidden, includeSystem);
                    })
                    .OrderBy(static directory => directory, StringComparer.OrdinalIgnoreCase)
                    .ToArray()),
                "File browser",
                cancellationToken: _lifetime.Token);
            // When two loads overlap, the one that finishes second finds the placeholder gone and
            // stops here, so children are not added twice; a node removed from the tree in the
            // meantime, for example by PopulateDrives, is ignored too.
            if (IsDisposed || node.TreeView != _tree || !node.Nodes.Cast<TreeNode>().Any(child => child.Text == "Loading...")) return;
            foreach (var placeholder in node.Nodes.Cast<TreeNode>().Where(static child => child.Text == "Loading...").ToArray()) placeholder.Remove();
            var added = node.Nodes.Cast<TreeNode>().ToArray();
            foreach (var directory in children)
            {
                // Skips folders already present, such as a share node added earlier by
                // ConnectToServerAsync or RestoreFolderSelectionAsync.
                if (added.Any(existing => existing.Tag is string tag && string.Equals(NormalizeFolderPath(tag), NormalizeFolderPath(directory), StringComparison.OrdinalIgnoreCase))) continue;
                var text = BrowserFileSystem.GetPathLeaf(directory);
                var image = BrowserFileSystem.IsServerRoot(path) ? "network" : "folder";
                var child = new TreeNode(text, _icons.Images.IndexOfKey(image), _icons.Images.IndexOfKey(image)) { Tag = directory };
                child.Nodes.Add(new TreeNode("Loading..."));
                node.Nodes.Add(child);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or Win32Exception)
        {
            // On failure the placeholder is replaced by a single "Unavailable" marker, which
            // ConnectToServerAsync checks for and which later share additions remove.
            if (node.TreeView != _tree) return;
            foreach (var placeholder in node.Nodes.Cast<TreeNode>().Where(static child => child.Text == "Loading...").ToArray()) placeholder.Remove();
            if (!node.Nodes.Cast<TreeNode>().Any(static child => child.Text == "Unavailable"))
                node.Nodes.Add(new TreeNode("Unavailable") { ForeColor = Color.Firebrick });
            // Failing to list a server's shares is expected and only shown in the status bar and
            // logged as a warning; other folder failures go to the exception reporter.
            if (BrowserFileSystem.IsServerRoot(path))
            {
                _status.Text = "Could not list shares on " + path + ". Enter a known UNC share path directly. " + exception.Message;
                Log.Warning(exception, "Could not enumerate shares on server {ServerPath}", path);
            }
            else
            {
                _report(exception, "Read folder tree");
            }
        }
    }

    /// <summary>
    /// Collapses every loaded node except the selected one and its ancestors, recursing through the
    /// whole tree, so only the path to the selection stays open.
    /// </summary>
    private void CollapseUnrelatedBranches(TreeNode selected)
    {
        var selectedHierarchy = new HashSet<TreeNode>();
        for (TreeNode? ancestor = selected.Parent; ancestor is not null; ancestor = ancestor.Parent) selectedHierarchy.Add(ancestor);
        foreach (TreeNode root in _tree.Nodes) CollapseOthers(root);
        void CollapseOthers(TreeNode node)
        {
            if (node != selected && !selectedHierarchy.Contains(node)) node.Collapse();
            foreach (TreeNode child in node.Nodes) CollapseOthers(child);
        }
    }

    /// <summary>
    /// Public alias that rebuilds the tree and the list, as F5 does.
    /// </summary>
    public Task RefreshContentsAsync() => ReloadTreeAsync();

    /// <summary>
    /// F5 reloads without awaiting, because ProcessCmdKey is synchronous; returning true marks the
    /// key as handled.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F5)
        {
            _ = ReloadTreeAsync();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Deletes files matching the provider's rules from the selected folder only; the folder is
    /// captured first, so changing the selection while the task runs does not move the cleanup
    /// elsewhere. It returns quietly when there is no rules provider or no selected folder.
    /// </summary>
    private async Task CleanGarbageFilesAsync()
    {
        if (_cleanupRulesProvider is null || string.IsNullOrWhiteSpace(_selectedFolder)) return;
        var folder = _selectedFolder;
        try
        {
            var rules = await _cleanupRulesProvider(_lifetime.Token);
            var result = await _taskQueue.EnqueueAsync(
                "Clean garbage files",
                "Remove files matching the configured cleanup rules from " + folder + ".",
                context => FileBrowserCleanupService.DeleteMatchingFilesAsync(folder, rules, context.CancellationToken),
                "File system", folder, _lifetime.Token);
            // Each failed file is wrapped as an IOException whose message is its path, and all of
            // them are reported together as one AggregateException.
            _status.Text = $"Removed {result.DeletedCount:N0} garbage file(s) from {folder}; {result.Failures.Count:N0} could not be deleted.";
            if (result.Failures.Count > 0)
                _report(new AggregateException("Some matching files could not be deleted.", result.Failures.Select(item => new IOException(item.Path, item.Exception))), "Clean garbage files");
            // The list is refreshed only if the user is still looking at the cleaned folder.
            if (string.Equals(folder, _selectedFolder, StringComparison.OrdinalIgnoreCase)) await RefreshAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or JsonException or InvalidOperationException)
        {
            _status.Text = "Could not clean garbage files: " + exception.Message;
            _report(exception, "Clean garbage files");
        }
    }

    /// <summary>
    /// Reloads the list for _selectedFolder: it clears the preview, reads entries through the task
    /// queue, and discards the result if the form is gone or a newer refresh started. Folders are
    /// always listed; files must pass _isOpenableFile and the type filter, and they are grouped by
    /// category.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (string.IsNullOrWhiteSpace(_selectedFolder)) return;
        CancelImagePreview(); _imagePreview.Image?.Dispose(); _imagePreview.Image = null; _previewLabel.Text = "Select an image to preview it.";
        // The captured id is compared after the await; a mismatch means another refresh started
        // and owns the list.
        var request = ++_refreshId;
        var folder = _selectedFolder;
        _status.Text = "Loading " + folder + "...";
        try
        {
            var includeHidden = _hidden.Checked;
            var includeSystem = _system.Checked;
            var entries = await _taskQueue.EnqueueAsync("Read folder contents", "Read file entries in " + folder + ".", context => Task.FromResult(BrowserFileSystem.ReadEntries(folder, includeHidden, includeSystem, context.CancellationToken)), "File browser", cancellationToken: _lifetime.Token);
            if (IsDisposed || request != _refreshId) return;
            var filter = SelectedCategory();
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear(); _list.Groups.Clear();
                var groups = new Dictionary<string, ListViewGroup>(StringComparer.OrdinalIgnoreCase);
                // Categories are tested with a bitwise AND; for example with the Images filter an
                // image file passes, a document does not, and folders pass whatever the filter is.
                foreach (var entry in entries.Where(item => item.IsDirectory || ((_isOpenableFile?.Invoke(item.Path) ?? true) && (filter == BrowserFileCategory.All || (item.Category & filter) != 0))))
                {
                    var groupName = entry.IsDirectory ? "Folders" : BrowserFileSystem.CategoryName(entry.Category);
                    // Groups are created the first time their name is seen, so group order follows
                    // the order of the entries returned.
                    if (!groups.TryGetValue(groupName, out var group))
                    {
                        group = new ListViewGroup(groupName, HorizontalAlignment.Left) { CollapsedState = ListViewGroupCollapsedState.Expanded };
                        groups.Add(groupName, group); _list.Groups.Add(group);
                    }
                    var size = BrowserFileSystem.FormatSize(entry.Size);
                    var item = new ListViewItem(entry.Name, EnsureIcon(entry.Path, entry.IsDirectory)) { Tag = entry, Group = group };
                    item.SubItems.Add(entry.Type);
                    item.SubItems.Add(size);
                    // DateTime.MinValue stands for an unknown time and is shown as an empty cell.
                    item.SubItems.Add(entry.Modified == DateTime.MinValue ? string.Empty : entry.Modified.ToString("g", CultureInfo.CurrentCulture));
                    item.SubItems.Add(entry.Created == DateTime.MinValue ? string.Empty : entry.Created.ToString("g", CultureInfo.CurrentCulture));
                    item.SubItems.Add(entry.Attributes.ToString());
                    item.SubItems.Add(entry.Path);
                    _list.Items.Add(item);
                }
            }
            finally
            {
                _list.EndUpdate();
            }
            _status.Text = $"{folder} — {_list.Items.Count:N0} items";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or Win32Exception)
        {
            // Errors from a superseded refresh are ignored, so they cannot overwrite the status of
            // the current folder.
            if (request != _refreshId || IsDisposed) return;
            if (BrowserFileSystem.IsServerRoot(folder))
            {
                _status.Text = "Windows could not list shares on " + folder + ". Enter a known UNC path such as \\\\server\\share. " + exception.Message;
                Log.Warning(exception, "Could not list server shares at {ServerPath}", folder);
            }
            else
            {
                _status.Text = "Cannot read folder: " + exception.Message;
                _report(exception, "Read folder contents");
            }
        }
    }

    /// <summary>
    /// Previews only the first selected item and only when it is an image file, enabling the
    /// Transform button in the same case; selecting the same path again keeps the running or
    /// finished preview instead of reloading it.
    /// </summary>
    private void UpdateImagePreview()
    {
        var selected = _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as BrowserFileEntry : null;
        var path = selected is { IsDirectory: false, Category: BrowserFileCategory.Images } ? selected.Path : null;
        _transformSelectedImage.Enabled = path is not null && _transformImage is not null;
        if (string.Equals(path, _previewedImagePath, StringComparison.OrdinalIgnoreCase)) return;
        // CancelImagePreview clears _previewedImagePath, so the new path has to be assigned after
        // that call.
        CancelImagePreview(); _imagePreview.Image?.Dispose(); _imagePreview.Image = null; _previewedImagePath = path;
        if (path is null)
        {
            _previewLabel.Text = selected is null ? "Select an image to preview it." : selected.Name;
            return;
        }
        _previewLabel.Text = Path.GetFileName(path);
        // Each load gets its own token source, so a later selection can cancel this load without
        // touching the next one.
        var cancellation = new CancellationTokenSource();
        _previewLoadCancellation = cancellation;
        _ = LoadImagePreviewAsync(path, cancellation);
    }

    /// <summary>
    /// Builds the thumbnail on the queue and shows it only if the load was not cancelled, the form
    /// is alive and the path is still the current selection. Setting thumbnail to null hands
    /// ownership to the PictureBox; otherwise finally disposes the bitmap.
    /// </summary>
    private async Task LoadImagePreviewAsync(string path, CancellationTokenSource cancellation)
    {
        Bitmap? thumbnail = null;
        var token = cancellation.Token;
        try
        {
            thumbnail = await _taskQueue.EnqueueAsync(
                "Create image preview", "Create a preview for " + path + ".", _ => Task.Run(() => CreateThumbnail(path), token),
                "File browser", cancellationToken: token);
            if (token.IsCancellationRequested || IsDisposed || !string.Equals(path, _previewedImagePath, StringComparison.OrdinalIgnoreCase)) return;
            _imagePreview.Image = thumbnail;
            thumbnail = null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (ObjectDisposedException) when (token.IsCancellationRequested || IsDisposed || Disposing) { return; }
        catch (InvalidOperationException) when (token.IsCancellationRequested || IsDisposed || Disposing) { return; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or ExternalException or OutOfMemoryException)
        {
            if (!IsDisposed && string.Equals(path, _previewedImagePath, StringComparison.OrdinalIgnoreCase)) _previewLabel.Text = $"Preview unavailable: {exception.Message}";
            Log.Warning(exception, "Unable to create image preview for {ImagePath}", path);
        }
        finally
        {
            thumbnail?.Dispose();
            // The source is disposed here only if no later selection has replaced it; a replaced
            // source was already cancelled and disposed by CancelImagePreview.
            if (ReferenceEquals(_previewLoadCancellation, cancellation))
            {
                _previewLoadCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Decodes the file and scales it to fit 700 px on its longer side, never enlarging it. For
    /// example 1400×700 gives scale 0.5 and a 700×350 preview, 350×200 stays as it is, and 7000×1
    /// keeps a height of 1 through the Math.Max guard. On a drawing failure the new bitmap is
    /// disposed before the exception is rethrown; the decoded image is always disposed by using.
    /// </summary>
    private static Bitmap CreateThumbnail(string path)
    {
        using var decoded = ImageDocumentForm.DecodeImage(File.ReadAllBytes(path), Path.GetExtension(path));
        const int maxDimension = 700;
        var scale = Math.Min(1d, Math.Min((double)maxDimension / decoded.Width, (double)maxDimension / decoded.Height));
        var targetWidth = Math.Max(1, (int)Math.Round(decoded.Width * scale));
        var targetHeight = Math.Max(1, (int)Math.Round(decoded.Height * scale));
        var preview = new Bitmap(targetWidth, targetHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            using var graphics = Graphics.FromImage(preview);
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.DrawImage(decoded, new Rectangle(0, 0, targetWidth, targetHeight));
            return preview;
        }
        catch { preview.Dispose(); throw; }
    }

    /// <summary>
    /// Clears the previewed path so the next selection of the same image loads it again, then
    /// cancels and disposes the current load's source.
    /// </summary>
    private void CancelImagePreview()
    {
        _previewedImagePath = null;
        _previewLoadCancellation?.Cancel();
        _previewLoadCancellation?.Dispose();
        _previewLoadCancellation = null;
    }

    /// <summary>
    /// Clicking the same column again flips the direction, while a new column starts ascending; for
    /// example two clicks on Size give descending order. Assigning a new comparer makes the
    /// ListView sort again.
    /// </summary>
    private void SortList(int column)
    {
        if (_sortColumn == column) _sortAscending = !_sortAscending;
        else { _sortColumn = column; _sortAscending = true; }
        _list.ListViewItemSorter = new BrowserListViewComparer(column, _sortAscending);
    }

    /// <summary>
    /// Icons are cached per lower-case extension, so the first file seen with an extension supplies
    /// the icon for all files with that extension; folders and extensionless files reuse the fixed
    /// "folder" and "file" keys and never call GetIcon.
    /// </summary>
    private string EnsureIcon(string path, bool directory)
    {
        var key = directory ? "folder" : Path.GetExtension(path).ToLowerInvariant();
        if (key.Length == 0) key = "file";
        if (!_icons.Images.ContainsKey(key))
        {
            using var icon = BrowserFileSystem.GetIcon(path, directory);
            _icons.Images.Add(key, icon);
        }
        return key;
    }

    /// <summary>
    /// Builds a menu on each click listing every column except Name, which therefore cannot be
    /// hidden; a checked entry means a width above zero. Turning a column on gives it at least 110
    /// px, for example the hidden Path column goes from 0 to 110, and turning it off sets 0.
    /// </summary>
    private static Button CreateColumnSelector(ListView list)
    {
        var button = new Button { Text = "Columns", AutoSize = true };
        button.Click += (_, _) =>
        {
            var menu = new ContextMenuStrip();
            foreach (var column in list.Columns.Cast<ColumnHeader>().Skip(1))
            {
                var item = new ToolStripMenuItem(column.Text) { CheckOnClick = true, Checked = column.Width > 0 };
                item.CheckedChanged += (_, _) => column.Width = item.Checked ? Math.Max(110, column.Width) : 0;
                menu.Items.Add(item);
            }
            BrowserContextMenu.ShowTemporary(button, menu, new Point(0, button.Height));
        };
        return button;
    }

    /// <summary>
    /// Refreshes when files were transferred into the shown folder or out of it, comparing folder
    /// paths exactly but ignoring case.
    /// </summary>
    private async void OnFileTransferCompleted(object? sender, FileTransferCompletedEventArgs e)
    {
        if (string.Equals(_selectedFolder, e.Destination, StringComparison.OrdinalIgnoreCase) || e.SourcePaths.Any(path => string.Equals(Path.GetDirectoryName(path), _selectedFolder, StringComparison.OrdinalIgnoreCase)))
            await RefreshAsync();
    }

    /// <summary>
    /// Translates the filter combo index into a category flag; any index not listed, including 0,
    /// means All.
    /// </summary>
    private BrowserFileCategory SelectedCategory() => _typeFilter.SelectedIndex switch
    {
        1 => BrowserFileCategory.Images,
        2 => BrowserFileCategory.Documents,
        3 => BrowserFileCategory.Archives,
        4 => BrowserFileCategory.Code,
        5 => BrowserFileCategory.Other,
        _ => BrowserFileCategory.All
    };

    /// <summary>
    /// Checks the selection again, because the button could be clicked while the selection is
    /// changing.
    /// </summary>
    private void TransformSelectedImage()
    {
        if (_list.SelectedItems.Count is 0 || _list.SelectedItems[0].Tag is not BrowserFileEntry { IsDirectory: false, Category: BrowserFileCategory.Images } selected) return;
        _transformImage?.Invoke(selected.Path);
    }

    /// <summary>
    /// Folders go to the host's OpenFolder callback; files go to OpenFile only when _isOpenableFile
    /// allows them, otherwise the status bar explains why nothing opened.
    /// </summary>
    private void OpenSelected()
    {
        if (_list.SelectedItems.Count == 0 || _list.SelectedItems[0].Tag is not BrowserFileEntry selected) return;
        if (selected.IsDirectory) _openFolder(selected.Path);
        else if (_isOpenableFile?.Invoke(selected.Path) ?? true) _openFile(selected.Path);
        else _status.Text = "This file type cannot be opened by this application.";
    }

    /// <summary>
    /// Only files are dragged; selected folders are left out, and when only folders are selected no
    /// drag starts.
    /// </summary>
    private void BeginFileDrag(ItemDragEventArgs e)
    {
        var sourcePaths = _list.SelectedItems.Cast<ListViewItem>()
            .Select(static item => item.Tag)
            .OfType<BrowserFileEntry>().Where(static item => !item.IsDirectory)
            .Select(static item => item.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (sourcePaths.Length is > 0) _list.DoDragDrop(BrowserFileSystem.CreateFileDropData(sourcePaths), DragDropEffects.Copy | DragDropEffects.Move);
    }

    /// <summary>
    /// Files dropped on the list go to the currently selected folder; the transfer prompt, not this
    /// class, performs the copy or move.
    /// </summary>
    private void ReceiveFiles(DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] sourcePaths || string.IsNullOrWhiteSpace(_selectedFolder)) return;
        OpenTransferPrompt(sourcePaths, _selectedFolder);
    }

    /// <summary>
    /// Converts the screen drop point into tree coordinates and allows a drop only onto a node
    /// whose path is an existing directory.
    /// </summary>
    private void SetTreeDropEffect(DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) != true)
        {
            e.Effect = DragDropEffects.None;
            return;
        }
        var point = _tree.PointToClient(new Point(e.X, e.Y));
        var node = _tree.GetNodeAt(point);
        e.Effect = node?.Tag is string path && Directory.Exists(path) ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
    }

    /// <summary>
    /// The node is found again at drop time, because the pointer may have moved since the last
    /// DragOver.
    /// </summary>
    private void ReceiveFilesOnTree(DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] sourcePaths) return;
        var point = _tree.PointToClient(new Point(e.X, e.Y));
        if (_tree.GetNodeAt(point)?.Tag is string destination && Directory.Exists(destination)) OpenTransferPrompt(sourcePaths, destination);
    }

    /// <summary>
    /// Right-click on a list item shows the host's file or folder menu when one is available;
    /// otherwise it builds open items, disabling Open file for types _isOpenableFile rejects.
    /// Favorites and Explorer items are appended to whichever menu is used.
    /// </summary>
    private void OnListMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        var entry = _list.GetItemAt(e.X, e.Y)?.Tag as BrowserFileEntry;
        if (entry is null) return;
        var configuredMenu = entry.IsDirectory ? _folderMenuFactory?.Invoke(entry.Path) : _fileMenuFactory?.Invoke(entry.Path);
        // A factory may return a menu that has already been disposed; it is then treated as
        // missing and the built-in items are used.
        if (configuredMenu?.IsDisposed == true) configuredMenu = null;
        var menu = configuredMenu ?? new ContextMenuStrip();
        if (configuredMenu is null)
        {
            var canOpen = entry.IsDirectory || _isOpenableFile?.Invoke(entry.Path) != false;
            menu.Items.Add(entry.IsDirectory ? "Open folder browser" : "Open file", null, (_, _) =>
            {
                if (entry.IsDirectory) _openFolder(entry.Path);
                else if (_isOpenableFile?.Invoke(entry.Path) ?? true) _openFile(entry.Path);
            }).Enabled = canOpen;
            if (!entry.IsDirectory)
                menu.Items.Add("Open containing folder", null, (_, _) => _openFolder(Path.GetDirectoryName(entry.Path)!));
        }
        if (entry.IsDirectory && _addToFavorites is not null)
            menu.Items.Add("Add folder to favorites", null, (_, _) => _addToFavorites(entry.Path));
        menu.Items.Add("Open in Explorer", null, (_, _) => OpenInExplorer(entry.Path));
        BrowserContextMenu.ShowTemporary(_list, menu, e.Location);
    }

    /// <summary>
    /// Uses the node under the pointer, not the selected node, so right-clicking does not change
    /// the selection; marker nodes have no path and get no menu.
    /// </summary>
    private void OnTreeMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        var path = _tree.GetNodeAt(e.Location)?.Tag as string;
        if (path is null) return;
        var configuredMenu = _folderMenuFactory?.Invoke(path);
        if (configuredMenu?.IsDisposed == true) configuredMenu = null;
        var menu = configuredMenu ?? new ContextMenuStrip();
        if (configuredMenu is null)
            menu.Items.Add("Open in file browser", null, (_, _) => _openFolder(path));
        if (_addToFavorites is not null)
            menu.Items.Add("Add folder to favorites", null, (_, _) => _addToFavorites(path));
        menu.Items.Add("Open in Explorer", null, (_, _) => OpenInExplorer(path));
        BrowserContextMenu.ShowTemporary(_tree, menu, e.Location);
    }

    /// <summary>
    /// Errors from opening Explorer are reported instead of thrown, so a failed launch does not
    /// escape the menu click.
    /// </summary>
    private void OpenInExplorer(string path)
    {
        try
        {
            BrowserFileSystem.OpenInExplorer(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or Win32Exception or InvalidOperationException)
        {
            _report(exception, "Open selected path in Windows Explorer");
        }
    }

    /// <summary>
    /// Opens a separate transfer prompt window under the same MDI parent; the layout key includes a
    /// new GUID so each prompt gets its own tracked entry. Errors while preparing the prompt are
    /// reported instead of thrown.
    /// </summary>
    private void OpenTransferPrompt(IEnumerable<string> paths, string destination)
    {
        try
        {
            var prompt = _documentFactory.Create<FileTransferPromptDocument>(_taskQueue, paths, destination, _report);
            prompt.MdiParent = MdiParent;
            _windowLayout.RestoreAndTrack(prompt, $"{nameof(FileTransferPromptDocument)}:{Guid.NewGuid():N}", FormWindowState.Normal, nameof(FileTransferPromptDocument));
            DocumentManuals.Append(prompt, "FileTransfer");
            prompt.Show();
            prompt.Activate();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _report(exception, "Prepare file transfer");
        }
    }
}
