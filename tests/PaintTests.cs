/*
 * Checks the rail layout and the painting helpers for the wide frame, the progress bar and the
 * art-backed painters without opening a window. RailFit.Compute is probed at three heights to show
 * that buttons shrink first and headings are dropped only when the minimum sizes no longer fit.
 * Apply is then checked on real controls. The painter test empties InfernalArt's private cache so
 * that each call reloads art from the art folder beside the test binaries.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MivaBex.Tests
{
    public class PaintTests
    {
        [Fact]
        public void RailFitShrinksToFitThenDropsHeadingsWhenMinimumsOverflow()
        {
            // A 10000-pixel height puts no limit on 9 buttons and 3 headings at scale 1, so the
            // result shows the full sizes.
            RailMetrics full = RailFit.Compute(10000, 9, 3, 1f);
            Assert.Equal(48, full.Button);
            Assert.True(full.Headings);

            // Three quarters of the full total, in integer arithmetic. The shrunk button must stay
            // between 22 and the full 48 while the headings still fit.
            int tight = full.Total(9, 3) * 3 / 4;
            RailMetrics shrunk = RailFit.Compute(tight, 9, 3, 1f);
            Assert.True(shrunk.Headings);
            Assert.True(shrunk.Total(9, 3) <= tight);
            Assert.True(shrunk.Button < full.Button && shrunk.Button >= 22);

            // At 200 pixels with 9 buttons the headings are dropped and the gap is 1. Each button
            // takes 200 / 9 = 22 less that gap, which gives 21.
            RailMetrics dropped = RailFit.Compute(200, 9, 3, 1f);
            Assert.False(dropped.Headings);
            Assert.Equal(1, dropped.Gap);
            Assert.Equal(200 / 9 - 1, dropped.Button);
        }

        [Fact]
        public void RailFitApplyHidesHeadingLabelsOnAShortRail()
        {
            // A rail 150 pixels tall holding one heading and six buttons is too short to keep the
            // heading.
            using (var items = new FrostRailItems { Size = new Size(200, 150) })
            {
                var heading = new Label { Text = "GAME" };
                items.Controls.Add(heading);
                for (int i = 0; i < 6; i++) items.Controls.Add(new FrostNavigationButton { Glyph = "store" });
                RailMetrics m = RailFit.Apply(items, 1f);
                Assert.False(heading.Visible);
                // The heading was added first, so Controls[1] is the first button and must carry
                // the computed height.
                Assert.Equal(m.Button, items.Controls[1].Height);
            }
        }

        [Fact]
        public void WideFrameMapsTheSliceEdgesAndComposesTheWideImage()
        {
            // The expected values show the mapping. Below 190 nothing moves, 210 and 500 both gain
            // 256, and 520 and 1024 both gain 512. The 20-pixel bands at 190 to 210 and 500 to 520
            // therefore each widen to 276 pixels.
            Assert.Equal(190f, FrostWideFrame.MapX(190f));
            Assert.Equal(466f, FrostWideFrame.MapX(210f));
            Assert.Equal(756f, FrostWideFrame.MapX(500f));
            Assert.Equal(1032f, FrostWideFrame.MapX(520f));
            Assert.Equal(1536f, FrostWideFrame.MapX(1024f));
            using (var source = new Bitmap(1024, 768))
            {
                using (var g = Graphics.FromImage(source))
                {
                    g.Clear(Color.Blue);
                    // Red covers x from 600 to the right edge and blue the rest, so the colour at
                    // a mapped column shows which source column it came from.
                    g.FillRectangle(Brushes.Red, 600, 0, 424, 768);
                }
                using (Bitmap wide = FrostWideFrame.Compose(source))
                {
                    Assert.Equal(new Size(1536, 768), wide.Size);
                    // 590 lies in the blue part and 700 in the red one. Both sit above 520 and map
                    // to 1102 and 1212, so composing must move columns exactly as MapX does.
                    Assert.Equal(Color.Blue.ToArgb(), wide.GetPixel((int)FrostWideFrame.MapX(590f), 400).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), wide.GetPixel((int)FrostWideFrame.MapX(700f), 400).ToArgb());
                }
            }
        }

        [Fact]
        public void ProgressValueIsClampedToZeroToHundred()
        {
            using (var bar = new FrostProgress())
            {
                bar.Value = 150;
                Assert.Equal(100, bar.Value);
                bar.Value = -3;
                Assert.Equal(0, bar.Value);
            }
        }

        /// <summary>
        /// Paints into a throwaway 160 by 40 bitmap and returns the painter's result, which reports
        /// whether art was drawn.
        /// </summary>
        static bool Paint(Func<PaintEventArgs, bool> painter)
        {
            using (var bitmap = new Bitmap(160, 40))
            using (var g = Graphics.FromImage(bitmap))
                return painter(new PaintEventArgs(g, new Rectangle(0, 0, 160, 40)));
        }

        [Fact]
        public void PaintersFallBackWithoutArtAndDrawWithIt()
        {
            string art = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "art");
            // The cache is reached by reflection and cleared so the next paint looks for art files
            // afresh.
            var cache = (IDictionary)typeof(InfernalArt).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            using (var button = new FrostNavigationButton { Size = new Size(160, 40), Glyph = "store", Text = "STORE" })
            using (var bar = new FrostProgress { Size = new Size(160, 6), Value = 40 })
            {
                try
                {
                    cache.Clear();
                    // With no art folder, both painters must return false, leaving the drawing to
                    // their fallback.
                    Assert.False(Paint(e => InfernalButtonPainter.PaintRail(button, e, "store")));
                    Assert.False(Paint(e => InfernalButtonPainter.PaintProgress(bar, e, 40)));

                    Directory.CreateDirectory(art);
                    // Blank bitmaps are enough: only the presence of files with these names is
                    // checked.
                    using (var plate = new Bitmap(400, 60)) plate.Save(Path.Combine(art, "btn-plate.png"));
                    using (var fill = new Bitmap(40, 6)) fill.Save(Path.Combine(art, "progress-fill.png"));
                    cache.Clear();
                    Assert.True(Paint(e => InfernalButtonPainter.PaintRail(button, e, "store")));
                    Assert.True(Paint(e => InfernalButtonPainter.PaintProgress(bar, e, 40)));
                }
                finally
                {
                    cache.Clear();
                    // The art folder is removed so later runs start without art.
                    try { Directory.Delete(art, true); } catch { }
                }
            }
        }
    }
}
