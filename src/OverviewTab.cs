/*
 * Draws the account overview tab: a gradient banner with avatar, name and masked email, a row of
 * summary cards, and two shortcut cards below. Data comes from the shared AccountData, with the
 * signed-in session from AccountFlow used as a fallback for name and email. The Shown overview is
 * non-null only in the Ready or Empty states. When it is null, Cards is empty and OnPaint draws a
 * loading or failure band instead. Sync, run on each visibility change, shows the retry button on
 * failure, starts the spinner Ticker only while loading, and repaints. The shortcut cards raise
 * OpenTab with 1 or 2, and retry asks AccountData to load again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia
{
    // Painel principal do jogador: o cartão da conta no topo e os indicadores logo abaixo. Tudo lê do
    // mesmo AccountData que as outras abas usam.
    sealed class OverviewTab : Surface
    {
        /// <summary>
        /// Vertical layout: banner at 22, summary cards at 170, shortcut cards at 302, with a
        /// 28-pixel side margin and 16-pixel gaps.
        /// </summary>
        const int Pad = 28, Gap = 16;
        const int BannerTop = 22, BannerHeight = 124;
        const int CardTop = 170, CardHeight = 108;
        const int ShortcutTop = 302, ShortcutHeight = 84;

        /// <summary>
        /// Starts with an empty delegate, so raising OpenTab needs no null check.
        /// </summary>
        public event Action<int> OpenTab = delegate { };

        readonly OutlineButton retry = new OutlineButton("Tentar de novo", Glyph.Refresh);
        readonly SummaryCard characters = new SummaryCard(Icon.People, "PERSONAGENS", "Ver personagens");
        readonly SummaryCard password = new SummaryCard(Icon.Lock, "SEGURANÇA", "Trocar senha");
        readonly AccountFlow flow;
        readonly AccountData data;
        readonly Ticker spin;

        public OverviewTab(AccountFlow flow, AccountData data)
        {
            this.flow = flow;
            this.data = data;

            Control[] shown = new Control[] { retry, characters, password };
            foreach (Control control in shown)
            {
                Controls.Add(control);
            }

            retry.Visible = false;
            retry.BackColor = Ui.Raised;
            characters.Set("", "Nível, time e insígnias de cada um", Ui.Text, false, false, false);
            password.Set("", "Trocar senha", Ui.Text, false, false, false);

            // The value returned by LoadOverview is handed to GC.KeepAlive and otherwise not used.
            retry.Click += delegate { GC.KeepAlive(data.LoadOverview()); };
            characters.Click += delegate { OpenTab(1); };
            password.Click += delegate { OpenTab(2); };
            // Each tick repaints only an 80-pixel-wide strip at the left of the card row, not the
            // whole tab.
            spin = new Ticker(this, delegate { Invalidate(new Rectangle(Pad, CardTop, 80, CardHeight)); });

            // Focus order follows the array: retry, then characters, then password.
            int focusOrder = 0;
            foreach (Control control in shown)
            {
                control.TabIndex = focusOrder++;
            }
        }

        public void Sync()
        {
            retry.Visible = data.OverviewState == LoadState.Failed;
            // The spinner runs only while the tab is visible, the state is Empty with no overview
            // yet, and Native.Animations is on.
            spin.Running = Visible && data.OverviewState == LoadState.Empty && data.Overview == null && Native.Animations;
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            Sync();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            foreach (Control child in Controls)
            {
                // Retry keeps the Raised background set in the constructor, while every other
                // child follows the tab's colour.
                if (child == retry)
                {
                    continue;
                }
                child.BackColor = BackColor;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Splits the row into two cards. Example: Width 801 gives half = (801−56−16)/2 = 364,
            // and the right card gets 801−56−364−16 = 365, so an odd pixel goes to the right card.
            int half = (Width - Pad * 2 - Gap) / 2;
            characters.Bounds = new Rectangle(Pad, ShortcutTop, half, ShortcutHeight);
            password.Bounds = new Rectangle(Pad + half + Gap, ShortcutTop,
                Width - Pad * 2 - half - Gap, ShortcutHeight);
            // Right-aligned 24 pixels inside the margin and centred vertically in the summary card
            // row.
            retry.Location = new Point(Width - Pad - 24 - retry.Width, CardTop + (CardHeight - retry.Height) / 2);
        }

        AccountOverview Shown
        {
            // Any other state, Failed included, yields null, so the name and email fall back to
            // the session.
            get { return data.OverviewState == LoadState.Ready || data.OverviewState == LoadState.Empty ? data.Overview : null; }
        }

        string AccountName
        {
            get
            {
                AccountOverview overview = Shown;
                SignedAccount session = flow.Current;
                // An empty overview name also falls back to the session name. With no session the
                // result is "".
                if (overview != null && overview.Name.Length > 0)
                {
                    return overview.Name;
                }
                return session == null ? "" : session.Name;
            }
        }

        string Email
        {
            get
            {
                AccountOverview overview = Shown;
                SignedAccount session = flow.Current;
                // When an overview is shown, its masked email is used even if empty. The session
                // is consulted only when there is no overview.
                return overview == null ? (session == null ? "" : session.EmailMasked) : overview.EmailMasked;
            }
        }

        string Mark
        {
            get
            {
                AccountOverview overview = Shown;
                // There is no mark without an overview or when the displayed email is empty, so a
                // session email never gets a verification pill.
                if (overview == null || Email.Length == 0)
                {
                    return "";
                }
                return overview.EmailVerified ? Verified : Unverified;
            }
        }

        public const string Verified = "confirmado";
        public const string Unverified = "não confirmado";
        public const string NoEmail = "Sem e-mail cadastrado";
        public const string LoadingText = "Carregando os dados da conta...";
        public const string FailedText = "Não foi possível carregar os dados da conta.";

        const string FailedNote = "Verifique sua conexão. O resto do launcher continua funcionando.";

        // O que os cartões de baixo dizem, já com o que chegou e com o que está faltando.
        public List<AccountCard> Cards()
        {
            List<AccountCard> cards = new List<AccountCard>();
            AccountOverview overview = Shown;
            if (overview == null)
            {
                return cards;
            }

            // VipDays of −1 counts as VIP and is passed to VipLabel. Zero and other negatives show
            // "Sem VIP".
            bool vip = overview.VipDays > 0 || overview.VipDays == -1;
            cards.Add(new AccountCard
            {
                Icon = Icon.Crown,
                Label = "VIP",
                Value = vip ? AccountData.VipLabel(overview.VipDays) : "Sem VIP",
                Lit = vip
            });
            // The diamonds card is left out when the value is null, so the row holds three or four
            // cards.
            if (overview.Diamonds.HasValue)
            {
                cards.Add(new AccountCard { Icon = Icon.Diamond, Label = "Diamantes", Value = Format.Whole(overview.Diamonds.Value) });
            }
            cards.Add(new AccountCard { Icon = Icon.Calendar, Label = "Conta criada em", Value = Format.Created(overview.CreatedAt) });
            // Value reads "3 de 5" when a limit is set, or just the count when Limit is 0 or less.
            // Used and Limit also drive the dots in PaintCard.
            cards.Add(new AccountCard
            {
                Icon = Icon.People,
                Label = "Personagens",
                Used = overview.Characters,
                Limit = overview.Limit,
                Value = overview.Limit > 0 ? overview.Characters + " de " + overview.Limit : Format.Whole(overview.Characters)
            });
            return cards;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            PaintProfile(g);
            List<AccountCard> cards = Cards();
            if (cards.Count > 0)
            {
                // Equal widths with gaps. Example: Width 800 and 4 cards gives (800−56−48)/4 = 174
                // pixels each, with any remainder left at the right.
                int width = (Width - Pad * 2 - (cards.Count - 1) * Gap) / cards.Count;
                for (int index = 0; index < cards.Count; index++)
                {
                    PaintCard(g, new Rectangle(Pad + index * (width + Gap), CardTop, width, CardHeight), cards[index]);
                }
                // With cards drawn, the loading and failure bands are skipped.
                return;
            }

            Rectangle band = new Rectangle(Pad, CardTop, Width - Pad * 2, CardHeight);
            if (data.OverviewState == LoadState.Empty)
            {
                // The spinner angle is 360° times the eased cycle position while running, and a
                // still 0° otherwise.
                Shell.PaintLoading(g, band, LoadingText, spin.Running ? 360f * Ui.EaseInOut(spin.Cycle(1.1)) : 0f);
            }
            else if (data.OverviewState == LoadState.Failed)
            {
                // Passes retry.Left, the button's x position inside the band.
                Shell.PaintFailure(g, band, FailedText, FailedNote, retry.Left);
            }
        }

        // O cartão da conta: a faixa em gradiente com o pokeball fantasma por trás.
        Rectangle Banner
        {
            get { return new Rectangle(Pad, BannerTop, Width - Pad * 2, BannerHeight); }
        }

        const int TextLeft = 158;

        int TextRight
        {
            // The text column stops 220 pixels short of the banner's right edge, where the
            // pokeball outline is drawn.
            get { return Banner.Right - 220; }
        }

        const int EmailLine = 116;

        static Font EmailFont
        {
            get { return Ui.Sans(14); }
        }

        static Font MarkFont
        {
            get { return Ui.Semibold(12.5f); }
        }

        // O e-mail e a marca dividem o espaço que sobra à direita do ícone.
        void PlaceEmail(string email, string mark, out Rectangle text, out Rectangle pill)
        {
            int left = TextLeft + 24;
            int line = EmailLine;
            // Pill width is 30 pixels for icon and padding plus the measured mark text, or 0 when
            // there is no mark.
            int badge = mark.Length == 0 ? 0 : 30 + Ui.Measure(mark, MarkFont);
            // What is left for the email after the pill and its 14-pixel gap, clamped to zero.
            int space = Math.Max(0, TextRight - left - (badge > 0 ? badge + 14 : 0));
            // The email box is as wide as the text but never wider than the space, and drawing
            // ends with an ellipsis when cut.
            int width = Math.Min(Ui.Measure(email, EmailFont), space);
            text = new Rectangle(left, line - Ui.Cell(EmailFont) / 2, width, Ui.Cell(EmailFont));
            // The pill sits 14 pixels after the email's actual right edge and is 22 pixels tall,
            // centred on EmailLine.
            pill = badge == 0 ? Rectangle.Empty : new Rectangle(text.Right + 14, line - 11, badge, 22);
        }

        void PaintProfile(Graphics g)
        {
            Rectangle band = Banner;
            using (GraphicsPath path = Ui.Rounded(band, 14))
            using (LinearGradientBrush wash = new LinearGradientBrush(band,
                Ui.Mix(Ui.Accent, Ui.Raised, 0.12f),
                Ui.Mix(Ui.Green, Ui.Raised, 0.05f), 0f))
            {
                g.FillPath(wash, path);
                // The clip keeps the 240-pixel pokeball inside the rounded band: it starts 52
                // pixels above the band and 40 pixels past its right edge. Restore removes the
                // clip before the frame and text are drawn.
                GraphicsState restore = g.Save();
                g.SetClip(path);
                Icons.PokeballOutline(g, new RectangleF(band.Right - 200, band.Y - 52, 240, 240),
                    Ui.Mix(Ui.Accent, Ui.Raised, 0.10f), 12);
                g.Restore(restore);
            }
            Ui.Frame(g, band, 14, Ui.Mix(Ui.Accent, Ui.Raised, 0.3f));

            string name = AccountName;
            Icons.Avatar(g, new RectangleF(band.X + 26, band.Y + 22, 80f, 80f), name, true);

            const int left = TextLeft;
            int right = TextRight;
            Font kicker = Ui.Mono(10.5f);
            Font title = Ui.Display(26);
            Ui.Tracked(g, "SUA CONTA", kicker, Ui.Muted, left, band.Y + 30 - Ui.Cell(kicker) / 2, 1);
            Ui.Draw(g, name, title, Ui.Text, new Rectangle(left, band.Y + 58 - Ui.Cell(title) / 2,
                right - left, Ui.Cell(title)), TextFormatFlags.EndEllipsis);

            int line = EmailLine;
            Icons.Draw(g, Icon.Mail, new RectangleF(left, line - 8, 16, 16), Ui.Detail);
            string email = Email;
            // With no email, NoEmail is shown and painting stops, so no mark or pill is drawn.
            if (email.Length == 0)
            {
                Ui.Middle(g, NoEmail, EmailFont, Ui.Muted, left + 24, line);
                return;
            }

            string mark = Mark;
            Rectangle text, pill;
            PlaceEmail(email, mark, out text, out pill);
            Ui.Draw(g, email, EmailFont, Ui.Body, text, TextFormatFlags.EndEllipsis);
            if (mark.Length == 0)
            {
                return;
            }
            // Verified is decided by comparing the mark text with the Verified constant.
            bool good = mark == Verified;
            Color tone = good ? Ui.Green : Ui.Warning;
            Ui.Fill(g, pill, 11, Ui.Mix(tone, Ui.Raised, 0.14f));
            Icons.Draw(g, good ? Icon.Check : Icon.Alert, new RectangleF(pill.X + 8, line - 6, 12, 12), tone);
            Ui.Middle(g, mark, MarkFont, tone, pill.X + 24, line);
        }

        static void PaintCard(Graphics g, Rectangle box, AccountCard card)
        {
            Ui.Fill(g, box, 12, Ui.Raised);
            Ui.Frame(g, box, 12, card.Lit ? Ui.Mix(Ui.Accent, Ui.Raised, 0.45f) : Ui.Border);

            RectangleF tile = new RectangleF(box.X + Gap, box.Y + Gap, 36, 36);
            Ui.Fill(g, tile, 9, card.Lit ? Ui.Mix(Ui.Accent, Ui.Raised, 0.16f) : Ui.Track);
            Icons.Draw(g, card.Icon, RectangleF.Inflate(tile, -9, -9), card.Lit ? Ui.Accent : Ui.Control);
            Ui.Middle(g, card.Label, Ui.Sans(13), Ui.Detail, (int)tile.Right + 12,
                (int)(tile.Y + tile.Height / 2f));

            Font value = Ui.Display(22);
            // Dots are drawn only for limits from 1 to 10. Larger or missing limits show only the
            // number.
            int dots = card.Limit > 0 && card.Limit <= 10 ? card.Limit : 0;
            // Each dot reserves 12 pixels plus 8 of spacing. Example: limit 5 takes 68 pixels from
            // the value text's width.
            int reserved = dots > 0 ? dots * 12 + 8 : 0;
            int top = box.Y + 64;
            Ui.Draw(g, card.Value, value, card.Lit ? Ui.Accent : Ui.Text,
                new Rectangle(box.X + Gap, top, box.Width - Gap * 2 - reserved, Ui.Cell(value)), TextFormatFlags.EndEllipsis);

            // Bolinha fechada por personagem ocupado, aberta pelo resto; limite acima de 10 vai só
            // como número.
            float middle = top + Ui.Cell(value) / 2f;
            for (int dot = 0; dot < dots; dot++)
            {
                // Dots are right-aligned. With 5 dots, dot 0 starts at box.Right − 16 − 60 + 3,
                // and each next dot starts 12 pixels further right.
                RectangleF mark = new RectangleF(box.Right - Gap - (dots - dot) * 12 + 3, middle - 4, 8, 8);
                // Filled in the accent colour for the first Used dots, in Ring colour for the
                // rest.
                using (SolidBrush fill = new SolidBrush(dot < card.Used ? Ui.Accent : Ui.Ring))
                {
                    g.FillEllipse(fill, mark);
                }
            }
        }
    }
}
