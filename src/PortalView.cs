/*
 * Draws the entry screen: background art, darkening gradients, welcome text at the lower left, and
 * a hand-painted card behind an AccountPanel that switches between account steps. Prepare picks
 * the background: the named art when Art.Has reports it, otherwise hero.jpg cropped to the view
 * size, otherwise a gradient drawn in OnPaint. Arrange runs on every size or location change, fits
 * the step panel inside the card, and then calls Prepare. CardBounds is in parent coordinates, and
 * Card converts it to this view's own coordinates. Depth ranks screens so a transition can tell
 * forward from back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia
{
    // A tela de entrada: a arte do jogo ao fundo, as boas-vindas à esquerda e o cartão com as etapas
    // da conta.
    sealed class PortalView : Surface
    {
        public const string Background = "portal_fundo";

        public const string Credit = "Arte: Pixelvento";

        const string Kicker = "BEM-VINDO";
        const string Phrase = "Sua aventura começa aqui.";

        const string Tagline = "Seu mundo. Seus Pokémon. Sua aventura.";

        /// <summary>
        /// Fixed position in the parent's coordinates; Card subtracts this view's Left and Top from
        /// it.
        /// </summary>
        public static readonly Rectangle CardBounds = new Rectangle(640, 76, 428, 560);

        const int Radius = 16;
        const int InsetTop = 4, InsetBottom = 4;

        // Foco da arte atual: centro horizontal e y~0,42.
        const float FocusX = 0.5f;
        const float FocusY = 0.42f;

        // Foco da imagem de reserva.
        const float HeroFocusX = 0.93f, HeroFocusY = 0.3f;

        readonly AccountPanel steps;
        Bitmap fallback;
        bool art;

        public PortalView(AccountFlow flow)
        {
            // A recuperação e a etapa do código de recuperação usam a mesma tela.
            RecoveryStep recovery = new RecoveryStep(flow);

            // The same RecoveryStep instance is registered under both the Recovery and the
            // RecoveryCode keys.
            steps = new AccountPanel(flow, new Dictionary<AccountScreen, ScreenView>
            {
                { AccountScreen.Login, new LoginStep(flow) },
                { AccountScreen.Register, new RegisterStep(flow) },
                { AccountScreen.Code, new CodeStep(flow) },
                { AccountScreen.Recovery, recovery },
                { AccountScreen.RecoveryCode, recovery },
                { AccountScreen.Ready, new ReadyStep(flow) }
            });
            Controls.Add(steps);

            // The fallback bitmap belongs to this view and is released when the view is disposed.
            Disposed += delegate
            {
                if (fallback != null) fallback.Dispose();
            };
        }

        public AccountPanel Steps
        {
            get { return steps; }
        }

        public bool HasArt
        {
            get { return art; }
        }

        // Profundidade de cada etapa, para saber o rumo da transição.
        public static int Depth(AccountScreen screen)
        {
            // Login and any unlisted screen rank 0. Example: going from Login (0) to Code (2) is a
            // forward move.
            switch (screen)
            {
                case AccountScreen.Register:
                case AccountScreen.Recovery:
                    return 1;
                case AccountScreen.Code:
                case AccountScreen.RecoveryCode:
                    return 2;
                case AccountScreen.Ready:
                    return 3;
                default:
                    return 0;
            }
        }

        // O cartão é pintado à mão: borda, sombra e fundo.
        Rectangle Card
        {
            get
            {
                // With the view at (0, 0) of its parent, this equals CardBounds.
                return new Rectangle(CardBounds.X - Left, CardBounds.Y - Top, CardBounds.Width, CardBounds.Height);
            }
        }

        public static Rectangle StepArea
        {
            get
            {
                // Parent coordinates again: 3 pixels in from the card's left, 16 down, 422 wide
                // and 528 tall.
                return new Rectangle(CardBounds.X + 3, CardBounds.Y + Radius, 422, CardBounds.Height - 32);
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Arrange();
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            Arrange();
        }

        void Arrange()
        {
            Rectangle card = Card;
            const int Live = 364;
            // Centres the 364-pixel step panel in the 428-pixel card: (428 − 364) / 2 = 32 pixels
            // each side, and 560 − 8 = 552 pixels tall.
            int indent = (card.Width - Live) / 2;
            steps.Bounds = new Rectangle(card.X + indent, card.Y + InsetTop,
                Live, card.Height - InsetTop - InsetBottom);
            Prepare();
        }

        // Usa a arte vigente quando existe; senão, a imagem de reserva recortada no tamanho da vista.
        public void Prepare()
        {
            // Nothing is built for an empty size, so no zero-sized crop is requested.
            if (Width <= 0 || Height <= 0) return;
            art = Art.Has(Background);
            if (art)
            {
                Art.Cover(Background, Size, FocusX, FocusY);
                // Once the art exists, any fallback bitmap is released.
                if (fallback != null) { fallback.Dispose(); fallback = null; }
            }
            else if (fallback == null || fallback.Size != Size)
            {
                if (fallback != null) fallback.Dispose();
                fallback = null;
                using (Image source = Ui.Resource("hero.jpg"))
                {
                    // If the resource cannot be loaded, fallback stays null and OnPaint falls back
                    // to the gradient.
                    if (source != null) fallback = Art.Covered(source, Size, HeroFocusX, HeroFocusY);
                }
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            if (art)
            {
                // Art.Cover is called with the same arguments used in Prepare.
                g.DrawImage(Art.Cover(Background, Size, FocusX, FocusY), ClientRectangle);
            }
            else if (fallback != null)
            {
                g.DrawImage(fallback, ClientRectangle);
            }
            else
            {
                using (LinearGradientBrush backdrop = new LinearGradientBrush(ClientRectangle,
                    Color.FromArgb(18, 70, 60), Ui.Background, 65))
                {
                    g.FillRectangle(backdrop, ClientRectangle);
                }
            }

            // Anti-aliasing is turned on only after the background, for the shapes drawn over it.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Shade(g);
            PaintWelcome(g);
            PaintCard(g);
        }

        // Escurece o topo, a direita e a base, mais a penumbra no canto inferior esquerdo onde
        // ficam as letras.
        void Shade(Graphics g)
        {
            Linear(g, new Rectangle(0, 0, Width, 80), 90, 140, 0);
            // The right-hand wash starts at 45% of the width, and the bottom fade covers the lower
            // 45%. Example: Height 700 gives body = 385.
            int wash = Width * 45 / 100, body = (int)(Height * 0.55);
            Linear(g, new Rectangle(wash, 0, Width - wash, Height), 0, 0, 150);
            Linear(g, new Rectangle(0, body, Width, Height - body), 90, 0, 140);

            // The ellipse is centred on the bottom-left corner, and only its 780×380 quarter
            // inside the view is filled.
            RectangleF lit = new RectangleF(-780, Height - 380, 1560, 760);
            using (GraphicsPath oval = new GraphicsPath())
            {
                oval.AddEllipse(lit);
                using (PathGradientBrush focus = new PathGradientBrush(oval))
                {
                    focus.CenterPoint = new PointF(0, Height);
                    focus.CenterColor = Color.FromArgb(245, Ui.Background);
                    focus.SurroundColors = new[] { Color.FromArgb(0, Ui.Background) };
                    // Darkness rises from the rim toward the corner. The second stop reuses
                    // HeroFocusY, 0.3, as its position.
                    focus.Blend = new Blend
                    {
                        Factors = new[] { 0f, 0.55f, 0.9f, 1f },
                        Positions = new[] { 0f, HeroFocusY, 0.65f, 1f }
                    };
                    g.FillRectangle(focus, 0, Height - 380, 780, 380);
                }
            }
        }

        // O pincel cobre um pixel a mais de cada lado para não deixar fio nas bordas.
        static void Linear(Graphics g, Rectangle area, float angle, int from, int to)
        {
            using (LinearGradientBrush wash = new LinearGradientBrush(
                new RectangleF(area.X - 1, area.Y - 1, area.Width + 2, area.Height + 2),
                Color.FromArgb(from, Ui.Background), Color.FromArgb(to, Ui.Background), angle))
            {
                g.FillRectangle(wash, area);
            }
        }

        void PaintWelcome(Graphics g)
        {
            Font kicker = Ui.Mono(12);
            Font title = Ui.Display(42);
            Font line = Ui.Sans(15);
            Font credit = Ui.Sans(11.5f);
            const int left = 48;

            // Rodapé da esquerda de baixo para cima.
            int baseline = Height - 40;
            // The artist credit appears only with the fallback image; the tagline then moves up 24
            // pixels.
            if (!art)
            {
                Ui.Baseline(g, Credit, credit, Ui.Muted, left, baseline);
                baseline -= 24;
            }
            Ui.Baseline(g, Tagline, line, Ui.Body, left, baseline);

            List<string> lines = Ui.Balanced(Phrase, title, 540);
            // The title lines stack upward from the tagline at 48 pixels each, with 18 pixels
            // between the title and the tagline.
            int top = baseline - Ui.Ascent(line) - 18 - lines.Count * 48;
            Ui.DrawLines(g, lines, title, Ui.Text, left, top, 48);
            // The kicker sits 6 pixels above the first title line.
            Ui.Tracked(g, Kicker, kicker, Ui.Accent, left, top - 6 - Ui.Cell(kicker), 2);
        }

        void PaintCard(Graphics g)
        {
            Rectangle card = Card;

            // Sombra em oito camadas, da maior para a menor.
            using (SolidBrush ink = new SolidBrush(Color.FromArgb(14, 0, 0, 0)))
            {
                // Eight overlapping layers at alpha 14 build up darkest toward the card. Each
                // grows 2 pixels per side per step, shifted 8 pixels down.
                for (int step = 8; step >= 1; step--)
                {
                    using (GraphicsPath shadow = Ui.Rounded(new RectangleF(
                        card.X - step * 2, card.Y - step * 2 + 8,
                        card.Width + step * 4, card.Height + step * 4), Radius + step * 2))
                    {
                        g.FillPath(ink, shadow);
                    }
                }
            }
            // The card body uses the view's own BackColor.
            Ui.Fill(g, card, Radius, BackColor);
            Ui.Frame(g, card, Radius, Ui.Border);

            // Brilho na cor de acento ao longo da borda de cima.
            RectangleF edge = new RectangleF(card.X + Radius, card.Y, card.Width - Radius * 2, 1);
            // The brush's two black colours are replaced by InterpolationColors: transparent at
            // both ends and alpha 150 at the middle of the 1-pixel top edge between the corners.
            using (LinearGradientBrush glint = new LinearGradientBrush(
                new RectangleF(edge.X - 1, edge.Y - 1, edge.Width + 2, 3), Color.Black, Color.Black, 0f))
            {
                glint.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Color.FromArgb(0, Ui.Accent), Color.FromArgb(150, Ui.Accent), Color.FromArgb(0, Ui.Accent) },
                    Positions = new[] { 0f, 0.5f, 1f }
                };
                g.FillRectangle(glint, edge);
            }
        }

    }
}
