/*
 * Shows a confirmation card over a dimmed snapshot of the window, with Cancelar and a
 * danger-styled confirm button. Ask takes ownership of the backdrop bitmap, wraps the detail text,
 * sizes and centres the card and shows the overlay. Answer hides the overlay, frees the bitmap,
 * raises Closed and, only on yes, runs the stored action. OnPaint reuses the constants and wrapped
 * lines that Ask measured.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia
{
	// An irreversible action asks for confirmation first.
	// The window stays up, dimmed, and Cancelar leaves the action unexecuted.
	internal sealed class ConfirmOverlay : Surface
	{
		private const int CardWidth = 460, Pad = 28, Badge = 44, LineHeight = 21;

		private readonly OutlineButton cancel = new OutlineButton("Cancelar", Glyph.None);
		private readonly AccentButton accept = new AccentButton("") { Danger = true };

		private Bitmap backdrop;
		private string question = "", detail = "";
		private Icon icon = Icon.Trash;
		private List<string> lines = new List<string>();
		private Action accepted;
		private Rectangle card;
		private int opened;

		public ConfirmOverlay()
		{
			Visible = false;
			Controls.Add(cancel);
			Controls.Add(accept);
			cancel.Click += delegate { Answer(false); };
			accept.Click += delegate
			{
				// A click that arrives too soon after opening is ignored, so it cannot confirm by accident.
				if (Environment.TickCount - opened >= SystemInformation.DoubleClickTime) Answer(true);
			};
			Disposed += delegate { if (backdrop != null) backdrop.Dispose(); };
		}

		public bool Open { get { return Visible; } }
		public event Action Closed = delegate { };
		public string Question { get { return question; } }
		public string Detail { get { return detail; } }

		public void Ask(Bitmap backdrop, string question, string detail, string confirm, Action accepted)
		{
			// Without an icon the card shows Icon.Trash.
			Ask(backdrop, Icon.Trash, question, detail, confirm, accepted);
		}

		public void Ask(Bitmap backdrop, Icon icon, string question, string detail, string confirm, Action accepted)
		{
			// The overlay disposes each backdrop it is given: here when it is replaced, in Answer,
			// or when the overlay itself is disposed.
			if (this.backdrop != null) this.backdrop.Dispose();
			this.backdrop = backdrop;
			this.icon = icon;
			this.question = question;
			this.detail = detail;
			this.accepted = accepted;
			accept.Caption = confirm;
			accept.Size = new Size(Ui.Measure(confirm, Ui.Semibold(15f)) + 44, cancel.Height);
			lines = Ui.Lines(detail, Ui.Sans(14f), CardWidth - 2 * Pad);
			// The height stacks padding, the badge, a 16px gap, the wrapped lines, padding, the
			// button row and padding. Two lines and a 40px-tall Cancelar give 28 + 44 + 16 + 42 +
			// 28 + 40 + 28 = 226.
			int height = Pad + Badge + 16 + lines.Count * LineHeight + Pad + cancel.Height + Pad;
			// The card is centred using the overlay's size at the time of Ask.
			card = new Rectangle((Width - CardWidth) / 2, (Height - height) / 2, CardWidth, height);
			accept.Location = new Point(card.Right - Pad - accept.Width, card.Bottom - Pad - accept.Height);
			cancel.Location = new Point(accept.Left - 12 - cancel.Width, accept.Top);
			cancel.BackColor = accept.BackColor = Ui.Raised;
			// Starts the interval that the confirm click guard measures.
			opened = Environment.TickCount;
			Visible = true;
			BringToFront();
			// Focus starts on Cancelar.
			cancel.Focus();
		}

		public void Answer(bool yes)
		{
			// Once the overlay is hidden, further answers do nothing, so the action cannot run
			// twice.
			if (!Visible) return;
			Action then = accepted;
			// The action is cleared before Closed is raised and runs only after it.
			accepted = null;
			Visible = false;
			if (backdrop != null)
			{
				backdrop.Dispose();
				backdrop = null;
			}
			Closed();
			if (yes && then != null) then();
		}

		public void Cycle()
		{
			// Moves focus to whichever of the two buttons does not have it.
			if (cancel.Focused) accept.Focus(); else cancel.Focus();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			if (backdrop != null) g.DrawImageUnscaled(backdrop, 0, 0);
			// The background colour at 78% over the window.
			using (SolidBrush dim = new SolidBrush(Color.FromArgb(200, Ui.Background))) g.FillRectangle(dim, ClientRectangle);
			g.SmoothingMode = SmoothingMode.AntiAlias;
			Ui.Fill(g, card, 12f, Ui.Raised);
			Ui.Frame(g, card, 12f, Ui.Outline);
			RectangleF badge = new RectangleF(card.X + Pad, card.Y + Pad, Badge, Badge);
			// The badge is a red-tinted circle holding a red icon inset by 11px.
			using (SolidBrush fill = new SolidBrush(Ui.Mix(Ui.RedFill, Ui.Raised, 0.18f))) g.FillEllipse(fill, badge);
			Icons.Draw(g, icon, RectangleF.Inflate(badge, -11f, -11f), Ui.Red);
			Font heading = Ui.Semibold(17f);
			int x = card.X + Pad + Badge + 14;
			// The question is vertically centred on the badge, starts 14px to its right and is cut
			// with an ellipsis.
			Ui.Draw(g, question, heading, Ui.Text, new Rectangle(x, card.Y + Pad + (Badge - Ui.Cell(heading)) / 2, card.Right - Pad - x, Ui.Cell(heading)), TextFormatFlags.EndEllipsis);
			// Lines start 16px under the badge at LineHeight spacing, the same count Ask used for
			// the card height.
			Ui.DrawLines(g, lines, Ui.Sans(14f), Ui.Body, card.X + Pad, card.Y + Pad + Badge + 16, LineHeight);
		}
	}
}
