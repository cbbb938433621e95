/*
 * Draws a job's layout as tiled printable pages with WPF drawing primitives, in millimetre units.
 * Page cuts the layout into a grid of sheets and draws each overlapping piece through PieceArt,
 * and Raster turns one page into a bitmap. A piece shows either an image asset or a built-in 200
 * by 90 sample design assembled from Sprig, Flower and Type, which SampleArt caches per piece.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Globalization;
namespace Galvebex
{
    public static class Artwork
    {
        private static readonly Brush Pine = Ink("#154D42");
        private static readonly Brush Cream = Ink("#FAEBCF");
        private static readonly Brush Leaf = Ink("#508571");
        private static readonly Brush Coral = Ink("#CE6947");
        private static readonly Brush Gold = Ink("#DBA645");
        private static readonly Brush White = Brushes.White;
        private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("es");
        /// <summary>
        /// Weak keys: a cache entry lives only as long as its Piece object.
        /// </summary>
        private static readonly ConditionalWeakTable<Piece, CachedArt> Samples = new ConditionalWeakTable<Piece, CachedArt>();

        private sealed class CachedArt
        {
            public string Label;
            public bool Dark;
            public DrawingGroup Drawing;
        }

        /// <summary>
        /// The brush is frozen, which makes it read-only and usable from any thread, as the shared
        /// static brushes need.
        /// </summary>
        public static SolidColorBrush Ink(string hex)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Centres text on center with its top at top. Text wider than maxWidth is shrunk in
        /// proportion: 200 wide at size 24 with maxWidth 145 becomes 24 × 145 / 200 = 17.4.
        /// </summary>
        private static void Type(DrawingContext g, string text, double center, double top, double size, Brush ink, string family, bool italic, double maxWidth)
        {
            var typeface = new Typeface(new FontFamily(family), italic ? FontStyles.Italic : FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var formatted = new FormattedText(text, Culture, FlowDirection.LeftToRight, typeface, size, ink, 1);
            if (formatted.Width > maxWidth) formatted.SetFontSize(size * maxWidth / formatted.Width);
            g.DrawText(formatted, new Point(center - formatted.Width / 2, top));
        }

        /// <summary>
        /// Petals are spaced evenly, 11 of them 360/11 ≈ 32.7° apart. Each is an ellipse 0.57 r
        /// above the centre, turned about the centre, with a 0.25 r heart on top.
        /// </summary>
        private static void Flower(DrawingContext g, double x, double y, double r, Brush petals, Brush heart, int leaves)
        {
            for (var i = 0; i < leaves; i++)
            {
                g.PushTransform(new RotateTransform(360.0 * i / leaves, x, y));
                g.DrawEllipse(petals, null, new Point(x, y - r * .57), r * .27, r * .54);
                g.Pop();
            }

            g.DrawEllipse(heart, null, new Point(x, y), r * .25, r * .25);
        }

        /// <summary>
        /// Draws a 34-unit stem from (x, y), turned by angle about that base. Four pairs of leaves
        /// sit 6.6 apart from 5 above the base, each tilted 38° outward.
        /// </summary>
        private static void Sprig(DrawingContext g, double x, double y, double angle, Brush leaf)
        {
            g.PushTransform(new RotateTransform(angle, x, y));
            g.DrawLine(new Pen(leaf, .6), new Point(x, y), new Point(x, y - 34));
            for (var i = 0; i < 4; i++)
                for (int side = -1; side <= 1; side += 2)
                {
                    var yy = y - 5 - i * 6.6;
                    var xx = x + side * 2.0;
                    g.PushTransform(new RotateTransform(side * 38.0, xx, yy));
                    g.DrawEllipse(leaf, null, new Point(xx, yy), 1.7, 4.8);
                    g.Pop();
                }
            g.Pop();
        }

        /// <summary>
        /// Rebuilds only on first use or when Label or Dark changed. Size and rotation are not part
        /// of the key, because the drawing stays in 200 by 90 units and the caller scales it.
        /// </summary>
        private static DrawingGroup SampleArt(Piece p)
        {
            var cached = Samples.GetValue(p, _ => new CachedArt());
            // The per-entry lock stops concurrent rebuilds and reads of half-updated fields.
            lock (cached)
            {
                if (cached.Drawing == null || p.Label != cached.Label || p.Dark != cached.Dark)
                {
                    var group = new DrawingGroup();
                    using (var g = group.Open()) Sample(g, p);
                    group.Freeze();
                    cached.Drawing = group;
                    cached.Label = p.Label;
                    cached.Dark = p.Dark;
                }

                return cached.Drawing;
            }
        }

        /// <summary>
        /// Dark swaps background and ink and recolours several flowers and sprigs. Some decorations
        /// reach past the 200 by 90 box and are trimmed only by the clip in PieceArt.
        /// </summary>
        private static void Sample(DrawingContext g, Piece p)
        {
            var dark = p.Dark;
            var ink = dark ? Cream : Pine;
            g.DrawRectangle(dark ? Pine : Cream, null, new Rect(0, 0, 200, 90));
            var frame = new Pen(dark ? Leaf : Gold, .32);
            g.DrawRectangle(null, frame, new Rect(3.3, 3.3, 193.4, 83.4));
            Sprig(g, 16, 89, -16, dark ? Cream : Leaf);
            Sprig(g, 25, 96, 25, Leaf);
            Sprig(g, 186, 5, 163, Leaf);
            Sprig(g, 197, 38, 130, dark ? Cream : Leaf);
            Flower(g, 14, 19, 16, dark ? Gold : Coral, dark ? Coral : Gold, 11);
            Flower(g, 33, 6, 8.4, dark ? Coral : Gold, Pine, 9);
            Flower(g, 185, 70, 18, dark ? Coral : Gold, dark ? Gold : Coral, 11);
            Flower(g, 163, 88, 9, dark ? Cream : Coral, Gold, 10);
            Type(g, "F L O R E S    P A R A", 100, 18, 3.7, ink, "Segoe UI", false, 110);
            Type(g, p.Label, 100, 25, 24, ink, "Georgia", true, 145);
            g.DrawLine(new Pen(dark ? Gold : Coral, .48), new Point(84, 61), new Point(116, 61));
            Type(g, "con cariño", 100, 65, 5, ink, "Georgia", true, 110);
        }

        /// <summary>
        /// The piece is clipped to Width by Height at the current origin. For odd QuarterTurns the
        /// art is laid out with width and height swapped and then rotated into place. With one
        /// turn, content point (x, y) lands at (Width − y, x).
        /// </summary>
        public static void PieceArt(DrawingContext g, Piece p, Dictionary<string, Art> art)
        {
            g.PushClip(new RectangleGeometry(new Rect(0, 0, p.Width, p.Height)));
            double w = p.QuarterTurns % 2 == 0 ? p.Width : p.Height;
            double h = p.QuarterTurns % 2 == 0 ? p.Height : p.Width;
            if (p.QuarterTurns == 1) g.PushTransform(new MatrixTransform(0, 1, -1, 0, p.Width, 0));
            if (p.QuarterTurns == 2) g.PushTransform(new MatrixTransform(-1, 0, 0, -1, p.Width, p.Height));
            if (p.QuarterTurns == 3) g.PushTransform(new MatrixTransform(0, -1, 1, 0, 0, p.Height));
            // Without an asset the sample is stretched to w by h, non-uniformly if the proportions
            // differ. Otherwise p.Asset must be a key in art.
            if (p.Asset == null)
            {
                g.PushTransform(new ScaleTransform(w / 200.0, h / 90.0));
                g.DrawDrawing(SampleArt(p));
                g.Pop();
            }
            else g.DrawImage(art[p.Asset].Image, new Rect(0, 0, w, h));
            if (p.QuarterTurns != 0) g.Pop();
            g.Pop();
        }

        /// <summary>
        /// Pages run row by row: with 3 columns, page 4 starts at left = tileW, top = tileH. The
        /// tile is shifted so its corner lands at (Margin, Margin) and clipped there, which leaves
        /// the margin white.
        /// </summary>
        public static DrawingGroup Page(Job job, Dictionary<string, Art> art, int page, bool guides)
        {
            var group = new DrawingGroup();
            double tileW = job.TileWidth, tileH = job.TileHeight;
            double left = page % job.Columns * tileW, top = page / job.Columns * tileH;
            using (var g = group.Open())
            {
                var sheet = job.Sheet;
                g.DrawRectangle(White, null, new Rect(sheet));
                g.PushClip(new RectangleGeometry(new Rect(job.Margin, job.Margin, tileW, tileH)));
                g.PushTransform(new TranslateTransform(job.Margin - left, job.Margin - top));
                var area = new Rect(left, top, tileW, tileH);
                foreach (var p in job.Pieces)
                {
                    // Pieces crossing the tile edge are drawn whole and cut by the clip, so each
                    // sheet shows its share.
                    if (!area.IntersectsWith(new Rect(p.X, p.Y, p.Width, p.Height))) continue;
                    g.PushTransform(new TranslateTransform(p.X, p.Y));
                    PieceArt(g, p, art);
                    g.Pop();
                }
                g.Pop();
                g.Pop();
                // Drawn after both pops, so the dashed outline is in sheet coordinates at the tile
                // edge.
                if (guides)
                {
                    var pen = new Pen(Ink("#C0CBC3"), .3) { DashStyle = DashStyles.Dash };
                    g.DrawRectangle(null, pen, new Rect(job.Margin, job.Margin, tileW, tileH));
                }
            }
            group.Freeze();
            return group;
        }

        /// <summary>
        /// Millimetres are scaled to 96-per-inch units, and the bitmap is sized from the sheet. For
        /// example, 210 mm at 300 dpi gives round(210 × 300 / 25.4) = 2480 pixels.
        /// </summary>
        public static BitmapSource Raster(Job job, Dictionary<string, Art> art, int page, double dpi)
        {
            var visual = new DrawingVisual();
            using (var g = visual.RenderOpen()) { g.PushTransform(new ScaleTransform(96.0 / 25.4, 96.0 / 25.4)); g.DrawDrawing(Page(job, art, page, false)); g.Pop(); }
            var bitmap = new RenderTargetBitmap((int)Math.Round(job.Sheet.Width * dpi / 25.4), (int)Math.Round(job.Sheet.Height * dpi / 25.4), dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
