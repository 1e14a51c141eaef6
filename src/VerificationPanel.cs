using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace DaldaRia
{
    // The verification view: a card with the verification steps and their
    // live states.
    sealed class VerificationPanel : Surface
    {
        const int Head = 64;   // The header strip's height.
        const int Pad = 28;    // Horizontal padding.
        const int First = 82;  // The first step row's top.
        const int Row = 36;    // The step rows' pitch.

        readonly string[] names;
        readonly StepState[] states;
        readonly Ticker spinner;
        readonly System.Windows.Forms.Timer clock;
        readonly ToolTip tip;

        string meta;
        string version = "desconhecida";
        string updatedFull = "";
        string problem = "";
        string problemDetail = "";
        float fraction;             // The running step's progress while it has one.
        DateTime? updated;
        Rectangle updatedArea;

        public readonly TextButton Again = new TextButton("Verificar novamente") { BackColor = Ui.Background };

        public VerificationPanel(string[] names)
        {
            this.names = names;
            states = new StepState[names.Length];
            // Only the first Active step's box is repainted on each tick, so the rest of the card
            // is not redrawn for the spinner.
            spinner = new Ticker(this, delegate ()
            {
                int i = Array.IndexOf(states, StepState.Active);
                if (i >= 0) Invalidate(StepBox(i));
            });

            // The relative wording goes stale on its own, so refresh it every
            // half minute rather than worrying about freshness.
            clock = new System.Windows.Forms.Timer { Interval = 30000 };
            // With no date set, the footer shows "sem data", which never changes, so there is
            // nothing to refresh.
            clock.Tick += delegate { if (updated.HasValue) Invalidate(); };
            clock.Start();

            tip = new ToolTip();
            // The timer and tooltip belong to this panel alone and are disposed with it.
            Disposed += delegate { clock.Dispose(); tip.Dispose(); };
            Controls.Add(Again);
        }

        // While the retry runs, the button shows its own spinner.
        public bool Busy
        {
            set
            {
                Again.Enabled = !value;
                Again.Spinning = value;
                // Starting a retry clears the previous failure panel.
                if (value) SetProblem("", "");
            }
        }

        public void SetProblem(string headline, string detail)
        {
            problem = headline ?? "";
            problemDetail = detail ?? "";
            Invalidate();
        }

        // --- Driven by the launcher's controller ---

        // Everything before the index is done, the index is working, the rest
        // waits.
        public void SetPhase(int index)
        {
            // An index of states.Length or more marks every step done with none active. A negative
            // index leaves every step pending.
            for (int i = 0; i < states.Length; i++)
                states[i] = i < index ? StepState.Done : i == index ? StepState.Active : StepState.Pending;
            // The previous step's meta text and fill must not carry over into the new active step.
            meta = null;
            fraction = 0.0f;
            Changed();
        }

        // The running step's meta line and fill, the moment a total is known.
        public void SetProgress(string meta, float fraction)
        {
            this.meta = meta;
            // Out-of-range fractions are clamped, so the line never overshoots or runs backwards.
            this.fraction = Math.Max(0.0f, Math.Min(1.0f, fraction));
            Changed();
        }

        // Every step closed in one update.
        public void Complete()
        {
            for (int i = 0; i < states.Length; i++) states[i] = StepState.Done;
            meta = null;
            Changed();
        }

        public void Fail(int index)
        {
            // Out-of-range indexes are ignored. Other steps keep their states, so a step that is
            // still Active keeps spinning.
            if (index >= 0 && index < states.Length) states[index] = StepState.Failed;
            Changed();
        }

        public void SetVersion(string version, DateTime? updated)
        {
            this.version = version;
            this.updated = updated;
            Invalidate();
        }

        // --- Drawing ---

        void Changed()
        {
            // The spinner runs only while some step is Active.
            spinner.Running = Array.IndexOf(states, StepState.Active) >= 0;
            Invalidate();
        }

        // Every glyph shares one box so the step names line up.
        Rectangle StepBox(int index)
        {
            // The box spans row + 8 to row + 28, so its centre, row + 18, matches the name's
            // vertical middle.
            return new Rectangle(Pad, First + index * Row + 8, 20, 20);
        }

        // The card's right border, which the progress fill stops at.
        int End { get { return Width - Pad; } }

        // How far the line has come: the whole steps before the active one, that
        // step's part done when it has a measured total.
        float Fill
        {
            get
            {
                // Only the unbroken run of Done steps from the start counts. An empty state array
                // counts as complete.
                int done = 0;
                while (done < states.Length && states[done] == StepState.Done) done++;
                if (done == states.Length) return 1.0f;
                // The last step's share is never partial, because the line ends at that step's
                // dot. For example, with 5 steps, 2 done and the third at 0.5, the fill is (2 +
                // 0.5) / 4 = 0.625.
                float partial = states[done] == StepState.Active && done < states.Length - 1 ? fraction : 0.0f;
                return Math.Min(1.0f, (done + partial) / (states.Length - 1));
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The retry button is right-aligned 24 px in from the edge and centred vertically in
            // the header strip.
            Again.Location = new Point(Width - 24 - Again.Width, (Head - Again.Height) / 2);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // updatedArea comes from the last paint, so the tooltip follows whatever was drawn
            // most recently.
            string text = updated.HasValue && updatedArea.Contains(e.Location) ? updatedFull : "";
            if (tip.GetToolTip(this) != text) tip.SetToolTip(this, text);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Shell.PaintHeader(g, Icon.Shield, "Verificação", "", Width);

            // The body's bottom rule.
            int line = First + names.Length * Row + 8;
            using (var track = new SolidBrush(Ui.Line)) g.FillRectangle(track, Pad, line, End - Pad, 1);

            // The step line; its fill stops where the active step's share does.
            int span = (names.Length - 1) * Row;
            // x = 37 centres the 2 px line on the glyph column (Pad + 10 = 38). y = 100 is the
            // first box's centre (First + 18), and span reaches the last box's centre.
            using (var brush = new SolidBrush(Ui.Border)) g.FillRectangle(brush, 37, 100, 2, span);
            using (var brush = new SolidBrush(Ui.Accent)) g.FillRectangle(brush, 37, 100, 2,
                (int)Math.Round(span * Fill));

            Font name = Ui.Sans(14.0f);
            Font mono = Ui.Mono(11.5f);
            for (int i = 0; i < names.Length; i++)
            {
                int row = First + i * Row;
                int centre = row + 18;
                PaintIcon(g, StepBox(i), states[i]);
                Ui.Middle(g, names[i], name,
                    states[i] == StepState.Done ? Ui.Done : states[i] == StepState.Pending ? Ui.Pending : Ui.Text, Head, centre);

                string status = "aguardando";
                Color tone = Ui.Meta;
                switch (states[i])
                {
                    case StepState.Done: status = "concluído"; break;
                    // The active step shows its meta line once SetProgress has supplied one.
                    case StepState.Active: status = this.meta ?? "em andamento"; tone = Ui.Accent; break;
                    case StepState.Failed: status = "erro"; tone = Ui.Red; break;
                }
                // The state word is right-aligned to the card's right border.
                Ui.Middle(g, status, mono, tone, End - Ui.Measure(status, mono), centre);
            }

            // The footer's two facts.
            int middle = line + 1 + 10 + 9;
            int x = Pair(g, "Versão atual:", version, Pad, middle) + Pad;
            // Relative also fills updatedFull, the exact time shown in the hover tooltip.
            string value = updated.HasValue ? Relative(updated.Value.ToLocalTime(), out updatedFull) : "sem data";
            // The key is drawn alone so that end marks where the value starts. updatedArea then
            // runs from the key to the value's end, and from the rule to the bottom of the panel.
            int end = Pair(g, "Atualizada em:", "", x, middle);
            Pair(g, "", value, end, middle);
            updatedArea = new Rectangle(x, line + 1, end + Ui.Measure(value, Ui.Mono(12.5f)) - x, Height - line - 1);

            if (problem.Length > 0) PaintProblem(g, middle + 30);
        }

        // The failure panel under the footer's facts, in the warn tone.
        void PaintProblem(Graphics g, int top)
        {
            Font head = Ui.Semibold(14.0f);
            Font detail = Ui.Sans(13.0f);
            int width = End - Pad - Row - 18;
            var body = problemDetail.Length > 0 ? Ui.Lines(problemDetail, detail, width) : new List<string>();
            const int line = 19;
            int limit = Math.Max(1, (Height - top - Row - 30) / line);
            if (body.Count > limit)
            {
                body[limit - 1] = string.Join(" ", body.Skip(limit - 1).ToArray());
                body.RemoveRange(limit, body.Count - limit);
            }
            // The base height is 58 px, plus a 6 px gap and 19 px for each detail line when there
            // is a detail.
            var box = new Rectangle(Pad, top, End - Pad, 58 + (body.Count > 0 ? 6 + body.Count * line : 0));
            Ui.Fill(g, box, 10, Ui.Mix(Ui.RedFill, BackColor, 0.12f));
            Ui.Frame(g, box, 10, Ui.Mix(Ui.Red, BackColor, 0.45f));
            int left = box.X + 18;
            // y is the dot's and the headline's centre line, 29 px below the box top.
            int y = box.Y + 18 + 11;
            using (var dot = new SolidBrush(Ui.Red)) g.FillEllipse(dot, left, y - 4, 8, 8);
            Ui.Draw(g, problem, head, Ui.Text,
                new Rectangle(left + 18, y - Ui.Cell(head) / 2, width, Ui.Cell(head)), TextFormatFlags.EndEllipsis);
            for (int i = 0; i < body.Count; i++)
                Ui.Draw(g, body[i], detail, Ui.Body,
                    new Rectangle(left + 18, y + 24 + i * line - Ui.Cell(detail) / 2, width, Ui.Cell(detail)), TextFormatFlags.EndEllipsis);
        }

        // A fact's key in the sans face, its value straight after in mono.
        // The key's baseline is the value's, so the two line up.
        static int Pair(Graphics g, string key, string value, int x, int middle)
        {
            Font label = Ui.Sans(12.5f), mono = Ui.Mono(12.5f);
            // The baseline comes from the label font, so the mono value sits on the same line
            // despite its different metrics.
            int baseline = middle - Ui.Cell(label) / 2 + Ui.Ascent(label);
            // An empty key or value draws nothing and adds no width, including the 6 px gap.
            if (key.Length > 0)
            {
                Ui.Baseline(g, key, label, Ui.Key, x, baseline);
                x += Ui.Measure(key, label) + 6;
            }
            if (value.Length > 0)
            {
                Ui.Baseline(g, value, mono, Ui.Value, x, baseline);
                x += Ui.Measure(value, mono);
            }
            return x;
        }

        // Relative wording for anything under a day old, the wall clock beyond.
        static string Relative(DateTime time, out string full)
        {
            // Times in the future, or a day (1440 minutes) or more in the past, show the full
            // time. For example, 135 minutes gives "2 horas atrás".
            full = time.ToString("HH:mm dd/MM/yyyy", CultureInfo.InvariantCulture);
            int minutes = (int)Math.Floor((DateTime.Now - time).TotalMinutes);
            if (minutes < 0 || minutes >= 1440) return full;
            if (minutes < 1) return "agora mesmo";
            if (minutes < 60) return minutes + (minutes == 1 ? " minuto atrás" : " minutos atrás");
            int hours = minutes / 60;
            return hours + (hours == 1 ? " hora atrás" : " horas atrás");
        }

        // One step's glyph in the twenty-pixel box: grey ring, spinning arc,
        // green check or red mark.
        void PaintIcon(Graphics g, Rectangle box, StepState state)
        {
            // Filling the box with the background hides the step line behind every glyph.
            using (var back = new SolidBrush(BackColor)) g.FillRectangle(back, box);
            float cx = box.X + box.Width / 2.0f;
            float cy = box.Y + box.Height / 2.0f;
            switch (state)
            {
                case StepState.Done:
                    using (var ring = new SolidBrush(Ui.Accent)) g.FillEllipse(ring, box);
                    using (var mark = Ui.Stroke(Ui.AccentInk, 1.8f, true))
                        Ui.Polyline(g, mark, box.X + 5, box.Y + 5, 1.5f, 5.2f, 3.8f, 7.5f, 8.5f, 2.5f);
                    break;
                case StepState.Active:
                    Ui.Spinner(g, box, Ui.Ring, Ui.Accent, spinner.Cycle(0.75) * 360.0f);
                    break;
                case StepState.Failed:
                    using (var ring = new SolidBrush(Ui.RedFill)) g.FillEllipse(ring, box);
                    using (var mark = Ui.Stroke(Color.White, 1.8f, true))
                    {
                        g.DrawLine(mark, cx - 3.5f, cy - 3.5f, cx + 3.5f, cy + 3.5f);
                        g.DrawLine(mark, cx + 3.5f, cy - 3.5f, cx - 3.5f, cy + 3.5f);
                    }
                    break;
                default:
                    using (var pen = new Pen(Ui.Ring, 2.0f))
                        g.DrawEllipse(pen, RectangleF.Inflate(box, -1, -1));
                    break;
            }
        }
    }
}
