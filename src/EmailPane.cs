using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DaldaRia {
    // Changing the account's e-mail: the form, a code sent to the current address, a code sent to
    // the new one, and the end. SecurityFlow keeps the step; this pane only shows the face for it.
    internal sealed class EmailPane : SecurityPane {
        readonly AccountData data;
        readonly TextField password;
        readonly TextField email;
        readonly AccentButton send = new AccentButton("Enviar código");
        readonly CodeBoxes code = new CodeBoxes(SecurityFlow.CodeLength);
        readonly AccentButton confirm = new AccentButton("Confirmar");
        readonly OutlineButton resend = new OutlineButton("Reenviar código", Glyph.Refresh);
        readonly LinkButton cancel = new LinkButton("Cancelar");
        readonly LinkButton again = new LinkButton("Fazer outra troca");
        int seenStep;
        int seenCode;

        public EmailPane(AccountFlow flow, SecurityFlow security, AccountData data) : base(flow, security, Icon.Mail, "Trocar e-mail") {
            this.data = data;
            password = Field("email_password", "Senha atual", true, 64, Icon.Lock, FormWidth);
            email = Field("email", "Novo e-mail", false, 255, Icon.Mail, FormWidth);
            Entry("code", code);
            send.Size = confirm.Size = new Size(FormWidth, 44);
            code.Size = new Size(FormWidth, 52);
            foreach (Control control in new Control[] { send, confirm, resend, cancel, again }) Controls.Add(control);

            password.Location = new Point(0, FormTop + LabelGap);
            email.Location = new Point(0, password.Bottom + 10 + LabelGap);
            send.Location = new Point(0, email.Bottom + 8 + MessageRoom * MessageLine + 6);
            // The code sits under the two lines saying where it was sent.
            code.Location = new Point(0, FormTop + 48);
            confirm.Location = new Point(0, code.Bottom + 8 + MessageRoom * MessageLine + 6);
            resend.Location = new Point(0, confirm.Bottom + 12);
            cancel.Location = new Point(FormWidth - cancel.Width, resend.Top + (resend.Height - cancel.Height) / 2);
            again.Location = new Point(0, FormTop + MessageRoom * MessageLine + 6);

            password.Submit += delegate { Submit(); };
            email.Submit += delegate { Submit(); };
            send.Click += delegate { Submit(); };
            // A full code is sent at once, as on the sign-in code step.
            code.Completed += Confirm;
            code.Submit += delegate { Confirm(); };
            confirm.Click += delegate { Confirm(); };
            resend.Click += delegate { Security.ResendEmailCode(); };
            cancel.Click += delegate { Security.CancelEmailChange(); };
            again.Click += delegate { Security.CancelEmailChange(); };
            var order = 0;
            foreach (Control control in new Control[] { password, email, send, code, confirm, resend, cancel, again }) control.TabIndex = order++;
            seenStep = security.EmailSerial;
            seenCode = security.Email.Serial;
        }

        protected override string Lead { get { return "E-mail atual: " + Address; } }
        protected override Outcome Block { get { return Security.Email; } }

        bool Ready { get { return Security.Email.Ready && !Security.Acting; } }
        bool Coding { get { return Security.Step == EmailStep.Current || Security.Step == EmailStep.New; } }

        // The overview is newer than what the session was signed in with, so it wins when it has one.
        string Address {
            get {
                var overview = data.Overview;
                var current = Flow.Current;
                var address = overview != null && overview.EmailMasked.Length > 0 ? overview.EmailMasked : current != null ? current.EmailMasked : "";
                return address.Length > 0 ? address : OverviewTab.NoEmail;
            }
        }

        public override void Sync() {
            // Read before any control hides: a hidden control hands the focus on, maybe outside.
            var had = ContainsFocus;
            var step = Security.Step;
            foreach (Control control in new Control[] { password, email, send }) control.Visible = step == EmailStep.Form;
            foreach (Control control in new Control[] { code, confirm, resend, cancel }) control.Visible = Coding;
            again.Visible = step == EmailStep.Done;
            send.Enabled = confirm.Enabled = Ready;
            resend.Caption = SecurityFlow.ResendText(Security.ResendWait);
            resend.Enabled = !Security.Acting && !Security.Email.Busy && Security.ResendWait == 0;
            // The answer of a running request belongs to the step it was made on.
            cancel.Enabled = again.Enabled = !Security.Email.Busy;
            // After the enabled states, since a disabled control cannot take the focus.
            if (Security.EmailSerial != seenStep) {
                seenStep = Security.EmailSerial;
                code.Clear();
                // Nothing else reads the address again after a change, so the overview is asked for here.
                if (step == EmailStep.Done) GC.KeepAlive(data.LoadOverview());
                if (had) (step == EmailStep.Form ? password : Coding ? code : (Control)again).Select();
            }
            Mark();
            if (Security.Email.Serial != seenCode) {
                seenCode = Security.Email.Serial;
                // After a wrong code every box is selected, so typing replaces it. Mark gave it the focus.
                if (Coding && Security.Email.Field == "code") code.SelectAll();
            }
            Invalidate();
        }

        public override void Reset() {
            base.Reset();
            seenStep = Security.EmailSerial;
            seenCode = Security.Email.Serial;
        }

        void Submit() {
            if (!Ready || Security.Step != EmailStep.Form || !Security.CheckEmail(password.Text, email.Text)) return;
            var owner = Flow.Current;
            Security.CheckGames();
            Raise(new Question { Icon = Icon.Mail, Title = "Trocar o e-mail da conta?", Caption = "Enviar código",
                Detail = "Enviaremos um código para o e-mail atual e, depois, outro para " + email.Text.Trim() + ". A troca só vale depois de confirmar os dois." + (Security.MayBePlaying ? " " + SecurityFlow.OnlineNote : ""),
                Accepted = delegate {
                    // The question stays open while things move on, so everything is checked again.
                    if (!ReferenceEquals(Flow.Current, owner) || !Ready || Security.Step != EmailStep.Form || !Security.CheckEmail(password.Text, email.Text)) return;
                    var typed = password.Text;
                    password.Clear();
                    Security.StartEmailChange(typed, email.Text);
                } });
        }

        // A code asks no question: it only proves the address, and a wrong one can be typed again.
        void Confirm() {
            if (!Ready || !Coding || !Security.CheckCode(code.Code)) return;
            Security.ConfirmEmailCode(code.Code);
        }

        protected override Rectangle MessageArea {
            get {
                var top = Security.Step == EmailStep.Form ? email.Bottom + 8 : Coding ? code.Bottom + 8 : FormTop;
                return new Rectangle(0, top, FormWidth, MessageRoom * MessageLine);
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            PaintHead(g);
            PaintLabels(g);
            if (Coding) {
                var font = Ui.Sans(13.5f);
                var target = Security.Step == EmailStep.Current ? "o e-mail atual" : "o novo e-mail";
                var text = "Enviamos um código para " + target + (Security.CodeEmail.Length > 0 ? ", " + Security.CodeEmail : "") + ". Digite-o abaixo.";
                Ui.DrawLines(g, Ui.Lines(text, font, FormWidth).Take(2).ToList(), font, Ui.Body, 0, FormTop, 19);
            }
            PaintMessage(g, MessageArea, Security.Email);
            // The final code renews this computer's session, so a game open with the account may drop.
            var playing = Security.MayBePlaying;
            // Three rows end at 126; the two-line note needs the card to reach 196.
            var card = new Rectangle(SideLeft, FormTop, Width - SideLeft, playing ? 196 : 152);
            PaintSide(g, card, "COMO FUNCIONA", new[] { Icon.Mail, Icon.Mail, Icon.Check }, new[] { Ui.Control, Ui.Control, Ui.Green },
                new[] { "Um código vai para o e-mail atual.", "Depois, outro código vai para o novo.", "Este computador continua conectado." },
                playing ? SecurityFlow.OnlineNote : "");
        }
    }
}
