/*
 * Covers start-up and the window's own handling. The splash shows over the login step until the
 * first pass reports, and the single-instance claim refuses a second copy and brings the open
 * window forward. Replace mode is run as a separate mono process, and Main rejects other
 * arguments. Close, session lock, the confirm dialog and the sidebar each get a check. Private
 * members are reached with `Rig.Get`, `Rig.Set` and `Rig.Call`, and `Rig.Pump` runs the message
 * loop until a condition holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DaldaRia.Tests
{
    // A and M: starting the program, and what the window itself does with its frame and keys.
    public class WindowTests
    {
        [Fact]
        public void A1_OpenShowsTheSplashOverThePortalUntilAStepReports()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                var splash = Rig.Find<Splash>(window);
                Assert.Equal("LanveBex | Launcher", window.Text);
                Assert.True(splash.Visible);
                Assert.True(Rig.Find<PortalView>(window).Visible);
                Assert.IsType<LoginStep>(rig.Portal.Current);
                Assert.False(Rig.Find<Sidebar>(window).Visible);
                // Before any pass reports, the status reads as checking files.
                Assert.Equal("Verificando arquivos", rig.Status);

                // Shown starts this clock; a report ends the splash, but not before 900 ms.
                var opened = (Stopwatch)Rig.Get(window, "opened");
                opened.Start();
                // A failing pass still counts as the report that ends the splash.
                rig.Net.On("GET /channels/stable.json", "{}", 500);
                Rig.Wait(rig.Hook().Run());
                Rig.Pump(() => !splash.Visible);
                // The upper bound fails the fact if the splash hangs instead of closing.
                Assert.InRange(opened.ElapsedMilliseconds, 900, 5000);
            }
        }

        [Fact]
        public void A2_SecondCopyIsRefusedAndTheOpenWindowComesForward()
        {
            using (var rig = new Rig())
            using (var first = new SingleInstance(SingleInstance.DefaultName))
            {
                Assert.True(first.Claim());
                bool second = true;
                // The second claim uses its own instance on another thread and must be refused
                // while the first holds the name.
                var other = new Thread(() => { using (var copy = new SingleInstance(SingleInstance.DefaultName)) second = copy.Claim(); });
                other.Start();
                other.Join();
                Assert.False(second);

                var window = rig.Open();
                // Xvfb has no window manager to minimize with, so the window is hidden instead.
                window.Hide();
                Rig.Pump(() => !window.Visible);
                // Feeds the registered show message straight into WndProc, the way a refused
                // second copy signals the open window.
                Rig.Call(window, "WndProc", Message.Create(window.Handle, SingleInstance.ShowMessage(SingleInstance.DefaultName), IntPtr.Zero, IntPtr.Zero));
                Rig.Pump(() => window.Visible);
                // The window must come back in the Normal state, not just become visible.
                Assert.Equal(FormWindowState.Normal, window.WindowState);
            }
        }

        /// <summary>
        /// Runs the given exe under mono in replace mode and returns its exit code; the fact fails
        /// if it takes more than a minute.
        /// </summary>
        static int Replace(string exe, params string[] arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" --replace-launcher " + string.Join(" ", arguments)) { UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void A3_ReplaceSwapsTheLauncherAndRefusesOrReportsBadRequests()
        {
            using (var rig = new Rig())
            {
                string app = Path.Combine(rig.Dir, "app"), target = Path.Combine(app, "DaldaRia.exe");
                string staged = Path.Combine(rig.Updater, "launcher.new.exe");
                Directory.CreateDirectory(rig.Updater);
                // The test assembly itself is staged as the new launcher, so its hash is the one
                // to expect at the target.
                File.Copy(typeof(Program).Assembly.Location, staged);
                File.WriteAllText(target, "old launcher");
                string sha = SelfUpdate.Hash(staged);
                int gone;
                // Starts a process that exits at once and waits for it, so its id names a process
                // that is already gone.
                using (var done = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { done.WaitForExit(); gone = done.Id; }

                // A hash that does not match the staged file is refused with exit code 2.
                Assert.Equal(2, Replace(staged, gone.ToString(), "\"" + target + "\"", new string('0', 64)));
                // A target path other than the existing launcher is also refused with 2, even with
                // the right hash.
                Assert.Equal(2, Replace(staged, gone.ToString(), "\"" + Path.Combine(rig.Dir, "DaldaRia.exe") + "\"", sha));
                // Neither refusal touched the old launcher.
                Assert.Equal("old launcher", File.ReadAllText(target));

                // An id that does not parse fails with 1 and leaves an error file in the updater
                // folder.
                Assert.Equal(1, Replace(staged, "not-a-pid", "\"" + target + "\"", sha));
                Assert.True(File.Exists(Path.Combine(rig.Updater, "launcher-update-error.txt")));

                // A valid request replaces the target with the staged bytes and removes the
                // `.previous` copy.
                Assert.Equal(0, Replace(staged, gone.ToString(), "\"" + target + "\"", sha));
                Assert.Equal(sha, SelfUpdate.Hash(target));
                Assert.False(File.Exists(target + ".previous"));
            }
        }

        [Fact]
        public void A4_AnyOtherArgumentsExitWithTwo()
        {
            // An unknown flag, and the replace or update flags with the wrong number of values,
            // each make Main return 2.
            foreach (var arguments in new[] { new[] { "--help" }, new[] { "--replace-launcher", "1", "x" }, new[] { "--update", "1", "x", "y" } })
                Assert.Equal(2, Rig.Call(typeof(Program), "Main", (object)arguments));
        }

        [Fact]
        public void M3_ClosingCancelsTheWorkInFlight()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                rig.Publish("r1");
                var steps = rig.Hook();
                Rig.Wait(steps.Run());
                // A game is open, so the pass only reads the installed version, from a CDN that
                // takes its time.
                rig.GamesOpen = true;
                // Every manifest request from here fails after 12 s, which keeps the pass busy.
                rig.Net.On("GET /channels/stable.json", call => new Reply { Status = 500, Delay = 12000 });
                Task pass = steps.Run();
                // Waits until the second manifest request is in flight; the first came from the
                // earlier pass.
                Rig.Pump(() => rig.Net.To("GET /channels/stable.json").Count == 2);
                var watch = Stopwatch.StartNew();
                Rig.Click(Rig.Named(window, "Fechar"));
                Rig.Wait(pass);
                Assert.True(window.IsDisposed);
                // Closing finished well inside the 12 s delay, so the request in flight was
                // cancelled.
                Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
                // The window let go of the update lock, so the next launcher can take it.
                Synchronizer.OpenLock(Path.Combine(rig.Updater, "lock")).Dispose();
            }
        }

        [Fact]
        public void M5_LockingTheComputerWipesTypedPasswords()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                rig.Portal.Fill("password", "secret");
                // An unlock leaves the typed password alone; the field still reports 6 characters.
                Rig.Call(window, "OnSessionSwitch", null, new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock));
                Rig.Spin(50);
                Assert.Equal(6, ((System.Collections.Generic.Dictionary<string, object>)rig.Portal.Inspect()["fields"])["password"]);
                // A lock clears the typed password, so the field reports 0 characters.
                Rig.Call(window, "OnSessionSwitch", null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
                Rig.Pump(() => (int)((System.Collections.Generic.Dictionary<string, object>)rig.Portal.Inspect()["fields"])["password"] == 0);
            }
        }

        [Fact]
        public void M6_ConfirmDialogKeepsTabAndEscapeToItself()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                // Forget opens a confirm dialog before anything is removed.
                Rig.Call(window, "OnMenuAction", MenuAction.Forget);
                var confirm = Rig.Find<ConfirmOverlay>(window);
                Assert.True(confirm.Open);
                // A key-down message, passed to each ProcessCmdKey call together with the key
                // under test.
                var tab = Message.Create(window.Handle, 0x100, (IntPtr)Keys.Tab, IntPtr.Zero);
                // Tab and Shift+Tab are handled while the dialog is open, and the dialog stays
                // open.
                Assert.True((bool)Rig.Call(window, "ProcessCmdKey", tab, Keys.Tab));
                Assert.True((bool)Rig.Call(window, "ProcessCmdKey", tab, Keys.Shift | Keys.Tab));
                Assert.True(confirm.Open);
                // Escape is handled by closing the dialog as a cancel, so the account "ash" is
                // still stored.
                Assert.True((bool)Rig.Call(window, "ProcessCmdKey", tab, Keys.Escape));
                Assert.False(confirm.Open);
                Assert.NotNull(rig.Store.Find("ash"));
                // With the dialog closed, Escape is no longer handled by the window.
                Assert.False((bool)Rig.Call(window, "ProcessCmdKey", tab, Keys.Escape));
            }
        }

        [Fact]
        public void M7_SidebarSwitchesTheArea()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                // Areas are listed in the same order as the button names below, so index i pairs a
                // button with its area.
                var areas = new Control[] { Rig.Find<ChangelogScreen>(window), Rig.Find<MyAccountView>(window), Rig.Find<VerificationPanel>(window), rig.Launcher };
                string[] names = { "Novidades", "Minha conta", "Verificação", "Início" };
                for (int i = 0; i < names.Length; i++)
                {
                    Rig.Click(Rig.Find<SideButton>(window, button => button.AccessibleName == names[i]));
                    Rig.Pump(() => areas[i].Visible);
                    // After each click only the matching area is visible.
                    for (int j = 0; j < areas.Length; j++) Assert.Equal(i == j, areas[j].Visible);
                }
            }
        }
    }
}
