using System;
using System.Windows.Forms;

namespace DaldaRia
{
    // Base of every hand-painted panel: double-buffered, repainted on resize, erased with its
    // solid BackColor, and out of the tab order unless a subclass opts in.
    internal class Surface : Control
    {
        public Surface()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }
    }

    // Base of button-like controls. Tracks hover, press and keyboard focus for painting, and
    // raises Click from the mouse or from Enter/Space released while focused.
    internal class Clickable : Surface
    {
        private bool hover, pressed;
        // The key whose release clicks; None when no Enter/Space went down here.
        private Keys armed = Keys.None;

        public Clickable()
        {
            SetStyle(ControlStyles.Selectable, true);
            // Two quick clicks are two clicks; a subclass that wants DoubleClick turns it on.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
        }

        protected bool Hover
        {
            get { return hover; }
            set { if (hover != value) { hover = value; Invalidate(); } }
        }

        protected bool Pressed { get { return pressed; } }

        // Focused and showing focus cues, so a mouse click does not draw the keyboard ring.
        protected bool FocusRing { get { return Focused && ShowFocusCues; } }

        private void Press(bool value)
        {
            if (pressed != value) { pressed = value; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs e) { Hover = true; base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Press(false); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) Press(true);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            Press(false);
            base.OnMouseUp(e);
        }

        // A KeyDown a subclass has already handled is left to it; only the release of the same
        // key clicks, so auto-repeat fires once.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled && e.Modifiers == Keys.None && (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space))
            {
                armed = e.KeyCode;
                e.Handled = true;
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (armed != Keys.None && e.KeyCode == armed)
            {
                armed = Keys.None;
                if (Enabled) OnClick(EventArgs.Empty);
            }
            base.OnKeyUp(e);
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }

        protected override void OnLostFocus(EventArgs e)
        {
            armed = Keys.None;
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnChangeUICues(UICuesEventArgs e) { Invalidate(); base.OnChangeUICues(e); }

        // Mono sends no MouseLeave to a control that is hidden or disabled (a modal dialog
        // disables the window) under the pointer, so hover would stay lit once it shows again.
        // On enabling, hover follows the pointer, since no MouseEnter comes for a pointer at rest.
        protected override void OnEnabledChanged(EventArgs e)
        {
            if (!Enabled) { Press(false); armed = Keys.None; }
            Hover = Enabled && Visible && IsHandleCreated && ClientRectangle.Contains(PointToClient(MousePosition));
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            if (!Visible) { Hover = false; Press(false); }
            base.OnVisibleChanged(e);
        }
    }
}
