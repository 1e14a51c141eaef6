/*
 * Drives the sign-in portal and AccountFlow through the rig. Each test scripts replies on the fake
 * network by method and path, fills portal fields by name, presses the main button, and pumps the
 * message loop until the flow reaches the expected screen and is no longer busy. Assertions read
 * the recorded calls, their bodies and headers, and the state left in AccountStore, the flow and
 * the visible controls. The later tests call AuthClient and AccountStore directly to pin how they
 * validate server replies and what survives on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DaldaRia.Tests
{
    // E and F: the sign-in portal and the remembered accounts, and the rules of AuthClient,
    // AccountFlow and AccountStore they rest on.
    public class PortalTests
    {
        /// <summary>
        /// Inspect reports the current step's field values by name. The tests check that the
        /// password reads 0 after a sign-in or an account creation.
        /// </summary>
        static Dictionary<string, object> Fields(Rig rig) { return (Dictionary<string, object>)rig.Portal.Inspect()["fields"]; }

        /// <summary>
        /// Waiting on the screen alone could let assertions run while the flow is still busy with
        /// its last request, so both conditions are required.
        /// </summary>
        static void Settle(Rig rig, AccountScreen screen) { Rig.Pump(() => rig.Window.Flow.Screen == screen && !rig.Window.Flow.Busy); }

        [Fact]
        public void E1_SignInOpensTheCharacterList()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                rig.Net.On("POST /v1/login", "{'status':'ok','session':'s1','account':'Ash','email_masked':'a***@x.com'}");
                rig.Net.On("GET /v1/characters", Rig.Roster(0, "Red", "Blue"));
                // The account is typed with spaces and lower case. The login body below expects it
                // trimmed, and the store lookup in upper case still finds it.
                rig.Portal.Fill("account", " ash ");
                rig.Portal.Fill("password", "pw");
                rig.Portal.Fill("remember", "true");
                rig.Portal.Press();
                Settle(rig, AccountScreen.Characters);

                var login = rig.Net.To("POST /v1/login").Single();
                Assert.Equal("{\"account\":\"ash\",\"password\":\"pw\"}", login.Body);
                // The login call carries the machine header but no Authorization. The session from
                // its reply then goes out as a bearer token on the roster request.
                Assert.Equal(Rig.Machine, login.Headers["X-LanveBex-Machine"]);
                Assert.False(login.Headers.ContainsKey("Authorization"));
                Assert.Equal("Bearer s1", rig.Net.To("GET /v1/characters").Single().Headers["Authorization"]);
                Assert.Equal(0, Fields(rig)["password"]);
                Assert.False(Rig.Find<PortalView>(window).Visible);
                Assert.True(Rig.Find<Sidebar>(window).Visible);
                // Only visible cards that hold a character are counted, since cards without one
                // may also be present.
                Assert.Equal(new[] { "Red", "Blue" }, Rig.All(window).OfType<CharacterCard>().Where(card => card.Visible && card.Character != null).Select(card => card.Character.Name));
                Assert.True(Rig.Named(window, "Ash").Visible);
                var stored = rig.Store.Find("ASH");
                Assert.Equal("s1", stored.Session);
                Assert.True(stored.Remember);
            }
        }

        [Fact]
        public void E2_CreateAccountChecksTheFormAndAsksForTheCode()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                rig.Net.On("POST /v1/accounts", "{'status':'verify','challenge':'c1','email_masked':'a***@x.com'}");
                rig.Portal.Fill("account", "ash");
                Rig.Click(Rig.Named(window, "Criar conta"));
                // The account typed on the login step carries over into the registration step.
                Assert.IsType<RegisterStep>(rig.Portal.Current);
                Assert.Equal("ash", Fields(rig)["account"]);
                rig.Portal.Fill("email", " ash@x.com ");
                rig.Portal.Fill("password", "abcdefgh");
                // The repeat differs in its last character. The first press must therefore mark
                // password2 and show the mismatch text.
                rig.Portal.Fill("repeat", "abcdefgX");
                rig.Portal.Fill("rules", "true");
                rig.Portal.Press();
                Rig.Pump(() => rig.Portal.Current.Marked().Contains("password2"));
                Assert.Equal("As senhas não são iguais.", window.Flow.ErrorText);

                rig.Portal.Fill("repeat", "abcdefgh");
                rig.Portal.Fill("rules", "false");
                rig.Portal.Press();
                // With the passwords matching but the rules unticked, only the rules field is
                // marked. The empty call list shows that neither failed check reached the network.
                Rig.Pump(() => rig.Portal.Current.Marked().SequenceEqual(new[] { "rules" }));
                Assert.Empty(rig.Net.Calls);

                rig.Portal.Fill("rules", "true");
                rig.Portal.Press();
                Settle(rig, AccountScreen.Code);
                // The email is sent trimmed and accept_rules as a boolean. The assertion compares
                // the exact string, so field order in the body matters.
                Assert.Equal("{\"account\":\"ash\",\"email\":\"ash@x.com\",\"password\":\"abcdefgh\",\"accept_rules\":true}", rig.Net.To("POST /v1/accounts").Single().Body);
                Assert.Equal("Confirme seu e-mail", Rig.Get(rig.Portal.Current, "Title"));
                Assert.Equal("Enviamos um código para a***@x.com.", window.Flow.CodeText);
                Assert.Equal(0, ((Dictionary<string, object>)Rig.Find<RegisterStep>(window).Inspect()["fields"])["password"]);
            }
        }

        [Fact]
        public void E3_CodeApprovesThisComputerAfterAWrongTry()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                // Stores a device token from an earlier sign-in. The login must send it, and the
                // flow clears it from the store while approval is pending.
                rig.Store.SignedIn("ash", "", "", "old-token", false);
                rig.Net.On("POST /v1/login", "{'status':'verify','challenge':'c1','reason':'device','email_masked':'a***@x.com'}");
                int tries = 0;
                // The first confirm is refused with two attempts left and the second succeeds, so
                // one test sees both the error text and the new device token.
                rig.Net.On("POST /v1/challenges/confirm", call => ++tries == 1
                    ? Reply.Json("{'status':'error','code':'invalid_code','message':'Código incorreto.','attempts_left':2}", 400)
                    : Reply.Json("{'status':'ok','session':'s1','device_token':'new-token','account':'ash'}"));
                rig.Net.On("GET /v1/characters", Rig.Roster(0, "Red"));
                rig.Portal.Fill("account", "ash");
                rig.Portal.Fill("password", "pw");
                rig.Portal.Press();
                Settle(rig, AccountScreen.Code);
                Assert.Contains("\"device_token\":\"old-token\"", rig.Net.To("POST /v1/login").Single().Body);
                Assert.Equal("", rig.Store.Find("ash").DeviceToken);
                Assert.Equal("Aprovar este computador", Rig.Get(rig.Portal.Current, "Title"));

                var boxes = Rig.Find<CodeBoxes>(rig.Portal.Current);
                // Paste submits with no button press. The pump waits for the error code and for
                // the flow to go idle.
                boxes.Paste("123-456");
                Rig.Pump(() => window.Flow.ErrorCode == "invalid_code" && !window.Flow.Busy);
                // The server's message is extended with the attempts_left count.
                Assert.Equal("Código incorreto. Restam 2 tentativas.", window.Flow.ErrorText);
                boxes.Paste("654321");
                Settle(rig, AccountScreen.Characters);
                Assert.Equal("{\"challenge\":\"c1\",\"code\":\"654321\"}", rig.Net.To("POST /v1/challenges/confirm").Last().Body);
                Assert.Equal("new-token", rig.Store.Find("ash").DeviceToken);
            }
        }

        [Fact]
        public void E4_ResendAsksForANewCodeAndWaits()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                // A wait of 0 on login lets resend be pressed at once. The resend reply's wait of
                // 60 then starts the countdown.
                rig.Net.On("POST /v1/login", "{'status':'verify','challenge':'c1','wait':0}");
                rig.Net.On("POST /v1/challenges/resend", "{'status':'sent','wait':60}");
                rig.Portal.Fill("account", "ash");
                rig.Portal.Fill("password", "pw");
                rig.Portal.Press();
                Settle(rig, AccountScreen.Code);
                Rig.Click(Rig.Named(window, "Reenviar código"));
                Rig.Pump(() => window.Flow.Info.Length > 0);
                Assert.Equal("{\"challenge\":\"c1\"}", rig.Net.To("POST /v1/challenges/resend").Single().Body);
                Assert.Equal("Enviamos um novo código.", window.Flow.Info);
                // The range allows one second to pass before the check. While the countdown runs,
                // the caption's count starts with 0 and the button stays disabled.
                Assert.InRange(window.Flow.ResendWait, 59, 60);
                var resend = Rig.Find<OutlineButton>(rig.Portal.Current);
                Assert.StartsWith("Reenviar código (0", resend.Caption);
                Assert.False(resend.Enabled);
            }
        }

        [Fact]
        public void E5_RecoverySignsInWithoutRemembering()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                // Recovery needs no password to start: it asks for a code, and the confirm call
                // carries the code with the new password.
                rig.Net.On("POST /v1/recovery", "{'status':'sent','challenge':'c9'}");
                rig.Net.On("POST /v1/recovery/confirm", "{'status':'ok','session':'s1','device_token':'d1','account':'ash'}");
                rig.Net.On("GET /v1/characters", Rig.Roster(0, "Red"));
                rig.Portal.Fill("account", "ash");
                Rig.Click(Rig.Named(window, "Esqueci a senha"));
                Assert.Equal("ash", Fields(rig)["account"]);
                rig.Portal.Press();
                Settle(rig, AccountScreen.RecoveryCode);
                // The text is worded the same whether or not the account exists.
                Assert.Equal("Se a conta existir, enviamos um código para o e-mail dela.", window.Flow.CodeText);
                Assert.Equal("Redefinir senha", Rig.Find<AccentButton>(rig.Portal.Current).Caption);
                rig.Portal.Fill("code", "12345678");
                rig.Portal.Fill("password", "nova-senha");
                rig.Portal.Fill("repeat", "nova-senha");
                rig.Portal.Press();
                Settle(rig, AccountScreen.Characters);
                Assert.Equal("{\"challenge\":\"c9\",\"code\":\"12345678\",\"new_password\":\"nova-senha\"}", rig.Net.To("POST /v1/recovery/confirm").Single().Body);
                var stored = rig.Store.Find("ash");
                // Recovery stores the device token but not Remember, and a store freshly opened
                // over the same folder finds no session. The session therefore never reaches the
                // file.
                Assert.False(stored.Remember);
                Assert.Equal("d1", stored.DeviceToken);
                Assert.Equal("", new AccountStore(Path.Combine(rig.Dir, "store")).Find("ash").Session);
            }
        }

        [Fact]
        public void E6_ReadyOffersTheFirstCharacterOrTheStart()
        {
            // Runs the whole sign-up twice, once per choice on the ready screen. Each run uses a
            // fresh rig, so the second sees nothing left by the first.
            foreach (var pick in new[] { Tuple.Create("Criar meu primeiro personagem", AccountScreen.CreateCharacter), Tuple.Create("Ir para o início", AccountScreen.Characters) })
                using (var rig = new Rig())
                {
                    var window = rig.Open();
                    rig.Net.On("POST /v1/accounts", "{'status':'verify','challenge':'c1','email_masked':'a***@x.com'}");
                    rig.Net.On("POST /v1/challenges/confirm", "{'status':'ok','session':'s1','device_token':'d1','account':'ash'}");
                    rig.Net.On("GET /v1/characters", Rig.Roster(3));
                    Rig.Click(Rig.Named(window, "Criar conta"));
                    foreach (var pair in new[] { "account=ash", "email=a@x.com", "password=abcdefgh", "repeat=abcdefgh", "rules=true" })
                        rig.Portal.Fill(pair.Split('=')[0], pair.Split('=')[1]);
                    rig.Portal.Press();
                    Settle(rig, AccountScreen.Code);
                    Rig.Find<CodeBoxes>(rig.Portal.Current).Paste("123456");
                    Settle(rig, AccountScreen.Ready);
                    Assert.Equal("Tudo pronto!", Rig.Get(rig.Portal.Current, "Title"));
                    Rig.Click(Rig.Named(window, pick.Item1));
                    Settle(rig, pick.Item2);
                    Assert.True(Rig.Find<Sidebar>(window).Visible);
                }
        }

        [Fact]
        public void E7_BackLinksReturnToLoginOrTheList()
        {
            using (var rig = new Rig())
            {
                var window = rig.SignedIn("Red");
                // Invokes the window's menu handler directly, adding an account from a window that
                // is already signed in.
                Rig.Call(window, "OnMenuAction", MenuAction.AddAccount);
                Settle(rig, AccountScreen.Login);
                Rig.Click(Rig.Named(window, "Criar conta"));
                Rig.Click(Rig.Named(window, "Já tenho conta"));
                Settle(rig, AccountScreen.Login);
                Rig.Click(Rig.Named(window, "Esqueci a senha"));
                Rig.Click(Rig.Named(window, "Voltar"));
                Settle(rig, AccountScreen.Login);
                // Cancel on login returns to the character list and keeps the current account,
                // since login was opened from a signed-in window.
                Rig.Click(Rig.Named(window, "Cancelar"));
                Settle(rig, AccountScreen.Characters);
                Assert.Equal("ash", window.Flow.Current.Name);
            }
        }

        [Fact]
        public void F1_StartupPicksTheLatestAccountThatAnswers()
        {
            using (var rig = new Rig())
            {
                // Four remembered accounts are stored, misty last. The fake server answers by
                // bearer token: ash and gary get a roster, brock an expired session and misty a
                // 503.
                rig.Store.SignedIn("brock", "", "s-brock", "", true);
                rig.Store.SignedIn("gary", "", "s-gary", "", true);
                rig.Store.SignedIn("ash", "a***@x.com", "s-ash", "", true);
                rig.Store.SignedIn("misty", "", "s-misty", "", true);
                rig.Net.On("GET /v1/characters", call =>
                {
                    var reply = call.Headers["Authorization"] == "Bearer s-ash" ? Reply.Json(Rig.Roster(0, "Red"))
                        : call.Headers["Authorization"] == "Bearer s-gary" ? Reply.Json(Rig.Roster(0, "Blue"))
                        : call.Headers["Authorization"] == "Bearer s-brock" ? Reply.Json("{'status':'error','code':'session_expired','message':'Sessão expirada.'}", 401)
                        : Reply.Json("{'status':'error','code':'unavailable'}", 503);
                    // Loopback answers fast enough to finish Start before it returns.
                    reply.Delay = 100;
                    return reply;
                });
                var window = rig.Open();
                // Start is not awaited at once, so the in-between state is visible: Verifying is
                // set and the form is prefilled with the last stored account before any reply.
                Task start = window.Flow.Start();
                Assert.True(window.Flow.Verifying);
                Assert.Equal("misty", Fields(rig)["account"]);
                Rig.Wait(start);
                // misty fails only with 503, so it stays with its session and is marked Offline.
                // brock's 401 clears its session. ash, stored after gary, is chosen from the two
                // that answered, and all four are asked.
                Assert.Equal(AccountScreen.Characters, window.Flow.Screen);
                Assert.Equal("ash", window.Flow.Current.Name);
                Assert.True(window.Flow.Accounts.Single(account => account.Name == "misty").Offline);
                Assert.Equal("s-misty", rig.Store.Find("misty").Session);
                Assert.Equal("", rig.Store.Find("brock").Session);
                Assert.Equal(4, rig.Net.To("GET /v1/characters").Count);
            }
        }

        [Fact]
        public void AccountFlow_ShowsRefusalsOnTheirFieldsAndHoldsOffWhileBlocked()
        {
            using (var rig = new Rig())
            {
                var window = rig.Open();
                rig.Portal.Fill("account", "ash");
                rig.Portal.Press();
                // Pressing with no password marks only that field and sends nothing.
                Rig.Pump(() => rig.Portal.Current.Marked().SequenceEqual(new[] { "password" }));
                Assert.Equal("Informe a senha.", window.Flow.ErrorText);
                Assert.Empty(rig.Net.Calls);

                // Four refusals in turn. An account_taken with an empty message falls back to a
                // generic text and marks account. wrong_password shows the server's text on its
                // named field. 503 shows UnavailableText with no mark. blocked with wait 90 shows
                // a countdown from 01:30 and disables Entrar.
                var answers = new Queue<Reply>(new[]
                {
                    Reply.Json("{'status':'error','code':'account_taken','message':''}", 409),
                    Reply.Json("{'status':'error','code':'wrong_password','message':'Senha errada.','field':'password'}", 401),
                    Reply.Json("{'status':'error','code':'unavailable'}", 503),
                    Reply.Json("{'status':'error','code':'blocked','message':'Muitas tentativas.','wait':90}", 429),
                });
                // Slow enough that Login returns before its answer, as on a real network: a
                // sign-in finished within Login would have its mark wiped by the password reset.
                rig.Net.On("POST /v1/login", call => { var reply = answers.Dequeue(); reply.Delay = 50; return reply; });
                var seen = new List<string>();
                for (int i = 0; i < 4; i++)
                {
                    rig.Portal.Fill("password", "pw");
                    rig.Portal.Press();
                    // Each round waits for its own call to be recorded and for the flow to go idle
                    // before reading the error and marks.
                    Rig.Pump(() => rig.Net.Calls.Count == i + 1 && !window.Flow.Busy);
                    seen.Add(window.Flow.ErrorText + "|" + string.Join(",", rig.Portal.Current.Marked()));
                }
                Assert.Equal("Não foi possível concluir. Tente de novo.|account", seen[0]);
                Assert.Equal("Senha errada.|password", seen[1]);
                Assert.Equal(AccountFlow.UnavailableText + "|", seen[2]);
                // Only the minutes are fixed here, since by the time of the check 01:30 may
                // already read 01:29.
                Assert.StartsWith("Muitas tentativas. Tente de novo em 01:", seen[3]);
                Assert.False(Rig.Named(window, "Entrar").Enabled);
                // While blocked, a press sends nothing: after spinning the loop, the call count is
                // still four.
                rig.Portal.Press();
                Rig.Spin(50);
                Assert.Equal(4, rig.Net.Calls.Count);
            }
        }

        /// <summary>
        /// Serves one fixed reply to every login and calls AuthClient directly, disposing the
        /// client after each call.
        /// </summary>
        static AuthResult Login(Rig rig, Reply reply)
        {
            rig.Net.On("POST /v1/login", call => reply);
            using (var client = new AuthClient(rig.Net.Url)) return Rig.Wait(client.Login("ash", "pw", ""));
        }

        /// <summary>
        /// Sends the bytes exactly as given, for bodies that must not pass through the JSON helper.
        /// </summary>
        static Reply Raw(byte[] body, int status = 200) { return new Reply { Status = status, Body = body }; }

        [Fact]
        public void AuthClient_EnvelopeFollowsTheContract()
        {
            var utf8 = Encoding.UTF8;
            // Each case pairs a reply with the result it must give: the kind, or for errors the
            // code and message. A reply that breaks the envelope reduces to Unavailable. Such
            // replies include an empty, null or missing session or account, a verify without
            // challenge, an unknown status, an error with 200, an ok with 400, a redirect, an
            // array, a control character in the account, a 33-character account, or a body past
            // the size limit.
            var cases = new List<Tuple<Reply, string>>
            {
                Tuple.Create(Reply.Json("{'status':'ok','session':'s','account':'ash'}"), "Ok"),
                Tuple.Create(Reply.Json("{'status':'verify','challenge':'c'}"), "Verify"),
                Tuple.Create(Reply.Json("{'status':'ok','session':'','account':'ash'}"), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'ok','session':null,'account':'ash'}"), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'ok','session':'s'}"), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'verify'}"), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'sent'}"), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'ok','session':'s','account':'a\\u0007b'}"), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'ok','session':'s','account':'" + new string('a', 33) + "'}"), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'error','code':'blocked'}"), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'ok','session':'s','account':'ash'}", 400), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'error','code':''}", 400), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'error','code':'unavailable'}", 503), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'error','code':'maintenance','message':'Em manutenção.'}", 503), "Error maintenance Em manutenção."),
                Tuple.Create(Reply.Json("{'status':'error','code':'rate_limited','message':'Calma.\\u0000','wait':30,'attempts_left':2.5,'field':'password'}", 429), "Error rate_limited Calma. 30 2 password"),
                Tuple.Create(Reply.Json("{'status':'ok','session':'s','account':'ash'}", 302), "Unavailable"),
                Tuple.Create(Reply.Json("[{'status':'ok'}]"), "Unavailable"),
                Tuple.Create(Raw(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(utf8.GetBytes("{\"status\":\"ok\",\"session\":\"s\",\"account\":\"ash\"}")).ToArray()), "Unavailable"),
                Tuple.Create(Raw(utf8.GetBytes("{\"status\":\"ok\",\"session\":\"s\",\"account\":\"a").Concat(new byte[] { 0xC3, 0x28 }).Concat(utf8.GetBytes("\"}")).ToArray()), "Unavailable"),
                Tuple.Create(Reply.Json("{'status':'ok','session':'s','account':'ash','pad':'" + new string('x', 65536) + "'}"), "Unavailable"),
            };
            using (var rig = new Rig())
                foreach (var item in cases)
                {
                    AuthResult result = Login(rig, item.Item1);
                    // Wait, attempts left and field are printed only when wait is present. The
                    // rate_limited case shows the rules: the trailing control character is dropped
                    // from the message, and 2.5 attempts becomes 2.
                    string seen = result.Kind == AuthKind.Error ? "Error " + result.Code + " " + result.Message + (result.Wait.HasValue ? " " + result.Wait + " " + result.AttemptsLeft + " " + result.Field : "") : result.Kind.ToString();
                    string sent = Encoding.UTF8.GetString(item.Item1.Body);
                    // The failure message names the status, the start of the body and the result
                    // seen.
                    Assert.True(item.Item2 == seen, item.Item1.Status + " " + sent.Substring(0, Math.Min(80, sent.Length)) + " gave " + seen);
                }
        }

        [Fact]
        public void AuthClient_EndpointChecksRejectBadPayloads()
        {
            using (var rig = new Rig())
            using (var client = new AuthClient(rig.Net.Url))
            {
                // The constructor rejects a plain-http address and one carrying user info, while
                // the rig's own address is accepted.
                Assert.Throws<ArgumentException>(() => new AuthClient("http://localhost:1"));
                Assert.Throws<ArgumentException>(() => new AuthClient("https://user@account.launcher.example"));
                // An empty session and a name with a leading space are refused before any request,
                // as the empty call list confirms.
                Assert.Equal("session_expired", Rig.Wait(client.Characters("")).Code);
                Assert.Equal("character_not_found", Rig.Wait(client.CharacterDetail("s", " Red")).Code);
                Assert.Empty(rig.Net.Calls);

                string ticket = "0123456789abcdef0123456789abcdef";
                // play reports only the kind. Each case after the first changes one field of a
                // good reply: an upper-case ticket, port 65536, a space in the host, or a
                // semicolon in the world.
                Func<string, AuthKind> play = json => { rig.Net.On("POST /v1/play", json); return Rig.Wait(client.Play("s", "Red")).Kind; };
                Assert.Equal(AuthKind.Ok, play("{'status':'ok','ticket':'" + ticket + "','character':'Red','world':'Kanto 1','host':'game.example','port':7172}"));
                Assert.Equal(AuthKind.Unavailable, play("{'status':'ok','ticket':'" + ticket.ToUpperInvariant() + "','character':'Red','world':'Kanto','host':'game.example','port':7172}"));
                Assert.Equal(AuthKind.Unavailable, play("{'status':'ok','ticket':'" + ticket + "','character':'Red','world':'Kanto','host':'game.example','port':65536}"));
                Assert.Equal(AuthKind.Unavailable, play("{'status':'ok','ticket':'" + ticket + "','character':'Red','world':'Kanto','host':'game example','port':7172}"));
                Assert.Equal(AuthKind.Unavailable, play("{'status':'ok','ticket':'" + ticket + "','character':'Red','world':'Kanto;1','host':'game.example','port':7172}"));
                Assert.Equal("Bearer s", rig.Net.To("POST /v1/play").First().Headers["Authorization"]);

                // Malformed characters are dropped one by one, here a name with a leading space
                // and a level given as a string, while the rest survive. A character that is a
                // bare string fails the whole list instead.
                rig.Net.On("GET /v1/characters", "{'status':'ok','limit':4,'characters':[{'name':'Red'},{'name':' Bad'},{'name':'Blue','level':'9'}]}");
                var roster = Rig.Wait(client.Characters("s"));
                Assert.Equal(new[] { "Red", "Blue" }, roster.Characters.Select(item => item.Name));
                Assert.Equal(4, roster.Limit);
                rig.Net.On("GET /v1/characters", "{'status':'ok','characters':[{'name':'Red'},'Blue']}");
                Assert.Equal(AuthKind.Unavailable, Rig.Wait(client.Characters("s")).Kind);

                // The detail must name the character asked for in the same case. A name with a
                // space is sent percent-encoded as %20.
                rig.Net.On("GET /v1/characters/detail", "{'status':'ok','character':{'name':'red'}}");
                Assert.Equal(AuthKind.Unavailable, Rig.Wait(client.CharacterDetail("s", "Red")).Kind);
                Rig.Wait(client.CharacterDetail("s", "Mr Mime"));
                Assert.Equal("/v1/characters/detail?name=Mr%20Mime", rig.Net.To("GET /v1/characters/detail").Last().Path);
                // A bare ok to a device removal and a device list holding id 0 are both expected
                // to give Unavailable.
                rig.Net.On("POST /v1/account/devices/remove", "{'status':'ok'}");
                Assert.Equal(AuthKind.Unavailable, Rig.Wait(client.RemoveDevice("s", 3, "pw")).Kind);
                rig.Net.On("GET /v1/account/devices", "{'status':'ok','devices':[{'id':0}]}");
                Assert.Equal(AuthKind.Unavailable, Rig.Wait(client.Devices("s")).Kind);

                // The body has 1500 entries with 40-character species. The pokemon list is cut to
                // 500, while the same body read as activity fails outright.
                string many = "{'status':'ok','pokemon':[" + string.Join(",", Enumerable.Repeat("{'place':'depot','species':'" + new string('p', 40) + "'}", 1500)) + "]}";
                rig.Net.On("GET /v1/characters/pokemon", many);
                Assert.Equal(500, Rig.Wait(client.CharacterPokemon("s", "Red")).Pokemon.Count);
                rig.Net.On("GET /v1/account/activity", many.Replace("pokemon", "events"));
                Assert.Equal(AuthKind.Unavailable, Rig.Wait(client.Activity("s")).Kind);
            }
        }

        [Fact]
        public void AccountStore_KeepsOnlyWhatMayPersistAndMergesAFileItCouldNotRead()
        {
            using (var rig = new Rig())
            {
                // reopen reads the folder afresh, so it shows only what reached the file.
                string folder = Path.Combine(rig.Dir, "store");
                Func<AccountStore> reopen = () => new AccountStore(folder);
                // ash is remembered, brock is not remembered but has a device token, and misty has
                // neither. So misty leaves no row, brock keeps only its token, and ash keeps its
                // session. Lookups ignore case and surrounding spaces.
                rig.Store.SignedIn("ash", "a***@x.com", "s1", "d1", true);
                rig.Store.SignedIn("brock", "b***@x.com", "s2", "b1", false);
                rig.Store.SignedIn("misty", "", "s3", "", false);
                var read = reopen();
                Assert.Equal(new[] { "ash", "brock" }, read.All().Select(item => item.Account));
                Assert.Equal("s1", read.Find(" ASH ").Session);
                Assert.Equal("", read.Find("brock").Session);
                Assert.Equal("b1", read.Find("brock").DeviceToken);

                // RemoveSession keeps the row and its device token, while Forget deletes the row.
                rig.Store.RemoveSession("ash");
                rig.Store.Forget("brock");
                read = reopen();
                Assert.Equal("", read.Find("ash").Session);
                Assert.Equal("d1", read.Find("ash").DeviceToken);
                Assert.Null(read.Find("brock"));

                // A second launcher that found the file busy merges it on its next save: its own
                // sign-in wins, the file fills what it lacks, and its forgotten rows stay gone.
                rig.Store.SignedIn("brock", "b***@x.com", "s2", "b1", true);
                string file = Path.Combine(folder, AccountStore.FileName);
                AccountStore late;
                // With the file held open and no sharing allowed, the late store reads nothing,
                // and its sign-in is made while the lock still holds.
                using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    late = reopen();
                    Assert.Empty(late.All());
                    late.SignedIn("ash", "", "s9", "", true);
                }
                // Forget is the late store's first save after the lock is released. The merged
                // file keeps ash with the late session s9 plus the file's device token and masked
                // email, and brock stays removed.
                late.Forget("brock");
                read = reopen();
                Assert.Equal(new[] { "ash" }, read.All().Select(item => item.Account));
                Assert.Equal("s9", read.Find("ash").Session);
                Assert.Equal("d1", read.Find("ash").DeviceToken);
                Assert.Equal("a***@x.com", read.Find("ash").EmailMasked);

                // A file that no longer unseals is dropped, not trusted.
                File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
                // Opening the store alone deletes the unreadable file, before any save.
                Assert.Empty(reopen().All());
                Assert.False(File.Exists(file));
            }
        }
    }
}
