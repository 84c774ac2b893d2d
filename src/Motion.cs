/*
 * Animated banner control. A 16 ms timer eases the drawn progress toward Target, advances the
 * animation phases and repaints. OnPaint draws a gradient backdrop with drifting curves and an
 * optional bobbing emblem. It then draws the title with the assembly's major.minor version, the
 * subtitle and credit line, and the about link, all placed anew on each paint. Below them sit a
 * rounded progress track with a scrolling digit pattern and the percentage. The nested BannerLink
 * is a transparent, keyboard-usable link that OnPaint positions over the banner.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

class Motion : Control
{
    /// <summary>
    /// Progress percent. The bar follows the eased value shown; the percentage text shows Target
    /// directly.
    /// </summary>
    public int Target;
    /// <summary>
    /// shown is the eased bar value. phase drives the backdrop drift and emblem bob. patternPhase
    /// offsets the digit pattern within its 182-pixel repeat.
    /// </summary>
    float shown, phase, patternPhase;
    public bool ShowPercent = true;
    public bool Running;
    public bool UseWriteCache = true;
    internal string Subtitle = "Sauvegarde locale";
    public Image Emblem;
    BannerLink aboutLink;
    Font aboutFont;
    readonly Timer timer;
    public Motion()
    {
        DoubleBuffered = true;
        timer = new Timer { Interval = 16 };
        timer.Tick += (s, e) =>
        {
            // While hidden, the animated values stay frozen.
            if (!Visible) return;
            // Each tick closes 13% of the gap. Example: Target 100 from 0 gives 13, then 24.31,
            // then 34.14.
            shown += (Target - shown) * .13f;
            // The phase advances about three times faster while running or still catching up than
            // when idle.
            if (Running || Math.Abs(Target - shown) > .1f) phase += .035f;
            else phase += .012f;
            // Wrapping at 182 matches the pattern spacing in OnPaint, so the scroll loops without
            // a jump.
            if (Running && Target < 100) patternPhase = (patternPhase + 1.28f) % 182;
            Invalidate();
        };
        timer.Start();
    }
    /// <summary>
    /// The link's font and bounds are set only in OnPaint, so it is placed on the first paint after
    /// this call.
    /// </summary>
    internal void AddAboutLink(Action open)
    {
        aboutLink = new BannerLink { Text = "À propos", AccessibleRole = AccessibleRole.Link };
        aboutLink.Click += (sender, args) => open();
        Controls.Add(aboutLink);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && timer != null) timer.Dispose();
        base.Dispose(disposing);
        // The shared link font is disposed only after base disposal, which also disposes the child
        // link using it.
        if (disposing && aboutFont != null) aboutFont.Dispose();
    }
    internal struct BannerLayout { internal RectangleF Title, Subtitle, Track; internal PointF Percentage; }
    /// <summary>
    /// Stacks the title, the subtitle 3 units below it, and the track 9 units below that, inside
    /// scaled 28-unit side margins. The width of "100 %" is reserved so the track width never
    /// depends on the value. Widths are clamped to at least 1.
    /// </summary>
    internal static BannerLayout LayoutBanner(Graphics canvas, Size size, Font title, Font subtitle, Font percent, bool showPercent)
    {
        float scale = BannerScale(canvas, size);
        float x = 28 * scale, right = size.Width - 28 * scale, top = 12 * scale;
        float subtitleTop = top + title.GetHeight(canvas) + 3 * scale;
        float trackTop = subtitleTop + subtitle.GetHeight(canvas) + 9 * scale;
        float trackHeight = 11 * scale;
        float suffix = showPercent ? canvas.MeasureString("100 %", percent).Width + 11 * scale : 0;
        RectangleF track = new RectangleF(x, trackTop, Math.Max(1, right - x - suffix), trackHeight);
        return new BannerLayout
        {
            Title = new RectangleF(x, top, Math.Max(1, right - x), title.GetHeight(canvas)),
            Subtitle = new RectangleF(x, subtitleTop, Math.Max(1, right - x), subtitle.GetHeight(canvas)),
            Track = track,
            Percentage = new PointF(track.Right + 10 * scale, track.Y + (track.Height - percent.GetHeight(canvas)) / 2)
        };
    }
    internal static float BannerScale(Graphics canvas, Size size)
    {
        // Uses the smaller of the DPI factor and height/119, with a floor of 0.1. Example: 96 DPI
        // and height 60 give 60/119 ≈ 0.504.
        return Math.Max(.1f, Math.Min(canvas.DpiY / 96, size.Height / 119f));
    }
    internal static void PaintBackdrop(Graphics g, Rectangle r, float phase)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Smoothing is set before the size check; rectangles under 2 pixels wide or high are not
        // drawn.
        if (r.Width < 2 || r.Height < 2) return;
        using (var b = new LinearGradientBrush(r, Color.FromArgb(64, 33, 86), Color.FromArgb(105, 48, 96), 12))
            g.FillRectangle(b, r);
        // Six curves, each shifted down and fainter than the last (alpha 48 down to 23), sway with
        // phase at staggered offsets.
        for (int i = 0; i < 6; i++)
        {
            float drift = (float)Math.Sin(phase + i * .28) * 9;
            using (var p = new Pen(Color.FromArgb(48 - i * 5, 245, 155, 183), 1.4f))
                g.DrawBezier(p, r.Width * .27f, r.Height + i * 10 - 22,
                    r.Width * .52f, r.Height * .98f + drift,
                    r.Width * .62f, -30 + i * 10, r.Width + 5,
                    15 + i * 11 + drift);
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Rectangle r = ClientRectangle;
        if (r.Width < 2 || r.Height < 2) return;
        PaintBackdrop(g, r, phase);
        if (Emblem != null)
        {
            // The emblem is at most 132 pixels, sits 40 pixels from the right edge, and bobs by 5
            // pixels while running or 2 when idle.
            int size = Math.Min(132, Height - 22);
            float moveY = (float)Math.Sin(phase) * (Running ? 5 : 2);
            int x = Width - size - 40;
            g.DrawImage(Emblem, x, (Height - size) / 2f - 8 + moveY, size, size);
        }
        float scale = BannerScale(g, r.Size);
        using (Font title = new Font("Segoe UI", 41 * scale, FontStyle.Bold, GraphicsUnit.Pixel))
        using (Font version = new Font("Segoe UI Semibold", 17 * scale, FontStyle.Regular, GraphicsUnit.Pixel))
        using (Font subtitle = new Font("Segoe UI", 15 * scale, FontStyle.Regular, GraphicsUnit.Pixel))
        using (Font credit = new Font("Segoe UI", 12 * scale, FontStyle.Regular, GraphicsUnit.Pixel))
        using (Font percent = new Font("Consolas", 13 * scale, FontStyle.Bold, GraphicsUnit.Pixel))
        using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
        using (var accent = new SolidBrush(Color.FromArgb(241, 210, 255)))
        using (var subtitleBrush = new SolidBrush(Color.FromArgb(251, 169, 136)))
        {
            BannerLayout layout = LayoutBanner(g, r.Size, title, subtitle, percent, ShowPercent);
            g.DrawString("CopyTrail", title, accent, layout.Title.Location, format);
            // The version follows the measured title width and is bottom-aligned with the title.
            float versionX = layout.Title.X + g.MeasureString("CopyTrail", title, PointF.Empty, format).Width + 10 * scale;
            float versionY = layout.Title.Bottom - version.GetHeight(g) - 2 * scale;
            g.DrawString("V " + typeof(Motion).Assembly.GetName().Version.ToString(2),
                version, accent, new PointF(versionX, versionY), format);
            g.DrawString(Subtitle, subtitle, subtitleBrush,
                layout.Subtitle.Location, format);
            float creditX = layout.Subtitle.X + g.MeasureString(Subtitle, subtitle, PointF.Empty, format).Width + 7 * scale;
            FontFamily family = subtitle.FontFamily;
            // Shifts the smaller credit font down by the size difference times the ascent/em ratio
            // so both baselines line up. Example: 15 and 12 at scale 1 give 3 × ratio pixels.
            float baselineShift = family.GetCellAscent(subtitle.Style) / (float)family.GetEmHeight(subtitle.Style);
            float creditY = layout.Subtitle.Y + (subtitle.Size - credit.Size) * baselineShift;
            g.DrawString("· Édité par DorleTia.com", credit, subtitleBrush,
                new PointF(creditX, creditY), format);
            if (aboutLink != null)
            {
                float linkX = creditX + g.MeasureString("· Édité par DorleTia.com", credit, PointF.Empty, format).Width + 12 * scale;
                // Bounds are rounded to whole pixels with 2 pixels of slack for the underline.
                Rectangle linkBounds = new Rectangle((int)Math.Round(linkX), (int)Math.Floor(creditY),
                    (int)Math.Ceiling(g.MeasureString(aboutLink.Text, credit, PointF.Empty, format).Width) + 2,
                    (int)Math.Ceiling(credit.GetHeight(g)) + 2);
                // The link font is replaced only when the scale changes; the old font is disposed
                // after the link switches to the new one.
                if (aboutFont == null || aboutFont.Size != credit.Size)
                {
                    Font oldFont = aboutFont;
                    aboutFont = (Font)credit.Clone();
                    aboutLink.Font = aboutFont;
                    if (oldFont != null) oldFont.Dispose();
                }
                // Offset restores the fraction lost by flooring Y, so the link text shares the
                // credit's baseline.
                aboutLink.Offset = creditY - linkBounds.Y;
                if (aboutLink.Bounds != linkBounds) aboutLink.Bounds = linkBounds;
            }
            RectangleF track = layout.Track;
            using (var trackBrush = new SolidBrush(Color.FromArgb(75, 26, 13, 36)))
            using (GraphicsPath p = SillageButton.Outline(track, Math.Min(track.Height, track.Width)))
                g.FillPath(trackBrush, p);
            if (Running || Target > 0)
            {
                // Easing only approaches Target, so anything above 99.85 is drawn as full.
                float width = track.Width * (shown > 99.85f ? 100 : shown) / 100;
                if (width > 0)
                {
                    RectangleF fill = new RectangleF(track.X, track.Y, width, track.Height);
                    using (GraphicsPath p = SillageButton.Outline(fill, Math.Min(fill.Height, fill.Width)))
                    using (var progress = new LinearGradientBrush(track,
                        Color.FromArgb(236, 111, 106), Color.FromArgb(255, 176, 112), 0f))
                    {
                        g.FillPath(progress, p);
                        // The pattern is clipped to the fill. Starting one period left of the
                        // track keeps the offset copies gapless.
                        GraphicsState clip = g.Save();
                        g.SetClip(p);
                        using (var bits = new Font("Consolas", 8 * scale,
                            FontStyle.Bold, GraphicsUnit.Pixel))
                        using (var pattern = new SolidBrush(Color.FromArgb(165, 84, 31, 56)))
                        {
                            float textHeight = bits.GetHeight(g);
                            for (float x = track.X - 182 + patternPhase; x < track.Right;
                                x += 182)
                                g.DrawString("01 001 1101 010 101001 01", bits,
                                    pattern, x, track.Y + (track.Height - textHeight) / 2);
                        }
                        g.Restore(clip);
                    }
                }
                if (ShowPercent)
                    g.DrawString(Target + " %", percent, accent, layout.Percentage, format);
            }
        }
    }
    /// <summary>
    /// Focusable, transparent text link. Enter or Space on key-up raises Click, and it underlines
    /// on hover or on a visible focus cue.
    /// </summary>
    sealed class BannerLink : Control
    {
        internal float Offset;
        bool hovered;
        internal BannerLink()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = Color.FromArgb(251, 169, 136);
            Cursor = Cursors.Hand;
            TabStop = true;
        }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override bool IsInputKey(Keys keyData)
        {
            // Claims Return and Space as input keys so they reach OnKeyUp.
            return keyData == Keys.Return || keyData == Keys.Space || base.IsInputKey(keyData);
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyData == Keys.Return || e.KeyData == Keys.Space) OnClick(EventArgs.Empty);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            using (var inkBrush = new SolidBrush(ForeColor))
            using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
                e.Graphics.DrawString(Text, Font, inkBrush, new PointF(0, Offset), format);
            if (hovered || (Focused && ShowFocusCues))
            using (Pen ink = new Pen(ForeColor))
                e.Graphics.DrawLine(ink, 0, Height - 2, Width - 2, Height - 2);
        }
    }
}
