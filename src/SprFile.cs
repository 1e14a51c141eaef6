/*
 * Reads 32x32 tiles out of the sprite file and composites them into one creature or outfit frame.
 * SprFile checks the header once at Open. For each id it looks up a 4-byte address in the table
 * and decodes run-length pixel data into a zero-filled RGBA buffer. Every seek and read on the
 * shared stream goes through one lock. SpriteRenderer.Compose reads each tile through
 * SprFile.Read, blends the first layer onto a transparent canvas and tints it with the second
 * layer's colour mask. ToBitmap then turns that RGBA canvas into a scaled GDI+ bitmap. Any format
 * error in the file yields a null tile, which Compose skips.
 */
using System;
using System.IO;

namespace DaldaRia
{
    // The shared Tibia.spr. Reads are offset lookups; a corrupt table entry
    // becomes a missing tile instead of a parser crash.
    internal sealed class SprFile : IDisposable
    {
        /// <summary>
        /// Edge of a tile in pixels; when Read returns a tile, it is always Tile * Tile * 4 = 4096
        /// bytes.
        /// </summary>
        public const int Tile = 32;

        private readonly FileStream stream;
        private readonly long length;
        /// <summary>
        /// Entry count from the header; the valid ids run from 1 through count.
        /// </summary>
        private readonly uint count;
        private bool disposed;
        /// <summary>
        /// Guards both disposed and the stream, so Dispose can never close the stream between a
        /// Seek and its Read.
        /// </summary>
        private readonly object gate = new object();

        private SprFile(FileStream stream, long length, uint count)
        {
            this.stream = stream;
            this.length = length;
            this.count = count;
        }

        public static SprFile Open(string path)
        {
            // Reads are short table probes plus one bounded tile, so other
            // writers and deleters are allowed while the file is open.
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.RandomAccess);
            try
            {
                long length = stream.Length;
                byte[] header = new byte[8];
                // Files shorter than the 8-byte header, or a short first read, are rejected before
                // any table lookup.
                if (length < 8 || stream.Read(header, 0, 8) != 8)
                {
                    throw new FormatException();
                }
                // Bytes 4 to 7 of the header hold the entry count; the first four bytes are not
                // used here.
                uint count = BitConverter.ToUInt32(header, 4);
                // 4L keeps the product in long arithmetic; the whole table must fit, so a count of
                // 1000 needs at least 4008 bytes.
                if (8 + 4L * count > length)
                {
                    throw new FormatException();
                }
                return new SprFile(stream, length, count);
            }
            catch (Exception)
            {
                // No SprFile owns the stream yet, so it is closed here before the error is
                // rethrown.
                stream.Dispose();
                throw;
            }
        }

