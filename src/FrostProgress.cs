/*
 * Draws a thin bar whose filled width tracks a 0 to 100 percentage. Setting Value clamps it and
 * requests a repaint, and OnPaint defers to InfernalButtonPainter when that reports it painted,
 * otherwise filling a dark background and a left-aligned gradient slice.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MivaBex
{
    public class FrostProgress : Control
    {
        private int value;

        public int Value
        {
            get { return value; }
            set
            {
                // Inside this setter, value is the incoming argument, so 150 becomes 100 and -5
                // becomes 0.
                int next = Math.Max(0, Math.Min(100, value));
                if (this.value == next) return;
                this.value = next;
                Invalidate();
            }
        }

        public FrostProgress()
        {
            Height = 5;
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (InfernalButtonPainter.PaintProgress(this, e, value)) return;
            e.Graphics.Clear(Color.FromArgb(26, 6, 8));
            if (value <= 0 || Width <= 0 || Height <= 0) return;
            using (System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, Color.FromArgb(142, 16, 34), Color.FromArgb(255, 211, 106), 0f)) {
                System.Drawing.Drawing2D.ColorBlend blend = new System.Drawing.Drawing2D.ColorBlend(4);
                blend.Colors = new[] { Color.FromArgb(142, 16, 34), Color.FromArgb(255, 30, 46), Color.FromArgb(255, 138, 31), Color.FromArgb(255, 211, 106) };
                blend.Positions = new[] { 0f, .45f, .85f, 1f };
                brush.InterpolationColors = blend;
                // The brush spans the whole client area, so a partial fill shows only the
                // gradient's left part. Multiplying before dividing keeps integer precision, e.g.
                // Width 200 at 37 gives 7400 / 100 = 74 pixels.
                e.Graphics.FillRectangle(brush, 0, 0, Width * value / 100, Height);
            }
        }
    }
}
