/*
 * Lays out the character creation screen: two large outfit preview cards on the left, a name field
 * with create and cancel buttons on the right, and a header, intro text and name rule painted
 * around them. The chosen sex is kept as "m", "f" or empty, and wrongSex marks that the last
 * failure concerned it. Every change to either goes through Pick or Failed, which redraw both
 * cards through ShowPreviews. Create passes the name and sex to Flow.CreateCharacter, and the
 * overrides of Prepare, Entered, Failed, MessageText and Fill tie this state to the flow.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia
{
    /// <summary>
    /// Tela de criação de personagem: escolha da roupa inicial, pelo sexo, e do nome.
    /// </summary>
    internal sealed class CreateCharacterView : ScreenView
    {
        /// <summary>
        /// Painted under the name field in OnPaint; public so other code can show the same text.
        /// </summary>
        public const string Rule = "Use de 4 a 20 letras, sem números nem símbolos.";

        private const string Intro = "Clique numa das prévias para escolher a aparência e dê um nome ao seu personagem.";

        /// <summary>
        /// Pad is the left margin of the cards, Content the top of both the cards and the intro,
        /// Zoom the scale given to the cards and to Stage.Request, and Form the x position of the
        /// right-hand column that is FormWidth wide.
        /// </summary>
        private const int Pad = 28;
        private const int Content = 96;
        private const int Zoom = 4;
        private const int Form = 484;
        private const int FormWidth = 420;
        private const int MessageLine = 18;

        // Prévias grandes, lado a lado, para o jogador reconhecer a roupa de cada sexo.
        private static readonly Size PreviewSize = new Size(196, 262);

        /// <summary>
        /// These looks feed both the cards and the sprite requests in Entered.
        /// </summary>
        public static readonly Look Male = Look.Starting("m");
        public static readonly Look Female = Look.Starting("f");

        private readonly CharacterCard male = new CharacterCard(CardKind.Character, PreviewSize, Zoom);
        private readonly CharacterCard female = new CharacterCard(CardKind.Character, PreviewSize, Zoom);
        private readonly TextField name;
        private readonly AccentButton create = new AccentButton("Criar personagem");
        private readonly LinkButton cancel = new LinkButton("Cancelar");

        /// <summary>
        /// Empty means no sex has been picked yet; CreateCharacter receives it as is.
        /// </summary>
        private string sex = "";
        private bool wrongSex;

        public CreateCharacterView(AccountFlow flow) : base(flow)
        {
            name = MakeField("name", "Nome do personagem", false, 20);
            name.Placeholder = "Nome do personagem";
            name.Glyph = Icon.Account;
            name.Size = new Size(FormWidth, 40);

            foreach (Control item in new Control[] { male, female, name, create, cancel })
            {
                Controls.Add(item);
            }
            // The tab order follows the order added above: male card, female card, name, create,
            // cancel.
            for (int index = 0; index < Controls.Count; index++)
            {
                Controls[index].TabIndex = index;
            }
            male.Location = new Point(Pad, Content);
            female.Location = new Point(Pad + PreviewSize.Width + 16, Content);
            name.Location = new Point(Form, 176);
            create.Location = new Point(Form, 300);
            // The cancel link is placed 12 pixels to the right of create and centred on its
            // height.
            cancel.Location = new Point(create.Right + 12, create.Top + (create.Height - cancel.Height) / 2);

            foreach (CharacterCard card in new CharacterCard[] { male, female })
            {
                // A click or an activation on a card picks that card's sex; comparing the card
                // with male maps it to "m" or "f".
                card.Picked += delegate(CharacterCard item) { Pick(item == male ? "m" : "f"); };
                card.Activated += delegate(CharacterCard item) { Pick(item == male ? "m" : "f"); };
                card.Moved += delegate(CharacterCard item, Keys key)
                {
                    // Left, Up and Home move to the male card, and any other key reported by Moved
                    // moves to the female card. The new card is picked and takes focus.
                    CharacterCard next = key == Keys.Left || key == Keys.Up || key == Keys.Home ? male : female;
                    Pick(next == male ? "m" : "f");
                    next.Select();
                };
            }
            create.Click += delegate { Submit(); };
            cancel.Click += delegate { Flow.Back(); };
            new SpriteRepaint(this, delegate { male.Invalidate(); female.Invalidate(); });

            // As duas prévias são desenhadas de primeira, antes de escolher qualquer sexo.
            ShowPreviews();
        }

        private void Pick(string value)
        {
            // A null value counts as no choice. Only a real choice clears wrongSex; picking empty
            // leaves it as it was.
            sex = value ?? "";
            if (sex.Length > 0)
            {
                wrongSex = false;
            }

            ShowPreviews();
            Invalidate();
        }

        /// <summary>
        /// Escolher um sexo destaca a roupa correspondente; as duas continuam visíveis, porque a comparação é o
        /// que ajuda o jogador a decidir.
        /// </summary>
        private void ShowPreviews()
        {
            male.SetChoice("Masculino", "Roupa inicial de treinador", Male, sex == "m", wrongSex);
            female.SetChoice("Feminino", "Roupa inicial de treinadora", Female, sex == "f", wrongSex);
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            foreach (Control item in Controls)
            {
                item.BackColor = BackColor;
            }
        }

        protected override void Prepare()
        {
            create.Enabled = Flow.SubmitEnabled;
        }

        protected override void Entered()
        {
            // Each entry starts clean: the error mark is dropped before Pick("") clears the
            // choice.
            wrongSex = false;
            Pick("");

            // As prévias da caixa são candidatas das duas roupas; sem isso os cartões ficariam em branco.
            Stage.Request(Male, Zoom);
            Stage.Request(Female, Zoom);
        }

        protected override void Failed()
        {
            // The error mark is set only when the flow reports the sex field, and then focus moves
            // to the first card so the choice can be made by keyboard.
            wrongSex = Flow.ErrorField == "sex";
            ShowPreviews();
            if (wrongSex)
            {
                male.Select();
            }
        }

        protected override string MessageText(out Color ink)
        {
            string text = base.MessageText(out ink);
            // The message is hidden when the error is about sex but wrongSex has since been
            // cleared. For example, a failure with ErrorField "sex" shows the message; picking "f"
            // then clears wrongSex and hides it, even though ErrorField still says "sex".
            return Flow.ErrorField == "sex" && !wrongSex ? "" : text;
        }

        protected override void Submit()
        {
            // The same SubmitEnabled flag that Prepare copies to the button also guards submission
            // from other paths.
            if (Flow.SubmitEnabled)
            {
                Flow.CreateCharacter(name.Text, sex);
            }
        }

        public override void Fill(string key, string value)
        {
            // A filled "sex" value goes through Pick, so the cards update; every other key is
            // handled by the base class.
            if (key == "sex")
            {
                Pick(value);
                return;
            }

            base.Fill(key, value);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            SignedAccount account = Flow.Current;
            // The detail reads, for example, "3 de 5" only when the account is loaded and has a
            // positive limit; otherwise the header shows none.
            string detail = account != null && account.Loaded && account.Limit > 0
                ? account.Characters.Count + " de " + account.Limit : "";
            Shell.PaintHeader(graphics, Icon.AddAccount, "Criar personagem", detail, Width);

            Font intro = Ui.Sans(14f);
            Font small = Ui.Sans(12.5f);
            Font body = Ui.Sans(13f);
            // The intro is wrapped to the form width and drawn with 21-pixel line spacing,
            // starting level with the cards.
            Ui.DrawLines(graphics, Ui.Lines(Intro, intro, FormWidth), intro, Ui.Body, Form, Content, 21);

            Ui.Middle(graphics, "Nome do personagem", small, Ui.Soft, Form, 162);
            Ui.Middle(graphics, Rule, body, Ui.Muted, Form, 232);
            PaintMessage(graphics, new Rectangle(Form, 254, FormWidth, 36));
        }
    }
}
