/*
 * Read-only viewer for a plain text file. Line endings are normalized for the TextBox, and the
 * status bar shows line and character counts.
 */
using ImageSystem.Document.Common;
using ImageSystem.Services.TaskProcessing;

namespace ImageSystem.Document.Text;

/// <summary>Shows a plain text file read-only.</summary>
public sealed class TextDocumentForm : SharedFileDocumentForm
{
    public TextDocumentForm(string path, BackgroundTaskQueue taskQueue, Action<Exception, string> reportFailure, bool wordWrap)
        : base(path, taskQueue, reportFailure)
    {
        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            WordWrap = wordWrap,
            ScrollBars = wordWrap ? ScrollBars.Vertical : ScrollBars.Both,
            Font = new Font(FontFamily.GenericMonospace, 9.5F)
        };
        var tabs = CreateTabs();
        tabs.TabPages.Add(new TabPage("Text") { Controls = { text } });
        InitializeDocument(tabs, "text", content =>
        {
            // A trailing newline yields a final empty entry, so "a\r\nb\n" counts as 3 lines.
            string[] lines = content.Replace("\r\n", "\n").Split('\n');
            text.Text = string.Join(Environment.NewLine, lines);
            Status.Text = $"{lines.Length:N0} lines, {content.Length:N0} characters";
        });
    }
}
