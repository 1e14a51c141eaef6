/*
 * Displays one character's sheet: a fixed header with the back button, the name, an optional
 * online pill, two tab buttons and a reload button, then a painted identity panel on the left and
 * either the summary page or the Pokémon page on the right. Show records the name, origin and
 * account and asks AccountData for the detail, ShowTab fetches the Pokémon list only on the first
 * visit to that page, and ReadAgain asks for both again. Sync pushes the current state to the
 * child controls and sprite requests, then repaints. Shown and State ignore any loaded detail
 * whose DetailName is not the open name, and painting falls back to the account's character list
 * (Info) until the detail arrives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DaldaRia
{
    /// <summary>
    /// Ficha de um personagem. O topo fica parado no nome e, abaixo dele, ficam duas páginas — Resumo e Pokémon.
    /// Os dados vêm do detalhamento, que reflete o último salvamento do jogo.
    /// </summary>
    internal sealed class CharacterView : Surface
    {
        /// <summary>
        /// Summary and PokemonTab index both the tabs array and TabNames, and tab always holds one
        /// of them.
        /// </summary>
        public const int Summary = 0;
        public const int PokemonTab = 1;
        public const string SavedNote = "Dados do último salvamento do jogo";
        public const string LoadingText = "Carregando a ficha...";
        public const string FailedTitle = "Não foi possível carregar a ficha";
        public static readonly string[] TabNames = { "Resumo", "Pokémon" };

        /// <summary>
        /// Layout in pixels: the identity panel spans x 24 to 320, and the right column starts at
        /// RightLeft.
        /// </summary>
        private const int Pad = 24;
        private const int PanelTop = 80;
        private const int PanelWidth = 296;
        private const int PanelHeight = 404;
        private const int StageSize = 168;
        private const int Zoom = 3;
        private const int RightLeft = 340;
        private const int LeadWidth = 72;
        private const int LeadHeight = 76;
        /// <summary>
        /// FactKey is the x of the fact labels and loading spinner, FactValue the x of the values,
        /// and FactValue + FactRoom (148 + 152 = 300) is the right edge of the level bar and the
        /// fact rows.
        /// </summary>
        private const int FactKey = 44;
        private const int FactValue = 148;
        private const int FactStep = 19;
        private const int FactRoom = 152;

        /// <summary>Pedido para voltar à tela de onde a ficha foi aberta.</summary>
        public event Action Back = delegate() { };
        /// <summary>
        /// The field is public so callers can reach the button; Sync sets its Enabled and Spinning.
        /// </summary>
        public readonly TextButton Reload = new TextButton("Atualizar");

        /// <summary>O personagem aberto agora. Vazio quando nenhum está aberto.</summary>
        public string Character { get { return name; } }
        /// <summary>De onde o personagem foi aberto por último.</summary>
        public Area From { get { return from; } }
        /// <summary>A conta cuja ficha está na tela.</summary>
        public string Account { get { return account; } }
        /// <summary>Em qual página está.</summary>
        public int Tab { get { return tab; } }

        /// <summary>Uma ficha de pé.</summary>
        public bool Open { get { return name.Length > 0; } }
        /// <summary>
        /// Both values are recorded by the last paint: LastSilhouette holds what Stage.Figure
        /// returned, and LastLead is true only when Stage.Creature returned false, which is the
        /// branch that also draws the shiny sparkle.
        /// </summary>
        public bool LastSilhouette { get; private set; }
        public bool LastLead { get; private set; }

        private readonly AccountFlow flow;
        private readonly AccountData data;
        private readonly BackButton back = new BackButton();
        private readonly TabButton[] tabs = { new TabButton(Icon.Grid, TabNames[Summary]), new TabButton(Icon.Pokedex, TabNames[PokemonTab]) };
        private readonly OutlineButton retry = new OutlineButton("Tentar de novo", Glyph.Refresh);
        private readonly Ticker spin;
        private readonly SheetSummary summary;
        private readonly SheetPokemon pokemon;
        private Area from;
        private string name = "";
        private string account = "";
        /// <summary>
        /// The time this page was opened from.
        /// </summary>
        private int tab;
        /// <summary>
        /// Makes the Pokémon list load once per opened character; Show and Clear reset it.
        /// </summary>
        private bool pokemonAsked;

        public CharacterView(AccountFlow flow, AccountData data)
        {
            this.flow = flow;
            this.data = data;
            Visible = false;
            summary = new SheetSummary();
            pokemon = new SheetPokemon(data);
            retry.Visible = false;
            retry.BackColor = Ui.Raised;

            Control[] all = { back, tabs[0], tabs[1], Reload, summary, pokemon, retry };
            foreach (Control control in all) Controls.Add(control);

            // Centres the button vertically in the 64-pixel header band whose bottom line OnPaint
            // draws at y 63.
            back.Location = new Point(20, (64 - back.Height) / 2);

            back.Click += delegate { Back(); };
            for (int i = 0; i < tabs.Length; i++)
            {
                // Copies i so each closure keeps its own tab index instead of the loop's final
                // value.
                int index = i;
                tabs[i].Click += delegate { ShowTab(index); };
                tabs[i].Moved += delegate(TabButton button, Keys key)
                {
                    // Home goes to 0, End to the last tab, Left to the previous tab, and any other
                    // key to the next one. From tab 0, Left gives -1, and from tab 1, Right gives
                    // 2; the next line rejects both, so there is no wrap-around.
                    int target = key == Keys.Home ? 0 : key == Keys.End ? tabs.Length - 1 : Array.IndexOf(tabs, button) + (key == Keys.Left ? -1 : 1);
                    if (target < 0 || target >= tabs.Length) return;
                    ShowTab(target); tabs[target].Select();
                };
            }
            Reload.Click += delegate { ReadAgain(); };
            // Retry only reloads the detail, and only while a character is open.
            retry.Click += delegate { if (name.Length > 0) GC.KeepAlive(data.LoadDetail(name)); };
            pokemon.Retry += delegate() { if (name.Length > 0) GC.KeepAlive(data.LoadPokemon(name)); };

            // Must be created after Visible = false above; OnVisibleChanged checks spin for null
            // because it can run before this assignment.
            spin = new Ticker(this, delegate()
            {
                // Only the Pokéball beside LoadingText in the identity panel turns.
                Invalidate(new Rectangle(FactKey - 1, StageBox.Bottom + 61, 18, 18));
            });

            // Os sprites chegam depois de a ficha abrir; sem isso o painel ficava sem eles até o próximo repintar.
            new SpriteRepaint(this, delegate() { Invalidate(new Rectangle(Pad, PanelTop, PanelWidth, 176)); });

            Rectangle area = StageBox;
            // Sizes the sprite stage to the 168×168 box before any Request.
            Stage.Prepare(area.Size);

            int stop = 0;
            // Tab order follows the same order the controls were added in.
            Control[] ring = { back, tabs[0], tabs[1], Reload, summary, pokemon, retry };
            foreach (Control control in ring) control.TabIndex = stop++;
        }

        // ----- Navegação -----------------------------------------------------------------------------------------

        /// <summary>Abre a ficha de um personagem, sempre na página de Resumo.</summary>
        public void Show(string character, Area origin)
        {
            // A null character becomes empty, so Open stays false and nothing is loaded.
            name = character ?? "";
            from = origin;
            // The account is captured when the sheet opens and is not updated later.
            account = flow.Current == null ? "" : flow.Current.Name;
            // Any origin other than MinhaConta shows "Início". Setting Caption resizes the button,
            // so it is repositioned right after.
            back.Caption = origin == Area.MinhaConta ? "Minha conta" : "Início";
            back.Location = new Point(20, (64 - back.Height) / 2);
            // Every opening starts on Summary, with the Pokémon page reset and its fetch flag
            // cleared for the next visit.
            tab = Summary;
            pokemonAsked = false;
            pokemon.Reset();
            if (name.Length > 0) GC.KeepAlive(data.LoadDetail(name));
            Sync();
        }

        public void Clear()
        {
            // Leaves tab and from as they are. With an empty name, Sync skips sprite requests and
            // disables Reload, and OnPaint draws nothing.
            name = "";
            account = "";
            pokemonAsked = false;
            Sync();
        }

        /// <summary>Troca de página. A lista de Pokémon só é pedida na primeira vez que a página abre.</summary>
        public void ShowTab(int index)
        {
            // Out-of-range indexes are ignored without changing state.
            if (index < 0 || index >= tabs.Length) return;
            tab = index;
            // Only the first visit to the Pokémon page for this character triggers a fetch.
            if (tab == PokemonTab && !pokemonAsked && name.Length > 0)
            {
                pokemonAsked = true;
                GC.KeepAlive(data.LoadPokemon(name));
            }
            Sync();
        }

        public void ReadAgain()
        {
            // Always reloads the detail, but reloads the Pokémon list only while that page is
            // showing. It sets the flag so a later tab switch won't fetch again. It does not call
            // Sync itself.
            if (name.Length == 0) return;
            GC.KeepAlive(data.LoadDetail(name));
            if (tab == PokemonTab)
            {
                pokemonAsked = true;
                GC.KeepAlive(data.LoadPokemon(name));
            }
        }

        public void FocusFirst()
        {
            back.Select();
        }

        // ----- Dados ---------------------------------------------------------------------------------------------

        private CharacterInfo Info
        {
            get
            {
                SignedAccount current = flow.Current;
                // Null when nobody is signed in, the account list isn't loaded, or no sheet is
                // open. Otherwise the first character whose name equals the open one exactly.
                if (current == null || !current.Loaded || name.Length == 0) return null;
                return current.Characters.FirstOrDefault(delegate(CharacterInfo item) { return item.Name == name; });
            }
        }

        /// <summary>O detalhamento carregado, só quando pertence ao personagem aberto.</summary>
        private CharacterDetail Shown { get { return name.Length > 0 && data.DetailName == name ? data.Detail : null; } }
        /// <summary>
        /// Empty with no character open. Loading while the held detail belongs to another name,
        /// such as the previous sheet's. Otherwise the state of this character's detail.
        /// </summary>
        private LoadState State { get { return name.Length > 0 ? data.DetailName == name ? data.DetailState : LoadState.Loading : LoadState.Empty; } }

        /// <summary>A montagem do personagem: a do detalhamento quando existe, a do resumo enquanto ele não chega.</summary>
        private Look Outfit
        {
            get
            {
                CharacterDetail detail = Shown;
                // The detail's look is used only when its Type is positive; otherwise the list
                // entry's look, which may be null.
                if (detail != null && detail.Look != null && detail.Look.Type > 0) return detail.Look;
                CharacterInfo info = Info;
                return info == null ? null : info.Look;
            }
        }

        private int LeadLooktype(out bool shiny)
        {
            CharacterDetail detail = Shown;
            // Once a detail exists, its lead wins even when absent: a null lead gives 0 with no
            // fallback to Info. Here Shiny is compared with true, while the list entry's Shiny is
            // read directly.
            if (detail != null) { TeamSlot lead = detail.Lead; shiny = lead != null && lead.Shiny == true; return lead == null ? 0 : lead.Looktype; }
            CharacterInfo info = Info;
            shiny = info != null && info.Lead != null && info.Lead.Shiny;
            return info == null || info.Lead == null ? 0 : info.Lead.Looktype;
        }

        // ----- Estado --------------------------------------------------------------------------------------------

        /// <summary>Aplica o estado — as abas, o botão de atualizar e as páginas de cada uma.</summary>
        public void Sync()
        {
            CharacterDetail detail = Shown;
            LoadState state = State;
            if (name.Length > 0)
            {
                Stage.Request(Outfit, Zoom);
                bool shiny; int looktype = LeadLooktype(out shiny);
                // Looktype 0 means no lead, so no creature sprite is requested.
                if (looktype > 0) Stage.RequestCreature(looktype);
            }

            for (int i = 0; i < tabs.Length; i++) tabs[i].Active = i == tab;
            // The count is shown only when the loaded list belongs to this character, is neither
            // Empty nor Failed, and has either finished or already holds entries. A -1 count keeps
            // the bare tab name.
            bool have = data.PokemonName == name && data.PokemonState != LoadState.Empty && data.PokemonState != LoadState.Failed && (data.PokemonState == LoadState.Ready || data.Pokemon.Count > 0);
            int count = have ? data.Pokemon.Count : -1;
            // 37 entries give "Pokémon (37)". A truncated list reads "Pokémon (500+)" whatever its
            // count.
            tabs[PokemonTab].Caption = count < 0 ? TabNames[PokemonTab] : TabNames[PokemonTab] + " (" + (data.PokemonTruncated ? "500+" : count.ToString()) + ")";

            // The header is laid out again because the name and online state decide where the tabs
            // start.
            Place();

            // A failure shows only when no detail exists for this character. It swaps the summary
            // page for the retry button, and OnPaint draws the matching failure panel under the
            // same test.
            bool failed = state == LoadState.Failed && detail == null;
            retry.Visible = failed && tab == Summary;
            summary.Visible = tab == Summary && !failed;
            pokemon.Visible = tab == PokemonTab;

            summary.Show(detail, Info);
            pokemon.Show(name);

            Reload.Enabled = name.Length > 0;
            // Reload spins while the detail loads, or while the Pokémon list loads for this
            // character and that page is showing.
            Reload.Spinning = state == LoadState.Loading || tab == PokemonTab && data.PokemonName == name && data.PokemonState == LoadState.Loading;
            // The spinner ticks only while visible, loading with nothing to show yet, and with
            // animations enabled.
            spin.Running = Visible && state == LoadState.Loading && detail == null && Native.Animations;
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (spin != null) spin.Running = Visible && State == LoadState.Loading && Shown == null && Native.Animations;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Place();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            // Children follow the sheet's background, except retry, which keeps the Ui.Raised set
            // in the constructor.
            foreach (Control control in Controls) if (control != retry) control.BackColor = BackColor;
        }

        // ----- Layout --------------------------------------------------------------------------------------------
        private Font NameFont { get { return Ui.Display(22f); } }
        /// <summary>
        /// The name starts 22 pixels past the back button, with the separator drawn halfway at
        /// back.Right + 10.
        /// </summary>
        private int NameLeft { get { return back.Right + 22; } }
        private bool Online { get { CharacterDetail detail = Shown; return detail == null ? Info != null && Info.Online : detail.Online; } }
        /// <summary>
        /// The header space left between the name and the tabs: Reload's left, minus both pads,
        /// each tab's width plus its 4-pixel gap, the name's start, and 92 pixels kept for the
        /// online pill. Never less than 40.
        /// </summary>
        private int NameRoom { get { return Math.Max(40, Reload.Left - Pad - tabs.Sum(delegate(TabButton item) { return item.Width + 4; }) - Pad - NameLeft - (Online ? 92 : 0)); } }
        /// <summary>
        /// The name's measured width, capped at NameRoom; OnPaint adds an ellipsis when it is cut.
        /// </summary>
        private int NameWidth { get { return Math.Min(NameRoom, Ui.Measure(name, NameFont)); } }

        private void Place()
        {
            Reload.Location = new Point(Width - Pad - Reload.Width, (64 - Reload.Height) / 2);
            // The tabs start after the name, the pill room and a pad, and each sits 4 pixels after
            // the previous one.
            int left = NameLeft + NameWidth + (Online ? 92 : 0) + Pad;
            foreach (TabButton button in tabs) { button.Location = new Point(left, TabButton.Offset); left += button.Width + 4; }
            // Both pages share one rectangle, from x 340 to Pad short of the right edge, 404 high;
            // only one is visible at a time.
            summary.Bounds = pokemon.Bounds = new Rectangle(RightLeft, PanelTop, Width - RightLeft - Pad, PanelHeight);
            retry.Location = new Point(604, 226);
        }

        /// <summary>
        /// 88 + 168 / 2 = 172 = 24 + 296 / 2, so the stage is centred horizontally in the identity
        /// panel.
        /// </summary>
        private static Rectangle StageBox { get { return new Rectangle(88, 84, StageSize, StageSize); } }

        // ----- Desenho -------------------------------------------------------------------------------------------
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Nothing is drawn without an open character.
            if (name.Length == 0) return;

            using (SolidBrush brush = new SolidBrush(Ui.Line))
                graphics.FillRectangle(brush, 0, 63, Width, 1);
            using (SolidBrush brush = new SolidBrush(Ui.Separator))
                graphics.FillRectangle(brush, back.Right + 10, 23, 1, 18);

            Font font = NameFont;
            // The name is centred on y 32, the middle of the header band.
            Ui.Draw(graphics, name, font, Ui.Text,
                    new Rectangle(NameLeft, 32 - Ui.Cell(font) / 2, NameWidth, Ui.Cell(font)),
                    TextFormatFlags.EndEllipsis);
            // The pill starts 14 pixels after the name, inside the 92 pixels NameRoom and Place
            // keep for it.
            if (Online) Pill(graphics, NameLeft + NameWidth + 14, 33, "online", Ui.Green, true);

            PaintIdentity(graphics);

            LoadState state = State;
            // Same condition Sync uses to hide the summary and show the retry button.
            if (state == LoadState.Failed && Shown == null && tab == Summary)
            {
                Rectangle panel = new Rectangle(RightLeft, PanelTop, Width - RightLeft - Pad, 236);
                Shell.PaintPanel(graphics, panel, 604, FailedTitle, data.DetailError);
                HomeView.PaintWarning(graphics, new RectangleF(430, 160, 76, 76));
            }
            // The footer note sits at y 498, below both panels, which end at 80 + 404 = 484.
            int note = 498;
            Icons.Draw(graphics, Icon.Info, new RectangleF(Pad, note - 7, 14, 14), Ui.Faint);
            Ui.Middle(graphics, SavedNote, Ui.Sans(12f), Ui.Faint, FactKey, note);
        }

        private void PaintIdentity(Graphics graphics)
        {
            Rectangle panel = new Rectangle(Pad, PanelTop, PanelWidth, PanelHeight);
            Ui.Fill(graphics, panel, 14, Ui.Raised);
            Ui.Frame(graphics, panel, 14, Ui.Border);

            Rectangle box = StageBox;
            float feet = Stage.FeetY(box);
            // The glow is brighter (40 against 26) when the character is online.
            Stage.Glow(graphics, new RectangleF(box.X + 8, box.Y + Pad, box.Width - 16, box.Height * 0.78f), Ui.Accent, Online ? 40 : 26);
            Stage.Platform(graphics, box, 1f);

            bool shiny; int looktype = LeadLooktype(out shiny);
            // With a lead, the body moves to 40% of the box so the lead can stand at 75%. For the
            // box at x 88, width 168, the body sits at 155.2 and the lead's centre at 214.
            float body = looktype > 0 ? box.X + box.Width * 0.40f : box.X + box.Width / 2f;

            LastLead = false;
            if (looktype > 0)
            {
                int centerX = (int)Math.Round(box.X + box.Width * 0.75f);
                // The lead's slot ends 5 pixels above the stage's feet line.
                int bottom = (int)Math.Round(feet) - 5;
                Rectangle slot = new Rectangle(centerX - LeadWidth / 2, bottom - LeadHeight, LeadWidth, LeadHeight);
                Rectangle placed;
                if (Stage.Creature(graphics, looktype, slot, false, out placed))
                    Stage.Ball(graphics, new RectangleF(centerX - 12, bottom - 26, 24, 24), Ui.Track);
                else
                {
                    LastLead = true;
                    if (shiny) Icons.Draw(graphics, Icon.Sparkle, new RectangleF(placed.Right - 4, Math.Max(box.Y, placed.Y - 10), 14, 14), Ui.Accent);
                }
            }

            // The figure is drawn after the lead, so it covers the lead where they overlap.
            LastSilhouette = Stage.Figure(graphics, Outfit, Zoom, body, feet);

            CharacterDetail detail = Shown;
            CharacterInfo info = Info;
            int identityTop = box.Bottom + 10;
            int left = FactKey;
            int right = FactValue + FactRoom;
            // The level comes from the detail, then the list entry, then 0.
            int level = detail == null ? (info == null ? 0 : info.Level) : detail.Level;
            Font levelFont = Ui.Display(20f);
            Ui.Middle(graphics, "Nível " + level, levelFont, Ui.Text, left, identityTop + 10);

            // The level track runs from x 44 to 300, 256 wide and 6 high.
            RectangleF track = new RectangleF(left, identityTop + 30, right - left, 6);
            Ui.Fill(graphics, track, 3, Ui.Track);
            if (detail == null)
            {
                // Faltam o XP e a progressão: uma fração fingiria dado. Durante a primeira leitura tem um giro;
                // se a leitura falha, a região fica vazia.
                if (State == LoadState.Failed) return;
                // The ball turns by an eased fraction of the ticker's cycle times 360 degrees, and
                // stays upright when the ticker isn't running.
                Icons.Pokeball(graphics, new RectangleF(left, identityTop + 52, 16, 16), spin.Running ? 360f * Ui.EaseInOut(spin.Cycle(1.1)) : 0f);
                Ui.Middle(graphics, LoadingText, Ui.Sans(12.5f), Ui.Soft, left + 24, identityTop + 60);
                // Six skeleton bars 22 pixels apart, with widths cycling 180, 140, 100.
                for (int i = 0; i < 6; i++) Ui.Fill(graphics, new RectangleF(left, identityTop + 86 + i * 22, 180 - (i % 3) * 40, 9), 4.5f, Ui.Track);
                return;
            }

            string percent = PercentText(detail);
            Font mono = Ui.Mono(11f);
            // Right-aligned so the percentage ends at the track's right edge.
            if (percent.Length > 0) Ui.Middle(graphics, percent, mono, Ui.Faint, right - Ui.Measure(percent, mono), identityTop + 12);
            // Filled only when experience is known and the percentage is positive. The 6-pixel
            // minimum keeps small values visible: 1% of 256 is 2.56, drawn as 6.
            if (detail.Experience.HasValue && detail.LevelPercent > 0)
                Ui.Fill(graphics, new RectangleF(track.X, track.Y, Math.Max(6f, track.Width * detail.LevelPercent / 100f), track.Height), 3, Ui.Accent);
            Ui.Draw(graphics, ToNextText(detail), Ui.Sans(12f), Ui.Muted, new Rectangle(left, identityTop + 50 - Ui.Cell(Ui.Sans(12f)) / 2, right - left, Ui.Cell(Ui.Sans(12f))), TextFormatFlags.EndEllipsis);

            List<KeyValuePair<string, string>> items = Facts(detail);
            Font key = Ui.Sans(12.5f);
            Font value = Ui.Semibold(12.5f);
            for (int i = 0; i < items.Count; i++)
            {
                // Rows are 19 pixels apart from identityTop + 78, so the eighth fact sits at
                // identityTop + 211.
                int middle = identityTop + 78 + i * FactStep;
                Ui.Middle(graphics, items[i].Key, key, Ui.Muted, left, middle);
                // A row counts as missing when its text equals that label's placeholder from
                // NoValue. Labels with a null placeholder are never missing.
                bool missing = items[i].Value == NoValue(items[i].Key, detail);
                // The last-login value turns green only while the character is online.
                Ui.Draw(graphics, items[i].Value, missing ? key : value, missing ? Ui.Faint : items[i].Key == "Último login" && detail.Online ? Ui.Green : Ui.Text,
                        new Rectangle(FactValue, middle - Ui.Cell(value) / 2, right - FactValue, Ui.Cell(value)),
                        TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>O percentual do nível em curso. Fica vazio quando a fonte não informa a experiência.</summary>
        public static string PercentText(CharacterDetail detail)
        {
            // An empty string when Experience is null.
            return detail.Experience == null ? "" : detail.LevelPercent + "%";
        }

        /// <summary>O que falta para o próximo nível. Sem valor a faltar, nada.</summary>
        public static string ToNextText(CharacterDetail detail)
        {
            // With XpToNext 1500 at level 12, the text is "Faltam ", then Format.Whole(1500), then
            // " XP para o nível 13". Zero or negative gives an empty string.
            return detail.XpToNext <= 0 ? "" : "Faltam " + Format.Whole(detail.XpToNext) + " XP para o nível " + (detail.Level + 1);
        }

        /// <summary>As linhas de fatos da ficha, na ordem em que aparecem.</summary>
        public static List<KeyValuePair<string, string>> Facts(CharacterDetail detail)
        {
            // The labels here must match the cases in NoValue exactly, or missing values lose
            // their faint styling.
            List<KeyValuePair<string, string>> facts = new List<KeyValuePair<string, string>>();
            Action<string, string> add = delegate(string key, string text) { facts.Add(new KeyValuePair<string, string>(key, text)); };
            // The profession line is fitted to FactRoom with the same semibold font the value
            // column uses.
            add("Profissão", detail.Profession == null ? "Sem profissão" : CharacterCard.ProfessionLine(new ProfessionBrief { Name = detail.Profession.Name, Level = detail.Profession.Level }, Ui.Semibold(12.5f), FactRoom));
            // The rank is appended in parentheses only when non-empty.
            add("Clã", detail.Clan == null ? "Sem clã" : detail.Clan.Name + (detail.Clan.Rank.Length > 0 ? " (" + detail.Clan.Rank + ")" : ""));
            add("Conta", detail.VipDays.HasValue ? Format.Vip(detail.VipDays.Value) : "Sem registro");
            add("Cidade natal", detail.Town.Length > 0 ? detail.Town : "Desconhecida");
            add("Último login", Format.LastLogin(detail.Online, detail.LastLogin, DateTime.Now));
            add("Tempo de jogo", Format.PlayTime(detail.OnlineTime));
            add("Presença", detail.PresenceHours.HasValue ? Format.Whole(detail.PresenceHours.Value) + " h ativas" : "Sem registro");
            add("Experiência", detail.Experience.HasValue ? Format.Whole(detail.Experience.Value) : "Sem registro");
            return facts;
        }

        /// <summary>O texto que uma linha mostra quando falta o dado; nulo para as que sempre têm valor.</summary>
        private static string NoValue(string key, CharacterDetail detail)
        {
            // "Último login" and "Tempo de jogo" fall to default, so they are always drawn as real
            // values.
            switch (key)
            {
                case "Profissão": return "Sem profissão";
                case "Clã": return "Sem clã";
                case "Cidade natal": return "Desconhecida";
                case "Presença":
                case "Conta":
                case "Experiência": return "Sem registro";
                default: return null;
            }
        }

        public static void Pill(Graphics graphics, int x, int middle, string text, Color tone, bool dot)
        {
            Font font = Ui.Semibold(12f);
            // Width is the text plus 10 pixels of padding on each side, plus 12 when a dot is
            // shown.
            int width = Ui.Measure(text, font) + 20 + (dot ? 12 : 0);
            // The pill is 22 high, centred on middle, with a fully rounded 11-pixel radius and a
            // tone faded 0.15 toward the background.
            Ui.Fill(graphics, new RectangleF(x, middle - 11, width, 22), 11, Ui.Mix(tone, Ui.Background, 0.15f));
            int inner = x + 10;
            // A 7-pixel dot centred on middle, after which the text shifts 12 pixels right.
            if (dot) { using (SolidBrush brush = new SolidBrush(tone)) graphics.FillEllipse(brush, inner, middle - 3.5f, 7, 7); inner += 12; }
            Ui.Middle(graphics, text, font, tone, inner, middle);
        }
    }
}
