using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia {
    // Minha conta -> Computadores: where the account is signed in. Removing one, or signing out
    // every other, asks for the current password and then for a confirmation.
    internal sealed class DevicesPane : SecurityPane {
        // The list starts under the password field: 80 + 20 + 38 + 16.
        const int ListTop = ContentTop + LabelGap + FieldHeight + 16;
        const string LoadingText = "Carregando os computadores…";
        const string FailedTitle = "Não foi possível carregar os computadores";

        readonly TextField password;
        readonly AccentButton others = new AccentButton("Sair dos outros") { Danger = true };
        readonly DeviceList list = new DeviceList();
        readonly OutlineButton retry = new OutlineButton("Tentar de novo", Glyph.Refresh);
        readonly Ticker spin;

        public DevicesPane(AccountFlow flow, SecurityFlow security) : base(flow, security, Icon.Monitor, "Computadores") {
            password = Field("device_password", "Senha atual", true, 64, Icon.Lock, FormWidth);
            password.Location = new Point(0, ContentTop + LabelGap);
            others.Size = new Size(Ui.Measure("Sair dos outros", Ui.Semibold(15)) + 40, 40);
            retry.BackColor = Ui.Raised;
            list.AccessibleName = "Computadores da conta";
            foreach (Control control in new Control[] { others, list, retry }) Controls.Add(control);
            others.Click += delegate { SignOutOthers(); };
            list.Remove += Remove;
            retry.Click += delegate { Security.LoadDevices(); };
            // Repaints only the pokeball strip of the loading block.
            spin = new Ticker(this, delegate { Invalidate(new Rectangle(0, ListTop, 80, 96)); });
            var order = 0;
            foreach (Control control in new Control[] { password, others, list, retry }) control.TabIndex = order++;
        }

        protected override string Lead { get { return "Os computadores onde a sua conta está conectada."; } }
        protected override Outcome Block { get { return Security.Machines; } }
        protected override int HeadRight { get { return others.Width + 16; } }
        protected override IEnumerable<Control> Raised { get { return new Control[] { retry }; } }
        // Beside the password field, two lines high.
        protected override Rectangle MessageArea { get { return new Rectangle(FormWidth + 24, ContentTop + LabelGap + 1, Math.Max(0, Width - FormWidth - 24), 2 * MessageLine); } }

        bool Ready { get { return Security.Machines.Ready && !Security.Acting; } }

        public override void Sync() {
            var state = Security.DevicesState;
            // An empty but loaded list stays hidden, and OnPaint draws the empty card in its place.
            list.Visible = state == LoadState.Ready && Security.Devices.Count > 0;
            // Called even while hidden, so the list always holds the current devices.
            list.Show(Security.Devices);
            retry.Visible = state == LoadState.Failed;
            retry.Location = new Point(Width - 24 - retry.Width, ListTop + (96 - retry.Height) / 2);
            spin.Running = Visible && state == LoadState.Loading && Native.Animations;
            others.Enabled = Ready;
            Mark();
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            // Overrides can run before the constructor assigns spin, hence the null check.
            if (spin != null) spin.Running = Visible && Security.DevicesState == LoadState.Loading && Native.Animations;
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            // Centred on the header square, at the right edge.
            others.Location = new Point(Width - others.Width, 26 - others.Height / 2);
            list.Bounds = new Rectangle(0, ListTop, Width, Math.Max(0, Height - ListTop));
            // Overrides can run before the constructor assigns spin.
            if (spin != null) Sync();
        }

        void Remove(DeviceInfo device) {
            if (!Ready || !Security.CheckDevicePassword(password.Text)) return;
            var owner = Flow.Current;
            Security.CheckGames();
            var warning = Security.MayBePlaying ? " " + SecurityFlow.OnlineWarning : "";
            Raise(new Question { Icon = Icon.Trash, Caption = "Remover",
                Title = device.This ? "Remover este computador?" : "Remover o computador?",
                // Removing this computer forgets the account here, as "Esquecer conta" does.
                Detail = (device.This ? "A conta sai deste computador. O nome e a aprovação deste computador serão apagados. No próximo login o código do e-mail será pedido de novo."
                    : "Ele sai da conta. Para entrar de novo nele, será pedido um código do e-mail.") + warning,
                Accepted = delegate { Send(owner, typed => Security.RemoveDevice(device.Id, typed)); } });
        }

        void SignOutOthers() {
            if (!Ready || !Security.CheckDevicePassword(password.Text)) return;
            var owner = Flow.Current;
            Security.CheckGames();
            Raise(new Question { Icon = Icon.Logout, Caption = "Sair dos outros", Title = "Sair dos outros computadores?",
                Detail = "Este computador continua conectado. Todos os outros saem da conta." + (Security.MayBePlaying ? " " + SecurityFlow.OnlineWarning : ""),
                Accepted = delegate { Send(owner, typed => Security.SignOutOthers(typed)); } });
        }

        // Checked again on confirmation, because the question stays open while things move on. The
        // password is copied and its field emptied before the request goes out.
        void Send(SignedAccount owner, Action<string> request) {
            if (!ReferenceEquals(Flow.Current, owner) || !Ready || !Security.CheckDevicePassword(password.Text)) return;
            var typed = password.Text;
            password.Clear();
            request(typed);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            PaintHead(g);
            PaintLabels(g);
            PaintMessage(g, MessageArea, Security.Machines);
            var block = new Rectangle(0, ListTop, Width, 96);
            switch (Security.DevicesState) {
            case LoadState.Loading: Shell.PaintLoading(g, block, LoadingText, spin.Running ? 360f * Ui.EaseInOut(spin.Cycle(1.1)) : 0f); break;
            // The retry button's left edge bounds the failure text.
            case LoadState.Failed: Shell.PaintFailure(g, block, FailedTitle, Security.DevicesLoad.Text, retry.Left); break;
            case LoadState.Ready:
                if (Security.Devices.Count > 0) break;
                Ui.Fill(g, block, 12f, Ui.Raised);
                Ui.Frame(g, block, 12f, Ui.Border);
                Ui.Middle(g, "Nenhum computador conectado à conta.", Ui.Sans(14f), Ui.Muted, block.X + 24, block.Y + block.Height / 2);
                break;
            }
        }
    }

    // The computers under Computadores, one row each with its own "Remover". Up and Down move the
    // chosen row, Delete or Enter removes it.
    internal sealed class DeviceList : ScrollSurface {
        const int RowHeight = 52;
        const int Gap = 6;
        const string Mine = "este computador";
        const string Caption = "Remover";

        List<DeviceInfo> devices = new List<DeviceInfo>();
        int selected = -1;
        int hot = -1;
        public event Action<DeviceInfo> Remove = delegate { };

        public DeviceList() { AccessibleRole = AccessibleRole.List; }

        public void Show(List<DeviceInfo> list) {
            // The same list passed again keeps the scroll position; only a different list resets.
            if (list == devices) return;
            devices = list ?? new List<DeviceInfo>();
            Content = devices.Count == 0 ? 0 : devices.Count * (RowHeight + Gap) - Gap + 8;
            selected = devices.Count == 0 ? -1 : 0;
            hot = -1;
            ScrollTo(0, false);
            Invalidate();
        }

        Rectangle Row(int index) { return new Rectangle(0, 4 + index * (RowHeight + Gap) - Offset, Width - (Maximum > 0 ? 16 : 0), RowHeight); }

        static int ButtonWidth { get { return Ui.Measure(Caption, Ui.Semibold(12.5f)) + 44; } }
        static Rectangle Button(Rectangle row) { return new Rectangle(row.Right - 12 - ButtonWidth, row.Y + 11, ButtonWidth, 30); }

        int ButtonAt(Point point) {
            if (OnThumb(point)) return -1;
            for (var i = 0; i < devices.Count; i++) if (Button(Row(i)).Contains(point)) return i;
            return -1;
        }

        static string Title(DeviceInfo device) { return "Aprovado: " + Format.Created(device.ApprovedAt); }

        void Pick(int index) {
            if (index < 0 || index >= devices.Count || index == selected) return;
            selected = index;
            var row = Row(index);
            // Row already subtracts Offset, so a negative Y or a Bottom past Height is how far out of view it is.
            if (row.Y < 0) ScrollTo(Offset + row.Y - 4, true);
            else if (row.Bottom > Height) ScrollTo(Offset + row.Bottom - Height + 4, true);
            Invalidate();
        }

        protected override bool IsInputKey(Keys key) {
            // Enter would otherwise go to the form instead of removing the chosen row.
            return key == Keys.Return || base.IsInputKey(key);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.Modifiers == Keys.None && selected >= 0) {
                switch (e.KeyCode) {
                case Keys.Up: Pick(selected - 1); e.Handled = true; return;
                case Keys.Down: Pick(selected + 1); e.Handled = true; return;
                case Keys.Delete:
                case Keys.Return: Remove(devices[selected]); e.Handled = true; return;
                }
            }
            base.OnKeyDown(e);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // A press on the scroll thumb belongs to scrolling and never changes the choice.
            if (e.Button != MouseButtons.Left || OnThumb(e.Location)) return;
            for (var i = 0; i < devices.Count; i++) if (Row(i).Contains(e.Location)) { Pick(i); break; }
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            var index = e.Button == MouseButtons.Left ? ButtonAt(e.Location) : -1;
            if (index >= 0) Remove(devices[index]);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            var index = ButtonAt(e.Location);
            if (index == hot) return;
            hot = index;
            Cursor = hot >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            hot = -1;
            Cursor = Cursors.Default;
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void PaintContent(Graphics g) {
            var item = Ui.Semibold(14f);
            var detail = Ui.Mono(11f);
            var small = Ui.Semibold(12.5f);
            var mine = Ui.Semibold(12f);
            for (var i = 0; i < devices.Count; i++) {
                var row = Row(i);
                // Rows lying wholly above or below the visible height are skipped.
                if (row.Bottom < 0 || row.Top > Height) continue;
                var device = devices[i];
                Ui.Fill(g, row, 12f, Ui.Raised);
                Ui.Frame(g, row, 12f, Ui.Border);
                if (i == selected && Focused && ShowFocusCues) Ui.Frame(g, RectangleF.Inflate(row, -3, -3), 9f, Ui.Accent);

                var badge = new RectangleF(row.X + 12, row.Y + 8, 36f, 36f);
                Ui.Fill(g, badge, 9f, Ui.Mix(Ui.Accent, Ui.Raised, 0.14f));
                Icons.Draw(g, Icon.Monitor, RectangleF.Inflate(badge, -9f, -9f), Ui.Accent);

                var button = Button(row);
                var pillWidth = device.This ? Ui.Measure(Mine, mine) + 20 : 0;
                var textX = row.X + 62;
                // The text stops 12 before the pill, or before the button when there is no pill.
                var textWidth = button.X - 12 - (pillWidth > 0 ? pillWidth + 10 : 0) - textX;
                Ui.Draw(g, Title(device), item, Ui.Text, new Rectangle(textX, row.Y + 18 - Ui.Cell(item) / 2, textWidth, Ui.Cell(item)), TextFormatFlags.EndEllipsis);
                Ui.Draw(g, "Último uso: " + Format.Moment(device.LastUsed), detail, Ui.Faint, new Rectangle(textX, row.Y + 37 - Ui.Cell(detail) / 2, textWidth, Ui.Cell(detail)), TextFormatFlags.EndEllipsis);
                if (pillWidth > 0) {
                    var pill = new Rectangle(button.X - 10 - pillWidth, row.Y + 26 - 11, pillWidth, 22);
                    Ui.Fill(g, pill, 11f, Ui.Mix(Ui.Accent, Ui.Raised, 0.14f));
                    Ui.Middle(g, Mine, mine, Ui.Accent, pill.X + 10, pill.Y + pill.Height / 2);
                }

                var on = i == hot;
                if (on) Ui.Fill(g, button, 8f, Ui.NavHover);
                Ui.Frame(g, button, 8f, on ? Ui.Red : Ui.Outline);
                Icons.Draw(g, Icon.Trash, new RectangleF(button.X + 12, button.Y + 8, 14f, 14f), on ? Ui.Red : Ui.Control);
                Ui.Middle(g, Caption, small, on ? Ui.Red : Ui.Control, button.X + 32, button.Y + button.Height / 2);
            }
            // The fade below says there is more to scroll.
            if (Offset < Maximum) {
                var shade = new Rectangle(0, Height - 28, Width - 16, 28);
                // The brush reaches a pixel past the shade at both ends, so the fill runs from clear to full BackColor.
                using (var veil = new LinearGradientBrush(new Rectangle(shade.X, shade.Y - 1, shade.Width, shade.Height + 2), Color.FromArgb(0, BackColor), BackColor, 90f))
                    g.FillRectangle(veil, shade);
            }
        }
    }
}
