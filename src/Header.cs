using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia
{
    // The header's state line: a dot in the tone, or a spinner while work runs, then the text.
    internal sealed class HeaderStatus : Surface
    {
        private readonly Ticker spin;
        private string text = "";
        private Color tone = Ui.Muted;
        private bool working, fitting;

        public HeaderStatus()
        {
            // Each tick repaints only the spinner box, centred on the middle line of the 32-high strip.
            spin = new Ticker(this, delegate { Invalidate(new Rectangle(0, 8, 16, 16)); });
            Fit();
        }

        public void Set(string text, Color tone, bool working)
        {
            this.text = text ?? "";
            this.tone = tone;
            this.working = working;
            AccessibleName = this.text;
            // A new width raises SizeChanged, which re-lays the header.
            Fit();
            Spin();
            Invalidate();
        }

        private static Font Face { get { return Ui.Sans(13f); } }

        /// <summary>The 14-px spinner or the 8-px dot; the text starts 8 px after it.</summary>
        private int Mark { get { return working ? 14 : 8; } }

        private void Fit()
        {
            Size before = Size;
            // Under Mono a move made by a SizeChanged handler during the resize itself is lost, and
            // the window re-lays the header from that event, so it is raised once the size is set.
            fitting = true;
            Size = new Size(Mark + 8 + Ui.Measure(text, Face), 32);
            fitting = false;
            if (Size != before) base.OnSizeChanged(EventArgs.Empty);
        }

        protected override void OnSizeChanged(EventArgs e) { if (!fitting) base.OnSizeChanged(e); }

        /// <summary>
        /// OnVisibleChanged can run before the constructor assigns spin, hence the null check.
        /// </summary>
        private void Spin() { if (spin != null) spin.Running = working && Visible && Native.Animations; }

        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); Spin(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int middle = Height / 2;
            // When working, a spinner is shown instead of the dot. The two never appear together.
            if (working) Ui.Spinner(g, new RectangleF(0, middle - 7, 14, 14), Ui.Ring, tone, spin.Running ? spin.Cycle(0.75) * 360 : 0);
            else using (SolidBrush fill = new SolidBrush(tone)) g.FillEllipse(fill, 0, middle - 4, 8, 8);
            Ui.Middle(g, text, Face, Ui.Soft, Mark + 8, middle);
        }
    }

    // The game's site, with an arrow saying it opens outside the launcher.
    internal sealed class SiteLink : Clickable
    {
        private const string Caption = "jogo.example";

        public SiteLink()
        {
            AccessibleRole = AccessibleRole.Link;
            // Sized here because the window lays out the header from site.Width while it is still
            // being built: 10 padding, the text, 6 gap, the 8-px arrow, 10 padding.
            Size = new Size(10 + Ui.Measure(Caption, Face) + 6 + 8 + 10, 32);
        }

        private static Font Face { get { return Ui.Sans(13f); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (FocusRing) Ui.Frame(g, new RectangleF(0, 0, Width, Height), 7, Ui.Accent);
            Color ink = Hover ? Ui.Text : Ui.Muted;
            Ui.Middle(g, Caption, Face, ink, 10, Height / 2);
            // An arrow leaving the box up and to the right.
            float x = Width - 18, y = Height / 2f - 4;
            using (Pen pen = Ui.Stroke(ink, 1.4f, true))
            {
                g.DrawLine(pen, x, y + 8, x + 8, y);
                Ui.Polyline(g, pen, x, y, 3, 0, 8, 0, 8, 5);
            }
        }
    }

    // The signed account: avatar, name and a chevron that opens the account menu.
    internal sealed class AccountButton : Clickable
    {
        private string name = "";
        private bool offline, open, fitting;

        public AccountButton()
        {
            AccessibleRole = AccessibleRole.ButtonDropDown;
            Fit();
        }

        /// <summary>While the menu is open the button stays tinted and the chevron points up.</summary>
        public bool Open { set { if (open == value) return; open = value; Invalidate(); } }

        public void Set(string name, bool offline)
        {
            this.name = name ?? "";
            this.offline = offline;
            // A new width raises SizeChanged, which re-lays the header.
            Fit();
            Invalidate();
        }

        private static Font Face { get { return Ui.Semibold(13.5f); } }

        private void Fit()
        {
            AccessibleName = offline ? name + " (sem conexão)" : name;
            Size before = Size;
            // SizeChanged waits until the size is set, as in HeaderStatus.
            fitting = true;
            // 4 padding, the 28-px avatar, 10 gap, the name, 8 gap, the 14-px chevron, 10 padding.
            Size = new Size(42 + Ui.Measure(name, Face) + 32, 36);
            fitting = false;
            if (Size != before) base.OnSizeChanged(EventArgs.Empty);
        }

        protected override void OnSizeChanged(EventArgs e) { if (!fitting) base.OnSizeChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF box = new RectangleF(0, 0, Width, Height);
            if (open) Ui.Fill(g, box, 18, Ui.Mix(Ui.Accent, BackColor, 0.1f));
            else if (Hover) Ui.Fill(g, box, 18, Ui.NavHover);
            if (FocusRing) Ui.Frame(g, box, 18, Ui.Accent);
            Icons.Avatar(g, new RectangleF(4, 4, 28, 28), name, !offline);
            Ui.Middle(g, name, Face, offline ? Ui.Muted : Ui.Text, 42, Height / 2);
            RectangleF arrow = new RectangleF(Width - 24, Height / 2f - 7, 14, 14);
            // The chevron points down; open turns it half a turn about its own centre.
            GraphicsState was = g.Save();
            if (open)
            {
                g.TranslateTransform(arrow.X + 7, arrow.Y + 7);
                g.RotateTransform(180);
                g.TranslateTransform(-arrow.X - 7, -arrow.Y - 7);
            }
            Icons.Draw(g, Icon.Chevron, arrow, Hover || open ? Ui.Text : Ui.Control);
            g.Restore(was);
        }
    }

    // The VIP time left, as on the VIP card of Minha conta: a crown and the caption on an accent pill.
    internal sealed class VipBadge : Surface
    {
        private string caption = "";

        public VipBadge() { Fit(); }

        /// <summary>
        /// The window lays out the header right after setting this, so the width follows at once.
        /// </summary>
        public string Caption
        {
            get { return caption; }
            set { caption = value ?? ""; Fit(); Invalidate(); }
        }

        private static Font Face { get { return Ui.Semibold(12f); } }

        private void Fit()
        {
            // "5 dias" alone does not say VIP; "VIP sem fim" already does.
            AccessibleName = caption.StartsWith("VIP", StringComparison.Ordinal) ? caption : "VIP " + caption;
            // 9 padding, the 14-px crown, 6 gap, the caption, 11 padding.
            Size = new Size(29 + Ui.Measure(caption, Face) + 11, 26);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Ui.Fill(g, new RectangleF(0, 0, Width, Height), Height / 2f, Ui.Mix(Ui.Accent, BackColor, 0.14f));
            Icons.Draw(g, Icon.Crown, new RectangleF(9, Height / 2f - 7, 14, 14), Ui.Accent);
            Ui.Middle(g, caption, Face, Ui.Accent, 29, Height / 2);
        }
    }

    // Minimise or close, drawn in the borderless window's corner.
    internal sealed class WindowButton : Clickable
    {
        private readonly bool close;

        public WindowButton(bool close)
        {
            this.close = close;
            Size = new Size(36, 32);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF box = new RectangleF(0, 0, Width, Height);
            bool lit = Hover || Pressed;
            if (lit) Ui.Fill(g, box, 7, !close ? Ui.Hover : Pressed ? Ui.Danger : Ui.RedFill);
            if (FocusRing) Ui.Frame(g, box, 7, Ui.Accent);
            Color ink = lit ? (close ? Color.White : Ui.Text) : Ui.Control;
            float x = Width / 2f, y = Height / 2f;
            using (Pen pen = Ui.Stroke(ink, 1.5f, true))
            {
                if (close)
                {
                    g.DrawLine(pen, x - 5, y - 5, x + 5, y + 5);
                    g.DrawLine(pen, x - 5, y + 5, x + 5, y - 5);
                }
                else g.DrawLine(pen, x - 5, y, x + 5, y);
            }
        }
    }
}
