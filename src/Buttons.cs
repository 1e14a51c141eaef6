using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia
{
    // Quiet header action: a refresh glyph and a caption, 32 px high, filled only on hover.
    // While Spinning the glyph becomes a spinner, also when the button is disabled.
    internal sealed class TextButton : Clickable
    {
        private static Font Face { get { return Ui.Sans(13.5f); } }
        private readonly string caption;
        private readonly Ticker spin;
        private bool spinning;

        public TextButton(string caption)
        {
            this.caption = caption;
            AccessibleName = caption;
            // 28 covers the glyph and gap and 12 pads the right side, as in BackButton.
            Size = new Size(28 + Ui.Measure(caption, Face) + 12, 32);
            spin = new Ticker(this, () => Invalidate(new Rectangle(6, 8, 18, 16)));
        }

        public bool Spinning
        {
            get { return spinning; }
            set
            {
                spinning = value;
                spin.Running = value && Native.Animations;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var area = new Rectangle(0, 0, Width, Height);
            if (Hover && Enabled) Ui.Fill(g, area, 7, Ui.Hover);
            if (FocusRing) Ui.Frame(g, area, 7, Ui.Accent);
            Color ink = !Enabled ? Ui.Off : Hover ? Ui.Text : Ui.Control;
            var glyph = new RectangleF(8, Height / 2f - 7, 14, 14);
            if (spinning) Ui.Spinner(g, glyph, Ui.Ring, Ui.Accent, spin.Running ? spin.Cycle(0.75) * 360 : 0);
            else ButtonGlyph.Draw(g, Glyph.Refresh, glyph, ink);
            Ui.Middle(g, caption, Face, ink, 28, Height / 2);
        }
    }

    // Outlined secondary button, 36 px high and as wide as its content. Refresh leads the
    // caption; the arrow follows it, pointing onwards.
    internal sealed class OutlineButton : Clickable
    {
        private static Font Face { get { return Ui.Semibold(13); } }
        private const int Pad = 16, Mark = 14, Gap = 8;
        private readonly Glyph glyph;
        private string caption;
        private bool centered;

        public OutlineButton(string caption, Glyph glyph)
        {
            this.glyph = glyph;
            Height = 36;
            Caption = caption;
        }

        public string Caption
        {
            get { return caption; }
            set
            {
                caption = value ?? "";
                AccessibleName = caption;
                Width = Content + 2 * Pad;
                Invalidate();
            }
        }

        // Content centred in a width the caller fixes, instead of starting at the padding.
        public bool Centered
        {
            get { return centered; }
            set { centered = value; Invalidate(); }
        }

        private int Content
        {
            get { return Ui.Measure(caption, Face) + (glyph == Glyph.None ? 0 : Mark + Gap); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var area = new Rectangle(0, 0, Width, Height);
            bool live = Hover && Enabled;
            Ui.Fill(g, area, 8, Pressed && Enabled ? Ui.Hover : live ? Ui.NavHover : BackColor);
            Ui.Frame(g, area, 8, FocusRing ? Ui.Accent : live ? Ui.Separator : Ui.Outline);
            Color ink = !Enabled ? Ui.Off : live ? Ui.Text : Ui.Value;
            int x = centered ? (Width - Content) / 2 : Pad;
            float top = Height / 2f - Mark / 2f;
            if (glyph == Glyph.Refresh)
            {
                ButtonGlyph.Draw(g, glyph, new RectangleF(x, top, Mark, Mark), ink);
                x += Mark + Gap;
            }
            Ui.Middle(g, caption, Face, ink, x, Height / 2);
            if (glyph == Glyph.Arrow)
                ButtonGlyph.Draw(g, glyph, new RectangleF(x + Ui.Measure(caption, Face) + Gap, top, Mark, Mark), ink);
        }
    }

    // The two button glyphs, drawn in a 14-unit box.
    internal static class ButtonGlyph
    {
        public static void Draw(Graphics g, Glyph glyph, RectangleF box, Color color)
        {
            using (Pen pen = Ui.Stroke(color, 1.6f, true))
            {
                float x = box.X, y = box.Y;
                switch (glyph)
                {
                    case Glyph.Refresh:
                        // A circle clockwise from two o'clock round to twelve, where the head
                        // points on into the gap.
                        g.DrawArc(pen, x + 1.75f, y + 1.75f, 10.5f, 10.5f, -30, 300);
                        Ui.Polyline(g, pen, x, y, 5, -0.5f, 7.4f, 1.75f, 5, 4);
                        break;
                    case Glyph.Arrow:
                        g.DrawLine(pen, x + 1.5f, y + 7, x + 12.5f, y + 7);
                        Ui.Polyline(g, pen, x, y, 8, 2.5f, 12.5f, 7, 8, 11.5f);
                        break;
                }
            }
        }
    }
}
