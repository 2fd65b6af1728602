/*
 * Shows a context menu that cleans itself up: once the menu closes, its disposal is posted to the
 * owner's message queue instead of running inside the Closed handler.
 */
using System.Windows.Forms;

using Serilog;

namespace ImageSystem.Document.FileBrowser;

internal static class BrowserContextMenu
{
    public static void ShowTemporary(Control owner, ContextMenuStrip menu, Point location)
    {
        menu.Closed += (_, _) =>
        {
            // BeginInvoke needs a live window handle, so a disposed or handle-less owner skips the
            // deferred disposal.
            if (owner.IsDisposed || !owner.IsHandleCreated)
            {
                return;
            }

            try
            {
                owner.BeginInvoke(new Action(() =>
                {
                    if (!menu.IsDisposed)
                    {
                        menu.Dispose();
                    }
                }));
            }
            catch (InvalidOperationException exception)
            {
                Log.Debug(exception, "Could not defer disposal of a closed browser context menu");
            }
        };
        menu.Show(owner, location);
    }
}
