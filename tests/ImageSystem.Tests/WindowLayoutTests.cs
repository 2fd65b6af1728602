/*
 * Checks that a window's placement persists across sessions: one form is tracked, moved and
 * closed, and a second service reading the same JSON file restores those bounds onto a new form.
 */
using ImageSystem.Document.Common;

namespace ImageSystem.Tests;

public class WindowLayoutTests
{
    [Fact]
    public void PlacementIsSavedOnCloseAndRestoredByTheNextSession() => TestUiThread.Run(() =>
    {
        var folder = Path.Combine(Path.GetTempPath(), "ImageSystemTests-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, "window-layout.json");
        try
        {
            var saved = new Rectangle(60, 40, 400, 300);
            using (var form = new Form())
            {
                // Tracking starts before Show. The bounds are set after Show, and Close is what
                // saves them.
                new WindowLayoutService(path).RestoreAndTrack(form, "Viewer");
                form.Show();
                form.Bounds = saved;
                form.Close();
            }

            using var restored = new Form();
            // The saved bounds are applied when tracking starts, so they are checked before Show.
            new WindowLayoutService(path).RestoreAndTrack(restored, "Viewer");
            Assert.Equal(saved, restored.Bounds);
            restored.Show();
            restored.Close();
            Assert.True(File.Exists(path));
        }
        finally
        {
            // The folder is removed even when an assertion fails.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    });
}
