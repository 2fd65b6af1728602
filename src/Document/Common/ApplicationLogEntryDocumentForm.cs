/*
 * Presents a single log entry in a read-only window with two tabs. The Overview tab shows labelled
 * fields, while the Full event tab shows the same text the copy command places on the clipboard.
 * The toolbar button copies the entry and reports success or failure in the status strip. The
 * entry is fixed when the form is constructed, and nothing updates it afterwards.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Serilog.Events;
using ImageSystem.Services.Logging;

namespace ImageSystem.Document.Common;

public sealed class ApplicationLogEntryDocumentForm : Form
{
    private readonly ApplicationLogEntry _entry;
    private readonly ToolStripStatusLabel _status = new()
    {
        Spring = true,
        TextAlign = ContentAlignment.MiddleLeft,
    };

    public ApplicationLogEntryDocumentForm(ApplicationLogEntry entry)
    {
        _entry = entry ?? throw new ArgumentNullException(nameof(entry));
        // The title omits milliseconds and the offset, which the Date / time field shows in full.
        Text = $"Log entry — {entry.Timestamp.ToLocalTime():yyyy-MM-dd HH:mm:ss} — {entry.Level}";
        MinimumSize = new Size(640, 480);
        Size = new Size(980, 720);

        var toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        toolbar.Items.Add(new ToolStripButton("Copy full entry", null,
            (_, _) => CopyEntry()));

        var overview = new TabPage("Overview");
        // The layout docks to the top and sizes to its content inside an auto-scrolling panel.
        // Long field contents therefore scroll the panel rather than being squeezed into the tab.
        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Dock = DockStyle.Top,
            Padding = new Padding(12),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        AddField(
            layout,
            "Date / time",
            entry.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.CurrentCulture));
        AddField(layout, "Action", entry.Action ?? string.Empty);
        // AddField returns the value box, which lets the level field be tinted with the same
        // colour the log grid uses.
        AddField(layout, "Log level", entry.Level.ToString()).BackColor = GetLevelColor(entry.Level);
        AddField(layout, "Details", entry.Message, multiline: true);
        AddField(layout, "Properties", FormatProperties(entry.Properties), multiline: true);
        AddField(layout, "Exception", entry.Exception ?? string.Empty, multiline: true);

        var overviewScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        overviewScroll.Controls.Add(layout);
        overview.Controls.Add(overviewScroll);

        var fullText = new TabPage("Full event");
        fullText.Controls.Add(new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9f),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = entry.ToClipboardText(),
            WordWrap = true,
        });

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.AddRange([overview, fullText]);

        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);

        // The toolbar is added last, so it docks first and takes the top edge. The status strip
        // keeps the bottom, and the tabs fill what is left.
        Controls.Add(tabs);
        Controls.Add(statusStrip);
        Controls.Add(toolbar);

        DocumentManuals.Append(this, "LogEntry");
    }

    private static TextBox AddField(TableLayoutPanel layout, string label, string value, bool multiline = false)
    {
        // The post-increment yields the index of the new row: the first call uses row 0 and raises
        // RowCount to 1. A matching auto-size row style is added for each row.
        var row = layout.RowCount++;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            AutoSize = true,
            Padding = new Padding(0, 5, 8, 5),
            Text = label,
        }, 0, row);

        var box = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = multiline,
            ReadOnly = true,
            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
            Text = value,
            WordWrap = multiline,
        };
        // Multiline boxes get a fixed 90-pixel height with a vertical scrollbar, so a long message
        // or stack trace cannot stretch the row indefinitely.
        if (multiline)
            box.Height = 90;
        layout.Controls.Add(box, 1, row);
        return box;
    }

    /// <summary>
    /// A null dictionary yields an empty string. Otherwise keys are sorted case-insensitively, one
    /// per line; for example, {"b": "2", "A": "1"} becomes "A: 1" followed by "b: 2".
    /// </summary>
    private static string FormatProperties(IReadOnlyDictionary<string, string>? properties) =>
        properties is null
            ? string.Empty
            : string.Join(Environment.NewLine,
                properties.OrderBy(property => property.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(property => property.Key + ": " + property.Value));

    private void CopyEntry()
    {
        try
        {
            Clipboard.SetText(_entry.ToClipboardText());
            _status.Text = "Log entry copied to the clipboard.";
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            Serilog.Log.Error(ex, "Unable to copy an application log entry to the clipboard");
            _status.Text = "Unable to copy the log entry: " + ex.Message;
        }
    }

    /// <summary>
    /// This mapping must match the one in ApplicationLogDocumentForm so that a level has the same
    /// colour in both windows.
    /// </summary>
    private static Color GetLevelColor(LogEventLevel level) => level switch
    {
        LogEventLevel.Fatal => Color.LightCoral,
        LogEventLevel.Error => Color.MistyRose,
        LogEventLevel.Warning => Color.LemonChiffon,
        LogEventLevel.Information => Color.Honeydew,
        LogEventLevel.Debug => Color.AliceBlue,
        LogEventLevel.Verbose => Color.Lavender,
        _ => Color.Gainsboro,
    };
}
