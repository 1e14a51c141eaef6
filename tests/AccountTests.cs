/*
 * Drives the launcher window through the character sheet and the Minha conta area. Each test
 * scripts replies on rig.Net, clicks named controls, and then checks the controls on screen, the
 * state in rig.Data or rig.Security, and the requests recorded per route. Sheet, Mine and Section
 * are the shared ways in: each reaches a view and returns only once the view's first load is in
 * the state later assertions read. Confirm answers the ConfirmOverlay that the security actions
 * raise, so it goes after the click that asks and before any wait for that action's result. Every
 * test builds its own Rig inside using, so the scripted routes and recorded calls start fresh each
 * time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DaldaRia.Tests
{
    // J and K: the character sheet and Minha conta, through AccountData and SecurityFlow as the
    // window joins them.
    public class AccountTests
    {
        /// <summary>
        /// Detail reply for the sheet. J1 reads the town back through CharacterView.Facts as the
        /// "Cidade natal" fact, so changing the town here changes that expectation.
        /// </summary>
        const string Detail = "{'status':'ok','character':{'name':'Red','level':12,'town':'Pallet','profession':{'name':'Pesquisador','level':3}}}";
        /// <summary>
        /// Three entries, one for each place (team, daycare, depot). J2's chip counts of one each
        /// and the total of three come from this list, and only the first entry has a level.
        /// </summary>
        const string Pokemon = "{'status':'ok','pokemon':[{'place':'team','species':'Pikachu','level':5},{'place':'daycare','species':'Eevee'},{'place':'depot','species':'Onix'}]}";

        /// <summary>
        /// Registers both replies before the click, because the click starts the detail request at
        /// once. Returns only when DetailState is Ready, so callers can assert on loaded data. The
        /// pokemon route is ready for later tab switches; opening the sheet alone does not request
        /// it, as J1 shows.
        /// </summary>
        static CharacterView Sheet(Rig rig)
        {
            rig.Net.On("GET /v1/characters/detail", Detail);
            rig.Net.On("GET /v1/characters/pokemon", Pokemon);
            Rig.Click(Rig.Named(rig.Window, "Ver ficha de Red"));
            Rig.Pump(() => rig.Data.DetailState == LoadState.Ready);
            return Rig.Find<CharacterView>(rig.Window);
        }

        /// <summary>
        /// Waits for the view to be visible and the overview to be Ready. That way the account
        /// request has finished before a caller counts GET /v1/account calls.
        /// </summary>
        static MyAccountView Mine(Rig rig)
        {
            Rig.Click(Rig.Find<SideButton>(rig.Window, button => button.Area == Area.MinhaConta));
            var view = Rig.Find<MyAccountView>(rig.Window);
            Rig.Pump(() => view.Visible && rig.Data.OverviewState == LoadState.Ready);
            return view;
        }

        // Opens a section of Segurança and returns its pane.
        static SecurityPane Section(Rig rig, string name)
        {
            // Always starts again from Minha conta, then the Segurança tab, then the named
            // section. Single throws if the clicks left no visible SecurityPane, or more than one.
            Mine(rig);
            Rig.Click(Rig.Named(rig.Window, "Segurança"));
            Rig.Click(Rig.Named(rig.Window, name));
            return Rig.All(rig.Window).OfType<SecurityPane>().Single(pane => pane.Visible);
        }

        /// <summary>
        /// Fails with the question's text if no overlay opened, then checks the exact wording
        /// before answering yes. The tests wait for the guarded request only after this answer.
        /// </summary>
        static void Confirm(Rig rig, string question)
        {
            var confirm = Rig.Find<ConfirmOverlay>(rig.Window);
            Assert.True(confirm.Open, question + " was not asked");
            Assert.Equal(question, confirm.Question);
            confirm.Answer(true);
        }

        [Fact]
        public void J1_SheetOpensWithTheCharactersDetail()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                // A late detail: meanwhile the ticker redraws the Pokéball spinning beside
                // "Carregando a ficha..." in the identity panel, around 52,322.
                rig.Net.On("GET /v1/characters/detail", call => { Reply reply = Reply.Json(Detail); reply.Delay = 1000; return reply; });
                Rig.Click(Rig.Named(window, "Ver ficha de Red"));
                var sheet = Rig.Find<CharacterView>(window);
                var redrawn = new List<Rectangle>();
                // The first 100 ms pass before the handler is attached, so the list holds only
                // redraws made while the 1000 ms reply is still held back. The whole 300 ms of
                // spinning ends well before the reply arrives.
                Rig.Spin(100);
                sheet.Invalidated += (sender, e) => redrawn.Add(e.InvalidRect);
                Rig.Spin(200);
                Assert.Contains(redrawn, area => area.Contains(52, 322));
                Rig.Pump(() => rig.Data.DetailState == LoadState.Ready);
                Assert.True(sheet.Visible);
                Assert.False(rig.Launcher.Visible);
                Assert.Equal("Red", sheet.Character);
                Assert.Equal(CharacterView.Summary, sheet.Tab);
                Assert.True(Rig.Named(window, "Voltar para Início").Visible);
                // Only the name travels, as the query. Call.Route drops the query, which is why
                // the call is found under the bare path.
                Assert.Equal("/v1/characters/detail?name=Red", rig.Net.To("GET /v1/characters/detail").Single().Path);
                Assert.Contains(new KeyValuePair<string, string>("Cidade natal", "Pallet"), CharacterView.Facts(rig.Data.Detail));
                // The sheet opens on the summary tab, so no pokemon request is made yet.
                Assert.Empty(rig.Net.To("GET /v1/characters/pokemon"));
            }
        }

        [Fact]
        public void J2_PokemonTabLoadsTheListOnce()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                var sheet = Sheet(rig);
                Rig.Click(Rig.Named(window, "Pokémon"));
                Rig.Pump(() => rig.Data.PokemonState == LoadState.Ready);
                Assert.Equal(CharacterView.PokemonTab, sheet.Tab);
                // The order follows the reply, not the places: team, then daycare, then depot.
                Assert.Equal(new[] { "Pikachu", "Eevee", "Onix" }, rig.Data.Pokemon.Select(item => item.Species));
                Assert.True(Rig.Named(window, "Pokémon (3)").Visible);
                // The counts widen the filter chips; the row still runs with 8 px gaps.
                var chips = new[] { "Todos (3)", "Time (1)", "Day Care (1)", "Depósito (1)" }.Select(name => Rig.Named(window, name)).ToList();
                for (int i = 1; i < chips.Count; i++)
                    Assert.Equal(chips[i - 1].Right + 8, chips[i].Left);
                // Leaving the tab and coming back must reuse the loaded list. After the 50 ms spin
                // there is still a single pokemon request.
                Rig.Click(Rig.Named(window, "Resumo"));
                Rig.Click(Rig.Named(window, "Pokémon (3)"));
                Rig.Spin(50);
                Assert.Single(rig.Net.To("GET /v1/characters/pokemon"));
            }
        }

        [Fact]
        public void J3_ReloadReadsTheSheetAgain()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                var sheet = Sheet(rig);
                // On the summary tab a reload reads only the detail again. The wait needs the
                // second detail call and Ready together, so it cannot pass on the first load's
                // Ready.
                Rig.Click(sheet.Reload);
                Rig.Pump(() => rig.Net.To("GET /v1/characters/detail").Count == 2 && rig.Data.DetailState == LoadState.Ready);
                Assert.Empty(rig.Net.To("GET /v1/characters/pokemon"));
                // Once the pokemon tab is showing, a reload also reads the list. That is why the
                // next wait expects a second pokemon call.
                sheet.ShowTab(CharacterView.PokemonTab);
                Rig.Pump(() => rig.Data.PokemonState == LoadState.Ready);
                // This 404 reply replaces the detail handler. Its message is what DetailError must
                // carry after the failed reload.
                rig.Net.On("GET /v1/characters/detail", "{'status':'error','code':'character_not_found','message':'Personagem não encontrado.'}", 404);
                Rig.Click(sheet.Reload);
                // The list is still read again even though the detail fails.
                Rig.Pump(() => rig.Net.To("GET /v1/characters/pokemon").Count == 2 && rig.Data.DetailState == LoadState.Failed);
                Assert.Equal("Personagem não encontrado.", rig.Data.DetailError);
            }
        }

        [Fact]
        public void J4_BackLeavesTheSheetForTheList()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                var sheet = Sheet(rig);
                Rig.Click(Rig.Named(window, "Voltar para Início"));
                Assert.False(sheet.Visible);
                // Open must be false as well as Visible: the sheet is closed, not merely hidden
                // behind the launcher.
                Assert.False(sheet.Open);
                Assert.True(rig.Launcher.Visible);
            }
        }

        [Fact]
        public void K1_MyAccountOpensOnTheOverviewAndReloads()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                var view = Mine(rig);
                Assert.Equal(MyAccountView.Overview, view.Tab);
                // Account requests carry the sign-in session as a Bearer header.
                Assert.Equal("Bearer s1", rig.Net.To("GET /v1/account").Last().Headers["Authorization"]);
                // Counting first makes the wait independent of how many account reads sign-in and
                // opening the view already made.
                int before = rig.Net.To("GET /v1/account").Count;
                Rig.Click(view.Reload);
                Rig.Pump(() => rig.Net.To("GET /v1/account").Count == before + 1 && rig.Data.OverviewState == LoadState.Ready);
                Rig.Click(Rig.Named(window, "Personagens"));
                Assert.Equal(MyAccountView.Characters, view.Tab);
            }
        }

        [Fact]
        public void K2_OverviewShowsTheAccountCards()
        {
            using (var rig = new Rig())
            {
                // Limit 6 is what makes the characters card read "1 de 6".
                rig.Limit = 6;
                var window = rig.SignedIn("Red");
                Mine(rig);
                var cards = Rig.Find<OverviewTab>(window).Cards();
                // Card order is VIP, diamonds, creation date (formatted by Format.Created) and
                // characters against the limit.
                Assert.Equal(new[] { "VIP=5 dias", "Diamantes=120", "Conta criada em=" + Format.Created(1700000000), "Personagens=1 de 6" }, cards.Select(card => card.Label + "=" + card.Value));

                // vip_days 0 turns the VIP card into "Sem VIP". With no diamonds field that card
                // is dropped. With no created time the date is Created(0). With limit 0 the count
                // has no "de" part.
                rig.Net.On("GET /v1/account", "{'status':'ok','account':{'name':'ash','vip_days':0,'characters':2,'limit':0}}");
                Rig.Click(Rig.Find<MyAccountView>(window).Reload);
                Rig.Pump(() => rig.Data.Overview.Characters == 2);
                Assert.Equal(new[] { "VIP=Sem VIP", "Conta criada em=" + Format.Created(0), "Personagens=2" }, Rig.Find<OverviewTab>(window).Cards().Select(card => card.Label + "=" + card.Value));

                // A null account counts as a failed load and leaves no cards, rather than keeping
                // the previous ones.
                rig.Net.On("GET /v1/account", "{'status':'ok','account':null}");
                Rig.Click(Rig.Find<MyAccountView>(window).Reload);
                Rig.Pump(() => rig.Data.OverviewState == LoadState.Failed);
                Assert.Empty(Rig.Find<OverviewTab>(window).Cards());
            }
        }

        [Fact]
        public void K3_CharactersTabOpensTheSheetAndComesBack()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red", "Blue");
                var view = Mine(rig);
                Rig.Click(Rig.Named(window, "Personagens"));
                // The detail reply is registered after the tab switch but before the row click
                // that requests it.
                rig.Net.On("GET /v1/characters/detail", Detail);
                // Hidden rows and rows without a character are skipped, so only the visible row
                // for the first character matches.
                var row = Rig.Find<CharacterRow>(window, item => item.Visible && item.Character != null && item.Character.Name == "Red");
                Rig.Click(row);
                var sheet = Rig.Find<CharacterView>(window);
                Assert.True(sheet.Visible);
                // From records where the sheet was opened. The back button then reads "Voltar para
                // Minha conta" and returns to the Personagens tab instead of the launcher.
                Assert.Equal(Area.MinhaConta, sheet.From);
                Rig.Click(Rig.Named(window, "Voltar para Minha conta"));
                Assert.True(view.Visible);
                Assert.Equal(MyAccountView.Characters, view.Tab);
            }
        }

        [Fact]
        public void K4_PasswordChangeAsksAndKeepsTheNewSession()
        {
            using (var rig = new Rig())
            {
                rig.SignedIn("Red");
                rig.Net.On("POST /v1/account/password", "{'status':'ok','session':'s2'}");
                var pane = Section(rig, "Senha");
                pane.Fields["current"].Text = "old-pass";
                pane.Fields["password"].Text = "new-pass1";
                pane.Fields["password2"].Text = "new-pass2";
                // The confirmation field does not match. The flow marks password2 as the faulty
                // field, and no overlay asks, so nothing is posted.
                Rig.Click(Rig.Named(pane, "Trocar senha"));
                Assert.Equal("password2", rig.Security.Password.Field);
                Assert.False(Rig.Find<ConfirmOverlay>(rig.Window).Open);

                pane.Fields["password2"].Text = "new-pass1";
                Rig.Click(Rig.Named(pane, "Trocar senha"));
                Confirm(rig, "Trocar a senha da conta?");
                // A non-empty Info marks that the request has finished.
                Rig.Pump(() => rig.Security.Password.Info.Length > 0);
                // Only the current and new passwords are sent; the confirmation stays local.
                Assert.Equal("{\"current_password\":\"old-pass\",\"new_password\":\"new-pass1\"}", rig.Net.To("POST /v1/account/password").Single().Body);
                Assert.Equal(SecurityFlow.PasswordChanged, rig.Security.Password.Text);
                // The session returned by the change replaces the one stored for the account.
                Assert.Equal("s2", rig.Store.Find("ash").Session);
                // After success the current-password field is emptied.
                Assert.Equal("", pane.Fields["current"].Text);
            }
        }

        [Fact]
        public void K5_EmailChangeConfirmsBothAddresses()
        {
            using (var rig = new Rig())
            {
                rig.SignedIn("Red");
                // step counts confirm calls. The first confirm answers with the new address's
                // challenge, and the second finishes with a session.
                int step = 0;
                rig.Net.On("POST /v1/account/email", "{'status':'verify','challenge':'c1','step':'current','email_masked':'a***@x.com','wait':0}");
                rig.Net.On("POST /v1/account/email/confirm", call => Reply.Json(++step == 1
                    ? "{'status':'verify','challenge':'c2','step':'new','email_masked':'n***@y.com','wait':0}"
                    : "{'status':'ok','email_masked':'n***@y.com','session':'s3'}"));
                var pane = Section(rig, "E-mail");
                pane.Fields["email_password"].Text = "pw";
                // The address is typed with spaces around it, and the request body shows it
                // trimmed.
                pane.Fields["email"].Text = " new@y.com ";
                Rig.Click(Rig.Named(pane, "Enviar código"));
                Confirm(rig, "Trocar o e-mail da conta?");
                Rig.Pump(() => rig.Security.Step == EmailStep.Current && !rig.Security.Acting);
                Assert.Equal("{\"password\":\"pw\",\"new_email\":\"new@y.com\"}", rig.Net.To("POST /v1/account/email").Single().Body);
                Assert.Equal("a***@x.com", rig.Security.CodeEmail);
                var boxes = Rig.Find<CodeBoxes>(pane);
                // Pasting all six digits sends the code with no button press. The same boxes then
                // take the second code.
                boxes.Paste("111111");
                Rig.Pump(() => rig.Security.Step == EmailStep.New && !rig.Security.Acting);
                Assert.Equal("n***@y.com", rig.Security.CodeEmail);
                boxes.Paste("222222");
                Rig.Pump(() => rig.Security.Step == EmailStep.Done && !rig.Security.Acting);
                // The last confirm carries the second challenge, c2, with the second code.
                Assert.Equal("{\"challenge\":\"c2\",\"code\":\"222222\"}", rig.Net.To("POST /v1/account/email/confirm").Last().Body);
                Assert.StartsWith(SecurityFlow.EmailChanged, rig.Security.Email.Text);
                Assert.Equal("s3", rig.Store.Find("ash").Session);
            }
        }

        [Fact]
        public void K6_DevicesRemoveOneOrSignOutTheOthers()
        {
            using (var rig = new Rig())
            {
                rig.SignedIn("Red");
                // Device 7 is flagged as this computer and device 9 is the other one.
                rig.Net.On("GET /v1/account/devices", "{'status':'ok','devices':[{'id':7,'this':true,'approved_at':1700000000},{'id':9,'approved_at':1700000500}]}");
                rig.Net.On("POST /v1/account/devices/remove", "{'status':'ok','signed_out':false}");
                rig.Net.On("POST /v1/account/devices/others", "{'status':'ok','session':'s4','removed':3}");
                var pane = Section(rig, "Computadores");
                Rig.Pump(() => rig.Security.DevicesState == LoadState.Ready);
                Assert.Equal(new[] { 7, 9 }, rig.Security.Devices.Select(device => device.Id));

                var list = Rig.Find<DeviceList>(pane);
                pane.Fields["device_password"].Text = "pw";
                // Down moves the selection from the first device to the second, so Delete targets
                // id 9, as the request body shows.
                Rig.Key(list, Keys.Down);
                // OnKeyDown is called by name because it is protected. This sends the Delete key
                // straight to the list.
                Rig.Call(list, "OnKeyDown", new KeyEventArgs(Keys.Delete));
                Confirm(rig, "Remover o computador?");
                Rig.Pump(() => rig.Security.Machines.Info.Length > 0);
                Assert.Equal("{\"id\":9,\"password\":\"pw\"}", rig.Net.To("POST /v1/account/devices/remove").Single().Body);
                Assert.Equal(SecurityFlow.DeviceRemoved, rig.Security.Machines.Text);
                // After a removal the device list is read again, which makes a second devices
                // call.
                Rig.Pump(() => rig.Net.To("GET /v1/account/devices").Count == 2);

                pane.Fields["device_password"].Text = "pw";
                Rig.Click(Rig.Named(pane, "Sair dos outros"));
                Confirm(rig, "Sair dos outros computadores?");
                // The count in the message comes from "removed" in the reply.
                Rig.Pump(() => rig.Security.Machines.Text == "3 computadores saíram da conta.");
                Assert.Equal("s4", rig.Store.Find("ash").Session);
                // Signing out the other computers keeps this one signed in. The new session s4 is
                // stored and an account is still current.
                Assert.NotNull(rig.Window.Flow.Current);
            }
        }

        [Fact]
        public void K7_ActivityKeepsTheNewestTwenty()
        {
            using (var rig = new Rig())
            {
                rig.SignedIn("Red");
                // Builds 25 logins with times counting down, so index 0 is the newest and its ip
                // ends in .0.
                rig.Net.On("GET /v1/account/activity", "{'status':'ok','events':[" + string.Join(",", Enumerable.Range(0, 25).Select(i => "{'kind':'login','at':" + (1700000000 - i) + ",'ip':'10.0.0." + i + "'}")) + "]}");
                Section(rig, "Últimos acessos");
                Rig.Pump(() => rig.Security.ActivityState == LoadState.Ready);
                // Only 20 of the 25 are kept, newest first.
                Assert.Equal(20, rig.Security.Events.Count);
                Assert.Equal("10.0.0.0", rig.Security.Events[0].Ip);
                Assert.Equal("Entrada na conta", AccessList.Title(rig.Security.Events[0]));
            }
        }
    }
}
