/*
 * Shows one character's Pokémon from AccountData. Filter chips with counts sit at the left, order
 * chips at the right, a fixed-width grid below them, and a detail box for the grid's selection
 * fills the rest. Show(character) syncs everything with the data: it updates counts and chip
 * states, rebuilds the grid through Refill when the data's list instance changes, and sets which
 * controls are visible. Chip clicks change the filter or order and call Refill directly. When
 * there are no rows, OnPaint draws the failed, empty or loading state; otherwise it draws the
 * detail box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DaldaRia
{
    internal sealed class SheetPokemon : Surface
    {
        /// <summary>
        /// Filters, Places and NoneText share indexes: filter i keeps entries whose Place equals
        /// Places[i], and index 0 keeps everything.
        /// </summary>
        public static readonly string[] Filters = { "Todos", "Time", "Day Care", "Depósito" };
        /// <summary>
        /// Order 0 keeps the data's own order; orders 1 and 2 are sorts applied in Refill.
        /// </summary>
        public static readonly string[] Orders = { "Lugar", "Nível", "Espécie" };
        private static readonly string[] Places = { "", "team", "daycare", "depot" };

        public const string LoadingText = "Carregando os Pokémon...";
        public const string FailedTitle = "Não foi possível carregar os Pokémon";
        public const string EmptyTitle = "Nenhum Pokémon ainda";
        public const string EmptyText = "Os Pokémon aparecem aqui quando o personagem salvar o jogo com eles.";
        public const string TruncatedText = "Mostrando os 500 primeiros";

        /// <summary>
        /// Used in PaintDetail as the space kept clear at the bottom of the box when the truncation
        /// note is shown.
        /// </summary>
        private const int ChipsHeight = 30;
        /// <summary>
        /// The grid starts 44 px down, below the chip row, and is always 424 px wide; the detail
        /// box takes the width to its right after a 12 px gap.
        /// </summary>
        private const int GridTop = 44;
        private const int GridWidth = 424;
        private const int DetailGap = 12;
        private const int NoPicture = 128;

        private readonly AccountData data;
        private readonly Ticker spin;
        private readonly ChipButton[] filters = Filters.Select(item => new ChipButton(item)).ToArray();
        private readonly ChipButton[] orders = Orders.Select(item => new ChipButton(item)).ToArray();
        private readonly PokemonGrid grid = new PokemonGrid();
        private readonly OutlineButton retry = new OutlineButton("Tentar de novo", Glyph.Refresh);

        private int filter;
        private int order;
        private string name = "";
        /// <summary>
        /// The list last loaded into the grid. Show compares it by reference to spot new data; it
        /// is null after Reset.
        /// </summary>
        private List<PokemonEntry> source;

        public SheetPokemon(AccountData data)
        {
            this.data = data;

            foreach (ChipButton chip in filters.Concat(orders))
                Controls.Add(chip);
            Controls.Add(grid);
            Controls.Add(retry);
            retry.Visible = false;

            for (int i = 0; i < filters.Length; i++)
            {
                // Copied on each iteration because the lambdas capture the variable, and the
                // loop's shared i would be past the end by the time a click runs.
                int index = i;
                filters[i].Click += (s, e) => { filter = index; Refill(); };
            }

            for (int i = 0; i < orders.Length; i++)
            {
                int index = i;
                orders[i].Click += (s, e) => { order = index; Refill(); };
            }

            retry.Click += (s, e) => Retry();
            grid.Chosen += () => Invalidate(DetailBox);
            // Repaints the whole surface on each tick for the loading spinner; Show and
            // OnVisibleChanged start and stop it.
            spin = new Ticker(this, () => Invalidate());
            new SpriteRepaint(this, () => Invalidate(DetailBox));

            // Tab order runs through the filter chips, the order chips, the grid, then the retry
            // button.
            int tab = 0;
            foreach (Control control in filters.Cast<Control>().Concat(orders).Concat(new Control[] { grid, retry }))
                control.TabIndex = tab++;
        }

        /// <summary>
        /// Starting with a no-op handler lets the retry click invoke the event without a null
        /// check.
        /// </summary>
        public event Action Retry = () => { };

        // Back to the defaults and drop the rows.
        public void Reset()
        {
            // Chip highlights are left alone here; the next Show sets them, and because source is
            // cleared its reference check rebuilds the grid from the list it finds.
            filter = 0;
            order = 0;
            source = null;
            grid.Set(new List<PokemonEntry>(), true);
        }

        private LoadState State
        {
            // Only data for the shown character counts: an empty name or a different
            // data.PokemonName reads as Empty, and List then returns an empty list.
            get { return name.Length == 0 || data.PokemonName != name ? LoadState.Empty : data.PokemonState; }
        }

        private List<PokemonEntry> List
        {
            // When the names differ, a new empty list is made on every call, so Show's reference
            // check sees it as new each time and refills the grid.
            get { return name.Length > 0 && data.PokemonName == name ? data.Pokemon : new List<PokemonEntry>(); }
        }

        public void Show(string character)
        {
            name = character ?? "";

            List<PokemonEntry> all = List;
            for (int i = 0; i < filters.Length; i++)
            {
                // Index 0 counts everything, and the others count entries whose Place matches.
                // Counts are shown once the state is Ready or rows exist, so a reload keeps the
                // old numbers; otherwise the chip gets an empty count.
                int count = i == 0
                    ? all.Count
                    : all.Count(item => item.Place == Places[i]);
                filters[i].Count = State == LoadState.Ready || all.Count > 0 ? count.ToString() : "";
                filters[i].Active = i == filter;
            }
            // A new count widens its chip, so the row is placed again.
            OnSizeChanged(EventArgs.Empty);

            for (int i = 0; i < orders.Length; i++)
                orders[i].Active = i == order;

            // A changed list instance means fresh data: rebuild the grid.
            if (!ReferenceEquals(all, source))
            {
                source = all;
                Refill();
            }

            // Retry shows only on failure. The grid and chips show only when there are rows, so
            // the painted no-row states have the surface to themselves.
            LoadState state = State;
            bool filled = all.Count > 0;
            retry.Visible = state == LoadState.Failed;
            grid.Visible = filled;
            foreach (Control control in filters.Cast<Control>().Concat(orders))
                control.Visible = filled;

            // The spinner animates only while the surface is visible, the state is Loading, there
            // are no rows and Native.Animations is on.
            spin.Running = Visible && state == LoadState.Loading && !filled && Native.Animations;
            Invalidate();
        }

        private void Refill()
        {
            List<PokemonEntry> all = source ?? new List<PokemonEntry>();
            // The filter narrows source by place, and the order then sorts the result; order 0
            // leaves the source order as it is.
            IEnumerable<PokemonEntry> view = filter == 0 ? all : all.Where(item => item.Place == Places[filter]);

            // Order 1 sorts by level, highest first, counting a missing level as 0 and breaking
            // ties by species without regard to case; levels 30, null and 12 come out 30, 12,
            // null. Order 2 sorts by species first, then by level, highest first.
            if (order == 1)
                view = view.OrderByDescending(item => item.Level ?? 0).ThenBy(item => item.Species, StringComparer.OrdinalIgnoreCase);
            else if (order == 2)
                view = view.OrderBy(item => item.Species, StringComparer.OrdinalIgnoreCase).ThenByDescending(item => item.Level ?? 0);

            // Chip highlights are refreshed here too, since chip clicks reach Refill without going
            // through Show.
            for (int i = 0; i < filters.Length; i++)
                filters[i].Active = i == filter;
            for (int i = 0; i < orders.Length; i++)
                orders[i].Active = i == order;

            grid.Set(view.ToList(), true);
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // spin is assigned late in the constructor, so a visibility change raised before that
            // finds it null.
            if (spin != null)
                spin.Running = Visible && State == LoadState.Loading && List.Count == 0 && Native.Animations;
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            foreach (Control child in Controls)
            {
                // Children follow the surface background, except the retry button, which keeps its
                // own.
                if (child != retry)
                    child.BackColor = BackColor;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // Filter chips pack from the left with 8 px gaps. Order chips are placed from the
            // right edge backwards with 6 px gaps, so the last order ends flush right.
            int x = 0;
            foreach (ChipButton chip in filters)
            {
                chip.Location = new Point(x, 0);
                x += chip.Width + 8;
            }

            x = Width;
            for (int i = orders.Length - 1; i >= 0; i--)
            {
                x -= orders[i].Width;
                orders[i].Location = new Point(x, 0);
                x -= 6;
            }

            // The grid keeps its fixed width and fills the height below the chip row. The retry
            // button sits 24 px from the right edge, 120 px above the vertical centre.
            grid.Bounds = new Rectangle(0, GridTop, GridWidth, Height - GridTop);
            retry.Location = new Point(Width - 24 - retry.Width, (Height - retry.Height) / 2 - 120);
        }

        private Rectangle DetailBox
        {
            // Starts at x 436 (the 424 px grid plus the 12 px gap) and spans the rest of the width
            // at the grid's height.
            get { return new Rectangle(GridWidth + DetailGap, GridTop, Width - GridWidth - DetailGap, Height - GridTop); }
        }

        public static string PlaceText(string place)
        {
            switch (place)
            {
                case "team":
                    return "No time";
                case "daycare":
                    return "No Day Care";
                case "depot":
                    return "No depósito";
                default:
                    return "";
            }
        }

        // The detail box is a flat list of labelled rows; missing values
        // read "Sem ...".
        public static List<KeyValuePair<string, string>> DetailRows(PokemonEntry entry)
        {
            // Values starting with "Sem " are dimmed by PaintDetail, so placeholder texts keep
            // that prefix.
            var rows = new List<KeyValuePair<string, string>>();
            Action<string, string> add = (key, text) => rows.Add(new KeyValuePair<string, string>(key, text));

            // Day Care levels get a suffix, so level 25 reads "25 ao depositar"; a missing level
            // reads "Sem registro".
            add("Nível", entry.Level == null
                ? "Sem registro"
                : entry.Place == "daycare"
                    ? entry.Level.Value + " ao depositar"
                    : entry.Level.Value.ToString());
            add("Onde está", PlaceText(entry.Place));
            add("Estrelas", entry.Stars == null ? "Sem registro" : entry.Stars.Value + " de 5");
            add("Boost", entry.Boost > 0 ? "+" + entry.Boost : "Sem boost");
            add("Gênero", entry.Gender == "m" ? "Macho" : entry.Gender == "f" ? "Fêmea" : "Sem gênero");
            // With a label, happiness reads as the label followed by the number in brackets;
            // without one, it is just the number.
            add("Felicidade", entry.Happiness == null
                ? "Sem registro"
                : entry.HappinessLabel.Length > 0 ? entry.HappinessLabel + " (" + entry.Happiness.Value + ")" : entry.Happiness.Value.ToString());
            return rows;
        }

        public static string AuraText(PokemonEntry entry)
        {
            // An aura with a name and intensity 40 reads as the name, then ", 40%"; no name gives
            // "Sem aura".
            return entry.AuraName.Length > 0 ? entry.AuraName + ", " + entry.AuraIntensity + "%" : "Sem aura";
        }

        public static string RibbonsText(PokemonEntry entry)
        {
            return entry.Ribbons.Count > 0 ? string.Join(", ", entry.Ribbons.ToArray()) : "Nenhuma fita";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            LoadState state = State;
            List<PokemonEntry> all = List;

            // With no rows, a failure shows the error banner and Ready shows the empty panel with
            // its picture. Any other state, including Empty for a character whose data is not
            // loaded, shows the spinner banner with eight placeholder tiles.
            if (all.Count == 0)
            {
                if (state == LoadState.Failed)
                {
                    var banner = new Rectangle(0, 0, Width, 120);
                    Shell.PaintFailure(g, banner, FailedTitle, data.PokemonError, retry.Left);
                }
                else if (state == LoadState.Ready)
                {
                    var panel = new Rectangle(0, 0, Width, 236);
                    Shell.PaintPanel(g, panel, 192, EmptyTitle, EmptyText);
                    g.DrawImage(Art.Get("vazio_time", new Size(NoPicture, NoPicture)), new Rectangle(28, 54, NoPicture, NoPicture));
                }
                else
                {
                    var banner = new Rectangle(0, 0, Width, 72);
                    // The angle is a full turn scaled by the eased value of spin.Cycle(1.1), or 0
                    // while the ticker is stopped.
                    float angle = spin.Running ? 360f * Ui.EaseInOut(spin.Cycle(1.1)) : 0f;
                    Shell.PaintLoading(g, banner, LoadingText, angle);

                    int tileWidth = PokemonGrid.Tile.Width;
                    int tileHeight = PokemonGrid.Tile.Height;

                    for (int i = 0; i < 8; i++)
                    {
                        // Placeholders use the grid's column count, tile size and gap, starting 88
                        // px down: tile i goes in column i % Columns and row i / Columns.
                        var rect = new RectangleF((i % PokemonGrid.Columns) * (tileWidth + PokemonGrid.Gap), 88 + (i / PokemonGrid.Columns) * (tileHeight + PokemonGrid.Gap), tileWidth, tileHeight);
                        Ui.Fill(g, rect, 10, Ui.Raised);
                    }
                }
                return;
            }

            // Rows exist, but the current filter hides all of them; the message names the filtered
            // place.
            if (grid.Count == 0)
            {
                var none = new Rectangle(0, GridTop, GridWidth, 120);
                Ui.Fill(g, none, 12, Ui.Raised);
                Ui.Frame(g, none, 12, Ui.Border);
                Ui.Middle(g, NoneText(filter), Ui.Sans(13.5f), Ui.Muted, 24, none.Y + none.Height / 2);
            }

            // The detail box is drawn whenever rows exist, even when nothing is selected.
            PaintDetail(g, grid.Selected);
        }

        public static string NoneText(int filter)
        {
            switch (filter)
            {
                case 3:
                    return "Nenhum Pokémon no depósito.";
                case 2:
                    return "Nenhum Pokémon no Day Care.";
                case 1:
                    return "Nenhum Pokémon no time.";
                default:
                    return "Nenhum Pokémon.";
            }
        }

        private void PaintDetail(Graphics g, PokemonEntry entry)
        {
            Rectangle box = DetailBox;
            Ui.Fill(g, box, 14, Ui.Raised);
            Ui.Frame(g, box, 14, Ui.Border);

            int left = box.X + 16;
            int right = box.Right - 16;

            // The truncation note sits in the box's bottom band.
            if (data.PokemonTruncated)
            {
                Icons.Draw(g, Icon.Info, new RectangleF(left, box.Bottom - 22, 13, 13), Ui.Faint);
                Ui.Middle(g, TruncatedText, Ui.Sans(11.5f), Ui.Faint, left + 18, box.Bottom - 15);
            }

            // With no selection, only the frame and the truncation note are drawn.
            if (entry == null)
                return;

            const int size = 120;
            // The art area is 120 × 80, centred horizontally and 14 px below the top of the box.
            // The glow behind it is stronger and accent-coloured for shiny entries.
            var art = new Rectangle(box.X + (box.Width - size) / 2, box.Y + 14, size, 80);
            bool fainted = entry.Fainted == true;
            bool shiny = entry.Shiny == true;

            Stage.Glow(g, new RectangleF(art.X, art.Y + 10, art.Width, art.Height), shiny ? Ui.Accent : Ui.Text, shiny ? 60 : 14);
            Rectangle actual;
            // A placeholder ball is drawn when the looktype is not positive, in which case
            // Creature is not called, or when Creature returns true. Otherwise, a shiny entry gets
            // a sparkle near the top right of the rectangle Creature reported, kept inside the
            // box.
            if (entry.Looktype <= 0 || Stage.Creature(g, entry.Looktype, art, fainted, out actual))
            {
                Stage.Ball(g, new RectangleF(art.X + art.Width / 2f - 20, art.Bottom - 44, 40, 40), Ui.Raised);
            }
            else if (shiny)
            {
                Icons.Draw(g, Icon.Sparkle, new RectangleF(Math.Min(box.Right - 22, actual.Right), Math.Max(box.Y + 6, actual.Y - 8), 16, 16), Ui.Accent);
            }

            int y = art.Bottom + 16;
            Ui.CenteredLine(g, string.IsNullOrEmpty(entry.Species) ? "Pokémon" : entry.Species, Ui.Semibold(16), Ui.Text, left, right - left, y);
            y += 20;

            if (entry.Nick.Length > 0)
                Ui.CenteredLine(g, "“" + entry.Nick + "”", Ui.Sans(12.5f), Ui.Muted, left, right - left, y);
            if (fainted)
            {
                var badge = Ui.Semibold(11.5f);
                int badgeWidth = Ui.Measure("desmaiado", badge) + 16;
                // The fainted pill is centred over the bottom 8 px of the art area, outside the
                // text flow that y tracks.
                var pill = new Rectangle(box.X + (box.Width - badgeWidth) / 2, art.Bottom - 8, badgeWidth, 18);
                Ui.Fill(g, pill, 9, Ui.Mix(Ui.RedFill, Ui.Raised, 0.35f));
                Ui.Middle(g, "desmaiado", badge, Ui.Text, pill.X + 8, pill.Y + pill.Height / 2);
            }
            // The nickname line's space is kept even when there is no nickname.
            y += 22;

            Font label = Ui.Sans(12);
            Font value = Ui.Semibold(12);
            foreach (KeyValuePair<string, string> row in DetailRows(entry))
            {
                Ui.Middle(g, row.Key, label, Ui.Muted, left, y);
                // Placeholder values beginning with "Sem " use the regular font and the faint
                // colour.
                bool empty = row.Value.StartsWith("Sem ", StringComparison.Ordinal);

                // Stars are drawn as five icons instead of text: 3 stars fill the first three with
                // the accent colour and draw the other two in the ring colour.
                if (row.Key == "Estrelas" && entry.Stars != null)
                {
                    for (int i = 0; i < 5; i++)
                        Icons.Star(g, new RectangleF(left + 70 + i * 13, y - 6, 12, 12), i < entry.Stars.Value ? Ui.Accent : Ui.Ring);
                }
                else
                {
                    Ui.Draw(g, row.Value, empty ? label : value, empty ? Ui.Faint : Ui.Text, new Rectangle(left + 70, y - Ui.Cell(value) / 2, right - left - 70, Ui.Cell(value)), TextFormatFlags.EndEllipsis);
                }
                y += 19;
            }

            y += 8;
            Font divider = Ui.Mono(10);
            Ui.Tracked(g, "AURA", divider, Ui.Muted, left, y - Ui.Cell(divider) / 2, 1);
            y += 16;
            bool noAura = entry.AuraName.Length == 0;
            Ui.Draw(g, AuraText(entry), noAura ? label : value, noAura ? Ui.Faint : Ui.Text, new Rectangle(left, y - Ui.Cell(value) / 2, right - left, Ui.Cell(value)), TextFormatFlags.EndEllipsis);
            y += 22;

            Ui.Tracked(g, "FITAS", divider, Ui.Muted, left, y - Ui.Cell(divider) / 2, 1);
            y += 16;
            Font line = Ui.Sans(12);
            List<string> lines = Ui.Lines(RibbonsText(entry), line, right - left);
            // The number of ribbon rows allowed is how many 16 px steps fit above the bottom
            // reserve (30 px with the truncation note, otherwise 10), plus one, and at least one.
            // With the box bottom at 500, y at 400 and no note: 90 / 16 = 5, plus 1, gives 6.
            int space = Math.Max(1, (box.Bottom - (data.PokemonTruncated ? ChipsHeight : 10) - y) / 16 + 1);

            for (int i = 0; i < lines.Count && i < space; i++)
            {
                string text = i == space - 1 && lines.Count > space
                    ? string.Join(" ", lines.Skip(i).ToArray())
                    : lines[i];
                Ui.Draw(g, text, line, entry.Ribbons.Count == 0 ? Ui.Faint : Ui.Soft, new Rectangle(left, y - Ui.Cell(line) / 2, right - left, Ui.Cell(line)), TextFormatFlags.EndEllipsis);
                y += 16;
            }
        }
    }
}
