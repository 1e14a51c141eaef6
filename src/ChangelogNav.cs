using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia {
	/// <summary>The index down the left of the changelog, as on the site: one
	/// row per entry, plain text, highlighted when it is the one being read.
	/// Scrolling the articles moves the highlight here, and picking a row jumps
	/// the articles to that entry, so the two stay one press apart.
	///
	/// The whole list is on screen at once, so its height is the rows' height
	/// and nothing else.</summary>
	sealed class ChangelogNav : ScrollSurface {
		/// <summary>Goes to the entry clicked here.</summary>
		public event Action<int> Selected = delegate { };

		/// <summary>
		/// Side insets the row highlight from the panel edge, and Pad insets the text inside the
		/// row.
		/// </summary>
		const int Side = 12, Lead = 16, Gap = 2, Pad = 12;
		const int MetaLine = 14, TitleLine = 18;

		List<ChangelogEntry> entries = new List<ChangelogEntry>();
		readonly List<List<string>> titles = new List<List<string>>();
		readonly List<Rectangle> rows = new List<Rectangle>();
		int active, hover = -1;

		/// <summary>The entries in the order of the articles, newest
		/// first. Handed over by the screen, which owns the one feed.</summary>
		public List<ChangelogEntry> Entries { set { entries = value; Relayout(); } }

		/// <summary>Which entry is being read, highlighted and scrolled into
		/// view. Clamped by simply not matching any row when out of range.</summary>
		public int Active {
			set {
				if (value == active) return;
				active = value;
				Invalidate();
				// An index out of range still clears the old highlight, but it scrolls nowhere.
				if (value < 0 || value >= rows.Count) return;
				// Keep the chosen row on screen when it moves out of sight. Both
				// edges already in view means scrolling here at all would be the
				// wheel scrolling against itself, so it is left exactly where the
				// list was.
				Rectangle row = rows[value];
				if (row.Top - Offset < 0) ScrollTo(row.Top - Lead, true);
				else if (row.Bottom - Offset > Height) ScrollTo(row.Bottom - Height + Lead, true);
			}
		}

		void Relayout() {
			titles.Clear();
			rows.Clear();
			// At a width of 260, titles wrap at 260 - 24 - 24 = 212 px.
			int top = Lead, inner = Width - Side * 2 - Pad * 2;
			foreach (var entry in entries) {
				List<string> lines = Ui.Lines(entry.title, Ui.Sans(13.5f), inner);
				// A one-line title gives 12 + 14 + 18 + 12 - 3 = 53 px, and each extra line adds
				// 18.
				int height = Pad + MetaLine + lines.Count * TitleLine + Pad - 3;
				titles.Add(lines);
				rows.Add(new Rectangle(Side, top, Width - Side * 2, height));
				top += height + Gap;
			}
			// Drops the gap after the last row and adds Lead at the bottom. An empty list still
			// gets 30 px.
			Content = top - Gap + Lead;
			// Active only ever moves state relative to itself, so a list that comes
			// in short of the old one has to be pulled back into range by hand.
			active = 0;
			ScrollTo(0, false);
			Invalidate();
		}

		int Hit(Point point) {
			// A press on the scroll thumb never counts as a row.
			if (OnThumb(point)) return -1;
			Point inside = new Point(point.X, point.Y + Offset);
			return rows.FindIndex(row => row.Contains(inside));
		}

		/// <summary>
		/// Titles rewrap with the width, so a resize also resets the highlight to 0 and scrolls to
		/// the top.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Relayout(); }

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			int hit = Hit(e.Location);
			if (hit == hover) return;
			hover = hit;
			Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
			Invalidate();
		}

		protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = -1; Invalidate(); }

		protected override void OnMouseClick(MouseEventArgs e) {
			base.OnMouseClick(e);
			int hit = Hit(e.Location);
			if (e.Button == MouseButtons.Left && hit >= 0) Selected(hit);
		}

		protected override void PaintContent(Graphics g) {
			Font meta = Ui.Mono(10.5f), title = Ui.Sans(13.5f);
			for (int i = 0; i < rows.Count; i++) {
				Rectangle row = rows[i];
				row.Offset(0, -Offset);
				if (row.Bottom < 0 || row.Top > Height) continue;
				bool on = i == active;
				// The active fill wins over the hover fill when both apply to one row.
				if (on || i == hover) Ui.Fill(g, row, 6, on ? Ui.Hover : Ui.NavHover);
				Ui.DrawLine(g, entries[i].tag + " · " + EntryLayout.Date(entries[i]), meta, on ? Ui.Accent : Ui.Meta, row.X + Pad, row.Y + Pad - 3, MetaLine);
				Ui.DrawLines(g, titles[i], title, on ? Ui.Text : Ui.Control, row.X + Pad, row.Y + Pad - 3 + MetaLine + 3, TitleLine);
			}
		}
	}
}
