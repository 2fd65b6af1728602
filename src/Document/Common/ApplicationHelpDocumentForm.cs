/*
 * Opens a resizable window for the application manual, adding an empty tab control before passing
 * itself to DocumentManuals.Append with the key "Main".
 */
using System.Windows.Forms;

namespace ImageSystem.Document.Common;

public sealed class ApplicationHelpDocumentForm : Form
{
    public ApplicationHelpDocumentForm()
    {
        Text = "ImageSystem manual";
        Size = new Size(920, 720);
        MinimumSize = new Size(680, 500);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        Controls.Add(tabs);
        DocumentManuals.Append(this, "Main");
    }
}
