/*
 * A custom-painted button that serves as a navigation tab. It eases a hover amount over time, then
 * paints an optional backdrop, a nine-sliced plate tinted for selection and hover, a glow outline,
 * shadowed centred text and, on the selected tab, a gradient underline with a moving highlight.
 * The class only invalidates on mouse events, so something outside must call Step repeatedly and
 * keep repainting while it returns true. One static clock feeds both the easing and the sweep
 * phase.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;

namespace MivaBex {
    // An in-tab navigation strip painted with the btn-plate art and Cinzel type; the active tab
    // carries the red-glow underline.
    public sealed class InfernalTab : Button {
        /// <summary>
        /// Shared by every instance, so the sweeps of all selected tabs read the same time and move
        /// in step.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public bool Selected;
        bool hover, pressed;
        /// <summary>
        /// Hover amount from 0 to 1; lastStep holds the clock reading from the previous Ease call.
        /// </summary>
        float blend;
        double lastStep;
        public InfernalTab() {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.FromArgb(0x10, 0x06, 0x07);
            ForeColor = Color.FromArgb(0xc4, 0xa6, 0x9b);
            Cursor = Cursors.Hand;
            TabStop = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = InfernalFonts.Cinzel(9.5f);
        }
        // Advances the hover ease; reports whether a repaint is still needed.
        public bool Step() {
            float v = Ease(blend, hover, clock.Elapsed.TotalSeconds, ref lastStep);
            bool changed = v != blend;
            blend = v;
            // A selected tab keeps asking for repaints even after the blend settles, because its
            // underline sweep animates without end.
            return changed || Selected;
        }
        // One step of a hover ease toward 1 while hovered and 0 after, from the clock reading
        // lastStep to now; FrostButton eases its hoverBlend with it too.
        internal static float Ease(float blend, bool hover, double now, ref double lastStep) {
            // The time step is clamped to the range 0 to 0.1 s, so a long gap or the first call
            // cannot jump the blend. At 0.1 s the factor is 1 - e^-0.8 ≈ 0.55, so the blend covers
            // about half the remaining distance.
            double dt = Math.Max(0.0, Math.Min(0.1, now - lastStep));
            lastStep = now;
            float target = hover ? 1f : 0f;
            float v = blend + (target - blend) * (float)(1.0 - Math.Exp(-8.0 * dt));
            // Snapping within 0.02 lets the blend land exactly on its target, so Step reports no
            // change and repaints can stop.
            if (Math.Abs(v - target) < 0.02f) v = target;
            return v;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button sets pressed, which shifts the plate down in OnPaint.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnPaintBackground(PaintEventArgs e) { /* painted in OnPaint */ }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // The BackFill hook may paint the backdrop; the control clears to BackColor when the
            // hook is absent or returns false.
            if (InfernalButtonPainter.BackFill == null || !InfernalButtonPainter.BackFill(this, g)) g.Clear(BackColor);
            g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            float dpi = Math.Max(1f, g.DpiX / 96f);
            double t = clock.Elapsed.TotalSeconds;
            int dy = pressed ? (int)(2 * dpi) : 0;
            // 3 dpi-scaled pixels are left free at the bottom, and the whole rect drops 2 scaled
            // pixels while pressed.
            Rectangle r = new Rectangle(0, dy, Width, Height - (int)(3 * dpi));

            Bitmap plate = InfernalArt.Get("btn-plate");
            if (plate != null) {
                // The nine-slice margins scale with height, with a floor of 3 and 6 px; a height
                // of 30 gives top 9 and bottom 18.
                int top = Math.Max(3, (int)(r.Height * 0.30f));
                int bottom = Math.Max(6, (int)(r.Height * 0.62f));
                InfernalArt.Draw9(g, plate, r, 130, 250, top, bottom, Selected ? InfernalArt.PlateActive : InfernalArt.PlateNormal);
                // The hover layer is drawn over an unselected plate with alpha taken from blend,
                // fading in and out with the ease.
                if (!Selected && blend > 0f) {
                    using (ImageAttributes ia = InfernalArt.PlateHoverAlpha(blend))
                        InfernalArt.Draw9(g, plate, r, 130, 250, top, bottom, ia);
                }
                // Edge outline drawn over the plate on hover or selection.
                if (blend > 0f || Selected)
                    using (Pen pen = new Pen(Color.FromArgb((int)(70 * Math.Max(blend, Selected ? 0.8f : 0f)), 0xff, 0x2a, 0x3a), 3f * dpi))
                        g.DrawRectangle(pen, r.Left + r.Height / 2, r.Top + 2, r.Width - r.Height, r.Height - 4);
            }
            // Insetting by half the height on each side matches the outline, keeping the text
            // clear of the plate ends.
            Rectangle textRect = new Rectangle(r.Left + r.Height / 2, r.Top, r.Width - r.Height, r.Height);
            // A black copy shifted 1 px down acts as a drop shadow beneath the main text.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(textRect.X, textRect.Y + 1, textRect.Width, textRect.Height), Color.Black,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            Color fg = Selected ? Color.White : Color.FromArgb(0xff, 0xef, 0xd8);
            TextRenderer.DrawText(g, Text, Font, textRect, fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            // Active underline: red glow with a sweeping pale catch-light, pinned to the tab edge.
            if (Selected) {
                int uy = r.Bottom - (int)(5 * dpi);
                int us = r.Height / 2 + (int)(6 * dpi);
                // The underline is inset by us on both sides, with a minimum width of 2. At 96
                // dpi, a height of 27 gives us = 19, so a 120 px tab gets an 82 px underline.
                Rectangle ur = new Rectangle(us, uy, Math.Max(2, Width - us * 2), (int)Math.Max(2f, 2 * dpi));
                using (Drawing2D.LinearGradientBrush lb = new Drawing2D.LinearGradientBrush(new Rectangle(ur.Left - 1, ur.Top, ur.Width + 2, ur.Height), Color.FromArgb(0, 0xff, 0x3d, 0x2e), Color.FromArgb(0, 0xff, 0x3d, 0x2e), 0f)) {
                    Drawing2D.ColorBlend cb = new Drawing2D.ColorBlend(3);
                    // The colour fades from transparent to opaque at the centre and back to
                    // transparent at both ends.
                    cb.Colors = new Color[] { Color.FromArgb(0, 0xff, 0x3d, 0x2e), Color.FromArgb(0xff, 0xff, 0x3a, 0x2e), Color.FromArgb(0, 0xff, 0x3d, 0x2e) };
                    cb.Positions = new float[] { 0f, 0.5f, 1f };
                    lb.InterpolationColors = cb;
                    g.FillRectangle(lb, ur);
                }
                // The moving highlight is skipped when system UI effects are turned off.
                if (SystemInformation.UIEffectsEnabled) {
                    // p cycles from 0 to 1 every 3.2 s, and sx runs from 0.2 widths before the
                    // underline to 0.2 widths past it. At p = 0.5, sx sits at the centre.
                    float p = (float)((t % 3.2) / 3.2);
                    float sx = ur.Left - ur.Width * 0.2f + p * ur.Width * 1.4f;
                    float hw = ur.Width * 0.18f;
                    using (Drawing2D.LinearGradientBrush sweep = new Drawing2D.LinearGradientBrush(new RectangleF(sx - hw, ur.Top - 2, hw * 2, ur.Height + 4), Color.FromArgb(0, 0xff, 0xf0, 0xc8), Color.FromArgb(0, 0xff, 0xf0, 0xc8), 0f)) {
                        Drawing2D.ColorBlend cb = new Drawing2D.ColorBlend(3);
                        cb.Colors = new Color[] { Color.FromArgb(0, 0xff, 0xf0, 0xc8), Color.FromArgb(230, 0xff, 0xec, 0xbe), Color.FromArgb(0, 0xff, 0xf0, 0xc8) };
                        cb.Positions = new float[] { 0f, 0.5f, 1f };
                        sweep.InterpolationColors = cb;
                        g.FillRectangle(sweep, sx - hw, ur.Top - 1, hw * 2, ur.Height + 2);
                    }
                }
            }
        }
    }
}
