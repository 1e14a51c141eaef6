/*
 * Builds and runs the launcher's borderless main window: a title strip, a sidebar with content
 * areas, a footer with progress and the Play button, plus overlays for the splash, menus,
 * confirmations and fades. Account screens come from the flow object, which decides whether the
 * window shows the portal (sign-in steps) or the launcher layout, and ApplyLayout recomputes
 * visibility from that screen, the current area and the open character sheet. The update step
 * machine is given delegates for self-update, file sync, recheck and look-ups, and reports
 * outcomes that drive the status, footer and verification texts. The news feed, the update check
 * and the account start all begin when the window is first shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DaldaRia
{
    sealed class LauncherWindow : Form
    {
        /// <summary>
        /// Drawn in the title strip after the brand name.
        /// </summary>
        const string LauncherVersion = "2.0";
        /// <summary>
        /// Step labels for the verification panel, in order; the indices passed to Phase (for
        /// example 2 in RecheckFiles) select one of these four.
        /// </summary>
        static readonly string[] StepNames = { "Verificar launcher", "Atualizar launcher", "Verificar cliente", "Atualizar e confirmar integridade" };
        /// <summary>
        /// Window message id obtained once per process from SingleInstance under the window key;
        /// WndProc treats it as a request from another launch to bring this window forward.
        /// </summary>
        static readonly int ShowMessage = SingleInstance.ShowMessage("DaldaRia.Window");
        /// <summary>
        /// Starts with an empty delegate, so raising it needs no null check; the constructor adds
        /// the handler that starts the game.
        /// </summary>
        public event Action<string, string> PlayRequested = delegate { };
        public AccountFlow Flow { get { return flow; } }

        readonly HeaderStatus status;
        readonly SiteLink site;
        readonly AccountButton accountButton;
        readonly VipBadge vip;
        readonly AccountMenu menu;
        readonly ConfirmOverlay confirm;
        readonly Sidebar sidebar;
        readonly AccountFlow flow;
        readonly AccountData data;
        readonly PortalView portalView;
        readonly AccountPanel account;
        readonly HomeView home;
        readonly MyAccountView myAccount;
        readonly CharacterView sheet;
        readonly AuthClient authClient;
        /// <summary>
        /// When true, the auth client is disposed with the window; the parameterless constructor
        /// creates its own client and sets this.
        /// </summary>
        readonly bool ownsClient;
        /// <summary>
        /// An offline window skips the startup work in Shown and never animates (see Still).
        /// </summary>
        readonly bool offline;
        readonly ChangelogScreen changelog;
        readonly VerificationPanel verification;
        readonly FooterProgress progress;
        readonly OutlineButton retry;
        readonly PlayButton play;
        readonly PlayChoice choice;
        readonly Splash splash;
        readonly Fade fade;
        readonly WindowButton minimize, close;
        readonly ToolTip hints;
        readonly System.Windows.Forms.Timer splashTimer;
        readonly System.Diagnostics.Stopwatch opened;
        readonly Image avatar;
        readonly CancellationTokenSource cancellation;
        readonly System.Windows.Forms.Timer watch;
        readonly UpdateSteps steps;
        /// <summary>
        /// Current synchronizer; SyncFiles replaces it, and it is disposed on failure and when the
        /// form closes.
        /// </summary>
        Synchronizer installation;
        /// <summary>
        /// Last known installed release; set by a sync or by LookInstalled, and required before a
        /// game can start.
        /// </summary>
        SyncResult installed;
        /// <summary>
        /// News that arrived while the changelog was on screen with entries; held until the user
        /// leaves that area so the list does not change under the reader.
        /// </summary>
        List<ChangelogEntry> pendingEntries;
        bool loadingChangelog;

        bool splashDone;
        bool minimizedForGame;
        bool portal = true;

        bool retryWanted;
        int currentStep;
        /// <summary>
        /// X positions of the two header divider rules painted in OnPaint; -1 for the right rule
        /// means it is not drawn.
        /// </summary>
        int ruleLeft, ruleRight = -1;
        int transitionMs;

        Area area = Area.Inicio;
        /// <summary>
        /// Screen the layout last reflected; Swap reads it as the screen being left, to size the
        /// slide.
        /// </summary>
        AccountScreen seenScreen;
        /// <summary>
        /// Control that had focus when a security question opened, so focus can go back to it after
        /// the dialog closes.
        /// </summary>
        Control asker;

        /// <summary>
        /// Right edge of the footer progress bar when no retry button sits beside it; 28 + 568 from
        /// its bounds.
        /// </summary>
        const int ProgressRight = 596;

        /// <summary>
        /// Production entry: real auth endpoint, default account folder, online, and the window
        /// owns the client.
        /// </summary>
        public LauncherWindow() : this(new AuthClient(LauncherSettings.AuthUrl), new AccountStore(AccountStore.DefaultFolder), false, true) { }

        /// <summary>
        /// All child controls exist before any event is wired or layout applied, since the handlers
        /// and ApplyLayout read them.
        /// </summary>
        public LauncherWindow(AuthClient client, AccountStore store, bool offline, bool ownsClient)
        {
            this.ownsClient = ownsClient;
            this.offline = offline;
            status = new HeaderStatus();
            site = new SiteLink();
            accountButton = new AccountButton();
            vip = new VipBadge();
            menu = new AccountMenu();
            confirm = new ConfirmOverlay();
            sidebar = new Sidebar();
            changelog = new ChangelogScreen();
            verification = new VerificationPanel(StepNames);
            progress = new FooterProgress();
            retry = new OutlineButton("Tentar novamente", Glyph.Refresh);
            play = new PlayButton();
            choice = new PlayChoice();
            splash = new Splash();
            fade = new Fade();
            minimize = new WindowButton(false);
            close = new WindowButton(true);
            hints = new ToolTip();
            splashTimer = new System.Windows.Forms.Timer();
            opened = new System.Diagnostics.Stopwatch();
            avatar = Ui.Resource("avatar.png");
            cancellation = new CancellationTokenSource();
            watch = new System.Windows.Forms.Timer { Interval = 2000 };
            steps = new UpdateSteps(ClientSessions.Root);

            authClient = client;
            // The flow is shared by every view and by the data object, so a change of account or
            // screen reaches them all through flow.Changed.
            flow = new AccountFlow(client, store);
            data = new AccountData(flow, client);
            portalView = new PortalView(flow);
            home = new HomeView(flow);
            account = new AccountPanel(flow, new Dictionary<AccountScreen, ScreenView>
            {
                { AccountScreen.Characters, home },
                { AccountScreen.CreateCharacter, new CreateCharacterView(flow) }
            });
            myAccount = new MyAccountView(flow, data, client);
            sheet = new CharacterView(flow, data);
            // Records the starting screen so the first Swap can compare against it.
            seenScreen = flow.Screen;

            Text = "LanveBex | Launcher";
            ClientSize = new Size(1100, 660);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            DoubleBuffered = true;
            BackColor = Ui.Background;
            ForeColor = Ui.Text;
            Font = Ui.Sans(13f);
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // Header, content and overlay controls take the body color; the footer row takes the
            // footer color painted behind it in OnPaint.
            foreach (var control in new Control[] { status, site, accountButton, vip, menu, minimize, close, portalView, account, changelog, myAccount, sheet, verification, splash, confirm })
                control.BackColor = Ui.Background;
            foreach (var control in new Control[] { sidebar, progress, retry, choice, play })
                control.BackColor = Ui.Footer;

            minimize.Location = new Point(1014, 12);
            minimize.AccessibleName = "Minimizar";
            close.Location = new Point(1052, 12);
            close.AccessibleName = "Fechar";

            site.Top = 12;
            site.AccessibleName = "jogo.example";
            hints.SetToolTip(site, "Abrir o site jogo.example");
            status.Top = 12;
            accountButton.Top = 10;
            vip.Top = 15;
            portalView.Bounds = Shell.PortalBounds;
            sidebar.Bounds = Shell.SidebarBounds;
            // All launcher areas share one content rectangle; only one is made visible at a time
            // by ApplyLayout.
            account.Bounds = changelog.Bounds = myAccount.Bounds = sheet.Bounds = verification.Bounds = Shell.ContentBounds;

            // The progress bar is 568 wide so its right edge lands on ProgressRight; ShowRetry
            // narrows it when the retry button appears.
            progress.Bounds = new Rectangle(28, 584, 568, 60);
            // Right-aligns the retry button to the same edge the progress bar normally uses.
            retry.Location = new Point(ProgressRight - retry.Width, 596);
            choice.Location = new Point(624, 584);
            play.Bounds = new Rectangle(844, 586, 220, 56);
            play.AccessibleName = "Jogar";
            // Overlays are inset one pixel from the 1100 by 660 client area, which keeps the outer
            // border drawn in OnPaint visible around them.
            splash.Bounds = confirm.Bounds = new Rectangle(1, 1, 1098, 658);

            // Both the account panel and the portal steps route screen changes through Swap, so
            // they are animated the same way.
            account.Swap = portalView.Steps.Swap = Swap;
            // Starts hidden and sets the progress bar to full width.
            ShowRetry(false);
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            close.Click += delegate { Close(); };
            site.Click += delegate { OpenSite(); };
            retry.Click += async delegate { await steps.Run(); };
            // The verification area's button retries the news feed and the update steps together.
            verification.Again.Click += async delegate { await Task.WhenAll(LoadChangelog(), steps.Run()); };
            changelog.Retry += delegate { LoadChangelog(); };
            home.OpenArea += ShowArea;
            myAccount.OpenArea += ShowArea;
            home.OpenSheet += name => OpenSheet(name, Area.Inicio);
            myAccount.OpenSheet += name => OpenSheet(name, Area.MinhaConta);
            sheet.Back += CloseSheet;
            myAccount.Ask += AskSecurity;
            // SystemEvents is static and would keep a reference to this form, so the handler is
            // removed when the form closes.
            SystemEvents.SessionSwitch += OnSessionSwitch;
            FormClosed += delegate (object sender, FormClosedEventArgs e) { SystemEvents.SessionSwitch -= OnSessionSwitch; };
            sidebar.Picked += ShowArea;
            accountButton.Click += delegate { ToggleMenu(); };
            menu.AccountPicked += name => flow.SwitchTo(name);
            menu.ActionPicked += OnMenuAction;
            menu.Closed += delegate { accountButton.Open = false; };
            // After the dialog closes, focus returns to the control that asked, if it still exists
            // and can take focus; otherwise to the account button.
            confirm.Closed += delegate
            {
                Control back = asker;
                asker = null;
                if (back != null && !back.IsDisposed && back.CanFocus) back.Focus();
                else if (accountButton.Visible) accountButton.Focus();
            };
            // The header is laid out right to left from measured widths, so a size change in
            // either control re-runs it.
            status.SizeChanged += delegate { LayoutHeader(); };
            accountButton.SizeChanged += delegate { LayoutHeader(); };
            // Switching to another window closes the account menu without handing focus back.
            Deactivate += delegate { menu.Close(false); };
            play.Click += delegate { RaisePlay(); };
            // Activating a character in the account panel starts the game the same way the Play
            // button does.
            account.Activated += delegate { RaisePlay(); };

            flow.Changed += OnFlowChanged;
            data.Changed += OnDataChanged;
            // Handlers of this event run as fire-and-forget async code, so any exception is caught
            // and only its type name is logged rather than escaping to the message loop.
            PlayRequested += async (name, character) =>
            {
                try { await StartGame(name, character); }
                catch (Exception error) { ClientSessions.Log("Falha ao abrir o jogo: " + error.GetType().Name); }
            };

            // The self-update check reports phases through Phase, stops on window close through
            // the shared token, and is told whether a synchronizer already exists.
            steps.SelfUpdate = delegate
            {
                return SelfUpdate.Check(LauncherSettings.ManifestUrl, Phase, cancellation.Token, installation != null);
            };
            steps.Recheck = RecheckFiles;
            steps.Sync = SyncFiles;
            steps.Look = LookInstalled;
            // Lets the step machine see whether the account flow is busy.
            steps.FlowBusy = delegate { return flow.Busy; };
            steps.Outcome += OnStep;

            // Every 2000 ms while running, polls the step machine; a disposed window skips the
            // poll and failures are logged by type name only.
            watch.Tick += async delegate
            {
                try { if (!IsDisposed) await steps.Tick(); }
                catch (Exception error) { ClientSessions.Log("Falha ao vigiar os jogos: " + error.GetType().Name); }
            };
            // The 2500 ms timer set in Shown is the latest the splash waits; EndSplash may also be
            // called earlier by progress events.
            splashTimer.Tick += delegate { EndSplash(); };

            // WinForms draws earlier entries on top, so fade, splash, confirm and menu sit above
            // every other control.
            Controls.AddRange(new Control[] { fade, splash, confirm, menu, status, site, vip, accountButton, minimize, close, sidebar, portalView, account, changelog, myAccount, sheet, verification, progress, retry, choice, play });
            // Tab order is the index in this array, independent of the z-order above.
            Control[] order = { site, accountButton, minimize, close, sidebar, portalView, account, changelog, myAccount, sheet, verification, progress, retry, play, choice, status, vip, menu, confirm, fade, splash };
            for (int index = 0; index < order.Length; index++) order[index].TabIndex = index;

            // Initial layout, with every control unreachable by Tab while the splash covers the
            // window; EndSplash later turns reach back on.
            ApplyLayout();
            Reach(false, false);
            ShowWorking();

            Shown += async delegate
            {
                if (offline) return;
                // the news feed, the update check and the account start run together
                opened.Start();
                splash.Running = true;
                splashTimer.Interval = 2500;
                splashTimer.Start();
                await Task.WhenAll(LoadChangelog(), steps.Run(), flow.Start());
            };
            FormClosing += delegate
            {
                // Cancelling first stops pending network and file work before the synchronizer is
                // disposed.
                cancellation.Cancel();
                if (installation != null) installation.Dispose();
            };
            // The auth client is disposed only when this window created it.
            FormClosed += delegate { hints.Dispose(); splashTimer.Dispose(); watch.Dispose(); if (ownsClient) authClient.Dispose(); };
        }

        protected override void WndProc(ref Message m)
        {
            // a second click answers here: come to the front instead of doing it twice
            if (m.Msg == ShowMessage)
            {
                // Clears the game flag so RestoreFromGames does not later act on an already
                // restored window.
                minimizedForGame = false;
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                Activate();
                // Tells the other launch that this window answered.
                SingleInstance.Acknowledge("DaldaRia.Window");
                return;
            }
            base.WndProc(ref m);
        }

        // drop shadow and minimize box
        protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ClassStyle |= 0x20000; p.Style |= 0x20000; return p; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Packs the border color as an integer with red in the low byte, green in the next and
            // blue in the third, as the native attribute call expects.
            int round = 2, border = Ui.Border.R | Ui.Border.G << 8 | Ui.Border.B << 16;
            Native.DwmSetWindowAttribute(Handle, 33, ref round, 4);
            Native.DwmSetWindowAttribute(Handle, 34, ref border, 4);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only a left press in the title strip, above Shell.Top, starts a window drag.
            if (e.Button == MouseButtons.Left && e.Y < Shell.Top) Native.Drag(this);
        }

        protected override bool ProcessCmdKey(ref Message message, Keys keys)
        {
            // The window is borderless, so focus never reaches the dialog buttons on its own.
            // While the dialog is open it keeps to itself: Tab cycles, Esc declines.
            if (confirm.Open)
            {
                if (keys == Keys.Escape) { confirm.Answer(false); return true; }
                if (keys == Keys.Tab || keys == (Keys.Shift | Keys.Tab)) { confirm.Cycle(); return true; }
            }
            return base.ProcessCmdKey(ref message, keys);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Thin line under the title strip at y = 55.
            using (var line = new SolidBrush(Ui.Line)) g.FillRectangle(line, 0, 55, Width, 1);
            // the portal screens keep only the title strip
            if (!portal)
            {
                // Only the launcher layout paints the footer band from Shell.PlayTop down with a
                // line on its top edge.
                using (var fill = new SolidBrush(Ui.Footer)) g.FillRectangle(fill, 0, Shell.PlayTop, Width, Height - Shell.PlayTop);
                using (var line = new SolidBrush(Ui.Line)) g.FillRectangle(line, 0, Shell.PlayTop, Width, 1);
            }
            // the group divider rule (dois traços cinza)
            using (var rule = new SolidBrush(Ui.Separator))
            {
                g.FillRectangle(rule, ruleLeft, 19, 1, 18);
                // The right rule is skipped when LayoutHeader has hidden it with -1.
                if (ruleRight >= 0) g.FillRectangle(rule, ruleRight, 19, 1, 18);
            }
            if (avatar != null) g.DrawImage(avatar, 20, 14, 28, 28);
            var brand = Ui.Display(16f);
            Ui.Middle(g, "LanveBex", brand, Ui.Text, 60, 28);
            // The version label starts 12 pixels after the measured brand name.
            Ui.Middle(g, "launcher " + LauncherVersion, Ui.Mono(11f), Ui.Muted, 60 + Ui.Measure("LanveBex", brand) + 12, 28);
            using (var stroke = new Pen(Ui.Border)) g.DrawRectangle(stroke, 0, 0, Width - 1, Height - 1);
        }

        /// <summary>
        /// Renders one control to a bitmap without alpha; the caller owns and disposes the result.
        /// </summary>
        Bitmap Snapshot(Control control)
        {
            var image = new Bitmap(control.Width, control.Height, PixelFormat.Format32bppRgb);
            control.DrawToBitmap(image, new Rectangle(Point.Empty, control.Size));
            return image;
        }

        /// <summary>
        /// Callers wrap this in try/catch, so a failed capture leaves them with no frame instead of
        /// an exception.
        /// </summary>
        Bitmap SnapshotWindow(Rectangle area)
        {
            // Draws the whole client area and keeps only the requested part.
            using (var full = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppRgb))
            {
                DrawToBitmap(full, ClientRectangle);
                // The clone is a separate bitmap, so the full capture can be disposed when the
                // using block ends.
                return full.Clone(area, PixelFormat.Format32bppRgb);
            }
        }

        /// <summary>
        /// Captures a frame, applies the change, captures again, then has the fade overlay play
        /// between the two frames over the given area. The change always runs, even when a capture
        /// fails. When appearing is true the fade gets the before frame first; otherwise the two
        /// frames are passed in reverse order. The done callback runs either at the end of the fade
        /// or at once when there are no frames.
        /// </summary>
        void Transition(Rectangle area, Func<Bitmap> first, Action change, Func<Bitmap> second,
            bool appearing, int milliseconds, int shift, int slide, Action done)
        {
            // a frame capture may fail in odd window states; without frames we skip the animation
            Bitmap before = null, after = null;
            try { before = first(); }
            catch (Exception) { }
            change();
            try { after = second(); }
            catch (Exception) { }
            if (before == null || after == null)
            {
                if (before != null) before.Dispose();
                if (after != null) after.Dispose();
                if (done != null) done();
                return;
            }
            fade.Play(area, appearing ? before : after, appearing ? after : before, appearing, milliseconds, shift, slide, done);
        }

        /// <summary>
        /// Animation is skipped when offline, when the system turns animations off, while another
        /// fade plays, while the splash or confirm overlay is up, or when the window is hidden or
        /// minimized; callers then apply their change directly.
        /// </summary>
        bool Animated { get { return !Still && Native.Animations && !fade.Playing && !splash.Visible && !confirm.Open && Visible && WindowState != FormWindowState.Minimized; } }
        bool Still { get { return offline; } }

        /// <summary>
        /// Turns Tab access on or off separately for the header buttons and for the body controls.
        /// </summary>
        void Reach(bool header, bool body)
        {
            foreach (Control control in new Control[] { site, accountButton, minimize, close }) control.TabStop = header;
            foreach (Control control in new Control[] { sidebar, portalView, account, changelog, myAccount, sheet, verification }) Shell.Reach(control, body);
            retry.TabStop = play.TabStop = body;
        }

        /// <summary>
        /// Only the two character screens use the launcher layout; every other screen is part of
        /// the portal.
        /// </summary>
        static bool IsPortal(AccountScreen screen)
        {
            return screen != AccountScreen.Characters && screen != AccountScreen.CreateCharacter;
        }

        void ApplyLayout()
        {
            // Moving between portal and launcher resets the area to Inicio, closes the menu and
            // declines any open question, so nothing from the old layout carries over.
            bool portal = IsPortal(flow.Screen);
            if (portal != this.portal)
            {
                this.portal = portal;
                area = Area.Inicio;
                menu.Close(false);
                confirm.Answer(false);
            }

            bool launcher = !portal;
            var signed = flow.Current;
            // The sheet is dropped when the launcher is not shown, no account is signed in, the
            // signed account differs from the sheet's account (case-insensitive), or the loaded
            // characters no longer include the sheet's character.
            if (sheet.Open && (!launcher || signed == null || !string.Equals(signed.Name, sheet.Account, StringComparison.OrdinalIgnoreCase) || signed.Loaded && !signed.Characters.Any(item => item.Name == sheet.Character)))
                sheet.Clear();
            // The sheet replaces the area it was opened from; for example a sheet opened from
            // MinhaConta hides myAccount but not account.
            bool showSheet = launcher && sheet.Open && area == sheet.From;
            portalView.Visible = portal;
            account.Visible = launcher && area == Area.Inicio && !showSheet;
            changelog.Visible = launcher && area == Area.Novidades;
            myAccount.Visible = launcher && area == Area.MinhaConta && !showSheet;
            sheet.Visible = showSheet;
            verification.Visible = launcher && area == Area.Verificacao;
            sidebar.Visible = launcher;
            sidebar.Active = area;
            progress.Visible = choice.Visible = play.Visible = launcher;
            retry.Visible = launcher && retryWanted;

            var current = flow.Current;
            // An empty name is passed when no account is signed in.
            accountButton.Set(current == null ? "" : current.Name, current != null && current.Offline);
            accountButton.Visible = launcher && current != null;
            data.Follow(current == null ? "" : current.Name);
            // Must run after accountButton.Visible is set, because vip visibility depends on it,
            // and LayoutHeader then depends on both.
            ShowVip();
            LayoutHeader();
            ShowChoice();
            myAccount.Sync();
            if (sheet.Open) sheet.Sync();
            Invalidate();
        }

        /// <summary>
        /// A character counts as chosen only when the current account has loaded its characters,
        /// has a non-empty selection and that exact name (case-sensitive) is in the list; the
        /// portal always shows no choice.
        /// </summary>
        void ShowChoice()
        {
            var current = portal ? null : flow.Current;
            CharacterInfo chosen = null;
            if (current != null && current.Loaded && current.Selected.Length > 0)
                chosen = current.Characters.FirstOrDefault(item => item.Name == current.Selected);
            play.Chosen = chosen != null;
            choice.Set(chosen);
        }

        void ShowVip()
        {
            string value = data.VipText;
            // Avoids re-setting an unchanged caption.
            if (vip.Caption != value) vip.Caption = value;
            vip.Visible = accountButton.Visible && value.Length > 0;
        }

        /// <summary>
        /// Lays the header out right to left from x = 1002: account button, then the VIP badge with
        /// an 8 pixel gap, then a rule 14 pixels to the left, then status, the left rule and the
        /// site link, each separated by 14. For example, a 150 wide button sits at 852, a 60 wide
        /// badge at 784, the right rule at 770, and a 120 wide status at 636 with the left rule at
        /// 622. Without the account button the right rule is hidden and status ends at 994.
        /// </summary>
        void LayoutHeader()
        {
            int right = 1002;
            if (accountButton.Visible)
            {
                accountButton.Left = right - accountButton.Width;
                right = accountButton.Left;
                if (vip.Visible)
                {
                    vip.Left = right - 8 - vip.Width;
                    right = vip.Left;
                }
                ruleRight = right - 14;
                right = ruleRight - 14;
            }
            else
            {
                ruleRight = -1;
                right = 994;
            }

            status.Left = right - status.Width;
            ruleLeft = status.Left - 14;
            site.Left = ruleLeft - 14 - site.Width;
            // Only the title strip is repainted, since that is where the rules are drawn.
            Invalidate(new Rectangle(0, 0, Width, Shell.Top));
        }

        void OnFlowChanged()
        {
            if (IsDisposed) return;
            // Flow events may come from other threads; this re-posts the call to the UI thread and
            // returns.
            if (IsHandleCreated && InvokeRequired) { BeginInvoke(new Action(OnFlowChanged)); return; }
            ApplyLayout();
            // Updated after layout so the next Swap compares against the screen now shown.
            seenScreen = flow.Screen;
            // An open menu is refreshed with the new account list, current name and busy state.
            if (menu.IsOpen && flow.Current != null) menu.Set(flow.Accounts, flow.Current.Name, flow.Busy);
        }

        void OnDataChanged()
        {
            if (IsDisposed) return;
            // Same UI-thread re-posting as OnFlowChanged.
            if (IsHandleCreated && InvokeRequired) { BeginInvoke(new Action(OnDataChanged)); return; }
            ShowVip();
            LayoutHeader();
            myAccount.Sync();
            if (sheet.Open) sheet.Sync();
        }

        // A screen change moves between the portal and the launcher, whose frames differ, so
        // it fades like every other move instead of jumping.
        void Swap(Action change)
        {
            bool portalBefore = portal;
            bool portalAfter = IsPortal(flow.Screen);
            AccountScreen before = seenScreen;
            seenScreen = flow.Screen;
            // Crossing between portal and launcher animates the whole portal area, a move inside
            // the portal only its step area, and a move inside the launcher the content area.
            Rectangle area = portalBefore != portalAfter
                ? Shell.PortalBounds : portalBefore ? PortalView.StepArea : Shell.ContentBounds;
            int direction = portalBefore && portalAfter
                ? Math.Sign(PortalView.Depth(flow.Screen) - PortalView.Depth(before)) * 24 : 0;
            Action apply = delegate { ApplyLayout(); change(); };
            transitionMs = 0;
            if (!Animated) { apply(); return; }
            transitionMs = 180;
            Transition(area, () => SnapshotWindow(area), apply, () => SnapshotWindow(area),
                true, transitionMs, direction == 0 ? 8 : 0, direction, null);
        }

        public void ShowArea(Area target)
        {
            menu.Close(false);
            // Ignored in the portal, and when the target is already shown with no sheet over it.
            if (portal || target == area && !sheet.Open) return;
            Action change = delegate
            {
                // Runs while area still holds the old value, so news held back while the changelog
                // was open is shown once the user leaves it.
                if (area == Area.Novidades && pendingEntries != null)
                {
                    changelog.ShowEntries(pendingEntries);
                    pendingEntries = null;
                }
                if (sheet.Open) sheet.Clear();
                area = target;
                // Entering the news area rewinds the changelog view.
                if (target == Area.Novidades) changelog.Rewind();
                ApplyLayout();
            };
            if (!Animated) { change(); return; }
            Transition(Shell.ContentBounds, () => SnapshotWindow(Shell.ContentBounds), change, () => SnapshotWindow(Shell.ContentBounds), true, 180, 8, 0, null);
        }

        void OpenSheet(string name, Area from)
        {
            menu.Close(false);
            // Needs the launcher layout, a signed-in account and a character name.
            if (portal || flow.Current == null || string.IsNullOrEmpty(name)) return;
            Action change = delegate
            {
                // The sheet is shown in the area it came from, so ApplyLayout hides that area's
                // view behind it.
                area = from;
                sheet.Show(name, from);
                ApplyLayout();
                sheet.FocusFirst();
            };
            if (!Animated) { change(); return; }
            Transition(Shell.ContentBounds, () => SnapshotWindow(Shell.ContentBounds), change, () => SnapshotWindow(Shell.ContentBounds), true, 180, 8, 0, null);
        }

        void CloseSheet()
        {
            if (!sheet.Open) return;
            // Name and origin are read before Clear so focus can return to that character in the
            // view the sheet came from.
            string name = sheet.Character;
            Area from = sheet.From;
            Action change = delegate
            {
                sheet.Clear();
                ApplyLayout();
                if (from == Area.MinhaConta) myAccount.ReturnTo(name);
                else home.FocusCard(name);
            };
            if (!Animated) { change(); return; }
            Transition(Shell.ContentBounds, () => SnapshotWindow(Shell.ContentBounds), change, () => SnapshotWindow(Shell.ContentBounds), true, 180, 8, 0, null);
        }

        void ToggleMenu()
        {
            // The menu belongs to the launcher and its account; the portal has nothing to toggle.
            if (menu.IsOpen) { menu.Close(true); return; }
            if (portal || flow.Current == null) return;
            Bitmap before = null;
            // A still of the window is passed to the menu; a failed capture passes null.
            try { before = SnapshotWindow(ClientRectangle); }
            catch (Exception) { }
            accountButton.Open = true;
            menu.Open(accountButton, flow.Accounts, flow.Current.Name, flow.Busy, before);
        }

        void OnMenuAction(MenuAction action)
        {
            switch (action)
            {
                case MenuAction.AddAccount:
                    flow.AddAccount();
                    break;
                case MenuAction.MyAccount:
                    ShowArea(Area.MinhaConta);
                    break;
                case MenuAction.Leave:
                    flow.Logout();
                    break;
                case MenuAction.Forget:
                    AskForget();
                    break;
            }
        }

        void AskForget()
        {
            var signed = flow.Current;
            // Nothing is asked while the flow is busy or nobody is signed in.
            if (signed == null || flow.Busy) return;
            string name = signed.Name;
            // a still of the window sits under the overlay
            Bitmap before = null;
            try { before = SnapshotWindow(confirm.Bounds); }
            catch (Exception) { }
            confirm.Ask(before, "Esquecer a conta " + name + " neste computador?", ForgetText, "Esquecer conta",
                delegate
                {
                    // act on the account that opened the dialog, not on whatever is current by then
                    var current = flow.Current;
                    // The account name from when the dialog opened is compared case-insensitively,
                    // so switching accounts meanwhile makes the answer do nothing.
                    if (current != null && string.Equals(current.Name, name, StringComparison.OrdinalIgnoreCase)) flow.Forget();
                });
        }
        const string ForgetText = "O nome e a aprovação deste computador serão apagados. No próximo login o código do e-mail será pedido de novo.";

        // The password and the code must not survive a minimised window.
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The null check covers a resize raised before the constructor has assigned the views.
            if (WindowState == FormWindowState.Minimized && myAccount != null) ForgetTyped();
        }

        /// <summary>
        /// Clears typed secrets in the portal steps, the account panel and the account page.
        /// </summary>
        void ForgetTyped()
        {
            portalView.Steps.ForgetSecrets();
            account.ForgetSecrets();
            myAccount.ForgetTyped();
        }

        // Locking the computer hides the secret fields, so they must not keep their value
        void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Only a lock clears fields; other session changes are ignored.
            if (e.Reason == SessionSwitchReason.SessionLock) Locked();
        }

        void Locked()
        {
            if (IsDisposed || !IsHandleCreated) return;
            // The session event is handled off the UI thread, so the clearing is posted; if the
            // handle goes away between the check and the post, the exception is swallowed.
            try { BeginInvoke(new Action(delegate { if (!IsDisposed) ForgetTyped(); })); }
            catch (InvalidOperationException) { }
        }

        void AskSecurity(Question question)
        {
            // Only one question at a time, and only in the launcher with a signed-in account.
            if (question == null || confirm.Open || portal || flow.Current == null) return;
            Bitmap before = null;
            try { before = SnapshotWindow(confirm.Bounds); }
            catch (Exception) { }
            // Remembered for the confirm Closed handler, which restores focus here.
            asker = ActiveControl;
            confirm.Ask(before, question.Icon, question.Title, question.Detail, question.Caption, question.Accepted);
        }

        /// <summary>
        /// Picks the first focus target after the splash: portal steps, then an open sheet, then
        /// the account panel on Inicio when it accepts focus, else the active sidebar entry.
        /// </summary>
        void FocusBody()
        {
            if (portal) portalView.Steps.FocusFirst();
            else if (sheet.Visible) sheet.FocusFirst();
            else if (area == Area.Inicio && account.TakesFocus) account.FocusFirst();
            else sidebar.FocusActive();
        }

        void RaisePlay()
        {
            var current = flow.Current;
            // Play needs the launcher layout, an enabled button, and an account whose characters
            // have loaded.
            if (portal || !play.Enabled || current == null || !current.Loaded) return;
            string chosen = current.Selected;
            // The selected name must still exist in the list (exact match) before the event is
            // raised.
            if (chosen.Length > 0 && current.Characters.Any(item => item.Name == chosen))
                PlayRequested(current.Name, chosen);
        }

        // The splash stays until the launcher has been open for 900 ms, and then gets out of the way.
        void EndSplash()
        {
            if (splashDone) return;
            // With the window open for 300 ms, remaining is 600, so the timer is re-armed for 600
            // ms and the splash stays; from 900 ms on it fades out. splashDone makes every later
            // call a no-op.
            int remaining = 900 - (int)opened.ElapsedMilliseconds;
            splashTimer.Stop();
            if (remaining > 0) { splashTimer.Interval = remaining; splashTimer.Start(); return; }
            splashDone = true;
            Transition(splash.Bounds, () => Snapshot(splash), delegate
            {
                splash.Running = false;
                splash.Visible = false;
                // Tab access to the header and body is turned on only once the splash is gone.
                Reach(true, true);
            }, () => SnapshotWindow(splash.Bounds),
                false, 450, 0, 0, delegate { FocusBody(); });
        }

        void ShowWorking()
        {
            status.Set("Verificando arquivos", Ui.Accent, true);
            home.SetVerification("Verificando arquivos", "", Ui.Accent, true);
            progress.Set("Preparando atualização", "", 0, Ui.Accent, true);
            play.Mode = PlayMode.Waiting;
            verification.Busy = true;
        }

        /// <summary>
        /// Progress width is the gap to the retry button minus 24 when it shows, or up to
        /// ProgressRight otherwise; the wish is stored so ApplyLayout can show the button again
        /// after leaving the portal.
        /// </summary>
        void ShowRetry(bool visible)
        {
            retryWanted = visible;
            retry.Visible = visible && !portal;
            progress.Width = (visible ? retry.Left - 24 : ProgressRight) - progress.Left;
        }

        // Pulls the completed and total counts, and the written and total bytes out of the
        // synchronizer's message, which already carries both as "N/M" and "N de X MB".
        void ShowProgress(string message, int percent)
        {
            // Clamped to 0 to 100 before both displays; the verification panel gets a 0 to 1
            // fraction.
            percent = Math.Max(0, Math.Min(100, percent));
            progress.SetDetail(message, percent);
            var files = System.Text.RegularExpressions.Regex.Match(message, @"\((\d+)/(\d+)\)$");
            var bytes = System.Text.RegularExpressions.Regex.Match(message, @"([\d.,]+) de ([\d.,]+ MB)$");
            System.Globalization.CultureInfo pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            // A message ending in "(1234/5000)" becomes "1.234 / 5.000" in pt-BR grouping; one
            // ending in "12,5 de 300 MB" becomes "12,5 / 300 MB"; with neither match the panel
            // gets null.
            verification.SetProgress(files.Success ? int.Parse(files.Groups[1].Value).ToString("N0", pt) + " / " + int.Parse(files.Groups[2].Value).ToString("N0", pt)
                : bytes.Success ? bytes.Groups[1].Value + " / " + bytes.Groups[2].Value : null, percent / 100f);
        }

        void ShowReady(SyncResult result)
        {
            verification.Complete();
            verification.Busy = false;
            // The update time is passed only when a synchronizer exists.
            verification.SetVersion(ShortVersion(result.release_id), installation == null ? null : installation.Updated);
            status.Set("Pronto para jogar", Ui.Green, false);
            home.SetVerification("Pronto para jogar", "versão " + ShortVersion(result.release_id), Ui.Green, false);
            progress.Set("Integridade confirmada", "Tudo pronto. Escolha um personagem e clique em Jogar para abrir o LanveBex.", 100, Ui.Green, false);
            play.Mode = PlayMode.Ready;
            // A finished check also lets the splash end, subject to its minimum time.
            EndSplash();
        }

        void ShowError(string headline, string detail)
        {
            status.Set("Atualização pendente", Ui.Red, false);
            home.SetVerification(headline, "", Ui.Red, false);
            // Keeps the last percent so the bar does not jump back on an error.
            progress.Set(headline, detail, progress.Percent, Ui.Red, false);
            play.Mode = PlayMode.Unavailable;
            verification.Busy = false;
            ShowRetry(true);
            EndSplash();
            verification.SetProblem(headline, detail);
        }

        /// <summary>
        /// An empty or null id shows as unknown; ids longer than 12 characters are cut to their
        /// first 7 (a 40 character id shows 7), and ids of 12 or fewer are kept whole.
        /// </summary>
        static string ShortVersion(string id)
        {
            if (string.IsNullOrEmpty(id)) return "desconhecida";
            return id.Length > 12 ? id.Substring(0, 7) : id;
        }

        void Phase(int index, string message)
        {
            currentStep = index;
            verification.SetPhase(index);
            progress.SetHeadline(message, FooterText.PhaseDetail(message));
            // Reaching any phase after the first lets the splash end.
            if (index >= 1) EndSplash();
        }

        async Task SyncFiles()
        {
            // Each sync starts from a fresh synchronizer; the previous one is disposed first.
            if (installation != null) { installation.Dispose(); installation = null; }
            string channel = LauncherSettings.ManifestUrl;
            installation = new Synchronizer(ClientSessions.Root, channel, false);
            // Phase touches controls and is raised from pool threads after awaits, so it is
            // posted to the UI thread, and dropped once the pass is over, as the reports below.
            installation.Phase = (index, name) =>
            {
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(new Action(delegate { if (steps.UpdateRunning) Phase(index, name); }));
            };
            installation.Progress = (message, percent) =>
            {
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(new Action(delegate { if (steps.UpdateRunning) ShowProgress(message, percent); }));
            };
            // The result becomes the installed release that ShowReady and StartGame use.
            installed = await installation.Sync(cancellation.Token);
        }

        async Task<bool> RecheckFiles()
        {
            // Without a synchronizer from an earlier sync there is nothing to recheck, so the
            // answer is false.
            if (installation == null) return false;
            Phase(2, "Verificando cliente");
            // Index 2 matches the client check label in StepNames.
            installation.KeepClientLog();
            return await installation.IsCurrent(cancellation.Token);
        }

        // Reads what the launcher left behind, so the badges do not wait for a check that cannot
        // run while a game holds the files open.
        async Task<PeekResult> LookInstalled()
        {
            PeekResult peek = await ClientSessions.Look(LauncherSettings.ManifestUrl, false, cancellation.Token);
            // A current install replaces the stored result only when its release differs or
            // nothing is stored yet; the asset id is taken from the same look-up.
            if (peek.Current && (installed == null || installed.release_id != peek.ReleaseId))
                installed = new SyncResult { release_id = peek.ReleaseId, asset_id = peek.AssetId };
            return peek;
        }

        void RestoreFromGames()
        {
            // Acts only when the window was minimized by StartGame, so a window the user minimized
            // stays down.
            if (!minimizedForGame) return;
            minimizedForGame = false;
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Maps each step outcome to the window state; outcomes arrive after the window may be
        /// disposed, in which case they are ignored.
        /// </summary>
        void OnStep(StepOutcome outcome, Exception error)
        {
            if (IsDisposed) return;
            switch (outcome)
            {
                case StepOutcome.Working:
                    // A new pass brings back a window that was minimized for a running game.
                    RestoreFromGames();
                    ShowRetry(false);
                    ShowWorking();
                    break;
                // this copy was replaced by a newer one, so it closes
                case StepOutcome.Replaced:
                    Close();
                    break;
                case StepOutcome.Looking:
                    ShowRetry(false);
                    ShowWorking();
                    // The watch timer keeps polling while the launcher is looking at installed
                    // files.
                    watch.Start();
                    break;
                case StepOutcome.Synced:
                    watch.Stop();
                    ShowReady(installed);
                    // The news is refreshed without waiting, after a completed sync.
                    _ = LoadChangelog();
                    // sprites that came with this release are served now
                    SpriteCache.Shared.Reload();
                    // Reloads shared sprites and clears the stage after a release is in place.
                    Stage.Forget();
                    break;
                case StepOutcome.GameOpen:
                    watch.Start();
                    ShowGameOpen();
                    break;
                case StepOutcome.Pending:
                    watch.Start();
                    ShowWaiting();
                    break;
                case StepOutcome.LookFailed:
                    // Quitting cancels the wait inside the read, and that surfaces here as an error.
                    // Reporting it would flash 'Não foi possível' while the window is already going away.
                    if (cancellation.IsCancellationRequested) break;
                    // a game may have just closed; one recheck still has to run later
                    if (steps.ResumeNeeded) watch.Start();
                    // Marks the step that was running when the error came, using the last index
                    // Phase recorded.
                    verification.Fail(currentStep);
                    ShowError("Não foi possível verificar a versão instalada", error.Message);
                    break;
                case StepOutcome.Failed:
                    watch.Stop();
                    // A cancelled pass, from closing or cancellation, closes the window instead of
                    // showing an error.
                    if (cancellation.IsCancellationRequested || error is OperationCanceledException) { Close(); break; }
                    verification.Fail(currentStep);
                    ShowError("Não foi possível atualizar", error.Message);
                    if (installation != null) { installation.Dispose(); installation = null; }
                    // After a failed sync, the stage is cleared only when the sprite cache reports
                    // it reloaded.
                    if (SpriteCache.Shared.ReloadIfReleased()) Stage.Forget();
                    break;
            }
        }

        async Task LoadChangelog()
        {
            // The in-flight guard keeps a repeated open from overlapping an already-running load.
            if (loadingChangelog) return;
            loadingChangelog = true;
            // The loading state is shown only when no news has arrived yet, so a refresh keeps the
            // current list on screen.
            if (!home.HasNews)
            {
                home.NewsLoading();
                changelog.ShowLoading();
            }
            try
            {
                List<ChangelogEntry> entries = await FetchChangelog();
                home.ShowNews(entries);
                // If the changelog is open and already filled, the new list waits in
                // pendingEntries; otherwise it is shown at once.
                if (changelog.Visible && changelog.HasEntries) pendingEntries = entries;
                else
                {
                    pendingEntries = null;
                    changelog.ShowEntries(entries);
                }
            }
            catch (Exception)
            {
                // Failures are shown only when no news is already displayed and the window is not
                // closing.
                if (!cancellation.IsCancellationRequested && !home.HasNews)
                {
                    home.NewsFailed();
                    changelog.ShowFailed();
                }
            }
            finally { loadingChangelog = false; }
        }

        Task<List<ChangelogEntry>> FetchChangelog()
        {
            // The feed address is derived from the manifest address, and the load stops when the
            // window closes.
            return ChangelogFeed.Load(ChangelogFeed.Address(LauncherSettings.ManifestUrl, false), cancellation.Token);
        }

        void OpenSite()
        {
            Program.OpenPage("https://jogo.example");
        }

        async Task StartGame(string name, string character)
        {
            // Needs an installed release and a quiet flow, and the step machine must grant the
            // launch; otherwise the request is dropped.
            if (installed == null || flow.Busy || !steps.BeginLaunch()) return;
            try
            {
                play.Mode = PlayMode.Launching;
                status.Set("Abrindo o jogo", Ui.Green, true);
                // The flow receives the asset id and a check it can call to ask whether starting
                // is still allowed.
                await flow.Play(name, character, installed.asset_id, () => steps.CanStart);
            }
            finally { steps.EndLaunch(); }
            // A mode other than Idle (0) means the update steps now own the footer, so it is
            // left alone.
            if (IsDisposed || steps.Mode != 0) return;
            // An update waiting for games to close keeps the waiting text; otherwise the ready
            // state returns.
            if (ClientSessions.UpdatePending) ShowWaiting();
            else ShowReady(installed);
            // A zero process id means no game was started, so the window stays as it is.
            if (flow.StartedProcess == 0) return;
            progress.Set("Jogo aberto", "Você pode abrir outra conta enquanto joga. O launcher volta quando os jogos fecharem.", 100, Ui.Green, false);
            minimizedForGame = true;
            // Minimized with a flag so RestoreFromGames can bring it back, and the watch timer
            // restarts polling.
            WindowState = FormWindowState.Minimized;
            watch.Start();
        }

        void ShowGameOpen()
        {
            // Without a known release there is nothing to show as installed.
            if (installed == null) return;
            verification.Busy = false;
            verification.SetVersion(ShortVersion(installed.release_id), null);
            status.Set("Pronto para jogar", Ui.Green, false);
            home.SetVerification("Pronto para jogar", "versão " + ShortVersion(installed.release_id), Ui.Green, false);
            // The headline depends on whether games are still running under the client root.
            progress.Set(ClientSessions.GamesOpen(ClientSessions.Root) ? "Jogo aberto" : "Versão instalada confirmada", "Você pode abrir outra conta. As atualizações esperam os jogos fecharem.", 100, Ui.Green, false);
            play.Mode = PlayMode.Ready;
            EndSplash();
        }

        void ShowWaiting()
        {
            status.Set("Atualização pendente", Ui.Accent, false);
            home.SetVerification("A atualização espera os jogos fecharem", "", Ui.Accent, false);
            progress.Set("A atualização espera os jogos fecharem", "Há uma atualização pendente. Feche os jogos abertos para atualizar.", progress.Percent, Ui.Accent, false);
            verification.Busy = false;
            ShowRetry(false);
            // Play stays available during a pending update only when an installed release is
            // known.
            play.Mode = installed != null ? PlayMode.Ready : PlayMode.Unavailable;
            EndSplash();
        }
    }
}
