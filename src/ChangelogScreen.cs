using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia {
	/// <summary>The read only "Novidades" screen. One flat scroll, opened at the
	/// top, sharing it with the game notes: newest update first, with the
	/// notes from that version right under the announcement that shipped them.
	/// An index of what has shipped sits on the left, as on the site, and
	/// jumps to each update. No card, no pager.
	///
	/// The index is a list that already knows every entry, so its height is the
	/// whole list, known the moment the feed lands. The column on the right
	/// measures its own height instead, which is why its end comes from the
	/// layout pass and not from a number picked in advance. Both lay themselves
	/// out from their own list on every resize, rather than trusting rows that
	/// were written down as points before the window had its final size.
	///
	/// It reads a feed only this screen fetches. No installed server owns it,
	/// so the launcher's own requests stay vetted against one, and the whole
	/// screen is said not to have loaded when that fetch fails.</summary>
	sealed class ChangelogScreen : Surface {
		/// <summary>Asks the launcher to fetch the feed again.</summary>
		public event Action Retry = delegate { };

		/// <summary>
		/// Spin tests this for null, so it can be reached from OnVisibleChanged before the
		/// constructor assigns it.
		/// </summary>
		private readonly Ticker spin;

		const int Head = 64, Index = 260, Pad = 28, BlockTop = 88, BlockHeight = 96;
		public const string LoadingText = "Carregando novidades...";
		public const string FailedText = "Não foi possível carregar as novidades.";
		public const string EmptyText = "Nenhuma novidade por enquanto";
		const string FailedNote = "Verifique sua conexão. O resto do launcher continua funcionando.";

		readonly ChangelogNav nav = new ChangelogNav { BackColor = Ui.Background };
		readonly ChangelogArticles articles
			= new ChangelogArticles { BackColor = Ui.Background };
		readonly OutlineButton retry = new OutlineButton("Tentar de novo", Glyph.Refresh) { BackColor = Ui.Raised };
		LoadState state = LoadState.Loading;
		string count = "";

		public ChangelogScreen() {
			Controls.AddRange(new Control[] { nav, articles, retry });
			nav.Selected += index => articles.Reveal(index);
			articles.ActiveChanged += index => nav.Active = index;
			retry.Click += (s, a) => Retry();
			// Each tick repaints only an 80 px wide strip at the left of the status block, so
			// whatever animates in the loading state has to fit inside it.
			spin = new Ticker(this, () => Invalidate(new Rectangle(Pad, BlockTop, 80, BlockHeight)));
			Arrange();
		}

		/// <summary>True once a non-empty feed is on screen. The launcher only
		/// fetches again when this is false, so a dead connection costs one
		/// attempt, not one per visit.</summary>
		public bool HasEntries { get { return state == LoadState.Ready; } }

		public void ShowLoading() {
			// Once entries are shown, a late loading or failure call is ignored. ShowEntries has
			// no such guard, so a new feed always replaces the old one, even an empty one.
			if (state == LoadState.Ready) return;
			state = LoadState.Loading;
			Arrange();
		}

		public void ShowFailed() {
			if (state == LoadState.Ready) return;
			state = LoadState.Failed;
			Arrange();
		}

		public void ShowEntries(List<ChangelogEntry> entries) {
			state = entries.Count == 0 ? LoadState.Empty : LoadState.Ready;
			// One entry gives "1 atualização" and three give "3 atualizações". An empty feed
			// leaves the header count blank.
			count = entries.Count == 0 ? "" : entries.Count + (entries.Count == 1 ? " atualização" : " atualizações");
			nav.Entries = entries;
			articles.Entries = entries;
			Arrange();
		}

		void Arrange() {
			// The index and articles show only in Ready. Every other state is painted straight
			// onto this surface in OnPaint.
			nav.Visible = articles.Visible = state == LoadState.Ready;
			retry.Visible = state == LoadState.Failed;
			Spin();
			Invalidate();
		}

		void Spin() {
			// The spinner ticks only while the screen is visible, still loading and animations are
			// on.
			if (spin != null) spin.Running = Visible && state == LoadState.Loading && Native.Animations;
		}

		protected override void OnVisibleChanged(EventArgs e) {
			base.OnVisibleChanged(e);
			Spin();
		}

		/// <summary>Goes back to the newest update at the top each time the
		/// screen is entered, like opening a different page each time.</summary>
		public void Rewind() {
			articles.Rewind();
			nav.ScrollTo(0, false);
		}

		protected override void OnSizeChanged(EventArgs e) {
			base.OnSizeChanged(e);
			// The index takes the left 260 px under the 64 px header. The articles start one pixel
			// further right, which leaves room for the divider painted at x = Index.
			nav.Bounds = new Rectangle(0, Head, Index, Height - Head);
			articles.Bounds = new Rectangle(Index + 1, Head, Width - Index - 1, Height - Head);
			// Right-aligned 24 px inside the block and centred in its height. With Width 1000 and
			// a 150 px button, x = 1000 - 28 - 24 - 150 = 798.
			retry.Location = new Point(Width - Pad - 24 - retry.Width, BlockTop + (BlockHeight - retry.Height) / 2);
		}

		protected override void OnPaint(PaintEventArgs e) {
			var g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			Shell.PaintHeader(g, Icon.News, "Novidades", state == LoadState.Ready ? count : "", Width);

			var block = new Rectangle(Pad, BlockTop, Width - Pad * 2, BlockHeight);
			switch (state) {
				case LoadState.Loading:
					// With the ticker stopped, the spinner is drawn still at angle 0.
					Shell.PaintLoading(g, block, LoadingText, spin.Running ? 360 * Ui.EaseInOut(spin.Cycle(1.1)) : 0);
					break;
				case LoadState.Failed:
					Shell.PaintFailure(g, block, FailedText, FailedNote, retry.Left);
					break;
				case LoadState.Empty:
					Ui.Fill(g, block, 12, Ui.Raised);
					Ui.Frame(g, block, 12, Ui.Border);
					int middle = block.Y + block.Height / 2;
					Icons.Draw(g, Icon.News, new RectangleF(block.X + 26, middle - 10, 20, 20), Ui.Faint);
					Ui.Middle(g, EmptyText, Ui.Sans(14), Ui.Muted, block.X + 60, middle);
					break;
				default:
					using (Brush divider = new SolidBrush(Ui.Line))
						g.FillRectangle(divider, Index, Head, 1, Height - Head);
					break;
			}
		}
	}
}
