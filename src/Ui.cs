/*
 * Owner-drawn controls built on Clickable, whose Hover, Pressed and FocusRing state decide their
 * colours. Each draws its caption with the Ui font and colour helpers and keeps AccessibleName
 * equal to the caption. AccentButton paints a rounded fill with an optional danger palette, and
 * LinkButton sizes itself to its underlined text. CheckBoxField toggles on a left click or Space,
 * and it sends clicks on an embedded link substring to LinkClicked instead.
 */
using System.Drawing.Drawing2D;

namespace DaldaRia
{
    // A button that draws its own fill.
    internal sealed class AccentButton : Clickable
    {
        private string caption;
        private bool danger;

        public AccentButton(string caption)
        {
            this.caption = caption;
            Size = new System.Drawing.Size(220, 44);
            AccessibleName = caption;
        }

        public string Caption
        {
            get { return caption; }
            // Updating AccessibleName along with the caption keeps assistive tools in step.
            set { caption = value; AccessibleName = value; Invalidate(); }
        }

        public bool Danger { set { danger = value; Invalidate(); } }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Graphics graph = e.Graphics;
            graph.SmoothingMode = SmoothingMode.AntiAlias;
            var shape = new System.Drawing.RectangleF(0, 0, Width, Height);

            // Disabled beats danger, and pressed beats hover: a pressed danger button is
            // Ui.Danger, a hovered one Ui.Red.
            System.Drawing.Color fill = !Enabled ? Ui.Hover :
                danger ? (Pressed ? Ui.Danger : (Hover ? Ui.Red : Ui.RedFill)) :
                (Pressed ? Ui.AccentPressed : (Hover ? Ui.AccentHover : Ui.Accent));
            System.Drawing.Color ink = !Enabled ? Ui.Off :
                danger ? System.Drawing.Color.White : Ui.AccentInk;

            Ui.Fill(graph, shape, 8, fill);
            // The focus ring sits 3 pixels inside the fill with radius 6, in the text colour.
            if (FocusRing) Ui.Frame(graph, System.Drawing.RectangleF.Inflate(shape, -3, -3), 6, ink);

