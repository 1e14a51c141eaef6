/*
 * Holds the program entry point, a reader for the machine's registry GUID, the three-tab "Minha
 * conta" view with its tab buttons, and a plain card record. Main either hands a four-argument
 * command to SelfUpdate.Replace or, with no arguments, makes sure only one window runs before
 * starting LauncherWindow. MyAccountView owns the overview, characters and security pages. ShowTab
 * and Sync keep page visibility, the tab buttons' Active flags and the Reload button's state
 * consistent with the current tab and the loading state in AccountData. TabButton reports arrow,
 * Home and End presses through Moved, and the view turns them into tab changes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DaldaRia
{
    static class Program
    {
        public const string SiteUrl = "https://portal.example";

        /// <summary>
        /// UseShellExecute hands the URL to the shell's default handler. Only Win32Exception is
        /// caught; it shows the URL in a message so the user can open it by hand, and any other
        /// exception propagates.
        /// </summary>
        public static void OpenPage(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show("Não foi possível abrir o navegador. Acesse " + url, "LanveBex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Any argument puts the process in command mode and no window opens. Only exactly four
            // arguments starting with "--replace-launcher" reach SelfUpdate.Replace, whose result
            // becomes the exit code. For example, a single unknown argument returns 2.
            if (args.Length > 0)
            {
                if (args.Length == 4 && args[0] == "--replace-launcher")
                {
                    return SelfUpdate.Replace(args);
                }

                return 2;
            }

            // Disposing the SingleInstance happens only after Application.Run returns, so the
            // claim is held for the whole life of the window.
            using (SingleInstance single = new SingleInstance("DaldaRia.Window"))
            {
                if (!single.Claim())
                {
                    // If another instance holds the claim, it is signalled with 2000 passed as the
                    // wait. A successful signal exits with 0; otherwise the user is told to close
                    // the stuck process and the exit code is 3.
                    if (single.SignalOwnerAndWait(2000))
                    {
                        return 0;
                    }

                    MessageBox.Show("O LanveBex já parece estar aberto, mas a janela não respondeu. Feche o LanveBex pelo Gerenciador de Tarefas e abra de novo.", "LanveBex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return 3;
                }

                // These calls must come before the first window is constructed;
                // SetCompatibleTextRenderingDefault throws once a window exists.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LauncherWindow());
                return 0;
            }
        }
    }

    static class MachineId
    {
        public const string Unknown = "Não foi possível identificar este computador.";

        public static string Read()
        {
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the real key
                // rather than the redirected one.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key == null)
                    {
                        // Each failure path (missing key, non-string value, wrong shape, any
                        // exception) yields null; the Unknown message is left for callers to show.
                        return null;
                    }

                    string found = key.GetValue("MachineGuid") as string;
                    return IsGuidShaped(found) ? found : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts exactly 36 characters with hyphens at indexes 8, 13, 18 and 23 and hex digits of
        /// either case elsewhere. "0123abcd-0000-0000-0000-00000000ABCD" passes; the same value in
        /// braces is 38 long and fails.
        /// </summary>
        public static bool IsGuidShaped(string value)
        {
            if (value == null || value.Length != 36)
            {
                return false;
            }

            for (int i = 0; i < 36; i++)
            {
                char c = value[i];
                if (i == 8 || i == 13 || i == 18 || i == 23)
                {
                    if (c != '-')
                    {
                        return false;
                    }
                }
                else if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))
                {
                }
                else
                {
                    return false;
                }
            }

            return true;
        }
    }

    sealed class MyAccountView : Surface
    {
        /// <summary>
        /// These constants index both TabNames and the tabs array, so the three orders must stay in
        /// step.
        /// </summary>
        public const int Overview = 0;
        public const int Characters = 1;
        public const int Security = 2;

        const string Title = "Minha conta";

        public static readonly string[] TabNames = { "Visão geral", "Personagens", "Segurança" };
        public readonly TextButton Reload = new TextButton("Atualizar");
        readonly TabButton[] tabs = new[]
        {
            new TabButton(Icon.Grid, TabNames[Overview]),
            new TabButton(Icon.People, TabNames[Characters]),
            new TabButton(Icon.Lock, TabNames[Security])
        };

        readonly OverviewTab overview;
        readonly CharactersTab characters;
        readonly SecurityFlow securityFlow;
        readonly SecurityTab security;
        readonly AccountData data;
        int tab;

        public MyAccountView(AccountFlow flow, AccountData data, AuthClient client)
        {
            this.data = data;
            overview = new OverviewTab(flow, data);
            characters = new CharactersTab(flow);
            securityFlow = new SecurityFlow(flow, client);
            security = new SecurityTab(flow, data, securityFlow);

            foreach (TabButton button in tabs)
            {
                // Each iteration captures its own button, so every click handler resolves its own
                // index.
                button.Click += delegate { ShowTab(Array.IndexOf(tabs, button)); };
                button.Moved += Step;
                Controls.Add(button);
            }

            Controls.Add(Reload);

            // All pages start hidden; the closing ShowTab(Overview) makes exactly one of them
            // visible.
            foreach (Control page in new Control[] { overview, characters, security })
            {
                page.Visible = false;
                Controls.Add(page);
            }

            // A request for the security tab first selects the recovery section, so the page opens
            // there. Focus then moves to the tab button to match the new tab.
            overview.OpenTab += delegate(int opened)
            {
                if (opened == Security)
                {
                    security.ShowSection(AccountTools.Recovery);
                }

                ShowTab(opened);
                tabs[opened].Select();
            };

            characters.OpenArea += delegate(Area area) { OpenArea(area); };
            characters.OpenSheet += delegate(string name) { OpenSheet(name); };
            security.Ask += delegate(Question question) { Ask(question); };
            securityFlow.Changed += delegate { OnSecurityChanged(); };
            Reload.Click += delegate { ReadAgain(); };

            // Keyboard order is the three tab buttons (0–2), then Reload (3), then the pages
            // (4–6).
            int order = 0;
            foreach (Control item in tabs.Cast<Control>().Concat(new Control[] { Reload, overview, characters, security }))
            {
                item.TabIndex = order++;
            }

            ShowTab(Overview);
        }

        /// <summary>
        /// Events start with an empty handler, so raising them never needs a null check.
        /// </summary>
        public event Action<Area> OpenArea = delegate { };
        public event Action<string> OpenSheet = delegate { };
        public event Action<Question> Ask = delegate { };

        void OnSecurityChanged()
        {
            if (IsDisposed)
            {
                return;
            }

            // Changed may fire off the UI thread; once a handle exists the call is re-posted to
            // the UI thread. A disposed view is skipped so a late notification does nothing.
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new Action(OnSecurityChanged));
                return;
            }

            Sync();
        }

        public int Tab { get { return tab; } }

        public void ReturnTo(string name)
        {
            ShowTab(Characters);
            characters.FocusCharacter(name);
        }

        public void ShowTab(int index)
        {
            if (index < Overview || index > Security)
            {
                return;
            }

            // changed is also true when the index is unchanged but its page is hidden. That is the
            // case on the constructor's first call: tab is already 0 and the overview starts
            // hidden.
            bool changed = index != tab || (index == Characters ? !characters.Visible : index == Security ? !security.Visible : !overview.Visible);
            tab = index;
            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i].Active = i == tab;
            }

            overview.Visible = tab == Overview;
            characters.Visible = tab == Characters;
            security.Visible = tab == Security;

            // Opened runs here only while the view is visible; otherwise OnVisibleChanged runs it
            // when the view appears.
            if (changed && Visible) Opened();

            Sync();
        }

        void Opened()
        {
            // The overview is reloaded on entry only after a failed load, not on every visit. The
            // returned value is discarded through GC.KeepAlive.
            if (tab == Overview && data.OverviewState == LoadState.Failed)
            {
                GC.KeepAlive(data.LoadOverview());
            }

            if (tab == Security)
            {
                security.Opened();
            }
        }

        void ReadAgain()
        {
            // Reloading is refused while the security flow is acting, matching the disabled Reload
            // button in Sync.
            if (securityFlow.Acting)
            {
                return;
            }

            // The overview reloads whatever tab is shown; only the current tab's page reloads too.
            GC.KeepAlive(data.LoadOverview());
            if (tab == Characters)
            {
                characters.ReadAgain();
            }

            if (tab == Security)
            {
                security.ReadAgain();
            }
        }

        void Step(TabButton from, Keys key)
        {
            int now = Array.IndexOf(tabs, from);
            int next = now;
            switch (key)
            {
                case Keys.Left: next = now - 1; break;
                case Keys.Right: next = now + 1; break;
                case Keys.Home: next = Overview; break;
                case Keys.End: next = tabs.Length - 1; break;
            }

            // There is no wrap-around: Left on the first tab gives -1 and is ignored. Home on the
            // first tab gives the same index and also does nothing.
            if (next < 0 || next >= tabs.Length || next == now)
            {
                return;
            }

            ShowTab(next);
            tabs[next].Select();
        }

        public void Sync()
        {
            bool showing = Visible;
            Reload.Enabled = data.OverviewState != LoadState.Loading && !securityFlow.Acting;
            // The spinner shows only when this view is visible, the overview is loading and an
            // earlier overview exists, that is, on a refresh and not on the first load.
            Reload.Spinning = showing && data.OverviewState == LoadState.Loading && data.Overview != null;
            overview.Sync();
            characters.Sync();
            // The security page is told whether it is actually on screen, not just whether it is
            // the current tab.
            security.Sync(showing && tab == Security);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Hiding the view clears anything typed in the security page.
            if (Visible) Opened(); else ForgetTyped();
            Sync();
        }

        public void ForgetTyped()
        {
            security.ForgetTyped();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            // Children take the view's background so their painting matches the header.
            foreach (Control control in Controls)
            {
                control.BackColor = BackColor;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The header band is 64 pixels tall. Reload sits 24 pixels from the right edge,
            // centred in the band; with Width 800 and a Reload 100 wide, its x is 676.
            Reload.Location = new Point(Width - 24 - Reload.Width, (64 - Reload.Height) / 2);
            // Tabs start after a 60-pixel lead-in, the title's width in the 22-point display font,
            // and a 28-pixel gap. Each following tab is placed 4 pixels after the previous one.
            int x = 60 + Ui.Measure(Title, Ui.Display(22f)) + 28;
            foreach (TabButton item in tabs)
            {
                item.Location = new Point(x, TabButton.Offset);
                x += item.Width + 4;
            }

            foreach (Control part in new Control[] { overview, characters, security })
            {
                // Every page gets the same area below the header, whether or not it is visible.
                part.Bounds = new Rectangle(0, 64, Width, Height - 64);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Shell.PaintHeader(g, Icon.Account, Title, "", Width);
        }
    }

    sealed class TabButton : Clickable
    {
        public const int Offset = 8;

        readonly Icon icon;
        string caption;
        bool active;

        public TabButton(Icon icon, string caption)
        {
            this.icon = icon;
            this.caption = caption;
            AccessibleName = caption;
            AccessibleRole = AccessibleRole.PageTab;
            // Width is 40 for the icon area, plus the caption width, plus 16 of right padding. The
            // height is fixed at 56.
            Size = new Size(40 + Ui.Measure(caption, Face) + 16, 56);
        }

        public string Caption
        {
            get { return caption; }
            set
            {
                // Null becomes an empty caption; setting the same caption skips the resize and
                // repaint.
                value = value ?? "";
                if (value == caption) return;
                caption = value;
                AccessibleName = value;
                Size = new Size(40 + Ui.Measure(caption, Face) + 16, 56);
                Invalidate();
            }
        }

        static Font Face { get { return Ui.Semibold(14f); } }

        public event Action<TabButton, Keys> Moved = delegate { };

        public bool Active
        {
            get { return active; }
            set
            {
                if (active == value) return;
                active = value;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Clicking with the left button gives the tab focus, so arrow keys work right after a
            // click.
            if (e.Button == MouseButtons.Left && CanSelect)
            {
                Select();
            }
        }

        protected override bool IsInputKey(Keys key)
        {
            // Reporting these keys as input keys delivers them to OnKeyDown instead of letting the
            // form use them for focus navigation.
            switch (key)
            {
                case Keys.Left:
                case Keys.Right:
                case Keys.Home:
                case Keys.End:
                    return true;
            }

            return base.IsInputKey(key);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Only unmodified presses move tabs; Shift+Left, for example, falls through to the
            // base handling.
            if (e.Modifiers == Keys.None && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Home || e.KeyCode == Keys.End))
            {
                Moved(this, e.KeyCode);
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int line = 24;
            // The highlight box is 36 tall and centred on y 24, spanning 6 to 42.
            RectangleF box = new RectangleF(0, line - 18, Width, 36);
            // Hover shading is drawn only on inactive tabs; the active tab is marked by colour and
            // the underline instead.
            if (Hover && !active) Ui.Fill(g, box, 8f, Ui.NavHover);
            if (FocusRing) Ui.Frame(g, box, 8f, Ui.Accent);
            Icons.Draw(g, icon, new RectangleF(14, line - 9, 18, 18), active ? Ui.Accent : Hover ? Ui.Text : Ui.Control);
            Ui.Middle(g, caption, Face, active ? Ui.Text : Hover ? Ui.Soft : Ui.Detail, 40, line);
            using (SolidBrush edge = new SolidBrush(Ui.Line)) g.FillRectangle(edge, 0, Height - 1, Width, 1);

            if (active)
            {
                // The active underline is 3 pixels tall and inset 8 pixels on each side, drawn
                // over the 1-pixel bottom rule.
                Ui.Fill(g, new RectangleF(8, Height - 3, Width - 16, 3), 1.5f, Ui.Accent);
            }
        }
    }

    /// <summary>
    /// A plain data holder. Nothing shown relates Used to Limit or checks either of them.
    /// </summary>
    sealed class AccountCard
    {
        public Icon Icon;
        public string Label = "";
        public string Value = "";
        public bool Lit;
        public int Used;
        public int Limit;
    }
}
