/*
 * Hosts a set of account screens in one panel and keeps the visible screen in step with a shared
 * AccountFlow. ScreenView is the base for each screen: Sync calls the subclass's Prepare, stacks
 * registered rows under a title and wrapped subtitle, marks the entry named by a new flow error,
 * and repaints. AccountPanel owns the views and handles flow.Changed on the UI thread. It swaps
 * views when the flow's screen changes, reopens the current one when OpenSerial advances, and
 * re-syncs on a half-second timer while the flow has a clock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DaldaRia {
    /// <summary>
    /// Base for one account screen; entries created through MakeField or MakeCode are cleared by
    /// Open and drive focus, and rows added through AddRow or AddMessage are laid out top to bottom
    /// by Rows.
    /// </summary>
    internal abstract class ScreenView : Surface {
        /// <summary>
        /// Column is the width given to each text field; Wide is the default wrap width for the
        /// subtitle and message.
        /// </summary>
        protected const int Column = 420, Wide = 560;

        protected readonly AccountFlow Flow;
        public event Action<string> Activated = delegate { };
        protected void Activate(string character) { Activated(character); }
        protected readonly Dictionary<string, IEntry> Fields = new Dictionary<string, IEntry>();
        protected readonly Dictionary<string, CheckBoxField> Checks = new Dictionary<string, CheckBoxField>();
        protected string Title = "", Subtitle = "";

        /// <summary>
        /// Entries in creation order; Open, ForgetSecrets and FocusFirst cast every item to IEntry,
        /// so only entries made by MakeField or MakeCode belong here.
        /// </summary>
        private readonly List<Control> order = new List<Control>();
        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Controls switched off through Toggle; layout, focus, Inspect and Marked skip them.
        /// </summary>
        private readonly HashSet<Control> hidden = new HashSet<Control>();
        private List<string> subtitleLines = new List<string>();
        /// <summary>
        /// Last Flow.ErrorSerial handled by Sync, so each new error marks fields only once.
        /// </summary>
        private int seenError;
        /// <summary>
        /// Vertical offset from Offset, added to every drawn and placed element.
        /// </summary>
        private int shift;

        protected ScreenView(AccountFlow flow) { Flow = flow; Visible = false; }

        protected virtual int HeadTop { get { return 0; } }
        protected virtual Font TitleFont { get { return Ui.Display(24); } }
        protected virtual int TitleLine { get { return 32; } }
        protected virtual Font TextFont { get { return Ui.Sans(14); } }
        protected virtual int TextLine { get { return 20; } }
        protected virtual int TextWidth { get { return Wide; } }
        protected virtual bool Centered { get { return false; } }
        /// <summary>
        /// Receives the bottom of the content laid out with no shift and returns the shift to
        /// apply.
        /// </summary>
        protected virtual int Offset(int bottom) { return 0; }
        protected int Shift { get { return shift; } }

        protected TextField MakeField(string key, string label, bool password, int maximum) {
            TextField field = new TextField { Password = password, MaxLength = maximum, AccessibleName = label, Size = new Size(Column, 38) };
            field.Submit += delegate { Submit(); };
            // A repeated key replaces the dictionary entry, but the list keeps both controls.
            Fields[key] = field; order.Add(field);
            return field;
        }
        protected CodeBoxes MakeCode(string key, int length) {
            CodeBoxes boxes = new CodeBoxes(length);
            boxes.Submit += delegate { Submit(); };
            Fields[key] = boxes; order.Add(boxes);
            return boxes;
        }
        protected void AddRow(string label, int gap, params Control[] items) { AddRow(label, gap, Align.Left, items); }
        protected void AddRow(string label, int gap, Align align, params Control[] items) {
            rows.Add(new Row { Label = label, Items = items, Gap = gap, Align = align });
            foreach (Control item in items) Controls.Add(item);
        }
        protected void AddMessage(int height, int gap) {
            // Reserves space for the flow message, which OnPaint draws; the row holds no controls.
            rows.Add(new Row { Error = true, Items = new Control[0], Height = height, Gap = gap });
        }
        protected void MessageHeight(int height) {
            foreach (Row row in rows) if (row.Error) row.Height = height;
        }
        protected void Toggle(Control control, bool visible) {
            control.Visible = visible;
            if (visible) hidden.Remove(control); else hidden.Add(control);
        }

        protected virtual void Entered() {}
        protected virtual void Synced() {}
        protected virtual void Failed() {}
        protected abstract void Prepare();
        protected abstract void Submit();

        /// <summary>
        /// Translates a field name reported by the flow into the key used in Fields or Checks.
        /// </summary>
        protected virtual string Map(string field) {
            switch (field) { case "new_password": return "password"; case "accept_rules": return "rules"; default: return field; }
        }

        public virtual void Fill(string key, string value) {
            if (key == "repeat") key = "password2";
            IEntry field;
            if (Fields.TryGetValue(key, out field)) { field.Text = value; return; }
            CheckBoxField check;
            // Any value other than "true" unchecks the box.
            if (Checks.TryGetValue(key, out check)) check.Checked = value == "true";
        }

        private void Arrange() {
            // The subtitle is balanced across lines when centered and simply wrapped otherwise.
            subtitleLines = Subtitle.Length == 0 ? new List<string>() : Centered ? Ui.Balanced(Subtitle, TextFont, TextWidth) : Ui.Lines(Subtitle, TextFont, TextWidth);
            // Rows adds shift to its start, so it is zeroed first to measure the unshifted bottom;
            // the second pass then places controls with the chosen shift.
            shift = 0;
            shift = Offset(Rows(false));
            Rows(true);
        }

        private int Rows(bool place) {
            // With the defaults and a two-line subtitle, rows start at 0 + 32 + 4 + (2 * 20 + 14)
            // = 90; with no subtitle they start at 46.
            int top = shift + HeadTop + TitleLine + 4 + (subtitleLines.Count > 0 ? subtitleLines.Count * TextLine + 14 : 10);
            foreach (Row row in rows) {
                List<Control> items = row.Items.Where(item => !hidden.Contains(item)).ToList();
                // A row whose items are all hidden keeps its Top but takes no height.
                row.Shown = row.Error || items.Count > 0;
                row.Top = top;
                if (!row.Shown) continue;
                // A labelled row leaves 20 pixels above its items for the label drawn in OnPaint.
                int gap = string.IsNullOrEmpty(row.Label) ? 0 : 20;
                int height = row.Error ? row.Height : items.Max(item => item.Height);
                int left = 0;
                // Items are centered as a group with 12-pixel gaps; for example, widths 200 and
                // 100 in a 560-wide view start at (560 - 300 - 12) / 2 = 124. A Spread row with
                // one item is centered too.
                if (row.Align == Align.Center || (row.Align == Align.Spread && items.Count == 1))
                    left = (Width - items.Sum(item => item.Width) - 12 * (items.Count - 1)) / 2;
                // The measuring pass skips placement but still advances top by the row height.
                for (int i = 0; i < items.Count && place; i++) {
                    Control item = items[i];
                    // In a Spread row the last item is pushed against the right edge while the
                    // others run from the left.
                    if (row.Align == Align.Spread && i > 0 && i == items.Count - 1) left = Width - item.Width;
                    // Shorter items are centered vertically within the tallest item's height.
                    item.Location = new Point(left, top + gap + (height - item.Height) / 2);
                    left += item.Width + 12;
                }
                top += gap + height + row.Gap;
            }
            return top;
        }

        protected Rectangle MessageArea {
            // Uses the first error row and its Top from the most recent layout.
            get { Row row = rows.FirstOrDefault(item => item.Error); return row == null ? Rectangle.Empty : new Rectangle(0, row.Top, Width, row.Height); }
        }

        public void Sync() {
            Prepare();
            Arrange();
            // Marks are set only when the flow reports a new error; an empty mapped name clears
            // every mark.
            if (Flow.ErrorSerial != seenError) {
                seenError = Flow.ErrorSerial;
                string invalid = Map(Flow.ErrorField);
                foreach (KeyValuePair<string, IEntry> pair in Fields) pair.Value.Invalid = invalid.Length > 0 && pair.Key == invalid;
                foreach (KeyValuePair<string, CheckBoxField> pair in Checks) pair.Value.Invalid = invalid.Length > 0 && pair.Key == invalid;
                IEntry target;
                // Focus moves only to a visible entry in Fields, never to a check box.
                if (invalid.Length > 0 && Fields.TryGetValue(invalid, out target) && !hidden.Contains((Control)target)) ((Control)target).Select();
                Failed();
            }
            Synced(); Invalidate();
        }

        public void Open() {
            foreach (Control control in order) {
                IEntry field = (IEntry)control; field.Clear(); field.Invalid = false;
            }
            foreach (CheckBoxField check in Checks.Values) { check.Checked = false; check.Invalid = false; }
            // An error raised before the screen opens does not mark its fields.
            seenError = Flow.ErrorSerial;
            Entered();
            Sync();
            FocusFirst();
        }

        public void ForgetSecrets() {
            // Keeps ordinary text but empties secret fields and every code box.
            foreach (Control control in order) { IEntry field = (IEntry)control; if (field.Secret || control is CodeBoxes) { field.Clear(); field.Invalid = false; } }
        }

        public virtual void FocusFirst() {
            // Prefers the first visible empty entry, else the first visible one.
            Control target = order.FirstOrDefault(field => !hidden.Contains(field) && ((IEntry)field).Text.Length == 0) ?? order.FirstOrDefault(field => !hidden.Contains(field));
            if (target != null) target.Select();
        }

        public bool HasFields { get { return order.Any(field => !hidden.Contains(field)); } }
        public virtual bool TakesFocus { get { return HasFields; } }

        public Dictionary<string, object> Inspect() {
            Form form = FindForm();
            Control active = form == null ? null : form.ActiveControl;
            Dictionary<string, object> fields = new Dictionary<string, object>();
            string focus = "";
            foreach (KeyValuePair<string, IEntry> pair in Fields) {
                if (hidden.Contains((Control)pair.Value)) continue;
                // Secret entries report only their length, never their text.
                fields[pair.Key] = pair.Value.Secret ? (object)pair.Value.Text.Length : pair.Value.Text;
                // Focus stays empty when no visible entry is the form's active control.
                if ((object)pair.Value == active) focus = pair.Key;
            }
            return new Dictionary<string, object> { { "fields", fields }, { "focus", focus } };
        }
        public List<string> Marked() {
            // Visible invalid entries come first, then visible invalid check boxes.
            return Fields.Where(pair => pair.Value.Invalid && !hidden.Contains((Control)pair.Value)).Select(pair => pair.Key)
                .Concat(Checks.Where(pair => pair.Value.Invalid && !hidden.Contains(pair.Value)).Select(pair => pair.Key)).ToList();
        }
        public void Press() { Submit(); }

        protected virtual string MessageText(out Color ink) {
            bool fail = Flow.ErrorCode.Length > 0;
            // The error takes priority over info, info over notice, and the verifying text shows
            // only when the others are empty.
            ink = fail ? Ui.Red : (Flow.Info.Length > 0 ? Ui.Green : (Flow.Notice.Length > 0 ? Ui.Soft : Ui.Muted));
            return fail ? Flow.ErrorText : (Flow.Info.Length > 0 ? Flow.Info : (Flow.Notice.Length > 0 ? Flow.Notice : (Flow.Verifying ? "Verificando suas contas..." : "")));
        }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Arrange(); }
        protected virtual void PaintBackdrop(Graphics g) {}

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            PaintBackdrop(g);
            Font titleFont = TitleFont, textFont = TextFont;
            Ui.DrawLine(g, Title, titleFont, Ui.Text, Centered ? (Width - Ui.Measure(Title, titleFont)) / 2 : 0, shift + HeadTop, TitleLine);
            int top = shift + HeadTop + TitleLine + 4;
            for (int i = 0; i < subtitleLines.Count; i++)
                Ui.DrawLine(g, subtitleLines[i], textFont, Ui.Body, Centered ? (Width - Ui.Measure(subtitleLines[i], textFont)) / 2 : 0, top + i * TextLine, TextLine);
            foreach (Row row in rows) {
                if (!row.Shown) continue;
                if (!string.IsNullOrEmpty(row.Label)) Ui.DrawLine(g, row.Label, Ui.Sans(12.5f), Ui.Soft, 0, row.Top, 16);
                if (!row.Error) continue;
                // The message is laid out at TextWidth, not the full view width.
                PaintMessage(g, new Rectangle(0, row.Top, TextWidth, row.Height));
            }
        }

        protected virtual void PaintMessage(Graphics g, Rectangle area) {
            Color ink; string message = MessageText(out ink);
            if (message.Length == 0) return;
            Font font = Ui.Sans(13);
            List<string> lines = Ui.Lines(message, font, area.Width);
            // At most two lines are drawn: the second joins all remaining wrapped lines and ends
            // in an ellipsis, so four wrapped lines show line one and then lines two to four on
            // one line.
            for (int i = 0; i < lines.Count && i < 2; i++) {
                string text = i == 1 ? string.Join(" ", lines.Skip(1).ToArray()) : lines[i];
                Ui.Draw(g, text, font, ink, new Rectangle(area.X, area.Y + i * 18, area.Width, Ui.Cell(font)), TextFormatFlags.EndEllipsis);
            }
        }

        private sealed class Row {
            public string Label; public Control[] Items; public bool Error, Shown;
            public int Gap, Top, Height; public Align Align;
        }
    }

    /// <summary>
    /// Shows one ScreenView at a time, following flow.Screen and forwarding fills, presses and
    /// inspection to the current view.
    /// </summary>
    internal sealed class AccountPanel : Surface {
        private readonly AccountFlow flow;
        private readonly Dictionary<AccountScreen, ScreenView> views;
        /// <summary>
        /// Drives periodic re-syncs while the flow shows a countdown.
        /// </summary>
        private readonly Timer tick = new Timer { Interval = 500 };
        private ScreenView current;
        private AccountScreen shown;
        private bool active, clockShown;
        private int seenOpen;
        /// <summary>
        /// Wraps each screen switch; the default runs the change at once.
        /// </summary>
        public Action<Action> Swap = delegate(Action change) { change(); };
        public event Action<string, string> Activated = delegate { };

        public AccountPanel(AccountFlow flow, Dictionary<AccountScreen, ScreenView> views) {
            this.flow = flow; this.views = views;
            // Several screens can share one view, so each view is added and subscribed once.
            foreach (ScreenView view in views.Values.Distinct()) {
                Controls.Add(view);
                view.Activated += name => { if (flow.Current != null) Activated(flow.Current.Name, name); };
            }
            flow.Changed += OnChanged;
            tick.Tick += delegate {
                if (!Visible || !active) return;
                // Keeps syncing while the clock runs, plus one more time after it stops so the
                // view drops the clock.
                if (flow.HasClock || clockShown) current.Sync();
                clockShown = flow.HasClock;
            };
            tick.Start();
            Disposed += delegate { flow.Changed -= OnChanged; tick.Dispose(); };
            // If the flow's screen is not hosted, the first view is shown but the panel stays
            // inactive until a hosted screen arrives.
            active = Hosts(flow.Screen);
            shown = active ? flow.Screen : views.Keys.First();
            // The Open below counts for the OpenSerial the flow already has.
            seenOpen = flow.OpenSerial;
            current = views[shown];
            current.Visible = true;
            Place();
            current.Open();
        }

        public bool Hosts(AccountScreen screen) { return views.ContainsKey(screen); }
        public ScreenView Current { get { return current; } }

        private void OnChanged() {
            if (IsDisposed) return;
            // Changes may come from other threads; the handler re-runs on the UI thread and checks
            // disposal again.
            if (InvokeRequired) { BeginInvoke((Action)delegate { if (!IsDisposed) OnChanged(); }); return; }
            // Leaving for an unhosted screen only marks the panel inactive; returning switches to
            // and reopens the view.
            if (!Hosts(flow.Screen)) { active = false; return; }
            if (flow.Screen != shown || !active) {
                AccountScreen target = flow.Screen;
                // State is updated before Swap, so a change arriving while Swap runs is compared
                // with the new target.
                shown = target; seenOpen = flow.OpenSerial; active = true;
                Swap(delegate { Show(target); });
            } else if (flow.OpenSerial != seenOpen) {
                seenOpen = flow.OpenSerial; current.Open();
            }
            Place();
            current.Sync();
            clockShown = flow.HasClock;
        }

        private void Show(AccountScreen target) {
            current.Visible = false;
            current = views[target];
            // Bounds are set before showing, so the size change arranges the view before it
            // becomes visible and opens.
            Place();
            current.Visible = true;
            current.Open();
        }

        private void Place() { current.Bounds = new Rectangle(0, 0, Width, Height); }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (current != null) Place(); }
        public void FocusFirst() { current.FocusFirst(); }
        public void ForgetSecrets() { foreach (ScreenView view in views.Values.Distinct()) view.ForgetSecrets(); }
        public bool TakesFocus { get { return current.TakesFocus; } }
        public void Fill(string key, string value) { current.Fill(key, value); }
        public Dictionary<string, object> Inspect() { return current.Inspect(); }
        public void Press() { current.Press(); }
    }
}
