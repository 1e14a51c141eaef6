/*
 * Draws a selectable card entirely in OnPaint. A Choice card shows a character with outfit figure,
 * optional companion creature, name, level, profession and login status; a Create card shows a
 * dashed tile with a plus sign; any other kind shows a caption and note. Callers feed data through
 * Set for characters or SetChoice for captions, and both skip the work when nothing changed.
 * Otherwise they ask Stage for sprites and repaint. Mouse and key input become the Picked,
 * Activated, SheetRequested and Moved events, and the owning layout acts on them. Choice cards
 * host a SheetButton that paints with the card's Fill and calls the card's RecheckHover.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia {

    // Cartão de personagem ou cartão para criar um.
    internal sealed class CharacterCard : Clickable {
        /// <summary>
        /// Fixed at construction; it picks the fonts, accessible role, fill, border and text
        /// layout, and whether a sheet button exists.
        /// </summary>
        public readonly CardKind Kind;
        /// <summary>
        /// Only Choice cards create it; it stays null otherwise, so every use checks for null
        /// first.
        /// </summary>
        private readonly SheetButton sheet;
        private const int Radius = 12;
        /// <summary>
        /// Top offset of the square stage box, also reused as the sheet button's position in the
        /// corner.
        /// </summary>
        private const int StageTop = 8;
        /// <summary>
        /// Size of the box the companion creature is drawn into, beside the trainer figure.
        /// </summary>
        private const int LeadWidth = 56;
        private const int LeadHeight = 58;
        public const string NoProfession = "Sem profissão";

        private CharacterInfo character;
        private bool chosen;
        private bool invalid;
        /// <summary>
        /// Holds Return or Space from OnKeyDown so OnKeyUp acts only when the same key was pressed
        /// while this card had focus.
        /// </summary>
        private Keys pressed = Keys.None;
        private Look look = new Look();
        private string title = "";
        private string note = "";
        /// <summary>
        /// Passed to Stage.Request and Stage.Figure for every outfit this card draws.
        /// </summary>
        private int scale;

        public CharacterInfo Character { get { return character; } }
        public bool Chosen { get { return chosen; } }
        public bool Invalid { get { return invalid; } }
        public string Title { get { return title; } }
        public Look Outfit { get { return look; } }
        /// <summary>
        /// LastSilhouette, LastLead and LastTrainerX are written during OnPaint and describe only
        /// the most recent paint.
        /// </summary>
        public bool LastSilhouette { get; private set; }
        public bool LastLead { get; private set; }
        public float LastTrainerX { get; private set; }
        public System.Windows.Forms.Control SheetButton { get { return sheet; } }

        // Quanto da profissão cabe no cartão.
        public string ProfessionShown {
            get {
                // The width of Width - 20 matches the 10-pixel side margins used by Centered.
                if (Kind != CardKind.Choice || character == null) return "";
                return ProfessionLine(character.Profession, ProfessionFont, Width - 20);
            }
        }
        private static Font ProfessionFont { get { return Ui.Sans(12.0f); } }

        public CharacterCard(CardKind kind, System.Drawing.Size size, int scale) {
            Kind = kind;
            this.scale = scale;
            // Size must be set before Stage.Prepare below, because StageBox is derived from Width;
            // a card 160 wide prepares a 160 by 160 stage.
            Size = size;
            SetStyle(ControlStyles.StandardDoubleClick, true);
            // Create acts as a push button; every other kind acts as a radio button among the
            // cards.
            AccessibleRole = kind == CardKind.Create ? AccessibleRole.PushButton : AccessibleRole.RadioButton;
            if (kind == CardKind.Create) {
                title = "Criar personagem";
                AccessibleName = title;
            }
            if (kind == CardKind.Choice) {
                sheet = new SheetButton(this);
                sheet.Location = new Point(StageTop, StageTop);
                // Clicks before Set has supplied a character are ignored.
                sheet.Click += delegate { if (character != null && SheetRequested != null) SheetRequested(this); };
                Controls.Add(sheet);
            }
            Stage.Prepare(StageBox.Size);
        }

        public event Action<CharacterCard> Picked;
        public event Action<CharacterCard> Activated;
        public event Action<CharacterCard> SheetRequested;
        // Setas, Home e End a partir deste cartão.
        public event Action<CharacterCard, Keys> Moved;

        public bool TitleCut {
            // True when the title is wider than the 20-pixel-narrower text column and will be cut.
            get { return Ui.Measure(title, TitleFont) > Width - 20; }
        }

        public void Set(CharacterInfo info, bool selected) {
            // When the same CharacterInfo object and selection arrive again, the method returns
            // without reloading, so edits made inside that same object are not picked up.
            bool same = ReferenceEquals(info, character) && selected == chosen;
            character = info;
            chosen = selected;
            if (same) return;
            // info must be non-null here; a missing Look falls back to a default so painting
            // always has an outfit.
            look = info.Look != null ? info.Look : new Look();
            title = info.Name;
            AccessibleName = info.Name;
            AccessibleDescription = "Nível " + info.Level;
            if (sheet != null) sheet.AccessibleName = "Ver ficha de " + info.Name;
            Stage.Request(look, scale);
            // The companion sprite is requested only when the character has a lead.
            if (info.Lead != null)
                Stage.RequestCreature(info.Lead.Looktype);
            Invalidate();
            if (sheet != null) sheet.Invalidate();
        }

        public void SetChoice(string caption, string detail, Look outfit, bool selected, bool wrong) {
            // The outfit is compared by reference, so a new Look with equal values still triggers
            // a reload; character is left untouched.
            if (title == caption && note == detail && ReferenceEquals(look, outfit)
                && chosen == selected && invalid == wrong) return;
            title = caption;
            note = detail;
            look = outfit;
            chosen = selected;
            invalid = wrong;
            AccessibleName = caption;
            Stage.Request(look, scale);
            Invalidate();
        }

        public string Note {
            get { return note; }
            set {
                // Null is stored as an empty string so PaintTexts can test note.Length directly.
                if (note == (value ?? "")) return;
                note = value ?? "";
                Invalidate();
            }
        }

        // ----- texto e geometria -----

        private Font TitleFont {
            get {
                if (Kind == CardKind.Create) return Ui.Semibold(14.0f);
                return Kind == CardKind.Choice ? Ui.Semibold(16.0f) : Ui.Semibold(15.0f);
            }
        }

        // A área do palco.
        private Rectangle StageBox { get { return new Rectangle(0, StageTop, Width, Width); } }
        /// <summary>
        /// Text starts 4 pixels below 95% of the stage square; with Width 160 that is 8 + 152 + 4 =
        /// 164.
        /// </summary>
        private int TextTop { get { return StageTop + (int)(Width * 0.95f) + 4; } }

        // ----- interação -----

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Taking focus on a left press lets arrow keys and Enter work right after a click.
            if (e.Button == MouseButtons.Left && CanSelect) Select();
        }

        /// <summary>
        /// StandardDoubleClick is set, so a double-click raises Picked on the first press and
        /// Activated on the second.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); if (Picked != null) Picked(this); }

        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && Activated != null) Activated(this);
        }

        protected override bool IsInputKey(Keys key) {
            // Claiming these keys as input keys stops dialog navigation from consuming them, so
            // they reach OnKeyDown.
            switch (key) {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                case Keys.Home:
                case Keys.End:
                case Keys.Space:
                case Keys.Return:
                    return true;
                default: return base.IsInputKey(key);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            switch (e.KeyCode) {
                case Keys.Home:
                case Keys.End:
                case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
                    // A navegação entre cartões fica com o layout.
                    if (e.Modifiers == 0 && Moved != null) { Moved(this, e.KeyCode); e.Handled = true; }
                    break;
                case Keys.Return:
                case Keys.Space:
                    // Nothing happens yet; the action waits for the matching key release.
                    if (e.Modifiers == 0) { pressed = e.KeyCode; e.Handled = true; }
                    break;
            }
            base.OnKeyDown(e);
        }
        // Enter e Espaço agem ao soltar a tecla.
        protected override void OnKeyUp(KeyEventArgs e) {
            if (pressed != Keys.None && e.KeyCode == pressed) {
                pressed = Keys.None;
                // Return on a Choice card activates; Space, or Return on other kinds, only picks.
                if (e.KeyCode == Keys.Return && Kind == CardKind.Choice) { if (Activated != null) Activated(this); return; }
                if (Picked != null) Picked(this);
            }
        }
        /// <summary>
        /// Forgets a pending key so a later release does not act on a press this card no longer
        /// owns.
        /// </summary>
        protected override void OnLostFocus(EventArgs e) { pressed = Keys.None; base.OnLostFocus(e); }
        // O botão de ficha precisa ser redesenhado à parte.
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); if (sheet != null) sheet.Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); RecheckHover(); }

        // Consulta direta da posição do cursor, também chamada quando ele
        // sai do botão de ficha.
        internal void RecheckHover() {
            // Reads the real cursor position, because moving onto the child SheetButton raises
            // MouseLeave on the card while the cursor is still inside it.
            bool inside = IsHandleCreated
                && ClientRectangle.Contains(PointToClient(System.Windows.Forms.Cursor.Position));
            // Even with no change, the sheet button repaints, since its background is drawn from
            // Fill.
            if (inside == Hover) { if (sheet != null) sheet.Invalidate(); return; }
            Hover = inside;
            Invalidate();
            if (sheet != null) sheet.Invalidate();
        }

        internal Color Fill {
            get {
                // Create tiles blend Raised with the parent background, with factor 0.9 on hover
                // and 0.55 otherwise; SheetButton reuses this colour so both surfaces agree.
                if (Kind == CardKind.Create)
                    return Ui.Mix(Ui.Raised, BackColor, Hover ? 0.9f : 0.55f);
                if (chosen) return Ui.Mix(Ui.Accent, Ui.Raised, 0.06f);
                return Hover ? Ui.NavHover : Ui.Raised;
            }
        }

        // ----- pintura -----

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Rectangle card = new Rectangle(0, 0, Width, Height);
            bool create = Kind == CardKind.Create;
            Color surface = Fill;
            Ui.Fill(g, card, Radius, surface);
            Glow(g);

            Rectangle stage = StageBox;
            float feet = Stage.FeetY(stage);
            // Reset on every paint so a card without a lead reports false.
            LastLead = false;

            if (create) {
                Stage.Platform(g, stage, Hover || FocusRing ? 0.5f : 0.3f);
                // The 46-pixel plus circle is centred horizontally and ends 16 pixels above the
                // feet line (feet - 62 + 46).
                PaintPlus(g, new RectangleF(Width / 2.0f - 23, feet - 62, 46, 46));
                LastSilhouette = false;
            } else {
                Stage.Platform(g, stage, 1.0f);
                LeadInfo lead = Kind == CardKind.Choice && character != null
                    ? character.Lead : null;
                // With a companion, the trainer moves to 40% of the width and the creature sits at
                // 74%; at Width 160 they are at 64 and 118.
                float trainerX = lead != null ? Width * 0.4f : Width / 2.0f;
                if (lead != null)
                    LastLead = PaintLead(g, lead, surface, feet);
                LastTrainerX = trainerX;
                LastSilhouette = Stage.Figure(g, look, scale, trainerX, feet);
            }

            PaintTexts(g);
            PaintBorder(g, card);
            if (chosen) {
                // A 20-pixel badge placed 10 pixels from the right edge, level with the sheet
                // button on the left.
                RectangleF badge = new RectangleF(Width - 30, StageTop + 2, 20, 20);
                using (SolidBrush brush = new SolidBrush(Ui.Accent))
                    g.FillEllipse(brush, badge);
                Icons.Draw(g, Icon.Check, RectangleF.Inflate(badge, -3, -3), Ui.AccentInk);
            }
        }

        // A criatura amansada ao lado do treinador.
        private bool PaintLead(Graphics g, LeadInfo lead, Color fill, float feet) {
            // The box is centred on originX, and its bottom is 4 pixels above the feet line.
            int originX = (int)Math.Round(Width * 0.74f);
            int baseY = (int)Math.Round(feet) - 4;
            Rectangle box = new Rectangle(originX - LeadWidth / 2, baseY - LeadHeight, LeadWidth, LeadHeight);
            Rectangle drawn;
            bool silhouette = Stage.Creature(g, lead.Looktype, box, false, out drawn);
            // When Stage reports a silhouette, a ball is drawn in its place and false is returned,
            // so LastLead is true only for a real creature.
            if (silhouette) {
                Stage.Ball(g, new RectangleF(originX - 10, baseY - 22, 20, 20), Ui.Mix(Ui.Track, fill, 0.5f));
                return false;
            }
            if (lead.Shiny)
                Icons.Draw(g, Icon.Sparkle, new RectangleF(Math.Min(Width - 16, drawn.Right - 4),
                    Math.Max(4, drawn.Y - 8), 12, 12), Ui.Accent);
            return true;
        }

        // Profissão por extenso, cortada no rabo quando não cabe, preservando
        // o "nv. N" que é o dado útil de leitura.
        public static string ProfessionLine(ProfessionBrief profession, Font font, int room) {
            // Tries three forms in turn: the full text, then the name with " nv. N", then the name
            // cut one character at a time plus an ellipsis. For "Ferreiro" level 7 that gives
            // "Ferreiro, nível 7", then "Ferreiro nv. 7", then "Ferreir… nv. 7" and shorter.
            // TrimEnd keeps a space from sitting before the ellipsis. The loop stops at one
            // character even if the text is still too wide.
            if (profession == null) return NoProfession;
            string full = profession.Name + ", nível " + profession.Level;
            if (Ui.Measure(full, font) <= room) return full;
            string tail = " nv. " + profession.Level;
            string name = profession.Name;
            if (Ui.Measure(name + tail, font) <= room) return name + tail;
            while (name.Length > 1 && Ui.Measure(name.TrimEnd() + "…" + tail, font) > room)
                name = name.Substring(0, name.Length - 1);
            return name.TrimEnd() + "…" + tail;
        }

        private void Glow(Graphics g) {
            // The box spans 8% to 92% of the width, starting 20% of the width below StageTop; the
            // last argument is 46 when chosen, 20 on hover and 11 otherwise.
            RectangleF box = new RectangleF(Width * 0.08f, StageTop + Width * 0.2f,
                Width * 0.84f, Width * 0.72f);
            Stage.Glow(g, box, chosen ? Ui.Accent : Ui.Text, chosen ? 46 : (Hover ? 20 : 11));
        }

        private void PaintPlus(Graphics g, RectangleF circle) {
            Color tone = Hover || FocusRing ? Ui.Accent : Ui.Control;
            using (SolidBrush fill = new SolidBrush(Ui.Mix(tone, BackColor, 0.08f)))
                g.FillEllipse(fill, circle);
            using (Pen pen = Ui.Stroke(tone, 1.6f, true)) {
                g.DrawEllipse(pen, circle);
                float x = circle.X + circle.Width / 2, y = circle.Y + circle.Height / 2;
                // Each arm of the plus reaches 8 pixels from the centre.
                g.DrawLine(pen, x - 8, y, x + 8, y);
                g.DrawLine(pen, x, y - 8, x, y + 8);
            }
        }

        private void PaintTexts(Graphics g) {
            int top = TextTop;
            // Na escolha cabem nome, nível, profissão e data sem cortar.
            if (Kind == CardKind.Choice && character != null) {
                // Rows sit at offsets 14, 35, 55 and 76 below TextTop.
                Centered(g, title, TitleFont, chosen ? Ui.Text : Ui.Value, top + 14);
                Centered(g, "Nível " + character.Level, Ui.Mono(11.5f), Ui.Faint, top + 35);
                Centered(g, ProfessionShown, ProfessionFont,
                    character.Profession == null ? Ui.Faint : Ui.Soft, top + 55);
                // Status: ponto verde ao lado do texto quando online.
                string status = Format.LastLogin(character.Online, character.LastLogin, DateTime.Now);
                Font statusFont = character.Online ? Ui.Semibold(12.5f) : Ui.Sans(12.5f);
                if (character.Online) {
                    // Centres the dot and text as one group: the dot starts at left and the text
                    // starts Radius pixels later. At Width 160 with text 80 wide, left is 34 and
                    // the text spans 46 to 126.
                    int left = (Width - Ui.Measure(status, statusFont) - Radius) / 2;
                    using (SolidBrush green = new SolidBrush(Ui.Green))
                        g.FillEllipse(green, left, top + 76 - 3.5f, 7, 7);
                    Ui.Middle(g, status, statusFont, Ui.Green, left + Radius, top + 76);
                } else {
                    Centered(g, status, statusFont, Ui.Muted, top + 76);
                }
            } else if (Kind == CardKind.Create) {
                Centered(g, title, TitleFont, Hover || FocusRing ? Ui.Text : Ui.Value, top + 14);
                if (note.Length > 0)
                    Centered(g, note, Ui.Mono(11.5f), Ui.Faint, top + 36);
            } else {
                Centered(g, title, TitleFont, chosen ? Ui.Text : Ui.Value, top + 16);
                if (note.Length > 0)
                    Centered(g, note, Ui.Sans(12.5f), Ui.Muted, top + 40);
            }
        }

        // Uma linha centralizada no cartão.
        private void Centered(Graphics g, string text, Font font, Color color, int y) {
            // Leaves a 10-pixel margin on each side.
            Ui.CenteredLine(g, text, font, color, 10, Width - 20, y);
        }

        private void PaintBorder(Graphics g, Rectangle card) {
            if (Kind == CardKind.Create) {
                // The half-pixel inset puts the one-pixel dashed line on pixel centres.
                using (GraphicsPath path = Ui.Rounded(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Radius))
                using (Pen pen = new Pen(Hover || FocusRing ? Ui.Accent : Ui.Outline) { DashStyle = DashStyle.Dash })
                    g.DrawPath(pen, path);
            } else if (invalid || chosen) {
                // The 2-pixel pen is inset by 1 so the stroke stays inside the card; invalid's red
                // wins over chosen's accent.
                using (GraphicsPath path = Ui.Rounded(new RectangleF(1, 1, Width - 2, Height - 2), Radius - 1))
                using (Pen pen = new Pen(invalid ? Ui.Red : Ui.Accent, 2.0f))
                    g.DrawPath(pen, path);
            } else {
                Ui.Frame(g, card, Radius, Hover ? Ui.Outline : Ui.Border);
            }
            if (FocusRing)
                // O anel de foco é o quadro do cartão, deslocado para dentro.
                Ui.Frame(g, RectangleF.Inflate(card, -5, -5), Radius - 4,
                    chosen ? Ui.Mix(Ui.Accent, Ui.Raised, 0.7f) : Ui.Mix(Ui.Text, Ui.Raised, 0.6f));
        }
    }

    // Botão redondo, discreto, no canto: ver a ficha sem escolher o personagem.
    internal sealed class SheetButton : Clickable {
        /// <summary>
        /// The owning card, used for its Fill colour and for handing hover checks back.
        /// </summary>
        private readonly CharacterCard card;

        public SheetButton(CharacterCard card) {
            this.card = card;
            Size = new System.Drawing.Size(26, 26);
            AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            AccessibleName = "Ver ficha";
        }

        /// <summary>
        /// Leaving the button may put the cursor back over the card, which the card then checks
        /// itself.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); card.RecheckHover(); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color surface = card.Fill;
            // The square corners are painted with the card's fill so only the circle stands out.
            using (SolidBrush clear = new SolidBrush(surface)) g.FillRectangle(clear, ClientRectangle);
            // Shrinking by 1.5 keeps the stroked circle inside the 26 by 26 bounds.
            RectangleF circle = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            bool engaged = Hover || FocusRing;
            Color tone = engaged ? Ui.Accent : Ui.Text;
            using (SolidBrush fill = new SolidBrush(Ui.Mix(tone, surface, engaged ? 0.16f : 0.05f)))
                g.FillEllipse(fill, circle);
            using (Pen pen = new Pen(engaged ? Ui.Accent : Ui.Outline, FocusRing ? 1.5f : 1.0f))
                g.DrawEllipse(pen, circle);
            Icons.Draw(g, Icon.Info, RectangleF.Inflate(circle, -5.5f, -5.5f),
                engaged ? Ui.Accent : Ui.Control);
        }
    }
}
