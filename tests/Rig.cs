using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace DaldaRia.Tests
{
    // One test's world: a temporary install folder, the loopback hosts, an account store and,
    // when asked, the launcher window with its update hooks pointed at the loopback CDN.
    sealed class Rig : IDisposable
    {
        public const string Machine = "5f3c2a1e-9b7d-4c8e-a6f0-1d2e3f4a5b6c";
        static readonly string Registry = Path.Combine(Path.GetTempPath(), "daldaria-registry-" + Process.GetCurrentProcess().Id);

        // MachineId reads HKLM, which Mono keeps under MONO_REGISTRY_PATH; the variable is read at
        // the first registry use, so it is set before any AuthClient exists (hosts.md §5.1).
        static Rig()
        {
            string key = Path.Combine(Registry, "LocalMachine", "software", "microsoft", "cryptography");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"MachineGuid\" type=\"string\">" + Machine + "</value></values>");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            EventHandler remove = delegate { try { Directory.Delete(Registry, true); } catch (Exception) { } };
            AppDomain.CurrentDomain.DomainUnload += remove;
            AppDomain.CurrentDomain.ProcessExit += remove;
        }

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "daldaria-" + Guid.NewGuid().ToString("N"));
        public readonly Loopback Net = new Loopback();
        public readonly AccountStore Store;
        public bool GamesOpen;
        public int Limit;
        public LauncherWindow Window;

        readonly SynchronizationContext context = SynchronizationContext.Current;

        public Rig()
        {
            // Continuations of the work a test starts come back to the test's thread, where Pump
            // runs them, as they come back to the UI thread in the launcher.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Directory.CreateDirectory(Client);
            Store = new AccountStore(Path.Combine(Dir, "store"));
            ClientSessions.Root = Client;
            ClientSessions.Scanner = root => GamesOpen;
            ClientSessions.UpdatePending = false;
        }

        public string Client { get { return Path.Combine(Dir, "app", "Client"); } }
        public string Updater { get { return Path.Combine(Dir, "app", ".updater"); } }
        public string Manifest { get { return Net.Url + "/channels/stable.json"; } }

        public void Dispose()
        {
            if (Window != null && !Window.IsDisposed) { Window.Close(); Window.Dispose(); }
            Spin(50);
            Net.Dispose();
            ClientSessions.Scanner = ClientSessions.DefaultScan;
            ClientSessions.UpdatePending = false;
            try { Directory.Delete(Dir, true); } catch (Exception) { }
            SynchronizationContext.SetSynchronizationContext(context);
        }

        // ---- the window ------------------------------------------------------------------------

        // The offline constructor: Shown starts nothing, so every pass, load and sign-in is the test's.
        public LauncherWindow Open()
        {
            Window = new LauncherWindow(new AuthClient(Net.Url), Store, true, true);
            Window.Show();
            Pump(() => Window.IsHandleCreated && Window.Visible);
            return Window;
        }

        // The window's update hooks as LauncherWindow wires them (SelfUpdate, SyncFiles,
        // LookInstalled), except that the https-only self-update reports "current" and the client
        // and the installed version come from the loopback CDN in Synchronizer's test mode. Phase
        // and progress reports are left unwired.
        public UpdateSteps Hook()
        {
            var steps = (UpdateSteps)Get(Window, "steps");
            var window = Window;
            CancellationToken token = ((CancellationTokenSource)Get(window, "cancellation")).Token;
            steps.SelfUpdate = () => Task.FromResult(false);
            steps.Sync = async () =>
            {
                var old = (Synchronizer)Get(window, "installation");
                if (old != null) old.Dispose();
                Set(window, "installation", null);
                var sync = new Synchronizer(ClientSessions.Root, Manifest, true);
                Set(window, "installation", sync);
                Set(window, "installed", await sync.Sync(token));
            };
            steps.Look = () => ClientSessions.Look(Manifest, true, token);
            return steps;
        }

        public AccountPanel Portal { get { return Find<PortalView>(Window).Steps; } }
        public AccountPanel Launcher { get { return Find<AccountPanel>(Window, panel => panel.Hosts(AccountScreen.Characters)); } }
        public AccountData Data { get { return (AccountData)Get(Window, "data"); } }
        public SecurityFlow Security { get { return (SecurityFlow)Get(Find<MyAccountView>(Window), "securityFlow"); } }
        public string Status { get { return Find<HeaderStatus>(Window).AccessibleName; } }
        public string Footer { get { return Find<FooterProgress>(Window).Full; } }
        public PlayMode Play { get { return (PlayMode)Get(Find<PlayButton>(Window), "mode"); } }
        // "Última novidade" or "Estado da verificação" on Home.
        public SummaryCard Card(string name) { return Find<SummaryCard>(Window, card => card.AccessibleName == name); }

        // Signs "ash" in through the portal's Entrar, as E1 does, with characters named as given.
        public LauncherWindow SignedIn(params string[] characters)
        {
            Net.On("POST /v1/login", "{'status':'ok','session':'s1','account':'ash','email_masked':'a***@x.com'}");
            Net.On("GET /v1/characters", Roster(Limit, characters));
            Net.On("GET /v1/account", "{'status':'ok','account':{'name':'ash','email_masked':'a***@x.com','email_verified':true,'created_at':1700000000,'vip_days':5,'diamonds':120,'characters':" + characters.Length + ",'limit':" + Limit + "}}");
            if (Window == null) Open();
            AccountPanel portal = Portal;
            portal.Fill("account", "ash");
            portal.Fill("password", "pw");
            portal.Press();
            Pump(() => Window.Flow.Screen == (characters.Length > 0 ? AccountScreen.Characters : AccountScreen.CreateCharacter) && !Window.Flow.Busy);
            return Window;
        }

        public static string Roster(int limit, params string[] names)
        {
            return "{'status':'ok','limit':" + limit + ",'characters':[" + string.Join(",", names.Select(name => "{'name':'" + name + "','level':" + (10 + name.Length) + ",'look':{'type':128}}")) + "]}";
        }

        // ---- the CDN ----------------------------------------------------------------------------

        public static Dictionary<string, byte[]> Files(string tag)
        {
            return new[] { "otclient.exe", "init.lua", "data/things/860/Tibia.dat", "data/things/860/Tibia.spr", "data/things/860/Tibia.otfi" }
                .ToDictionary(path => path, path => Encoding.UTF8.GetBytes(tag + ":" + path));
        }

        public static string Sha(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        public static Dictionary<string, object> Release(string id, Dictionary<string, byte[]> files)
        {
            return new Dictionary<string, object>
            {
                { "schema", 1 }, { "minimum_launcher", 1 }, { "release_id", id }, { "asset_id", "a" + id }, { "executable", "otclient.exe" },
                { "files", files.Select(pair => new Dictionary<string, object> { { "path", pair.Key }, { "sha256", Sha(pair.Value) }, { "size", pair.Value.Length }, { "url", "releases/" + id + "/" + pair.Key } }).ToList() }
            };
        }

        // Serves the manifest and every file of the release under /releases/<id>/.
        public void Publish(string id, Dictionary<string, byte[]> files = null, Action<Dictionary<string, object>> edit = null)
        {
            files = files ?? Files(id);
            var manifest = Release(id, files);
            if (edit != null) edit(manifest);
            Net.On("GET /channels/stable.json", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest)), "ETag: \"" + id + "\"\r\n");
            foreach (var pair in files) Net.On("GET /releases/" + id + "/" + pair.Key, pair.Value);
        }

        public string Installed(string path) { return File.ReadAllText(Path.Combine(Client, path)); }

        // ---- driving Windows Forms ----------------------------------------------------------------

        // Runs the message loop (continuations come back through WindowsFormsSynchronizationContext)
        // until the condition holds.
        public static void Pump(Func<bool> until, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            for (;;)
            {
                Application.DoEvents();
                if (until()) return;
                if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException("condition not reached in " + milliseconds + " ms");
                Thread.Sleep(5);
            }
        }

        // Runs the message loop for a while, for work that should not happen.
        public static void Spin(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            Pump(() => watch.ElapsedMilliseconds >= milliseconds, milliseconds + 1000);
        }

        public static void Wait(Task task) { Pump(() => task.IsCompleted); task.GetAwaiter().GetResult(); }
        public static T Wait<T>(Task<T> task) { Pump(() => task.IsCompleted); return task.GetAwaiter().GetResult(); }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            T found = All(root).OfType<T>().FirstOrDefault(item => match == null || match(item));
            Assert.True(found != null, "no " + typeof(T).Name + " found");
            return found;
        }

        // The visible control with this accessible name (captions are their accessible names).
        public static Control Named(Control root, string name)
        {
            Control found = All(root).FirstOrDefault(item => item.AccessibleName == name && item.Visible);
            Assert.True(found != null, "no visible control named " + name);
            return found;
        }

        // A mouse click as Clickable raises it; only a visible, enabled control can be clicked.
        public static void Click(Control control)
        {
            Assert.True(control.Visible && control.Enabled, control.AccessibleName + " is not clickable");
            Call(control, "OnClick", EventArgs.Empty);
        }

        public static void Key(Control control, Keys key)
        {
            Call(control, "OnKeyDown", new KeyEventArgs(key));
            Call(control, "OnKeyUp", new KeyEventArgs(key));
        }

        // ---- private state the windows keep ------------------------------------------------------

        static MemberInfo Member(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field != null) return field;
                var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly).FirstOrDefault(item => item.Name == name);
                if (method != null) return method;
            }
            throw new MissingMemberException(name);
        }

        public static object Get(object owner, string field) { return ((FieldInfo)Member(owner.GetType(), field)).GetValue(owner); }
        public static void Set(object owner, string field, object value) { ((FieldInfo)Member(owner.GetType(), field)).SetValue(owner, value); }

        public static object Call(object owner, string method, params object[] arguments)
        {
            try { return ((MethodInfo)Member(owner as Type ?? owner.GetType(), method)).Invoke(owner is Type ? null : owner, arguments); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }
    }
}