            System.Drawing.Font semibold = Ui.Semibold(15);
            Ui.Middle(graph, caption, semibold, ink, (Width - Ui.Measure(caption, semibold)) / 2, Height / 2);
        }
    }

    // Small underlined action for helper options. Colour and line make it
    // plainly tappable without competing with the main call to action.
    internal sealed class LinkButton : Clickable
    {
        private readonly string caption;

        public LinkButton(string caption)
        {
            this.caption = caption;
            AccessibleName = caption;
            // Caption width plus 8 leaves 4 pixels on each side, matching the text drawn at x = 4.
            Size = new System.Drawing.Size(
                Ui.Measure(caption, Ui.Sans(13.5f)) + 8, 30);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Graphics graph = e.Graphics;
            System.Drawing.Font font = Ui.Sans(13.5f);
            System.Drawing.Color ink = Hover ? Ui.Text : Ui.Link;
            Ui.Middle(graph, caption, font, ink, 4, Height / 2);
            // The underline is accent when focused, full text colour on hover, and otherwise the
            // ink mixed toward BackColor by 0.45. It is one pixel tall and sits half a line cell
            // below the centre.
            using (var line = new System.Drawing.SolidBrush(
                FocusRing ? Ui.Accent :
                (Hover ? ink : Ui.Mix(ink, this.BackColor, 0.45f))))
                graph.FillRectangle(line, 4, Height / 2 + Ui.Cell(font) / 2,
                    Ui.Measure(caption, font), 1);
        }
    }

    // A checkbox whose caption may contain a link; clicking the link raises
    // LinkClicked, clicking elsewhere toggles the box.
    internal sealed class CheckBoxField : Clickable
    {
        private readonly string caption;
        private readonly string link;
        private bool isChecked, invalid;
        /// <summary>
        /// Starting with an empty handler means raising the event without subscribers does not
        /// throw.
        /// </summary>
        public event System.Action LinkClicked = delegate { };

        public CheckBoxField(string caption) : this(caption, "") { }
        public CheckBoxField(string caption, string link)
        {
            this.caption = caption;
            this.link = link;
            Size = new System.Drawing.Size(420, 26);
            AccessibleRole = System.Windows.Forms.AccessibleRole.CheckButton;
            AccessibleName = caption;
        }
        public bool Checked { get { return isChecked; } set { isChecked = value; Invalidate(); } }
        public bool Invalid { get { return invalid; } set { invalid = value; Invalidate(); } }

        /// <summary>
        /// The 28 pixels cover the box and gap before the caption, plus 4 to spare.
        /// </summary>
        public void Fit() { Width = 28 + Span(caption) + 4; }

        private static System.Drawing.Font Face { get { return Ui.Sans(13.5f); } }

        // Measured with a trailing marker so trailing whitespace counts.
        private static int Span(string text)
        {
            return text.Length == 0 ? 0
                : Ui.Measure(text + "|", Face) - Ui.Measure("|", Face);
        }

        private System.Drawing.Rectangle LinkArea
        {
            get
            {
                // Only the first ordinal match counts. An empty or absent link gives an empty
                // area, so the whole caption toggles.
                int index = link.Length == 0 ? -1
                    : caption.IndexOf(link, System.StringComparison.Ordinal);
                return index < 0 ? System.Drawing.Rectangle.Empty
                    : new System.Drawing.Rectangle(28 + Span(caption.Substring(0, index)),
                        0, Span(link), Height);
            }
        }
        private void Toggle() { isChecked = !isChecked; invalid = false; Invalidate(); }

        protected override void OnMouseClick(System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // A click on the link raises LinkClicked and leaves the box unchanged.
                if (LinkArea.Contains(e.Location)) LinkClicked();
                else Toggle();
            }
            base.OnMouseClick(e);
        }
        /// <summary>
        /// Space toggles on key release, and Toggle also clears the invalid mark.
        /// </summary>
        protected override void OnKeyUp(System.Windows.Forms.KeyEventArgs e)
        { if (e.KeyCode == System.Windows.Forms.Keys.Space) Toggle(); base.OnKeyUp(e); }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var box = new System.Drawing.RectangleF(0, 4, 18, 18);
            Ui.Fill(g, box, 4, isChecked ? Ui.Accent : Ui.Raised);
            // Red for invalid wins over accent for checked or focused.
            Ui.Frame(g, box, 4, invalid ? Ui.Red : isChecked || FocusRing ? Ui.Accent : Ui.Outline);
            if (isChecked)
                using (System.Drawing.Pen tick = Ui.Stroke(Ui.AccentInk, 1.8f, true))
                    Ui.Polyline(g, tick, 4, 8, 1.5f, 5.2f, 3.8f, 7.5f, 8.5f, 2.5f);
            System.Drawing.Rectangle area = LinkArea;
            if (area.IsEmpty) { Ui.Middle(g, caption, Face, Ui.Soft, 28, Height / 2); return; }
            // A non-empty area means the link was found, so index is not negative here.
            int index = caption.IndexOf(link, System.StringComparison.Ordinal);
            Ui.Middle(g, caption.Substring(0, index), Face, Ui.Soft, 28, Height / 2);
            Ui.Middle(g, link, Face, Ui.Text, area.X, Height / 2);
            using (var line = new System.Drawing.SolidBrush(Ui.Text))
                g.FillRectangle(line, area.X, Height / 2 + Ui.Cell(Face) / 2, area.Width, 1);
            // The rest of the caption resumes at the link's right edge.
            Ui.Middle(g, caption.Substring(index + link.Length), Face, Ui.Soft, area.Right, Height / 2);
        }
    }
}
