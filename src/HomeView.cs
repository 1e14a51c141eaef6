/*
 * Shows the signed-in account's characters as a paged row of cards ending in a create card, plus
 * two summary tiles for news and file verification. Prepare works out one of five display blocks
 * from Flow.Current and Flow.Busy. It then reuses a growing pool of card controls, builds the
 * navigable row, clamps the page, and sets visibility, enabled state and tab order. Turn and the
 * key handler Step move the page and call Sync, while card and button events send choices back
 * into Flow or raise OpenArea and OpenSheet. OnPaint draws what the block needs behind the child
 * controls: skeleton cards, the empty or failed panel, and a one-line message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DaldaRia {
    internal sealed class HomeView : ScreenView {
        public static readonly Size CardSize = new Size(148, 256);
        /// <summary>
        /// None means no account. Loading and Failed both mean the characters are not loaded, split
        /// by whether Flow is busy. Empty and Grid mean they are loaded, with zero or some
        /// characters.
        /// </summary>
        private enum Block { None, Grid, Loading, Failed, Empty }
        /// <summary>
        /// PerRow is how many row slots fit on one page. page is the row index of the leftmost
        /// visible slot, so slot i sits at x = Pad + (i - page) * (CardSize.Width + Gap).
        /// </summary>
        private const int Pad = 28, Head = 64, CardTop = 92, Gap = 16, PerRow = 6;
        private const int MessageTop = 364;
        private const int SummaryTop = 404, SummaryHeight = 84, Zoom = 3, Picture = 200;
        /// <summary>
        /// Hidden cards created up front. AddCard grows the pool when an account has more
        /// characters, and cards are never removed.
        /// </summary>
        private const int Prepared = 5;
        private static int PanelText { get { return 292; } }
        /// <summary>
        /// Spans the width minus Pad on both sides (56 pixels in total) at card height; the empty
        /// and failed panels are drawn here.
        /// </summary>
        private Rectangle Panel { get { return new Rectangle(Pad, CardTop, Width - 56, CardSize.Height); } }
        public const string Heading = "Escolha seu personagem";
        public const string Hint = "Clique para escolher e duas vezes para jogar.";
        private const string Loading = "Carregando seus personagens...";
        /// <summary>
        /// row holds, in display order, the character cards in use followed by the create card when
        /// another character may be made. Paging and key steps index into row, not into cards.
        /// </summary>
        private readonly List<CharacterCard> cards = new List<CharacterCard>(), row = new List<CharacterCard>();
        private readonly CharacterCard create = new CharacterCard(CardKind.Create, CardSize, Zoom);
        private readonly TextButton reload = new TextButton("Atualizar");
        private readonly PageButton previous = new PageButton(false), next = new PageButton(true);
        private readonly AccentButton first = new AccentButton("Criar personagem");
        private readonly OutlineButton retry = new OutlineButton("Tentar de novo", Glyph.Refresh);
        private readonly SummaryCard news = new SummaryCard(Icon.News, "NOVIDADES", "Última novidade");
        private readonly SummaryCard check = new SummaryCard(Icon.Shield, "VERIFICAÇÃO", "Estado da verificação");
        private readonly Ticker spin;
        private readonly SpriteRepaint repaint;
        private readonly ToolTip tip = new ToolTip();
        private Block block;
        private int page;
        /// <summary>
        /// The selection last scrolled into view, so a page turned away from it is not pulled back
        /// until the selection changes.
        /// </summary>
        private string revealed = "";
        /// <summary>
        /// reloading marks a refresh started here, so the reload button spins only for it.
        /// focusWhileLoading carries across Loading passes of Prepare whether focus was inside the
        /// view.
        /// </summary>
        private bool reloading, focusWhileLoading;
        private List<ChangelogEntry> entries = new List<ChangelogEntry>();
        private LoadState newsState;

        public HomeView(AccountFlow flow) : base(flow) {
            for (int i = 0; i < Prepared; i++) AddCard();
            Controls.Add(create);
            foreach (Control it in new Control[] { reload, previous, next, first, retry, news, check }) Controls.Add(it);
            create.Picked += picked => Flow.GoCreateCharacter();
            create.Moved += Step;
            first.Click += delegate { Flow.GoCreateCharacter(); };
            reload.Click += delegate { Reload(); };
            retry.Click += delegate { Reload(); };
            previous.Click += delegate { Turn(-1); };
            next.Click += delegate { Turn(1); };
            news.Click += delegate { if (OpenArea != null) OpenArea(Area.Novidades); };
            check.Click += delegate { if (OpenArea != null) OpenArea(Area.Verificacao); };
            // Invalidates only the 24-pixel square holding the spinning icon painted at
            // MessageTop, not the whole view.
            spin = new Ticker(this, delegate { Invalidate(new Rectangle(Pad, 362, 24, 24)); });
            repaint = new SpriteRepaint(this, delegate { foreach (CharacterCard it in cards) if (it.Visible) it.Invalidate(); });
            // Requested once at construction with the same size OnPaint uses; the returned image
            // is not kept here.
            Art.Get("vazio_personagens", new Size(Picture, Picture));
            Disposed += delegate { tip.Dispose(); };
            // These starting states match what ShowNewsState and SetVerification produce while
            // loading and while working.
            news.Set("", "Carregando novidades...", Ui.Muted, false, true, true);
            check.Set("", "Verificando arquivos", Ui.Accent, false, true, false);
            // These two buttons keep Ui.Raised because OnBackColorChanged skips them.
            first.BackColor = retry.BackColor = Ui.Raised;
        }

        public event Action<Area> OpenArea = delegate { };
        public event Action<string> OpenSheet = delegate { };

        private CharacterCard AddCard() {
            CharacterCard it = new CharacterCard(CardKind.Choice, CardSize, Zoom) { BackColor = BackColor, Visible = false };
            // A new card copies the first card's tab-stop setting, so cards added later behave
            // like existing ones; the first card ever added is a tab stop.
            it.TabStop = it.SheetButton.TabStop = cards.Count == 0 || cards[0].TabStop;
            tip.SetToolTip(it.SheetButton, "Ver ficha");
            // Selects the character before raising OpenSheet, so Flow's selection matches the
            // sheet. A card with no character ignores the request.
            it.SheetRequested += item => {
                if (item.Character == null) return;
                Flow.Select(item.Character.Name);
                OpenSheet(item.Character.Name);
            };
            it.Picked += item => { if (item.Character != null) Flow.Select(item.Character.Name); };
            // Activated selects and then activates through the base class; Picked above only
            // selects.
            it.Activated += item => {
                if (item.Character == null) return;
                Flow.Select(item.Character.Name);
                Activate(item.Character.Name);
            };
            it.Moved += Step;
            cards.Add(it);
            Controls.Add(it);
            return it;
        }
        /// <summary>
        /// Ignored when there is no account or Flow is busy. Otherwise it asks Flow to switch to
        /// the same account again and sets reloading, so Prepare spins the reload button while Flow
        /// stays busy. The returned value goes to GC.KeepAlive and is not awaited.
        /// </summary>
        private void Reload() {
            if (Flow.Current == null || Flow.Busy) return;
            reloading = true;
            GC.KeepAlive(Flow.SwitchTo(Flow.Current.Name));
        }
        public void NewsLoading() { newsState = LoadState.Loading; ShowNewsState(); }
        public void NewsFailed() { newsState = LoadState.Failed; ShowNewsState(); }
        /// <summary>
        /// A null list is treated as empty, and only its first entry is ever displayed.
        /// </summary>
        public void ShowNews(List<ChangelogEntry> list) {
            entries = list ?? new List<ChangelogEntry>();
            newsState = entries.Count > 0 ? LoadState.Ready : LoadState.Empty;
            ShowNewsState();
        }
        public bool HasNews { get { return newsState == LoadState.Ready; } }
        /// <summary>
        /// Maps newsState onto SummaryCard.Set, whose last three flags are dot, spinner and quiet.
        /// Ready shows the first entry's date as meta and its title in full text colour. Empty and
        /// Failed show a muted, quiet line, and any other state shows the loading spinner.
        /// </summary>
        private void ShowNewsState() {
            switch (newsState) {
                case LoadState.Ready: { ChangelogEntry top = entries[0]; news.Set(EntryLayout.Date(top), top.title, Ui.Text, false, false, false); break; }
                case LoadState.Empty: news.Set("", "Nenhuma novidade por enquanto", Ui.Muted, false, false, true); break;
                case LoadState.Failed: news.Set("", "Não foi possível carregar as novidades.", Ui.Muted, false, false, true); break;
                default: news.Set("", "Carregando novidades...", Ui.Muted, false, true, true); break;
            }
        }
        /// <summary>
        /// While working the tile shows a spinner, otherwise a dot in tone. It is never quiet, so
        /// the text keeps the stronger font.
        /// </summary>
        public void SetVerification(string text, string meta, Color tone, bool working) {
            check.Set(meta, text, tone, !working, working, false);
        }

        protected override void OnBackColorChanged(EventArgs e) {
            base.OnBackColorChanged(e);
            // Children follow the view's background, except first and retry, which keep the
            // Ui.Raised colour set in the constructor.
            foreach (Control it in Controls) if (it != first && it != retry) it.BackColor = BackColor;
        }
        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            // Header buttons are right-aligned and centred in the 64-pixel header: reload sits 24
            // pixels from the right edge, next Gap to its left, and previous 4 pixels left of
            // next.
            reload.Location = new Point(Width - 24 - reload.Width, (Head - reload.Height) / 2);
            next.Location = new Point(reload.Left - Gap - next.Width, (Head - next.Height) / 2);
            previous.Location = new Point(next.Left - 4 - previous.Width, next.Top);
            // The two tiles share the width inside the side padding, and the right one takes the
            // remainder so odd widths fill exactly. For Width 1001, each is (1001 - 56 - 16) / 2 =
            // 464: news spans 28 to 492, and check starts at 508 with width 465.
            int each = (Width - 56 - Gap) / 2;
            news.Bounds = new Rectangle(Pad, SummaryTop, each, SummaryHeight);
            check.Bounds = new Rectangle(Pad + each + Gap, SummaryTop, Width - 56 - each - Gap, SummaryHeight);
            first.Location = new Point(PanelText, 238);
            retry.Location = new Point(PanelText, 238);
        }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); Spin(); }
        /// <summary>
        /// spin can still be null if this runs before the constructor assigns it. The ticker runs
        /// only while visible, loading, and with animations enabled.
        /// </summary>
        private void Spin() { if (spin != null) spin.Running = Visible && block == Block.Loading && Native.Animations; }

        /// <summary>
        /// Rebuilds all layout state from Flow, so it can run repeatedly. before keeps the previous
        /// block, which is how the end of loading is detected.
        /// </summary>
        protected override void Prepare() {
            bool focused = ContainsFocus;
            Block before = block;
            SignedAccount current = Flow.Current;
            List<CharacterInfo> list = current != null && current.Loaded ? current.Characters : new List<CharacterInfo>();
            // For example, an unloaded account gives Loading while Flow is busy and Failed once it
            // is not; a loaded account with no characters gives Empty.
            block = current == null ? Block.None : !current.Loaded ? (Flow.Busy ? Block.Loading : Block.Failed) : list.Count == 0 ? Block.Empty : Block.Grid;

            while (cards.Count < list.Count) AddCard();
            for (int i = 0; i < list.Count; i++) {
                cards[i].Set(list[i], list[i].Name == current.Selected);
                // The full name becomes a tooltip only when the card cuts its title, and the
                // tooltip is rewritten only when it changes.
                string tooltip = cards[i].TitleCut ? list[i].Name : "";
                if ((tip.GetToolTip(cards[i]) ?? "") != tooltip) tip.SetToolTip(cards[i], tooltip);
            }

            // A Limit of 0 puts no cap on the create card. Otherwise the create card is offered
            // while the count is below the limit, and its note reads like "3 de 5".
            bool more = block == Block.Grid && (current.Limit == 0 || list.Count < current.Limit);
            create.Note = current != null && current.Limit > 0 ? list.Count + " de " + current.Limit : "";
            row.Clear();
            if (block == Block.Grid) row.AddRange(cards.Take(list.Count));
            if (more) row.Add(create);
            int slots = row.Count;

            string selected = current == null ? "" : current.Selected;
            int at = list.FindIndex(delegate(CharacterInfo item) { return item.Name == selected; });
            // Scrolls only when the selection changed and is in the list: a selection left of the
            // page becomes the first slot, one right of it the last. With PerRow 6, page 0 and
            // selected index 7, page becomes 2, showing slots 2 to 7.
            if (selected != revealed && at >= 0) {
                if (at < page) page = at;
                else if (at >= page + PerRow) page = at - PerRow + 1;
            }
            revealed = selected;
            // Clamps page to [0, slots - PerRow]. With fewer slots than PerRow the upper bound is
            // negative, so page becomes 0.
            page = Math.Max(0, Math.Min(page, slots - PerRow));

            // Cards not in row get index -1 and, since page is never negative, stay hidden.
            foreach (CharacterCard it in cards.Concat(new[] { create })) {
                int index = row.IndexOf(it);
                bool on = index >= page && index < page + PerRow;
                if (on) it.Location = new Point(Pad + (index - page) * (CardSize.Width + Gap), CardTop);
                it.Visible = on;
            }
            // The paging buttons appear only when the row overflows one page.
            previous.Visible = next.Visible = slots > PerRow;
            previous.Enabled = page > 0;
            next.Enabled = page + PerRow < slots;
            first.Visible = block == Block.Empty;
            retry.Visible = block == Block.Failed;
            // Cleared once Flow is idle, so a later busy period started elsewhere does not spin
            // the button.
            if (!Flow.Busy) reloading = false;
            reload.Enabled = current != null && !Flow.Busy;
            reload.Spinning = reloading && Flow.Busy;
            // Tab order is reassigned on every pass, so cards added by AddCard fall between the
            // paging buttons and the create card.
            int order = 0;
            foreach (Control it in new Control[] { reload, previous, next }.Concat(cards)
                .Concat(new Control[] { create, first, retry, news, check })) it.TabIndex = order++;

            Spin();
            // While loading, this only records whether focus was inside. When loading ends and
            // focus was there at any point, FocusFirst places it, since TakesFocus is false during
            // Loading.
            if (block == Block.Loading) { focusWhileLoading |= focused; return; }
            if (before == Block.Loading && (focusWhileLoading || focused)) { focusWhileLoading = false; FocusFirst(); }
            focusWhileLoading = false;
        }
        /// <summary>
        /// page may leave its range here; the clamp lives in Prepare.
        /// </summary>
        private void Turn(int step) { page += step; Sync(); }
        /// <summary>
        /// Left and Up move one slot back in row order, Right and Down one forward, and Home and
        /// End jump to the ends. Cards not in row, out-of-range targets and no movement are
        /// ignored. The page scrolls just enough to show the target, a character target becomes
        /// Flow's selection, and focus moves to the target after Sync.
        /// </summary>
        private void Step(CharacterCard from, Keys key) {
            int begin = row.IndexOf(from), target = begin;
            switch (key) {
                case Keys.Left: case Keys.Up: target = begin - 1; break;
                case Keys.Right: case Keys.Down: target = begin + 1; break;
                case Keys.Home: target = 0; break;
                case Keys.End: target = row.Count - 1; break;
            }
            if (begin < 0 || target < 0 || target >= row.Count || target == begin) return;
            CharacterCard it = row[target];
            if (target < page) page = target;
            else if (target >= page + PerRow) page = target - PerRow + 1;
            if (it.Character != null) Flow.Select(it.Character.Name);
            Sync();
            it.Select();
        }
        protected override void Submit() {
            SignedAccount current = Flow.Current;
            // An empty selection does nothing.
            if (current != null && current.Selected.Length > 0) Activate(current.Selected);
        }
        public override void Fill(string key, string value) { }
        public void FocusCard(string name) {
            CharacterCard it = cards.FirstOrDefault(delegate(CharacterCard item) { return item.Visible && item.Character != null && item.Character.Name == name; });
            if (it != null) it.Select(); else FocusFirst();
        }
        /// <summary>
        /// Focus goes, in order of preference, to the visible chosen card, then any visible card,
        /// then the first-character button, the retry button, and finally the create card.
        /// </summary>
        public override void FocusFirst() {
            Control target = cards.FirstOrDefault(delegate(CharacterCard card) { return card.Visible && card.Chosen; })
                ?? cards.FirstOrDefault(delegate(CharacterCard card) { return card.Visible; }) ?? (first.Visible ? (Control)first : retry.Visible ? (Control)retry : create.Visible ? (Control)create : null);
            if (target != null) target.Select();
        }
        /// <summary>
        /// Loading and None report nothing focusable.
        /// </summary>
        public override bool TakesFocus { get { return block == Block.Grid || block == Block.Empty || block == Block.Failed; } }

        /// <summary>
        /// Child controls draw the cards and buttons. This paints the header, the block-specific
        /// background and the status line beneath them.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Shell.PaintHeader(g, Icon.Home, Heading, "", Width);
            switch (block) {
                case Block.Loading: PaintLoading(g); break;
                case Block.Empty: {
                    PaintPanel(g, "Nenhum personagem ainda", "Crie seu primeiro personagem para começar a aventura no LanveBex.");
                    // The picture is centred vertically in the card-height panel, at y = CardTop +
                    // (256 - 200) / 2 = 120.
                    g.DrawImage(Art.Get("vazio_personagens", new Size(Picture, Picture)), new Rectangle(Pad + 28, CardTop + (CardSize.Height - Picture) / 2, Picture, Picture));
                    SignedAccount current = Flow.Current;
                    if (current != null && current.Limit > 0) Ui.Middle(g, "Esta conta pode ter até " + current.Limit + " personagens.", Ui.Sans(12.5f), Ui.Faint, PanelText, 306);
                    break;
                }
                case Block.Failed: PaintPanel(g, "Não foi possível carregar seus personagens", FailedText); PaintWarning(g, new RectangleF(118, CardTop + (CardSize.Height - 76) / 2f, 76, 76)); break;
            }
            Color ink;
            string message = Message(out ink);
            if (message.Length == 0) return;
            Font font = Ui.Sans(13f);
            int x = Pad;
            if (block == Block.Loading) {
                // While the ticker runs, the icon turns one eased full revolution per Cycle(1.1)
                // period; otherwise it stays upright. The text then starts 26 pixels further
                // right.
                Icons.Pokeball(g, new RectangleF(Pad + 1, MessageTop + 1, 16, 16), spin.Running ? 360f * Ui.EaseInOut(spin.Cycle(1.1)) : 0f);
                x = Pad + 26;
            }
            // The line is centred vertically on MessageTop + 9 and gets an ellipsis at the right
            // padding.
            Ui.Draw(g, message, font, ink, new Rectangle(x, MessageTop + 9 - Ui.Cell(font) / 2, Width - Pad - x, Ui.Cell(font)), TextFormatFlags.EndEllipsis);
        }
        private string FailedText { get { return Flow.ErrorCode.Length > 0 ? Flow.ErrorText : "Não foi possível falar com o serviço de contas. Tente de novo em instantes."; } }
        /// <summary>
        /// Loading always shows its own text, while Failed and None show nothing. Otherwise a
        /// non-empty MessageText wins; Empty shows MessageText even when it is empty, and Grid
        /// falls back to Hint in Ui.Faint.
        /// </summary>
        private string Message(out Color ink) {
            ink = Ui.Soft;
            if (block == Block.Loading) return Loading;
            if (block == Block.Failed || block == Block.None) return "";
            string custom = MessageText(out ink);
            if (custom.Length > 0 || block != Block.Grid) return custom;
            ink = Ui.Faint;
            return Hint;
        }
        private void PaintPanel(Graphics g, string title, string text) { Shell.PaintPanel(g, Panel, PanelText, title, text); }

        /// <summary>
        /// Paints a tinted halo, then a ring inset by half its 1.5-pixel stroke so it stays inside
        /// disc. An exclamation bar runs from 16 above to 4 below the centre, with a 5-pixel dot
        /// beneath it.
        /// </summary>
        public static void PaintWarning(Graphics g, RectangleF disc) {
            using (SolidBrush halo = new SolidBrush(Ui.Mix(Ui.RedFill, Ui.Raised, 0.16f))) g.FillEllipse(halo, disc);
            using (Pen ring = new Pen(Ui.Mix(Ui.Red, Ui.Raised, 0.5f), 1.5f)) g.DrawEllipse(ring, RectangleF.Inflate(disc, -0.75f, -0.75f));
            float cx = disc.X + disc.Width / 2, cy = disc.Y + disc.Height / 2;
            using (Pen bar = Ui.Stroke(Ui.Red, 4f, true)) g.DrawLine(bar, cx, cy - 16, cx, cy + 4);
            using (SolidBrush dot = new SolidBrush(Ui.Red)) g.FillEllipse(dot, cx - 2.5f, cy + 11, 5, 5);
        }

        /// <summary>
        /// Three skeleton cards sit at the real card positions. For the 148-pixel width, top is 92
        /// + 8 + (int)140.6 + 4 = 244, so the two bars start at y 252 and 275.
        /// </summary>
        private void PaintLoading(Graphics g) {
            for (int i = 0; i < 3; i++) {
                Rectangle card = new Rectangle(Pad + i * (CardSize.Width + Gap), CardTop, CardSize.Width, CardSize.Height);
                Ui.Fill(g, card, 12, Ui.Raised);
                Ui.Frame(g, card, 12, Ui.Border);
                Stage.Platform(g, new Rectangle(card.X, card.Y + 8, card.Width, card.Width), 0.22f);
                int top = card.Y + 8 + (int)(card.Width * 0.95f) + 4;
                Ui.Fill(g, new RectangleF(card.X + card.Width / 2f - 44, top + 8, 88, 12), 6, Ui.Track);
                Ui.Fill(g, new RectangleF(card.X + card.Width / 2f - 28, top + 31, 56, 10), 5, Ui.Hover);
            }
        }
    }
}
