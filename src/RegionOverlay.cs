/*
 * Covers the whole virtual screen with a borderless, topmost window that shows a frozen capture,
 * dimmed, and lets the user drag out a rectangle. During the drag the selection is kept in overlay
 * client coordinates and repainted undimmed, with a border and a size label. On a valid release it
 * is shifted by the virtual screen origin into screen coordinates. A right-click, Escape, or a
 * release of 2 px or less in either dimension closes with Cancel and an empty rectangle.
 */
using System.Drawing.Drawing2D;

namespace IPSnap;

/// <summary>
/// Fullskärmsfönster med frusen bild där användaren drar ut en region.
/// Returnerar vald rektangel i skärmkoordinater (virtuell skärm).
/// </summary>
internal sealed class RegionOverlay : Form
{
    private readonly Bitmap _frozen;
    /// <summary>
    /// Bounds is set to this rectangle with no border, so client pixels line up one to one with the
    /// frozen bitmap.
    /// </summary>
    private readonly Rectangle _virtual;
    private Point _start;
    private Rectangle _selection = Rectangle.Empty;
    private bool _dragging;

    public Rectangle SelectedScreenRect { get; private set; } = Rectangle.Empty;

    public RegionOverlay(Bitmap frozen)
    {
        _frozen = frozen;
        _virtual = SystemInformation.VirtualScreen;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = _virtual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        Cursor = Cursors.Cross;
        BackColor = Color.Black;
        KeyPreview = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Frusen bild som bakgrund.
        g.DrawImage(_frozen, 0, 0, _virtual.Width, _virtual.Height);

        // Mörk overlay utanför valet.
        using var shade = new SolidBrush(Color.FromArgb(110, 0, 0, 0));
        // The whole client area is shaded first, then the selection is redrawn from the frozen
        // image on top of that shade.
        g.FillRectangle(shade, ClientRectangle);

        // Drawing needs only more than 1 px, while accepting on release needs more than 2 px.
        if (_selection.Width > 1 && _selection.Height > 1)
        {
            // Rensa området i valet så man ser ursprungsbilden.
            // Source and destination are the same rectangle. This relies on the frozen bitmap
            // being pixel-for-pixel in overlay client coordinates.
            g.DrawImage(_frozen, _selection, _selection, GraphicsUnit.Pixel);

            using var border = new Pen(Color.FromArgb(190, 24, 35), 2f) { DashStyle = DashStyle.Solid };
            g.DrawRectangle(border, _selection);

            // Mått
            var size = $"{_selection.Width} x {_selection.Height}";
            using var font = new Font("Segoe UI", 9f, FontStyle.Bold);
            var ms = g.MeasureString(size, font);
            float lx = _selection.X;
            // The label sits 4 px above the selection; if that would go past the top edge, it
            // moves inside the selection instead.
            float ly = _selection.Y - ms.Height - 4;
            if (ly < 0) ly = _selection.Y + 4;
            using var tip = new SolidBrush(Color.FromArgb(200, 20, 20, 22));
            g.FillRectangle(tip, lx, ly, ms.Width + 8, ms.Height + 2);
            g.DrawString(size, font, Brushes.White, lx + 4, ly + 1);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _dragging = true;
            _start = e.Location;
            // Starta en tom rektangel vid startpunkten (koordinater relativt overlay)
            _selection = new Rectangle(e.X, e.Y, 0, 0);
        }
        else if (e.Button == MouseButtons.Right)
        {
            Cancel();
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_dragging) return;
        // Normalizes the rectangle so it can be dragged in any direction. Example: start (300,200)
        // and mouse (100,250) give x 100, y 200, w 200 and h 50.
        var x = Math.Min(_start.X, e.X);
        var y = Math.Min(_start.Y, e.Y);
        var w = Math.Abs(_start.X - e.X);
        var h = Math.Abs(_start.Y - e.Y);
        _selection = new Rectangle(x, y, w, h);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // A release with no left press on this window is ignored.
        if (e.Button != MouseButtons.Left || !_dragging) return;
        _dragging = false;

        if (_selection.Width > 2 && _selection.Height > 2)
        {
            // Example: a virtual origin of (-1920,0) and a selection at (100,50) give the screen
            // point (-1820,50).
            SelectedScreenRect = new Rectangle(
                _virtual.X + _selection.X,
                _virtual.Y + _selection.Y,
                _selection.Width,
                _selection.Height);
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            Cancel();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) Cancel();
        base.OnKeyDown(e);
    }

    private void Cancel()
    {
        SelectedScreenRect = Rectangle.Empty;
        DialogResult = DialogResult.Cancel;
        Close();
    }
}
