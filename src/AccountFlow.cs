/*
 * Holds the state of an account sign-in screen (current screen, error text and countdowns, pending
 * e-mail code, the list of signed accounts) and runs each user action through AuthClient, saving
 * sessions in AccountStore. Public actions go through Guarded, which sets Busy, clears messages,
 * raises Changed before and after, and turns any exception into the "unavailable" error, so a
 * second guarded action started meanwhile is dropped. Start checks every remembered session in
 * parallel and, unless the user already acted, opens the most recently used account that answered.
 * Requests that can race with session rotation capture the stored session first and expire the
 * account only if Holds says that session is still the stored one. The accounts list is read and
 * written mostly under lock(accounts); the other fields are set without locks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace DaldaRia
{
    // Regras da tela de contas. Duas operações nunca andam juntas.
    internal sealed class AccountFlow
    {
        /// <summary>
        /// Shown by Fail for unavailable results, by GuardedAsync for any exception, and by Play
        /// when starting the game throws ArgumentException.
        /// </summary>
        public const string UnavailableText = "Não foi possível falar com o serviço de contas. Tente de novo em instantes.";
        public const string RulesUrl = "https://lanvebex.example";
        const string GenericText = "Não foi possível concluir. Tente de novo.";
        public const string ListNotRefreshedText = "Personagem criado. Não foi possível atualizar a lista agora. Use Atualizar.";
        public const string VerifyingText = "Verificando suas contas...";
        public const string SessionEndedText = "Sua sessão terminou. Entre de novo.";

        /// <summary>
        /// Already-completed task returned by actions that stop before reaching Guarded, so callers
        /// can always await the result.
        /// </summary>
        static readonly Task Done = Task.FromResult(0);
        readonly AuthClient client;
        readonly AccountStore store;
        /// <summary>
        /// Accounts hands out a copy of this list taken under the lock; CheckRemembered clears and
        /// refills it in place while sorting.
        /// </summary>
        readonly List<SignedAccount> accounts = new List<SignedAccount>();

        /// <summary>
        /// Deadline in the milliseconds of Now(); 0 means no error countdown.
        /// </summary>
        long errorUntil; // cronômetro monotônico; mexer na hora não perdoa tentativa.
        /// <summary>
        /// Deadline for the resend button, also in Now() milliseconds.
        /// </summary>
        long resendUntil;
        /// <summary>
        /// Token of the pending e-mail code, set by Pending or StartRecovery and sent back by
        /// Confirm, Resend and FinishRecovery; empty means no code is pending, and SignedInAndEnter
        /// clears it.
        /// </summary>
        string challenge = "";
        /// <summary>
        /// Remember choice carried from Login until the code is confirmed, then passed to
        /// store.SignedIn; recovery forces it to false.
        /// </summary>
        bool remember;
        /// <summary>
        /// Set by every guarded action, Go and Back; once true, Start stops changing the prefill
        /// and the screen.
        /// </summary>
        bool userActed;
        /// <summary>
        /// Starts as an empty delegate so tick() can be called without a null check; Changed adds
        /// and removes handlers on it.
        /// </summary>
        Action tick = delegate { };
        /// <summary>
        /// Count per account of in-flight Call requests made with renews=true; while it is above
        /// zero Holds answers false, so a session_expired reply elsewhere does not delete a session
        /// that is being renewed.
        /// </summary>
        readonly Dictionary<SignedAccount, int> renewing = new Dictionary<SignedAccount, int>();

        public AccountFlow(AuthClient client, AccountStore store)
        {
            this.client = client;
            this.store = store;
            // String state starts empty, not null, so the Length checks and concatenations below
            // work before any error.
            Prefill = ErrorCode = ErrorMessage = ErrorField = Info = Notice = ChallengeEmail = ChallengeReason = "";
        }

        public event Action Changed { add { tick += value; } remove { tick -= value; } }

        public AccountScreen Screen { get; private set; }
        public SignedAccount Current { get; private set; }
        public string Prefill { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public string ErrorField { get; private set; }
        public int? AttemptsLeft { get; private set; }
        public string Info { get; private set; }
        public string Notice { get; private set; }
        /// <summary>
        /// Goes up on every SetError, so observers can tell a repeated identical error from the
        /// earlier one.
        /// </summary>
        public int ErrorSerial { get; private set; }
        public bool Busy { get; private set; }
        public string ChallengeEmail { get; private set; }
        public string ChallengeReason { get; private set; }
        public bool Verifying { get; private set; }

        /// <summary>
        /// Goes up on every SetPrefill, including navigations that keep the same prefill.
        /// </summary>
        public int OpenSerial { get; private set; }
        /// <summary>
        /// Counts only Login, Register and FinishRecovery requests sent to the service.
        /// </summary>
        public int Requests { get; private set; }
        public List<SignedAccount> Accounts { get { lock (accounts) return accounts.ToList(); } }

        public int ErrorWait { get { return Remaining(errorUntil); } }
        public int ResendWait { get { return Remaining(resendUntil); } }
        /// <summary>
        /// Submit stays off while an action runs or an error countdown is still above zero.
        /// </summary>
        public bool SubmitEnabled { get { return !Busy && ErrorWait == 0; } }
        /// <summary>
        /// &amp;&amp; binds tighter than ||: an error countdown counts on any screen, a resend
        /// countdown only on the two code screens.
        /// </summary>
        public bool HasClock { get { return ErrorWait > 0 || (Screen == AccountScreen.Code || Screen == AccountScreen.RecoveryCode) && ResendWait > 0; } }

        public string ErrorText
        {
            get
            {
                string text = ErrorMessage;
                // The attempts hint is added only to invalid_code with a positive count: 3 gives "
                // Restam 3 tentativas.", 1 gives the singular form, 0 or null adds nothing.
                if (ErrorCode == "invalid_code" && AttemptsLeft != null && AttemptsLeft.Value > 0)
                {
                    text += AttemptsLeft.Value == 1 ? " Resta 1 tentativa." : " Restam " + AttemptsLeft.Value + " tentativas.";
                }
                // The wait is appended as mm:ss; ErrorWait 75 gives "Tente de novo em 01:15.".
                return ErrorWait > 0 ? text + " Tente de novo em " + Countdown(ErrorWait) + "." : text;
            }
        }

        public string CodeText
        {
            get
            {
                // For recovery no address is shown; any other reason shows the masked e-mail kept
                // by Pending.
                return ChallengeReason == "recovery"
                    ? "Se a conta existir, enviamos um código para o e-mail dela."
                    : "Enviamos um código para " + ChallengeEmail + ".";
            }
        }

        // Monotônico.
        internal static long Now()
        {
            // Stopwatch ticks converted to milliseconds, multiplying before dividing to keep
            // precision: with Frequency 10,000,000 a timestamp of 25,000,000 gives 2500.
            return Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency;
        }

        internal static int Remaining(long until)
        {
            long left = until - Now();
            // Rounds up to whole seconds, so the countdown never shows 0 early: 1001 ms left gives
            // 2, 1000 gives 1, zero or negative gives 0.
            return left > 0 ? (int)((left + 999) / 1000) : 0;
        }

        public static string Countdown(int seconds)
        {
            // 125 gives "02:05"; minutes are not capped, so 6000 gives "100:00".
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>
        /// Lower-case key for each screen; Login and any value not listed fall to "login".
        /// </summary>
        public static string ScreenName(AccountScreen screen)
        {
            switch (screen)
            {
                case AccountScreen.Register: return "register";
                case AccountScreen.Code: return "code";
                case AccountScreen.Recovery: return "recovery";
                case AccountScreen.RecoveryCode: return "recovery_code";
                case AccountScreen.Characters: return "characters";
                case AccountScreen.CreateCharacter: return "create_character";
                case AccountScreen.Ready: return "ready";
                default: return "login";
            }
        }

        /// <summary>
        /// Resets messages, attempts and the error deadline; ErrorSerial and the resend deadline
        /// are kept.
        /// </summary>
        void Clear() { ErrorCode = ErrorMessage = ErrorField = Info = Notice = ""; AttemptsLeft = null; errorUntil = 0; }
        void SetError(string code, string message, string field, int wait)
        {
            // Clearing first drops any old Info, Notice or attempts count; a wait of 0 leaves
            // errorUntil at the 0 set by Clear, otherwise the seconds become a deadline, e.g. 30
            // gives Now() + 30000.
            Clear();
            ErrorCode = code;
            ErrorMessage = message;
            ErrorField = field ?? "";
            ErrorSerial++;
            if (wait > 0) errorUntil = Now() + wait * 1000L;
        }

        void Fail(AuthResult result)
        {
            // Unavailable results always use the local text, whatever message the service sent.
            if (result.IsUnavailable) { SetError("unavailable", UnavailableText, "", 0); return; }
            // Only blocked and rate_limited start an error countdown, using the service's Wait or
            // 0 when it sent none.
            bool limited = result.Code == "blocked" || result.Code == "rate_limited";
            // The service's field wins; otherwise name and account errors are mapped from the
            // code, and anything else has no field.
            string field = result.Field.Length > 0
                ? result.Field
                : result.Code == "name_not_allowed" || result.Code == "character_taken"
                    ? "name"
                    : result.Code == "account_taken" ? "account" : "";
            SetError(result.Code, result.Message.Length > 0 ? result.Message : GenericText, field, limited ? result.Wait ?? 0 : 0);
            // Set after SetError because SetError's Clear resets AttemptsLeft to null.
            AttemptsLeft = result.AttemptsLeft;
        }

        // Sessão atual da conta, vinda do armazenamento com a rotação em dia.
        string SessionOf(SignedAccount account) { var item = store.Find(account.Name); return item != null ? item.Session : ""; }

        /// <summary>
        /// True only when no renewing request is in flight for the account and the stored session
        /// still equals the one the request used; callers check it before expiring an account on
        /// session_expired.
        /// </summary>
        bool Holds(SignedAccount account, string used)
        {
            lock (renewing)
            {
                int count; if (renewing.TryGetValue(account, out count) && count > 0) return false;
            }
            return SessionOf(account) == used;
        }

        /// <summary>
        /// step is +1 when a renewing request starts and -1 when it ends; the entry is removed at
        /// zero, so the dictionary only holds active counts.
        /// </summary>
        void Renewing(SignedAccount account, int step)
        {
            lock (renewing)
            {
                int count; renewing.TryGetValue(account, out count);
                count += step;
                if (count > 0) renewing[account] = count; else renewing.Remove(account);
            }
        }

        /// <summary>
        /// Error reported when the session changed while a request was in flight, instead of ending
        /// the newer session.
        /// </summary>
        static AuthResult Replaced() { return AuthResult.Fail(AuthKind.Error, "session_changed", GenericText); }

        /// <summary>
        /// Ends a session on the service for the paths that drop one outside a guarded action; an
        /// empty session does nothing and an exception from the call is ignored.
        /// </summary>
        void End(string session)
        {
            if (string.IsNullOrEmpty(session)) return;
            try { client.Logout(session); } catch (Exception) { }
        }

        Task Guarded(Func<Task> work)
        {
            return GuardedAsync(work);
        }

        async Task GuardedAsync(Func<Task> work)
        {
            if (Busy) return; // Duas operações nunca rodam juntas.
            // Any guarded action, even one that fails validation, stops Start from moving the
            // screen.
            userActed = true;
            Busy = true;
            Clear();
            // First notification shows Busy and the cleared messages before the work starts.
            tick();
            // Any exception thrown by the work becomes the unavailable error, so Busy is always
            // reset below.
            try { await work(); }
            catch (Exception) { SetError("unavailable", UnavailableText, "", 0); }
            Busy = false;
            tick();
        }

        /// <summary>
        /// null becomes empty, and OpenSerial marks a new opening of the form.
        /// </summary>
        void SetPrefill(string name) { Prefill = name ?? ""; OpenSerial++; }
        void Go(AccountScreen screen, string prefill)
        {
            // Navigation is ignored while an action runs and clears any error shown on the old
            // screen.
            if (Busy) return;
            userActed = true;
            Clear();
            Screen = screen;
            SetPrefill(prefill);
            tick();
        }

        public void GoRegister(string account) { Go(AccountScreen.Register, account); }
        public void GoRecovery(string account) { Go(AccountScreen.Recovery, account); }
        public void AddAccount() { Go(AccountScreen.Login, ""); }
        /// <summary>
        /// Without a current account the request is ignored.
        /// </summary>
        public void GoCreateCharacter() { if (Current != null) Go(AccountScreen.CreateCharacter, ""); }

        public void Back()
        {
            if (Busy) return;
            userActed = true;
            // With no current account the first listed one is used.
            if (Current == null) Current = Accounts.FirstOrDefault();
            // Only Login, CreateCharacter and Ready with some listed account return to the
            // account's view; every other case, such as the code screens, goes to Login.
            if (Current != null && accounts.Count > 0 && (Screen == AccountScreen.Login || Screen == AccountScreen.CreateCharacter || Screen == AccountScreen.Ready))
            {
                Clear();
                // From Login, a loaded account with no characters opens CreateCharacter; from
                // CreateCharacter the same account goes to Characters, so Back leaves the creation
                // form.
                Screen = Current.Characters.Count == 0 && Current.Loaded && Screen == AccountScreen.Login ? AccountScreen.CreateCharacter : AccountScreen.Characters;
                tick();
                return;
            }
            Go(AccountScreen.Login, "");
        }

        public void Select(string character)
        {
            // Names not in the current account's list are ignored; the match is exact and
            // case-sensitive.
            if (Current == null || !Current.Characters.Any(item => item.Name == character)) return;
            Current.Selected = character;
            tick();
        }

        // ---------- Partida ----------

        public async Task Start()
        {
            // Start does not go through Guarded; Verifying alone keeps a second call from running
            // alongside.
            if (Verifying) return;
            var all = store.All();
            var signed = all.Where(item => item.Session.Length > 0).ToList();
            // Without stored sessions nothing changes and Changed is not raised.
            if (signed.Count == 0) return;
            Verifying = true;
            // Prefill with the most recently used stored account, only if the user has not acted
            // yet.
            if (!userActed) SetPrefill(signed.OrderByDescending(item => item.LastUsed).First().Account);
            tick();
            // Stored order, used by CheckRemembered to keep the cards in a fixed order.
            var order = signed.Select(item => item.Account).ToList();
            var used = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in signed) used[item.Account] = item.LastUsed;
            var failures = new List<AuthResult>();
            var refusals = new Dictionary<string, AuthResult>(StringComparer.OrdinalIgnoreCase);
            // Every check runs in parallel and all are awaited; an exception from any check is
            // swallowed so Verifying is still reset.
            try { await Task.WhenAll(signed.Select(item => CheckRemembered(item, order, failures, refusals)).ToArray()); }
            catch (Exception) { }
            Verifying = false;
            SignedAccount confirmed;
            lock (accounts)
            {
                // Among accounts that answered, picks the one with the highest LastUsed; a name
                // missing from the map counts as 0. With A at 100 offline and B at 50 online, B is
                // picked.
                confirmed = accounts.Where(item => !item.Offline).OrderByDescending(item => used.TryGetValue(item.Name, out var value) ? value : 0L).FirstOrDefault();
            }
            // If the user acted during verification, the screen and errors are left as they are.
            if (!userActed)
            {
                if (confirmed != null)
                {
                    Current = confirmed;
                    Screen = ScreenFor(confirmed);
                    // Only unavailable marks Offline, so an account that answered with an error
                    // can still be picked; it then opens on Characters with that error.
                    AuthResult refusal; lock (accounts) refusals.TryGetValue(confirmed.Name, out refusal);
                    if (refusal != null) { Screen = AccountScreen.Characters; Fail(refusal); }
                }
                else if (failures.Count > 0)
                {
                    // Sem nenhuma confirmada, a tela de conta mostra por que não entrou e deixa
                    // a pessoa escolher; escondê-la pareceria o launcher travado.
                    Screen = AccountScreen.Login;
                    // failures is filled in completion order, so this is the first check to finish
                    // with an error.
                    Fail(failures[0]);
                }
            }
            tick();
        }

        async Task CheckRemembered(StoredAccount item, List<string> order, List<AuthResult> failures, Dictionary<string, AuthResult> refusals)
        {
            // Each check reads the character list with its own stored session.
            AuthResult result = await client.Characters(item.Session);
            if (result.IsError("session_expired"))
            {
                // Só apaga se a sessão guardada ainda for a que foi verificada.
                var now = store.Find(item.Account);
                if (now != null && now.Session == item.Session) store.RemoveSession(item.Account);
                tick();
                return;
            }
            SignedAccount account;
            lock (accounts)
            {
                // Join, failures and refusals are touched only under lock(accounts) because checks
                // finish concurrently; Start reads refusals under the same lock.
                account = Join(item.Account, item.EmailMasked);
                account.Offline = result.IsUnavailable; // Conta sem resposta fica fora da escolha; a sessão segue para quando o serviço voltar.
                if (result.IsOk)
                {
                    Load(account, result);
                }
                else
                {
                    // The account stays listed but marked as not loaded, so ScreenFor never sends
                    // it to CreateCharacter.
                    account.Loaded = false;
                    failures.Add(result);
                    if (!result.IsUnavailable) refusals[account.Name] = result;
                }
                // A ordem de chegada depende da rede; o cartão não pula de posição à toa.
                var sorted = accounts.OrderBy(item2 => { int at = order.FindIndex(name => string.Equals(name, item2.Name, StringComparison.OrdinalIgnoreCase)); return at >= 0 ? at : int.MaxValue; }).ToList();
                accounts.Clear();
                accounts.AddRange(sorted);
            }
            tick();
        }

        // ---------- Ações do formulário ----------

        public Task Login(string account, string password, bool remember)
        {
            // The account name is trimmed; the password is used as typed.
            account = (account ?? "").Trim();
            return Guarded(async delegate
            {
                // Validation runs inside the guard, so it also clears old messages and raises
                // Changed.
                if (account.Length == 0) { SetError("invalid_input", "Informe o nome da conta.", "account", 0); return; }
                if (string.IsNullOrEmpty(password)) { SetError("invalid_input", "Informe a senha.", "password", 0); return; }
                StoredAccount prior = store.Find(account);
                // A device token is sent only when the store already holds one for this account.
                bool withDevice = prior != null && prior.DeviceToken.Length > 0;
                Requests++;
                AuthResult result = await client.Login(account, password, withDevice ? prior.DeviceToken : "");
                if (result.IsOk)
                {
                    // A direct login stores a null device token and the remember flag chosen here.
                    store.SignedIn(result.Account, result.EmailMasked, result.Session, null, remember);
                    await Enter(Join(result.Account, result.EmailMasked));
                    return;
                }
                if (result.Kind == AuthKind.Verify)
                {
                    // When the service still asks for device verification after a token was sent,
                    // that stored token is dropped before the code screen opens.
                    if (withDevice && result.Reason == "device") store.RemoveDeviceToken(account);
                    Pending(result, remember);
                }
                else
                {
                    Fail(result);
                }
            });
        }

        public Task Register(string account, string email, string password, string repeat, bool acceptedRules)
        {
            account = (account ?? "").Trim();
            return Guarded(async delegate
            {
                // Mismatch and rules are checked locally; an empty account name is left for the
                // service to reject.
                if (password != repeat) { SetError("password_mismatch", "As senhas não são iguais.", "password2", 0); return; }
                if (!acceptedRules) { SetError("rules_required", "Aceite as regras do LanveBex para criar a conta.", "rules", 0); return; }
                Requests++;
                AuthResult result = await client.Register(account, (email ?? "").Trim(), password);
                // Register always passes remember=false to Pending.
                if (result.Kind == AuthKind.Verify)
                    Pending(result, false);
                else
                    Fail(result);
            });
        }

        public Task Confirm(string code)
        {
            return Guarded(async delegate
            {
                code = (code ?? "").Trim();
                // With no pending challenge the form goes back to Login without an error.
                if (challenge.Length == 0) { Screen = AccountScreen.Login; return; }
                if (code.Length == 0) { SetError("invalid_input", "Digite o código recebido por e-mail.", "code", 0); return; }
                AuthResult result = await client.Confirm(challenge, code);
                if (!result.IsOk) { Fail(result); return; }
                // Read before signing in: for the first confirmation of a new account (reason
                // "email"), landing on CreateCharacter is replaced by Ready.
                bool setup = ChallengeReason == "email";
                await SignedInAndEnter(result);
                if (setup && Screen == AccountScreen.CreateCharacter) Screen = AccountScreen.Ready;
            });
        }

        public Task Resend()
        {
            // Ignored while the resend countdown runs or when no code is pending, without touching
            // state.
            if (ResendWait > 0 || challenge.Length == 0) return Done;
            return Guarded(async delegate
            {
                AuthResult result = await client.Resend(challenge);
                if (result.Kind == AuthKind.Sent)
                {
                    // The service's Wait, or 60 seconds, before the next resend.
                    resendUntil = Now() + (result.Wait ?? 60) * 1000L;
                    Info = "Enviamos um novo código.";
                }
                else if (result.Code == "rate_limited")
                {
                    // Pedir de novo cedo demais não invalida o código ainda válido: fica
                    // nesta tela com o tempo e o botão calado, não na de login.
                    SetError(result.Code, result.Message.Length > 0 ? result.Message : GenericText, "", 0);
                    // Only the resend timer is set here, not errorUntil, so submitting the current
                    // code stays possible.
                    resendUntil = Now() + (result.Wait ?? 60) * 1000L;
                }
                else
                {
                    // Any other result goes through Fail, which may start an error countdown.
                    Fail(result);
                }
            });
        }

        public string ResendCaption { get { return ResendText(ResendWait); } }
        /// <summary>
        /// A wait of 45 gives "Reenviar código (00:45)".
        /// </summary>
        public static string ResendText(int wait) { return wait > 0 ? "Reenviar código (" + Countdown(wait) + ")" : "Reenviar código"; }

        public Task StartRecovery(string account)
        {
            account = (account ?? "").Trim();
            return Guarded(async delegate
            {
                if (account.Length == 0) { SetError("invalid_input", "Informe o nome da conta.", "account", 0); return; }
                AuthResult result = await client.StartRecovery(account);
                // Any result other than Sent keeps the Recovery form with the error.
                if (result.Kind != AuthKind.Sent) { Fail(result); return; }
                challenge = result.Challenge;
                // Recovery sign-ins reach store.SignedIn with remember=false.
                remember = false;
                ChallengeEmail = ""; // A pessoa digita o nome da conta aqui: não confirmar e-mail que pode não ser dela.
                ChallengeReason = "recovery";
                // The service's Wait, or 60 seconds, before a resend is allowed.
                resendUntil = Now() + (result.Wait ?? 60) * 1000L;
                Screen = AccountScreen.RecoveryCode;
            });
        }

        public Task FinishRecovery(string code, string newPassword, string repeat)
        {
            return Guarded(async delegate
            {
                code = (code ?? "").Trim();
                if (code.Length == 0) { SetError("invalid_input", "Digite o código recebido por e-mail.", "code", 0); return; }
                if (string.IsNullOrEmpty(newPassword)) { SetError("invalid_input", "Informe a nova senha.", "password", 0); return; }
                if (newPassword != repeat) { SetError("password_mismatch", "As senhas não são iguais.", "password2", 0); return; }
                Requests++;
                AuthResult result = await client.FinishRecovery(challenge, code, newPassword);
                if (!result.IsOk) { Fail(result); return; }
                // On success the store gets the new session and the account is opened like after
                // Confirm.
                await SignedInAndEnter(result);
            });
        }

        public Task CreateCharacter(string name, string sex)
        {
            // Current is read at call time, so the character goes to that account even if Current
            // changes while the request runs.
            var account = Current;
            return Guarded(async delegate
            {
                if (account == null) { Screen = AccountScreen.Login; return; }
                name = (name ?? "").Trim();
                if (name.Length == 0) { SetError("invalid_input", "Informe o nome do personagem.", "name", 0); return; }
                if (sex != "m" && sex != "f") { SetError("invalid_input", "Escolha o sexo do personagem.", "sex", 0); return; }
                // The session is captured before the request so Holds can compare it if the
                // service reports session_expired.
                string used = SessionOf(account);
                AuthResult result = await client.CreateCharacter(used, name, sex);
                if (result.IsOk)
                {
                    var character = result.Character;
                    // A missing look or one with Type 0 is replaced by the starting look for the
                    // chosen sex.
                    if (character.Look == null || character.Look.Type == 0) character.Look = Look.Starting(sex);
                    account.Characters.Add(character);
                    account.Selected = character.Name;
                    account.Loaded = true; // A lista já é desta conta.
                    Screen = AccountScreen.Characters;
                    // The new character shows at once; Reread then refreshes the list, and if that
                    // fails only Notice is set and the local addition stays.
                    tick();
                    await Reread(account);
                    return;
                }
                if (result.IsError("session_expired"))
                {
                    // The account is expired only if its stored session is still the one this
                    // request used and no renewal is in flight.
                    if (Holds(account, used)) Expire(account, result.Message);
                    else Fail(Replaced());
                    return;
                }
                Fail(result);
            });
        }

        /// <summary>
        /// 0 until ClientSessions.Start returns; reset at the start of every Play call.
        /// </summary>
        public int StartedProcess { get; private set; }

        public Task Play(string accountName, string character, string assetToken, Func<bool> canStart)
        {
            StartedProcess = 0;
            return Guarded(async delegate
            {
                SignedAccount account;
                lock (accounts) account = accounts.FirstOrDefault(item => string.Equals(item.Name, accountName, StringComparison.OrdinalIgnoreCase));
                if (account == null) { SetError("no_account", "Entre na conta para jogar.", "", 0); return; }
                // Refused while an update is pending and games from the same root are open.
                if (ClientSessions.UpdatePending && ClientSessions.GamesOpen(ClientSessions.Root))
                    { SetError("update_pending", "Há uma atualização pendente. Feche os jogos abertos para atualizar.", "", 0); return; }
                // Captured so a session_expired reply can be checked with Holds.
                string used = SessionOf(account);
                AuthResult result = await client.Play(used, character);
                if (result.IsOk)
                {
                    // canStart is asked only after the ticket is granted; if it says no, the game
                    // is not started.
                    if (canStart != null && !canStart()) { SetError("update_running", "O launcher está atualizando o jogo. Aguarde terminar para jogar.", "", 0); return; }
                    try
                    {
                        // ArgumentException from starting is shown as unavailable, any other
                        // exception as a start failure.
                        StartedProcess = ClientSessions.Start(result.Ticket, character, result.World, result.Host, result.Port, assetToken);
                        // LastUsed is touched only after the process starts.
                        store.Touch(account.Name);
                    }
                    catch (ArgumentException) { SetError("unavailable", UnavailableText, "", 0); }
                    catch (Exception) { SetError("start_failed", "Não foi possível abrir o jogo. Verifique a instalação.", "", 0); }
                    return;
                }
                if (result.IsError("session_expired"))
                {
                    if (Holds(account, used)) Expire(account, result.Message);
                    else Fail(Replaced());
                    return;
                }
                // game_offline without a message gets a local text; any other error goes through
                // Fail.
                if (result.IsError("game_offline") && result.Message.Length == 0)
                    SetError("game_offline", "O jogo está reiniciando. Tente de novo em instantes.", "", 0);
                else Fail(result);
            });
        }

        public Task SwitchTo(string name)
        {
            SignedAccount account;
            // The lookup is case-insensitive; an unknown name returns Done without entering the
            // guard.
            lock (accounts) account = accounts.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            if (account == null) return Done;
            return Guarded(async delegate
            {
                await Enter(account);
                // Enter can expire the account and move Current, so LastUsed is touched only if it
                // is still current.
                if (Current == account) store.Touch(account.Name);
            });
        }

        public Task Logout() { return Leave(false); }
        public Task Forget() { return Leave(true); }

        Task Leave(bool forget)
        {
            var account = Current;
            if (account == null) return Done;
            return Guarded(async delegate
            {
                // Read before the store is changed, since SessionOf reads the store.
                string used = SessionOf(account);
                // Forget removes the whole record; Logout keeps it and removes only the session.
                if (forget) store.Forget(account.Name); else store.RemoveSession(account.Name);
                SignedAccount next;
                lock (accounts)
                {
                    accounts.Remove(account);
                    next = accounts.FirstOrDefault();
                }
                // The service logout runs after local removal, and its failure is ignored.
                try { await client.Logout(used); } catch (Exception) { }
                Current = next;
                if (next != null)
                {
                    // With another listed account left, it is entered; otherwise the empty Login
                    // form opens.
                    await Enter(next);
                    return;
                }
                Screen = AccountScreen.Login;
                SetPrefill("");
            });
        }

        // Remoção pela lista de contas, que pode ficar entre outras ações: não mexe no que a tela
        // atual está vendo, só confirma no armazenamento e refletido.
        public Task ForgetRemoved(SignedAccount account, bool end)
        {
            // Not guarded, so it also runs while another action is Busy.
            if (account == null) return Done;
            // With end set, the session is ended on the service before the record is forgotten.
            if (end) End(SessionOf(account));
            store.Forget(account.Name);
            SignedAccount next;
            lock (accounts)
            {
                accounts.Remove(account);
                next = accounts.FirstOrDefault();
            }
            // Removing an account other than the current one only refreshes observers.
            if (!ReferenceEquals(Current, account)) { tick(); return Done; }
            Current = next;
            if (next == null)
            {
                Clear();
                Screen = AccountScreen.Login;
                SetPrefill("");
                tick();
                return Done;
            }
            // While Busy a guarded Enter would be dropped, so the screen is chosen from the next
            // account's cached state.
            if (Busy) { Screen = ScreenFor(next); tick(); return Done; }
            return Guarded(async delegate { await Enter(next); });
        }

        // ---------- Pedidos com dona ----------

        // A sessão usada fica presa quando o pedido começa, e o retorno só vale se aquela
        // sessão continua sendo a da conta.
        public Task<AuthResult> Call(Func<string, Task<AuthResult>> request) { return Call(Current, request, false); }
        public Task<AuthResult> Call(SignedAccount account, Func<string, Task<AuthResult>> request) { return Call(account, request, false); }

        public async Task<AuthResult> Call(SignedAccount account, Func<string, Task<AuthResult>> request, bool renews)
        {
            // Only the current account may make these calls.
            if (account == null || !ReferenceEquals(account, Current)) return AuthResult.Fail(AuthKind.Error, "no_account", "Entre na conta.");
            string used = SessionOf(account);
            // The renew count is raised for the whole request and lowered in finally, even if the
            // request throws.
            if (renews) Renewing(account, 1);
            AuthResult result;
            // An exception from the request or a null result becomes an unavailable result.
            try { result = await request(used); } catch (Exception) { result = null; } finally { if (renews) Renewing(account, -1); }
            if (result == null) result = AuthResult.Fail(AuthKind.Unavailable, "unavailable", "Serviço indisponível. Tente de novo em instantes.");
            // A successful reply carrying a session means the service rotated it.
            bool replaced = result.IsOk && result.Session.Length > 0;
            bool listed;
            lock (accounts) listed = accounts.Contains(account);
            StoredAccount record = listed ? store.Find(account.Name) : null;
            // If the account was removed while the request ran, the new session is ended on the
            // service and not stored.
            if (replaced && record == null)
            {
                // A conta saiu por outro caminho enquanto o pedido voltava.
                End(result.Session);
                return result;
            }
            // For an account no longer listed the result is returned without touching the store.
            if (!listed) return result;
            if (result.IsError("session_expired"))
            {
                // If the session changed meanwhile, Replaced is returned and nothing is expired.
                if (!Holds(account, used)) return Replaced();
                Expire(account, SessionEndedText);
                tick();
            }
            else if (replaced)
            {
                // The rotated session is saved keeping the record's Remember flag, with a null
                // device token.
                store.SignedIn(record.Account, result.EmailMasked, result.Session, null, record.Remember);
            }
            return result;
        }

        async Task SignedInAndEnter(AuthResult result)
        {
            // Stores the device token from the result and the remember flag carried since Pending,
            // then clears the challenge before entering.
            store.SignedIn(result.Account, result.EmailMasked, result.Session, result.DeviceToken, remember);
            challenge = "";
            await Enter(Join(result.Account, result.EmailMasked));
        }

        void Pending(AuthResult result, bool remember)
        {
            // Opens the code screen for Login and Register; an empty reason becomes "email", which
            // Confirm treats as first setup.
            challenge = result.Challenge;
            this.remember = remember;
            ChallengeEmail = result.EmailMasked;
            // The service's reason or "email".
            ChallengeReason = result.Reason.Length > 0 ? result.Reason : "email";
            resendUntil = Now() + (result.Wait ?? 60) * 1000L;
            Screen = AccountScreen.Code;
        }

        SignedAccount Join(string name, string email)
        {
            SignedAccount account;
            lock (accounts)
            {
                // Matched case-insensitively; an existing entry is reused and its name takes the
                // service's spelling.
                account = accounts.FirstOrDefault(other => string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase));
                if (account == null)
                {
                    account = new SignedAccount();
                    accounts.Add(account);
                }
            }
            account.Name = name;
            // An empty e-mail keeps the masked e-mail already known.
            if (!string.IsNullOrEmpty(email)) account.EmailMasked = email;
            return account;
        }

        static void Load(SignedAccount account, AuthResult result)
        {
            // Replaces the list; the selection is kept if that name still exists, else the first
            // character or empty.
            account.Characters = result.Characters;
            account.Limit = result.Limit;
            account.Loaded = true;
            if (!account.Characters.Any(item => item.Name == account.Selected))
                account.Selected = account.Characters.Count > 0 ? account.Characters[0].Name : "";
        }

        static AccountScreen ScreenFor(SignedAccount account)
        {
            // Only a loaded list with no characters opens CreateCharacter; an unloaded account
            // always shows Characters.
            return account.Loaded && account.Characters.Count == 0 ? AccountScreen.CreateCharacter : AccountScreen.Characters;
        }

        async Task Reread(SignedAccount account)
        {
            string used = SessionOf(account);
            AuthResult result = await client.Characters(used);
            // A successful reread also clears Offline and picks the screen again.
            if (result.IsOk)
            {
                Load(account, result);
                account.Offline = false;
                Screen = ScreenFor(account);
            }
            else if (result.IsError("session_expired") && Holds(account, used))
            {
                Expire(account, result.Message);
            }
            else
            {
                // Any other failure, including session_expired while the session changed, only
                // sets a notice; the list on screen stays.
                Notice = ListNotRefreshedText;
            }
        }

        async Task Enter(SignedAccount account)
        {
            // Current is set before the request so the chosen account is current while its list
            // loads.
            Current = account;
            string used = SessionOf(account);
            AuthResult result = await client.Characters(used);
            if (result.IsOk)
            {
                Load(account, result);
                account.Offline = false;
                Screen = ScreenFor(account);
                return;
            }
            if (result.IsError("session_expired") && Holds(account, used))
            {
                Expire(account, result.Message);
                return;
            }
            // session_expired for a session that has changed since is shown as Replaced, not as an
            // expired session.
            if (result.IsError("session_expired")) result = Replaced();
            account.Loaded = false;
            // Offline only when the service did not answer; other errors keep the account
            // selectable.
            account.Offline = result.IsUnavailable;
            Screen = AccountScreen.Characters;
            Fail(result);
        }

        // Conta caída, sessão apagada.
        void Expire(SignedAccount account, string message)
        {
            // The stored session is removed even when the account is not the current one.
            store.RemoveSession(account.Name);
            bool current = ReferenceEquals(Current, account);
            SignedAccount next;
            lock (accounts) { accounts.Remove(account); next = accounts.FirstOrDefault(); }
            // A non-current account disappears from the list without changing the screen or
            // errors.
            if (!current) return;
            Current = next;
            Screen = AccountScreen.Login;
            // The Login form is prefilled with the expired account's name while Current moves to
            // the next listed account.
            SetPrefill(account.Name);
            SetError("session_expired", message.Length > 0 ? message : "Sua sessão expirou. Entre de novo.", "", 0);
        }
    }
}
