/*
 * Adds a read-only "Manual" tab to a document form, filled with an embedded Markdown manual
 * rendered to RTF.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ImageSystem;

internal static class DocumentManuals
{
    /// <summary>
    /// Finds the form's first tab control and reads the resource
    /// ImageSystem.Manuals.{manualName}.md, so "Editor" gives ImageSystem.Manuals.Editor.md. It
    /// throws InvalidOperationException when either one is missing.
    /// </summary>
    public static void Append(Form document, string manualName)
    {
        ArgumentNullException.ThrowIfNull(document);

        TabControl? tabs = FindTabControl(document);
        if (tabs is null)
        {
            throw new InvalidOperationException(
                $"The {document.GetType().Name} document does not expose a tab control for its manual.");
        }

        string resourceName = "ImageSystem.Manuals." + manualName + ".md";
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"The embedded document manual resource was not found: {resourceName}");
        // Honors a byte-order mark if one is present, otherwise reads the stream as UTF-8.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true);
        string markdown = reader.ReadToEnd();

        var rendered = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            DetectUrls = true,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(32, 33, 36),
            Font = new Font("Segoe UI", 10F),
            BorderStyle = BorderStyle.None,
            WordWrap = true,
            Rtf = ImageSystem.Document.Markdown.MarkdownDocumentForm.RenderMarkdownToRtf(markdown)
        };

        tabs.TabPages.Add(new TabPage("Manual")
        {
            Controls = { rendered }
        });
    }

    /// <summary>
    /// Depth-first search in child order: a control's descendants are searched before its later
    /// siblings, and the first tab control found is returned.
    /// </summary>
    private static TabControl? FindTabControl(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            if (control is TabControl tabs)
            {
                return tabs;
            }

            TabControl? found = FindTabControl(control);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }
}