        private void ReadAt(long position, byte[] buffer, int size)
        {
            // Checked against the length cached at Open, before taking the lock; a table address
            // pointing past the end becomes a FormatException, which Read turns into null.
            if (position < 0 || position + size > length)
            {
                throw new FormatException();
            }
            lock (gate)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("SprFile");
                }
                // Seek and the read loop run as one unit under the lock, because every caller
                // shares the one stream position.
                stream.Seek(position, SeekOrigin.Begin);
                int done = 0;
                while (done < size)
                {
                    int read = stream.Read(buffer, done, size - done);
                    // A stream that ends early, for instance a file shrunk after Open, is reported
                    // as a format error too.
                    if (read <= 0)
                    {
                        throw new FormatException();
                    }
                    done += read;
                }
            }
        }

        // Decompressed 32x32 RGBA; null for ids with no art. Reads past the
        // end of the file also yield null rather than tearing down.
        public byte[] Read(uint id)
        {
            // Ids are 1-based; 0 and ids beyond the table return null without touching the file.
            if (id == 0 || id > count)
            {
                return null;
            }
            try
            {
                byte[] entry = new byte[4];
                // The entry for id n sits at 8 + 4 * (n - 1); id 3 is read at offset 16.
                ReadAt(8 + 4L * (id - 1), entry, 4);
                uint address = BitConverter.ToUInt32(entry, 0);
                // A zero address marks an id that has no art.
                if (address == 0)
                {
                    return null;
                }
                byte[] header = new byte[5];
                ReadAt(address, header, 5);
                // Of the 5-byte header only bytes 3 and 4 are used: the little-endian length of
                // the pixel data that follows it.
                int size = header[3] | (header[4] << 8);
                byte[] data = new byte[size];
                if (size > 0)
                {
                    ReadAt(address + 5, data, size);
                }
                // The buffer starts all zero, so every pixel a run skips stays fully transparent.
                byte[] output = new byte[Tile * Tile * 4];
                int offset = 0;
                int written = 0;
                // Each run is a 4-byte header (transparent count, then coloured count) followed by
                // coloured * 4 bytes copied as they are; the run 2,0,1,0 plus four bytes skips 8
                // output bytes, writes those four at offset 8 and leaves written at 12.
                while (offset + 4 <= size && written < output.Length)
                {
                    int transparent = data[offset] | (data[offset + 1] << 8);
                    int coloured = data[offset + 2] | (data[offset + 3] << 8);
                    offset += 4;
                    // A transparent run that would overflow the tile ends decoding; the part
                    // already written is returned.
                    if (written + transparent * 4 > output.Length)
                    {
                        break;
                    }
                    written += transparent * 4;
                    // A coloured run claiming more bytes than the data holds ends decoding the
                    // same way.
                    if (offset + coloured * 4 > size)
                    {
                        break;
                    }
                    int bytes = Math.Min(coloured * 4, output.Length - written);
                    Buffer.BlockCopy(data, offset, output, written, bytes);
                    offset += coloured * 4;
                    written += bytes;
                }
                return output;
            }
            catch (FormatException)
            {
                // Only format errors become null; ObjectDisposedException from ReadAt still
                // reaches the caller.
                return null;
            }
        }

        public void Dispose()
        {
            // A second Dispose returns at once, and any later ReadAt throws
            // ObjectDisposedException.
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                stream.Dispose();
            }
        }
    }

    // Composites one creature/outfit frame.
    internal static class SpriteRenderer
    {
        private const int Tile = 32;

        public static byte[] Compose(ThingInfo thing, SprFile spr, int addons,
            System.Drawing.Color[] colors, out int width, out int height)
        {
            width = thing.Width * Tile;
            height = thing.Height * Tile;
            byte[] canvas = new byte[width * height * 4];
            // Every tile lookup passes this as the fourth Index argument: 2 when PatternX is 3 or
            // more, otherwise PatternX - 1.
            int fixedPhase = Math.Min(2, thing.PatternX - 1);
            for (int phase = 0; phase < thing.PatternY; phase++)
            {
                // Phase 0 is always drawn; phase p above 0 needs colours and addon bit p - 1, so
                // addons 2 draws phase 2 but not phase 1. The 30 limit keeps the shift inside an
                // int, and callers with null colours get phase 0 only.
                if (phase > 0 && (colors == null || phase > 30 || (addons & (1 << (phase - 1))) == 0))
                {
                    continue;
                }
                for (int h = 0; h < thing.Height; h++)
                {
                    for (int w = 0; w < thing.Width; w++)
                    {
                        byte[] tile = spr.Read(thing.Sprites[thing.Index(0, 0, phase, fixedPhase, 0, h, w)]);
                        if (tile != null)
                        {
                            // Tiles are placed mirrored: with Width 2, w = 0 lands at x = 32 and w
                            // = 1 at x = 0, and rows likewise from the bottom.
                            Blend(canvas, width, (thing.Width - 1 - w) * Tile, (thing.Height - 1 - h) * Tile, tile);
                        }
                    }
                }
                // The second layer is a colour mask; it is read only when colours were given and
                // the thing has at least two layers.
                if (colors == null || thing.Layers < 2)
                {
                    continue;
                }
                for (int h = 0; h < thing.Height; h++)
                {
                    for (int w = 0; w < thing.Width; w++)
                    {
                        byte[] mask = spr.Read(thing.Sprites[thing.Index(0, 0, phase, fixedPhase, 1, h, w)]);
                        if (mask != null)
                        {
                            // The mask tints whatever already sits on the canvas at those pixels,
                            // including parts blended by earlier phases.
                            Multiply(canvas, width, (thing.Width - 1 - w) * Tile,
                                (thing.Height - 1 - h) * Tile, mask, colors);
                        }
                    }
                }
            }
            return canvas;
        }

        // Source-over onto a transparent canvas. Composited parts therefore
        // retain alpha rather than gaining a black matte.
        private static void Blend(byte[] canvas, int width, int left, int top, byte[] tile)
        {
            for (int y = 0; y < Tile; y++)
            {
                for (int x = 0; x < Tile; x++)
                {
                    int s = (y * Tile + x) * 4;
                    int d = ((top + y) * width + left + x) * 4;
                    int sa = tile[s + 3];
                    // A fully transparent source pixel leaves the destination untouched.
                    if (sa == 0)
                    {
                        continue;
                    }
                    int da = canvas[d + 3];
                    // An opaque source or an empty destination is a plain copy, with no arithmetic
                    // needed.
                    if (sa == 255 || da == 0)
                    {
                        canvas[d + 0] = tile[s + 0];
                        canvas[d + 1] = tile[s + 1];
                        canvas[d + 2] = tile[s + 2];
                        canvas[d + 3] = (byte)sa;
                    }
                    else
                    {
                        // Otherwise non-premultiplied source-over, rounded: with sa = 128 and da =
                        // 255 the denominator is 65025 and the new alpha is (65025 + 127) / 255 =
                        // 255.
                        int denominator = sa * 255 + da * (255 - sa);
                        for (int channel = 0; channel < 3; channel++)
                        {
                            canvas[d + channel] = (byte)((tile[s + channel] * sa * 255 +
                                canvas[d + channel] * da * (255 - sa) + denominator / 2) / denominator);
                        }
                        canvas[d + 3] = (byte)((denominator + 127) / 255);
                    }
                }
            }
        }

        /// <summary>
        /// Only fully opaque mask pixels of an exact pure colour pick a tint: yellow 0, red 1,
        /// green 2, blue 3, so colors needs four entries. Other mask colours and tints with alpha 0
        /// leave the canvas alone. Each channel is scaled by tint / 255 with rounding, so 200 under
        /// a tint of 128 becomes 100; alpha is never changed.
        /// </summary>
        private static void Multiply(byte[] canvas, int width, int left, int top,
            byte[] mask, System.Drawing.Color[] colors)
        {
            for (int y = 0; y < Tile; y++)
            {
                for (int x = 0; x < Tile; x++)
                {
                    int s = (y * Tile + x) * 4;
                    if (mask[s + 3] != 255)
                    {
                        continue;
                    }
                    int r = mask[s], g = mask[s + 1], blue = mask[s + 2];
                    int layer = r == 255 && g == 255 && blue == 0 ? 0
                        : r == 255 && g == 0 && blue == 0 ? 1
                        : r == 0 && g == 255 && blue == 0 ? 2
                        : r == 0 && g == 0 && blue == 255 ? 3 : -1;
                    if (layer < 0 || colors[layer].A == 0)
                    {
                        continue;
                    }
                    System.Drawing.Color tint = colors[layer];
                    int destination = ((top + y) * width + left + x) * 4;
                    canvas[destination + 0] = (byte)((canvas[destination + 0] * tint.R + 127) / 255);
                    canvas[destination + 1] = (byte)((canvas[destination + 1] * tint.G + 127) / 255);
                    canvas[destination + 2] = (byte)((canvas[destination + 2] * tint.B + 127) / 255);
                }
            }
        }

        // ARGB bitmap nearest-scaled by an integer factor.
        public static System.Drawing.Bitmap ToBitmap(byte[] rgba, int width, int height, int scale)
        {
            // Nearest-neighbour: each output pixel samples source pixel (x / scale, y / scale), so
            // at scale 2 the pixel (5, 3) comes from (2, 1).
            int outWidth = width * scale, outHeight = height * scale;
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(outWidth, outHeight,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Build the ARGB pixels into a managed buffer, then copy them
                // row by row through a write lock.
                byte[] argb = new byte[outWidth * outHeight * 4];
                for (int y = 0; y < outHeight; y++)
                {
                    for (int x = 0; x < outWidth; x++)
                    {
                        int source = ((y / scale) * width + x / scale) * 4;
                        int target = (y * outWidth + x) * 4;
                        // Format32bppArgb keeps its bytes in memory as B, G, R, A, so red and blue
                        // swap here.
                        argb[target + 0] = rgba[source + 2];
                        argb[target + 1] = rgba[source + 1];
                        argb[target + 2] = rgba[source];
                        argb[target + 3] = rgba[source + 3];
                    }
                }
                System.Drawing.Imaging.BitmapData data = bitmap.LockBits(
                    new System.Drawing.Rectangle(0, 0, outWidth, outHeight),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    // Copied one row at a time because Stride may be wider than outWidth * 4.
                    for (int y = 0; y < outHeight; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(argb, y * outWidth * 4,
                            IntPtr.Add(data.Scan0, y * data.Stride), outWidth * 4);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
                return bitmap;
            }
            catch (Exception)
            {
                // The caller never receives the bitmap on failure, so it is disposed here.
                bitmap.Dispose();
                throw;
            }
        }
    }
}
