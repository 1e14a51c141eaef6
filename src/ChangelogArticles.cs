using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DaldaRia {
	/// <summary>The article body under the changelog index: every update on the
	/// one surface with nothing between them, newest first, so one scroll reads
	/// through all of them. The thin rule under each entry is a range of the
	/// same back buffer, not a control, which is what lets it stop short of the
	/// full width instead of spanning it the way a Dock control does.
	///
	/// Heights here are the whole list's, known from the feed alone, which is
	/// what lets the index going the other way hand over a position without
	/// asking anything here to run first. The rules run along the text column,
	/// at most 640 wide, rather than the panel's edge.</summary>
	sealed class ChangelogArticles : ScrollSurface {
		/// <summary>The section now being read, with its neighbours passed by.</summary>
		public event Action<int> ActiveChanged = delegate { };

		const int Side = 48, Column = 640, Pad = 28, Lead = 12, Tail = 80;
		/// <summary>Which entry counts as the one being read. The near edge, so
		/// the number names the section actually in view rather than lagging a
		/// rule behind it.</summary>
		const int Spy = 120;

		List<ChangelogEntry> entries = new List<ChangelogEntry>();
		List<EntryLayout> layouts = new List<EntryLayout>();
		/// <summary>Where each article starts, for spying and jumping.</summary>
		readonly List<int> tops = new List<int>();
		int active = -1, pinned = -1;

		/// <summary>The one feed, as the screen downloaded it, newest first.
		/// Only adopted here for display; the index next to it reads the same
		/// list, so the two cannot disagree about what exists.</summary>
		public List<ChangelogEntry> Entries { set { entries = value; Relayout(); } }

		/// <summary>
		/// Up to 640 px, narrower once the panel is under 736. At Width 600 the column is 504.
		/// </summary>
		int ColumnWidth { get { return Math.Min(Column, Width - Side * 2); } }

		void Relayout() {
			layouts = entries.Select(entry => new EntryLayout(entry, EntryStyle.Full, ColumnWidth)).ToList();
			tops.Clear();
			int y = Lead;
			foreach (var layout in layouts) {
				tops.Add(y);
				// Each article takes Pad above, its text, Pad below and a 1 px rule. With a 200 px
				// layout the next one starts at 12 + 28 + 200 + 28 + 1 = 269.
				y += Pad + layout.Height + Pad + 1;
			}
			// The last rule sits Pad below its text, so the scroll stops here
			// rather than where a blank page would start.
			Content = y + Tail;
			// The surface keeps its old position across a re-layout, which a new
			// feed or a narrower window would otherwise point at an empty part of.
			Rewind();
		}

		/// <summary>Back to the newest update at the top, as on opening the
		/// screen again. The index is reset by the screen itself.</summary>
		public void Rewind() {
			pinned = -1;
			// Clearing active first makes Track fire ActiveChanged again even when it lands on 0,
			// which is what re-syncs the index.
			active = -1;
			ScrollTo(0, false);
			Track();
			Invalidate();
		}

		/// <summary>Moves to an entry, for the index pointing the other way
		/// now that both know the same heights.</summary>
		public void Reveal(int index) {
			if (index < 0 || index >= tops.Count) return;
			// While pinned, Scrolled skips spying, so the highlight stays on the chosen entry
			// instead of walking through every article the smooth scroll passes.
			pinned = index;
			SetActive(index);
			// Subtracting Lead puts the article at the same 12 px inset the first one has at
			// offset 0.
			ScrollTo(tops[index] - Lead, true);
		}

		protected override void Scrolled() {
			if (pinned >= 0) return;
			Track();
		}

		/// <summary>
		/// Any interruption of the scroll drops the pin, and spying resumes.
		/// </summary>
		protected override void Interrupted() { pinned = -1; }

		void Track() {
			int chosen = 0;
			// Picks the last article whose top is above the Spy line, and 0 when none is. An empty
			// list fires nothing.
			for (int i = 0; i < tops.Count; i++) if (tops[i] - Offset < Spy) chosen = i;
			if (tops.Count > 0) SetActive(chosen);
		}

		void SetActive(int index) {
			if (index == active) return;
			active = index;
			ActiveChanged(index);
		}

		protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Relayout(); }

		protected override void PaintContent(Graphics g) {
			// The rule spans the column, not the window, so it is painted where
			// each entry's text is, on these shared surfaces rather than as a
			// control of its own.
			using (Brush rule = new SolidBrush(Ui.Track))
				for (int i = 0; i < layouts.Count; i++) {
					// Must match the step in Relayout. The rule is the last pixel row of each
					// article.
					int top = tops[i] - Offset, bottom = top + Pad + layouts[i].Height + Pad + 1;
					if (bottom < 0 || top > Height) continue;
					layouts[i].Paint(g, Side, top + Pad);
					g.FillRectangle(rule, Side, bottom - 1, ColumnWidth, 1);
				}
		}
	}
}
