/*
 * Restyles every descendant of a root control, turning each TabControl into fixed-size owner-drawn
 * tabs and giving each DataGridView a flat colored column header. Apply walks the tree depth-first
 * and dispatches each control to StyleTabs or StyleGrid. StyleTabs wires DrawTab, which paints
 * each tab's background, border, optional icon and text, and rotates the text for left or right
 * alignment. Two weak tables remember which controls were already styled, so calling Apply again
 * on the same tree skips them and adds no second DrawItem handler.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using DrawingSize = System.Drawing.Size;

namespace ImageSystem.Document.Common;

/// <summary>
/// Applies a shared owner-drawn tab and grid header style to a control tree.
/// </summary>
public static class WinFormsDocumentStyler
{
    /// <summary>
    /// Keys are styled controls and the value is an unused marker; entries do not keep a control
    /// alive after it is otherwise unreferenced.
    /// </summary>
    private static readonly ConditionalWeakTable<TabControl, object> StyledTabs = new();
    private static readonly ConditionalWeakTable<DataGridView, object> StyledGrids = new();

    public static void Apply(Control root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // The root itself is never styled, because enumeration starts with its children.
        foreach (var control in EnumerateControls(root))
        {
            if (control is TabControl tabs)
            {
                StyleTabs(tabs);
            }
            else if (control is DataGridView grid)
            {
                StyleGrid(grid);
            }
        }
    }

    /// <summary>
    /// Pre-order traversal: each child is yielded before its own descendants, with one nested
    /// iterator per level of depth.
    /// </summary>
    private static IEnumerable<Control> EnumerateControls(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control nested in EnumerateControls(child))
                yield return nested;
        }
    }

    private static void StyleTabs(TabControl tabs)
    {
        // Without this check, a repeated Apply would subscribe DrawTab again and each tab would be
        // painted twice.
        if (StyledTabs.TryGetValue(tabs, out _))
            return;

        // Vertical tabs keep Normal appearance on a single line, while top or bottom tabs become
        // buttons that may wrap to several rows.
        var vertical = tabs.Alignment is TabAlignment.Left or TabAlignment.Right;
        tabs.Appearance = vertical ? TabAppearance.Normal : TabAppearance.Buttons;
        tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        // Fixed sizing gives every tab the same ItemSize whatever its title length, so DrawTab
        // trims long titles with an ellipsis.
        tabs.SizeMode = TabSizeMode.Fixed;
        tabs.Multiline = !vertical;
        tabs.ItemSize = vertical ? new DrawingSize(120, 32) : new DrawingSize(150, 32);
        tabs.Padding = vertical ? new Point(4, 4) : new Point(10, 4);
        tabs.DrawItem += DrawTab;
        StyledTabs.Add(tabs, new object());
    }

    private static void DrawTab(object? sender, DrawItemEventArgs args)
    {
        // Skips drawing when the sender is not a TabControl or the index is outside the current
        // page list.
        if (sender is not TabControl tabs || args.Index < 0 || args.Index >= tabs.TabPages.Count)
            return;

        var page = tabs.TabPages[args.Index];
        var selected = (args.State & DrawItemState.Selected) == DrawItemState.Selected;
        // The selected tab uses its page's BackColor so it blends into the page body, and other
        // tabs get a fixed light grey.
        var background = selected ? page.BackColor : Color.FromArgb(244, 246, 249);
        var border = selected ? Color.FromArgb(42, 105, 165) : Color.FromArgb(185, 193, 203);
        var foreground = selected ? Color.FromArgb(20, 55, 90) : Color.FromArgb(50, 57, 66);

        using var brush = new SolidBrush(background);
        using var pen = new Pen(border, selected ? 1.6F : 1F);
        args.Graphics.FillRectangle(brush, args.Bounds);
        // Width and height are reduced by 1 so the outline's right and bottom edges stay inside
        // Bounds.
        args.Graphics.DrawRectangle(pen, args.Bounds.X, args.Bounds.Y, args.Bounds.Width - 1, args.Bounds.Height - 1);

        if (tabs.Alignment is TabAlignment.Left or TabAlignment.Right)
        {
            // The origin moves to the tab centre and turns -90 degrees so text reads bottom to
            // top. The layout rectangle swaps width and height around that origin: a 32-wide,
            // 120-high tab gives a rectangle at (-60, -16), 120 by 32.
            var state = args.Graphics.Save();
            args.Graphics.TranslateTransform(args.Bounds.Left + args.Bounds.Width / 2F, args.Bounds.Top + args.Bounds.Height / 2F);
            args.Graphics.RotateTransform(-90);
            using var textBrush = new SolidBrush(foreground);
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            };
            args.Graphics.DrawString(page.Text, tabs.Font, textBrush,
                new RectangleF(-args.Bounds.Height / 2F, -args.Bounds.Width / 2F, args.Bounds.Height, args.Bounds.Width), format);
            // Restoring the saved state ensures the focus rectangle below is drawn unrotated.
            args.Graphics.Restore(state);
        }
        else
        {
            var textBounds = args.Bounds;
            var imageList = tabs.ImageList;
            if (imageList is not null && page.ImageIndex >= 0 && page.ImageIndex < imageList.Images.Count)
            {
                var imageY = args.Bounds.Y + (args.Bounds.Height - imageList.ImageSize.Height) / 2;
                imageList.Draw(args.Graphics, args.Bounds.X + 8, imageY, page.ImageIndex);
                // The icon sits 8 pixels in, so text starts 4 pixels past it and ends 2 pixels
                // short of the right edge. A 16-pixel icon moves the text 28 pixels right and
                // narrows it by 30.
                textBounds.X += imageList.ImageSize.Width + 12;
                textBounds.Width -= imageList.ImageSize.Width + 14;
            }
            else
            {
                // Without a valid icon, the text gets an even 8-pixel inset on both sides.
                textBounds.X += 8;
                textBounds.Width -= 16;
            }

            TextRenderer.DrawText(args.Graphics, page.Text, tabs.Font, textBounds, foreground,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        if ((args.State & DrawItemState.Focus) == DrawItemState.Focus)
            ControlPaint.DrawFocusRectangle(args.Graphics, Rectangle.Inflate(args.Bounds, -4, -4), foreground, background);
    }

    private static void StyleGrid(DataGridView grid)
    {
        if (StyledGrids.TryGetValue(grid, out _))
            return;

        grid.ColumnHeadersVisible = true;
        // Visual styles must be off, or the themed header renderer ignores the colors set below.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(224, 232, 241);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(30, 42, 56);
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        StyledGrids.Add(grid, new object());
    }
}
