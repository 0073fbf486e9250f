/*
 * Shows a captured bitmap in a resizable dialog where the user can draw highlighter strokes and
 * arrows over it, erase or undo them, and then choose upload, copy or cancel. The form builds the
 * bottom toolbar and routes button clicks and keys to the nested view. The view keeps strokes as
 * point lists in the bitmap's own pixel coordinates. Each paint recomputes a fit-to-window scale
 * and centering offset, which converts mouse input into image space and stroke points back into
 * control space. After closing, the caller reads Choice and can call RenderResult for a copy of
 * the bitmap with the strokes drawn at scale 1.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace IPSnap;

/// <summary>
/// Förhandsgranskning med markering: gul/röd överstrykare, pil, sudd och ångra.
/// Markeringarna sparas som vektorer och ritas ovanpå bilden (inte i den).
/// Ritningen sker i bildens egna koordinater, så upplösningen bevaras helt.
/// </summary>
internal sealed class PreviewForm : Form
{
    /// <summary>
    /// All stroke state lives in the view; HasAnnotations and RenderResult only forward to it.
    /// </summary>
    private readonly ImageView _view;

    /// <summary>
    /// Assigned only in Pick, so closing the window any other way, such as the title-bar close box,
    /// leaves it at its earlier value.
    /// </summary>
    public PreviewChoice Choice { get; private set; }

    /// <summary>True om användaren ritat/sudlat något.</summary>
    public bool HasAnnotations => _view.HasStrokes;

    /// <summary>Bilden med markeringarna inbakade i den sparade upplösningen.</summary>
    public Bitmap RenderResult() => _view.Render();

    /// <summary>
    /// The alpha of 170 and 200 makes marker strokes translucent so the image shows through;
    /// arrowheads ignore this alpha and are drawn opaque.
    /// </summary>
    private static readonly Color Yellow = Color.FromArgb(170, 255, 208, 0);
    private static readonly Color Red = Color.FromArgb(200, 214, 36, 42);

    public PreviewForm(Bitmap image)
    {
        Text = "IPSnap – Förhandsgranskning";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(23, 23, 26);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9f);
        KeyPreview = true;
        MinimumSize = new Size(760, 340);

        // Skala ned bara om skärmen kräver det.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The 56 px reserved here is the toolbar height. Example: a 1920x1040 work area and a
        // 3000x1000 image give maxW 1689.6 and maxH 838.4, ratios 0.563 and 0.838, so scale 0.563
        // and a 1689x563 image area.
        var maxW = area.Width * 0.88;
        var maxH = area.Height * 0.86 - 56;
        // The outer Math.Min with 1.0 means the window is never sized larger than the image's
        // native size.
        var scale = Math.Min(1.0, Math.Min(maxW / image.Width, maxH / image.Height));
        // These floors keep room for the toolbar on tiny captures; the view has no cap at scale 1,
        // so a small image is drawn enlarged to fill that space.
        var imgW = Math.Max(740, (int)(image.Width * scale));
        var imgH = Math.Max(240, (int)(image.Height * scale));
        ClientSize = new Size(imgW, imgH + 56);

        _view = new ImageView(image, Yellow) { Dock = DockStyle.Fill };

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.FromArgb(28, 28, 32) };

        // Verktygsrad (visas bara i förhandsgranskningen)
        const int by = 11;
        // Each tool button sits 4 px after the previous one, so the group ends at x 316, the right
        // edge of the undo button.
        var btnYellow = ToolButton("Gul", 48, 12, by, Color.FromArgb(230, 200, 0), Color.Black);
        var btnRed = ToolButton("Röd", 48, 64, by, Color.FromArgb(200, 40, 42), Color.White);
        var btnArrow = ToolButton("↗ Pil", 56, 116, by, Color.FromArgb(45, 45, 50), Color.White);
        var btnEraser = ToolButton("Sudda", 62, 176, by, Color.FromArgb(45, 45, 50), Color.White);
        var btnUndo = ToolButton("↶ Ångra", 74, 242, by, Color.FromArgb(45, 45, 50), Color.White);
        // Undo is left out because it is an action, not a mode, and never gets the active border.
        var toolButtons = new[] { btnYellow, btnRed, btnArrow, btnEraser };
        void HighlightTool(Button active)
        {
            foreach (var b in toolButtons)
            {
                b.FlatAppearance.BorderColor = ReferenceEquals(b, active) ? Color.White : Color.FromArgb(70, 70, 74);
                b.FlatAppearance.BorderSize = ReferenceEquals(b, active) ? 2 : 1;
            }
        }
        // Picking a colour also switches back to the marker; the arrow tool keeps whichever colour
        // was chosen last.
        btnYellow.Click += (_, _) => { _view.CurrentColor = Yellow; _view.CurrentTool = Tool.Marker; HighlightTool(btnYellow); };
        btnRed.Click += (_, _) => { _view.CurrentColor = Red; _view.CurrentTool = Tool.Marker; HighlightTool(btnRed); };
        btnArrow.Click += (_, _) => { _view.CurrentTool = Tool.Arrow; HighlightTool(btnArrow); };
        btnEraser.Click += (_, _) => { _view.CurrentTool = Tool.Eraser; HighlightTool(btnEraser); };
        btnUndo.Click += (_, _) => _view.Undo();
        // Matches the view's starting state, which is the yellow colour and the marker tool.
        HighlightTool(btnYellow);

        // Huvudknappar, högerjusterade
        var btnUpload = MakeButton("⬆ Ladda upp & dela", 158, primary: true);
        var btnCopy = MakeButton("📋 Kopiera bild", 126, primary: false);
        var btnCancel = MakeButton("Avbryt", 82, primary: false);
        foreach (var b in new[] { btnUpload, btnCopy, btnCancel }) { b.Top = by; b.Anchor = AnchorStyles.Top | AnchorStyles.Right; }
        void PositionButtons()
        {
            // Right-aligns Cancel 12 px from the edge, then places each button 8 px left of the
            // one before; the order matters because each line reads the previous button's Left.
            btnCancel.Location = new Point(bar.ClientSize.Width - 12 - btnCancel.Width, by);
            btnCopy.Location = new Point(btnCancel.Left - 8 - btnCopy.Width, by);
            btnUpload.Location = new Point(btnCopy.Left - 8 - btnUpload.Width, by);
        }
        // Only resizes move the group, so the explicit call after the controls are added handles
        // the first layout. At the 740 px minimum client width the group starts at x 346, clear of
        // the undo button.
        bar.Resize += (_, _) => PositionButtons();

        btnUpload.Click += (_, _) => Pick(PreviewChoice.Upload);
        btnCopy.Click += (_, _) => Pick(PreviewChoice.Copy);
        btnCancel.Click += (_, _) => Pick(PreviewChoice.Cancel);

        bar.Controls.AddRange(new Control[] { btnYellow, btnRed, btnArrow, btnEraser, btnUndo, btnUpload, btnCopy, btnCancel });
        // The view is added before the bar because docking is applied in reverse order. The bar
        // takes the bottom strip first and the filled view gets only the remaining space.
        Controls.Add(_view);
        Controls.Add(bar);
        PositionButtons();
        // Enter chooses upload. Escape reaches Pick(Cancel) through either the cancel button or
        // OnKeyDown, so the result is the same either way.
        AcceptButton = btnUpload;
        CancelButton = btnCancel;
    }

    /// <summary>
    /// Tool buttons get fixed absolute positions, while the main buttons are placed by
    /// PositionButtons.
    /// </summary>
    private static Button ToolButton(string text, int w, int x, int y, Color bg, Color fg)
    {
        var b = new Button
        {
            Text = text,
            Size = new Size(w, 34),
            Location = new Point(x, y),
            FlatStyle = FlatStyle.Flat,
            BackColor = bg,
            ForeColor = fg
        };
        b.FlatAppearance.BorderColor = Color.FromArgb(70, 70, 74);
        return b;
    }

    /// <summary>
    /// Sets no location, because PositionButtons places these buttons. The primary button gets a
    /// red fill and no border.
    /// </summary>
    private Button MakeButton(string text, int width, bool primary)
    {
        var b = new Button
        {
            Text = text,
            Size = new Size(width, 34),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White
        };
        if (primary)
        {
            b.BackColor = Color.FromArgb(190, 24, 35);
            b.FlatAppearance.BorderSize = 0;
        }
        else
        {
            b.FlatAppearance.BorderColor = Color.FromArgb(70, 70, 74);
        }
        return b;
    }

    /// <summary>
    /// Upload and Copy both yield DialogResult.OK, so callers tell them apart through Choice.
    /// Choice is set before Close so it is already readable when the dialog returns.
    /// </summary>
    private void Pick(PreviewChoice choice)
    {
        Choice = choice;
        DialogResult = choice == PreviewChoice.Cancel ? DialogResult.Cancel : DialogResult.OK;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // These keys reach the form even while a toolbar button has focus only because KeyPreview
        // is set in the constructor.
        if (e.KeyCode == Keys.Escape) Pick(PreviewChoice.Cancel);
        else if (e.Control && e.KeyCode == Keys.Z) _view.Undo();
        base.OnKeyDown(e);
    }

    private enum Tool { Marker, Arrow, Eraser }

    /// <summary>
    /// Width and Points are in image pixels, so the on-screen pen grows and shrinks with the view.
    /// Arrow strokes hold exactly two points, the start and the current end.
    /// </summary>
    private sealed class Stroke
    {
        public Color Color;
        public float Width;          // i bildpixlar
        public bool Arrow;
        public readonly List<PointF> Points = new(); // bildkoordinater
    }

    /// <summary>Ritar bilden + vektor-markeringarna i bildens egna koordinater.</summary>
    private sealed class ImageView : Control
    {
        /// <summary>
        /// The passed bitmap is only drawn from, never drawn on; Render draws strokes onto a copy.
        /// </summary>
        private readonly Bitmap _img;
        /// <summary>
        /// Scales the pen with image width, with a floor of 5. A 2200 px wide image gives 10, and
        /// an 800 px wide image gives 3.6, which is raised to 5.
        /// </summary>
        private readonly float _baseWidth;

        private readonly List<Stroke> _strokes = new();
        /// <summary>
        /// Holds the stroke being dragged. It joins _strokes only on mouse up, so Undo and the
        /// eraser never touch it.
        /// </summary>
        private Stroke? _current;
        private float _scale = 1f;
        private float _ox, _oy;     // förskjutning i kontroll-koordinater
        /// <summary>
        /// Hidden keeps the designer from serializing these runtime-only properties.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color CurrentColor { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Tool CurrentTool { get; set; } = Tool.Marker;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool HasStrokes => _strokes.Count > 0;
        public ImageView(Bitmap img, Color color)
        {
            _img = img;
            CurrentColor = color;
            _baseWidth = Math.Max(5f, _img.Width / 220f);
            DoubleBuffered = true;
            BackColor = Color.FromArgb(16, 16, 18);
            Cursor = Cursors.Cross;
        }

        /// <summary>
        /// The early return keeps a near-zero scale out of ToImage's division, and the last good
        /// values stay in use. Example: an 800x600 client and a 1600x900 image give scale min(0.5,
        /// 0.667) = 0.5, ox 0 and oy (600 - 450) / 2 = 75.
        /// </summary>
        private void UpdateTransform()
        {
            if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
            _scale = Math.Min(ClientSize.Width / (float)_img.Width, ClientSize.Height / (float)_img.Height);
            _ox = (ClientSize.Width - _img.Width * _scale) / 2f;
            _oy = (ClientSize.Height - _img.Height * _scale) / 2f;
        }

        /// <summary>
        /// Inverts the paint transform and clamps to the image bounds, inclusive of the far edge.
        /// It relies on the scale and offsets from the most recent paint.
        /// </summary>
        private PointF ToImage(Point p) => new(
            Math.Clamp((p.X - _ox) / _scale, 0f, _img.Width),
            Math.Clamp((p.Y - _oy) / _scale, 0f, _img.Height));

        protected override void OnPaint(PaintEventArgs e)
        {
            // Recomputing here is what makes resizes take effect, because OnResize only
            // invalidates.
            UpdateTransform();
            var g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The image is drawn first so that committed strokes, and then the live stroke, land
            // on top.
            g.DrawImage(_img, _ox, _oy, _img.Width * _scale, _img.Height * _scale);
            foreach (var s in _strokes) DrawStroke(g, s, _scale, _ox, _oy);
            if (_current != null) DrawStroke(g, _current, _scale, _ox, _oy);
        }

        /// <summary>
        /// Serves both on-screen painting and Render, which passes scale 1 and zero offsets, so the
        /// saved result matches what was shown.
        /// </summary>
        private static void DrawStroke(Graphics g, Stroke s, float scale, float ox, float oy)
        {
            if (s.Points.Count == 0) return;
            // The 1 px floor keeps strokes visible when the view is shrunk heavily.
            var w = Math.Max(1f, s.Width * scale);
            using var pen = new Pen(s.Color, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };

            var pts = new PointF[s.Points.Count];
            for (var i = 0; i < pts.Length; i++)
                pts[i] = new PointF(ox + s.Points[i].X * scale, oy + s.Points[i].Y * scale);

            // An arrow draws only the straight line from the first to the last point. Its head is
            // a triangle whose two back corners lie at ±0.5 rad from the line direction, at length
            // max(10, 3.2w); a 5 px pen gives a 16 px head.
            if (s.Arrow && pts.Length >= 2)
            {
                var start = pts[0];
                var end = pts[^1];
                g.DrawLine(pen, start, end);
                var angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
                var head = Math.Max(10f, w * 3.2f);
                var p1 = new PointF((float)(end.X - head * Math.Cos(angle - 0.5)), (float)(end.Y - head * Math.Sin(angle - 0.5)));
                var p2 = new PointF((float)(end.X - head * Math.Cos(angle + 0.5)), (float)(end.Y - head * Math.Sin(angle + 0.5)));
                // Forces full alpha so the arrowhead is opaque even though the line uses the
                // translucent colour.
                using var fill = new SolidBrush(Color.FromArgb(255, s.Color.R, s.Color.G, s.Color.B));
                g.FillPolygon(fill, new[] { end, p1, p2 });
            }
            else if (pts.Length == 1)
            {
                // A click without movement leaves a single point, which is drawn as a filled dot
                // of diameter w because DrawLines needs at least two points.
                var r = w / 2f;
                using var fill = new SolidBrush(s.Color);
                g.FillEllipse(fill, pts[0].X - r, pts[0].Y - r, w, w);
            }
            else
            {
                g.DrawLines(pen, pts);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button draws or erases; other buttons are passed straight to the base
            // handler.
            if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }
            var p = ToImage(e.Location);
            // The eraser acts on press and while dragging, and creates no stroke.
            if (CurrentTool == Tool.Eraser)
            {
                EraseAt(p);
            }
            else
            {
                _current = new Stroke
                {
                    Color = CurrentColor,
                    Width = _baseWidth,
                    Arrow = CurrentTool == Tool.Arrow
                };
                _current.Points.Add(p);
                // An arrow starts with two identical points; OnMouseMove then replaces the second
                // one, so the list stays at two.
                if (CurrentTool == Tool.Arrow) _current.Points.Add(p);
            }
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Uses a bit test because e.Button can combine several buttons during a move.
            if ((e.Button & MouseButtons.Left) == 0) { base.OnMouseMove(e); return; }
            var p = ToImage(e.Location);
            if (CurrentTool == Tool.Eraser)
            {
                EraseAt(p);
                Invalidate();
            }
            else if (_current != null)
            {
                if (_current.Arrow) _current.Points[^1] = p;
                else _current.Points.Add(p);
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // This runs on any button's release, so releasing another button mid-drag also commits
            // the stroke.
            if (_current != null)
            {
                // Marker strokes always hold at least one point, so they are always kept and a
                // bare click leaves a dot. Arrows are kept only if their ends are more than 4
                // image pixels apart, which drops accidental clicks.
                var keep = !_current.Arrow
                    ? _current.Points.Count > 0
                    : Dist(_current.Points[0], _current.Points[^1]) > 4f;
                if (keep) _strokes.Add(_current);
                _current = null;
                Invalidate();
            }
            base.OnMouseUp(e);
        }

        protected override void OnResize(EventArgs e)
        {
            // Triggers a repaint, which recomputes the transform for the new size.
            Invalidate();
            base.OnResize(e);
        }

        /// <summary>
        /// Removes only the last committed stroke. Strokes removed by the eraser are not recorded,
        /// so Undo cannot bring them back.
        /// </summary>
        public void Undo()
        {
            if (_strokes.Count > 0) { _strokes.RemoveAt(_strokes.Count - 1); Invalidate(); }
        }

        private void EraseAt(PointF p)
        {
            // The threshold is in image pixels: base width 5 gives 14. Because it is not adjusted
            // for the view scale, its on-screen reach shrinks as the image is zoomed out.
            var thresh = _baseWidth * 1.6f + 6f;
            // RemoveAll deletes every stroke within reach, so one click can remove several
            // overlapping strokes.
            _strokes.RemoveAll(s => StrokeHit(s, p, thresh));
        }

        /// <summary>
        /// A one-point stroke is tested by point distance; longer ones are tested per segment, so
        /// for an arrow that is its single drawn line. A stroke with no points never matches.
        /// </summary>
        private static bool StrokeHit(Stroke s, PointF p, float thresh)
        {
            if (s.Points.Count == 1) return Dist(s.Points[0], p) <= thresh;
            for (var i = 1; i < s.Points.Count; i++)
                if (SegDist(p, s.Points[i - 1], s.Points[i]) <= thresh) return true;
            return false;
        }

        private static float Dist(PointF a, PointF b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>
        /// Projects p onto segment ab and clamps t to [0, 1]. Example: a (0,0), b (10,0) and p
        /// (15,3) give t 1.5, clamped to 1, so the closest point is (10,0) at distance 5.83. A
        /// segment shorter than about 0.01 falls back to point distance to avoid dividing by zero.
        /// </summary>
        private static float SegDist(PointF p, PointF a, PointF b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var len2 = dx * dx + dy * dy;
            if (len2 < 1e-4f) return Dist(p, a);
            var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0f, 1f);
            return Dist(p, new PointF(a.X + t * dx, a.Y + t * dy));
        }

        /// <summary>Bilden med markeringarna inbakade i den ursprungliga upplösningen.</summary>
        public Bitmap Render()
        {
            // Each call returns a new bitmap built from a copy of the image, with the strokes at
            // scale 1 and zero offset so they land on their original pixels.
            var result = new Bitmap(_img);
            using var g = Graphics.FromImage(result);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (var s in _strokes) DrawStroke(g, s, 1f, 0f, 0f);
            return result;
        }
    }
}
