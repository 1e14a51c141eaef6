/*
 * Paints a clickable summary tile: an icon badge, a spaced kicker label with optional meta, one
 * status line led by a spinner or coloured dot, and a rotated chevron. Set replaces all displayed
 * state at once, copies the text into AccessibleDescription, starts or stops the spinner ticker
 * and repaints. OnPaint then reads only that state plus the Hover and FocusRing flags.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia {
    internal sealed class SummaryCard : Clickable {
        private readonly Icon icon;
        private readonly string kicker;
        private readonly Ticker spin;
        /// <summary>
        /// spinning takes precedence over dot, and tone colours only the dot. quiet switches the
        /// text to a lighter font in Ui.Muted.
        /// </summary>
        private bool dot, spinning, quiet;
        private string meta = "", text = "";
        private Color tone = Ui.Text;
        public SummaryCard(Icon icon, string kicker, string name) {
            this.icon = icon;
            this.kicker = kicker;
            AccessibleName = name;
            Size = new Size(477, 84);
            // Repaints only the square around the spinner, which OnPaint draws at x 78, y 47.
            spin = new Ticker(this, delegate { Invalidate(new Rectangle(78, 40, 24, 24)); });
        }
        public string Shown { get { return text; } }
        public string Meta { get { return meta; } }
        public void Set(string meta, string text, Color tone, bool dot, bool spinning, bool quiet) {
            // Null strings become empty. Without animations the spinner is still drawn, just
            // static.
            this.meta = meta ?? ""; this.text = text ?? "";
            this.tone = tone; this.dot = dot; this.spinning = spinning; this.quiet = quiet;
            AccessibleDescription = this.text;
            spin.Running = spinning && Native.Animations;
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle area = new Rectangle(0, 0, Width, Height);
            Ui.Fill(g, area, 12, Hover ? Ui.NavHover : Ui.Raised);
            Ui.Frame(g, area, 12, FocusRing ? Ui.Accent : Hover ? Ui.Outline : Ui.Border);
            RectangleF disc = new RectangleF(18, (Height - 44) / 2f, 44, 44);
            Ui.Fill(g, disc, 10, Ui.Mix(Ui.Accent, Ui.Raised, 0.1f));
            Icons.Draw(g, icon, RectangleF.Inflate(disc, -11, -11), Ui.Accent);
            int left = 78;
            Font label = Ui.Mono(10.5f);
            int end = Ui.Tracked(g, kicker, label, Ui.Muted, left, 26 - Ui.Cell(label) / 2, 1);
            // The meta starts 8 pixels after where Tracked reports the kicker ended, and is
            // vertically centred on the same line at 26.
            if (meta.Length > 0) Ui.Middle(g, "·  " + meta, label, Ui.Faint, end + 8, 26);
            int mid = 54, right = Width - 48;
            if (spinning) {
                Ui.Spinner(g, new RectangleF(left, mid - 7, 14, 14), Ui.Ring, Ui.Accent, spin.Running ? spin.Cycle(0.75) * 360 : 0);
                left += 22;
            } else if (dot) {
                using (SolidBrush fill = new SolidBrush(tone)) g.FillEllipse(fill, left, mid - 4, 8, 8);
                left += 16;
            }
            Font value = quiet ? Ui.Sans(14f) : Ui.Semibold(15f);
            Ui.Draw(g, text, value, quiet ? Ui.Muted : Ui.Text, new Rectangle(left, mid - Ui.Cell(value) / 2, right - left, Ui.Cell(value)), TextFormatFlags.EndEllipsis);
            RectangleF arrow = new RectangleF(Width - 36, Height / 2f - 8, 16, 16);
            // Rotates the chevron 90 degrees counter-clockwise about its own centre by translating
            // there, rotating, and translating back. The saved state is restored so later drawing
            // is unaffected.
            GraphicsState was = g.Save();
            g.TranslateTransform(arrow.X + 8, arrow.Y + 8);
            g.RotateTransform(-90);
            g.TranslateTransform(-arrow.X - 8, -arrow.Y - 8);
            Icons.Draw(g, Icon.Chevron, arrow, Hover || FocusRing ? Ui.Accent : Ui.Control);
            g.Restore(was);
        }
    }
}
