using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MivaBex
{
    // Button with a custom-painted face and label: the base of the rail buttons and the home
    // page's own buttons.
    public class FrostButton : Button
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Timer ease = new Timer { Interval = 15 };
        private double lastStep;
        private bool selected;
        protected internal bool hover, pressed;
        // Eases toward 1 while hovered and toward 0 after, through InfernalTab.Ease.
        protected internal float hoverBlend;

        // Chrome draws the gradient face with its rim; without it the face is flat.
        public bool Chrome { get; set; } = true;
        // Prominent buttons (e.g. PLAY) take the bright red face and a bold label.
        public bool Prominent { get; set; }

        public bool Selected
        {
            get { return selected; }
            set { if (selected == value) return; selected = value; Invalidate(); }
        }

        public FrostButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.FromArgb(18, 7, 8);
            ForeColor = Color.FromArgb(232, 214, 200);
            Cursor = Cursors.Hand;
            ease.Tick += (s, a) =>
            {
                hoverBlend = InfernalTab.Ease(hoverBlend, hover, clock.Elapsed.TotalSeconds, ref lastStep);
                if (hoverBlend == (hover ? 1f : 0f)) ease.Stop();
                Invalidate();
            };
        }

        private void StartEase() { if (!ease.Enabled) { lastStep = clock.Elapsed.TotalSeconds; ease.Start(); } }

        protected override void OnMouseEnter(EventArgs e) { hover = true; StartEase(); Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; StartEase(); Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void Dispose(bool disposing) { if (disposing) ease.Dispose(); base.Dispose(disposing); }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (InfernalButtonPainter.BackFill == null || !InfernalButtonPainter.BackFill(this, e.Graphics))
                e.Graphics.Clear(Parent != null ? Parent.BackColor : BackColor);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Scale factor relative to 96 DPI, never below 1.
            float scale = Math.Max(1f, g.DpiX / 96f);
            Rectangle bounds = ClientRectangle;
            // The face leaves 1 px at the bottom and moves down into it while pressed.
            Rectangle face = new Rectangle(0, pressed ? 1 : 0, Width - 1, Height - 2);
            if (face.Width > 1 && face.Height > 1)
            {
                bool hot = Selected || Prominent;
                Color top = !Enabled ? Color.FromArgb(58, 22, 26) : hot ? Color.FromArgb(224, 20, 42) : Color.FromArgb(142, 16, 34);
                Color bottom = !Enabled ? Color.FromArgb(20, 7, 9) : hot ? Color.FromArgb(92, 10, 22) : Color.FromArgb(60, 8, 16);
                if (Chrome)
                {
                    using (LinearGradientBrush glass = new LinearGradientBrush(face, top, bottom, 90f))
                        g.FillRectangle(glass, face);
                    Rectangle shine = new Rectangle(face.Left, face.Top, face.Width, Math.Max(2, face.Height / 2));
                    using (LinearGradientBrush topShine = new LinearGradientBrush(shine,
                        Color.FromArgb(Enabled ? (hot ? 80 : 55) : 12, 255, 236, 220), Color.FromArgb(0, 224, 20, 42), 90f))
                        g.FillRectangle(topShine, shine);
                }
                else
                    using (SolidBrush flat = new SolidBrush(hot ? bottom : BackColor)) g.FillRectangle(flat, face);
                if (Enabled && hoverBlend > 0f)
                    using (SolidBrush wash = new SolidBrush(Color.FromArgb((int)(hoverBlend * 48f), 255, 200, 170)))
                        g.FillRectangle(wash, face);
                if (Chrome)
                    using (Pen rim = new Pen(hover || Selected ? Color.FromArgb(220, 255, 227, 154)
                        : Color.FromArgb(150, 224, 180, 92), Math.Max(1f, scale)))
                        g.DrawRectangle(rim, face);
            }
            PaintLabel(e, bounds, scale);
            if (Focused) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(bounds, -3, -3));
        }

        protected virtual void PaintLabel(PaintEventArgs e, Rectangle bounds, float scale)
        {
            Color fg = !Enabled ? Color.FromArgb(122, 96, 90)
                : (Selected || hover || Prominent) ? Color.FromArgb(255, 241, 222) : ForeColor;
            Rectangle r = new Rectangle(bounds.X, bounds.Y + (pressed ? 1 : 0), bounds.Width, bounds.Height);
            Font font = Prominent && !Font.Bold ? new Font(Font, FontStyle.Bold) : Font;
            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            // A black copy one pixel lower is the shadow.
            TextRenderer.DrawText(e.Graphics, Text, font, new Rectangle(r.X, r.Y + 1, r.Width, r.Height), Color.Black, flags);
            TextRenderer.DrawText(e.Graphics, Text, font, r, fg, flags);
            if (!ReferenceEquals(font, Font)) font.Dispose();
        }

        // Lets the shared painter draw a subclass's own label over the art.
        internal void PaintLabelFor(PaintEventArgs e, Rectangle bounds, float scale) { PaintLabel(e, bounds, scale); }
    }

    // Optional art: <exe folder>/art/<name>.png.
    public static class InfernalArt
    {
        private static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        public static readonly ImageAttributes PlateNormal = Plate(0.85f, 0.85f, 0.85f, 1f, 0f);
        public static readonly ImageAttributes PlateActive = Plate(1.3f, 1.05f, 1.05f, 1f, 0.04f);
        internal static readonly ImageAttributes Plain = Plate(1f, 1f, 1f, 1f, 0f);

        // The active look at the given opacity, drawn over a plate while it is hovered. The caller
        // disposes it.
        public static ImageAttributes PlateHoverAlpha(float blend)
        {
            return Plate(1.3f, 1.05f, 1.05f, Math.Max(0f, Math.Min(1f, blend)), 0.04f);
        }

        private static ImageAttributes Plate(float r, float g, float b, float a, float redLift)
        {
            ImageAttributes ia = new ImageAttributes();
            ia.SetColorMatrix(new ColorMatrix(new[]
            {
                new[] { r, 0f, 0f, 0f, 0f },
                new[] { 0f, g, 0f, 0f, 0f },
                new[] { 0f, 0f, b, 0f, 0f },
                new[] { 0f, 0f, 0f, a, 0f },
                new[] { redLift, 0f, 0f, 0f, 1f }
            }));
            // Stops the stretched slices from sampling transparent pixels past their edges.
            ia.SetWrapMode(WrapMode.TileFlipXY);
            return ia;
        }

        // Loaded once; a missing or unreadable file is cached as null. The copy leaves the file
        // unlocked.
        public static Bitmap Get(string name)
        {
            Bitmap bmp;
            if (cache.TryGetValue(name, out bmp)) return bmp;
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "art", name + ".png");
                if (File.Exists(path))
                    using (Image src = Image.FromFile(path)) bmp = new Bitmap(src);
            }
            catch { bmp = null; }
            cache[name] = bmp;
            return bmp;
        }

        // Nine-slice draw: left/right/top/bottom are the corner insets, used in the image and in
        // dest alike; where a pair does not fit it is shrunk in proportion.
        public static void Draw9(Graphics g, Image img, Rectangle dest, int left, int right, int top, int bottom, ImageAttributes ia)
        {
            if (img == null || dest.Width <= 0 || dest.Height <= 0) return;
            int[] sx = Cuts(img.Width, left, right), sy = Cuts(img.Height, top, bottom);
            int[] dx = Cuts(dest.Width, left, right), dy = Cuts(dest.Height, top, bottom);
            for (int j = 0; j < 3; j++)
                for (int i = 0; i < 3; i++)
                {
                    int sw = sx[i + 1] - sx[i], sh = sy[j + 1] - sy[j];
                    Rectangle d = new Rectangle(dest.X + dx[i], dest.Y + dy[j], dx[i + 1] - dx[i], dy[j + 1] - dy[j]);
                    if (sw <= 0 || sh <= 0 || d.Width <= 0 || d.Height <= 0) continue;
                    g.DrawImage(img, d, sx[i], sy[j], sw, sh, GraphicsUnit.Pixel, ia);
                }
        }

        private static int[] Cuts(int size, int a, int b)
        {
            a = Math.Max(0, a); b = Math.Max(0, b);
            if (a + b > size)
            {
                int na = (int)((long)size * a / (a + b));
                b = size - na; a = na;
            }
            return new[] { 0, a, size - b, size };
        }
    }

    // Cinzel from <exe folder>/Cinzel*.ttf or fonts/Cinzel*.ttf, else the system serif family.
    public static class InfernalFonts
    {
        [DllImport("gdi32.dll")]
        private static extern int AddFontResourceEx(string path, uint flags, IntPtr reserved);
        private const uint FR_PRIVATE = 0x10;

        private static PrivateFontCollection fonts;
        private static FontFamily family;

        public static Font Cinzel(float size)
        {
            if (fonts == null)
            {
                fonts = new PrivateFontCollection();
                try
                {
                    string dir = AppDomain.CurrentDomain.BaseDirectory;
                    List<string> files = new List<string>(Directory.GetFiles(dir, "Cinzel*.ttf"));
                    if (Directory.Exists(Path.Combine(dir, "fonts")))
                        files.AddRange(Directory.GetFiles(Path.Combine(dir, "fonts"), "Cinzel*.ttf"));
                    foreach (string file in files)
                    {
                        fonts.AddFontFile(file);
                        // TextRenderer draws with GDI, which sees a private font only once it is
                        // added to the process this way.
                        try { AddFontResourceEx(file, FR_PRIVATE, IntPtr.Zero); } catch { }
                    }
                    if (fonts.Families.Length > 0) family = fonts.Families[0];
                }
                catch { family = null; }
            }
            FontFamily f = family ?? FontFamily.GenericSerif;
            return new Font(f, size, f.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold);
        }
    }

    // Paints the controls through the optional art; each painter returns false when its art is
    // missing so the control's own painting runs.
    public static class InfernalButtonPainter
    {
        // Set by the Launcher when it has a background to paint behind a control; returns true
        // when it painted.
        public static Func<Control, Graphics, bool> BackFill;

        // Art: progress-fill, revealed up to the value, over progress-track when present.
        public static bool PaintProgress(FrostProgress p, PaintEventArgs e, int value)
        {
            Bitmap fill = InfernalArt.Get("progress-fill");
            if (fill == null) return false;
            Bitmap track = InfernalArt.Get("progress-track");
            Graphics g = e.Graphics;
            Rectangle r = p.ClientRectangle;
            if (track != null) InfernalArt.Draw9(g, track, r, 0, 0, 0, 0, InfernalArt.Plain);
            else g.Clear(Color.FromArgb(26, 6, 8));
            int w = r.Width * Math.Max(0, Math.Min(100, value)) / 100;
            if (w > 0)
            {
                GraphicsState state = g.Save();
                g.SetClip(new Rectangle(r.X, r.Y, w, r.Height));
                InfernalArt.Draw9(g, fill, r, 0, 0, 0, 0, InfernalArt.Plain);
                g.Restore(state);
            }
            return true;
        }

        // Art: btn-plate, sliced like the tabs, with the button's own label and icon drawn over
        // it (the label draws the glyph's icon).
        public static bool PaintRail(FrostNavigationButton b, PaintEventArgs e, string glyph)
        {
            Bitmap plate = InfernalArt.Get("btn-plate");
            if (plate == null) return false;
            Graphics g = e.Graphics;
            if (BackFill == null || !BackFill(b, g)) g.Clear(b.Parent != null ? b.Parent.BackColor : b.BackColor);
            float scale = Math.Max(1f, g.DpiX / 96f);
            Rectangle r = new Rectangle(0, b.pressed ? 1 : 0, b.Width, b.Height - 1);
            int top = Math.Max(3, (int)(r.Height * 0.30f));
            int bottom = Math.Max(6, (int)(r.Height * 0.62f));
            InfernalArt.Draw9(g, plate, r, 130, 250, top, bottom, b.Selected ? InfernalArt.PlateActive : InfernalArt.PlateNormal);
            if (!b.Selected && b.Enabled && b.hoverBlend > 0f)
                using (ImageAttributes ia = InfernalArt.PlateHoverAlpha(b.hoverBlend))
                    InfernalArt.Draw9(g, plate, r, 130, 250, top, bottom, ia);
            b.PaintLabelFor(e, b.ClientRectangle, scale);
            if (b.Focused) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(b.ClientRectangle, -3, -3));
            return true;
        }
    }
}
