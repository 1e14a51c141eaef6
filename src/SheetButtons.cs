/*
 * Two small header controls built on Clickable. BackButton draws an arrow beside a caption, and
 * ChipButton is a rounded chip that can act as a radio option, with a caption and an optional
 * count. In both, Fit recomputes the accessible name and the size whenever the text changes, and
 * painting reads Hover, FocusRing and the control's own state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia
{
    internal sealed class BackButton : Clickable
    {
        /// <summary>
        /// The same caption CharacterView shows for any origin other than MinhaConta.
        /// </summary>
        private string caption = "Início";
        public BackButton() { Fit(); }

        /// <summary>O lugar para onde esta seta te traz de volta.</summary>
        public string Caption
        {
            get { return caption; }
            // Null becomes empty. Fit runs before Invalidate so the repaint uses the new size.
            set { caption = value ?? ""; Fit(); Invalidate(); }
        }

        private void Fit()
        {
            AccessibleName = "Voltar para " + caption;
            // 28 pixels of arrow room plus the text plus 12 of padding; the height stays 32.
            Size = new Size(28 + Ui.Measure(caption, Ui.Sans(13.5f)) + 12, 32);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (Hover) Ui.Fill(graphics, ClientRectangle, 7, Ui.Hover);
            if (FocusRing) Ui.Frame(graphics, ClientRectangle, 7, Ui.Accent);
            Color ink = Hover ? Ui.Text : Ui.Control;
            using (Pen pen = Ui.Stroke(ink, 1.6f, true))
                Ui.Polyline(graphics, pen, 10, Height / 2f - 6, 6, 0, 0, 6, 6, 12);
            // The caption starts at x 26, just past the arrow.
            Ui.Middle(graphics, caption, Ui.Sans(13.5f), ink, 26, Height / 2);
        }
    }

    internal sealed class ChipButton : Clickable
    {
        private readonly string caption;
        private bool active;
        private string count = "";

        public ChipButton(string caption)
        {
            this.caption = caption;
            // Exposed to accessibility tools as a radio option.
            AccessibleRole = AccessibleRole.RadioButton;
            Fit();
        }

        public string Caption { get { return caption; } }

        /// <summary>Quantos itens conferem. Quando muda, o rótulo e o tamanho acompanham.</summary>
        public string Count
        {
            get { return count; }
            set
            {
                value = value ?? "";
                // An unchanged count skips the resize and repaint.
                if (value == count) return;
                count = value;
                Fit();
                Invalidate();
            }
        }
        public bool Active
        {
            get { return active; }
            // "escolhido" is the accessible description only while the chip is active.
            set { if (active == value) return; active = value; AccessibleDescription = value ? "escolhido" : ""; Invalidate(); }
        }

        private void Fit()
        {
            AccessibleName = count.Length > 0 ? caption + " (" + count + ")" : caption;
            // Width is 14 padding, the caption, then a 7-pixel gap and the count in mono when one
            // is set, then 14 more; the height stays 30.
            Size = new Size(14 + Ui.Measure(caption, Ui.Semibold(12.5f)) + (count.Length > 0 ? 7 + Ui.Measure(count, Ui.Mono(11f)) : 0) + 14, 30);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            // Active chips fill with the accent mixed 0.14 into the background, and hovered ones
            // use NavHover.
            Ui.Fill(graphics, box, 15, active ? Ui.Mix(Ui.Accent, BackColor, 0.14f) : Hover ? Ui.NavHover : BackColor);
            // The border turns accent for both active and focused chips.
            Ui.Frame(graphics, box, 15, active || FocusRing ? Ui.Accent : Hover ? Ui.Outline : Ui.Border);
            Font font = Ui.Semibold(12.5f);
            Ui.Middle(graphics, caption, font, active ? Ui.Text : Hover ? Ui.Soft : Ui.Control, 14, Height / 2);
            if (count.Length > 0)
                Ui.Middle(graphics, count, Ui.Mono(11f), active ? Ui.Accent : Ui.Faint, 14 + Ui.Measure(caption, font) + 7, Height / 2);
        }
    }
}
