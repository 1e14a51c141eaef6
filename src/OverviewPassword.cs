/*
 * Rates a password on a scale from 0 to 4 and shows the result as four bars and a label.
 * PasswordStrength.Score returns 0 below Minimum counted characters. Otherwise it starts at 1 and
 * adds one point each for letters with digits, for mixed case, and for a symbol or a length of at
 * least 14. Label and Tone turn that score into text and colour. StrengthMeter hooks onto a
 * TextField through Watch, scores the text on every change and repaints only when the score or the
 * "anything typed" flag differs.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia
{
    // Quatro faixas que enchem conforme a senha fica melhor. O critério é deliberadamente simples.
    static class PasswordStrength
    {
        public const int Minimum = 8;

        public const int Maximum = 64;

        public static int Score(string password)
        {
            // Length counts a surrogate pair as one character, so an emoji counts once. A null
            // password gives 0 and returns here before the foreach could read it.
            int length = Length(password);
            if (length < Minimum)
            {
                return 0;
            }

            bool letters = false, digits = false, upper = false, lower = false, symbols = false;
            foreach (char character in password)
            {
                // A letter with no case is neither upper nor lower, so it sets only letters.
                // Spaces, punctuation and emoji all fall through to symbols.
                if (char.IsLetter(character))
                {
                    letters = true;
                    if (char.IsUpper(character))
                    {
                        upper = true;
                    }
                    else if (char.IsLower(character))
                    {
                        lower = true;
                    }
                }
                else if (char.IsDigit(character))
                {
                    digits = true;
                }
                else
                {
                    symbols = true;
                }
            }

            // Example: "Abcdefg1" has 8 characters, letters with digits and both cases, but no
            // symbol and fewer than 14 characters, so the score is 1+1+1 = 3 ("Boa").
            int score = 1;
            if (letters && digits)
            {
                score++;
            }
            if (upper && lower)
            {
                score++;
            }
            // A length of 14 or more counts the same as having a symbol.
            if (symbols || length >= 14)
            {
                score++;
            }
            return score;
        }

        public static string Label(int score)
        {
            switch (score)
            {
                case 1:
                    return "Fraca";
                case 2:
                    return "Razoável";
                case 3:
                    return "Boa";
                case 4:
                    return "Forte";
                default:
                    // Score 0 and any value outside 1–4 give an empty label.
                    return "";
            }
        }

        public static Color Tone(int score)
        {
            switch (score)
            {
                case 1:
                    return Ui.Red;
                case 2:
                    return Ui.Accent;
                case 3:
                    return Ui.Mix(Ui.Green, Ui.Accent, 0.55f);
                default:
                    // The default covers 4 and also 0. At 0 the meter lights no bars and does not
                    // use this tone for its note.
                    return Ui.Green;
            }
        }

        // Conta caracteres como foram digitados: um par substituto vale um só.
        public static int Length(string password)
        {
            if (password == null)
            {
                return 0;
            }

            int count = 0;
            for (int index = 0; index < password.Length; index++)
            {
                // A lone or reversed surrogate fails this test and is counted as one character on
                // its own.
                if (char.IsHighSurrogate(password[index])
                    && index + 1 < password.Length
                    && char.IsLowSurrogate(password[index + 1]))
                {
                    index++;
                }
                count++;
            }
            return count;
        }
    }

    sealed class StrengthMeter : Surface
    {
        const string Rule = "Use de 8 a 64 caracteres";

        int score;
        bool typed;

        public StrengthMeter()
        {
            Size = new Size(364, 16);
        }

        public int Score
        {
            get { return score; }
        }

        public void Watch(TextField field)
        {
            // The typed flag uses the raw UTF-16 length, but it only matters whether that length
            // is zero or not.
            field.TextChanged += delegate { Set(PasswordStrength.Score(field.Text), field.Text.Length > 0); };
        }

        void Set(int value, bool any)
        {
            // Skips the repaint when neither the score nor the typed flag changed.
            if (value == score && any == typed)
            {
                return;
            }
            score = value;
            typed = any;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Font font = Ui.Sans(12);
            string note = score > 0 ? PasswordStrength.Label(score) : Rule;
            // The note's space is measured on Rule, not on the current note, so the bars keep the
            // same width as the label changes.
            int noteWidth = Ui.Measure(Rule, font);
            float track = Width - noteWidth - 16;
            // Four bars with three 6-pixel gaps: slot = (track − 18) / 4.
            float slot = (track - 3 * BarGap) / 4f;
            Color tone = PasswordStrength.Tone(score);
            for (int index = 0; index < 4; index++)
            {
                Ui.Fill(g, new RectangleF(index * (slot + BarGap), Height / 2f - 2, slot, 4), 2,
                    index < score ? tone : Ui.Track);
            }

            // Coloured by strength once scored. Below the minimum, the rule text is Faint if
            // something was typed and Muted if the field is empty.
            Color noteColor = score > 0 ? tone : (typed ? Ui.Faint : Ui.Muted);
            Ui.Middle(g, note, font, noteColor, Width - Ui.Measure(note, font), Height / 2);
        }

        const int BarGap = 6;
    }
}
