/*
 * Draws a fixed number of digit boxes as one focusable control and keeps the entered code as a
 * string of at most Length digits. Keyboard, clipboard and mouse input all go through Set, which
 * trims to Length, clamps the caret, clears the red state when the content changes and raises
 * TextChanged. Edit adds the Completed signal when a change fills every box. The all flag marks a
 * whole-code selection that the next typed digit, paste or backspace replaces, and losing focus
 * drops it. Box computes each cell's rectangle, so painting and mouse hit testing share one
 * layout.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;

namespace DaldaRia
{
    /// <summary>
    /// Um código de dígitos em casas separadas, com um traço no meio entre as duas metades. Digitar avança
    /// sozinho, ctrl+v cola o código, setas e home/end movem o cursor, o mouse escolhe a casa. Quem valida
    /// continua sendo quem chama: <see cref="Invalid"/> só pinta de vermelho.
    /// </summary>
    internal sealed class CodeBoxes : Surface, IEntry
    {
        /// <summary>
        /// Gap is the space between neighbouring boxes, Middle replaces it at the split between the
        /// two halves, and Widest caps a box's width; Box uses all three, and OnPaint also compares
        /// Height against Widest to pick the font size.
        /// </summary>
        private const int Gap = 8;
        private const int Middle = 22;
        private const int Widest = 50;
        private readonly System.Windows.Forms.Timer blink;
        private readonly int length;
        /// <summary>
        /// Holds only the characters '0' to '9', never more than length of them.
        /// </summary>
        private string code = "";
        /// <summary>
        /// Ranges from 0 to code.Length, so it can sit one past the last filled box; when it equals
        /// length, no caret is drawn.
        /// </summary>
        private int caret;
        private bool invalid;
        /// <summary>
        /// True means the whole code is selected. SelectAll sets it only when there is at least one
        /// digit, and OnGotFocus sets it only when the code is full.
        /// </summary>
        private bool all;
        private bool caretOn = true;
        /// <summary>
        /// Reading the clipboard goes through this delegate; PasteClipboard swallows any exception
        /// it throws and pastes nothing.
        /// </summary>
        private Func<string> clipboard = delegate
        {
            return Clipboard.ContainsText() ? Clipboard.GetText() : "";
        };

        public CodeBoxes(int length)
        {
            // At least one box is required, because Box divides the available width by length.
            if (length < 1)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            this.length = length;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            // The accessible name comes from AccessibleName below, not from the Text property.
            SetStyle(ControlStyles.UseTextForAccessibility, false);
            AccessibleRole = AccessibleRole.Text;
            AccessibleName = "Código";
            Cursor = Cursors.IBeam;
            Size = new Size(364, 52);

            // The caret visibility flips on every tick; Restart keeps it solid right after an edit
            // or a move.
            blink = new System.Windows.Forms.Timer { Interval = 530 };
            blink.Tick += delegate { caretOn = !caretOn; Invalidate(); };
            Disposed += delegate { blink.Dispose(); };
        }

        /// <summary>
        /// Starting with an empty delegate lets Edit invoke Completed without a null check; Submit
        /// has no such default and is checked before it is raised.
        /// </summary>
        public event Action Completed = delegate { };

        /// <summary>Disparado pelo enter.</summary>
        public event EventHandler Submit;

        public int Length
        {
            get { return length; }
        }

        public int Caret
        {
            get { return caret; }
        }

        /// <summary>O que está escrito: só dígitos, no máximo <see cref="Length"/>.</summary>
        public string Code
        {
            get { return code; }
            // Non-digits are dropped and the result is cut to length; int.MaxValue is clamped to
            // code.Length, so the caret lands at the end. For example, "12-34" becomes "1234" with
            // the caret at 4. Because typed is false, no Completed is raised and the blink is not
            // restarted.
            set { Set(Digits(value), false, int.MaxValue); }
        }

        public bool Invalid
        {
            get { return invalid; }
            // Setting this only changes the paint; Set clears it again as soon as an edit actually
            // changes the code.
            set { invalid = value; Invalidate(); }
        }

        public void Clear()
        {
            // Empties the code and puts the caret on the first box; unlike an edit, this never
            // raises Completed.
            Set("", false, 0);
        }

        string IEntry.Text
        {
            get { return code; }
            set { Code = value; }
        }

        bool IEntry.Secret
        {
            get { return false; }
        }

        private static string Digits(string text)
        {
            StringBuilder kept = new StringBuilder();
            // A null input is treated as empty.
            foreach (char item in text ?? "")
            {
                if (item >= '0' && item <= '9')
                {
                    kept.Append(item);
                }
            }
            return kept.ToString();
        }

        private void Set(string next, bool typed, int at)
        {
            // Input that is too long is cut rather than rejected: with 6 boxes, "12345678" becomes
            // "123456".
            if (next.Length > length)
            {
                next = next.Substring(0, length);
            }

            bool changed = next != code;
            code = next;
            // Any change of content or caret through here ends the select-all state and shows the
            // caret solid until the next blink.
            all = false;
            caretOn = true;
            caret = Math.Max(0, Math.Min(at, code.Length));
            // A code marked invalid stays red until its content really changes, so re-pasting the
            // same code keeps it red.
            if (changed && invalid)
            {
                invalid = false;
            }
            Invalidate();
            if (changed)
            {
                OnTextChanged(EventArgs.Empty);
            }
            if (typed)
            {
                Restart();
            }
        }

        /// <summary>
        /// Uma edição vinda do teclado ou da cola; <see cref="Completed"/> sobe quando o código muda e fica
        /// inteiro.
        /// </summary>
        private void Edit(string next, int at)
        {
            string before = code;
            Set(next, true, at);
            // Completed fires only on a transition into a full code that differs from the previous
            // one; re-entering the same full code does not fire it again.
            if (code != before && code.Length == length)
            {
                Completed();
            }
        }

        /// <summary>
        /// Overwrites digits starting at the caret instead of inserting them. For example, with
        /// code "1234", caret 1 and digits "9", the result is "1" + "9" + "34" = "1934", with the
        /// caret at 2. Extra digits past length are cut by Set.
        /// </summary>
        private void Write(string digits)
        {
            if (all)
            {
                // With everything selected, the new digits replace the whole code.
                Edit(digits, digits.Length);
                return;
            }

            int at = Math.Min(caret, code.Length);
            // When all boxes are full and the caret is past the last one, the keystroke is
            // ignored.
            if (at >= length)
            {
                return;
            }
            Edit(code.Substring(0, at) + digits + (at + digits.Length < code.Length ? code.Substring(at + digits.Length) : ""), at + digits.Length);
        }

        public void Type(string text)
        {
            // Each digit is written on its own, so every digit advances the caret and any other
            // character is skipped.
            foreach (char item in text ?? "")
            {
                if (item >= '0' && item <= '9')
                {
                    Write(item.ToString());
                }
            }
        }

        public void Paste(string text)
        {
            string digits = Digits(text);
            // Text with no digits changes nothing, and the selection stays as it was.
            if (digits.Length == 0)
            {
                return;
            }
            // The whole code is replaced when it is selected, when the pasted digits fill every
            // box, or when the code is already full. Otherwise the digits overwrite from the
            // caret. For example, with 6 boxes, code "12", caret 2 and pasted "abc345", the result
            // is "12345".
            if (all || digits.Length >= length || code.Length >= length)
            {
                Edit(digits, digits.Length);
            }
            else
            {
                Write(digits);
            }
        }

        public void Backspace()
        {
            if (all)
            {
                Edit("", 0);
                return;
            }
            if (caret > 0)
            {
                // Removes the digit before the caret and moves the caret back onto that box; a
                // shorter code cannot raise Completed.
                Edit(code.Remove(caret - 1, 1), caret - 1);
            }
        }

        public void Delete()
        {
            // At or past the end of the code there is nothing to the right, so Delete acts as
            // Backspace and removes the digit before the caret. With a selection, it clears
            // everything.
            if (all || caret >= code.Length)
            {
                Backspace();
            }
            else
            {
                Edit(code.Remove(caret, 1), caret);
            }
        }

        public void SelectAll()
        {
            all = code.Length > 0;
            Invalidate();
        }

        public void MoveTo(int box)
        {
            all = false;
            // The caret cannot skip past empty boxes: with code "12", moving to box 4 leaves the
            // caret at 2.
            caret = Math.Max(0, Math.Min(box, code.Length));
            Restart();
            Invalidate();
        }

        private void Restart()
        {
            caretOn = true;
            // The timer runs only while focused; OnLostFocus stops it, and this does not restart
            // it.
            if (Focused)
            {
                blink.Stop();
                blink.Start();
            }
        }

        private void PasteClipboard()
        {
            string text = "";
            try
            {
                text = clipboard();
            }
            catch (Exception)
            {
            }
            Paste(text);
        }

        /// <summary>
        /// Claiming these keys as input makes them reach OnKeyDown instead of being taken by the
        /// form's dialog-key handling, such as focus movement.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left:
                case Keys.Right:
                case Keys.Home:
                case Keys.End:
                case Keys.Return:
                    return true;
                default:
                    return base.IsInputKey(keyData);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Ctrl+Alt combinations, which is also how AltGr arrives on Windows, are not treated
            // as shortcuts.
            bool control = (e.Control && !e.Alt);
            bool handled = true;
            switch (e.KeyCode)
            {
                case Keys.Back:
                    Backspace();
                    break;
                case Keys.Delete:
                    Delete();
                    break;
                case Keys.Left:
                    // With a selection, Left goes to the start. Otherwise the caret moves back one
                    // box, and MoveTo turns -1 into 0.
                    MoveTo(all ? 0 : caret - 1);
                    break;
                case Keys.Right:
                    // With a selection, Right goes to the end of the code. Otherwise caret+1 is
                    // clamped to code.Length by MoveTo.
                    MoveTo(all ? code.Length : caret + 1);
                    break;
                case Keys.Home:
                    MoveTo(0);
                    break;
                case Keys.End:
                    MoveTo(code.Length);
                    break;
                case Keys.Return:
                    if (Submit != null)
                    {
                        Submit(this, EventArgs.Empty);
                    }
                    break;
                case Keys.A:
                    if (control)
                    {
                        SelectAll();
                        break;
                    }
                    handled = false;
                    break;
                case Keys.V:
                    if (control)
                    {
                        PasteClipboard();
                        break;
                    }
                    handled = false;
                    break;
                case Keys.Insert:
                    if (e.Shift && !e.Control && !e.Alt)
                    {
                        PasteClipboard();
                        break;
                    }
                    handled = false;
                    break;
                default:
                    handled = false;
                    break;
            }

            if (handled)
            {
                // SuppressKeyPress keeps a character such as the one from Ctrl+V from reaching
                // OnKeyPress. Digit keys are not in the switch, so they still arrive there.
                e.Handled = e.SuppressKeyPress = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Digits arrive here as characters, so top-row and keypad keys alike go through Type.
            if (e.KeyChar >= '0' && e.KeyChar <= '9')
            {
                Type(e.KeyChar.ToString());
                e.Handled = true;
            }
            base.OnKeyPress(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Focus();
                int box = 0;
                // The boundary between two boxes is the midpoint of the gap between them, so a
                // click in the left half of a gap picks the left box. MoveTo then clamps the
                // result to the filled length.
                while (box < length - 1 && e.X >= (Box(box).Right + Box(box + 1).X) / 2)
                {
                    box++;
                }
                MoveTo(box);
            }
            base.OnMouseDown(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            // Focusing a full code selects it all, so the next digit or paste replaces it instead
            // of being ignored.
            if (code.Length == length)
            {
                all = true;
            }
            Restart();
            blink.Start();
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            blink.Stop();
            all = false;
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        /// <summary>
        /// Each box is as wide as an equal share of the width left after the gaps, capped at
        /// Widest, and the row is centred. Boxes in the second half shift right by Middle-Gap. For
        /// example, with 6 boxes and a width of 364: available = 364-32-22 = 310, box width = 50,
        /// row width = 354, offset = 5. Box 2 ends at 171 and box 3 starts at 193, a gap of 22.
        /// </summary>
        private RectangleF Box(int index)
        {
            int half = length / 2;
            float available = Width - Gap * (length - 2) - (length > 1 ? Middle : 0);
            float wide = Math.Min(Widest, available / length);
            float whole = wide * length + Gap * Math.Max(0, length - 2) + (length > 1 ? Middle : 0);
            float x = (Width - whole) / 2 + index * (wide + Gap) + (length > 1 && index >= half ? Middle - Gap : 0);
            return new RectangleF(x, 0, wide, Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // At the default height of 52, the larger 24-point font is used.
            Font digit = Ui.Display(Height >= Widest ? 24f : 22f);
            // The value -1 hides the caret mark when the control is unfocused, when the whole code
            // is selected, or when the caret is past the last box.
            int caretMark = (Focused && !all && caret < length) ? caret : -1;
            for (int index = 0; index < length; index++)
            {
                RectangleF cell = Box(index);
                bool filled = index < code.Length;
                bool current = index == caretMark;
                Ui.Fill(graphics, cell, 8f, all && Focused ? Ui.Mix(Ui.Accent, Ui.Raised, 0.2f) : Ui.Raised);
                // Frame colour priority: red when invalid, then accent for the caret's box, then a
                // tinted outline for filled boxes, then the plain outline for empty ones.
                Ui.Frame(graphics, cell, 8f, invalid ? Ui.Red : current ? Ui.Accent : filled ? Ui.Mix(Ui.Accent, Ui.Outline, 0.3f) : Ui.Outline);
                if (filled)
                {
                    Ui.Draw(graphics, code.Substring(index, 1), digit, Enabled ? Ui.Text : Ui.Faint, Rectangle.Round(cell), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else if (current && caretOn)
                {
                    // The caret is a one-pixel vertical bar, 6 pixels shorter than the font cell,
                    // drawn only in an empty box. On a filled box, only the accent frame marks the
                    // caret.
                    int mark = Ui.Cell(digit) - 6;
                    using (SolidBrush ink = new SolidBrush(Ui.Text))
                    {
                        graphics.FillRectangle(ink, (int)(cell.X + cell.Width / 2), Height / 2 - mark / 2, 1, mark);
                    }
                }
            }

            if (length > 1)
            {
                // The hyphen starts 7 pixels after the last box of the first half and is 8 wide.
                // That leaves 7 pixels before the next box, centring it in the 22-pixel Middle
                // gap.
                RectangleF before = Box(length / 2 - 1);
                using (SolidBrush hyphen = new SolidBrush(Ui.Off))
                {
                    graphics.FillRectangle(hyphen, before.Right + 7f, Height / 2f - 1f, 8f, 2f);
                }
            }
        }
    }
}
