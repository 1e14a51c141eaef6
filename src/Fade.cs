using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace DaldaRia {
	/// <summary>A layer above everything, showing a one-off crossfade between two
	/// whole-window bitmaps. Nothing is painted unless a transition is running.</summary>
	sealed class Fade : Surface {
		readonly Ticker ticker;
		Bitmap below, above;
		bool appearing;
		int shift, slide;
		double start, duration;
		Action done;

		public Fade() {
			ticker = new Ticker(this, Tick);
			// It stays hidden until Play, and Playing simply reports visibility.
			Visible = false;
			// Dispose does not reach the bitmaps on its own.
			Disposed += (s, a) => Release();
		}

		public bool Playing { get { return Visible; } }

		/// <summary>Crossfades the two bitmaps over one region of the window.
		/// The upper one is drawn at its own size, anchored to the top left,
		/// the way the page itself is.</summary>
		public void Play(Rectangle area, Bitmap below, Bitmap above, bool appearing,
				int milliseconds, int shift, int slide, Action done) {
			// Both bitmaps are disposed when the transition finishes or the control is disposed,
			// so the caller must not use them afterwards.
			this.below = below;
			this.above = above;
			this.appearing = appearing;
			this.shift = shift;
			this.slide = slide;
			this.done = done;
			duration = milliseconds / 1000.0;
			start = ticker.Seconds;
			// The bitmaps are drawn at 0,0 of this area, not of the window.
			Bounds = area;
			Visible = true;
			BringToFront();
			ticker.Running = true;
			Invalidate();
		}

		void Tick() {
			if (ticker.Seconds - start >= duration) { Finish(); return; }
			Invalidate();
		}

		void Finish() {
			ticker.Running = false;
			// Clearing done before the call means the callback runs at most once.
			Action callback = done;
			done = null;
			Bitmap lower = below, upper = above;
			// Even if the callback throws, the overlay is hidden and the bitmaps are freed.
			try {
				if (callback != null) callback();
			} finally {
				// Hide before the bitmaps go, in case the callback built the screen. A callback
				// that played another transition keeps the overlay and frees only these bitmaps.
				if (below == lower) {
					Visible = false;
					Release();
				} else {
					lower.Dispose();
					upper.Dispose();
				}
			}
		}

		void Release() {
			if (below != null) below.Dispose();
			if (above != null) above.Dispose();
			below = above = null;
		}

		// Every pixel comes from the composite below, so there is no erase step
		// to flicker with.
		protected override void OnPaintBackground(PaintEventArgs e) { }

		protected override void OnPaint(PaintEventArgs e) {
			if (below == null) return;
			Graphics g = e.Graphics;
			// Both bitmaps are drawn at their own size, so the fast settings lose nothing.
			g.CompositingQuality = CompositingQuality.HighSpeed;
			g.InterpolationMode = InterpolationMode.NearestNeighbor;
			// Clamped to 1 so a paint after the deadline does not overshoot.
			float raw = (float)Math.Min(1, (ticker.Seconds - start) / duration);
			float progress = Ui.EaseOut(raw);
			float opacity = appearing ? progress : 1 - progress;
			g.DrawImageUnscaled(below, 0, 0);
			// Fully transparent, so only the lower bitmap is needed.
			if (opacity <= 0) return;
			using (var attributes = new ImageAttributes()) {
				// Matrix33 scales alpha, fading the upper bitmap as a whole.
				attributes.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
				// The offset shrinks as opacity grows. With slide 24 and opacity 0.5 it is 12 px,
				// and it is 0 when fully opaque.
				int left = (int)Math.Round(slide * (1 - opacity));
				int top = (int)Math.Round(shift * (1 - opacity));
				g.DrawImage(above, new Rectangle(left, top, above.Width, above.Height),
					0, 0, above.Width, above.Height, GraphicsUnit.Pixel, attributes);
			}
		}
	}
}
