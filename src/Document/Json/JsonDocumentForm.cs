/*
 * Parses the loaded text into a JsonDocument and shows it as a lazily built tree. Each node that
 * has children first gets one placeholder child, so the expand glyph appears. BeforeExpand
 * replaces the placeholder with real child nodes. Selecting a node shows its element as indented
 * JSON. Each node's Tag holds its JsonElement, so the document stays alive in a field until the
 * form closes.
 */
using System.Text;
using System.Text.Json;
using ImageSystem.Document.Common;
using ImageSystem.Services.TaskProcessing;

namespace ImageSystem.Document.Json;

/// <summary>Shows a JSON file as a tree, with the selected node's JSON beside it.</summary>
public sealed class JsonDocumentForm : SharedFileDocumentForm
{
    /// <summary>
    /// Placeholder nodes are built from text alone, so their Tag is null; real nodes always carry a
    /// JsonElement Tag.
    /// </summary>
    private const string Placeholder = "...";
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false };
    private readonly TextBox _value = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Both,
        WordWrap = false,
        Font = new Font(FontFamily.GenericMonospace, 9.5F)
    };
    /// <summary>
    /// JsonElement values in the node Tags are valid only while this document is undisposed, which
    /// is why it is disposed on FormClosed.
    /// </summary>
    private JsonDocument? _document;

    public JsonDocumentForm(string path, BackgroundTaskQueue taskQueue, Action<Exception, string> reportFailure, WindowLayoutService layout)
        : base(path, taskQueue, reportFailure)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(900, 600), Panel1MinSize = 150, Panel2MinSize = 150 };
        split.Panel1.Controls.Add(_tree);
        split.Panel2.Controls.Add(_value);
        var tabs = CreateTabs();
        tabs.TabPages.Add(new TabPage("JSON") { Controls = { split } });
        _tree.BeforeExpand += (_, e) => AddChildren(e.Node);
        _tree.AfterSelect += (_, e) => _value.Text = e.Node?.Tag is JsonElement element ? Format(element) : string.Empty;
        InitializeDocument(tabs, "JSON", ShowJson);
        layout.TrackSplitterDistance(this, split, "JsonDocumentForm.Tree", 320);
        FormClosed += (_, _) => _document?.Dispose();
    }

    private void ShowJson(string json)
    {
        try
        {
            // Trailing commas and comments are accepted. On a parse failure the error is reported
            // and the tree stays empty.
            _document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        }
        catch (JsonException exception)
        {
            HandleFailure(exception, "Read JSON document");
            return;
        }

        TreeNode root = CreateNode(Path.GetFileName(FilePath), _document.RootElement);
        _tree.Nodes.Add(root);
        // Expanding raises BeforeExpand, which replaces the root's placeholder with its first
        // level of children.
        root.Expand();
        _tree.SelectedNode = root;
        // For example, "[1,2,3]" shows "7 characters; root [3 items]".
        Status.Text = $"{json.Length:N0} characters; root {Describe(_document.RootElement)}";
    }

    private static TreeNode CreateNode(string name, JsonElement element)
    {
        var node = new TreeNode(name + ": " + Describe(element)) { Tag = element };
        // Only an object with at least one property or a non-empty array gets a placeholder;
        // scalars and empty containers show no expand glyph.
        if (element.ValueKind == JsonValueKind.Object ? element.EnumerateObject().Any()
            : element.ValueKind == JsonValueKind.Array && element.GetArrayLength() > 0)
            node.Nodes.Add(Placeholder);
        return node;
    }

    private static void AddChildren(TreeNode? node)
    {
        // Runs only while the single child is the placeholder (null Tag). Later expansions find
        // real children and leave them alone, so children are built once.
        if (node?.Tag is not JsonElement element || node.Nodes.Count != 1 || node.Nodes[0].Tag is not null)
            return;
        node.Nodes.Clear();
        if (element.ValueKind == JsonValueKind.Object)
            node.Nodes.AddRange([.. element.EnumerateObject().Select(property => CreateNode(property.Name, property.Value))]);
        else
            node.Nodes.AddRange([.. element.EnumerateArray().Select((item, index) => CreateNode($"[{index}]", item))]);
    }

    /// <summary>
    /// Short label: {"a":1,"b":2} gives "{2 properties}", [1,2] gives "[2 items]", and a scalar
    /// gives its raw JSON text, so the string hi shows as "hi" with its quotes.
    /// </summary>
    private static string Describe(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => $"{{{element.EnumerateObject().Count()} properties}}",
        JsonValueKind.Array => $"[{element.GetArrayLength()} items]",
        _ => element.GetRawText()
    };

    /// <summary>
    /// The writer is disposed at the end of its using block, which flushes it before the stream is
    /// read. Relaxed escaping leaves non-ASCII letters and characters such as &lt; and &amp;
    /// readable. Line endings are then made platform newlines for the TextBox.
    /// </summary>
    private static string Format(JsonElement element)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            element.WriteTo(writer);
        return Encoding.UTF8.GetString(stream.ToArray()).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
    }
}
