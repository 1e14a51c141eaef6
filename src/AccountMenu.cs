using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia
{
    // The drop-down under the account button: the remembered accounts, a divider, then the
    // account actions. Its bounds are the card and its shadow only, so the button beside it stays
    // clickable; a still of the window fills the corners and the shadow.
    internal sealed class AccountMenu : Surface, IMessageFilter
    {
        private const int CardWidth = 256, Pad = 6, AccountRow = 44, ActionRow = 38, Divider = 13;
        // Room for the shadow around the card: the card starts 8 px below the anchor.
        private const int Side = 10, Above = 6, Below = 14;

        private static readonly MenuAction[] Actions = { MenuAction.MyAccount, MenuAction.AddAccount, MenuAction.Leave, MenuAction.Forget };
        private static readonly Icon[] Glyphs = { Icon.Account, Icon.AddAccount, Icon.Logout, Icon.Trash };
        private static readonly string[] Captions = { "Minha conta", "Adicionar conta", "Sair desta conta", "Esquecer esta conta" };

        // An account row has a Name; an action row has none.
        private sealed class Item
        {
            public string Name;
            public bool Offline;
            public int Action;
            public bool Enabled;
            public Rectangle Box;
        }

        private readonly List<Item> items = new List<Item>();
        private Control anchor;
        private Bitmap backdrop;
        private string current = "";
        private Rectangle card;
        private int lit = -1;
        private bool held;

        public event Action<string> AccountPicked = delegate { };
        public event Action<MenuAction> ActionPicked = delegate { };
        public event Action Closed = delegate { };

        public AccountMenu()
        {
            Visible = false;
            // It takes focus while open so the keys reach it, but stays out of the tab order.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = false;
            AccessibleRole = AccessibleRole.MenuPopup;
            AccessibleName = "Contas";
            Disposed += delegate { Application.RemoveMessageFilter(this); Drop(); };
        }

        public bool IsOpen { get { return Visible; } }

        public void Open(Control anchor, List<SignedAccount> accounts, string current, bool busy, Bitmap backdrop)
        {
            // The menu owns the bitmap it is given and disposes the previous one.
            Drop();
            this.backdrop = backdrop;
            this.anchor = anchor;
            lit = -1;
            held = false;
            Fill(accounts, current, busy);
            if (!Visible)
            {
                Visible = true;
                Application.AddMessageFilter(this);
            }
            Focus();
        }

        /// <summary>Rebuilds the rows in place; the window calls it on every flow change.</summary>
        public void Set(List<SignedAccount> accounts, string current, bool busy)
        {
            if (Visible) Fill(accounts, current, busy);
        }

        /// <summary>
        /// Does nothing when closed, since Deactivate fires often. Closed is raised once per real
        /// close.
        /// </summary>
        public void Close(bool refocus)
        {
            if (!Visible) return;
            Application.RemoveMessageFilter(this);
            Visible = false;
            Drop();
            Closed();
            if (refocus && anchor != null) anchor.Focus();
        }

        private void Drop()
        {
            if (backdrop != null) backdrop.Dispose();
            backdrop = null;
        }

        private void Fill(List<SignedAccount> accounts, string current, bool busy)
        {
            this.current = current ?? "";
            items.Clear();
            // While busy the flow ignores switches, adding, leaving and forgetting anyway.
            foreach (SignedAccount account in accounts) items.Add(new Item { Name = account.Name, Offline = account.Offline, Enabled = !busy });
            for (int i = 0; i < Actions.Length; i++) items.Add(new Item { Action = i, Enabled = !busy || Actions[i] == MenuAction.MyAccount });

            int height = Pad + accounts.Count * AccountRow + Divider + Actions.Length * ActionRow + Pad;
            // Right-aligned under the anchor, wherever the anchor sits.
            Rectangle under = Parent.RectangleToClient(anchor.RectangleToScreen(anchor.ClientRectangle));
            Bounds = new Rectangle(under.Right - CardWidth - Side, under.Bottom + 8 - Above, CardWidth + 2 * Side, Above + height + Below);
            card = new Rectangle(Side, Above, CardWidth, height);
            int y = card.Y + Pad;
            foreach (Item item in items)
            {
                if (item.Name == null && item.Action == 0) y += Divider;
                int row = item.Name != null ? AccountRow : ActionRow;
                item.Box = new Rectangle(card.X + Pad, y, CardWidth - 2 * Pad, row);
                y += row;
            }
            if (lit >= items.Count || lit >= 0 && !items[lit].Enabled) lit = -1;
            Invalidate();
        }

        private void Pick(int index)
        {
            if (index < 0 || !items[index].Enabled) return;
            Item item = items[index];
            // Closes first, so listeners hear Closed before the action runs.
            Close(true);
            if (item.Name != null) AccountPicked(item.Name);
            else ActionPicked(Actions[item.Action]);
        }

        /// <summary>The enabled row under the point, or -1.</summary>
        private int Hit(Point point)
        {
            for (int i = 0; i < items.Count; i++)
                if (items[i].Enabled && items[i].Box.Contains(point)) return i;
            return -1;
        }

        /// <summary>Lights the first enabled row from start in the direction of step.</summary>
        private void Step(int start, int step)
        {
            for (int i = start; i >= 0 && i < items.Count; i += step)
                if (items[i].Enabled) { lit = i; Invalidate(); return; }
        }

        // The window never closes the menu on a click elsewhere, so a press anywhere outside the
        // card and the anchor does. It must not close on Leave, or a click on the anchor would
        // close and reopen it. The press itself still goes through.
        public bool PreFilterMessage(ref Message m)
        {
            // Left, right and middle presses, in client and frame areas.
            if (m.Msg == 0x201 || m.Msg == 0x204 || m.Msg == 0x207 || m.Msg == 0xA1 || m.Msg == 0xA4 || m.Msg == 0xA7)
            {
                Point at = MousePosition;
                // Closing is posted, so the filter list is not changed while it is being walked.
                if (!RectangleToScreen(card).Contains(at) && !anchor.RectangleToScreen(anchor.ClientRectangle).Contains(at))
                    BeginInvoke(new Action(() => Close(false)));
            }
            return false;
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End:
                case Keys.Enter: case Keys.Space: case Keys.Escape:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Down: Step(lit < 0 ? 0 : lit + 1, 1); break;
                case Keys.Up: Step(lit < 0 ? items.Count - 1 : lit - 1, -1); break;
                case Keys.Home: Step(0, 1); break;
                case Keys.End: Step(items.Count - 1, -1); break;
                // Picks on release, so the key's KeyUp does not land on the refocused anchor.
                case Keys.Enter: case Keys.Space: held = true; break;
                case Keys.Escape: Close(true); break;
                default: base.OnKeyDown(e); return;
            }
            e.Handled = true;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) && held)
            {
                held = false;
                e.Handled = true;
                Pick(lit);
            }
            base.OnKeyUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = Hit(e.Location);
            if (hit != lit) { lit = hit; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (lit >= 0) { lit = -1; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left) Pick(Hit(e.Location));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The still covers the whole client area, so it is drawn at minus this control's place.
            if (backdrop != null) g.DrawImageUnscaled(backdrop, -Left, -Top);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A soft shadow: faint layers growing out from the card, pushed 4 px down.
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(7, Color.Black)))
                for (int i = 1; i <= 8; i++)
                    using (GraphicsPath path = Ui.Rounded(new RectangleF(card.X - i, card.Y + 4 - i, card.Width + 2 * i, card.Height + 2 * i), 12 + i))
                        g.FillPath(shade, path);
            Ui.Fill(g, card, 12, Ui.Raised);
            Ui.Frame(g, card, 12, Ui.Outline);

            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                Rectangle box = item.Box;
                int middle = box.Y + box.Height / 2;
                if (i == lit) Ui.Fill(g, box, 8, Ui.NavHover);
                if (item.Name != null)
                {
                    Icons.Avatar(g, new RectangleF(box.X + 8, middle - 14, 28, 28), item.Name, !item.Offline);
                    bool chosen = string.Equals(item.Name, current, StringComparison.OrdinalIgnoreCase);
                    if (chosen) Icons.Draw(g, Icon.Check, new RectangleF(box.Right - 28, middle - 8, 16, 16), Ui.Accent);
                    Font face = Ui.Semibold(13.5f);
                    // An offline account gets a second line, so its name rises 8 px.
                    int top = (item.Offline ? middle - 8 : middle) - Ui.Cell(face) / 2;
                    int right = box.Right - (chosen ? 36 : 10);
                    Ui.Draw(g, item.Name, face, item.Enabled ? Ui.Text : Ui.Off, new Rectangle(box.X + 46, top, right - box.X - 46, Ui.Cell(face)), TextFormatFlags.EndEllipsis);
                    if (item.Offline) Ui.Middle(g, "sem conexão", Ui.Sans(11.5f), Ui.Muted, box.X + 46, middle + 9);
                }
                else
                {
                    if (item.Action == 0)
                        using (SolidBrush rule = new SolidBrush(Ui.Separator)) g.FillRectangle(rule, box.X, box.Y - Divider / 2 - 1, box.Width, 1);
                    bool danger = Actions[item.Action] == MenuAction.Forget;
                    Color ink = !item.Enabled ? Ui.Off : danger ? Ui.Red : Ui.Text;
                    // The icons sit in the avatar column, so captions line up with the names.
                    Icons.Draw(g, Glyphs[item.Action], new RectangleF(box.X + 14, middle - 8, 16, 16), !item.Enabled || danger || i == lit ? ink : Ui.Control);
                    Ui.Middle(g, Captions[item.Action], Ui.Sans(13.5f), ink, box.X + 46, middle);
                }
            }
        }
    }
}
