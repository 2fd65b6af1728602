/*
 * Checks the live chart's mouse zoom, drag pan and double-click reset by rendering the control to
 * a bitmap after each gesture and comparing the images. The comparison assumes both bitmaps have
 * the same size and samples every second pixel on each axis, a quarter of the pixels. A change
 * that touches only skipped pixels therefore counts as unchanged.
 */
using ImageSystem.Document.Common;

namespace ImageSystem.Tests;

public sealed class LiveChartTests
{
    private static Bitmap Draw(Control control)
    {
        var bitmap = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
        return bitmap;
    }

    private static bool Same(Bitmap a, Bitmap b)
    {
        for (int x = 0; x < a.Width; x += 2)
            for (int y = 0; y < a.Height; y += 2)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
        return true;
    }

    [Fact]
    public void ChartZoomsWithTheWheelPansByDragAndResetsOnDoubleClick() => TestUiThread.Run(() =>
    {
        using var chart = new LiveChartControl("CPU", "%", 100, "Total", "Process");
        // Thirty samples per series: the first runs 0, 3, … 87 and the second falls 90, 88, … 32,
        // both within the 100 maximum.
        for (int index = 0; index < 30; index++) chart.AddSample(index * 3, 90 - index * 2);
        using Bitmap original = Draw(chart);

        // One wheel notch (delta 120) at (200, 120) zooms in, so the picture must differ from the
        // original.
        TestUiThread.Raise(chart, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 200, 120, 120));
        using Bitmap zoomed = Draw(chart);
        // Dragging with the left button from (200, 120) to (150, 100) pans the zoomed view, so the
        // picture changes again.
        TestUiThread.Raise(chart, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 200, 120, 0));
        TestUiThread.Raise(chart, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 150, 100, 0));
        TestUiThread.Raise(chart, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 150, 100, 0));
        using Bitmap panned = Draw(chart);
        TestUiThread.Raise(chart, "OnDoubleClick", EventArgs.Empty);
        using Bitmap reset = Draw(chart);
        // Five notches out from the reset view are expected to leave the picture unchanged, so
        // zooming out stops at the full view.
        for (int step = 0; step < 5; step++) TestUiThread.Raise(chart, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 200, 120, -120));
        using Bitmap zoomedOut = Draw(chart);

        Assert.False(Same(original, zoomed));
        Assert.False(Same(zoomed, panned));
        Assert.True(Same(original, reset));
        Assert.True(Same(original, zoomedOut));
    });

}
