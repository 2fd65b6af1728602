/*
 * Draws a rolling line chart of the most recent 60 samples. Each sample holds one value per named
 * series. AddSample queues a sample, drops the oldest ones beyond 60 and asks for a repaint.
 * OnPaint then redraws the whole chart from that queue: border, title, grid, series lines, scale
 * label, unit, hint text and legend. Grid and lines are drawn inside the plot rectangle as
 * returned by the viewport's Transform. The viewport is attached in the constructor with
 * Invalidate as its callback.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ImageSystem.Document.Common;

/// <summary>
/// Small, dependency-free rolling line chart. The chart is intentionally simple so live telemetry remains
/// responsive on every Windows machine without requiring a new charting package.
/// </summary>
internal sealed class LiveChartControl : Control
{
    /// <summary>
    /// Series take colours by index modulo the array length, so a fifth series reuses the first
    /// colour.
    /// </summary>
    private static readonly Color[] ChartSeriesColors =
    [
        Color.FromArgb(38, 139, 210),
        Color.FromArgb(220, 80, 65),
        Color.FromArgb(46, 160, 100),
        Color.FromArgb(174, 113, 204)
    ];

    private readonly string[] _seriesNames;
    /// <summary>
    /// Oldest sample first. AddSample makes sure every entry has exactly one value per series,
    /// which lets OnPaint index sample[seriesIndex] without checks.
    /// </summary>
    private readonly Queue<double[]> _samples = new();
    /// <summary>
    /// When null, the vertical scale is recomputed from the queued samples on every paint.
    /// Otherwise it stays at this fixed value.
    /// </summary>
    private readonly double? _maximum;
    private readonly PanZoomViewport _viewport = new();

    public LiveChartControl(string title, string unit, double? maximum, params string[] seriesNames)
    {
        Title = title;
        Unit = unit;
        _maximum = maximum;
        _seriesNames = seriesNames;
        DoubleBuffered = true;
        BackColor = SystemColors.Window;
        ForeColor = SystemColors.ControlText;
        MinimumSize = new Size(260, 190);
        Size = new Size(390, 230);
        AccessibleName = title + "; mouse wheel zooms; drag pans; double-click resets";
        _viewport.Attach(this, Invalidate);
        // Disposes the viewport together with the control.
        Disposed += (_, _) => _viewport.Dispose();
    }

    private string Title { get; }

    private string Unit { get; }

    public void AddSample(params double[] values)
    {
        // A sample is silently dropped after disposal, or when its value count differs from the
        // series count. For example, two values for a three-series chart are ignored.
        if (IsDisposed || values.Length != _seriesNames.Length) return;

        // Keeps at most 60 samples. The 61st sample pushes out the oldest.
        _samples.Enqueue(values);
        while (_samples.Count > 60) _samples.Dequeue();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(BackColor);

        using Pen borderPen = new(SystemColors.ControlDark);
        graphics.DrawRectangle(borderPen, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));

        using Font titleFont = new(Font, FontStyle.Bold);
        TextRenderer.DrawText(graphics, Title, titleFont, new Rectangle(10, 7, Width - 20, 22), ForeColor);

        // The left margin of 42 leaves room for the scale label and the top margin of 38 for the
        // title. Math.Max keeps the size at least 1 on very small controls.
        Rectangle plotBounds = new(42, 38, Math.Max(1, Width - 55), Math.Max(1, Height - 76));
        RectangleF transformedPlotBounds = _viewport.Transform(plotBounds);
        GraphicsState plotState = graphics.Save();
        // Clips to the untransformed rectangle so zoomed or panned content cannot draw over the
        // labels and legend.
        graphics.SetClip(plotBounds);
        using Pen gridPen = new(Color.FromArgb(225, 228, 232));
        for (int index = 0; index <= 4; index++)
        {
            // Five horizontal lines, at 0, 25, 50, 75 and 100 percent of the height.
            float y = transformedPlotBounds.Top + transformedPlotBounds.Height * index / 4f;
            graphics.DrawLine(gridPen, transformedPlotBounds.Left, y, transformedPlotBounds.Right, y);
        }

        // The automatic scale is the largest value times 1.15, with a floor of 1 first. A peak of
        // 80 gives 92. An empty queue or a peak below 1 gives 1.15.
        double maximum = _maximum ?? Math.Max(1, _samples.SelectMany(sample => sample).DefaultIfEmpty(1).Max()) * 1.15;
        for (int seriesIndex = 0; seriesIndex < _seriesNames.Length; seriesIndex++)
        {
            PointF? previousPoint = null;
            int sampleIndex = 0;
            foreach (double[] sample in _samples)
            {
                // A single sample sits at the right edge. Otherwise samples spread evenly: with 60
                // samples, index 0 is at the left and index 59 at the right.
                float x = _samples.Count <= 1
                    ? transformedPlotBounds.Right
                    : transformedPlotBounds.Left + sampleIndex / (float)(_samples.Count - 1) * transformedPlotBounds.Width;
                // The clamp pins values above the maximum to the top and negative values to the
                // bottom. With a maximum of 100, a value of 50 lands at mid-height.
                float y = transformedPlotBounds.Bottom - (float)Math.Clamp(sample[seriesIndex] / maximum, 0, 1) * transformedPlotBounds.Height;
                PointF point = new(x, y);
                // The first point only seeds previousPoint, so a single sample draws no line.
                if (previousPoint is PointF last)
                {
                    using Pen seriesPen = new(ChartSeriesColors[seriesIndex % ChartSeriesColors.Length], 2);
                    graphics.DrawLine(seriesPen, last, point);
                }

                previousPoint = point;
                sampleIndex++;
            }
        }

        // Removes the clip so the labels outside the plot area can be drawn.
        graphics.Restore(plotState);
        TextRenderer.DrawText(graphics, $"{maximum:N0}", Font, new Point(3, plotBounds.Top - 7), SystemColors.GrayText);
        TextRenderer.DrawText(graphics, Unit, Font, new Rectangle(42, Height - 34, Width - 55, 18), SystemColors.GrayText);
        TextRenderer.DrawText(graphics, "Wheel: zoom · Drag: pan · Double-click: reset", Font, new Rectangle(Width - 210, 4, 205, 18), SystemColors.GrayText, TextFormatFlags.Right | TextFormatFlags.EndEllipsis);

        int legendX = 12;
        int legendY = Height - 18;
        for (int index = 0; index < _seriesNames.Length; index++)
        {
            using SolidBrush brush = new(ChartSeriesColors[index % ChartSeriesColors.Length]);
            graphics.FillRectangle(brush, legendX, legendY + 2, 9, 9);
            TextRenderer.DrawText(graphics, _seriesNames[index], Font, new Point(legendX + 13, legendY - 2), ForeColor);
            // Moves past the 9-pixel swatch, the gaps and the measured name width to place the
            // next entry.
            legendX += 18 + TextRenderer.MeasureText(_seriesNames[index], Font).Width;
        }
    }
}
