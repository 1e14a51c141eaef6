/*
 * Coordinates update passes over a client folder with game launches, under one lock. Run starts a
 * full pass and Resume a cheap one. Go updates the launcher itself, then either accepts Recheck's
 * answer or calls Sync, while open games or an UpdateBusyException divert it into LookStep, which
 * only asks Look whether files are current. BeginLaunch and EndLaunch count launches and mark work
 * as owed, and Tick, called repeatedly, resumes owed work once nothing holds the folder. Each
 * result is reported through the Outcome event.
 */
using System;
using System.Threading.Tasks;

namespace DaldaRia
{
    // What a pass of the loop is doing with the client folder.
    internal sealed class UpdateSteps
    {
        /// <summary>
        /// Values of mode; Mode exposes them as the raw int: 0 idle, 1 updating, 2 looking.
        /// </summary>
        const int Idle = 0, Updating = 1, Looking = 2;

        /// <summary>
        /// Guards mode, launching and resumeNeeded; the hooks and Outcome run outside it, except
        /// FlowBusy, which Tick and LookStep call while holding it.
        /// </summary>
        readonly object gate = new object();
        readonly string root;

        /// <summary>
        /// launching counts BeginLaunch calls not yet matched by EndLaunch; resumeNeeded marks work
        /// that Tick should retry.
        /// </summary>
        int mode, launching;
        bool resumeNeeded;

        /// <summary>
        /// Optional cheap check, consulted only on Resume passes; true means the folder is already
        /// current, so Sync is skipped.
        /// </summary>
        public Func<Task<bool>> Recheck;

        // The hooks default to safe no-ops, so a bare instance checks nothing
        // and updates nothing.
        public Func<Task<bool>> SelfUpdate = () => Task.FromResult(false);
        public Func<Task> Sync = () => Task.FromResult(0);
        public Func<Task<PeekResult>> Look = () => Task.FromResult(new PeekResult { Current = true });
        public Func<bool> FlowBusy = () => false;

        /// <summary>
        /// Starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        public event Action<StepOutcome, Exception> Outcome = (o, e) => { };

        public UpdateSteps(string clientRoot)
        {
            root = clientRoot;
        }

        public int Mode
        {
            get { lock (gate) return mode; }
        }

        public bool UpdateRunning
        {
            get { lock (gate) return mode == Updating; }
        }

        public bool LaunchRunning
        {
            get { lock (gate) return launching > 0; }
        }

        public bool ResumeNeeded
        {
            get { lock (gate) return resumeNeeded; }
        }

        bool GamesOpen()
        {
            return ClientSessions.ShouldWait(root);
        }

        // Runs a full pass.
        public Task Run()
        {
            return Go(false);
        }

        // Retries work a launch paused, trying the cheap recheck first.
        public Task Resume()
        {
            return Go(true);
        }

        // One pass of the loop. True when it resumed the pending work.
        public async Task<bool> Tick()
        {
            lock (gate)
            {
                // A pass needs all of these: work owed, no pass or look running, no launch, and
                // FlowBusy false.
                if (!resumeNeeded || mode != Idle || launching > 0 || FlowBusy())
                {
                    return false;
                }
            }
            // Checked outside the lock, so state can change before Resume; Go repeats its own
            // checks and may return at once, yet Tick still returns true.
            if (GamesOpen())
            {
                return false;
            }
            await Resume();
            return true;
        }

        // Takes the folder for one launch; refused while an update holds it.
        public bool BeginLaunch()
        {
            lock (gate)
            {
                // A running look does not block launches; only an update does.
                if (mode == Updating)
                {
                    return false;
                }
                launching++;
                // Marks a pass as owed so that Tick retries it after the launch ends.
                resumeNeeded = true;
            }
            return true;
        }

        // Called once the game has started or could not start.
        public void EndLaunch()
        {
            lock (gate)
            {
                // Unmatched calls are ignored, so the count never drops below zero.
                if (launching > 0)
                {
                    launching--;
                }
            }
        }

