/*
 * Holds the fixed window layout and the shared painters for view headers and for empty, loading
 * and failure panels, plus the sidebar and its buttons. Views call the static painters with a
 * Graphics and a rectangle; the painters place text by offsets from the panel and cut it with
 * ellipses. Sidebar stacks four SideButtons at a fixed pitch, raises Picked with the clicked
 * button's Area, and marks the current area through Active. Reach turns keyboard reach on or off
 * for a whole control tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DaldaRia
{
	// The window frame: sidebar and content share rows 56..567; the portal runs from 56 to the bottom.
	internal static class Shell
	{
		/// <summary>
		/// The sidebar spans x 1 to 72, and the content starts at 73. Both are 512 rows high, so
		/// they end where PlayTop begins: 56 + 512 = 568.
		/// </summary>
		public static readonly Rectangle SidebarBounds = new Rectangle(1, 56, 72, 512);
		public static readonly Rectangle ContentBounds = new Rectangle(73, 56, 1026, 512);
		/// <summary>
		/// The portal covers the sidebar and content width, ending at x 1099 like the content, and
		/// runs on below PlayTop.
		/// </summary>
		public static readonly Rectangle PortalBounds = new Rectangle(1, 56, 1098, 603);

		public const int Top = 56;
		public const int PlayTop = 568;
		// The header of an inner view (title + divider) occupies these rows of the content.
		public const int Head = 64;

		public static void PaintHeader(Graphics g, Icon icon, string title, string note, int width)
		{
			Icons.Draw(g, icon, new RectangleF(28f, 21f, 22f, 22f), Ui.Accent);
			Font heading = Ui.Display(22f);
			// Places the baseline so that the title's text cell is centred on row 32, the middle
			// of Head.
			int baseline = 32 - Ui.Cell(heading) / 2 + Ui.Ascent(heading);
			Ui.Baseline(g, title, heading, Ui.Text, 60, baseline);
			// The note shares the title's baseline and starts 14px after the title.
			if (!string.IsNullOrEmpty(note)) Ui.Baseline(g, note, Ui.Mono(11.5f), Ui.Key, 60 + Ui.Measure(title, heading) + 14, baseline);
			// The divider fills the last row of the header, row 63.
			using (SolidBrush line = new SolidBrush(Ui.Line)) g.FillRectangle(line, 0, Head - 1, width, 1);
		}

		// The panel every empty/waiting state sits in. textX is absolute.
		public static void PaintPanel(Graphics g, Rectangle panel, int textX, string title, string text)
		{
			Ui.Fill(g, panel, 12f, Ui.Raised);
			Ui.Frame(g, panel, 12f, Ui.Border);
			Font heading = Ui.Display(21f);
			Font copy = Ui.Sans(14f);
			// Text runs from textX to 32px short of the panel's right edge.
			int width = panel.Right - 32 - textX;
			Ui.Draw(g, title, heading, Ui.Text, new Rectangle(textX, panel.Y + 48, width, Ui.Cell(heading)), TextFormatFlags.EndEllipsis);
			List<string> lines = Ui.Lines(text, copy, Math.Min(width, 560));
			for (int i = 0; i < lines.Count && i < 2; i++)
			{
				// The second line joins every remaining wrapped line, so longer text ends in an
				// ellipsis there. With four wrapped lines, line one is shown and then lines two to
				// four are joined and cut to width.
				string line = i == 1 ? string.Join(" ", lines.Skip(1).ToArray()) : lines[i];
				Ui.Draw(g, line, copy, Ui.Body, new Rectangle(textX, panel.Y + 86 + i * 21, width, Ui.Cell(copy)), TextFormatFlags.EndEllipsis);
			}
		}

		// Work under way and nothing confirmed yet — a turning pokeball.
		public static void PaintLoading(Graphics g, Rectangle block, string text, float angle)
		{
			Ui.Fill(g, block, 12f, Ui.Raised);
			Ui.Frame(g, block, 12f, Ui.Border);
			int centre = block.Y + block.Height / 2;
			// A 20px pokeball, 26px in from the left and centred on the block's middle row.
			Icons.Pokeball(g, new RectangleF(block.X + 26, centre - 10, 20f, 20f), angle);
			Ui.Middle(g, text, Ui.Sans(14f), Ui.Muted, block.X + 60, centre);
		}

		// A failure — a warning glyph, a title and a note, left of the retry action.
		public static void PaintFailure(Graphics g, Rectangle block, string title, string note, int right)
		{
			Ui.Fill(g, block, 12f, Ui.Raised);
			Ui.Frame(g, block, 12f, Ui.Border);
			int centre = block.Y + block.Height / 2;
			HomeView.PaintWarning(g, new RectangleF(block.X + 24, centre - 24, 48f, 48f));
			// Text starts after a 24px margin, the 48px glyph and a 20px gap, at block.X + 92.
			int textX = block.X + 24 + 48 + 20;
			// The text stops 24px short of right; the activity pane passes the retry button's left
			// edge.
			int width = right - 24 - textX;
			Font heading = Ui.Semibold(16f);
			Font copy = Ui.Sans(13.5f);
			Ui.Draw(g, title, heading, Ui.Text, new Rectangle(textX, centre - 12 - Ui.Cell(heading) / 2, width, Ui.Cell(heading)), TextFormatFlags.EndEllipsis);
			Ui.Draw(g, note, copy, Ui.Muted, new Rectangle(textX, centre + 13 - Ui.Cell(copy) / 2, width, Ui.Cell(copy)), TextFormatFlags.EndEllipsis);
		}

		// Hidden panes take no keystrokes: only the one on screen is reachable.
		public static void Reach(Control root, bool on)
		{
			foreach (Control child in root.Controls)
			{
				// Only these control kinds get TabStop changed, at every depth; all other controls
				// keep their own setting.
				if (child is Clickable || child is TextField || child is CodeBoxes || child is ScrollSurface) child.TabStop = on;
				Reach(child, on);
			}
		}
	}

	// A sidebar entry: the 22px icon over its 10px caption.
	internal sealed class SideButton : Clickable
	{
		public readonly Area Area;

		private readonly Icon icon;
		private readonly string caption;
		private bool active;

		public SideButton(Area area, Icon icon, string caption)
		{
			Area = area;
			this.icon = icon;
			this.caption = caption;
			AccessibleName = caption;
		}

		public bool Active { get { return active; } set { active = value; Invalidate(); } }

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			// The background plate is inset 4px at the sides and 3px at the top and bottom.
			RectangleF plate = new RectangleF(4, 3, Width - 8, Height - 6);
			if (active) Ui.Fill(g, plate, 10f, Ui.Mix(Ui.Accent, BackColor, 0.09f));
			else if (Hover) Ui.Fill(g, plate, 10f, Ui.NavHover);
			if (FocusRing) Ui.Frame(g, plate, 10f, Ui.Accent);
			// The indicator bar on the active entry's left edge.
			if (active) Ui.Fill(g, new RectangleF(-3, Height / 2 - 14, 6f, 28f), 3f, Ui.Accent);
			// Icon and caption use the accent colour when active, the text colour on hover and the
			// normal control shade otherwise. The caption is centred horizontally with its middle
			// at row 46.
			Icons.Draw(g, icon, new RectangleF(Width / 2f - 11f, 12f, 22f, 22f), active ? Ui.Accent : Hover ? Ui.Text : Ui.Control);
			Font caption = Ui.Sans(10f);
			Ui.Middle(g, this.caption, caption, active ? Ui.Text : Hover ? Ui.Soft : Ui.Detail, (Width - Ui.Measure(this.caption, caption)) / 2, 46);
		}
	}

	// The 72-wide sidebar: 12 top padding, four 64px entries at a 68px pitch, with tooltips.
	internal sealed class Sidebar : Surface
	{
		/// <summary>
		/// Entries start 12px down at a 68px pitch, with tops at 12, 80, 148 and 216.
		/// </summary>
		private const int Step = 64, Gap = 4, First = 12;

		private readonly SideButton[] buttons;
		// Kept for the sidebar's life and disposed with it.
		private readonly ToolTip tip;

		public event Action<Area> Picked = delegate { };

		public Sidebar()
		{
			buttons = new[] {
				new SideButton(Area.Inicio, Icon.Home, "Início"),
				new SideButton(Area.Novidades, Icon.News, "Novidades"),
				new SideButton(Area.MinhaConta, Icon.Account, "Minha conta"),
				new SideButton(Area.Verificacao, Icon.Shield, "Verificação"),
			};
			tip = new ToolTip();
			int at = First;
			for (int i = 0; i < buttons.Length; i++)
			{
				SideButton button = buttons[i];
				// Buttons are 71 wide, so the 1px border drawn in the sidebar's last column stays
				// clear.
				button.Bounds = new Rectangle(0, at, 71, Step);
				// button is declared inside the loop, so each handler reports its own entry's
				// Area.
				button.Click += delegate { Picked(button.Area); };
				// Hints are matched to buttons by index, so the two arrays must keep the same
				// order and length.
				tip.SetToolTip(button, Hints[i]);
				Controls.Add(button);
				at += Step + Gap;
			}
			Disposed += delegate { tip.Dispose(); };
		}

		protected override void OnBackColorChanged(EventArgs e)
		{
			base.OnBackColorChanged(e);
			// Buttons take the sidebar's BackColor, which the active plate is mixed with.
			foreach (SideButton button in buttons) button.BackColor = BackColor;
		}

		/// <summary>
		/// Only the button whose Area matches is marked; a value with no matching button clears
		/// them all.
		/// </summary>
		public Area Active { set { foreach (SideButton button in buttons) button.Active = button.Area == value; } }

		public void FocusActive()
		{
			SideButton active = buttons.FirstOrDefault(delegate(SideButton button) { return button.Active; });
			// With no active entry, focus stays where it is.
			if (active != null) active.Focus();
		}

		// Only the right edge.
		protected override void OnPaint(PaintEventArgs e)
		{
			using (SolidBrush border = new SolidBrush(Ui.Line))
				e.Graphics.FillRectangle(border, Width - 1, 0, 1, Height);
		}

		private static readonly string[] Hints = new[] { "Escolha o personagem e jogue", "O que mudou no LanveBex", "Os dados e a segurança da sua conta", "Os arquivos do jogo e a versão instalada" };
	}
}
