/*
 * Keeps a clamped vertical scroll offset over Content pixels of subclass-drawn content and draws a
 * rounded thumb at the right edge while the content overflows. Wheel, arrow and paging keys, and
 * clicks in the right-hand zone go through UserScroll, which calls the Interrupted hook and then
 * jumps at once. ScrollTo can instead start a timed glide driven by the Ticker. Every offset
 * change goes through SetOffset, which clamps, repaints and calls Scrolled. A press on the thumb
 * starts a drag that mouse moves follow until the button is released.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia
{
    // A vertically scrolling stage with a thin custom thumb, 3 px from the
    // edge, shown while content overflows. Subclasses paint translated by
    // minus Offset themselves.
    internal abstract class ScrollSurface : Surface
    {
        /// <summary>
        /// Width of the right-hand strip where hover, clicks and OnThumb count as being on the
        /// scroll bar; it is wider than the 6 px thumb.
        /// </summary>
        private const int Zone = 12;
        private const int ThumbWidth = 6;

        private readonly Ticker glide;
        /// <summary>
        /// Total content height in pixels, set by subclasses; Maximum and the thumb size derive
        /// from it.
        /// </summary>
        protected int Content;

        private int offset;
        private Rectangle Thumb
        {
            get
            {
                // Thumb length is proportional to the visible share and never under 28 px: Height
                // 400 and Content 1600 give 100 px. Its top moves over the remaining track in
                // proportion to offset, so offset 600 of Maximum 1200 puts it at 150.
                int height = Math.Max(28, Height * Height / Math.Max(1, Content));
                int top = Maximum == 0 ? 0 : (Height - height) * offset / Maximum;
                return new Rectangle(Width - ThumbWidth - 3, top, ThumbWidth, height);
            }
        }

        /// <summary>
        /// -1 means no drag is in progress; otherwise this is the Y where the thumb was pressed,
        /// and dragOffset is the offset at that moment.
        /// </summary>
        private int dragStart = -1;
        private int dragOffset;
        private int glideFrom;
        private int glideTo;
        private double glideStart;
        private bool thumbHover;

        protected ScrollSurface()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            glide = new Ticker(this, Glide);
        }

        protected int Offset
        {
            get { return offset; }
        }

        protected int Maximum
        {
            // Zero when the content fits, which hides the thumb and turns off the scroll bar's
            // clicks and hover.
            get { return Math.Max(0, Content - Height); }
        }

        // A smooth jump eases out over 0.32 s; otherwise the offset is set
        // directly.
        public void ScrollTo(int value, bool smooth)
        {
            // Clamping first keeps a glide from targeting past either end; a target equal to the
            // current offset skips the glide.
            value = Math.Max(0, Math.Min(Maximum, value));
            if (smooth && value != offset)
            {
                glideFrom = offset;
                glideTo = value;
                glideStart = glide.Seconds;
                glide.Running = true;
            }
            else
            {
                // An immediate jump also stops any glide in progress, so the glide cannot
                // overwrite the new offset.
                glide.Running = false;
                SetOffset(value);
            }
        }

        private void Glide()
        {
            // t is the elapsed time as a fraction of 0.32 s, capped at 1. The eased fraction
            // interpolates between the stored start and target, and the glide stops once t reaches
            // 1.
            float t = (float)Math.Min(1, (glide.Seconds - glideStart) / 0.32);
            SetOffset(glideFrom + (int)Math.Round((glideTo - glideFrom) * Ui.EaseOut(t)));
            if (t >= 1)
                glide.Running = false;
        }

        private void SetOffset(int value)
        {
            // Clamped again because Content or Height may shrink during a glide. An unchanged
            // value means no repaint and no Scrolled call.
            value = Math.Max(0, Math.Min(Maximum, value));
            if (value == offset)
                return;
            offset = value;
            Invalidate();
            Scrolled();
        }

        private void UserScroll(int value)
        {
            // Subclasses are told about user scrolling before the offset moves.
            Interrupted();
            ScrollTo(value, false);
        }

        protected virtual void Scrolled()
        {
        }

        // Called before a user scroll.
        protected virtual void Interrupted()
        {
        }

        protected abstract void PaintContent(Graphics g);

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            PaintContent(g);

            if (Maximum == 0)
                return;

            var thumb = Thumb;
            using (GraphicsPath path = Ui.Rounded(thumb, 3))
            using (var brush = new SolidBrush(thumbHover || dragStart >= 0 ? Ui.ThumbHover : Ui.Outline))
                g.FillPath(brush, path);
        }

        // Take focus on hover so the wheel and the keys reach this surface.
        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Focus is taken only when this control's form is the active one, so hovering over an
            // inactive window does not pull focus.
            if (!Focused && Form.ActiveForm == FindForm())
                Focus();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            thumbHover = false;
            Invalidate();
        }

        // One notch (Delta 120) scrolls 60 px.
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // A positive Delta, from turning the wheel away from the user, lowers the offset and
            // scrolls up.
            UserScroll(offset - e.Delta / 2);
        }

        protected override bool IsInputKey(Keys key)
        {
            // Arrow keys are otherwise used for focus navigation and would not reach OnKeyDown.
            switch (key)
            {
                case Keys.Up:
                case Keys.Down:
                    return true;
            }
            return base.IsInputKey(key);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyCode)
            {
                case Keys.Up:
                    UserScroll(offset - 40);
                    break;
                case Keys.Down:
                    UserScroll(offset + 40);
                    break;
                case Keys.PageUp:
                    // Paging moves one view height less 40 px, so 40 px of the previous view stays
                    // in sight.
                    UserScroll(offset - Height + 40);
                    break;
                case Keys.PageDown:
                    UserScroll(offset + Height - 40);
                    break;
                case Keys.Home:
                    UserScroll(0);
                    break;
                case Keys.End:
                    UserScroll(Maximum);
                    break;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || Maximum == 0)
                return;
            // Only presses inside the right-hand zone act. A press above the thumb pages up, one
            // below pages down, and one on the thumb begins a drag that also stops any glide.
            if (e.X < Width - Zone)
                return;

            Rectangle thumb = Thumb;
            if (e.Y < thumb.Top)
                UserScroll(offset - Height + 40);
            else if (e.Y >= thumb.Bottom)
                UserScroll(offset + Height - 40);
            else
            {
                Interrupted();
                glide.Running = false;
                dragStart = e.Y;
                dragOffset = offset;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int travel = Height - Thumb.Height;
            if (dragStart >= 0)
            {
                // Mouse travel maps to offset by Maximum over the track length: with a 300 px
                // track and Maximum 1200, 10 px of drag moves the offset 40 px. A thumb that fills
                // the track leaves travel at 0, and the move is then ignored.
                if (travel > 0)
                    SetOffset(dragOffset + (e.Y - dragStart) * Maximum / travel);
                return;
            }

            // Hover tests the whole zone, not the thumb rectangle, and repaints only when the
            // state changes.
            bool hover = Maximum > 0 && e.X >= Width - Zone;
            if (hover != thumbHover)
            {
                thumbHover = hover;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Ending the drag repaints, so the thumb drops its highlighted colour.
            dragStart = -1;
            Invalidate();
        }

        protected bool OnThumb(Point point)
        {
            // Uses the same zone test as hover, exposed to subclasses.
            return Maximum > 0 && point.X >= Width - Zone;
        }
    }
}