        public bool CanStart
        {
            get { lock (gate) return mode != Updating; }
        }

        async Task Go(bool cheap)
        {
            lock (gate)
            {
                // One pass at a time, and none during a launch, which left it owed for Tick; a
                // second call returns at once and raises no outcome.
                if (mode != Idle || launching > 0)
                {
                    return;
                }
                // Claiming the folder before any await keeps BeginLaunch refused for the whole
                // pass.
                mode = Updating;
            }

            Outcome(StepOutcome.Working, null);
            bool busy = false;
            Exception failure = null;
            try
            {
                // Open games are checked here, again after the launcher update and again before
                // Sync, since games may start in between.
                if (GamesOpen())
                {
                    await LookStep(false);
                    return;
                }
                else
                {
                    // The launcher updates itself first.
                    if (await SelfUpdate())
                    {
                        // A replaced launcher ends the pass as settled, and no client sync runs.
                        Settle();
                        Outcome(StepOutcome.Replaced, null);
                        return;
                    }
                    if (GamesOpen())
                    {
                        await LookStep(false);
                        return;
                    }
                    else
                    {
                        bool changed = false;
                        if (cheap && Recheck != null)
                        {
                            try
                            {
                                changed = await Recheck();
                            }
                            catch (UpdateBusyException)
                            {
                                // A busy folder goes to the outer catch and becomes a look, not a
                                // failed recheck.
                                throw;
                            }
                            catch (Exception)
                            {
                                // Any other recheck error falls back to a full Sync.
                                changed = false;
                            }
                        }
                        if (!changed)
                        {
                            if (GamesOpen())
                            {
                                await LookStep(false);
                                return;
                            }
                            else
                            {
                                await Sync();
                            }
                        }
                        // Both the recheck path and the sync path clear owed work.
                        Settle();
                        Outcome(StepOutcome.Synced, null);
                        return;
                    }
                }
            }
            catch (UpdateBusyException)
            {
                busy = true;
            }
            catch (Exception error)
            {
                failure = error;
            }

            // Reached only after a catch, since every successful path returns inside the try.
            if (busy)
            {
                // With lockBusy true, the look clears owed work and will not start another pass.
                await LookStep(true);
                return;
            }
            // Clearing owed work here means Tick does not retry a failed pass; only another Run or
            // Resume does.
            Settle();
            Outcome(StepOutcome.Failed, failure);
        }

        void Settle()
        {
            lock (gate)
            {
                mode = Idle;
                resumeNeeded = false;
            }
        }

        async Task LookStep(bool lockBusy)
        {
            lock (gate)
            {
                mode = Looking;
                // A look forced by open games keeps work owed for Tick; one forced by a busy
                // folder does not.
                resumeNeeded = !lockBusy;
            }
            Outcome(StepOutcome.Looking, null);

            PeekResult result = null;
            Exception error = null;
            try
            {
                result = await Look();
            }
            catch (Exception failure)
            {
                error = failure;
            }
            lock (gate)
            {
                // Freed before the retry below, because Go returns at once unless mode is Idle.
                mode = Idle;
            }
            // The games closed meanwhile and nothing else holds the folder:
            // run the pass now.
            if (!lockBusy && !GamesOpen())
            {
                bool canRetry;
                lock (gate)
                {
                    // Example: the games close during Look while no launch or flow is running, so
                    // Go(true) runs and its outcomes stand in for this look's result.
                    canRetry = launching == 0 && !FlowBusy();
                }
                if (canRetry)
                {
                    await Go(true);
                    return;
                }
            }
            if (error != null)
            {
                if (lockBusy)
                {
                    // Only a busy-folder look settles here; an open-games look leaves work owed.
                    Settle();
                }
                Outcome(StepOutcome.LookFailed, error);
                return;
            }
            // Current true reports GameOpen and false reports Pending; the default Look returns
            // Current true.
            Outcome(result.Current ? StepOutcome.GameOpen : StepOutcome.Pending, null);
        }
    }
}
