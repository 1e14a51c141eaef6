/*
 * Hands out creature and outfit bitmaps for a look and scale, loading the sprite data and drawing
 * frames in the background. The first Get starts Load on the thread pool. Once data is published,
 * a cache miss queues one Draw per key and returns a shared silhouette; Draw stores the result and
 * raises Ready so callers ask again. A generation counter, raised by Release and Reload, makes
 * Load and Draw drop work begun under an older generation. Bitmaps leaving the cache are retired
 * and disposed only by a later sweep after a grace period. State is guarded by gate, and fileGate,
 * always taken before gate, orders opening and closing of the sprite file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DaldaRia
{
    // Process-wide sprite pipeline. DATs load and composite on a thread-pool
    // thread; callers get a transparent placeholder or cleanly drawn silhouette
    // immediately and repaint from Ready. Nothing returned here may be disposed
    // by the caller.
    internal sealed class SpriteCache
    {
        /// <summary>
        /// Cap on cache entries; Draw evicts the least recently used entries beyond it.
        /// </summary>
        public const int MaxBitmaps = 128;
        public const int MaxScale = 8;
        public static readonly SpriteCache Shared = new SpriteCache(null);
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Read when a bitmap is retired, so a change affects only later retirements.
        /// </summary>
        public static int RetireMilliseconds = 10000;
        /// <summary>
        /// Draw rejects a thing whose pixel width or height times scale exceeds this: Width 5 at
        /// scale 8 is 1280 and fails, Width 2 at scale 8 is 512 and passes.
        /// </summary>
        private const int MaxPixels = 1024;
        private const int Tile32 = 32;

        /// <summary>
        /// Used holds a value from uses, so the smallest is the least recently used. A Failed entry
        /// holds a shared silhouette it does not own, which is why eviction and Reload never retire
        /// it.
        /// </summary>
        private sealed class Entry
        {
            public System.Drawing.Bitmap Bitmap;
            public bool Failed;
            public long Used;
        }

        private sealed class Retired
        {
            public System.Drawing.Bitmap Bitmap;
            public long Due;
        }

        private sealed class Request
        {
            public int Type;
            public int Addons;
            public int Scale;
            public int[] Colors;
        }

        private readonly string folder;
        private readonly object gate = new object();
        private readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>();
        private readonly List<Retired> retired = new List<Retired>();
        /// <summary>
        /// Keys with a Draw task in flight, so repeated misses for one key queue a single task.
        /// </summary>
        private readonly HashSet<string> pending = new HashSet<string>();
        /// <summary>
        /// Load holds this across its generation check, opening Tibia.spr and publishing; Release
        /// holds it while closing. Release therefore either runs first, and Load sees the new
        /// generation, or runs after and closes the published file.
        /// </summary>
        private readonly object fileGate = new object();
        private readonly Dictionary<int, System.Drawing.Bitmap> silhouettes =
            new Dictionary<int, System.Drawing.Bitmap>();
        /// <summary>
        /// Returned whenever a silhouette cannot be built.
        /// </summary>
        private readonly System.Drawing.Bitmap fallback =
            new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        private long uses;
        private int generation;
        private int loadMilliseconds;
        /// <summary>
        /// Set by the first Get, by Release and by Reload; once set, Get never starts a load
        /// itself.
        /// </summary>
        private bool started;
        /// <summary>
        /// True after Load publishes, even when dat and spr came out null; then every miss gets a
        /// silhouette until Reload.
        /// </summary>
        private bool loaded;
        private bool released;
        private DatFile dat;
        private SprFile spr;

        // Subscribe before the first request when close timing matters. A fast
        // load can raise Ready before callbacks are armed.
        private Action onReady;
        public event Action Ready
        {
            add
            {
                // Combines onto a snapshot and swaps only if onReady still holds that snapshot; if
                // another thread changed it in between, retries with the value CompareExchange
                // returned.
                Action snapshot = onReady, expected, updated;
                do
                {
                    expected = snapshot;
                    updated = (Action)Delegate.Combine(expected, value);
                    snapshot = Interlocked.CompareExchange(ref onReady, updated, expected);
                } while ((object)snapshot != (object)expected);
            }
            remove
            {
                Action snapshot = onReady, expected, updated;
                do
                {
                    expected = snapshot;
                    updated = (Action)Delegate.Remove(expected, value);
                    snapshot = Interlocked.CompareExchange(ref onReady, updated, expected);
                } while ((object)snapshot != (object)expected);
            }
        }

        public SpriteCache(string folder)
        {
            this.folder = folder;
        }

        // Test hook: a folder holding Tibia.dat and Tibia.spr; without one the
        // DATs are read from data/things/860.
        private string Folder
        {
            get
            {
                return folder ?? Path.Combine(ClientSessions.Root, "data", "things", "860");
            }
        }

        public System.Drawing.Bitmap Outfit(Look look, int scale)
        {
            bool silhouette;
            return Outfit(look, scale, out silhouette);
        }

        // `look` may be null (outfit unknown): the answer is a silhouette. Addons
        // are masked to two bits.
        public System.Drawing.Bitmap Outfit(Look look, int scale, out bool silhouette)
        {
            // Scale is clamped to 1..MaxScale, so 0 becomes 1 and 12 becomes 8.
            scale = Math.Max(1, Math.Min(MaxScale, scale));
            if (look == null)
            {
                // Type -1 fails Get's type check, so a null look always gets the silhouette and is
                // never cached.
                return Get("o|null|" + scale,
                    new Request { Type = -1, Addons = 0, Scale = scale, Colors = null }, out silhouette);
            }
            int[] colors = new int[] { look.Head, look.Body, look.Legs, look.Feet };
            int addons = look.Addons & 3;
            // The key holds every input that changes pixels, so looks differing in any colour,
            // addon or scale get separate entries.
            string key = "o|" + look.Type + "|" + colors[0] + "|" + colors[1] + "|" +
                colors[2] + "|" + colors[3] + "|" + addons + "|" + scale;
            return Get(key, new Request { Type = look.Type, Addons = addons, Scale = scale,
                Colors = colors }, out silhouette);
        }

        // Monsters and other creatures are drawn from a bare type, without colours.
        public System.Drawing.Bitmap Creature(int looktype, int scale)
        {
            bool silhouette;
            return Creature(looktype, scale, out silhouette);
        }

        public System.Drawing.Bitmap Creature(int looktype, int scale, out bool silhouette)
        {
            scale = Math.Max(1, Math.Min(MaxScale, scale));
            // The "c|" prefix keeps creature keys apart from outfit keys of the same type.
            string key = "c|" + looktype + "|" + scale;
            return Get(key, new Request { Type = looktype, Addons = 0, Scale = scale,
                Colors = null }, out silhouette);
        }

        // Closes the sprite file; stale loads and draws are generation-bounded
        // so they become no-ops.
        public void Release()
        {
            SprFile file;
            lock (fileGate)
            {
                lock (gate)
                {
                    // Loads and draws in flight now drop their results. Cached bitmaps stay and
                    // are still served, but with spr null Get queues no new draws.
                    generation++;
                    // Keeps Get from starting a load; only Reload loads again.
                    started = true;
                    released = true;
                    pending.Clear();
                    file = spr;
                    spr = null;
                    Monitor.PulseAll(gate);
                }
                if (file != null)
                {
                    // Closed outside gate; a Draw still reading this file gets
                    // ObjectDisposedException, which Draw catches.
                    file.Dispose();
                }
            }
        }

        // Drops every cached bitmap and loads the DATs again.
        public void Reload()
        {
            int current;
            SprFile old;
            lock (gate)
            {
                current = generation = generation + 1;
                foreach (Entry entry in cache.Values)
                {
                    // Failed entries share the silhouettes, which are retired once each just below
                    // rather than once per entry.
                    if (!entry.Failed)
                    {
                        Retire(entry.Bitmap);
                    }
                }
                foreach (System.Drawing.Bitmap bitmap in silhouettes.Values)
                {
                    Retire(bitmap);
                }
                cache.Clear();
                // Disposes only earlier retirements whose grace has passed; the bitmaps just
                // retired wait out their full grace unless RetireMilliseconds is 0 or less.
                SweepRetired();
                pending.Clear();
                silhouettes.Clear();
                old = spr;
                spr = null;
                dat = null;
                loaded = false;
                // Set so Get does not start a second load alongside the one started below.
                started = true;
                released = false;
                Monitor.PulseAll(gate);
            }
            if (old != null)
            {
                old.Dispose();
            }
            Task.Run(delegate { Load(current); });
        }

        /// <summary>
        /// Returns true after reloading, false when Release has not run since the last Reload.
        /// </summary>
        public bool ReloadIfReleased()
        {
            lock (gate)
            {
                if (!released)
                {
                    return false;
                }
            }
            Reload();
            return true;
        }

        private System.Drawing.Bitmap Get(string key, Request request, out bool silhouette)
        {
            int current = 0;
            bool start = false, draw = false;
            DatFile useDat = null;
            SprFile useSpr = null;
            System.Drawing.Bitmap shadow;
            lock (gate)
            {
                // The first call claims the load; start also keeps this call from drawing, since
                // nothing is loaded yet.
                if (!started)
                {
                    started = true;
                    start = true;
                    current = generation;
                }
                SweepRetired();
                Entry found;
                if (cache.TryGetValue(key, out found))
                {
                    // A hit refreshes recency; silhouette reports whether the entry is a failed
                    // placeholder.
                    found.Used = ++uses;
                    silhouette = found.Failed;
                    return found.Bitmap;
                }
                // Cheap, and it keeps a box holding its footprint while DATs load.
                shadow = SafeSilhouette(request.Scale);
                // A draw is queued only once data is published, for a type of 1 or more that the
                // DAT knows, and when pending.Add both finds the key free and claims it.
                if (loaded && dat != null && spr != null && request.Type >= 1 &&
                    dat.Creature(request.Type) != null && !start && pending.Add(key))
                {
                    draw = true;
                    // dat and spr are captured now, so Draw uses this generation's pair even if
                    // Reload replaces them.
                    current = generation;
                    useDat = dat;
                    useSpr = spr;
                }
            }
            // Every miss answers with the silhouette; the real bitmap comes from a later call
            // after Ready.
            silhouette = true;
            if (start)
            {
                Task.Run(delegate { Load(current); });
            }
            if (draw)
            {
                Task.Run(delegate { Draw(current, key, request, useDat, useSpr); });
            }
            return shadow;
        }

        private void Load(int current)
        {
            Stopwatch watch = Stopwatch.StartNew();
            DatFile file = null;
            try
            {
                // Any failure reading or parsing Tibia.dat leaves file null, which is still
                // published as loaded.
                file = DatFile.Parse(ReadWhole(Path.Combine(Folder, "Tibia.dat")));
            }
            catch (Exception)
            {
                file = null;
            }
            bool ready = false;
            lock (fileGate)
            {
                lock (gate)
                {
                    // A load from an older generation quits before opening Tibia.spr.
                    if (current != generation)
                    {
                        return;
                    }
                }
                SprFile sprite = null;
                if (file != null)
                {
                    try
                    {
                        sprite = SprFile.Open(Path.Combine(Folder, "Tibia.spr"));
                    }
                    catch (Exception)
                    {
                        // A DAT without its SPR is dropped too, so dat and spr are always
                        // published null together.
                        file = null;
                        sprite = null;
                    }
                }
                lock (gate)
                {
                    if (current == generation)
                    {
                        dat = file;
                        spr = sprite;
                        loaded = true;
                        loadMilliseconds = (int)watch.ElapsedMilliseconds;
                        ready = true;
                        Monitor.PulseAll(gate);
                    }
                }
                // A file opened for a generation that ended meanwhile is closed here.
                if (!ready && sprite != null)
                {
                    sprite.Dispose();
                }
            }
            if (ready)
            {
                // Raised outside both locks, so handlers may call back into the cache.
                RaiseReady();
            }
        }

        private static byte[] ReadWhole(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
                65536, FileOptions.SequentialScan))
            {
                long size = stream.Length;
                // Anything over 256 MiB is rejected before the buffer is allocated.
                if (size > 256L * 1024 * 1024)
                {
                    throw new IOException("dat too large");
                }
                byte[] buffer = new byte[size];
                int read = 0;
                while (read < buffer.Length)
                {
                    int block = stream.Read(buffer, read, buffer.Length - read);
                    if (block <= 0)
                    {
                        // The file ended before the length read at the start.
                        throw new IOException("dat shrank");
                    }
                    read += block;
                }
                return buffer;
            }
        }

        // The bitmap is built before the lock is taken; the lock covers the
        // generation test, the insert, eviction, and queue removal only.
        private void Draw(int current, string key, Request request, DatFile useDat, SprFile useSpr)
        {
            System.Drawing.Bitmap bitmap = null;
            try
            {
                ThingInfo info = useDat.Creature(request.Type);
                if (info.Width * (long)Tile32 * request.Scale > MaxPixels ||
                    info.Height * (long)Tile32 * request.Scale > MaxPixels)
                {
                    throw new FormatException();
                }
                System.Drawing.Color[] colors = null;
                if (request.Colors != null)
                {
                    // Order head, body, legs, feet matches the mask indices used by
                    // SpriteRenderer.Multiply.
                    colors = new System.Drawing.Color[]
                    {
                        OutfitColors.Get(request.Colors[0]), OutfitColors.Get(request.Colors[1]),
                        OutfitColors.Get(request.Colors[2]), OutfitColors.Get(request.Colors[3])
                    };
                }
                int width, height;
                byte[] rgba = SpriteRenderer.Compose(info, useSpr, request.Addons, colors, out width, out height);
                bool opaque = false;
                // Alpha bytes sit at indices 3, 7, 11 and so on; the scan stops at the first
                // nonzero one.
                for (int i = 3; i < rgba.Length && !opaque; i += 4)
                {
                    opaque = rgba[i] != 0;
                }
                // An all-transparent frame counts as a failure and is cached as a failed
                // silhouette.
                if (!opaque)
                {
                    throw new FormatException();
                }
                bitmap = SpriteRenderer.ToBitmap(rgba, width, height, request.Scale);
            }
            catch (Exception)
            {
                if (bitmap != null)
                {
                    bitmap.Dispose();
                }
                bitmap = null;
            }
            bool retireOnly = false, notify = false;
            lock (gate)
            {
                try
                {
                    if (current != generation)
                    {
                        retireOnly = true;
                    }
                    else
                    {
                        // Failed entries stay cached, so that key is not drawn again until it is
                        // evicted or Reload runs.
                        Entry entry = new Entry { Bitmap = bitmap ?? SafeSilhouette(request.Scale),
                            Failed = bitmap == null, Used = ++uses };
                        cache[key] = entry;
                        // A linear scan for the smallest Used; after one insert this normally
                        // evicts one entry.
                        while (cache.Count > MaxBitmaps)
                        {
                            string oldest = null;
                            long oldestUsed = long.MaxValue;
                            foreach (KeyValuePair<string, Entry> pair in cache)
                            {
                                if (pair.Value.Used < oldestUsed)
                                {
                                    oldestUsed = pair.Value.Used;
                                    oldest = pair.Key;
                                }
                            }
                            Entry victim = cache[oldest];
                            cache.Remove(oldest);
                            // A failed victim holds a shared silhouette, so it is not retired.
                            if (!victim.Failed)
                            {
                                Retire(victim.Bitmap);
                            }
                        }
                        SweepRetired();
                        notify = bitmap != null;
                    }
                }
                catch (Exception)
                {
                    notify = false;
                    if (current == generation)
                    {
                        // The insert failed: a failed silhouette entry takes its
                        // place and the drawn bitmap is disposed below.
                        try
                        {
                            cache.Remove(key);
                            cache[key] = new Entry { Bitmap = SafeSilhouette(request.Scale),
                                Failed = true, Used = ++uses };
                        }
                        catch (Exception)
                        {
                            cache.Remove(key);
                        }
                    }
                }
                finally
                {
                    if (current == generation)
                    {
                        // Release and Reload already cleared pending, and the same key may be
                        // pending again for the new generation, so only the current generation
                        // removes it.
                        pending.Remove(key);
                    }
                    Monitor.PulseAll(gate);
                }
            }
            // A bitmap that was not stored, from a stale generation or a failed insert, is
            // disposed here; stored bitmaps belong to the cache.
            if (!notify && bitmap != null)
            {
                bitmap.Dispose();
            }
            if (retireOnly)
            {
                return;
            }
            // Raised for the current generation after failed draws as well, so callers repaint
            // with the final answer.
            RaiseReady();
        }

        // Old bitmaps stay alive for RetireMilliseconds: a pane may still be
        // drawing one. Each sweep disposes whatever has outlived the grace.
        private void Retire(System.Drawing.Bitmap bitmap)
        {
            retired.Add(new Retired { Bitmap = bitmap,
                Due = Clock.ElapsedMilliseconds + RetireMilliseconds });
        }

        private void SweepRetired()
        {
            long now = Clock.ElapsedMilliseconds;
            // Walks backward so RemoveAt does not skip entries; callers hold gate, as they do for
            // Retire.
            for (int i = retired.Count - 1; i >= 0; i--)
            {
                if (retired[i].Due > now)
                {
                    continue;
                }
                try
                {
                    retired[i].Bitmap.Dispose();
                }
                catch (Exception)
                {
                }
                // The entry is removed even when Dispose threw.
                retired.RemoveAt(i);
            }
        }

        private void RaiseReady()
        {
            // Read once so a concurrent remove cannot change the delegate between the test and the
            // call; exceptions from handlers are swallowed.
            Action handler = onReady;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler();
            }
            catch (Exception)
            {
            }
        }

        private System.Drawing.Bitmap SafeSilhouette(int scale)
        {
            try
            {
                return Silhouette(scale);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        // The placeholder figure, used while a DAT is loading or a type is
        // unknown. The client always has something to draw.
        private System.Drawing.Bitmap Silhouette(int scale)
        {
            // Cached per pixel size, so every scale-3 request shares one 96-pixel bitmap.
            int size = Tile32 * scale;
            System.Drawing.Bitmap bitmap;
            if (silhouettes.TryGetValue(size, out bitmap))
            {
                return bitmap;
            }
            bitmap = new System.Drawing.Bitmap(size, size,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                using (System.Drawing.SolidBrush detail = new System.Drawing.SolidBrush(
                    System.Drawing.Color.FromArgb(70, Ui.Detail)))
                using (System.Drawing.Pen outline = new System.Drawing.Pen(
                    System.Drawing.Color.FromArgb(120, Ui.Faint), Math.Max(1, scale)))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    float s = size;
                    // A head over a body.
                    System.Drawing.RectangleF head = new System.Drawing.RectangleF(s * 0.34f, s * 0.10f, s * 0.32f, s * 0.32f);
                    System.Drawing.RectangleF body = new System.Drawing.RectangleF(s * 0.20f, s * 0.46f, s * 0.60f, s * 0.46f);
                    g.FillEllipse(detail, head);
                    g.DrawEllipse(outline, head);
                    g.FillEllipse(detail, body);
                    g.DrawEllipse(outline, body);
                }
            }
            catch (Exception)
            {
            }
            // Stored even if drawing threw, so a blank bitmap can be served for that size.
            silhouettes[size] = bitmap;
            return bitmap;
        }
    }
}
