/*
 * Shows the account's recent access events. It chooses among a loading panel with a turning
 * pokeball, a failure panel with a retry button, an empty-state panel and the scrolling
 * AccessList. Sync reads the load state and events from the security flow and sets which controls
 * are visible. OnPaint draws the panel for the same state in the 96px block at row 80.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DaldaRia
{
	// Minha conta -> Últimos acessos.
	internal sealed class ActivityPane : SecurityPane
	{
		private const string LoadingText = "Carregando os últimos acessos...";
		private const string FailedTitle = "Não foi possível carregar os últimos acessos";

		private readonly Ticker spin;
		private readonly AccessList list = new AccessList();
		private readonly OutlineButton retry = new OutlineButton("Tentar de novo", Glyph.Refresh);

		public ActivityPane(AccountFlow flow, SecurityFlow security) : base(flow, security, Icon.Clock, "Últimos acessos")
		{
			retry.BackColor = Ui.Raised;
			Controls.Add(list);
			Controls.Add(retry);
			list.AccessibleName = "Últimos acessos da conta";
			// Retry only asks the security flow to load again.
			retry.Click += delegate { Security.LoadActivity(); };
			// Each tick repaints just the left 80px of the status block, where the pokeball turns.
			spin = new Ticker(this, delegate { Invalidate(new Rectangle(0, 80, 80, 96)); });
			list.TabIndex = 0;
			retry.TabIndex = 1;
		}

		protected override string Lead { get { return "As entradas e as mudanças mais recentes da sua conta."; } }
		protected override Outcome Block { get { return Security.ActivityLoad; } }
		// The list owns the area under the heading when it has something to say.
		protected override Rectangle MessageArea { get { return Rectangle.Empty; } }
		protected override System.Collections.Generic.IEnumerable<Control> Raised { get { return new Control[] { retry }; } }

		public override void Sync()
		{
			LoadState state = Security.ActivityState;
			// The list shows only for a ready, non-empty load; in every other case the block drawn
			// by OnPaint is what is seen.
			list.Visible = state == LoadState.Ready && Security.Events.Count > 0;
			list.Show(Security.Events);
			retry.Visible = state == LoadState.Failed;
			// Centres the button vertically in the 96px block that starts at row 80, 24px from the
			// right edge.
			retry.Location = new Point(Width - 24 - retry.Width, 80 + (96 - retry.Height) / 2);
			spin.Running = Visible && state == LoadState.Loading && Native.Animations;
			Invalidate();
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			// spin is assigned only in the constructor body, so this check covers calls that
			// arrive before then.
			if (spin != null) spin.Running = Visible && Security.ActivityState == LoadState.Loading && Native.Animations;
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			// The list starts 76px down and reaches the bottom, so a 512px pane gives a 436px
			// list. Math.Max keeps the height from going negative.
			list.Bounds = new Rectangle(0, Shell.Head + 12, Width, Math.Max(0, Height - Shell.Head - 16 + 4));
			if (spin != null) Sync();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			PaintHead(g);
			Rectangle block = new Rectangle(0, 80, Width, 96);
			switch (Security.ActivityState)
			{
				// The angle eases through each 1.1 cycle and stays at 0 while the ticker is
				// stopped.
				case LoadState.Loading: Shell.PaintLoading(g, block, LoadingText, spin.Running ? 360f * Ui.EaseInOut(spin.Cycle(1.1)) : 0f); break;
				// The failure text is clipped so that it ends before the retry button.
				case LoadState.Failed: Shell.PaintFailure(g, block, FailedTitle, Security.ActivityLoad.Text, retry.Left); break;
				case LoadState.Ready:
					if (Security.Events.Count == 0)
					{
						Ui.Fill(g, block, 12f, Ui.Raised);
						Ui.Frame(g, block, 12f, Ui.Border);
						Ui.Middle(g, "Nenhum acesso registrado ainda.", Ui.Sans(14f), Ui.Muted, block.X + 24, block.Y + block.Height / 2);
					}
					break;
			}
		}
	}
}
