using System.Reflection;
using ImageSystem.Document.Common;

public sealed class LiveChartTests
{
    private static void Raise(Control control, string method, EventArgs args)
        => typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [args]);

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
        for (int index = 0; index < 30; index++) chart.AddSample(index * 3, 90 - index * 2);
        using Bitmap original = Draw(chart);

        Raise(chart, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 200, 120, 120));
        using Bitmap zoomed = Draw(chart);
        Raise(chart, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 200, 120, 0));
        Raise(chart, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 150, 100, 0));
        Raise(chart, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 150, 100, 0));
        using Bitmap panned = Draw(chart);
        Raise(chart, "OnDoubleClick", EventArgs.Empty);
        using Bitmap reset = Draw(chart);

        Assert.False(Same(original, zoomed));
        Assert.False(Same(zoomed, panned));
        Assert.True(Same(original, reset));
    });

    [Fact]
    public void ViewportZoomsAboutThePointerAndNotBelowTheWholeChart() => TestUiThread.Run(() =>
    {
        using var surface = new Control();
        using var viewport = new PanZoomViewport();
        int invalidations = 0;
        viewport.Attach(surface, () => invalidations++);
        var bounds = new Rectangle(0, 0, 100, 100);

        Raise(surface, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 50, 50, 120));
        RectangleF zoomed = viewport.Transform(bounds);
        Assert.True(zoomed.Width > 100);
        Assert.Equal(50f, zoomed.Left + zoomed.Width / 2, 3);

        for (int step = 0; step < 5; step++) Raise(surface, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 50, 50, -120));
        Assert.Equal(new RectangleF(0, 0, 100, 100), viewport.Transform(bounds));
        Assert.Equal(6, invalidations);
    });
}
