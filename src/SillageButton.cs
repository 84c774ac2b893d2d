/*
 * Draws a flat button entirely by hand. Every pixel is painted in OnPaint: the nearest opaque
 * ancestor colour, a rounded gradient body, an optional focus ring, an icon and ellipsized text.
 * The mouse and focus overrides only update the hover and pressed flags and call Invalidate, so
 * each paint reads the current state. Outline builds the rounded rectangle shared with
 * RoundedUi.Surface. GlyphFor turns a label into a glyph name, which DrawGlyph renders in a
 * 24-unit box scaled to the icon size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class SillageButton : Button
{
    private readonly string glyph;
    private bool hover, pressed;
    private readonly bool primary;

    public SillageButton(string text, string glyph, bool primary)
    {
        Text = text; this.glyph = glyph; this.primary = primary;
        AutoSize = true; Height = 31; MinimumSize = new Size(0, 31);
        Padding = new Padding(11, 0, 11, 0);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        ForeColor = primary ? Color.FromArgb(39, 20, 46) : Color.FromArgb(251, 224, 251);
        BackColor = primary ? Color.FromArgb(251, 175, 144) : Color.FromArgb(72, 43, 91);
        // Opaque stops the base class from painting a background, which is why OnPaint fills the
        // whole client area itself first.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    public override Size GetPreferredSize(Size proposed)
    {
        Size text = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        // Width is the text plus padding plus a fixed 39 pixels, and height is at least the
        // 31-pixel minimum. For example, text measured at 60x15 with the default 11+11 padding
        // gives 60+22+39 = 121 wide and max(31, 25) = 31 high.
        return new Size(text.Width + Padding.Horizontal + 39, Math.Max(MinimumSize.Height, text.Height + 10));
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = pressed = false; Invalidate(); }
    /// <summary>
    /// Only the left button sets pressed, so a right-click draws no pressed state.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed = e.Button == MouseButtons.Left; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    private Color SurroundingColor()
    {
        // Walks up the parents and returns the first fully opaque BackColor. If no ancestor has
        // one, it falls back to the fixed dark colour below.
        for (Control c = Parent; c != null; c = c.Parent) if (c.BackColor.A == 255) return c.BackColor;
        return Color.FromArgb(30, 17, 40);
    }
    protected override void OnParentBackColorChanged(EventArgs e) { base.OnParentBackColorChanged(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Filled before the size check, so even a tiny button shows its surroundings. It also
        // colours the corners left outside the rounded body.
        using (var background = new SolidBrush(SurroundingColor())) g.FillRectangle(background, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        if (Width < 5 || Height < 5) return;
        Color top = !Enabled ? Color.FromArgb(59, 42, 70) : primary ? Color.FromArgb(255, 199, 168) : Color.FromArgb(101, 65, 123);
        Color bottom = !Enabled ? Color.FromArgb(50, 35, 61) : primary ? Color.FromArgb(241, 153, 124) : Color.FromArgb(73, 44, 91);
        // Hover lightens only the top stop, giving a brighter upper edge. When the button is also
        // pressed, the darkening on the next line applies on top of this.
        if (Enabled && hover) top = ControlPaint.Light(top, 0.14f);
        if (Enabled && pressed) { top = ControlPaint.Dark(top, 0.12f); bottom = ControlPaint.Dark(bottom, 0.12f); }
        Color text = Enabled ? ForeColor : Color.FromArgb(183, 157, 189);
        RectangleF body = new RectangleF(1, 1, Width - 2, Height - 2);
        // Capped at 20 and at the shorter side of the body; a 31-high button has a 29-high body,
        // so it gets diameter 20.
        float diameter = Math.Min(20, Math.Min(body.Width, body.Height));
        using (GraphicsPath path = Outline(body, diameter))
        using (LinearGradientBrush brush = new LinearGradientBrush(body, top, bottom, LinearGradientMode.Vertical)) g.FillPath(brush, path);
        // The ring sits 2.25 pixels inside the body with a diameter 4 smaller, and it is skipped
        // when the body is 9 pixels or less.
        if (Focused && ShowFocusCues && body.Width > 9 && body.Height > 9)
            using (GraphicsPath path = Outline(RectangleF.Inflate(body, -2.25f, -2.25f), Math.Min(diameter - 4, Math.Min(body.Width - 4.5f, body.Height - 4.5f))))
            using (Pen pen = new Pen(Color.FromArgb(253, 226, 245), 1.25f)) g.DrawPath(pen, path);
        // Outside refresh-disks the size is Font.Height+7 clamped to 22..32; with Font.Height 15
        // that gives 22. The next line then caps it at Height-8, which is 23 for a 31-high button.
        int icon = glyph == "refresh-disks" ? Font.Height + 3 : Math.Max(22, Math.Min(32, Font.Height + 7));
        icon = Math.Min(icon, Height - 8);
        // Centres the icon vertically in the body; with body height 29 and icon 22 the top is
        // (29-22)/2+1 = 4.
        int left = 11, iconTop = ((int)body.Height - icon) / 2 + 1;
        if (Image == null) DrawGlyph(g, glyph, text, new RectangleF(left, iconTop, icon, icon));
        else { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(Image, new Rectangle(left, iconTop, icon, icon)); }
        // Text starts 9 pixels after the icon, and its width is kept at least 1 so a narrow button
        // still gets a valid rectangle.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(left + icon + 9, 0, Math.Max(1, Width - left - icon - 18), Height), text,
            TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
    /// <summary>
    /// Adds one corner arc at a time, clockwise from the top-left, and closes the figure. Callers
    /// clamp the diameter to the shorter side so opposite arcs do not overlap.
    /// </summary>
    internal static GraphicsPath Outline(RectangleF rectangle, float diameter)
    {
        var r = rectangle; var path = new GraphicsPath();
        path.AddArc(r.Left, r.Top, diameter, diameter, 180, 90);
        path.AddArc(r.Right - diameter, r.Top, diameter, diameter, 270, 90);
        path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(r.Left, r.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
    /// <summary>
    /// Checks run in order and the first match wins. For example, a label containing "dossier" and
    /// "rapport" returns "folder" before the "file" test is reached. Anything unmatched becomes
    /// "check", which DrawGlyph renders through its default case.
    /// </summary>
    internal static string GlyphFor(string label)
    {
        if (label.StartsWith("Nouveau")) return "folder-plus";
        if (label.StartsWith("Actualiser")) return "refresh";
        if (label.StartsWith("Choisir") || label.IndexOf("dossier", StringComparison.OrdinalIgnoreCase) >= 0 || label.Contains("journal")) return "folder";
        if (label.Contains("Fichiers") || label.Contains("rapport")) return "file";
        if (label.StartsWith("Retirer")) return "trash";
        if (label.StartsWith("Ajouter")) return "plus";
        if (label.Contains("éteindre")) return "power";
        if (label.StartsWith("Relancer") || label.StartsWith("Lancer") || label.StartsWith("Installer")) return "play";
        if (label.StartsWith("Réduire")) return "down";
        if (label.StartsWith("Fermer")) return "close";
        return "check";
    }
    private static Color C(int red, int green, int blue) { return Color.FromArgb(red, green, blue); }
    /// <summary>
    /// Fills a rounded tile with a diagonal gradient, running from shine at the top-left to shade
    /// at the bottom-right.
    /// </summary>
    private static void Tile(Graphics g, RectangleF rect, float corner, Color shine, Color shade)
    {
        using (GraphicsPath path = Outline(rect, corner))
        using (LinearGradientBrush brush = new LinearGradientBrush(rect, shine, shade, LinearGradientMode.ForwardDiagonal)) g.FillPath(brush, path);
    }
    /// <summary>
    /// Draws in the 24-unit space that DrawGlyph has already set up. Any name beginning with
    /// "folder" gets the folder shape, "file" gets the page, and every other name falls through to
    /// the waste basket.
    /// </summary>
    private static void DepthIcon(Graphics g, string name)
    {
        using (var shadow = new SolidBrush(Color.FromArgb(100, 33, 17, 45))) g.FillEllipse(shadow, 3, 18.5f, 18, 4);
        if (name.StartsWith("folder", StringComparison.Ordinal))
        {
            Tile(g, new RectangleF(3, 4, 9, 8), 4, C(253, 215, 169), C(201, 112, 120));
            Tile(g, new RectangleF(3, 7, 18, 13), 5, C(221, 170, 248), C(111, 56, 151));
            using (var cushionShape = new GraphicsPath())
            {
                cushionShape.AddPolygon(new[] { new PointF(4, 11), new PointF(22, 10), new PointF(19, 19), new PointF(6, 21) });
                using (var cushion = new LinearGradientBrush(new RectangleF(4, 10, 18, 11), C(247, 198, 254), C(143, 78, 188), 65))
                    g.FillPath(cushion, cushionShape);
            }
            using (var seam = new Pen(C(255, 188, 139), 2) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawBezier(seam, 6, 17, 11, 12, 14, 18, 20, 12);
            if (name == "folder-plus")
            {
                Tile(g, new RectangleF(14, 11, 9, 9), 9, C(255, 229, 190), C(224, 136, 105));
                using (var mark = new Pen(C(98, 51, 111), 1.2f)) { g.DrawLine(mark, 16.5f, 15.5f, 20.5f, 15.5f); g.DrawLine(mark, 18.5f, 13.5f, 18.5f, 17.5f); }
            }
        }
        else if (name == "file")
        {
            Tile(g, new RectangleF(4, 5, 13, 15), 5, C(201, 145, 250), C(110, 58, 160));
            Tile(g, new RectangleF(8, 3, 13, 18), 5, C(255, 235, 200), C(220, 145, 149));
            using (var face = new SolidBrush(C(255, 245, 225))) g.FillPolygon(face, new[] { new PointF(15, 3.5f), new PointF(20, 8.5f), new PointF(15, 8.5f) });
            using (var text = new Pen(C(150, 72, 139), 1.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(text, 11, 12, 18, 12); g.DrawLine(text, 11, 16, 16, 16);
            }
        }
        else // waste basket
        {
            Tile(g, new RectangleF(6, 7, 12, 14), 5, C(224, 166, 244), C(102, 51, 139));
            Tile(g, new RectangleF(4, 5, 16, 4), 3.5f, C(255, 223, 183), C(220, 136, 123));
            Tile(g, new RectangleF(9, 3, 6, 3), 2, C(255, 235, 201), C(209, 127, 130));
            using (var strips = new Pen(C(250, 214, 252), 1.35f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            { g.DrawLine(strips, 10, 11, 10.4f, 17); g.DrawLine(strips, 14, 11, 13.6f, 17); }
        }
    }
    private static void DrawGlyph(Graphics g, string name, Color color, RectangleF bounds)
    {
        // All transforms are undone in finally, including after the early return for depth icons,
        // so the text drawn afterwards is not scaled.
        GraphicsState state = g.Save();
        try
        {
            g.TranslateTransform(bounds.X, bounds.Y);
            g.ScaleTransform(bounds.Width / 24f, bounds.Height / 24f);
            // These four names get a shaded multi-tile icon instead of a stroked symbol on a tile.
            if (name == "folder" || name == "folder-plus" || name == "file" || name == "trash") { DepthIcon(g, name); return; }
            Tile(g, new RectangleF(2, 2.5f, 20, 20), 8, C(192, 133, 217), C(97, 47, 130));
            if (name == "clock" || name == "play" || name == "power")
            {
                // Keep circular/transport symbols inside the lavender tile instead of
                // letting their round ends touch its edge.
                g.TranslateTransform(12 - 12 * 0.72f, 12.5f - 12 * 0.72f); g.ScaleTransform(0.72f, 0.72f);
            }
            // Strokes use this fixed colour in every state, whatever colour is passed in.
            color = C(255, 234, 215);
            using (var pen = new Pen(color, 1.85f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                // Reads a flat x,y array as points and draws them as one polyline.
                Action<float[]> lines = delegate(float[] coordinates) {
                    PointF[] points = new PointF[coordinates.Length / 2];
                    for (int i = 0; i < points.Length; i++) points[i] = new PointF(coordinates[i * 2], coordinates[i * 2 + 1]);
                    g.DrawLines(pen, points); };
                switch (name)
                {
                    case "folder": lines(new float[] { 3, 18, 3, 6, 9, 6, 11, 8, 21, 8, 21, 18, 3, 18 }); break;
                    case "file": lines(new float[] { 6, 3, 14, 3, 18, 7, 18, 21, 6, 21, 6, 3 }); lines(new float[] { 10, 12, 14, 12 }); lines(new float[] { 10, 16, 14, 16 }); break;
                    case "refresh": g.DrawArc(pen, 4, 4, 16, 16, 30, 285); lines(new float[] { 14, 7, 19, 7, 19, 2 }); break;
                    case "refresh-disks":
                        using (var back = new Pen(Color.FromArgb(115, 58, 27, 79), 2.4f)) g.DrawArc(back, 6, 7, 13, 12, 32, 290);
                        g.DrawArc(pen, 5.5f, 5.5f, 13, 13, 32, 290); lines(new float[] { 14, 8, 18, 8, 18, 4 });
                        break;
                    case "clock": g.DrawEllipse(pen, 3, 3, 18, 18); lines(new float[] { 12, 7, 12, 12, 16, 14 }); break;
                    case "power": g.DrawArc(pen, 4, 6, 16, 15, -45, 270); lines(new float[] { 12, 3, 12, 11 }); break;
                    case "play": lines(new float[] { 8, 4, 19, 12, 8, 20, 8, 4 }); break;
                    case "arrow": lines(new float[] { 7, 17, 17, 7 }); lines(new float[] { 9, 7, 17, 7, 17, 15 }); break;
                    case "disk": g.DrawRectangle(pen, 6, 7, 12, 10); lines(new float[] { 6, 13, 18, 13, 14, 13 }); break;
                    case "down": lines(new float[] { 12, 4, 12, 17, 6, 11 }); lines(new float[] { 12, 17, 18, 11 }); break;
                    case "close": lines(new float[] { 6, 6, 18, 18 }); lines(new float[] { 18, 6, 6, 18 }); break;
                    case "plus": lines(new float[] { 12, 5, 12, 19 }); lines(new float[] { 5, 12, 19, 12 }); break;
                    case "minus": lines(new float[] { 5, 12, 19, 12 }); break;
                    default: lines(new float[] { 5, 12, 10, 17, 19, 7 }); break;
                }
            }
        }
        finally { g.Restore(state); }
    }
}
