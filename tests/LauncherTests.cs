/*
 * Covers the launcher's account menu, the character list and the Play button. It then calls
 * ClientSessions directly to check which launch data it rejects before any process starts. Menu
 * and Two are the shared setup. Menu resets the highlight with Home before stepping down, so a row
 * index means the same position however the menu was last left. Two signs a second account in
 * through the login portal, so switching, leaving and the VIP badge can be compared across two
 * sessions. I1 writes a shell script as the game executable and reads back the environment the
 * launcher gave it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DaldaRia.Tests
{
    // G, H and I: the account menu, the character list and Play, with the checks ClientSessions
    // makes before a game starts.
    public class LauncherTests
    {
        // Opens the menu from the account button and picks the row that many steps below the first.
        static void Menu(Rig rig, int row)
        {
            Rig.Click(Rig.Find<AccountButton>(rig.Window));
            var menu = Rig.Find<AccountMenu>(rig.Window);
            Assert.True(menu.IsOpen);
            Rig.Key(menu, Keys.Home);
            // Rows are counted from the top, and the account rows come first. The same action
            // therefore moves down one row for each extra account listed: sign-out is row 4 with
            // two accounts and row 3 with one, as G5 shows.
            for (int i = 0; i < row; i++) Rig.Key(menu, Keys.Down);
            Rig.Key(menu, Keys.Enter);
            Assert.False(menu.IsOpen);
        }

        /// <summary>
        /// Waits out both the flow's own work and any overview load, since an account switch can
        /// start either. A Failed overview also satisfies the condition.
        /// </summary>
        static void Idle(Rig rig) { Rig.Pump(() => !rig.Window.Flow.Busy && rig.Data.OverviewState != LoadState.Loading); }

        static List<string> Cards(Rig rig)
        {
            // Only visible choice cards that hold a character count. The create card and cards off
            // the current page are left out.
            return Rig.All(rig.Window).OfType<CharacterCard>().Where(card => card.Visible && card.Kind == CardKind.Choice && card.Character != null).Select(card => card.Character.Name).ToList();
        }

        // "ash" (session s1, VIP 5 days) and then "misty" (s2, VIP without end) signed in.
        static LauncherWindow Two(Rig rig)
        {
            var window = rig.SignedIn("Red");
            // One handler per route serves both accounts. Login tells them apart by the name in
            // the body; characters and account tell them apart by the Bearer token.
            rig.Net.On("POST /v1/login", call => Reply.Json(call.Body.Contains("misty") ? "{'status':'ok','session':'s2','account':'misty'}" : "{'status':'ok','session':'s1','account':'ash'}"));
            rig.Net.On("GET /v1/characters", call => Reply.Json(Rig.Roster(0, call.Headers["Authorization"] == "Bearer s2" ? "Lily" : "Red")));
            // vip_days -1 for the second session shows as "VIP sem fim" in G2, and 5 shows as "5
            // dias".
            rig.Net.On("GET /v1/account", call => Reply.Json("{'status':'ok','account':{'name':'x','vip_days':" + (call.Headers["Authorization"] == "Bearer s2" ? -1 : 5) + "}}"));
            // Row 2 opens the login screen for another account, as G3 checks.
            Menu(rig, 2);
            rig.Portal.Fill("account", "misty");
            rig.Portal.Fill("password", "pw");
            rig.Portal.Press();
            // The wait needs the new account to be current on the characters screen, not only the
            // login to finish.
            Rig.Pump(() => window.Flow.Screen == AccountScreen.Characters && window.Flow.Current.Name == "misty");
            Idle(rig);
            return window;
        }

        [Fact]
        public void G1_AccountButtonOpensAndClosesTheMenu()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                var menu = Rig.Find<AccountMenu>(window);
                var button = Rig.Find<AccountButton>(window);
                Rig.Click(button);
                Assert.True(menu.IsOpen);
                Rig.Click(button);
                Assert.False(menu.IsOpen);
                // Opened a third time, the menu is closed by the area change rather than by the
                // button.
                Rig.Click(button);
                window.ShowArea(Area.Novidades);
                Assert.False(menu.IsOpen);
            }
        }

        [Fact]
        public void G2_PickingAnotherAccountSwitchesToIt()
        {
            using (var rig = new Rig())
            {
                var window = Two(rig);
                Assert.Equal("VIP sem fim", Rig.Find<VipBadge>(window).Caption);
                Assert.Equal(new[] { "Lily" }, Cards(rig));
                Menu(rig, 0);
                Rig.Pump(() => window.Flow.Current.Name == "ash");
                Idle(rig);
                // Switching back reads the characters with the first account's token, not the
                // second's.
                Assert.Equal("Bearer s1", rig.Net.To("GET /v1/characters").Last().Headers["Authorization"]);
                Assert.Equal(new[] { "Red" }, Cards(rig));
                Assert.Equal("5 dias", Rig.Find<VipBadge>(window).Caption);
                Assert.True(Rig.Named(window, "ash").Visible);
            }
        }

        [Fact]
        public void G3_AddAccountOpensLoginWithCancel()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                Menu(rig, 2);
                Rig.Pump(() => window.Flow.Screen == AccountScreen.Login);
                Assert.True(Rig.Find<PortalView>(window).Visible);
                // The login form opens with an empty account field, not the current account's
                // name.
                Assert.Equal("", ((Dictionary<string, object>)rig.Portal.Inspect()["fields"])["account"]);
                Assert.True(Rig.Named(window, "Cancelar").Visible);

                // A panel built on a screen already open keeps what is typed there when the flow
                // changes.
                using (var portal = new PortalView(window.Flow))
                {
                    portal.Steps.Fill("account", "misty");
                    // Select changes the flow's current account while the panel stays built; the
                    // typed value must survive that.
                    window.Flow.Select("Red");
                    Assert.Equal("misty", ((Dictionary<string, object>)portal.Steps.Inspect()["fields"])["account"]);
                }
            }
        }

        [Fact]
        public void G4_MyAccountOpensTheAccountArea()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                Menu(rig, 1);
                Assert.True(Rig.Find<MyAccountView>(window).Visible);
                Assert.False(rig.Launcher.Visible);
            }
        }

        [Fact]
        public void G5_LeaveSignsOutAndMovesToTheNextAccount()
        {
            using (var rig = new Rig())
            {
                var window = Two(rig);
                // With two accounts, row 4 signs out the current one, and the flow moves to the
                // one that remains.
                Menu(rig, 4);
                Rig.Pump(() => window.Flow.Current.Name == "ash" && !window.Flow.Busy);
                Assert.Equal("Bearer s2", rig.Net.To("POST /v1/logout").Single().Headers["Authorization"]);
                // The signed-out account stays in the store with an empty session, but it leaves
                // the flow's account list.
                Assert.Equal("", rig.Store.Find("misty").Session);
                Assert.Equal(new[] { "ash" }, window.Flow.Accounts.Select(account => account.Name));

                Menu(rig, 3);
                Rig.Pump(() => window.Flow.Screen == AccountScreen.Login && !window.Flow.Busy);
                Assert.Null(window.Flow.Current);
                // The second sign-out is also posted with an empty body.
                Assert.Equal("0", rig.Net.To("POST /v1/logout").Last().Headers["Content-Length"]);
            }
        }

        [Fact]
        public void G6_ForgetAsksThenForgetsTheAccount()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                // Stores the account with session s1, which the forget later sends in its logout.
                rig.Store.SignedIn("ash", "", "s1", "d1", true);
                Menu(rig, 4);
                var confirm = Rig.Find<ConfirmOverlay>(window);
                Assert.Equal("Esquecer a conta ash neste computador?", confirm.Question);
                var accept = Rig.Named(confirm, "Esquecer conta");
                // A click right after the overlay opens is not taken, and the overlay stays open.
                Rig.Click(accept);
                Assert.True(confirm.Open);
                // After waiting longer than the double-click interval, the second click counts as
                // a separate press.
                Rig.Spin(SystemInformation.DoubleClickTime + 50);
                Rig.Click(accept);
                Rig.Pump(() => window.Flow.Screen == AccountScreen.Login && !window.Flow.Busy);
                Assert.False(confirm.Open);
                Assert.Null(rig.Store.Find("ash"));
                // Forgetting the last account removes the store file itself, not just its entry.
                Assert.False(File.Exists(Path.Combine(rig.Dir, "store", AccountStore.FileName)));
                Assert.Equal("Bearer s1", rig.Net.To("POST /v1/logout").Single().Headers["Authorization"]);
            }
        }

        [Fact]
        public void H1_ListShowsTheCharactersOrWhyNot()
        {
            using (var rig = new Rig())
            {
                rig.Limit = 6;
                var window = rig.SignedIn("Red", "Blue");
                Assert.Equal(new[] { "Red", "Blue" }, Cards(rig));
                var create = Rig.Find<CharacterCard>(window, card => card.Kind == CardKind.Create);
                Assert.True(create.Visible);
                // The create card's note counts characters against Limit: 2 of 6.
                Assert.Equal("2 de 6", create.Note);

                // A 503 empties the list and shows the retry button with UnavailableText, instead
                // of keeping the old cards.
                rig.Net.On("GET /v1/characters", "{'status':'error','code':'unavailable'}", 503);
                Rig.Click(Rig.Named(window, "Atualizar"));
                Idle(rig);
                Assert.Empty(Cards(rig));
                Assert.True(Rig.Named(window, "Tentar de novo").Visible);
                Assert.Equal(AccountFlow.UnavailableText, window.Flow.ErrorText);
            }
        }

        [Fact]
        public void H2_ChoosingACardFillsThePlayChoice()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red", "Blue", "Green");
                var choice = Rig.Find<PlayChoice>(window);
                Assert.Equal("Red", choice.Character);
                var blue = Rig.Find<CharacterCard>(window, card => card.Character != null && card.Character.Name == "Blue");
                Rig.Click(blue);
                Assert.Equal("Blue", window.Flow.Current.Selected);
                Assert.True(blue.Chosen);
                Assert.Equal("Blue", choice.Character);
                // Arrow keys on a card move the choice. Right from the second picks the third, and
                // Home returns to the first.
                Rig.Key(blue, Keys.Right);
                Assert.Equal("Green", choice.Character);
                Rig.Key(blue, Keys.Home);
                Assert.Equal("Red", choice.Character);
            }
        }

        [Fact]
        public void H3_PagesTurnOneCardAtATime()
        {
            using (var rig = new Rig())
            {
                // Eight characters, six shown at a time.
                var window = rig.SignedIn("Ana", "Bia", "Caio", "Duda", "Enzo", "Fabi", "Gabi", "Hugo");
                Assert.Equal(new[] { "Ana", "Bia", "Caio", "Duda", "Enzo", "Fabi" }, Cards(rig));
                var back = Rig.Named(window, "Personagens anteriores");
                Assert.False(back.Enabled);
                Rig.Click(Rig.Named(window, "Próximos personagens"));
                // The next button shifts by one card, not a whole page, so the view becomes the
                // second through the seventh.
                Assert.Equal(new[] { "Bia", "Caio", "Duda", "Enzo", "Fabi", "Gabi" }, Cards(rig));
                Rig.Click(back);
                Assert.Equal("Ana", Cards(rig).First());
                // Arrows past the edge turn the page too.
                Rig.Key(Rig.Find<CharacterCard>(window, card => card.Character != null && card.Character.Name == "Fabi"), Keys.End);
                // End from the last card on the page jumps to the last character, and the page
                // turns to show it.
                Assert.Equal("Hugo", Cards(rig).Last());
            }
        }

        [Fact]
        public void H4_ReloadReadsTheListAgain()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                // The 300 ms delay holds the reply back long enough to see the reload button
                // spinning.
                rig.Net.On("GET /v1/characters", call => new Reply { Body = Reply.Json(Rig.Roster(0, "Red", "Blue")).Body, Delay = 300 });
                var reload = (TextButton)Rig.Named(window, "Atualizar");
                Rig.Click(reload);
                Assert.True(reload.Spinning);
                Idle(rig);
                Assert.False(reload.Spinning);
                Assert.Equal(new[] { "Red", "Blue" }, Cards(rig));
                // Two reads: one from sign-in and one from the reload.
                Assert.Equal(2, rig.Net.To("GET /v1/characters").Count);
            }
        }

        [Fact]
        public void H5_CreateCharacterAddsItChosen()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                rig.Net.On("POST /v1/characters", "{'status':'ok','character':{'name':'Gold','level':1}}");
                Rig.Click(Rig.Find<CharacterCard>(window, card => card.Kind == CardKind.Create));
                Assert.Equal(AccountScreen.CreateCharacter, window.Flow.Screen);
                var form = rig.Launcher.Current;
                // The name is typed with spaces around it, and the posted body shows it trimmed.
                form.Fill("name", " Gold ");
                form.Press();
                // With no sex chosen the form stops locally. Every card in the form is marked
                // invalid and nothing is posted.
                Rig.Pump(() => window.Flow.ErrorField == "sex");
                Assert.All(Rig.All(form).OfType<CharacterCard>(), card => Assert.True(card.Invalid));
                Assert.Empty(rig.Net.To("POST /v1/characters"));

                // The list read after creating holds the new character, which becomes the selected
                // one and the Play choice.
                rig.Net.On("GET /v1/characters", Rig.Roster(0, "Red", "Gold"));
                form.Fill("sex", "f");
                form.Press();
                Rig.Pump(() => window.Flow.Screen == AccountScreen.Characters && !window.Flow.Busy);
                Assert.Equal("{\"name\":\"Gold\",\"sex\":\"f\"}", rig.Net.To("POST /v1/characters").Single().Body);
                Assert.Equal("Gold", window.Flow.Current.Selected);
                Assert.Equal(new[] { "Red", "Gold" }, Cards(rig));
                Assert.Equal("Gold", Rig.Find<PlayChoice>(window).Character);
            }
        }

        [Fact]
        public void I1_PlayStartsTheGameWithItsTicket()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                rig.Publish("r1");
                Rig.Wait(rig.Hook().Run());
                string game = Path.Combine(rig.Client, "otclient.exe"), seen = Path.Combine(rig.Dir, "app", "game-env.txt");
                // The script writes out only the variables whose names start with the launcher's
                // prefix or PO_TEST_, in any case and sorted, to game-env.txt one directory above
                // the client.
                File.WriteAllText(game, "#!/bin/sh\nenv | grep -iE '^(LANVEBEX|PO_TEST)_' | sort > ../game-env.txt\n");
                // Runs chmod to make the script executable, so this test needs a host where that
                // command exists.
                Process.Start(new ProcessStartInfo("chmod", "+x \"" + game + "\"") { UseShellExecute = false }).WaitForExit();
                rig.Net.On("POST /v1/play", "{'status':'ok','ticket':'0123456789abcdef0123456789abcdef','character':'Red','world':'Kanto','host':'game.example','port':7172}");
                var play = Rig.Named(window, "Jogar");

                // With an update pending and games open, Play is refused with PendingText before
                // any play request is sent.
                ClientSessions.UpdatePending = true;
                rig.GamesOpen = true;
                Rig.Click(play);
                Rig.Pump(() => window.Flow.ErrorCode.Length > 0 && !window.Flow.Busy);
                Assert.Equal(ClientSessions.PendingText, window.Flow.ErrorText);
                Assert.Empty(rig.Net.To("POST /v1/play"));

                ClientSessions.UpdatePending = rig.GamesOpen = false;
                long used = rig.Store.Find("ash").LastUsed;
                // Both names match the script's filter, yet neither shows up in the recorded file.
                // So the game gets only the variables the launcher sets, whatever the case of an
                // inherited name.
                Environment.SetEnvironmentVariable("LANVEBEX_STALE", "1");
                Environment.SetEnvironmentVariable("po_test_x", "1");
                try
                {
                    Rig.Click(play);
                    Rig.Pump(() => rig.Footer.StartsWith("Jogo aberto"));
                    // The game runs on its own, so the test waits for the file to hold the world
                    // line.
                    Rig.Pump(() => File.Exists(seen) && File.ReadAllText(seen).Contains("WORLD"));
                }
                finally
                {
                    // Cleared in finally, so a failed wait does not leave them set for later
                    // tests.
                    Environment.SetEnvironmentVariable("LANVEBEX_STALE", null);
                    Environment.SetEnvironmentVariable("po_test_x", null);
                }
                Assert.Equal("{\"character\":\"Red\"}", rig.Net.To("POST /v1/play").Single().Body);
                // The sorted lines are the asset token plus the character, host, port, ticket and
                // world from the play reply.
                Assert.Equal(new[] { "LANVEBEX_ASSET_TOKEN=ar1", "LANVEBEX_CHARACTER=Red", "LANVEBEX_GAME_HOST=game.example", "LANVEBEX_GAME_PORT=7172", "LANVEBEX_TICKET=0123456789abcdef0123456789abcdef", "LANVEBEX_WORLD=Kanto" },
                    File.ReadAllLines(seen));
                Assert.True(window.Flow.StartedProcess > 0);
                // A successful start moves the account's last-used time forward.
                Assert.True(rig.Store.Find("ash").LastUsed > used);
            }
        }

        [Fact]
        public void ClientSessions_RefusesBadLaunchDataBeforeStarting()
        {
            using (var rig = new Rig())
            {
                string ticket = "0123456789abcdef0123456789abcdef";
                // Each row breaks one argument of the valid call at the end: ticket one character
                // short, uppercase ticket, port 0 or 65536, a leading space, a double space, a
                // line separator or a lone surrogate in the name, a 21-character name, punctuation
                // in or 33 characters of world, a port in the host, an empty host, a dot in the
                // last argument, and a 13-character last argument.
                var bad = new[]
                {
                    new object[] { ticket.Substring(1), "Red", "Kanto", "game.example", 7172, "a1" },
                    new object[] { ticket.ToUpperInvariant(), "Red", "Kanto", "game.example", 7172, "a1" },
                    new object[] { ticket, "Red", "Kanto", "game.example", 0, "a1" },
                    new object[] { ticket, "Red", "Kanto", "game.example", 65536, "a1" },
                    new object[] { ticket, " Red", "Kanto", "game.example", 7172, "a1" },
                    new object[] { ticket, "Mr  Mime", "Kanto", "game.example", 7172, "a1" },
                    new object[] { ticket, "Red\u2028", "Kanto", "game.example", 7172, "a1" },
                    new object[] { ticket, "Red\uD800", "Kanto", "game.example", 7172, "a1" },
                    new object[] { ticket, new string('R', 21), "Kanto", "game.example", 7172, "a1" },
                    new object[] { ticket, "Red", "Kanto!", "game.example", 7172, "a1" },
                    new object[] { ticket, "Red", new string('K', 33), "game.example", 7172, "a1" },
                    new object[] { ticket, "Red", "Kanto", "game.example:1", 7172, "a1" },
                    new object[] { ticket, "Red", "Kanto", "", 7172, "a1" },
                    new object[] { ticket, "Red", "Kanto", "game.example", 7172, "a1.0" },
                    new object[] { ticket, "Red", "Kanto", "game.example", 7172, "a123456789012" },
                };
                // Every bad row must throw ArgumentException, so the checks run before any attempt
                // to start a process.
                foreach (var item in bad)
                    Assert.Throws<ArgumentException>(() => ClientSessions.Start((string)item[0], (string)item[1], (string)item[2], (string)item[3], (int)item[4], (string)item[5]));
                // Single spaces and a paired surrogate (an emoji) are accepted, so only unpaired
                // surrogate halves are refused.
                Assert.True(ClientSessions.ValidCharacter("Mr Mime \uD83D\uDE00"));
                // No game file there: past the checks, the start itself fails.
                Assert.Throws<System.ComponentModel.Win32Exception>(() => ClientSessions.Start(ticket, "Red", "Kanto", "game.example", 7172, "a1"));
            }
        }
    }
}
