using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

sealed class SillageButton : Button {
  readonly string glyph;
  bool hover, pressed;
  readonly bool primary;
  public SillageButton(string text, string glyph, bool primary) {
    Text = text; this.glyph = glyph; this.primary = primary;
    AutoSize = true;
    Height = 40;
    MinimumSize = new Size(0, 40);
    Padding = new Padding(11, 0, 11, 0);
    FlatStyle = FlatStyle.Flat;
    FlatAppearance.BorderSize = 0;
    Cursor = Cursors.Hand;
    ForeColor = primary ? Color.FromArgb(39, 20, 46) : Color.FromArgb(251, 224, 251);
    BackColor = primary ? Color.FromArgb(251, 175, 144) : Color.FromArgb(72, 43, 91);
    SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
  }
  public override Size GetPreferredSize(Size proposed) {
    Size text = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    // The width adds the padding plus 39 for the icon and gap. The height is the text height + 17,
    // but never below MinimumSize (40).
    return new Size(text.Width + Padding.Horizontal + 39, Math.Max(MinimumSize.Height, text.Height + 17));
  }
  protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
  /// <summary>
  /// Leaving the button also clears the pressed state, so it does not stay dark after a drag-out.
  /// </summary>
  protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = pressed = false; Invalidate(); }
  /// <summary>
  /// Only the left button shows the pressed look.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed = e.Button == MouseButtons.Left; Invalidate(); }
  protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
  protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
  protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
  Color SurroundingColor() {
    // Uses the nearest ancestor with a fully opaque background, because the control is painted
    // with ControlStyles.Opaque and must fill its own corners. If no such ancestor exists, a fixed
    // dark colour is used.
    for (Control current = Parent; current != null; current = current.Parent)
      if (current.BackColor.A == 255) return current.BackColor;
    return Color.FromArgb(30, 17, 40);
  }
  protected override void OnParentBackColorChanged(EventArgs e) { base.OnParentBackColorChanged(e); Invalidate(); }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    // The background is filled before the size check, so even a tiny button leaves no stale
    // pixels.
    using (SolidBrush background = new SolidBrush(SurroundingColor())) g.FillRectangle(background, ClientRectangle);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
    if (Width < 5 || Height < 5) return;

    Color start = !Enabled ? Color.FromArgb(59, 42, 70) : primary ? Color.FromArgb(255, 199, 168) : Color.FromArgb(101, 65, 123);
    Color end = !Enabled ? Color.FromArgb(50, 35, 61) : primary ? Color.FromArgb(241, 153, 124) : Color.FromArgb(73, 44, 91);
    if (Enabled && hover) start = ControlPaint.Light(start, 0.14f);
    if (Enabled && pressed) { start = ControlPaint.Dark(start, 0.12f); end = ControlPaint.Dark(end, 0.12f); }
    Color content = Enabled ? ForeColor : Color.FromArgb(183, 157, 189);
    RectangleF rectangle = new RectangleF(1, 1, Width - 2, Height - 2);
    // The corner diameter is capped at 20 and at the smaller side, so the arcs never overlap.
    float diameter = Math.Min(20f, Math.Min(rectangle.Width, rectangle.Height));
    using (GraphicsPath shape = Outline(rectangle, diameter))
    using (LinearGradientBrush fill = new LinearGradientBrush(rectangle, start, end, LinearGradientMode.Vertical))
      g.FillPath(fill, shape);
    // The focus ring is drawn only when there is room for the inset. Its diameter is 4 smaller,
    // which keeps it concentric with the outer shape.
    if (Focused && ShowFocusCues && rectangle.Width > 9 && rectangle.Height > 9) {
      RectangleF ring = RectangleF.Inflate(rectangle, -2.25f, -2.25f);
      using (GraphicsPath path = Outline(ring, Math.Min(diameter - 4, Math.Min(ring.Width, ring.Height))))
      using (Pen cue = new Pen(Color.FromArgb(253, 226, 245), 1.25f)) g.DrawPath(cue, path);
    }
    // The "refresh-disks" glyph is sized from the font alone. Every other glyph is kept between 22
    // and 32 px. For example, a font height of 13 gives 16 and 20 respectively.
    int icon = glyph == "refresh-disks"
      ? Font.Height + 3
      : Math.Max(22, Math.Min(32, Font.Height + 7));
    int iconX = 11, iconY = (int)(rectangle.Height - icon) / 2 + 1;
    if (Image == null) DrawGlyph(g, glyph, content, new RectangleF(iconX, iconY, icon, icon));
    else {
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      g.DrawImage(Image, new Rectangle(iconX, iconY, icon, icon));
    }
    // Text starts 9 px after the icon, and its width never falls below 1, so DrawText always gets
    // a valid rectangle.
    TextRenderer.DrawText(g, Text, Font, new Rectangle(iconX + icon + 9, 0, Math.Max(1, Width - iconX - icon - 18), Height), content, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
  }
  static GraphicsPath Outline(RectangleF rectangle, float diameter) {
    RectangleF rect = rectangle; GraphicsPath path = new GraphicsPath();
    path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
    path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
    path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
    path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
    path.CloseFigure(); return path;
  }
  /// <summary>
  /// Maps a French label to a glyph name by testing in order. The first match wins, and anything
  /// unmatched gets "check".
  /// </summary>
  internal static string GlyphFor(string label) {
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
  static Color C(int red, int green, int blue) { return Color.FromArgb(red, green, blue); }
  static void Tile(Graphics g, RectangleF rect, float corner, Color shine, Color shade) {
    using (GraphicsPath shape = Outline(rect, corner))
    using (LinearGradientBrush fill = new LinearGradientBrush(rect, shine, shade, LinearGradientMode.ForwardDiagonal))
      g.FillPath(fill, shape);
  }
  /// <summary>
  /// Draws in 24-unit coordinates. Names other than folder, folder-plus and file fall through to
  /// the trash drawing.
  /// </summary>
  static void DepthIcon(Graphics g, string name) {
    using (SolidBrush shadow = new SolidBrush(Color.FromArgb(100, 33, 17, 45))) g.FillEllipse(shadow, 3, 18.5f, 18, 4);
    if (name.StartsWith("folder", StringComparison.Ordinal)) {
      Tile(g, new RectangleF(3, 4, 9, 8), 4, C(253, 215, 169), C(201, 112, 120));
      Tile(g, new RectangleF(3, 7, 18, 13), 5, C(221, 170, 248), C(111, 56, 151));
      using (GraphicsPath paper = new GraphicsPath()) {
        paper.AddPolygon(new[] { new PointF(4,11), new PointF(22,10), new PointF(19,19), new PointF(6,21) });
        using (LinearGradientBrush fill = new LinearGradientBrush(new RectangleF(4,10,18,11), C(247,198,254), C(143,78,188), 65f)) g.FillPath(fill, paper);
      }
      using (Pen edge = new Pen(C(255,188,139), 2) { StartCap=LineCap.Round, EndCap=LineCap.Round }) g.DrawBezier(edge, 6,17, 11,12, 14,18, 20,12);
      if (name == "folder-plus") {
        Tile(g, new RectangleF(14, 11, 9, 9), 9, C(255,229,190), C(224,136,105));
        using (Pen gesture = new Pen(C(98,51,111), 1.2f)) { g.DrawLine(gesture, 16.5f, 15.5f, 20.5f, 15.5f); g.DrawLine(gesture, 18.5f, 13.5f, 18.5f, 17.5f); }
      }
    } else if (name == "file") {
      Tile(g, new RectangleF(4,5,13,15), 5, C(201,145,250), C(110,58,160));
      Tile(g, new RectangleF(8,3,13,18), 5, C(255,235,200), C(220,145,149));
      using (SolidBrush fold = new SolidBrush(C(255,245,225))) g.FillPolygon(fold, new[]{new PointF(15,3.5f),new PointF(20,8.5f),new PointF(15,8.5f)});
      using (Pen lines = new Pen(C(150,72,139),1.2f){StartCap=LineCap.Round,EndCap=LineCap.Round}) { g.DrawLine(lines,11,12,18,12); g.DrawLine(lines,11,16,16,16); }
    } else {
      Tile(g, new RectangleF(6,7,12,14), 5, C(224,166,244), C(102,51,139));
      Tile(g, new RectangleF(4,5,16,4), 3.5f, C(255,223,183), C(220,136,123));
      Tile(g, new RectangleF(9,3,6,3), 2, C(255,235,201), C(209,127,130));
      using (Pen ridge = new Pen(C(250,214,252),1.35f){StartCap=LineCap.Round,EndCap=LineCap.Round}) { g.DrawLine(ridge,10,11,10.4f,17); g.DrawLine(ridge,14,11,13.6f,17); }
    }
  }
  static void DrawGlyph(Graphics g, string name, Color color, RectangleF bounds) {
    GraphicsState state = g.Save();
    try {
      g.TranslateTransform(bounds.X, bounds.Y);
      // Icons are designed on a 24×24 grid and scaled to the bounds. The state is restored in
      // finally, so the transform never leaks.
      g.ScaleTransform(bounds.Width / 24f, bounds.Height / 24f);
      // These names get the multi-tile depth icons instead of a stroked glyph on a tile.
      if (name == "folder" || name == "folder-plus" || name == "file" || name == "trash") { DepthIcon(g, name); return; }
      Tile(g, new RectangleF(2, 2.5f, 20, 20), 8, C(192,133,217), C(97,47,130));
      // The colour passed in is overridden, so stroked glyphs always use this light colour on
      // their tile.
      color = C(255,234,215);
      using (Pen pen = new Pen(color, 1.85f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
        // Turns a flat x,y array into points. The array must hold an even number of values.
        Action<float[]> polyline = coordinates => { PointF[] points = new PointF[coordinates.Length/2]; for (int index = 0; index < points.Length; index++) points[index] = new PointF(coordinates[index*2], coordinates[index*2+1]); g.DrawLines(pen, points); };
        switch (name) {
          case "refresh": g.DrawArc(pen, 4,4,16,16,30,285); polyline(new float[]{14,7,19,7,19,2}); break;
          case "refresh-disks":
            using (Pen recurrence = new Pen(Color.FromArgb(115,58,27,79), 2.4f)) g.DrawArc(recurrence,6,7,13,12,32,290);
            g.DrawArc(pen, 5.5f,5.5f,13f,13f,32f,290f); polyline(new float[]{14,8,18,8,18,4});
            break;
          case "clock": g.DrawEllipse(pen,3,3,18,18); polyline(new float[]{12,7,12,12,16,14}); break;
          case "power": g.DrawArc(pen,4,6,16,15,-45,270); polyline(new float[]{12,3,12,11}); break;
          case "play": polyline(new float[]{8,4,19,12,8,20,8,4}); break;
          case "arrow": polyline(new float[]{7,17,17,7}); polyline(new float[]{9,7,17,7,17,15}); break;
          case "disk": g.DrawRectangle(pen,6,7,12,10); polyline(new float[]{6,13,18,13,14,13}); break;
          case "down": polyline(new float[]{12,4,12,17,6,11}); polyline(new float[]{12,17,18,11}); break;
          case "close": polyline(new float[]{6,6,18,18}); polyline(new float[]{18,6,6,18}); break;
          case "plus": polyline(new float[]{12,5,12,19}); polyline(new float[]{5,12,19,12}); break;
          case "minus": polyline(new float[]{5,12,19,12}); break;
          default: polyline(new float[]{5,12,10,17,19,7}); break;
        }
      }
    } finally { g.Restore(state); }
  }
}
