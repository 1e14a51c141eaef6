/*
 * Builds the account security page: a column of four section buttons on the left, with one pane
 * visible to their right, and every pane sharing the same AccountFlow and SecurityFlow.
 * SecurityTab owns the selected index. A click or a navigation key on a SectionButton goes through
 * ShowSection, which clears the old pane's typed text, swaps which pane is visible, and starts
 * device or activity loads when the tab is open. A half-second timer re-syncs the panes while
 * SecurityFlow.HasClock holds, and once more on the tick after it turns false. Panes raise
 * Question objects, the tab relays them through its own Ask, and PasswordPane's accept callback
 * checks the owner and the fields again before changing anything. SecurityPane supplies field
 * bookkeeping, error marking and the shared header, label, message and side-card painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DaldaRia {
    /// <summary>
    /// Carries what a confirmation prompt shows and the action to run if the user accepts;
    /// PasswordPane puts the actual password change inside Accepted.
    /// </summary>
    internal sealed class Question {
        public Action Accepted;
        public Icon Icon = Icon.Lock;
        public string Title = "";
        public string Detail = "";
        public string Caption = "";
    }

    // Everything that protects the account lives together: change the password, change the e-mail,
    // see where else the account is signed in and what changed recently. Every pane talks to the
    // same SecurityFlow.
    internal sealed class SecurityTab : Surface {
        /// <summary>
        /// These indices must match the order of the panes array, SectionNames, Hints and
        /// SectionIcons, since all four are read with the same index.
        /// </summary>
        public const int PasswordSection = 0;
        public const int EmailSection = 1;
        public const int DevicesSection = 2;
        public const int ActivitySection = 3;
        /// <summary>
        /// Sizes the navigation array and places the footnote in OnPaint, so it has to equal the
        /// number of panes built in the constructor.
        /// </summary>
        const int SectionCount = 4;
        const int Pad = 28;
        const int PaneTop = 20;
        const int BottomGap = 16;
        const int NavGap = 10;
        /// <summary>
        /// Leaves a 24 px gap after the button column: Pad 28 plus ButtonSize width 232 is 260, and
        /// 260 + 24 = 284.
        /// </summary>
        const int PaneLeft = 284;

        public static readonly string[] SectionNames = { "Senha", "E-mail", "Computadores", "Últimos acessos" };
        static readonly string[] Hints = { "Trocar a senha da conta", "Trocar o e-mail da conta", "Onde a conta entrou", "Entradas e mudanças" };
        static readonly Icon[] SectionIcons = { Icon.Lock, Icon.Mail, Icon.Monitor, Icon.Clock };

        readonly AccountFlow flow;
        readonly SecurityFlow security;
        readonly SectionButton[] navigation = new SectionButton[SectionCount];
        readonly SecurityPane[] panes;
        readonly Timer clock = new Timer { Interval = 500 };
        /// <summary>
        /// The account seen by the last Sync, compared by reference so a different owner object
        /// resets every pane.
        /// </summary>
        SignedAccount followed;
        int section;
        /// <summary>
        /// Whether the last Sync said the tab is shown; loads are only started while this is true.
        /// </summary>
        bool open;
        /// <summary>
        /// HasClock as seen on the previous tick, so one more SyncPanes runs on the first tick
        /// after the clock stops and the panes can draw their final state.
        /// </summary>
        bool shown;
        public event Action<Question> Ask = delegate { };

        public SecurityTab(AccountFlow flow, AccountData data, SecurityFlow security) {
            this.flow = flow;
            this.security = security;
            // Pane order must follow PasswordSection through ActivitySection.
            panes = new SecurityPane[] { new PasswordPane(flow, security), new EmailPane(flow, security, data), new DevicesPane(flow, security), new ActivityPane(flow, security) };
            for (var c = 0; c < navigation.Length; c++) {
                navigation[c] = new SectionButton(SectionIcons[c], SectionNames[c], Hints[c]);
                // A for-loop variable is shared across iterations, so each click handler captures
                // its own copy; capturing c would make every button open index 4 and be ignored.
                var index = c;
                navigation[c].Click += delegate { ShowSection(index); };
                navigation[c].Moved += Step;
                Controls.Add(navigation[c]);
            }
            for (var c = 0; c < panes.Length; c++) {
                panes[c].Visible = false;
                panes[c].Ask += question => Ask(question);
                Controls.Add(panes[c]);
            }
            var order = 0;
            // Tab order runs over the four buttons first (0 to 3), then the panes (4 to 7).
            foreach (var control in navigation.Cast<Control>().Concat(panes)) control.TabIndex = order++;
            clock.Tick += (_, __) => {
                if (!Visible) return;
                if (security.HasClock || shown) SyncPanes();
                shown = security.HasClock;
            };
            clock.Start();
            // The timer is not a child control, so the tab disposes it itself when the tab is
            // disposed.
            Disposed += (_, __) => clock.Dispose();
            // Section is still 0 here, so the password pane starts out as the visible one.
            Place();
        }

        public int Section { get { return section; } }

        public void ShowSection(int index) {
            if (index < 0 || index >= panes.Length) return;
            // A pane counts as reopened when the choice changes or when its pane is not visible,
            // as on the first display. Clicking the open section again does not reload it.
            var reopened = index != section || !panes[index].Visible;
            // The old pane forgets its typed text before the index moves. For example, going from
            // Senha to Computadores clears the password fields, shows pane 2 and, when open, calls
            // Load(true), which loads devices if their state is Empty or Failed.
            if (index != section) panes[section].Forget();
            section = index;
            Place();
            if (reopened && open) Load(true);
            SyncPanes();
        }

        /// <summary>
        /// Moves the selection in response to a button's navigation key. There is no wrap-around:
        /// Up on the first button gives -1 and is dropped, and Home on the first button equals was
        /// and is dropped. Any other key leaves target equal to was.
        /// </summary>
        void Step(SectionButton from, Keys key) {
            var was = Array.IndexOf(navigation, from);
            var target = was;
            switch (key) {
            case Keys.Up: target = was - 1; break;
            case Keys.Down: target = was + 1; break;
            case Keys.Home: target = 0; break;
            case Keys.End: target = navigation.Length - 1; break;
            }
            if (target < 0 || target >= navigation.Length || target == was) return;
            ShowSection(target);
            // Focus follows the selection, so repeated arrow presses keep stepping from the new
            // button.
            navigation[target].Select();
        }

        void Place() {
            for (var i = 0; i < navigation.Length; i++) navigation[i].Active = i == section;
            for (var i = 0; i < panes.Length; i++) panes[i].Visible = i == section;
        }

        /// <summary>
        /// With again false, only a state that was never requested (Empty) starts a load. With
        /// again true, a Failed load is retried too. This method never reloads data that is already
        /// loaded.
        /// </summary>
        void Load(bool again) {
            if (section == DevicesSection && (security.DevicesState == LoadState.Empty || (again && security.DevicesState == LoadState.Failed))) security.LoadDevices();
            if (section == ActivitySection && (security.ActivityState == LoadState.Empty || (again && security.ActivityState == LoadState.Failed))) security.LoadActivity();
        }

        public void Sync(bool shown) {
            open = shown;
            // Reference comparison catches a change of owner even when the new account has equal
            // contents, and clears every pane before security.Follow sees the new account.
            if (!ReferenceEquals(flow.Current, followed)) {
                followed = flow.Current;
                foreach (var pane in panes) pane.Reset();
            }
            security.Follow(flow.Current);
            if (open) {
                Load(false);
                security.CheckGames();
            }
            SyncPanes();
        }

        void SyncPanes() { foreach (var pane in panes) pane.Sync(); }

        /// <summary>
        /// Retries a failed device or activity load for the current section, but only when the tab
        /// is open.
        /// </summary>
        public void Opened() { if (open) Load(true); }

        /// <summary>
        /// Reloads the current section only if it has been requested before (any state but Empty),
        /// including data that is already loaded.
        /// </summary>
        public void ReadAgain() {
            if (section == DevicesSection && security.DevicesState != LoadState.Empty) security.LoadDevices();
            if (section == ActivitySection && security.ActivityState != LoadState.Empty) security.LoadActivity();
        }

        /// <summary>
        /// Hiding the tab clears typed text in every pane, except fields that a pane's Forget
        /// keeps.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (!Visible) ForgetTyped(); }
        public void ForgetTyped() { foreach (var pane in panes) pane.Forget(); }

        protected override void OnBackColorChanged(EventArgs e) {
            base.OnBackColorChanged(e);
            foreach (Control control in Controls) control.BackColor = BackColor;
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            // Buttons stack on an 84 px pitch (74 high plus a 10 px gap), so their tops are at 20,
            // 104, 188 and 272.
            for (var i = 0; i < navigation.Length; i++) navigation[i].Location = new Point(Pad, PaneTop + i * (SectionButton.ButtonSize.Height + NavGap));
            // Width and height are clamped at zero so a tab narrower than 312 px or shorter than
            // 36 px never gets a negative size.
            foreach (var pane in panes) pane.Bounds = new Rectangle(PaneLeft, PaneTop, Math.Max(0, Width - PaneLeft - Pad), Math.Max(0, Height - PaneTop - BottomGap));
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The footnote sits under the last choice.
            var note = PaneTop + SectionCount * (SectionButton.ButtonSize.Height + NavGap) + 14;
            // With four sections, note is 20 + 4 × 84 + 14 = 370, so the shield spans 362 to 378
            // and the text is centred on the same line.
            var icon = new RectangleF(30, note - 8, 16, 16);
            Icons.Draw(g, Icon.Shield, icon, Ui.Faint);
            var font = Ui.Sans(12.5f);
            Ui.Draw(g, "Toda ação pede confirmação.", font, Ui.Faint, new Rectangle(54, note - Ui.Cell(font) / 2, SectionButton.ButtonSize.Width - 26, Ui.Cell(font)), TextFormatFlags.EndEllipsis);
        }
    }

    // One of the choices on the left of the Segurança page: an icon on a filled well, a title and a
    // phrase saying what the page under it is for. The choice that is open sits on the raised fill
    // inside an orange frame.
    internal sealed class SectionButton : Clickable {
        readonly Icon icon;
        readonly string caption;
        readonly string hint;
        bool active;
        /// <summary>
        /// Raised only for Up, Down, Home and End without modifiers; SecurityTab.Step decides where
        /// the selection goes.
        /// </summary>
        public event Action<SectionButton, Keys> Moved = delegate { };
        /// <summary>
        /// Shared with SecurityTab, which uses it for the column layout and the footnote width.
        /// </summary>
        public static readonly Size ButtonSize = new Size(232, 74);

        public SectionButton(Icon icon, string caption, string hint) {
            this.icon = icon;
            this.caption = caption;
            this.hint = hint;
            AccessibleName = caption;
            AccessibleDescription = hint;
            AccessibleRole = AccessibleRole.PageTab;
            Size = ButtonSize;
        }

        /// <summary>
        /// Repaints only when the value actually changes.
        /// </summary>
        public bool Active { get { return active; } set { if (active == value) return; active = value; Invalidate(); } }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // A left click also takes focus, so the navigation keys reach this button afterwards.
            if (e.Button == MouseButtons.Left && CanSelect) Select();
        }

        protected override bool IsInputKey(Keys key) {
            // Marking these keys as input keeps WinForms from using the arrow keys to move focus,
            // so they reach OnKeyDown instead.
            if (key == Keys.Up || key == Keys.Down || key == Keys.Home || key == Keys.End) return true;
            return base.IsInputKey(key);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            // With Shift, Ctrl or Alt held, the key goes to the base handling and Moved is not
            // raised.
            if (e.Modifiers == Keys.None && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Home || e.KeyCode == Keys.End)) {
                Moved(this, e.KeyCode);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var bounds = new Rectangle(0, 0, Width, Height);
            var fill = active ? Ui.Mix(Ui.Accent, Ui.Raised, 0.07f) : Hover ? Ui.NavHover : Ui.Raised;
            Ui.Fill(g, bounds, 12, fill);

            // The 40 px well is centred vertically; at the 74 px height its top is at 17.
            var well = new RectangleF(14, (Height - 40) / 2f, 40, 40);
            Ui.Fill(g, well, 10, active ? Ui.Mix(Ui.Accent, Ui.Raised, 0.16f) : Ui.Track);
            Icons.Draw(g, icon, RectangleF.Inflate(well, -10, -10), active ? Ui.Accent : Hover ? Ui.Text : Ui.Control);

            var left = 68;
            var width = Width - left - 12;
            var title = Ui.Semibold(14.5f);
            var sub = Ui.Sans(12.5f);
            // The title is centred 11 px above the middle and the hint 11 px below it, which at 74
            // px puts their centres at 26 and 48.
            Ui.Draw(g, caption, title, active ? Ui.Text : Ui.Value, new Rectangle(left, Height / 2 - 11 - Ui.Cell(title) / 2, width, Ui.Cell(title)), TextFormatFlags.EndEllipsis);
            Ui.Draw(g, hint, sub, active ? Ui.Body : Ui.Muted, new Rectangle(left, Height / 2 + 11 - Ui.Cell(sub) / 2, width, Ui.Cell(sub)), TextFormatFlags.EndEllipsis);

            if (active) {
                // The active frame is inset by 1 px so the 2 px pen stays inside the control
                // bounds.
                using (var path = Ui.Rounded(new RectangleF(1, 1, Width - 2, Height - 2), 11)) using (var pen = new Pen(Ui.Accent, 2)) g.DrawPath(pen, path);
            } else Ui.Frame(g, bounds, 12, Hover ? Ui.Outline : Ui.Border);

            // The keyboard focus ring sits 4 px inside the outer frame, tinted toward the current
            // fill.
            if (FocusRing) Ui.Frame(g, RectangleF.Inflate(bounds, -4, -4), 9, active ? Ui.Mix(Ui.Accent, fill, 0.7f) : Ui.Mix(Ui.Text, fill, 0.6f));
        }
    }

    // What a page of this group has in common: the orange square and title at the top, the same
    // form column, and somewhere to keep what the user typed. A page decides its own fields.
    internal abstract class SecurityPane : Surface {
        public const int ContentTop = 80;
        public const int FormTop = 76;
        public const int FieldHeight = 38;
        public const int LabelGap = 20;
        public const int FormWidth = 340;
        public const int SideLeft = 372;
        public const int MessageLine = 18;
        public const int MessageRoom = 3;

        protected readonly AccountFlow Flow;
        protected readonly SecurityFlow Security;
        /// <summary>
        /// Entries keyed by name. Forget skips the "email" key, and Mark matches keys against
        /// Outcome.Field.
        /// </summary>
        readonly Dictionary<string, IEntry> fields = new Dictionary<string, IEntry>();
        readonly Dictionary<Control, string> labels = new Dictionary<Control, string>();
        readonly Icon icon;
        readonly string title;
        /// <summary>
        /// Serial of the last Outcome already applied to the fields. Starting at -1 lets the first
        /// Mark apply whatever outcome is current.
        /// </summary>
        int seenError = -1;
        public event Action<Question> Ask = delegate { };

        protected SecurityPane(AccountFlow flow, SecurityFlow security, Icon icon, string title) {
            Flow = flow;
            Security = security;
            this.icon = icon;
            this.title = title;
        }

        protected abstract string Lead { get; }
        /// <summary>
        /// The outcome this pane reports: its Serial, Field, Text and IsError drive field marking
        /// and the message under the form.
        /// </summary>
        protected abstract Outcome Block { get; }
        public abstract void Sync();
        protected abstract Rectangle MessageArea { get; }

        protected void Raise(Question question) { Ask(question); }
        public Dictionary<string, IEntry> Fields { get { return fields; } }

        protected TextField Field(string key, string label, bool password, int maximum, Icon glyph, int width) {
            var field = new TextField { Password = password, MaxLength = maximum, AccessibleName = label, Glyph = glyph, Size = new Size(width, FieldHeight) };
            Entry(key, field);
            labels[field] = label;
            return field;
        }

        protected void PaintLabels(Graphics g) {
            var font = Ui.Sans(12.5f);
            // Each label is drawn 20 px above its field, and only while that field is visible.
            foreach (var pair in labels) if (pair.Key.Visible) Ui.DrawLine(g, pair.Value, font, Ui.Muted, pair.Key.Left, pair.Key.Top - LabelGap, 16);
        }

        /// <summary>
        /// Registering a key again replaces the dictionary entry, but the control is added to
        /// Controls again as well.
        /// </summary>
        protected void Entry(string key, IEntry entry) {
            fields[key] = entry;
            Controls.Add((Control)entry);
            ((Control)entry).TextChanged += delegate {
                // Typing anything into a registered field asks SecurityFlow to dismiss this pane's
                // outcome, so an old error does not stay up over new input. Clearing a field to
                // empty does not dismiss it.
                if (entry.Text.Length > 0) Security.Dismiss(Block);
            };
        }

        public virtual void Forget() {
            // The "email" entry keeps its text and its invalid mark; every other field is emptied
            // and unmarked.
            foreach (var pair in fields) if (pair.Key != "email") { pair.Value.Clear(); pair.Value.Invalid = false; }
        }

        // A change of owner empties the typed text in the other panes as well, or the new owner
        // would still have been sitting in the middle of another account's change.
        public virtual void Reset() {
            foreach (var field in fields.Values) { field.Clear(); field.Invalid = false; }
            // Recording the current Serial as seen keeps Mark from flagging fields again for an
            // outcome that came before the reset.
            seenError = Block.Serial;
        }

        protected void Mark() {
            var block = Block;
            // Each outcome is applied only once, so a field the user has already left keeps
            // whatever the user did to it across timer syncs.
            if (block.Serial == seenError) return;
            seenError = block.Serial;
            IEntry first = null;
            foreach (var pair in fields) {
                // An outcome with an empty Field clears every invalid mark. Since keys are unique,
                // at most one field is flagged.
                var broken = block.Field.Length > 0 && pair.Key == block.Field;
                pair.Value.Invalid = broken;
                if (broken) first = pair.Value;
            }
            // Focus jumps to the flagged field only if it is visible, because selecting a hidden
            // control would not help the user.
            if (first != null && ((Control)first).Visible) ((Control)first).Select();
        }

        // Controls listed in Raised keep their own fill; everything else follows the page.
        protected override void OnBackColorChanged(EventArgs e) {
            base.OnBackColorChanged(e);
            foreach (Control control in Controls) if (!Raised.Contains(control)) control.BackColor = BackColor;
        }

        /// <summary>
        /// Empty by default, so every child follows the page's back colour unless a pane lists its
        /// own.
        /// </summary>
        protected virtual IEnumerable<Control> Raised { get { return new Control[0]; } }

        /// <summary>
        /// Draws the 44 px icon square at y = 4, the title and Lead beside it at x = 60, and a
        /// one-pixel divider at y = 60.
        /// </summary>
        protected void PaintHead(Graphics g) {
            var square = new RectangleF(0, 4, 44, 44);
            Ui.Fill(g, square, 11, Ui.Mix(Ui.Accent, Ui.Raised, 0.12f));
            Icons.Draw(g, icon, RectangleF.Inflate(square, -11, -11), Ui.Accent);
            var heading = Ui.Display(20);
            var lead = Ui.Sans(13.5f);
            Ui.Draw(g, title, heading, Ui.Text, new Rectangle(60, 15 - Ui.Cell(heading) / 2, Width - 60 - HeadRight, Ui.Cell(heading)), TextFormatFlags.EndEllipsis);
            Ui.Draw(g, Lead, lead, Ui.Body, new Rectangle(60, 39 - Ui.Cell(lead) / 2, Width - 60 - HeadRight, Ui.Cell(lead)), TextFormatFlags.EndEllipsis);
            using (var brush = new SolidBrush(Ui.Line)) g.FillRectangle(brush, 0, 60, Width, 1);
        }

        /// <summary>
        /// Width reserved at the right of the header for a pane's own controls; the title and Lead
        /// are cut short before it.
        /// </summary>
        protected virtual int HeadRight { get { return 0; } }

        // What is written under a field, wrapped. Whatever does not fit in the area ends on an
        // ellipsis instead of pushing the rest of the page off.
        static Font MessageFont { get { return Ui.Sans(13); } }

        static List<string> MessageLines(Outcome block, Rectangle area, out int x) {
            // A success message is indented 22 px so its check icon fits at the left of the area.
            x = block.IsError ? area.X : area.X + 22;
            var text = block.Text;
            if (text.Length == 0 || area.IsEmpty) return new List<string>();
            var lines = Ui.Lines(text, MessageFont, area.Right - x);
            // Rows come from the area height at 18 px per line, with at least one. For example, a
            // 54 px area holds 3 rows; if the text wraps to 5 lines, the first 2 are kept and the
            // last 3 are joined into the third row, which EndEllipsis then cuts short.
            var rows = Math.Max(1, area.Height / MessageLine);
            if (lines.Count <= rows) return lines;
            var shown = lines.Take(rows - 1).ToList();
            shown.Add(string.Join(" ", lines.Skip(rows - 1).ToArray()));
            return shown;
        }

        protected static void PaintMessage(Graphics g, Rectangle area, Outcome block) {
            int x;
            var lines = MessageLines(block, area, out x);
            // Empty text or an empty area draws nothing, including no check icon.
            if (lines.Count == 0) return;
            var font = MessageFont;
            var color = block.IsError ? Ui.Red : Ui.Green;
            if (!block.IsError) Icons.Draw(g, Icon.Check, new RectangleF(area.X, area.Y + 1, 16, 16), Ui.Green);
            for (var i = 0; i < lines.Count; i++) Ui.Draw(g, lines[i], font, color, new Rectangle(x, area.Y + i * MessageLine, area.Right - x, Ui.Cell(font)), TextFormatFlags.EndEllipsis);
        }

        // A card beside the form: a kicker, a line per consequence with its icon, and an optional note.
        protected static void PaintSide(Graphics g, Rectangle card, string kicker, Icon[] icons, Color[] tones, string[] lines, string note) {
            // icons, tones and lines are parallel arrays indexed up to lines.Length, so icons and
            // tones need at least as many entries as lines. Rows start 54 px below the card top
            // and are 32 px apart.
            Ui.Fill(g, card, 12, Ui.Raised);
            Ui.Frame(g, card, 12, Ui.Border);
            var sub = Ui.Mono(10.5f);
            var row = Ui.Sans(13.5f);
            Ui.Tracked(g, kicker, sub, Ui.Muted, card.X + LabelGap, card.Y + 22 - Ui.Cell(sub) / 2, 1);
            var top = card.Y + 54;
            for (var i = 0; i < lines.Length; i++, top += MessageLine + 14) {
                Icons.Draw(g, icons[i], new RectangleF(card.X + LabelGap, top - 8, 16, 16), tones[i]);
                Ui.Draw(g, lines[i], row, Ui.Body, new Rectangle(card.X + 46, top - Ui.Cell(row) / 2, card.Width - 46 - 16, Ui.Cell(row)), TextFormatFlags.EndEllipsis);
            }
            // An empty note ends the card after the rows. A longer note is wrapped to the card
            // width minus 40 and shows at most two lines.
            if (note.Length == 0) return;
            var footnote = Ui.Sans(12.5f);
            var wrapped = Ui.Lines(note, footnote, card.Width - 40);
            Ui.DrawLines(g, wrapped.Take(2).ToList(), footnote, Ui.Faint, card.X + LabelGap, top - 8, MessageLine);
        }
    }

    // Changing the password from the launcher. A wrong current password is written under this
    // page's own "Trocar senha" button.
    internal sealed class PasswordPane : SecurityPane {
        readonly TextField current;
        readonly TextField next;
        readonly TextField repeat;
        readonly StrengthMeter meter = new StrengthMeter();
        readonly AccentButton change = new AccentButton("Trocar senha");

        public PasswordPane(AccountFlow flow, SecurityFlow security) : base(flow, security, Icon.Lock, "Trocar senha") {
            current = Field("current", "Senha atual", true, 64, Icon.Lock, FormWidth);
            next = Field("password", "Nova senha", true, 64, Icon.Lock, FormWidth);
            repeat = Field("password2", "Repita a nova senha", true, 64, Icon.Lock, FormWidth);
            // The meter watches the new-password field only; the repeat field is not measured.
            meter.Watch(next);
            meter.Width = FormWidth;
            change.Size = new Size(FormWidth, 44);
            Controls.Add(meter);
            Controls.Add(change);

            // Top to bottom: the current field at y = 96, then the new field, the meter, the
            // repeat field, a 54 px message gap and the button. Each field top adds LabelGap to
            // leave room for its label.
            current.Location = new Point(0, FormTop + LabelGap);
            next.Location = new Point(0, current.Bottom + 10 + LabelGap);
            meter.Location = new Point(0, next.Bottom + 6);
            repeat.Location = new Point(0, meter.Bottom + 6 + LabelGap);
            // MessageRoom × MessageLine = 54 px are kept free for the message, matching the
            // MessageArea that starts 8 px below the repeat field.
            change.Location = new Point(0, repeat.Bottom + 8 + MessageRoom * MessageLine + 6);

            // Submitting from any of the three fields does the same as pressing the button.
            foreach (var field in new[] { current, next, repeat }) field.Submit += delegate { Submit(); };
            change.Click += delegate { Submit(); };
            var order = 0;
            // The meter is left out of this ordering, so tabbing goes from the fields straight to
            // the button.
            foreach (Control control in new Control[] { current, next, repeat, change }) control.TabIndex = order++;
        }

        protected override string Lead { get { return "Use uma senha forte, que você não usa em outro lugar."; } }
        protected override Outcome Block { get { return Security.Password; } }

        /// <summary>
        /// Submission needs the password outcome to be Ready and no security action running at that
        /// moment.
        /// </summary>
        bool Ready { get { return Security.Password.Ready && !Security.Acting; } }

        public override void Sync() {
            change.Enabled = Ready;
            Mark();
            Invalidate();
        }

        void Submit() {
            // Nothing is asked unless SecurityFlow accepts the three typed values.
            if (!Ready || !Security.CheckPassword(current.Text, next.Text, repeat.Text)) return;
            // Captured so the accept callback can tell whether the signed-in account changed while
            // the question was open.
            var owner = Flow.Current;
            // CheckGames runs before the Detail text is built, which reads MayBePlaying to decide
            // whether to add the in-game warning.
            Security.CheckGames();
            Raise(new Question { Icon = Icon.Lock, Title = "Trocar a senha da conta?", Caption = "Trocar senha", Detail = "Este computador continua conectado. Os outros computadores saem da conta e você recebe um aviso por e-mail." + (Security.MayBePlaying ? " Quem estiver jogando com esta conta vai sair do jogo." : ""), Accepted = delegate {
                // The prompt can sit open for a while, so the owner, readiness and typed values
                // are all checked again; any mismatch drops the change without a message.
                if (!ReferenceEquals(Flow.Current, owner) || !Ready || !Security.CheckPassword(current.Text, next.Text, repeat.Text)) return;
                var oldPassword = current.Text;
                var newPassword = next.Text;
                // The values are copied before the fields are cleared, so the passwords are handed
                // to ChangePassword and do not stay on screen.
                current.Clear();
                next.Clear();
                repeat.Clear();
                Security.ChangePassword(oldPassword, newPassword);
            } });
        }

        /// <summary>
        /// The same rectangle the constructor leaves free between the repeat field and the button:
        /// 340 × 54 px.
        /// </summary>
        protected override Rectangle MessageArea { get { return new Rectangle(0, repeat.Bottom + 8, FormWidth, MessageRoom * MessageLine); } }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            PaintHead(g);
            PaintLabels(g);
            PaintMessage(g, MessageArea, Security.Password);
            var card = new Rectangle(SideLeft, FormTop, Width - SideLeft, 196);
            var playing = Security.MayBePlaying;
            // Only the third row's icon and colour change with MayBePlaying; its text stays the
            // same either way, and the card has no note.
            PaintSide(g, card, "O QUE ACONTECE", new[] { Icon.Check, Icon.Logout, playing ? Icon.Alert : Icon.Battery, Icon.Mail },
                new[] { Ui.Green, Ui.Control, playing ? Ui.Warning : Ui.Control, Ui.Control },
                new[] { "Este computador continua conectado.", "Os outros computadores saem da conta.", "Personagens online saem do jogo.", "Você recebe um aviso no seu e-mail." }, "");
        }
    }
}
