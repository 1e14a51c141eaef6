/*
 * CardStep is the base for the centred account-flow screens: a fixed-width column of fields and
 * buttons, an illustration with a soft accent glow painted behind the content, and a message area
 * that shows a rotating icon while the flow is verifying. Each derived step builds its rows in the
 * constructor and wires clicks to the shared AccountFlow. It refreshes captions and enabled states
 * in Prepare and hands typed values to the flow in Submit. Login, register and recovery clear
 * password boxes only when the flow's request counter moved, so input survives a submit that sent
 * nothing. Divider draws a caption between two horizontal rules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DaldaRia {
    internal abstract class CardStep : ScreenView {
        /// <summary>
        /// One column width shared by fields, code boxes, primary buttons, dividers and the wrapped
        /// title text, so every row lines up edge to edge.
        /// </summary>
        public const int ContentWidth = 364;
        /// <summary>
        /// Pixel height of one message line; the line count drawn is the message area's height
        /// divided by this, so 36 gives two lines and 54 gives three.
        /// </summary>
        const int MessageLine = 18;

        // The illustration rises above the card; the title opens right
        // beneath it.
        const int PictureTop = -10;
        const int ArtTop = 22;

        /// <summary>
        /// The same size is passed when images are requested in the constructor and when they are
        /// drawn in PaintBackdrop.
        /// </summary>
        public static readonly Size Picture = new Size(160, 160);

        /// <summary>
        /// Drives the spinner animation; its callback repaints only the small spinner square, and
        /// only while verifying.
        /// </summary>
        readonly Ticker spin;

        /// <summary>
        /// Every image name a step may show is requested from Art up front at the drawing size; the
        /// returned images are discarded here. CodeStep passes two names because its illustration
        /// switches with the challenge reason.
        /// </summary>
        protected CardStep(AccountFlow flow, params string[] images) : base(flow) {
            // Verifying is checked again on each tick, so a tick that lands after the state
            // changed repaints nothing.
            spin = new Ticker(this, () => { if (Verifying) Invalidate(SpinnerBox); });
            foreach (string image in images) Art.Get(image, Picture);
        }

        public abstract string Illustration { get; }

        protected override int HeadTop { get { return 140; } }
        protected override Font TitleFont { get { return Ui.Display(22); } }
        protected override int TitleLine { get { return 28; } }
        protected override Font TextFont { get { return Ui.Sans(13.5f); } }
        protected override int TextLine { get { return 19; } }
        protected override int TextWidth { get { return ContentWidth; } }
        protected override bool Centered { get { return true; } }

        /// <summary>
        /// Vertical shift that centres the content block, counting the picture rising above it.
        /// Example: Height 600, bottom 400 gives (200 + 10 - 22) / 2 = 94, within the 200 of free
        /// space. Content taller than the control yields a negative value, clamped to 0.
        /// </summary>
        protected override int Offset(int bottom) {
            return Math.Max(0, Math.Min(Height - bottom, (Height - bottom - PictureTop - ArtTop) / 2));
        }

        /// <summary>
        /// The label doubles as the placeholder; fields are 40 pixels high and as wide as the
        /// column.
        /// </summary>
        protected TextField Field(string key, string label, bool password, int maximum, Icon icon) {
            var field = MakeField(key, label, password, maximum);
            field.Placeholder = label;
            field.Glyph = icon;
            field.Size = new Size(ContentWidth, 40);
            return field;
        }

        protected CodeBoxes Code(string key, int length, int height) {
            var code = MakeCode(key, length);
            code.Size = new Size(ContentWidth, height);
            return code;
        }

        /// <summary>
        /// Static so the derived steps can call it from their field initialisers, which run before
        /// any constructor body.
        /// </summary>
        protected static AccentButton Primary(string caption) {
            return new AccentButton(caption) { Size = new Size(ContentWidth, 46) };
        }

        // --- The spinner beside "Verificando suas contas..." ---------------

        bool Verifying {
            // True only while the flow verifies and no error or info message is pending, and only
            // if the step has a message area; any other message hides the spinner.
            get { return Flow.Verifying && Flow.ErrorCode.Length == 0 && Flow.Info.Length == 0 && !MessageArea.IsEmpty; }
        }

        /// <summary>
        /// A 20 by 20 square at the message area's top-left, enclosing the 16-pixel icon drawn one
        /// pixel in; only this square is invalidated per tick.
        /// </summary>
        Rectangle SpinnerBox {
            get { Rectangle area = MessageArea; return new Rectangle(area.X, area.Y, 20, 20); }
        }

        void Spin() {
            // spin is assigned only after the base constructor has finished, so a call arriving
            // earlier sees null. The ticker runs only when the step is visible, the flow is
            // verifying, and animations are enabled.
            if (spin != null) spin.Running = Visible && Verifying && Native.Animations;
        }

        /// <summary>
        /// Re-evaluated after every flow sync and every visibility change, so the ticker stops as
        /// soon as verification ends or the step is hidden.
        /// </summary>
        protected override void Synced() { Spin(); }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); Spin(); }

        protected override void PaintBackdrop(Graphics g) {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // A 260 by 150 ellipse centred horizontally, starting 14 pixels below the picture's
            // top, and moved by Shift together with the content.
            var glow = new RectangleF(Width / 2f - 130, Shift + PictureTop + 14, 260, 150);
            using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
                path.AddEllipse(glow);
                // The gradient fades from the accent at alpha 30 in the centre to fully
                // transparent at the rim, leaving a soft halo.
                using (var brush = new System.Drawing.Drawing2D.PathGradientBrush(path)) {
                    brush.CenterColor = Color.FromArgb(30, Ui.Accent);
                    brush.SurroundColors = new[] { Color.FromArgb(0, Ui.Accent) };
                    g.FillPath(brush, path);
                }
            }
            // Drawn after the glow so the picture sits on top of it.
            g.DrawImage(Art.Get(Illustration, Picture),
                new Rectangle((Width - Picture.Width) / 2, Shift + PictureTop, Picture.Width, Picture.Height));
        }

        protected override void PaintMessage(Graphics g, Rectangle area) {
            Color ink;
            string text = MessageText(out ink);
            if (text.Length == 0) return;

            Font font = Ui.Sans(13);
            int x = area.X;
            // The icon appears only for the exact verifying text. The text then starts 24 pixels
            // further right and switches to the soft ink colour.
            if (Verifying && text == "Verificando suas contas...") {
                // The ticker's cycle position is eased and scaled to 0 to 360 degrees of rotation;
                // when the ticker is stopped, the icon is drawn unrotated.
                Icons.Pokeball(g, new RectangleF(x + 1, area.Y + 1, 16, 16), spin.Running ? 360 * Ui.EaseInOut(spin.Cycle(1.1)) : 0);
                x += 24;
                ink = Ui.Soft;
            }

            List<string> lines = Ui.Lines(text, font, area.Right - x);
            // At least one line is always drawn, even when the area is shorter than one line.
            int visible = Math.Max(1, area.Height / MessageLine);
            for (int i = 0; i < lines.Count && i < visible; i++) {
                string line = i == visible - 1 ? string.Join(" ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(lines, i))) : lines[i];
                Ui.Draw(g, line, font, ink, new Rectangle(x, area.Y + i * MessageLine, area.Right - x, Ui.Cell(font)), TextFormatFlags.EndEllipsis);
            }
        }
    }

    /// <summary>A caption centred on a horizontal rule between two parts of a form.</summary>
    sealed class Divider : Surface {
        readonly string caption;

        public Divider(string caption) {
            this.caption = caption;
            Size = new Size(CardStep.ContentWidth, 18);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Font font = Ui.Sans(12.5f);
            // x is the left edge of the centred caption; it goes negative when the caption is
            // wider than the control.
            int width = Ui.Measure(caption, font), x = (Width - width) / 2;
            using (var brush = new SolidBrush(Ui.Separator)) {
                // Each rule stops 14 pixels short of the caption, and its width is clamped to 0
                // when the caption leaves no room.
                g.FillRectangle(brush, 0, Height / 2, Math.Max(0, x - 14), 1);
                g.FillRectangle(brush, x + width + 14, Height / 2, Math.Max(0, Width - x - width - 14), 1);
            }
            Ui.Middle(g, caption, font, Ui.Faint, x, Height / 2);
        }
    }

    sealed class LoginStep : CardStep {
        readonly TextField account, password;
        readonly CheckBoxField remember = new CheckBoxField("Lembrar de mim");
        readonly LinkButton forgot = new LinkButton("Esqueci a senha");
        readonly AccentButton enter = Primary("Entrar");
        readonly Divider divider = new Divider("Novo no LanveBex?");
        readonly OutlineButton create = new OutlineButton("Criar conta", Glyph.Arrow) { Centered = true };
        readonly LinkButton cancel = new LinkButton("Cancelar");

        public LoginStep(AccountFlow flow) : base(flow, "etapa_entrar") {
            account = Field("account", "Conta", false, 32, Icon.Account);
            password = Field("password", "Senha", true, 64, Icon.Lock);
            // Registering the box under a key in Checks is what exposes it to the base class's
            // lookup by key.
            Checks["remember"] = remember;
            remember.Fit();
            create.Size = new Size(ContentWidth, 42);

            AddRow(null, 10, account);
            AddRow(null, 8, password);
            AddRow(null, 6, Align.Spread, remember, forgot);
            AddMessage(36, 6);
            AddRow(null, 16, enter);
            AddRow(null, 10, divider);
            AddRow(null, 8, create);
            AddRow(null, 0, Align.Center, cancel);

            // Create and forgot pass whatever account name is typed on to the flow before the
            // screen changes.
            enter.Click += (s, e) => Submit();
            create.Click += (s, e) => Flow.GoRegister(account.Text);
            forgot.Click += (s, e) => Flow.GoRecovery(account.Text);
            cancel.Click += (s, e) => Flow.Back();
        }

        public override string Illustration { get { return "etapa_entrar"; } }

        protected override void Prepare() {
            Title = "Entrar";
            Subtitle = "Entre para escolher seu personagem e jogar.";
            // Cancel is shown only when the flow already holds at least one account to return to.
            Toggle(cancel, Flow.Accounts.Count > 0);
            enter.Enabled = Flow.SubmitEnabled;
        }

        /// <summary>
        /// Runs on each entry into the step, overwriting the account box with the flow's prefill
        /// value.
        /// </summary>
        protected override void Entered() { account.Text = Flow.Prefill; }

        protected override void Submit() {
            // The flow's own gate is checked first, so a click or keypress while submission is
            // disabled does nothing.
            if (!Flow.SubmitEnabled) return;
            string typed = password.Text;
            int before = Flow.Requests;
            Flow.Login(account.Text, typed, remember.Checked);
            // Clears the password only if Login raised the request counter, that is, a request
            // went out; a rejection before sending keeps what was typed.
            if (Flow.Requests != before) password.Clear();
        }
    }

    sealed class RegisterStep : CardStep {
        readonly TextField account, email, password, repeat;
        readonly StrengthMeter meter = new StrengthMeter();
        readonly CheckBoxField rules = new CheckBoxField("Li e aceito as regras do LanveBex", "regras");
        readonly AccentButton create = Primary("Criar conta");
        readonly LinkButton back = new LinkButton("Já tenho conta");

        public RegisterStep(AccountFlow flow) : base(flow, "etapa_criar_conta") {
            account = Field("account", "Conta", false, 32, Icon.Account);
            email = Field("email", "E-mail", false, 255, Icon.Mail);
            password = Field("password", "Senha", true, 64, Icon.Lock);
            repeat = Field("password2", "Repita a senha", true, 64, Icon.Lock);
            // The meter follows the first password box only; the repeat box is not measured.
            meter.Watch(password);
            Checks["rules"] = rules;
            // The rules box is stretched to the column width instead of fitted to its caption,
            // unlike the remember box on the login step.
            rules.Width = ContentWidth;

            AddRow(null, 8, account);
            AddRow(null, 8, email);
            AddRow(null, 6, password);
            AddRow(null, 6, meter);
            AddRow(null, 8, repeat);
            AddRow(null, 4, rules);
            AddMessage(36, 6);
            AddRow(null, 6, create);
            AddRow(null, 0, Align.Center, back);

            create.Click += (s, e) => Submit();
            back.Click += (s, e) => Flow.Back();
            rules.LinkClicked += () => Program.OpenPage("https://portal.example");
        }

        public override string Illustration { get { return "etapa_criar_conta"; } }

        protected override void Prepare() {
            Title = "Criar conta";
            Subtitle = "";
            create.Enabled = Flow.SubmitEnabled;
        }

        protected override void Entered() { account.Text = Flow.Prefill; }

        protected override void Submit() {
            if (!Flow.SubmitEnabled) return;
            string typed = password.Text, confirmed = repeat.Text;
            int before = Flow.Requests;
            Flow.Register(account.Text, email.Text, typed, confirmed, rules.Checked);
            // Both password boxes are cleared together, and only when Register actually sent a
            // request.
            if (Flow.Requests != before) { password.Clear(); repeat.Clear(); }
        }
    }

    sealed class CodeStep : CardStep {
        readonly CodeBoxes code;
        readonly AccentButton confirm = Primary("Confirmar");
        readonly OutlineButton resend = new OutlineButton("Reenviar código", Glyph.Refresh);
        readonly LinkButton back = new LinkButton("Voltar");

        public CodeStep(AccountFlow flow) : base(flow, "etapa_codigo", "etapa_computador") {
            code = Code("code", 6, 54);

            AddRow(null, 14, code);
            AddMessage(36, 8);
            AddRow(null, 12, confirm);
            AddRow(null, 0, Align.Spread, resend, back);

            confirm.Click += (s, e) => Submit();
            resend.Click += (s, e) => Flow.Resend();
            back.Click += (s, e) => Flow.Back();
            // Filling the last box submits immediately, the same as pressing Confirm.
            code.Completed += () => Submit();
        }

        /// <summary>
        /// The challenge reason chooses between approving a new computer and confirming an e-mail;
        /// any reason other than "device" is treated as e-mail confirmation.
        /// </summary>
        bool Device { get { return Flow.ChallengeReason == "device"; } }

        public override string Illustration { get { return Device ? "etapa_computador" : "etapa_codigo"; } }

        protected override void Prepare() {
            Title = Device ? "Aprovar este computador" : "Confirme seu e-mail";
            Subtitle = Device
                ? "Por segurança, cada computador novo é aprovado uma vez com um código. " + Flow.CodeText
                : Flow.CodeText + " Digite-o abaixo para confirmar seu e-mail.";
            confirm.Enabled = Flow.SubmitEnabled;
            resend.Caption = Flow.ResendCaption;
            // Resend stays disabled while a request is running and until the flow's resend wait
            // reaches zero.
            resend.Enabled = !Flow.Busy && Flow.ResendWait == 0;
        }

        protected override void Failed() {
            // Selecting the whole code after a rejection lets the next digits typed replace it.
            if (Flow.ErrorCode == "invalid_code" || Flow.ErrorField == "code") {
                code.SelectAll();
                code.Select();
            }
        }

        protected override void Submit() { if (Flow.SubmitEnabled) Flow.Confirm(code.Code); }
    }

    sealed class RecoveryStep : CardStep {
        /// <summary>
        /// Added after the invalid-code message on the code stage of recovery.
        /// </summary>
        public const string OtherComputer = "Se você pediu o código em outro computador, peça de novo em alguns minutos.";

        readonly TextField account, password, repeat;
        readonly CodeBoxes code;
        readonly StrengthMeter meter = new StrengthMeter();
        readonly AccentButton send = Primary("Enviar código");
        readonly OutlineButton resend = new OutlineButton("Reenviar código", Glyph.Refresh);
        readonly LinkButton back = new LinkButton("Voltar");

        public RecoveryStep(AccountFlow flow) : base(flow, "etapa_recuperar") {
            account = Field("account", "Conta", false, 32, Icon.Account);
            // Recovery uses eight boxes at 44 pixels high, against six at 54 on CodeStep.
            code = Code("code", 8, 44);
            password = Field("password", "Nova senha", true, 64, Icon.Lock);
            repeat = Field("password2", "Repita a nova senha", true, 64, Icon.Lock);
            meter.Watch(password);

            AddRow(null, 10, account);
            AddRow(null, 8, code);
            AddRow(null, 6, password);
            AddRow(null, 6, meter);
            AddRow(null, 6, repeat);
            AddMessage(54, 6);
            AddRow(null, 8, send);
            AddRow(null, 0, Align.Spread, resend, back);

            send.Click += (s, e) => Submit();
            resend.Click += (s, e) => Flow.Resend();
            back.Click += (s, e) => Flow.Back();
            // A completed code moves focus to the new password rather than submitting, because a
            // password is still required.
            code.Completed += () => password.Select();
        }

        /// <summary>
        /// The same step serves two screens; Second is true on the code-and-new-password stage.
        /// </summary>
        bool Second { get { return Flow.Screen == AccountScreen.RecoveryCode; } }

        public override string Illustration { get { return "etapa_recuperar"; } }

        protected override void Prepare() {
            Title = "Recuperar senha";
            Subtitle = Second
                ? Flow.CodeText + " Digite o código e a nova senha."
                : "Informe o nome da conta. Se ela existir, enviamos um código para o e-mail dela.";
            // The account box shows only on the first stage. Code, passwords, meter and resend
            // show only on the second, whose message area grows from two lines to three.
            Toggle(account, !Second);
            foreach (Control control in new Control[] { code, password, meter, repeat, resend }) Toggle(control, Second);
            MessageHeight(Second ? 54 : 36);
            send.Caption = Second ? "Redefinir senha" : "Enviar código";
            send.Enabled = Flow.SubmitEnabled;
            resend.Caption = Flow.ResendCaption;
            resend.Enabled = !Flow.Busy && Flow.ResendWait == 0;
        }

        protected override string MessageText(out Color ink) {
            string text = base.MessageText(out ink);
            // The note is added only on the second stage for an invalid code, after the flow's own
            // text.
            return Second && Flow.ErrorCode == "invalid_code" ? text + " " + OtherComputer : text;
        }

        protected override void Failed() {
            if (Second && Flow.ErrorCode == "invalid_code") {
                code.SelectAll();
                code.Select();
            }
        }

        protected override void Entered() { account.Text = Flow.Prefill; }

        protected override void Submit() {
            if (!Flow.SubmitEnabled) return;
            // The first stage sends only the account name and clears nothing.
            if (!Second) {
                Flow.StartRecovery(account.Text);
                return;
            }
            string typed = password.Text, confirmed = repeat.Text;
            int before = Flow.Requests;
            Flow.FinishRecovery(code.Code, typed, confirmed);
            // Password boxes are cleared only when FinishRecovery actually sent a request.
            if (Flow.Requests != before) { password.Clear(); repeat.Clear(); }
        }
    }

    sealed class ReadyStep : CardStep {
        readonly AccentButton first = Primary("Criar meu primeiro personagem");
        readonly LinkButton home = new LinkButton("Ir para o início");

        public ReadyStep(AccountFlow flow) : base(flow, "etapa_pronto") {
            AddRow(null, 14, first);
            AddRow(null, 0, Align.Center, home);

            first.Click += (s, e) => Submit();
            home.Click += (s, e) => Flow.Back();
        }

        public override string Illustration { get { return "etapa_pronto"; } }

        protected override void Prepare() {
            // With no current account, the name is empty and the sentence reads without it.
            string name = Flow.Current == null ? "" : Flow.Current.Name;
            Title = "Tudo pronto!";
            Subtitle = "A conta " + name + " está pronta e o seu e-mail está confirmado. Agora crie seu primeiro personagem para começar a aventura.";
            // Both actions are disabled together while the flow is busy.
            first.Enabled = home.Enabled = !Flow.Busy;
        }

        protected override void Submit() { Flow.GoCreateCharacter(); }
        /// <summary>
        /// Focus goes to the primary button, since this step has no text field.
        /// </summary>
        public override void FocusFirst() { first.Select(); }
    }
}
