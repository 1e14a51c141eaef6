/*
 * Loads PNG images embedded in the assembly and hands out resized copies, caching decoded
 * originals and every produced size under one lock. Get fits the whole image inside the size, and
 * Cover fills it through Ui.Cover around a focus point. Both build a key from name, size and mode
 * and go through Sized. An absent or undecodable resource yields a dashed placeholder, which is
 * cached like any other result. Images from Get and Cover are shared cache entries, so callers
 * must not dispose of them or draw on them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace DaldaRia
{
    // Embedded artwork. A name containing a path separator maps onto the matching
    // dotted resource; a bare name maps onto "conta.<name>.png". Resource() does the
    // mapping, so a caller names the image, never a path.
    internal static class Art
    {
        private static string Resource(string name)
        {
            string slash = (name ?? "").Replace('\\', '/');
            // "palco" becomes "DaldaRia.conta.palco.png", and "etapa/pronto" or "etapa\\pronto"
            // becomes "DaldaRia.etapa.pronto.png".
            return "DaldaRia." + (slash.Contains("/") ? slash.Replace('/', '.') : "conta." + slash) + ".png";
        }
        public static readonly string[] Known = {
            "portal_fundo", "etapa_entrar", "etapa_criar_conta", "etapa_codigo",
            "etapa_computador", "etapa_recuperar", "etapa_pronto", "palco",
            "vazio_personagens", "vazio_time",
        };

        // Shared caches: each source is decoded once and each requested size is
        // produced once; retained images never age out.
        private static readonly object gate = new object();
        private static readonly Dictionary<string, Image> sized = new Dictionary<string, Image>();
        private static readonly Dictionary<string, Image> originals = new Dictionary<string, Image>();

        public static Image Get(string name, Size size)
        {
            // Bitmap needs positive dimensions, so a 0x-5 request is treated as 1x1 and cached
            // under that key.
            size = new Size(Math.Max(1, size.Width), Math.Max(1, size.Height));
            return Sized(name, size, "", source => Scale(source, size));
        }
        public static Image Cover(string name, Size size, float focusX, float focusY)
        {
            size = new Size(Math.Max(1, size.Width), Math.Max(1, size.Height));
            // Invariant formatting keeps a key such as "cover 0.5 0.3" the same under any
            // culture's decimal separator.
            string how = "cover " + focusX.ToString(CultureInfo.InvariantCulture) + " " + focusY.ToString(CultureInfo.InvariantCulture);
            return Sized(name, size, how, source => Covered(source, size, focusX, focusY));
        }

        /// <summary>
        /// This result is not cached. Each call makes a new premultiplied bitmap that the caller
        /// owns.
        /// </summary>
        public static Bitmap Covered(Image source, Size size, float focusX, float focusY)
        {
            var canvas = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height),
                PixelFormat.Format32bppPArgb);
            using (Graphics graph = Graphics.FromImage(canvas))
            {
                graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graph.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graph.CompositingQuality = CompositingQuality.HighQuality;
                Ui.Cover(graph, source, new Rectangle(Point.Empty, canvas.Size), focusX, focusY);
            }
            return canvas;
        }

        private static Image Sized(string name, Size size, string how, Func<Image, Image> make)
        {
            // For Get the key looks like "palco|200x100|". The mode part keeps a fitted and a
            // covered image of the same size apart.
            string key = (Hidden(name) ? "!" : "") + (name ?? "") + "|" + size.Width + "x" + size.Height + "|" + how;
            // The lock is held through decoding and scaling, so other callers wait. Original takes
            // the same lock again, which Monitor allows on one thread.
            lock (gate)
            {
                Image ready;
                if (sized.TryGetValue(key, out ready)) return ready;
                Image source = Original(name);
                // Cache the outcome too; absence must not be re-decoded.
                ready = source == null ? Marker(size) : make(source);
                sized[key] = ready;
                return ready;
            }
        }

        /// <summary>
        /// Decodes and caches the source if needed, and returns false for absent or undecodable
        /// images.
        /// </summary>
        public static bool Has(string name) { return Original(name) != null; }

        private static bool Hidden(string name) { return false; }

        private static Image Original(string name)
        {
            if (Hidden(name)) return null;
            string resource = Resource(name);
            lock (gate)
            {
                Image decoded;
                if (originals.TryGetValue(resource, out decoded)) return decoded;
                // A corrupt embedded PNG or an unexpected decode failure remains
                // non-fatal: the placeholder is drawn instead.
                try {
                    // Image.FromStream needs its stream for the image's lifetime, so the pixels
                    // are copied into a new Bitmap before the stream closes. A null stream means
                    // no such resource.
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                    {
                        if (stream != null)
                            using (Image loaded = Image.FromStream(stream)) decoded = new Bitmap(loaded);
                    }
                } catch (Exception) { decoded = null; }
                // Null is stored as well, so a missing resource is looked up only once.
                originals[resource] = decoded;
                return decoded;
            }
        }

        private static Image Scale(Image source, Size size)
        {
            var result = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            // The smaller ratio keeps the whole image inside. For example, 400x200 into 100x100
            // gives ratio 0.25 and a 100x50 picture drawn 25 pixels from the top, with transparent
            // bands above and below.
            float ratio = Math.Min((float)size.Width / source.Width, (float)size.Height / source.Height);
            float shownWidth = source.Width * ratio, shownHeight = source.Height * ratio;
            using (Graphics graph = Graphics.FromImage(result))
            using (var scaling = new ImageAttributes())
            {
                graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graph.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graph.CompositingQuality = CompositingQuality.HighQuality;
                // Any sampler read just outside the source rectangle resolves to
                // the image itself, so extra-large sizes cannot blend the border
                // with transparency.
                scaling.SetWrapMode(WrapMode.TileFlipXY);
                graph.DrawImage(source, new Rectangle(
                    (int)Math.Round((size.Width - shownWidth) / 2f),
                    (int)Math.Round((size.Height - shownHeight) / 2f),
                    (int)Math.Round(shownWidth), (int)Math.Round(shownHeight)),
                    0, 0, source.Width, source.Height, GraphicsUnit.Pixel, scaling);
            }
            return result;
        }

        private static Image Marker(Size size)
        {
            var result = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            using (Graphics graph = Graphics.FromImage(result))
            {
                graph.SmoothingMode = SmoothingMode.AntiAlias;
                // The half-pixel inset makes the one-pixel dashed outline fall on whole pixels.
                var surface = new RectangleF(.5f, .5f, size.Width - 1, size.Height - 1);
                Ui.Fill(graph, surface, 10, Ui.Raised);
                using (GraphicsPath outline = Ui.Rounded(surface, 10))
                using (var stroke = new Pen(Ui.Outline) { DashStyle = DashStyle.Dash })
                    graph.DrawPath(stroke, outline);
                // A small picture glyph marks the missing image.
                float height = Math.Min(28, Math.Min(size.Width, size.Height) / 3f);
                // The glyph is a third of the shorter side, capped at 28. A 120x90 placeholder
                // gives 28 and 60x45 gives 15, while 20x20 gives 6.7, which is below 8, so no
                // glyph is drawn.
                if (height >= 8)
                {
                    // Centres a frame that is height wide and 0.8 times height tall.
                    float left = (size.Width - height) / 2, top = (size.Height - height * .8f) / 2;
                    using (Pen pen = Ui.Stroke(Ui.Off, Math.Max(1f, height / 14), true))
                    {
                        using (GraphicsPath cell = Ui.Rounded(
                            new RectangleF(left, top, height, height * .8f), height / 8))
                            graph.DrawPath(pen, cell);
                        // Every offset is a fraction of height, so the glyph scales with the
                        // placeholder.
                        Ui.Polyline(graph, pen, left, top,
                            height * .12f, height * .66f, height * .4f, height * .36f,
                            height * .62f, height * .56f, height * .74f, height * .46f,
                            height * .9f, height * .62f);
                        graph.DrawEllipse(pen, left + height * .62f, top + height * .14f,
                            height * .14f, height * .14f);
                    }
                }
            }
            return result;
        }
    }
}
