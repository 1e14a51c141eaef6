/*
 * Draws a scrolling list of account events as equal rows. Each row has a tinted icon badge, a
 * title, a time-and-IP line and, for the current computer, a pill. Show stores the list and sets
 * the scrollable height, and PaintContent lays the rows out from the same row pitch, shifted by
 * the scroll Offset. The kind string picks the icon, colour and title through three parallel
 * switches, and an unknown kind gets a generic icon, grey tone and title.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DaldaRia
{
	// The rows under Minha conta. Every row is the same size and the list fades out at the
	// bottom while there is more to scroll.
	internal sealed class AccessList : ScrollSurface
	{
		/// <summary>
		/// Rows sit at a pitch of RowHeight + Gap, 58px, in both Show and PaintContent, so the two
		/// must change together.
		/// </summary>
		private const int RowHeight = 52;
		private const int Gap = 6;

		private List<AccessEvent> events = new List<AccessEvent>();

		public AccessList() { }

		public void Show(List<AccessEvent> list)
		{
			// Passing the same list instance again returns early, which keeps the scroll position;
			// a null list becomes an empty one.
			if (list == events) return;
			events = list ?? new List<AccessEvent>();
			// The height is the rows plus 4px above and below. Three events give 3 * 58 - 6 + 8 =
			// 176, and the last row ends at 4 + 2 * 58 + 52 = 172.
			Content = events.Count == 0 ? 0 : events.Count * (RowHeight + Gap) - Gap + 8;
			ScrollTo(0, false);
			Invalidate();
		}

		public static Icon IconOf(string kind)
		{
			switch (kind)
			{
				case "login": return Icon.Login;
				case "device_approved": return Icon.Monitor;
				case "recovery": return Icon.Key;
				case "password_changed": return Icon.Lock;
				case "email_changed": return Icon.Mail;
				case "device_removed": return Icon.Trash;
				case "devices_signed_out": return Icon.Logout;
				case "login_failed": return Icon.Alert;
				default: return Icon.Info;
			}
		}

		private static Color ToneOf(string kind)
		{
			switch (kind)
			{
				case "login": return Ui.Green;
				case "login_failed": return Ui.Red;
				case "device_removed":
				case "devices_signed_out": return Ui.Warning;
				case "device_approved":
				case "recovery":
				case "password_changed":
				case "email_changed": return Ui.Accent;
				default: return Ui.Control;
			}
		}

		public static string Title(AccessEvent item)
		{
			switch (item.Kind)
			{
				case "login": return "Entrada na conta";
				case "device_approved": return "Computador aprovado";
				case "recovery": return "Senha recuperada";
				case "password_changed": return "Senha trocada";
				case "email_changed": return "E-mail trocado";
				case "device_removed": return "Computador removido";
				case "devices_signed_out": return "Saída dos outros computadores";
				// Only this kind uses Count, to choose between singular and plural.
				case "login_failed": return item.Count == 1 ? "1 senha errada" : item.Count + " senhas erradas";
				default: return "Atividade na conta";
			}
		}

		public static string Address(AccessEvent item)
		{
			// An empty Ip is shown as not recorded.
			return item.Ip.Length > 0 ? "IP " + item.Ip : "IP não registrado";
		}

		protected override void PaintContent(Graphics g)
		{
			// Keeps 16px clear at the right while there is anything to scroll.
			int width = Width - (Maximum > 0 ? 16 : 0);
			Font item = Ui.Semibold(14f);
			Font detail = Ui.Mono(11f);
			Font mine = Ui.Semibold(12f);

			for (int i = 0; i < events.Count; i++)
			{
				Rectangle row = new Rectangle(0, 4 + i * (RowHeight + Gap) - Offset, width, RowHeight);
				// Rows wholly above or below the visible height are skipped.
				if (row.Bottom < 0 || row.Top > Height) continue;
				AccessEvent current = events[i];

				Ui.Fill(g, row, 12f, Ui.Raised);
				Ui.Frame(g, row, 12f, Ui.Border);

				Color tone = ToneOf(current.Kind);
				RectangleF badge = new RectangleF(row.X + 12, row.Y + 8, 36f, 36f);
				Ui.Fill(g, badge, 9f, Ui.Mix(tone, Ui.Raised, 0.14f));
				Icons.Draw(g, IconOf(current.Kind), RectangleF.Inflate(badge, -9f, -9f), tone);

				int textX = row.X + 62;
				// The pill is its text width plus 10px of padding on each side, which matches the
				// text start at pill.X + 10 below.
				int mineWidth = current.This ? Ui.Measure("este computador", mine) + 20 : 0;
				// It runs from textX to 16 short of the row's right edge, less the pill and its 12px gap
				// when the pill is shown.
				int textWidth = row.Right - 16 - (mineWidth > 0 ? mineWidth + 12 : 0) - textX;

				Ui.Draw(g, Title(current), item, Ui.Text, new Rectangle(textX, row.Y + 18 - Ui.Cell(item) / 2, textWidth, Ui.Cell(item)), TextFormatFlags.EndEllipsis);
				Ui.Draw(g, Format.Moment(current.At) + "  ·  " + Address(current), detail, Ui.Faint, new Rectangle(textX, row.Y + 37 - Ui.Cell(detail) / 2, textWidth, Ui.Cell(detail)), TextFormatFlags.EndEllipsis);

				if (mineWidth != 0)
				{
					// The pill is 22px tall and centred on row.Y + 26, half of the 52px row.
					Rectangle pill = new Rectangle(row.Right - 16 - mineWidth, row.Y + 26 - 11, mineWidth, 22);
					Ui.Fill(g, pill, 11f, Ui.Mix(Ui.Accent, Ui.Raised, 0.14f));
					Ui.Middle(g, "este computador", mine, Ui.Accent, pill.X + 10, pill.Y + pill.Height / 2);
				}
			}
			// The fade below says there is more to scroll.
			if (Offset < Maximum)
			{
				Rectangle shade = new Rectangle(0, Height - 28, width, 28);
				// The brush rectangle is 1px larger than the filled one above and below. At 90
				// degrees it runs from transparent at the top to the full background colour at the
				// bottom.
				using (System.Drawing.Drawing2D.LinearGradientBrush veil = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(shade.X, shade.Y - 1, shade.Width, shade.Height + 2), Color.FromArgb(0, BackColor), BackColor, 90f))
					g.FillRectangle(veil, shade);
			}
		}
	}
}
