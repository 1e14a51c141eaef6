/*
 * Drives the update pass through a rig that publishes releases to `rig.Net`, opens the real window
 * and reads back the status line, check card, footer, progress and play button after success,
 * failure, retry, repair, games left open and a lock held elsewhere. The later facts call
 * Synchronizer on its own. One table of broken manifests must each fail with an IOException and
 * leave the client folder empty. A bad download or a cut-short journal must leave the installed
 * release whole, the pack serves only a new release, and IsCurrent notices changed files or
 * manifests. The last fact drives UpdateSteps alone, with its Sync, Look and Recheck hooks
 * replaced by controlled tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace DaldaRia.Tests
{
    // B1 and C: the update pass as the window runs it, and the rules Synchronizer and
    // UpdateSteps hold it to.
    public class UpdateTests
    {
        /// <summary>
        /// Title of the check card; the facts find that card with `rig.Card(Check)` and read its
        /// Shown text and Meta line.
        /// </summary>
        const string Check = "Estado da verificação";

        [Fact]
        public void B1_SelfUpdateRunsFirstAndAReplacementClosesTheWindow()
        {
            using (var rig = new Rig())
            {
                rig.Publish("r1");
                var window = rig.Open();
                var steps = rig.Hook();
                var order = new List<string>();
                // Keeps the hooked Sync before it is replaced. Reading `steps.Sync` inside the new
                // lambda would get the wrapper itself and recurse without end.
                var sync = steps.Sync;
                steps.Sync = () => { order.Add("sync"); return sync(); };
                // A self-update that returns false means no replacement launcher took over, so the
                // pass must go on to sync.
                steps.SelfUpdate = () => { order.Add("self"); return Task.FromResult(false); };
                Rig.Wait(steps.Run());
                Assert.Equal(new[] { "self", "sync" }, order);

                order.Clear();
                // Returning true stands for a replacement launcher: the pass must stop before
                // sync, and the window must close.
                steps.SelfUpdate = () => { order.Add("self"); return Task.FromResult(true); };
                Rig.Wait(steps.Run());
                // Pumps the message loop until the window is disposed; the order list then shows
                // that sync never ran.
                Rig.Pump(() => window.IsDisposed);
                Assert.Equal(new[] { "self" }, order);
            }
        }

        [Fact]
        public void C1_PassInstallsTheClientAndShowsReady()
        {
            using (var rig = new Rig())
            {
                // A file the release does not list, written before the first pass; the pass must
                // delete it, so the folder holds only published files.
                File.WriteAllText(Path.Combine(rig.Client, "stray.txt"), "not published");
                rig.Publish("r1");
                var window = rig.Open();
                Rig.Wait(rig.Hook().Run());
                Assert.Equal("Pronto para jogar", rig.Status);
                Assert.Equal("Pronto para jogar", rig.Card(Check).Shown);
                Assert.Equal("versão r1", rig.Card(Check).Meta);
                Assert.StartsWith("Integridade confirmada", rig.Footer);
                Assert.Equal(100, Rig.Find<FooterProgress>(window).Percent);
                Assert.Equal(PlayMode.Ready, rig.Play);
                // The expected text pairs release and path, so a file left from any other release,
                // or an unwritten one, would not match.
                Assert.Equal("r1:data/things/860/Tibia.spr", rig.Installed("data/things/860/Tibia.spr"));
                Assert.False(File.Exists(Path.Combine(rig.Client, "stray.txt")));
                // `installed.json` in the updater folder records the release the pass finished,
                // here r1.
                Assert.Contains("\"r1\"", File.ReadAllText(Path.Combine(rig.Updater, "installed.json")));
            }
        }

        [Fact]
        public void C2_FailedPassShowsTheErrorAndRetry()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                // A 500 on the channel manifest fails the pass with nothing published or
                // installed.
                rig.Net.On("GET /channels/stable.json", "{}", 500);
                Rig.Wait(rig.Hook().Run());
                Assert.Equal("Atualização pendente", rig.Status);
                Assert.Equal("Não foi possível atualizar", rig.Card(Check).Shown);
                // The footer carries the server's status code in its message, here 500.
                Assert.Contains("Servidor de atualizações indisponível (500).", rig.Footer);
                // With no release ever installed, play is Unavailable; compare C6, where an
                // installed r1 keeps it Ready while an update waits.
                Assert.Equal(PlayMode.Unavailable, rig.Play);
                Assert.True(Rig.Named(window, "Tentar novamente").Visible);
                // The verification panel's private `problem` field holds the same heading the card
                // shows.
                Assert.Equal("Não foi possível atualizar", Rig.Get(Rig.Find<VerificationPanel>(window), "problem"));
            }
        }

        [Fact]
        public void C3_RetryRunsThePassAgain()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                rig.Net.On("GET /channels/stable.json", "{}", 503);
                // The first pass fails on a 503, which leaves the retry button showing.
                Rig.Wait(rig.Hook().Run());
                // Publishing after the failure makes the channel manifest answer normally, so the
                // retry's pass can succeed.
                rig.Publish("r1");
                Rig.Click(Rig.Named(window, "Tentar novamente"));
                // The click only starts the pass, so the loop is pumped until the status turns
                // ready.
                Rig.Pump(() => rig.Status == "Pronto para jogar");
                Assert.Equal("r1:init.lua", rig.Installed("init.lua"));
                // Retry is hidden again once a pass succeeds.
                Assert.False(Rig.Find<OutlineButton>(window, button => button.Caption == "Tentar novamente").Visible);
            }
        }

        [Fact]
        public void C4_VerifyAgainRepairsTheClient()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                rig.Publish("r1");
                // First install of r1, so the later download count starts at one.
                Rig.Wait(rig.Hook().Run());
                // Damages one installed file by hand, with the manifest unchanged.
                File.WriteAllText(Path.Combine(rig.Client, "init.lua"), "damaged");
                window.ShowArea(Area.Verificacao);
                // The news half of the button fetches the https feed, which no loopback can serve;
                // LoadChangelog's in-flight guard keeps it from leaving the machine.
                Rig.Set(window, "loadingChangelog", true);
                Rig.Click(Rig.Find<VerificationPanel>(window).Again);
                // The status turns ready only after the swap, during which init.lua is briefly absent.
                Rig.Pump(() => rig.Status == "Pronto para jogar" && rig.Installed("init.lua") == "r1:init.lua");
                // Two requests for init.lua, one from the first install and one from the repair,
                // show the repair fetched the damaged file again.
                Assert.Equal(2, rig.Net.To("GET /releases/r1/init.lua").Count);
            }
        }

        [Fact]
        public void C5_VerificationViewShowsTheSteps()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                rig.Publish("r1");
                Rig.Wait(rig.Hook().Run());
                // Clicking the check card opens the verification panel.
                Rig.Click(rig.Card(Check));
                var panel = Rig.Find<VerificationPanel>(window);
                Assert.True(panel.Visible);
                // Every step of the finished pass reads Done in the panel's private `states`
                // array.
                Assert.All((StepState[])Rig.Get(panel, "states"), state => Assert.Equal(StepState.Done, state));
                Assert.Equal("r1", Rig.Get(panel, "version"));
                // `updated` is set once a pass finishes; only its presence is checked.
                Assert.NotNull(Rig.Get(panel, "updated"));
            }
        }

        [Fact]
        public void C6_OpenGamesDeferTheUpdateUntilTheyClose()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                rig.Publish("r1");
                var steps = rig.Hook();
                // Installs r1 with no games open, so later passes have a current release to keep.
                Rig.Wait(steps.Run());

                rig.GamesOpen = true;
                // With games open and r1 still current, the pass only confirms and tells the
                // player another account may be opened.
                Rig.Wait(steps.Run());
                Assert.StartsWith("Jogo aberto\nVocê pode abrir outra conta.", rig.Footer);

                rig.Publish("r2");
                // r2 is published while games are open. The pass defers: it marks the update
                // pending and leaves r1 installed, so Play stays Ready.
                Rig.Wait(steps.Run());
                Assert.Equal("Atualização pendente", rig.Status);
                Assert.StartsWith("A atualização espera os jogos fecharem", rig.Footer);
                Assert.Equal(PlayMode.Ready, rig.Play);
                // The deferral is also visible through the static `ClientSessions.UpdatePending`.
                Assert.True(ClientSessions.UpdatePending);
                Assert.Equal("r1:init.lua", rig.Installed("init.lua"));

                // The 2 s watch resumes the owed pass once the games are gone.
                rig.GamesOpen = false;
                Rig.Pump(() => rig.Status == "Pronto para jogar");
                Assert.Equal("r2:init.lua", rig.Installed("init.lua"));
                Assert.Equal("versão r2", rig.Card(Check).Meta);
            }
        }

        [Fact]
        public void C7_LockHeldElsewhereOnlyWatches()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                rig.Publish("r1");
                var steps = rig.Hook();
                Rig.Wait(steps.Run());
                ((Synchronizer)Rig.Get(window, "installation")).Dispose();
                using (Synchronizer.OpenLock(Path.Combine(rig.Updater, "lock")))
                {
                    Rig.Wait(steps.Run());
                    // While the lock is held, the pass can only confirm the installed version, and
                    // it owes no resume afterwards.
                    Assert.StartsWith("Versão instalada confirmada", rig.Footer);
                    Assert.False(steps.ResumeNeeded);
                }
            }
        }

        [Fact]
        public void C8_UnreadableInstalledVersionShowsAnError()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                rig.Publish("r1");
                // With games open the pass only reads the installed version, and nothing has ever
                // been installed for it to read.
                rig.GamesOpen = true;
                Rig.Wait(rig.Hook().Run());
                Assert.Equal("Atualização pendente", rig.Status);
                Assert.Equal("Não foi possível verificar a versão instalada", rig.Card(Check).Shown);
                Assert.Contains("Não há instalação registrada.", rig.Footer);
            }
        }

        /// <summary>
        /// Returns the first file entry whose path matches exactly; First throws when none does, so
        /// callers must name a published path.
        /// </summary>
        static Dictionary<string, object> Entry(Dictionary<string, object> manifest, string path)
        {
            return ((List<Dictionary<string, object>>)manifest["files"]).First(entry => (string)entry["path"] == path);
        }

        // Lists one more file, valid except for what the case changes.
        static Action<Dictionary<string, object>> Extra(string path, Action<Dictionary<string, object>> change = null)
        {
            // Builds a new entry on each call, so cases never share a dictionary. The defaults are
            // a 64-character lowercase hash, size 1 and a url under `releases/r1/`, which the
            // optional change then edits.
            return manifest =>
            {
                var entry = new Dictionary<string, object> { { "path", path }, { "sha256", new string('a', 64) }, { "size", 1 }, { "url", "releases/r1/extra" } };
                if (change != null) change(entry);
                ((List<Dictionary<string, object>>)manifest["files"]).Add(entry);
            };
        }

        [Fact]
        public void Synchronizer_RefusesEveryBrokenManifestRule()
        {
            // A well-formed 64-character hash for the pack cases, so only the pack's url or size
            // is at fault.
            string pack = new string('b', 64);
            // Each case pairs a substring the IOException message must contain with one edit to an
            // otherwise valid r1 manifest. INIT.LUA must clash with the published init.lua, so
            // paths compare without case. A file url must lie under `releases/r1/` with that exact
            // casing. A pack url must embed its own hash, and its size must be above zero.
            var cases = new List<Tuple<string, Action<Dictionary<string, object>>>>
            {
                Tuple.Create<string, Action<Dictionary<string, object>>>("launcher desatualizado", m => m["schema"] = 2),
                Tuple.Create<string, Action<Dictionary<string, object>>>("launcher desatualizado", m => m["minimum_launcher"] = 3),
                Tuple.Create<string, Action<Dictionary<string, object>>>("launcher desatualizado", m => m["asset_id"] = "asset id"),
                Tuple.Create<string, Action<Dictionary<string, object>>>("launcher desatualizado", m => m["asset_id"] = "a1234567890123"),
                Tuple.Create<string, Action<Dictionary<string, object>>>("launcher desatualizado", m => m["release_id"] = "r.1"),
                Tuple.Create<string, Action<Dictionary<string, object>>>("launcher desatualizado", m => m["executable"] = "game.exe"),
                Tuple.Create<string, Action<Dictionary<string, object>>>("launcher desatualizado", m => m["files"] = new List<Dictionary<string, object>>()),
                Tuple.Create<string, Action<Dictionary<string, object>>>("Arquivo inválido no manifesto", m => ((List<Dictionary<string, object>>)m["files"]).Add(null)),
                Tuple.Create("Caminho de arquivo inválido", Extra("/abs.txt")),
                Tuple.Create("Caminho de arquivo inválido", Extra("data\\x.txt")),
                Tuple.Create("Caminho de arquivo inválido", Extra("c:x.txt")),
                Tuple.Create("Caminho de arquivo inválido", Extra(new string('a', 201))),
                Tuple.Create("Caminho de arquivo recusado", Extra("data/../../x.txt")),
                Tuple.Create("Caminho de arquivo recusado", Extra("data/./x.txt")),
                Tuple.Create("Caminho de arquivo recusado", Extra("data//x.txt")),
                Tuple.Create("Caminho de arquivo recusado", Extra("dir./x.txt")),
                Tuple.Create("Caminho de arquivo recusado", Extra("dir /x.txt")),
                Tuple.Create("Caminho de arquivo recusado", Extra("a|b.txt")),
                Tuple.Create("Caminho de arquivo recusado", Extra("data/Con.txt")),
                Tuple.Create("Caminho de arquivo recusado", Extra("lpt9")),
                Tuple.Create("Caminho de arquivo recusado", Extra("x.txt", e => e["url"] = "releases/r1/../x")),
                Tuple.Create("duplicado", Extra("INIT.LUA")),
                Tuple.Create("duplicado", Extra("x.txt", e => e["sha256"] = new string('A', 64))),
                Tuple.Create("duplicado", Extra("x.txt", e => e["size"] = -1)),
                Tuple.Create("duplicado", Extra("x.txt", e => e["size"] = 2147483649L)),
                Tuple.Create("fora da versão publicada", Extra("x.txt", e => e["url"] = "releases/r2/x.txt")),
                Tuple.Create("fora da versão publicada", Extra("x.txt", e => e["url"] = "Releases/r1/x.txt")),
                Tuple.Create("Conflito entre arquivo e pasta", Extra("init.lua/x.txt")),
                Tuple.Create<string, Action<Dictionary<string, object>>>("Pacote inválido", m => m["pack"] = new Dictionary<string, object> { { "url", "releases/r1/client.zip" }, { "sha256", pack }, { "size", 10 } }),
                Tuple.Create<string, Action<Dictionary<string, object>>>("Pacote inválido", m => m["pack"] = new Dictionary<string, object> { { "url", "releases/r1/client-" + pack + ".zip" }, { "sha256", pack }, { "size", 0 } }),
                Tuple.Create<string, Action<Dictionary<string, object>>>("Manifesto incompleto: data/things/860/Tibia.otfi", m => ((List<Dictionary<string, object>>)m["files"]).Remove(Entry(m, "data/things/860/Tibia.otfi"))),
            };
            // One Synchronizer serves every case, so a refusal must leave nothing behind that
            // changes how the next case is judged.
            using (var rig = new Rig())
            using (var sync = new Synchronizer(rig.Client, rig.Manifest, true))
            {
                foreach (var item in cases)
                {
                    // Republishes r1 from scratch with this case's edit, so each case starts from
                    // the valid manifest.
                    rig.Publish("r1", null, item.Item2);
                    var error = Record.Exception(() => Rig.Wait(sync.Sync(CancellationToken.None)));
                    Assert.True(error is IOException && error.Message.Contains(item.Item1), item.Item1 + " expected, got " + error);
                    // Every refusal comes before anything is written, so the client folder stays
                    // empty.
                    Assert.Empty(Directory.GetFileSystemEntries(rig.Client));
                }
                // The unedited manifest must still sync on the same Synchronizer, which shows the
                // refusals came from the edits.
                rig.Publish("r1");
                Assert.Equal("r1", Rig.Wait(sync.Sync(CancellationToken.None)).release_id);
            }
        }

        [Fact]
        public void Synchronizer_KeepsTheInstalledReleaseWhenAnUpdateFailsAndReplaysItsJournal()
        {
            using (var rig = new Rig())
            using (var sync = new Synchronizer(rig.Client, rig.Manifest, true))
            {
                rig.Publish("r1");
                Rig.Wait(sync.Sync(CancellationToken.None));

                // A download whose bytes do not hash as published leaves r1 whole.
                rig.Publish("r2");
                // Serves init.lua bytes that differ from what r2 published, so the SHA-256 check
                // fails partway through the update.
                rig.Net.On("GET /releases/r2/init.lua", Encoding.UTF8.GetBytes("r2:init.LUA"));
                var error = Record.Exception(() => Rig.Wait(sync.Sync(CancellationToken.None)));
                Assert.Contains("SHA-256 diferente: init.lua", error.Message);
                Assert.Equal("r1:init.lua", rig.Installed("init.lua"));
                Assert.Equal("r1:otclient.exe", rig.Installed("otclient.exe"));
                // The record still names r1, so the failed r2 left no trace in the installed
                // state.
                Assert.Contains("\"r1\"", File.ReadAllText(Path.Combine(rig.Updater, "installed.json")));

                // An install cut short after the journal: the next pass puts the originals back
                // from backup and drops the half-installed file, with nothing downloaded again.
                rig.Publish("r1");
                // Sets up a cut-short install: the original sits in backup, a half-written copy is
                // in its place, and a file the release never had exists.
                File.Move(Path.Combine(rig.Client, "init.lua"), Path.Combine(rig.Updater, "backup", "init.lua"));
                File.WriteAllText(Path.Combine(rig.Client, "init.lua"), "half");
                File.WriteAllText(Path.Combine(rig.Client, "new.txt"), "new");
                // `had_original` true means the original is restored from backup; false means the
                // file was new and is deleted.
                File.WriteAllText(Path.Combine(rig.Updater, "journal.json"),
                    "{\"files\":[{\"path\":\"init.lua\",\"had_original\":true},{\"path\":\"new.txt\",\"had_original\":false}]}");
                var result = Rig.Wait(sync.Sync(CancellationToken.None));
                // Nothing counts as downloaded or removed, so the journal replay alone restored
                // the r1 state.
                Assert.Equal(0, result.downloaded + result.removed);
                Assert.Equal("r1:init.lua", rig.Installed("init.lua"));
                Assert.False(File.Exists(Path.Combine(rig.Client, "new.txt")));
                // The journal is deleted once it has been replayed.
                Assert.False(File.Exists(Path.Combine(rig.Updater, "journal.json")));
            }
        }

        [Fact]
        public void Synchronizer_UsesThePackForANewReleaseOnly()
        {
            using (var rig = new Rig())
            using (var sync = new Synchronizer(rig.Client, rig.Manifest, true))
            {
                // The r1 path-to-bytes map, used both to build the zip and to publish the same
                // release.
                var files = Rig.Files("r1");
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                    // otclient.exe is left out of the pack, so it comes on its own.
                    foreach (var pair in files.Where(pair => pair.Key != "otclient.exe"))
                        using (var entry = archive.CreateEntry(pair.Key).Open()) entry.Write(pair.Value, 0, pair.Value.Length);
                byte[] pack = zip.ToArray();
                // The pack url embeds the pack's own hash, the form the broken-manifest cases
                // require.
                string name = "releases/r1/client-" + Rig.Sha(pack) + ".zip";
                rig.Publish("r1", files, m => m["pack"] = new Dictionary<string, object> { { "url", name }, { "sha256", Rig.Sha(pack) }, { "size", pack.Length } });
                rig.Net.On("GET /" + name, pack);

                // r1 is new to this folder, so the pass reports that it used the pack.
                Assert.True(Rig.Wait(sync.Sync(CancellationToken.None)).packed);
                // The only per-file download under `releases/r1/` is otclient.exe, the one file
                // left out of the zip.
                Assert.Equal(new[] { "GET /releases/r1/otclient.exe" }, rig.Net.Calls.Select(call => call.Route).Where(route => route.StartsWith("GET /releases/r1/") && !route.EndsWith(".zip")));
                Assert.Equal("r1:data/things/860/Tibia.dat", rig.Installed("data/things/860/Tibia.dat"));

                // A repair within the installed release fetches the one file, not the pack.
                File.WriteAllText(Path.Combine(rig.Client, "init.lua"), "damaged");
                Assert.False(Rig.Wait(sync.Sync(CancellationToken.None)).packed);
                // The pack was fetched only once, by the first pass.
                Assert.Single(rig.Net.To("GET /" + name));
                Assert.Single(rig.Net.To("GET /releases/r1/init.lua"));
                Assert.Equal("r1:init.lua", rig.Installed("init.lua"));
            }
        }

        [Fact]
        public void Synchronizer_IsCurrentSeesAChangedManifestOrFile()
        {
            using (var rig = new Rig())
            using (var sync = new Synchronizer(rig.Client, rig.Manifest, true))
            {
                // Nothing is installed yet, so the client cannot be current.
                Assert.False(Rig.Wait(sync.IsCurrent(CancellationToken.None)));
                rig.Publish("r1");
                Rig.Wait(sync.Sync(CancellationToken.None));
                // From here the manifest route answers 304 only to an If-None-Match of the
                // installed release's quoted id, and 500 to anything else, so IsCurrent must send
                // that tag.
                rig.Net.On("GET /channels/stable.json", call => new Reply { Status = call.Headers.ContainsKey("If-None-Match") && call.Headers["If-None-Match"] == "\"r1\"" ? 304 : 500 });
                Assert.True(Rig.Wait(sync.IsCurrent(CancellationToken.None)));

                string lua = Path.Combine(rig.Client, "init.lua");
                // Moving the write time back a minute, with the content untouched, is enough to
                // count as a changed file.
                File.SetLastWriteTimeUtc(lua, File.GetLastWriteTimeUtc(lua).AddMinutes(-1));
                Assert.False(Rig.Wait(sync.IsCurrent(CancellationToken.None)));

                // Republishing restores the normal manifest route, and the sync brings the folder
                // back to a clean state.
                rig.Publish("r1");
                Rig.Wait(sync.Sync(CancellationToken.None));
                // An unlisted file in the client folder also makes it not current.
                File.WriteAllText(Path.Combine(rig.Client, "extra.txt"), "x");
                Assert.False(Rig.Wait(sync.IsCurrent(CancellationToken.None)));

                File.Delete(Path.Combine(rig.Client, "extra.txt"));
                Rig.Wait(sync.Sync(CancellationToken.None));
                // A newly published release makes an untouched install not current.
                rig.Publish("r2");
                Assert.False(Rig.Wait(sync.IsCurrent(CancellationToken.None)));
            }
        }

        [Fact]
        public void UpdateSteps_KeepLaunchesAndPassesApart()
        {
            using (var rig = new Rig())
            {
                var steps = new UpdateSteps(rig.Client);
                var outcomes = new List<StepOutcome>();
                steps.Outcome += (outcome, error) => outcomes.Add(outcome);
                // The gate holds the sync open, so the checks below run while a pass is in flight.
                var gate = new TaskCompletionSource<int>();
                int syncs = 0;
                steps.Sync = () => { syncs++; return gate.Task; };

                Task pass = steps.Run();
                // During a pass a launch is refused, CanStart is false, and a second Run returns
                // already completed without calling Sync.
                Assert.False(steps.BeginLaunch());
                Assert.False(steps.CanStart);
                Assert.True(steps.Run().IsCompleted);
                gate.SetResult(0);
                Rig.Wait(pass);
                Assert.Equal(1, syncs);
                // One sync, reported first as Working and then as Synced.
                Assert.Equal(new[] { StepOutcome.Working, StepOutcome.Synced }, outcomes.ToArray());

                // A launch owes a pass, which waits for the launch and then for the games.
                Assert.True(steps.BeginLaunch());
                Assert.True(steps.ResumeNeeded);
                // While the launch runs, Run does not sync.
                Rig.Wait(steps.Run());
                Assert.Equal(1, syncs);
                // Tick returns false while the launch is still running.
                Assert.False(Rig.Wait(steps.Tick()));
                steps.EndLaunch();
                // A second EndLaunch is tolerated, and LaunchRunning stays false.
                steps.EndLaunch();
                Assert.False(steps.LaunchRunning);
                rig.GamesOpen = true;
                // With games open, Tick still holds back the owed pass.
                Assert.False(Rig.Wait(steps.Tick()));
                rig.GamesOpen = false;
                // Recheck returning true means the install is already current: Tick reports the
                // owed pass handled without calling Sync.
                steps.Recheck = () => Task.FromResult(true);
                Assert.True(Rig.Wait(steps.Tick()));
                Assert.Equal(1, syncs);
                steps.Recheck = () => Task.FromResult(false);
                Assert.True(steps.BeginLaunch());
                steps.EndLaunch();
                // With Recheck false, the owed pass runs Sync, and the count goes from one to two.
                Assert.True(Rig.Wait(steps.Tick()));
                Assert.Equal(2, syncs);
                // Nothing is owed any more, so Tick returns false.
                Assert.False(Rig.Wait(steps.Tick()));

                // Games open at the start: the pass only looks, and a launch may still start.
                var look = new TaskCompletionSource<PeekResult>();
                steps.Look = () => look.Task;
                rig.GamesOpen = true;
                Task watching = steps.Run();
                // Mode reads 2 while the look-only pass waits on Look.
                Assert.Equal(2, steps.Mode);
                // A launch may start and end while the pass only looks.
                Assert.True(steps.BeginLaunch());
                steps.EndLaunch();
                // Current false means a newer release is waiting, so the pass ends Pending and
                // owes a resume.
                look.SetResult(new PeekResult { Current = false });
                Rig.Wait(watching);
                Assert.Equal(StepOutcome.Pending, outcomes.Last());
                Assert.True(steps.ResumeNeeded);

                // A failed pass clears what was owed.
                rig.GamesOpen = false;
                // Sync throws before returning a task, and Tick must still turn that into a Failed
                // outcome.
                steps.Sync = () => { throw new IOException("falhou"); };
                Assert.True(Rig.Wait(steps.Tick()));
                Assert.Equal(StepOutcome.Failed, outcomes.Last());
                Assert.False(steps.ResumeNeeded);
                // A failed pass clears the owed resume and sets Mode back to 0.
                Assert.Equal(0, steps.Mode);
            }
        }
    }
}
