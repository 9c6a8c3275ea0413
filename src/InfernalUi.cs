/*
 * Draws a navigation rail made of chamfered red buttons with emblem icons, the panels that hold
 * them, and a helper that sizes the buttons to fit. FrostNavigationButton paints its face in
 * layers, then its icon and label. It takes each icon from an embedded resource, then from a
 * folder, and otherwise draws a vector emblem. RailFit.Compute shrinks button, gap and heading
 * sizes until they fit the available height, and Apply writes the result onto the buttons and
 * heading labels inside a flow panel. FrostWideFrame separately widens a 1024-pixel image to 1536
 * pixels by stretching two narrow seams.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace MivaBex
{
    // Navigation button with a custom-painted chamfered face and an emblem icon.
    public sealed class FrostNavigationButton : FrostButton
    {
        /// <summary>
        /// Icon key: it names an embedded resource nav.&lt;Glyph&gt;.png or a &lt;Glyph&gt;.png
        /// file under the icon folder, and it selects the emblem shape drawn when neither exists.
        /// </summary>
        public string Glyph;

        /// <summary>
        /// Shared by all buttons. Set it before any glyph is first looked up, because failed
        /// lookups are cached and not retried.
        /// </summary>
        private static string iconRoot;
        /// <summary>
        /// Per-glyph cache shared across all buttons and keyed case-insensitively. A null value
        /// records that no icon was found, so the resource and disk probes run once per glyph.
        /// </summary>
        private static readonly Dictionary<string, Image> iconCache =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

        public FrostNavigationButton()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            // Flat style with a zero border and transparent hover and pressed colors means the
            // flat appearance adds no frame or tint of its own.
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            FlatAppearance.MouseOverBackColor = Color.Transparent;
            FlatAppearance.MouseDownBackColor = Color.Transparent;
            // Dark rail color, the same value used as the fallback in OnPaintBackground and by
            // FrostRailItems.
            BackColor = Color.FromArgb(18, 7, 8);
            ForeColor = Color.FromArgb(232, 214, 200);
            Chrome = false;
            Prominent = false;
        }

        // Folder with PNG icons used when no embedded icon resource exists.
        public static void SetIconRoot(string root) { iconRoot = root; }

        /// <summary>
        /// Resolves a glyph in order: cache, then embedded resource, then icon folder. It returns
        /// null, and caches that null, when nothing loads.
        /// </summary>
        private static Image IconFor(string glyph)
        {
            if (string.IsNullOrEmpty(glyph)) return null;
            Image cached;
            // A hit includes a cached null, so a missing icon is not probed again.
            if (iconCache.TryGetValue(glyph, out cached)) return cached;
            try
            {
                // Prefer icons embedded as assembly resources.
                Assembly asm = typeof(FrostNavigationButton).Assembly;
                using (Stream st = asm.GetManifestResourceStream("nav." + glyph + ".png"))
                {
                    if (st != null)
                    {
                        // Copying into a new Bitmap lets the stream be disposed; an image from
                        // Image.FromStream otherwise needs its stream kept open for its lifetime.
                        using (Image src = Image.FromStream(st)) cached = new Bitmap(src);
                        iconCache[glyph] = cached;
                        return cached;
                    }
                }
                if (!string.IsNullOrEmpty(iconRoot))
                {
                    string path = Path.Combine(iconRoot, glyph + ".png");
                    if (File.Exists(path))
                    {
                        // Same copy for files, so the PNG on disk is not left locked while the
                        // image lives in the cache.
                        using (Image src = Image.FromFile(path)) cached = new Bitmap(src);
                        iconCache[glyph] = cached;
                        return cached;
                    }
                }
            }
            catch { }
            // Reached when no source exists or any exception occurs while loading, such as a
            // corrupt PNG; both cases are cached as null.
            iconCache[glyph] = null;
            return null;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Clears to the parent's color so the cut-off corners of the chamfered face show the
            // rail behind the button.
            Color parent = Parent != null ? Parent.BackColor : Color.FromArgb(18, 7, 8);
            e.Graphics.Clear(parent);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // When the shared rail painter handles this button it returns true and has done all
            // the painting, so nothing below runs.
            if (InfernalButtonPainter.PaintRail(this, e, Glyph)) return;

            // DPI factor, never below 1: 144 dpi gives 1.5, and 72 dpi still gives 1.
            float scale = Math.Max(1f, e.Graphics.DpiX / 96f);
            Rectangle bounds = ClientRectangle;
            // Background is painted explicitly here, before any face, so every mode starts from
            // the parent color.
            OnPaintBackground(e);

            // At scale 1 the threshold is 68 px, so a 200 px button gets the full face and a 60 px
            // icon-only button gets the compact style. PaintLabel uses the same test to decide
            // whether to draw text.
            bool premium = Width > 68f * scale;
            if (premium) PaintPremiumFace(e, bounds, scale);
            else if (Selected)
            {
                // Compact rail marks the selection with a thin bar on the left edge.
                using (SolidBrush ember = new SolidBrush(Color.FromArgb(70, 224, 20, 42)))
                    e.Graphics.FillRectangle(ember, 0, 2, Math.Max(2, (int)(3f * scale)), Math.Max(0, Height - 4));
            }
            else if (Enabled && (hover || hoverBlend > 0.05f))
            {
                // Wash strength follows hoverBlend: 0 gives alpha 22, 0.5 gives 40, and 1 gives
                // 58. The condition above lets the wash keep fading after the pointer has left.
                int alpha = (int)(22f + hoverBlend * 36f);
                using (SolidBrush wash = new SolidBrush(Color.FromArgb(alpha, 224, 20, 42)))
                    e.Graphics.FillRectangle(wash, 0, 1, Width, Math.Max(0, Height - 2));
            }

            // Icon and label are drawn in every mode, over whichever face was painted.
            PaintLabel(e, bounds, scale);
            if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics,
                Rectangle.Inflate(bounds, -3, -3));
        }

        /// <summary>
        /// Paints the face in layers, in this order: a dropped shadow, the vertical gradient body,
        /// a radial glow, a clipped top shine with lit and shaded edges, the rim, and, for the
        /// selected button, a bright bottom line.
        /// </summary>
        private void PaintPremiumFace(PaintEventArgs e, Rectangle bounds, float scale)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;

            // At scale 1 the chamfer is 7 px and the shadow drop is 3 px; both have small minimums
            // so the shape stays readable.
            int corner = Math.Max(5, (int)Math.Round(7f * scale));
            int drop = Math.Max(2, (int)Math.Round(3f * scale));
            int shadow = 2;
            // The face leaves 2 px for the shadow on each side and room for the drop at the
            // bottom, and pressing moves it down 1 px. For a 200x48 button at scale 1, the face is
            // at 2,2 and measures 197x40.
            Rectangle face = new Rectangle(shadow,
                pressed ? shadow + 1 : shadow,
                Math.Max(8, Width - shadow * 2 - 1),
                Math.Max(8, Height - shadow * 2 - 1 - drop));
            // When the face is too narrow for both chamfer cuts, nothing is drawn and only the
            // cleared background remains.
            if (face.Width < corner * 2 || face.Height < 8) return;

            using (GraphicsPath path = RoundedTrapezoid(face, corner))
            {
                bool highlighted = Selected || hover;
                // The shadow is the face outline shifted down by the drop and filled first, so the
                // face covers all of it except its lower edge.
                using (GraphicsPath buryShadow = (GraphicsPath)path.Clone())
                {
                    using (Matrix offset = new Matrix(1f, 0f, 0f, 1f, 0f, drop))
                        buryShadow.Transform(offset);
                    using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(highlighted ? 160 : 120, 6, 1, 2)))
                        e.Graphics.FillPath(shadowBrush, buryShadow);
                    using (Pen outerShadow = new Pen(Color.FromArgb(70, 60, 8, 16), scale))
                        e.Graphics.DrawPath(outerShadow, buryShadow);
                }

                // Gradient stops depend on state: disabled uses dull dark reds, selected the
                // brightest reds, and hover brightens only the top stop.
                Color top = !Enabled ? Color.FromArgb(58, 22, 26)
                    : Selected ? Color.FromArgb(224, 20, 42)
                    : hover ? Color.FromArgb(190, 22, 40)
                    : Color.FromArgb(142, 16, 34);
                Color middle = !Enabled ? Color.FromArgb(40, 14, 18)
                    : Selected ? Color.FromArgb(160, 18, 36)
                    : Color.FromArgb(110, 14, 28);
                Color bottom = !Enabled ? Color.FromArgb(20, 7, 9)
                    : Selected ? Color.FromArgb(92, 10, 22)
                    : Color.FromArgb(60, 8, 16);

                using (LinearGradientBrush glass = new LinearGradientBrush(face, top, bottom, 90f))
                {
                    // Three stops, with the middle one at 40%, replace the brush's two-color ramp,
                    // so the body darkens sooner below the top.
                    ColorBlend blend = new ColorBlend(3)
                    {
                        Colors = new[] { top, middle, bottom },
                        Positions = new[] { 0f, 0.4f, 1f }
                    };
                    glass.InterpolationColors = blend;
                    e.Graphics.FillPath(glass, path);
                }

                using (PathGradientBrush radial = new PathGradientBrush(path))
                {
                    // The glow is centered up and to the left of the face and fades to fully
                    // transparent at the outline.
                    radial.CenterPoint = new PointF(face.Left + face.Width * 0.35f, face.Top + face.Height * 0.28f);
                    radial.CenterColor = Color.FromArgb(Enabled ? (highlighted ? 70 : 40) : 8, 255, 200, 170);
                    radial.SurroundColors = new[] { Color.FromArgb(0, 60, 8, 16) };
                    e.Graphics.FillPath(radial, path);
                }

                // Saving the state lets the clip to the face outline be undone before the rim,
                // which is drawn unclipped so its full pen width shows.
                GraphicsState clipState = e.Graphics.Save();
                e.Graphics.SetClip(path);

                // The shine covers the top half of the face and fades from warm white to
                // transparent.
                Rectangle highlight = new Rectangle(face.Left, face.Top, face.Width, Math.Max(3, face.Height / 2));
                using (LinearGradientBrush topShine = new LinearGradientBrush(highlight,
                    Color.FromArgb(Enabled ? (Selected ? 95 : 65) : 14, 255, 236, 220),
                    Color.FromArgb(0, 224, 20, 42), 90f))
                    e.Graphics.FillRectangle(topShine, highlight);

                using (Pen liftedEdge = new Pen(Color.FromArgb(highlighted ? 230 : 140, 255, 227, 154),
                    Math.Max(1f, 1.3f * scale)))
                {
                    // Light edges run along the top and left, and shaded edges along the bottom
                    // and right. Each is inset 1.2 px times scale and stops one chamfer short of
                    // the corners, which gives the face a raised look.
                    e.Graphics.DrawLine(liftedEdge, face.Left + corner, face.Top + 1.2f * scale,
                        face.Right - corner, face.Top + 1.2f * scale);
                    e.Graphics.DrawLine(liftedEdge, face.Left + 1.2f * scale, face.Top + corner,
                        face.Left + 1.2f * scale, face.Bottom - corner);
                }
                using (Pen recessedEdge = new Pen(Color.FromArgb(190, 8, 2, 3),
                    Math.Max(1f, 1.5f * scale)))
                {
                    e.Graphics.DrawLine(recessedEdge, face.Left + corner, face.Bottom - 1.2f * scale,
                        face.Right - corner, face.Bottom - 1.2f * scale);
                    e.Graphics.DrawLine(recessedEdge, face.Right - 1.2f * scale, face.Top + corner,
                        face.Right - 1.2f * scale, face.Bottom - corner);
                }

                e.Graphics.Restore(clipState);

                // The rim is gold, brighter and more opaque when the button is selected or
                // hovered.
                using (Pen rim = new Pen(highlighted ? Color.FromArgb(220, 255, 227, 154)
                    : Color.FromArgb(150, 224, 180, 92), Math.Max(1f, 1.25f * scale)))
                    e.Graphics.DrawPath(rim, path);

                // The selected button gets a bright line along the bottom edge of its face.
                if (Selected)
                {
                    using (Pen railPin = new Pen(Color.FromArgb(230, 255, 61, 46), Math.Max(2f, 2.2f * scale)))
                        e.Graphics.DrawLine(railPin, face.Left + corner, face.Bottom,
                            face.Right - corner, face.Bottom);
                }
            }
        }

        // Rectangle with the top-left and bottom-right corners cut off diagonally.
        private static GraphicsPath RoundedTrapezoid(Rectangle r, int corner)
        {
            // Hexagon traced clockwise from the end of the top-left cut. Corner is the cut length
            // along both axes, so for a 100x40 rectangle with corner 7, the top edge starts 7 px
            // in and the right edge stops 7 px above the bottom. The caller disposes the path.
            GraphicsPath path = new GraphicsPath();
            path.AddPolygon(new[]
            {
                new Point(r.Left + corner, r.Top),
                new Point(r.Right, r.Top),
                new Point(r.Right, r.Bottom - corner),
                new Point(r.Right - corner, r.Bottom),
                new Point(r.Left, r.Bottom),
                new Point(r.Left, r.Top + corner)
            });
            return path;
        }

        protected override void PaintLabel(PaintEventArgs e, Rectangle bounds, float scale)
        {
            // Every graphics setting changed below, including the clip, is undone by the Restore
            // at the end.
            GraphicsState state = e.Graphics.Save();
            e.Graphics.SetClip(bounds);
            e.Graphics.SmoothingMode = SmoothingMode.None;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            // The icon box is 32 px at scale 1 and never smaller than 22 px.
            int iconSize = Math.Max(22, (int)(32f * scale));
            // The icon is centered 24 px times scale from the left edge, or at the middle of a
            // button narrower than 48 px times scale.
            float iconCenter = Math.Min(bounds.Left + 24f * scale, bounds.Left + bounds.Width / 2f);
            float cy = bounds.Top + bounds.Height / 2f;
            Rectangle icon = new Rectangle((int)(iconCenter - iconSize / 2f),
                (int)(cy - iconSize / 2f), iconSize, iconSize);
            e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // With no image for the glyph, a vector emblem is drawn at the same center instead. It
            // is lit when the button is enabled and selected or hovered.
            Image source = IconFor(Glyph);
            if (source != null)
            {
                // Disabled buttons draw the icon at reduced opacity.
                float alpha = Enabled ? 1f : 0.45f;
                if (alpha >= 0.99f)
                {
                    e.Graphics.DrawImage(source, icon);
                }
                else
                {
                    // Matrix33 multiplies each pixel's alpha, here by 0.45. The rest of the matrix
                    // is identity, so colors are unchanged.
                    System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix { Matrix33 = alpha };
                    using (System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes())
                    {
                        ia.SetColorMatrix(cm);
                        e.Graphics.DrawImage(source, icon, 0, 0, source.Width, source.Height,
                            GraphicsUnit.Pixel, ia);
                    }
                }
            }
            else PaintVolumetricGlyph(e.Graphics, Glyph, iconCenter, cy, scale, Enabled && (Selected || hover));

            // The label brightens for selected or hovered buttons and turns a muted brown-gray
            // when disabled.
            Color label = !Enabled ? Color.FromArgb(122, 96, 90)
                : (Selected || hover) ? Color.FromArgb(255, 241, 222)
                : Color.FromArgb(232, 214, 200);

            // Text is drawn only on wide buttons, using the same threshold as OnPaint, so compact
            // buttons show the icon alone.
            if (Width > 68f * scale)
            {
                // Fonts smaller than 10pt are replaced by a 10pt bold font.
                Font fit = Font.SizeInPoints < 10f ? new Font("Segoe UI", 10f, FontStyle.Bold) : Font;
                // Text starts 48 px times scale in, past the icon, and ends with an ellipsis when
                // too long. At scale 1 on a 200 px button it spans x 48 to 194.
                Rectangle textBounds = new Rectangle((int)(48 * scale), bounds.Top,
                    Math.Max(0, bounds.Right - (int)(54 * scale)), bounds.Height);
                TextRenderer.DrawText(e.Graphics, Text, fit, textBounds, label,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.NoPadding);
                // Only the substitute font was created here, so only it is disposed; the control's
                // own Font must stay alive.
                if (!ReferenceEquals(fit, Font)) fit.Dispose();
            }
            e.Graphics.Restore(state);
        }

        /// <summary>
        /// Shapes use units around the origin, roughly 28 across. The transform moves the origin to
        /// the icon center and scales by 1.15 times the DPI factor.
        /// </summary>
        private static void PaintVolumetricGlyph(Graphics g, string glyph, float cx, float cy,
            float scale, bool hot)
        {
            g.TranslateTransform(cx, cy);
            g.ScaleTransform(scale * 1.15f, scale * 1.15f);
            Color light = hot ? Color.FromArgb(255, 227, 154) : Color.FromArgb(224, 180, 92);
            Color deep = hot ? Color.FromArgb(142, 16, 34) : Color.FromArgb(74, 9, 18);
            using (GraphicsPath path = new GraphicsPath())
            {
                // Glyph names are compared exactly and case-sensitively; any other name falls
                // through to the diamond at the end.
                if (glyph == "account" || glyph == "characters")
                {
                    path.AddEllipse(-7, -14, 14, 14);
                    path.AddArc(-12, -2, 24, 20, 200f, 140f);
                    if (glyph == "characters") path.AddRectangle(new RectangleF(-10f, -18f, 20f, 4f));
                }
                else if (glyph == "gameaccounts")
                {
                    path.AddEllipse(-14, -10, 14, 14);
                    path.AddEllipse(-2, -6, 14, 14);
                }
                else if (glyph == "store")
                {
                    path.AddEllipse(-12, -12, 24, 24);
                }
                else if (glyph == "rewards")
                {
                    path.AddRectangle(new RectangleF(-12f, -8f, 24f, 16f));
                    path.AddArc(-12, -16, 24, 16, 180f, 180f);
                }
                else if (glyph == "treasure")
                {
                    path.AddEllipse(-12, -12, 12, 12);
                    path.AddPolygon(new[] { new PointF(-2, -2), new PointF(12, 12), new PointF(8, 16), new PointF(-6, 2) });
                }
                else if (glyph == "rankings")
                {
                    path.AddPolygon(new[] { new PointF(-10, -8), new PointF(10, -8), new PointF(8, 6), new PointF(-8, 6) });
                    path.AddRectangle(new RectangleF(-3, 6, 6, 8));
                    path.AddRectangle(new RectangleF(-10, 14, 20, 4));
                }
                else if (glyph == "donatequests")
                {
                    path.AddPolygon(new[] { new PointF(8, -12), new PointF(12, -6), new PointF(-4, 10), new PointF(-8, 6) });
                }
                else if (glyph == "muunmarket")
                {
                    path.AddEllipse(-6, -2, 12, 10);
                    path.AddEllipse(-12, -10, 8, 8);
                    path.AddEllipse(4, -10, 8, 8);
                }
                else
                {
                    path.AddPolygon(new[] { new PointF(0, -14), new PointF(12, 0), new PointF(0, 14), new PointF(-12, 0) });
                }
                // The fill is lightest just above-left of the origin and darkens to the deep color
                // at the outline.
                using (PathGradientBrush glow = new PathGradientBrush(path))
                {
                    glow.CenterColor = light;
                    glow.SurroundColors = new[] { deep };
                    glow.CenterPoint = new PointF(-3f, -4f);
                    g.FillPath(glow, path);
                }
                using (Pen rim = new Pen(Color.FromArgb(180, 224, 180, 92), 1.4f))
                    g.DrawPath(rim, path);
            }
            // ResetTransform clears the whole world transform rather than undoing only the
            // translate and scale applied above.
            g.ResetTransform();
        }
    }

    // Rail container painted with composited double buffering.
    public sealed class FrostRailPanel : Panel
    {
        /// <summary>
        /// Extended window style that makes Windows paint the panel and all its child windows
        /// bottom-to-top into one off-screen buffer, which reduces flicker as the buttons repaint.
        /// </summary>
        private const int WS_EX_COMPOSITED = 0x02000000;

        public FrostRailPanel()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override CreateParams CreateParams
        {
            // The style is added when the handle is created, so it applies from the first paint.
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= WS_EX_COMPOSITED; return cp; }
        }
    }

    // Flow panel for the rail items that never shows a horizontal scrollbar and
    // shows the vertical one only when the content overflows.
    public sealed class FrostRailItems : FlowLayoutPanel
    {
        /// <summary>
        /// Win32 call; bar 0 is the horizontal scrollbar and 1 is the vertical scrollbar.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr window, int bar, bool show);

        public FrostRailItems()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(18, 7, 8);
        }

        /// <summary>
        /// The horizontal bar is always hidden. The vertical bar shows only when AutoScroll is on
        /// and the laid-out content is taller than the client area. This does nothing before the
        /// handle exists, which is why OnHandleCreated calls it.
        /// </summary>
        public void HideScrollBars()
        {
            if (IsHandleCreated)
            {
                ShowScrollBar(Handle, 0, false);
                ShowScrollBar(Handle, 1, AutoScroll && DisplayRectangle.Height > ClientSize.Height);
            }
        }

        /// <summary>
        /// Alias of HideScrollBars, so the vertical bar is also re-evaluated.
        /// </summary>
        public void HideHorizontalBar() { HideScrollBars(); }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Layout recalculates scroll ranges, so the bars are re-hidden after it.
            HideScrollBars();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // A size change alters the overflow test, so bar visibility is recomputed.
            HideScrollBars();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            HideScrollBars();
        }
    }

    /// <summary>
    /// Pixel sizes for one rail layout: each button's height and bottom gap, and each heading's
    /// height with its top and bottom margins. Headings says whether heading labels are shown at
    /// all.
    /// </summary>
    public struct RailMetrics
    {
        public int Button, Gap, Heading, HeadingTop, HeadingBottom;
        public bool Headings;
        public int Total(int buttons, int headings)
        {
            // With the scale-1 defaults, a button costs 48+6 and a heading 26+7+2, so 8 buttons
            // and 2 headings need 432+70 = 502 px. Hidden headings cost nothing.
            return buttons * (Button + Gap) + (Headings ? headings * (Heading + HeadingTop + HeadingBottom) : 0);
        }
    }

    public static class RailFit
    {
        // Nearest-integer rounding shared by all rail measurements.
        private static int Round(double v) { return (int)Math.Round(v); }

        // Shrinks the rail measurements to fit the available height; if that is not
        // enough, the headings are dropped and only buttons remain.
        public static RailMetrics Compute(int available, int buttons, int headings, float s)
        {
            // All base sizes are scaled by 1.188 times the DPI factor. For example, at s = 1 a
            // button is Round(47.52) = 48 px and a gap is 6 px.
            double scale = 1.188 * s;
            // minButton equals the default button height and serves as the ceiling when growing.
            // minClearPerButton, 22 px at scale 1, is the floor when shrinking.
            int minButton = Round(40 * scale);
            int minClearPerButton = (int)Math.Ceiling(22f * s);
            RailMetrics m = new RailMetrics
            {
                Button = Round(40 * scale), Gap = Round(5 * scale),
                Heading = Round(22 * scale), HeadingTop = Round(6 * scale), HeadingBottom = Round(2 * scale),
                Headings = headings > 0
            };
            // With no buttons, the defaults are returned unfitted even when headings exist.
            if (buttons <= 0) return m;

            int required = m.Total(buttons, headings);
            if (available < required)
            {
                // The first pass scales every size by available/required. For 400 px, 8 buttons
                // and 2 headings at scale 1, the factor is 0.797, giving button 38, gap 5, heading
                // 21, top 6 and bottom 2, a total of 402.
                double factor = Math.Max(0, available / (double)required);
                m.Button = Math.Max(minClearPerButton, Round(minButton * factor));
                m.Gap = Math.Max(1, Round(m.Gap * factor));
                m.Heading = Math.Max((int)Math.Ceiling(13f * s), Round(m.Heading * factor));
                m.HeadingTop = Round(m.HeadingTop * factor);
                m.HeadingBottom = Round(m.HeadingBottom * factor);
                // A positive value is height still over the limit; a negative value is spare
                // height left by rounding.
                int remaining = m.Total(buttons, headings) - available;
                // Spare height is shared as whole pixels per button, never above the default
                // height.
                if (remaining < 0) m.Button = Math.Min(minButton, m.Button + (-remaining / buttons));
                if (remaining > 0 && headings > 0)
                {
                    // Overflow is taken from the heading top margins first, rounded up per
                    // heading. In the trace, 2 px over with 2 headings takes 1 px each, so top
                    // becomes 5 and the total is exactly 400.
                    int take = Math.Min(m.HeadingTop, (remaining + headings - 1) / headings);
                    m.HeadingTop -= take; remaining -= take * headings;
                    // Any overflow left is then taken from the bottom margins the same way.
                    take = Math.Min(m.HeadingBottom, Math.Max(0, (remaining + headings - 1) / headings));
                    m.HeadingBottom -= take; remaining -= take * headings;
                }
                if (remaining > 0)
                {
                    // Then reduce the button height down to its minimum.
                    int fit = m.Button - minClearPerButton;
                    // Rounded up per button, so this may overshoot a few pixels under the target
                    // rather than leave overflow.
                    int take = Math.Min(fit, (remaining + buttons - 1) / buttons);
                    m.Button -= take; remaining -= take * buttons;
                }
                if (remaining > 0)
                {
                    // Fallback: hide the headings and share the height among the buttons.
                    m.Headings = false;
                    m.Gap = 1;
                    // The fallback height is the per-button share minus the 1 px gap, kept between
                    // 1 and the default. For example, 100 px for 8 buttons gives 11 px.
                    m.Button = Math.Max(1, Math.Min(minButton, available / buttons - m.Gap));
                }
            }
            return m;
        }

        // Applies the metrics to live controls and returns them.
        // In fallback mode every label is hidden (Visible=false) and only buttons
        // remain.
        public static RailMetrics Apply(FlowLayoutPanel items, float s)
        {
            // Only navigation buttons and labels are counted; other children are ignored both here
            // and in the sizing loop.
            int buttons = 0, headings = 0;
            foreach (Control c in items.Controls)
                if (c is FrostNavigationButton) buttons++;
                else if (c is Label) headings++;
            // The height available is the client height minus top and bottom padding.
            RailMetrics m = Compute(items.ClientSize.Height - items.Padding.Vertical, buttons, headings, s);
            double scale = 1.188 * s;
            foreach (Control c in items.Controls)
            {
                Label label = c as Label;
                if (c is FrostNavigationButton)
                {
                    c.Height = m.Button;
                    // Buttons are separated only by a bottom margin of one gap.
                    c.Margin = new Padding(0, 0, 0, m.Gap);
                }
                else if (label != null)
                {
                    label.Visible = m.Headings;
                    label.Height = m.Heading;
                    // Margins carry the heading spacing. The top padding set next is 7 px at scale
                    // 1 with a 26 px heading, and 1 px once the heading has shrunk to 13 px.
                    label.Margin = new Padding(0, m.HeadingTop, 0, m.HeadingBottom);
                    // Padding is part of Label.Height, so it is limited by the heading height.
                    label.Padding = new Padding(2,
                        Math.Min(Round(6 * scale), Math.Max(0, m.Heading - (int)Math.Ceiling(12f * s))), 0, 0);
                }
            }
            return m;
        }
    }

    // Stretches a 1024x768 capture into a 1536x768 frame in five horizontal slices.
    public static class FrostWideFrame
    {
        /// <summary>
        /// Output frame size; the height equals the source height read in Compose, so only the
        /// width changes.
        /// </summary>
        public const int Width = 1536;
        public const int Height = 768;

        /// <summary>
        /// Piecewise mapping that matches Compose. 0 to 190 is unchanged. The 20 px seam from 190
        /// to 210 is stretched 13.8 times to span 190 to 466. 210 to 500 shifts by 256. The seam
        /// from 500 to 520 stretches to span 756 to 1032. Everything past 520 shifts by 512, so
        /// 1024 maps to 1536.
        /// </summary>
        public static float MapX(float x)
        {
            // Maps an x coordinate of the 1024px source into the wide frame.
            if (x <= 190f) return x;
            if (x < 210f) return 190f + (x - 190f) * 13.8f;
            if (x <= 500f) return x + 256f;
            if (x < 520f) return 756f + (x - 500f) * 13.8f;
            return x + 512f;
        }

        public static Bitmap Compose(Image source)
        {
            // The caller owns the returned bitmap and disposes it.
            Bitmap result = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.Clear(Color.Transparent);
                // SourceCopy writes source pixels, alpha included, instead of blending them over
                // the cleared background.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                // Breakpoints for the five slices. Three slices are copied at their own widths,
                // and the two 20 px seams are each stretched to 276 px. Only the top 768 source
                // rows are read.
                int[] sources = { 0, 190, 210, 500, 520, 1024 };
                int[] targets = { 0, 190, 466, 756, 1032, Width };
                for (int i = 0; i < 5; i++)
                    g.DrawImage(source,
                        new Rectangle(targets[i], 0, targets[i + 1] - targets[i], Height),
                        new Rectangle(sources[i], 0, sources[i + 1] - sources[i], Height),
                        GraphicsUnit.Pixel);
            }
            return result;
        }
    }
}
