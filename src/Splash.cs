using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia {
	/// <summary>The blank canvas the native window is born with, shown while the
	/// launcher connects to the server. Repaints only its own two regions.</summary>
	sealed class Splash : Surface {
		readonly Ticker ticker;
		readonly Image icon = Ui.Resource("avatar.png");

		const int Block = 187;
		/// <summary>
		/// Two pixels wider on every side than the 90 px ring painted in OnPaint, so the 2 px pen
		/// and its antialiasing fall inside the repainted area.
		/// </summary>
		Rectangle Ring { get { return new Rectangle(Width / 2 - 47, First - 1, 94, 94); } }
		Rectangle Bar { get { return new Rectangle(Width / 2 - 80, First + Block - 2, 160, 2); } }
		int First { get { return (Height - Block) / 2; } }

		/// <summary>
		/// Only the ring and the bar move, so the icon and text are never redrawn by the ticker.
		/// </summary>
		public Splash() { ticker = new Ticker(this, () => { Invalidate(Ring); Invalidate(Bar); }); }
		public bool Running { set { ticker.Running = value; } }

		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			if (e.Button == MouseButtons.Left) Native.Drag(this);
		}

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			int centre = Width / 2, top = First;
			var ring = new RectangleF(centre - 45, top + 1, 90, 90);

			// 1.1 s period, eased as a cosine of the phase rather than an
			// animation curve.
			float travel = (1 - (float)Math.Cos(Math.PI * ticker.Cycle(1.1))) / 2;
			using (var track = new Pen(Ui.SplashTrack, 2))
				g.DrawEllipse(track, ring);
			using (var arc = new Pen(Ui.Accent, 2))
				g.DrawArc(arc, ring, 225 + 360 * travel, 180);

			if (icon != null) g.DrawImage(icon, centre - 34, top + 12, 68, 68);
			Font display = Ui.Display(24), mono = Ui.Mono(11.5f);
			Ui.Middle(g, "LanveBex", display, Ui.Text, centre - Ui.Measure("LanveBex", display) / 2, top + 92 + 20 + 15);
			Ui.Middle(g, "conectando ao servidor", mono, Ui.Faint, centre - Ui.Measure("conectando ao servidor", mono) / 2, top + 92 + 20 + 30 + 8 + 8);

			// 1.2 s indeterminate bar: the block sits off-screen at rest and slides
			// across, so the cycle reads as one continuous motion.
			Rectangle bar = Bar;
			using (Brush track = new SolidBrush(Ui.SplashTrack)) g.FillRectangle(track, bar);
			// The sliding block is 40% of the bar, 64 px of 160.
			float width = bar.Width * 0.40f;
			g.SetClip(bar);
			using (var brush = new SolidBrush(Ui.Accent))
				g.FillRectangle(brush, bar.X + width * (-1 + (1 + 2.5f) * Ui.EaseInOut(ticker.Cycle(1.2))), bar.Y, width, bar.Height);
			g.ResetClip();
		}
	}
}
