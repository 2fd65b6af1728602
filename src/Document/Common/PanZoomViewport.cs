/*
 * Turns mouse input on one control into a scale and an offset that the control's painting applies
 * through Transform. After every change it asks for a repaint through the supplied callback.
 * Attach may be called again for another control, because it first unhooks the previous one. The
 * scale stays between 1 and 16, so the view can zoom in but never out past its normal size.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ImageSystem.Document.Common;

/// <summary>
/// Mouse-driven zoom and pan for a painted control: the wheel zooms about the pointer, a left-button drag pans,
/// a double-click resets. The control paints through <see cref="Transform"/>.
/// </summary>
internal sealed class PanZoomViewport : IDisposable
{
    private const float MaximumScale = 16f;
    private Control? _control;
    private Action? _invalidate;
    private float _scale = 1f;
    private PointF _offset;
    private Point? _dragOrigin;

    /// <summary>
    /// Detaches from any earlier control first, so handlers are never hooked twice, even for the
    /// same control.
    /// </summary>
    public void Attach(Control control, Action invalidate)
    {
        Dispose();
        _control = control;
        _invalidate = invalidate;
        control.MouseWheel += OnMouseWheel;
        control.MouseDown += OnMouseDown;
        control.MouseMove += OnMouseMove;
        control.MouseUp += OnMouseUp;
        control.DoubleClick += OnDoubleClick;
    }

    /// <summary>Maps bounds in control coordinates to their zoomed and panned position.</summary>
    public RectangleF Transform(Rectangle bounds) => new(
        bounds.X * _scale + _offset.X,
        bounds.Y * _scale + _offset.Y,
        bounds.Width * _scale,
        bounds.Height * _scale);

    public void Dispose()
    {
        if (_control is null) return;
        _control.MouseWheel -= OnMouseWheel;
        _control.MouseDown -= OnMouseDown;
        _control.MouseMove -= OnMouseMove;
        _control.MouseUp -= OnMouseUp;
        _control.DoubleClick -= OnDoubleClick;
        _control = null;
        _invalidate = null;
    }

    private void OnMouseWheel(object? sender, MouseEventArgs e)
    {
        // Each wheel notch multiplies or divides the scale by 1.25 within the range 1 to 16; at a
        // limit the factor is 1 and the view does not move.
        float scale = Math.Clamp(e.Delta > 0 ? _scale * 1.25f : _scale / 1.25f, 1f, MaximumScale);
        float factor = scale / _scale;
        // Keeps the content under the pointer fixed. Example: going from scale 1 to 1.25 with the
        // pointer at x 100 and offset 0 gives offset 100 - 100 × 1.25 = -25, and content x 100
        // still lands at 100 × 1.25 - 25 = 100.
        _offset = new PointF(e.X - (e.X - _offset.X) * factor, e.Y - (e.Y - _offset.Y) * factor);
        _scale = scale;
        _invalidate?.Invoke();
    }

    private void OnMouseDown(object? sender, MouseEventArgs e)
    {
        // Only the left button starts a pan.
        if (e.Button == MouseButtons.Left) _dragOrigin = e.Location;
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        if (_dragOrigin is not Point origin) return;
        // Adds the movement since the last event, then makes this point the new origin, so the pan
        // follows the pointer step by step.
        _offset = new PointF(_offset.X + e.X - origin.X, _offset.Y + e.Y - origin.Y);
        _dragOrigin = e.Location;
        _invalidate?.Invoke();
    }

    /// <summary>
    /// Releasing any button ends the drag.
    /// </summary>
    private void OnMouseUp(object? sender, MouseEventArgs e) => _dragOrigin = null;

    private void OnDoubleClick(object? sender, EventArgs e)
    {
        // Restores the unzoomed, unpanned view and ends any drag in progress.
        _dragOrigin = null;
        _scale = 1f;
        _offset = PointF.Empty;
        _invalidate?.Invoke();
    }
}
