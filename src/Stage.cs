using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DaldaRia
{
    // Where trainers and creatures are drawn: the platform, the glow, the figures and the portrait
    // tile. Every sprite comes from SpriteCache.Shared, which hands out a silhouette while the
    // files load or when a type is unknown; nothing it returns is disposed here. UI thread only.
    internal static class Stage
    {
        /// <summary>
        /// Creatures are requested at native size, one cache entry per type, and zoomed to each
        /// box when drawn.
        /// </summary>
        private const int CreatureScale = 1;
        private const int TileRadius = 10;
        /// <summary>
        /// The tile shows the head this far below its top edge.
        /// </summary>
        private const int HeadRoom = 4;
        /// <summary>
        /// Bounds and grey copies are kept per cache bitmap. SpriteCache retires its bitmaps, so
        /// a map that grows past twice the cache's size is simply emptied.
        /// </summary>
        private const int MaxDerived = SpriteCache.MaxBitmaps * 2;

        /// <summary>
        /// Fainted creatures are drawn grey and faded: luminance grey at a little under half
        /// strength.
        /// </summary>
        private static readonly ColorMatrix Grey = new ColorMatrix(new float[][]
        {
            new float[] { 0.30f, 0.30f, 0.30f, 0, 0 },
            new float[] { 0.59f, 0.59f, 0.59f, 0, 0 },
            new float[] { 0.11f, 0.11f, 0.11f, 0, 0 },
            new float[] { 0, 0, 0, 0.45f, 0 },
            new float[] { 0, 0, 0, 0, 1 },
        });

        private static readonly Dictionary<Bitmap, Rectangle> bounds = new Dictionary<Bitmap, Rectangle>();
        /// <summary>
        /// The grey copies of fainted creatures, keyed by the cache's bitmap. These are the only
        /// bitmaps Stage owns.
        /// </summary>
        private static readonly Dictionary<Bitmap, Bitmap> greyed = new Dictionary<Bitmap, Bitmap>();

        public static void Request(Look look, int scale)
        {
            SpriteCache.Shared.Outfit(look, scale);
        }

        public static void RequestCreature(int looktype)
        {
            if (looktype > 0)
            {
                SpriteCache.Shared.Creature(looktype, CreatureScale);
            }
        }

        // Builds the platform picture at the size Platform will ask for, so the first paint does
        // not scale it.
        public static void Prepare(Size stage)
        {
            Art.Get("palco", PlatformSize(stage));
        }

        // After a reload the cache hands out new bitmaps, and what was derived from the old ones
        // would only hold the retired ones alive.
        public static void Forget()
        {
            bounds.Clear();
            foreach (Bitmap copy in greyed.Values)
            {
                copy.Dispose();
            }
            greyed.Clear();
        }

        // A stage 200 high starting at y 8 puts the feet at 180.
        public static float FeetY(Rectangle stage)
        {
            return stage.Y + 0.86f * stage.Height;
        }

        public static void Platform(Graphics g, Rectangle stage, float opacity)
        {
            Size size = PlatformSize(stage.Size);
            Rectangle place = new Rectangle(stage.X + (stage.Width - size.Width) / 2,
                (int)Math.Round(FeetY(stage) - size.Height / 2f), size.Width, size.Height);
            Image image = Art.Get("palco", size);
            if (opacity >= 1f)
            {
                g.DrawImage(image, place);
                return;
            }
            ColorMatrix fade = new ColorMatrix { Matrix33 = opacity };
            using (ImageAttributes attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(fade);
                g.DrawImage(image, place, 0, 0, size.Width, size.Height, GraphicsUnit.Pixel, attributes);
            }
        }

        // A soft light behind a figure: tone at alpha in the centre, nothing at the edge.
        public static void Glow(Graphics g, RectangleF box, Color tone, int alpha)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(box);
                using (PathGradientBrush brush = new PathGradientBrush(path))
                {
                    brush.CenterColor = Color.FromArgb(alpha, tone);
                    brush.SurroundColors = new[] { Color.FromArgb(0, tone) };
                    g.FillPath(brush, path);
                }
            }
        }

        // Drawn in place of a creature that has no sprite: a disc of the surface with a quiet
        // pokéball outline on it.
        public static void Ball(Graphics g, RectangleF box, Color fill)
        {
            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush disc = new SolidBrush(fill))
            {
                g.FillEllipse(disc, box);
            }
            g.Restore(state);
            Icons.PokeballOutline(g, box, Ui.Mix(Ui.Ring, Ui.Outline, 0.5f), Math.Max(1.5f, box.Width / 14f));
        }

        // The trainer, pixel for pixel, its visible part centred on centerX and standing on feetY.
        // Returns true when a silhouette was drawn instead.
        public static bool Figure(Graphics g, Look look, int scale, float centerX, float feetY)
        {
            bool silhouette;
            Bitmap bitmap = SpriteCache.Shared.Outfit(look, scale, out silhouette);
            Rectangle opaque = Opaque(bitmap);
            if (!opaque.IsEmpty)
            {
                Place(g, bitmap, opaque, new Point((int)Math.Round(centerX - opaque.Width / 2f),
                    (int)Math.Round(feetY) - opaque.Height), 1);
            }
            return silhouette;
        }

        // True means nothing was drawn and the caller draws a ball: only real sprites appear
        // here, never silhouettes. The visible part is zoomed by the largest whole factor that
        // fits the box (smoothly shrunk when even 1x does not), and set on the box's bottom centre.
        public static bool Creature(Graphics g, int looktype, Rectangle box, bool fainted, out Rectangle drawn)
        {
            drawn = Rectangle.Empty;
            bool silhouette;
            Bitmap bitmap = SpriteCache.Shared.Creature(looktype, CreatureScale, out silhouette);
            Rectangle opaque = silhouette ? Rectangle.Empty : Opaque(bitmap);
            if (opaque.IsEmpty)
            {
                return true;
            }
            int zoom = Math.Min(box.Width / opaque.Width, box.Height / opaque.Height);
            float ratio = zoom >= 1 ? zoom : Math.Min((float)box.Width / opaque.Width, (float)box.Height / opaque.Height);
            Size size = new Size(Math.Max(1, (int)(opaque.Width * ratio)), Math.Max(1, (int)(opaque.Height * ratio)));
            drawn = new Rectangle(box.X + (box.Width - size.Width) / 2, box.Bottom - size.Height, size.Width, size.Height);
            Place(g, fainted ? Greyed(bitmap) : bitmap, opaque, drawn.Location, ratio);
            return false;
        }

        // A portrait: the trainer's head and shoulders on a rounded plate, clipped to it. Returns
        // true when the plate shows a silhouette.
        public static bool Tile(Graphics g, Rectangle tile, Look look, int zoom, Color fill, bool lit)
        {
            Ui.Fill(g, tile, TileRadius, Ui.Mix(Ui.Track, fill, 0.6f));
            bool silhouette;
            Bitmap bitmap = SpriteCache.Shared.Outfit(look, zoom, out silhouette);
            Rectangle opaque = Opaque(bitmap);
            if (!opaque.IsEmpty)
            {
                // Only the part that falls inside the plate shows.
                GraphicsState state = g.Save();
                using (GraphicsPath plate = Ui.Rounded(tile, TileRadius))
                {
                    g.SetClip(plate, CombineMode.Intersect);
                    Place(g, bitmap, opaque, new Point(tile.X + (tile.Width - opaque.Width) / 2, tile.Y + HeadRoom), 1);
                }
                g.Restore(state);
            }
            Ui.Frame(g, tile, TileRadius, lit ? Ui.Outline : Ui.Border);
            return silhouette;
        }

        // The platform picture is as wide as the stage and half as high.
        private static Size PlatformSize(Size stage)
        {
            return new Size(stage.Width, stage.Width / 2);
        }

        // Draws the whole bitmap scaled by ratio so that its opaque part starts at target. The
        // whole bitmap, not a source rectangle: Mono's GDI+ smooths every scaled copy of a source
        // rectangle, even at nearest neighbour. The caller's modes come back afterwards.
        private static void Place(Graphics g, Image image, Rectangle opaque, Point target, float ratio)
        {
            GraphicsState state = g.Save();
            g.InterpolationMode = ratio >= 1 ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(image, new RectangleF(target.X - opaque.X * ratio, target.Y - opaque.Y * ratio,
                image.Width * ratio, image.Height * ratio));
            g.Restore(state);
        }

        // A grey copy at the same size, made once per bitmap; copying 1:1 through the colour
        // matrix keeps every pixel in place.
        private static Bitmap Greyed(Bitmap bitmap)
        {
            Bitmap copy;
            if (greyed.TryGetValue(bitmap, out copy))
            {
                return copy;
            }
            if (greyed.Count >= MaxDerived)
            {
                Forget();
            }
            copy = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(copy))
            using (ImageAttributes attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(Grey);
                g.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, bitmap.Width, bitmap.Height,
                    GraphicsUnit.Pixel, attributes);
            }
            greyed[bitmap] = copy;
            return copy;
        }

        // The smallest rectangle holding every pixel that is not fully transparent; Empty when
        // there is none. Measured once per bitmap.
        private static Rectangle Opaque(Bitmap bitmap)
        {
            Rectangle found;
            if (bounds.TryGetValue(bitmap, out found))
            {
                return found;
            }
            int width = bitmap.Width, height = bitmap.Height;
            byte[] pixels = new byte[width * height * 4];
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, y * width * 4, width * 4);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            int left = width, top = height, right = -1, bottom = -1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Byte 3 of each B, G, R, A pixel is alpha.
                    if (pixels[(y * width + x) * 4 + 3] != 0)
                    {
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = y;
                    }
                }
            }
            found = right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            if (bounds.Count >= MaxDerived)
            {
                bounds.Clear();
            }
            bounds[bitmap] = found;
            return found;
        }
    }
}
