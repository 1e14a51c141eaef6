using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace DaldaRia
{
    // The launcher's bottom band: one headline, a percentage held above the
    // bar's right end, a detail line and the green bar.
    sealed class FooterProgress : Surface
    {
        const int Bar = 5;

        readonly Ticker sheen;
        readonly ToolTip tip;
        string headline;
        string detail;
        int percent;
        Color tone;

        public FooterProgress()
        {
            headline = "";
            detail = "";
            tone = Ui.Accent;
            tip = new ToolTip();
            sheen = new Ticker(this, delegate
            {
                // Only the bar strip at the bottom is repainted on each sheen tick.
                Invalidate(new Rectangle(0, Height - Bar, Width, Bar));
            });
            Disposed += delegate { tip.Dispose(); };
        }

        public int Percent { get { return percent; } }
        public static Font HeadlineFont { get { return Ui.Semibold(15.0f); } }
        public static Font DetailFont { get { return Ui.Sans(12.5f); } }

        // The headline's room beside the widest percentage, 100%: past it the
        // headline ellipsizes rather than running under the number.
        public static int HeadlineRoom(int width)
        {
            // This uses the same arithmetic OnPaint uses to bound the headline, measured with 100%
            // as the widest number.
            return width - Ui.Measure("100%", Ui.Mono(13.0f)) - 16;
        }

        // Both lines clip, so the whole status rides in the tooltip.
        public string Full { get { return detail.Length == 0 ? headline : headline + "\n" + detail; } }

        // A complete status at once.
        public void Set(string headline, string detail, int percent, Color tone, bool working)
        {
            this.headline = headline;
            this.detail = detail;
            this.percent = percent;
            this.tone = tone;
            // The sheen animates only while work is in progress.
            sheen.Running = working;
            Changed();
        }

        // Only the headline's wording while the progress continues.
        public void SetHeadline(string headline, string detail)
        {
            this.headline = headline;
            this.detail = detail;
            Changed();
        }

        // Only the detail and percentage while the wording holds.
        public void SetDetail(string detail, int percent)
        {
            this.detail = detail;
            this.percent = percent;
            Changed();
        }

        void Changed()
        {
            Invalidate();
            // A pointer held over the footer gets the new status in its tooltip.
            if (IsHandleCreated)
            {
                // PointToClient needs the window handle, so this check is skipped until the
                // control has one.
                if (ClientRectangle.Contains(PointToClient(MousePosition))) ShowTip();
            }
        }

        void ShowTip()
        {
            string text = Full;
            if (tip.GetToolTip(this) != text) tip.SetToolTip(this, text);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ShowTip();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Font head = HeadlineFont;
            Font mono = Ui.Mono(13.0f);
            Font detail = DetailFont;
            string number = percent + "%";
            // The headline is centred on y = 10, and the percentage shares its baseline. The detail
            // line is centred on y = 35.
            int baseline = 10 - Ui.Cell(head) / 2 + Ui.Ascent(head);
            int used = Ui.Measure(number, mono);
            Ui.Draw(g, headline, head, Ui.Text,
                new Rectangle(0, 10 - Ui.Cell(head) / 2, Width - used - 16, Ui.Cell(head)),
                TextFormatFlags.EndEllipsis);
            Ui.Baseline(g, number, mono, Ui.Value, Width - used, baseline);
            Ui.Draw(g, this.detail, detail, Ui.Detail,
                new Rectangle(0, 35 - Ui.Cell(detail) / 2, Width, Ui.Cell(detail)),
                TextFormatFlags.EndEllipsis);

            Ui.Fill(g, new RectangleF(0, Height - Bar, Width, Bar), Bar / 2.0f, Ui.Track);
            // At zero or below, only the track is drawn.
            if (percent <= 0) return;
            // Never thinner than its own height, so rounded ends stay whole
            // close to zero.
            var value = new RectangleF(0, Height - Bar, Math.Max(Bar, Width * percent / 100.0f), Bar);
            using (GraphicsPath path = Ui.Rounded(value, Bar / 2.0f))
            {
                using (var brush = new SolidBrush(tone)) g.FillPath(brush, path);

                // The sheen rides the fill's own silhouette: a pale glare sweeps
                // its width every cycle.
                float width = value.Width * 0.35f;
                // Below 4 px the glare is too narrow to read, so it is skipped.
                if (!sheen.Running || width < 4.0f) return;
                // The glare's x runs from −width to 2.5 × width over each cycle. For example, a
                // 200 px fill gives a 70 px glare that moves from −70 to 175.
                var glare = new RectangleF(width * (-1.0f + 3.5f * Ui.EaseInOut(sheen.Cycle(1.4))), value.Y, width, Bar);
                // The brush rectangle is a pixel wider on each side, so the glare's edge pixels
                // fall inside the gradient rather than on its tiled wrap.
                using (var brush = new LinearGradientBrush(RectangleF.Inflate(glare, 1, 0), Color.Black, Color.Black, 0.0f))
                {
                    brush.InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(0, Color.White), Color.FromArgb(140, Color.White), Color.FromArgb(0, Color.White) },
                        Positions = new[] { 0.0f, 0.5f, 1.0f },
                    };
                    // Clipping to the fill's path keeps the glare within its rounded silhouette.
                    // Resetting the clip leaves later drawing unclipped.
                    g.SetClip(path);
                    g.FillRectangle(brush, glare);
                    g.ResetClip();
                }
            }
        }
    }

    // The Jogar row's primary button: green when a game can start, ink
    // otherwise, plus a word of state on its right.
    sealed class PlayButton : Clickable
    {
        readonly Ticker ticker;
        PlayMode mode;
        bool chosen;
        double shine = -1.0;

        public PlayButton()
        {
            ticker = new Ticker(this, Tick);
            Enabled = false;
        }

        // A character is loaded and its size checks out.
        public bool Chosen
        {
            // Chosen and Mode both recompute Enabled, so the button is enabled only when the mode
            // is Ready and a character is chosen.
            set { chosen = value; Enabled = mode == PlayMode.Ready && chosen; Invalidate(); }
        }

        // The main connection's answer.
        public PlayMode Mode
        {
            set
            {
                // Repeating the same mode returns early, so it never restarts the shine.
                if (mode == value) return;
                // Becoming ready shines once, shortly after the change, except
                // on the return from a launch.
                if (value == PlayMode.Ready && mode != PlayMode.Launching) shine = ticker.Seconds + 0.15;
                mode = value;
                Enabled = value == PlayMode.Ready && chosen;
                // The ticker runs while launching or while a shine is still pending.
                ticker.Running = value == PlayMode.Launching || shine >= 0.0;
                Invalidate();
            }
        }

        void Tick()
        {
            // The shine lasts 1.1 s. After it ends, the ticker keeps running only while launching.
            if (shine >= 0.0 && ticker.Seconds > shine + 1.1)
            {
                shine = -1.0;
                ticker.Running = mode == PlayMode.Launching;
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            bool ready = mode == PlayMode.Ready && chosen;
            // Launching stays green even though the button is disabled then.
            bool green = ready || mode == PlayMode.Launching;
            Color fill = !green ? Ui.Hover
                : ready && Pressed ? Ui.AccentPressed : ready && Hover ? Ui.AccentHover : Ui.Accent;
            Color ink = green ? Ui.AccentInk : Ui.Off;

            var box = new RectangleF(0, 0, Width, Height);
            using (GraphicsPath path = Ui.Rounded(box, 8))
            {
                using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);

                // The ready moment's shine, a diagonal glare sweeping once.
                double now = ticker.Seconds;
                // Without a chosen character the shine is not drawn, but its time still elapses.
                if (ready && shine >= 0.0 && now >= shine)
                {
                    // The band eases from −1.1 × Width to +1.1 × Width over 1.1 s, so it enters
                    // and leaves fully outside the button.
                    var band = new RectangleF(Width * (-1.1f + 2.2f * Ui.EaseOut((float)Math.Min(1.0, (now - shine) / 1.1))), 0, Width, Height);
                    using (var brush = new LinearGradientBrush(band, Color.Black, Color.Black, 15.0f))
                    {
                        brush.InterpolationColors = new ColorBlend
                        {
                            Colors = new[] { Color.FromArgb(0, Color.White), Color.FromArgb(0, Color.White),
                                Color.FromArgb(153, Color.White), Color.FromArgb(0, Color.White), Color.FromArgb(0, Color.White) },
                            Positions = new[] { 0f, 0.35f, 0.5f, 0.65f, 1f },
                        };
                        g.SetClip(path);
                        g.FillRectangle(brush, band);
                        g.ResetClip();
                    }
                }
            }
            // The focus ring is inset 3 px, so its radius is 6 rather than 8 to follow the outer
            // corners.
            if (FocusRing) Ui.Frame(g, RectangleF.Inflate(box, -3, -3), 6, ink);

            int middle = Height / 2;
            Ui.Middle(g, mode == PlayMode.Launching ? "Abrindo" : "Jogar", Ui.Display(22.0f), ink, 20, middle);

            int right = Width - 20;
            string state = mode == PlayMode.Waiting ? "aguarde"
                : mode == PlayMode.Unavailable ? "indisponível"
                : mode == PlayMode.Ready && chosen ? "tudo pronto" : "";
            if (state.Length > 0)
            {
                // right moves left past the word, so the spinner is drawn to the word's left.
                right -= Ui.Measure(state, Ui.Sans(12.0f));
                Ui.Middle(g, state, Ui.Sans(12.0f), Ui.Mix(ink, fill, 0.8f), right, middle);
            }
            if (mode == PlayMode.Launching)
                Ui.Spinner(g, new RectangleF(right - 16, middle - 8, 16, 16), Ui.Ring, ink, ticker.Cycle(0.75) * 360.0f);
        }

    }
}
