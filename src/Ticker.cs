using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace DaldaRia
{
    // Frame clock for animations: calls tick on the UI thread about 60 times a second while
    // Running. Seconds keeps counting while stopped, so callers can time things across pauses.
    internal sealed class Ticker
    {
        private readonly Control owner;
        private readonly Timer timer = new Timer { Interval = 16 };
        private readonly Stopwatch clock = Stopwatch.StartNew();

        public Ticker(Control owner, Action tick)
        {
            this.owner = owner;
            timer.Tick += delegate { tick(); };
            // Nobody disposes a Ticker, so the timer goes with the control it animates.
            owner.Disposed += delegate { timer.Dispose(); };
        }

        // Safe to set from inside tick. A disposed owner never restarts the timer.
        public bool Running
        {
            get { return timer.Enabled; }
            set { timer.Enabled = value && !owner.IsDisposed; }
        }

        public double Seconds { get { return clock.Elapsed.TotalSeconds; } }

        // Phase of Seconds within a repeating period, in [0, 1).
        public float Cycle(double period)
        {
            return (float)(Seconds % period / period);
        }
    }
}
