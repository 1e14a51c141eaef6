/*
 * Runs the account security actions (password change, two-step e-mail change, removing a computer,
 * signing out the other computers) and the reads of the devices and activity lists, all for the
 * account that flow.Current points to. Each public action passes a gate, then goes through
 * ActAsync, which marks its Outcome block busy, waits for list reads still in flight, sends the
 * request through flow.Call and applies the answer only if the account serial has not moved.
 * Follow must be called whenever the signed account changes: it bumps every serial so late answers
 * are dropped, and resets all state. List loads have their own generation counters and put
 * themselves off while an action runs, and Wanted restarts them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DaldaRia
{
    // Drives the account area: passwords, the two-step e-mail change and the
    // devices screen. Every request runs on its own task, so a response that
    // lands after the user has moved on is simply ignored.
    sealed class SecurityFlow
    {
        // Texts shown by the UI.
        public const int CodeLength = 6;
        public const string PasswordChanged = "Senha trocada. Os outros computadores foram desconectados.";
        public const string EmailChanged = "E-mail trocado. A troca aparece em até um minuto.";
        public const string OnlineNote =
            "Se o personagem deste computador cair, entre de novo pelo launcher.";
        public const string OnlineWarning =
            "Quem estiver jogando com esta conta vai sair do jogo.";
        public const string BlockedNote = "Se não foi você, saia desta conta e entre de novo.";
        public const string DeviceRemoved = "Computador removido.";
        public const string NewCode = "Enviamos um novo código.";
        public const string NeedCurrent = "Informe a senha atual.";
        public const string NeedPassword = "Informe a senha atual para confirmar.";
        public const string AskAgain = "Para continuar, peça a troca do e-mail de novo.";

        /// <summary>
        /// Fallback text used whenever the server sends an empty message.
        /// </summary>
        const string GenericText = "Não foi possível concluir. Tente de novo.";

        readonly AccountFlow flow;
        readonly AuthClient client;
        SignedAccount account;
        /// <summary>
        /// Account generation: Follow increments it, and ActAsync and the list loads compare their
        /// saved copy with it to drop answers meant for an earlier account.
        /// </summary>
        int serial;
        /// <summary>
        /// Generation of the devices read; each LoadDevicesAsync call increments it, so only the
        /// newest call applies its answer.
        /// </summary>
        int devicesSerial;
        int activitySerial;
        /// <summary>
        /// Moment the resend button unlocks, in AccountFlow.Now() units with the server's seconds
        /// times 1000 added; 0 means no wait.
        /// </summary>
        long resendUntil;
        bool acting;
        bool devicesWanted, activityWanted;
        /// <summary>
        /// Server token for the current e-mail step; empty whenever no code step is in progress,
        /// and the code and resend gates refuse on empty.
        /// </summary>
        string challenge = "";
        /// <summary>
        /// Already finished task returned by every action gate that refuses, so callers can always
        /// await the result.
        /// </summary>
        static readonly Task Done = Task.FromResult(0);
        /// <summary>
        /// Tasks of list reads in flight, added and removed by Read under a lock and snapshotted by
        /// ActAsync so an action waits for them.
        /// </summary>
        readonly List<Task> reading = new List<Task>();
        /// <summary>
        /// Starts as a no-op delegate, so changed() needs no null check; subscribers cannot remove
        /// it because they never hold it.
        /// </summary>
        Action changed = delegate { };

        public SecurityFlow(AccountFlow flow, AuthClient client)
        {
            this.flow = flow;
            this.client = client;
            Password = new Outcome();
            Email = new Outcome();
            Machines = new Outcome();
            DevicesLoad = new Outcome();
            ActivityLoad = new Outcome();
            Devices = new List<DeviceInfo>();
            Events = new List<AccessEvent>();
            // Lists start Empty, so Refresh does not schedule reads for lists the screen never
            // opened.
            DevicesState = ActivityState = LoadState.Empty;
            CodeEmail = "";
        }

        public event Action Changed
        {
            add { changed = (Action)Delegate.Combine(changed, value); }
            remove { changed = (Action)Delegate.Remove(changed, value); }
        }

        public Outcome Password { get; private set; }
        public Outcome Email { get; private set; }
        public Outcome Machines { get; private set; }
        public Outcome DevicesLoad { get; private set; }
        public Outcome ActivityLoad { get; private set; }
        public EmailStep Step { get; private set; }
        public string CodeEmail { get; private set; }
        public int EmailSerial { get; private set; }
        public int ResendWait { get { return AccountFlow.Remaining(resendUntil); } }

        public LoadState DevicesState { get; private set; }
        public List<DeviceInfo> Devices { get; private set; }
        public LoadState ActivityState { get; private set; }
        public List<AccessEvent> Events { get; private set; }

        // A request is running.
        public bool Acting { get { return acting; } }
        // A request is running, or a block is showing a loading text.
        public bool Busy
        {
            get
            {
                return acting || Password.Busy || Email.Busy || Machines.Busy ||
                       DevicesState == LoadState.Loading || ActivityState == LoadState.Loading;
            }
        }

        // Whether a countdown is visible.
        public bool HasClock
        {
            get
            {
                // The resend countdown counts only while a code step is showing; in the form or
                // done step a leftover resendUntil shows no clock.
                return Password.Wait > 0 || Email.Wait > 0 || Machines.Wait > 0 ||
                       DevicesLoad.Wait > 0 || ActivityLoad.Wait > 0 ||
                       ((Step == EmailStep.Current || Step == EmailStep.New) && ResendWait > 0);
            }
        }

        // May a character of this account be inside the game right now?
        // Known from a game open on this computer or a character the server
        // shows online.
        public bool MayBePlaying
        {
            get
            {
                var current = flow.Current;
                // gameOpen is only as fresh as the last CheckGames call; ConfirmEmailCode calls
                // CheckGames right before reading this.
                return gameOpen || (current != null && current.Characters.Any(item => item.Online));
            }
        }
        bool gameOpen;

        public void CheckGames()
        {
            gameOpen = ClientSessions.GamesOpen(ClientSessions.Root);
        }

        // Countdown to show in the blocks.
        public static string WaitText(int seconds)
        {
            // Under an hour uses the normal countdown; above, hours are rounded up: 3600 gives
            // (3600+3599)/3600 = 1, "1 hora", and 3601 gives 7200/3600 = 2, "2 horas".
            return seconds < 3600 ? AccountFlow.Countdown(seconds)
                : (seconds + 3599) / 3600 == 1 ? "1 hora"
                : (seconds + 3599) / 3600 + " horas";
        }

        public static string ResendText(int wait) { return AccountFlow.ResendText(wait); }

        public static string SignedOutText(int removed)
        {
            // Zero or a negative count gets the "none" text.
            if (removed <= 0) return "Nenhum outro computador estava conectado.";
            return removed == 1 ? "1 computador saiu da conta." : removed + " computadores saíram da conta.";
        }

        public void Follow(SignedAccount current)
        {
            // The same account object is a no-op, so repeated calls keep the forms and lists as
            // they are.
            if (ReferenceEquals(current, account)) return;
            account = current;
            // Bumping all three serials makes any action or list read still in flight discard its
            // answer.
            serial++;
            devicesSerial++;
            activitySerial++;
            foreach (var block in new[] { Password, Email, Machines, DevicesLoad, ActivityLoad })
            {
                block.Clear();
                // Busy is reset here because the old ActAsync skips resetting it once the serial
                // no longer matches.
                block.Busy = false;
            }
            Step = EmailStep.Form;
            challenge = "";
            CodeEmail = "";
            resendUntil = 0;
            // EmailSerial rises whenever the e-mail step or its challenge is reset or replaced,
            // letting readers tell a new step from the same one.
            EmailSerial++;
            Devices = new List<DeviceInfo>();
            Events = new List<AccessEvent>();
            DevicesState = ActivityState = LoadState.Empty;
            devicesWanted = activityWanted = false;
            changed();
        }

        bool Mine
        {
            // False until Follow has been called for the flow's current account, so actions are
            // refused in the gap after a switch.
            get { return account != null && ReferenceEquals(flow.Current, account); }
        }

        // ---- form gates -------------------------------------------------

        public bool CheckPassword(string current, string next, string repeat)
        {
            // The field keys used here match those the server answers are mapped to in
            // ChangePassword, so both kinds of error land on the same input.
            if (string.IsNullOrEmpty(current)) return Refuse(Password, "current", NeedCurrent);
            if (string.IsNullOrEmpty(next)) return Refuse(Password, "password", "Informe a nova senha.");
            // Length comes from PasswordStrength.Length rather than string.Length, and the bounds
            // are its Minimum and Maximum.
            int length = PasswordStrength.Length(next);
            if (length < PasswordStrength.Minimum || length > PasswordStrength.Maximum) return Refuse(Password, "password", "A nova senha precisa ter de 8 a 64 caracteres.");
            if (next != repeat) return Refuse(Password, "password2", "As senhas não são iguais.");
            return true;
        }

        public bool CheckEmail(string password, string email)
        {
            if (string.IsNullOrEmpty(password)) return Refuse(Email, "email_password", NeedCurrent);
            // Blank or whitespace-only e-mails are refused; StartEmailChange trims the same way
            // before sending.
            if ((email ?? "").Trim().Length == 0) return Refuse(Email, "email", "Informe o novo e-mail.");
            return true;
        }

        public bool CheckCode(string code)
        {
            // Only the length is checked, not that the characters are digits; null counts as
            // empty. For "12345" the length is 5, so Refuse runs and returns false.
            return (code ?? "").Length == CodeLength
                   || Refuse(Email, "code", "Digite os 6 dígitos do código.");
        }

        public bool CheckDevicePassword(string password)
        {
            return !string.IsNullOrEmpty(password)
                   || Refuse(Machines, "device_password", NeedPassword);
        }

        bool Refuse(Outcome block, string field, string message)
        {
            // Errors raised here carry a field, which is what lets Dismiss clear them later.
            block.Fail("invalid_input", message, field);
            changed();
            return false;
        }

        // Only a validation block goes, and only once it is really shown
        // (no countdown, no request in flight).
        public void Dismiss(Outcome block)
        {
            // Any error tied to a field qualifies, including server answers mapped to a field;
            // errors with no field, a countdown or a running request stay.
            if (block == null || !block.IsError || block.Field.Length == 0 ||
                block.Busy || block.Wait > 0)
                return;
            block.Clear();
            changed();
        }

        // ---- the actions ------------------------------------------------

        public Task ChangePassword(string current, string next)
        {
            // Refusing returns Done without touching any block, so a second click while a request
            // runs is ignored.
            if (!Mine || Acting || !Password.Ready) return Done;
            return Act(Password, true,
                session =>
                {
                    // The finally drops the closure's copies of both passwords once the request
                    // has been built.
                    try { return client.ChangePassword(session, current, next); }
                    finally { current = next = null; }
                },
                result =>
                {
                    if (result.IsOk)
                    {
                        Password.Succeed(PasswordChanged);
                        Refresh();
                    }
                    else
                    {
                        // Server field names map to form fields: new_password goes to the
                        // new-password input, current_password or wrong_password to the current
                        // one, anything else to no field; advice adds the blocked note.
                        Fail(Password, result,
                            result.Field == "new_password" ? "password" :
                            result.Field == "current_password" || result.Code == "wrong_password" ? "current" : "",
                            true);
                    }
                }, null);
        }

        public Task StartEmailChange(string password, string email)
        {
            // The request may only start from the form step; code steps must be confirmed or
            // cancelled first.
            if (!Mine || Acting || !Email.Ready || Step != EmailStep.Form) return Done;
            email = (email ?? "").Trim();
            return Act(Email, false,
                session =>
                {
                    try { return client.StartEmailChange(session, password, email); }
                    finally { password = null; }
                },
                result =>
                {
                    // Verify means the server sent a code, so the form moves to a code step
                    // instead of showing a message.
                    if (result.Kind == AuthKind.Verify)
                    {
                        Email.Clear();
                        NextStep(result);
                    }
                    else
                    {
                        Fail(Email, result,
                            result.Field == "email" || result.Field == "new_email" ? "email" :
                            result.Field == "password" || result.Code == "wrong_password" ? "email_password" : "",
                            true);
                    }
                }, null);
        }

        public Task ConfirmEmailCode(string code)
        {
            if (!Mine || Acting || !Email.Ready ||
                ((Step != EmailStep.Current && Step != EmailStep.New) || challenge.Length == 0))
                return Done;
            // The challenge is copied now, so a change to the field while this request waits does
            // not alter what is sent.
            var asked = challenge;
            bool first = Step == EmailStep.Current;
            // Only the second confirmation (the new address step) passes renews as true.
            return Act(Email, !first,
                session =>
                {
                    try { return client.ConfirmEmailChange(session, asked, code); }
                    finally { code = null; }
                },
                result =>
                {
                    if (result.Kind == AuthKind.Verify)
                    {
                        // The first confirmation was accepted: the next step
                        // comes (challenge replaced), the code field clears.
                        Email.Clear();
                        NextStep(result);
                    }
                    else if (result.IsOk)
                    {
                        // Success ends the flow: the challenge and resend wait are cleared, and
                        // the done step stays until Follow or CancelEmailChange resets it.
                        Step = EmailStep.Done;
                        challenge = "";
                        resendUntil = 0;
                        EmailSerial++;
                        CheckGames();
                        // The online note is added only when a game is open here or a character
                        // shows online.
                        Email.Succeed(MayBePlaying ? EmailChanged + " " + OnlineNote : EmailChanged);
                        Refresh();
                    }
                    else if (Spent(result, first))
                    {
                        StartOver(result);
                    }
                    else
                    {
                        // An invalid code with attempts left keeps the step and puts the error on
                        // the code input.
                        Fail(Email, result,
                            result.Code == "invalid_code" || result.Field == "code" ? "code" : "", false);
                    }
                }, null);
        }

        static bool Spent(AuthResult result, bool first)
        {
            // Expired codes and failed mail always end the change on the server.
            if (result.Code == "code_expired" || result.Code == "mail_failed") return true;
            // Invalid codes end it when no positive AttemptsLeft is given: AttemptsLeft 2 keeps
            // the step, 0 or null ends it.
            if (result.Code == "invalid_code" && !(result.AttemptsLeft != null && result.AttemptsLeft.Value > 0))
                return true;
            // On the second step only, an invalid_input on the e-mail field means the new address
            // was rejected, so the change starts over.
            return !first && result.Code == "invalid_input" && result.Field == "email";
        }

        // The change ended on the server: back to the form.
        void StartOver(AuthResult result)
        {
            Step = EmailStep.Form;
            challenge = "";
            CodeEmail = "";
            resendUntil = 0;
            EmailSerial++;
            // An unreachable service gets the standard unavailable text; other endings show the
            // server message with no wait, no attempts and the AskAgain advice.
            if (result.IsUnavailable)
                Fail(Email, result, "", false);
            else
                Email.Fail(result.Code,
                    result.Message.Length > 0 ? result.Message : GenericText, "", 0, null, AskAgain);
        }

        void NextStep(AuthResult result)
        {
            challenge = result.Challenge;
            // Any step value other than "new" is treated as the current-address step.
            Step = result.Step == "new" ? EmailStep.New : EmailStep.Current;
            CodeEmail = result.EmailMasked;
            // The server wait defaults to 60 seconds: Wait 30 gives Now() + 30000, no Wait gives
            // Now() + 60000.
            resendUntil = AccountFlow.Now() + (result.Wait ?? 60) * 1000L;
            EmailSerial++;
        }

        public Task ResendEmailCode()
        {
            // This gate checks Email.Busy rather than Email.Ready, and also refuses while the
            // resend countdown runs.
            if (!Mine || Acting || Email.Busy || ResendWait > 0 ||
                ((Step != EmailStep.Current && Step != EmailStep.New) || challenge.Length == 0))
                return Done;
            var asked = challenge;
            return Act(Email, false, session => client.ResendEmailChange(session, asked),
                result =>
                {
                    if (result.Kind == AuthKind.Sent)
                    {
                        resendUntil = AccountFlow.Now() + (result.Wait ?? 60) * 1000L;
                        Email.Succeed(NewCode);
                    }
                    else if (result.Code == "rate_limited")
                    {
                        // A rate limit also restarts the resend countdown, so the button stays
                        // locked for the server's wait.
                        resendUntil = AccountFlow.Now() + (result.Wait ?? 60) * 1000L;
                        Email.Fail(result.Code,
                            result.Message.Length > 0 ? result.Message : GenericText);
                    }
                    else if (result.Code == "code_expired" || result.Code == "invalid_code" ||
                             result.Code == "mail_failed")
                    {
                        StartOver(result);
                    }
                    else
                    {
                        Fail(Email, result, "", false);
                    }
                }, null);
        }

        public void CancelEmailChange()
        {
            // Unlike the actions, cancel does not check Mine; it only resets local state and sends
            // nothing.
            if (Email.Busy) return;   // the request comes first
            Step = EmailStep.Form;
            challenge = "";
            CodeEmail = "";
            resendUntil = 0;
            EmailSerial++;
            Email.Clear();
            changed();
        }

        public Task RemoveDevice(int id, string password)
        {
            if (!Mine || Acting || !Machines.Ready) return Done;
            var owner = account;
            // Whether the device being removed is this computer.
            bool here = Devices.Any(item => item.Id == id && item.This);
            return Act(Machines, false,
                session =>
                {
                    try { return client.RemoveDevice(session, id, password); }
                    finally { password = null; }
                },
                result =>
                {
                    if (result.IsOk)
                    {
                        // SignedOut is handled by the callback that always runs.
                        Machines.Succeed(DeviceRemoved);
                        Refresh();
                    }
                    else
                    {
                        Fail(Machines, result,
                            result.Field == "password" || result.Code == "wrong_password" ? "device_password" : "", true);
                        // A device that is already gone makes the list read again so it disappears
                        // from the screen.
                        if (result.IsError("device_not_found")) Refresh();
                    }
                },
                result =>
                {
                    // The always callback runs even if the account changed meanwhile; owner is the
                    // account the removal began with, and the returned task is not awaited.
                    if (result.IsOk && result.SignedOut)
                        GC.KeepAlive(flow.ForgetRemoved(owner, false));
                    else if (here && result.IsUnavailable)
                        GC.KeepAlive(flow.ForgetRemoved(owner, true));
                });
        }

        public Task SignOutOthers(string password)
        {
            if (!Mine || Acting || !Machines.Ready) return Done;
            return Act(Machines, true,
                session =>
                {
                    try { return client.SignOutOthers(session, password); }
                    finally { password = null; }
                },
                result =>
                {
                    if (result.IsOk)
                    {
                        Machines.Succeed(SignedOutText(result.Removed));
                        Refresh();
                    }
                    else
                    {
                        Fail(Machines, result,
                            result.Field == "password" || result.Code == "wrong_password" ? "device_password" : "", true);
                    }
                }, null);
        }

        // ---- shared mechanics -------------------------------------------

        // Runs an action bound to the account it began with. List reads that
        // are already in flight finish first.
        Task Act(Outcome block, bool renews, Func<string, Task<AuthResult>> request,
                 Action<AuthResult> done, Action<AuthResult> always)
        {
            return ActAsync(block, renews, request, done, always);
        }

        async Task ActAsync(Outcome block, bool renews, Func<string, Task<AuthResult>> request,
                            Action<AuthResult> done, Action<AuthResult> always)
        {
            // The serial and owner are captured before any await, so everything after can tell
            // whether the account changed meanwhile.
            int mine = serial;
            var owner = account;
            // acting is one flag for the whole screen, not per account, and is reset below
            // whatever the outcome.
            acting = true;
            block.Clear();
            block.Busy = true;
            changed();
            AuthResult result = null;
            bool sent = false;
            try
            {
                Task[] waiting;
                // Snapshot under the lock, so reads added or removed while waiting do not affect
                // this array.
                lock (reading) waiting = reading.ToArray();
                // A read that failed shows its own error; the action is sent all the same.
                if (waiting.Length > 0)
                {
                    try { await Task.WhenAll(waiting); }
                    catch (Exception) { }
                }
                // Checked after waiting, since the account may have changed during the reads; if
                // it has, nothing is sent and done never runs.
                if (mine == serial && Mine)
                {
                    sent = true;
                    result = await flow.Call(owner, request, renews);
                }
            }
            catch (Exception)
            {
                result = null;
            }
            request = null;
            acting = false;
            // A request that was sent but threw or gave no answer is reported as Unavailable, so
            // the blocks always get an outcome.
            if (sent && result == null)
                result = AuthResult.Fail(AuthKind.Unavailable, "unavailable", "");
            // always runs before the serial check, so it sees results for an account that has
            // since been left.
            if (result != null && always != null) always(result);
            // Only an answer for the same account touches the block; after Follow the block was
            // already reset there.
            if (mine == serial)
            {
                block.Busy = false;
                if (result != null) done(result);
            }
            changed();
            // Reads put off or marked by Refresh while the action ran start now that acting is
            // false.
            Wanted();
        }

        // Marks the loaded lists to be read again once no action is running.
        void Refresh()
        {
            // Only lists already shown or attempted are re-read; a state of Empty means the screen
            // never asked for them.
            if (DevicesState != LoadState.Empty) devicesWanted = true;
            if (ActivityState != LoadState.Empty) activityWanted = true;
        }

        void Wanted()
        {
            // While an action runs the flags stay set, and the next ActAsync end calls Wanted
            // again.
            if (acting) return;
            if (devicesWanted)
            {
                devicesWanted = false;
                GC.KeepAlive(LoadDevices());
            }
            if (activityWanted)
            {
                activityWanted = false;
                GC.KeepAlive(LoadActivity());
            }
        }

        static void Fail(Outcome block, AuthResult result, string field, bool advice)
        {
            // An unreachable service gets a fixed text with no field, ignoring the mapped field
            // and advice.
            if (result.IsUnavailable)
            {
                block.Fail("unavailable", "Não foi possível falar com o serviço de contas. Tente de novo em instantes.", "");
                return;
            }
            // Only blocked and rate_limited carry the server wait onto the block: blocked with
            // Wait 120 gives a 120-second countdown and, with advice, the blocked note;
            // rate_limited gets the countdown without the note.
            bool blocked = result.Code == "blocked" || result.Code == "rate_limited";
            block.Fail(result.Code,
                result.Message.Length > 0 ? result.Message : GenericText,
                field, blocked ? result.Wait ?? 0 : 0, result.AttemptsLeft,
                advice && result.Code == "blocked" ? BlockedNote : "");
        }

        // ---- lists on entering the screen ---------------------------------

        public Task LoadDevices()
        {
            return LoadDevicesAsync();
        }

        async Task LoadDevicesAsync()
        {
            // With no account the state is left unchanged and nothing is read.
            if (account == null) return;
            // Incrementing here makes any earlier load still waiting drop its answer at the checks
            // below.
            int generation = ++devicesSerial;
            int mine = serial;
            var owner = account;
            DevicesState = LoadState.Loading;
            DevicesLoad.Clear();
            changed();
            // Yield first so the loading state is shown before the request.
            await Task.Yield();
            if (generation != devicesSerial || mine != serial) return;
            // With an action running the read is put off; the state stays Loading until Wanted
            // starts it again.
            if (Acting) { devicesWanted = true; return; }
            // Read registers the request so an action started meanwhile waits for it.
            AuthResult result = await Read(owner, client.Devices);
            if (generation != devicesSerial || mine != serial) return;
            if (result != null && result.IsOk)
            {
                Devices = result.Devices;
                DevicesState = LoadState.Ready;
            }
            else
            {
                // A failure empties the list, so stale devices are not shown next to the error.
                Devices = new List<DeviceInfo>();
                DevicesState = LoadState.Failed;
                ListFailed(DevicesLoad, result);
            }
            changed();
        }

        public Task LoadActivity()
        {
            return LoadActivityAsync();
        }

        async Task LoadActivityAsync()
        {
            if (account == null) return;
            int generation = ++activitySerial;
            int mine = serial;
            var owner = account;
            ActivityState = LoadState.Loading;
            ActivityLoad.Clear();
            changed();
            // Yield first so the loading state is shown before the request.
            await Task.Yield();
            if (generation != activitySerial || mine != serial) return;
            if (Acting) { activityWanted = true; return; }
            AuthResult result = await Read(owner, client.Activity);
            if (generation != activitySerial || mine != serial) return;
            if (result != null && result.IsOk)
            {
                // Only the first 20 events are kept, in the order the server sent them.
                Events = result.Events.Take(20).ToList();
                ActivityState = LoadState.Ready;
            }
            else
            {
                Events = new List<AccessEvent>();
                ActivityState = LoadState.Failed;
                ListFailed(ActivityLoad, result);
            }
            changed();
        }

        async Task<AuthResult> Read(SignedAccount owner, Func<string, Task<AuthResult>> request)
        {
            Task<AuthResult> task;
            try
            {
                // If flow.Call throws before returning a task, nothing is registered and null is
                // returned.
                task = flow.Call(owner, request);
            }
            catch (Exception)
            {
                return null;
            }
            lock (reading) reading.Add(task);
            try
            {
                return await task;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Removed in finally, so a failed read never keeps an action waiting.
                lock (reading) reading.Remove(task);
            }
        }

        static void ListFailed(Outcome block, AuthResult result)
        {
            // A null result means the read threw, so it is shown as an unreachable service, like
            // an Unavailable answer.
            if (result == null || result.IsUnavailable)
                block.Fail("unavailable", "Não foi possível falar com o serviço de contas. Tente de novo em instantes.", "");
            else
                Fail(block, result, "", false);
        }
    }
}
