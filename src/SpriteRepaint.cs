using System;
using System.Threading;
using System.Windows.Forms;

namespace DaldaRia
{
    // The one listener of SpriteCache.Ready: sprites load and draw on pool threads, so without it
    // a control would keep its silhouettes until something else repainted it. The static event
    // holds this object alive, which the callers that never store it rely on.
    internal sealed class SpriteRepaint
    {
        private readonly Control owner;
        private readonly Action repaint;
        /// <summary>
        /// 1 while a repaint is posted and has not run yet, so a burst of draws repaints once.
        /// </summary>
        private int queued;

        public SpriteRepaint(Control owner, Action repaint)
        {
            this.owner = owner;
            this.repaint = repaint;
            SpriteCache.Shared.Ready += Ready;
            owner.Disposed += delegate { SpriteCache.Shared.Ready -= Ready; };
            // A posted call is lost with the handle it was posted to, so a new handle starts clear.
            owner.HandleCreated += delegate { Interlocked.Exchange(ref queued, 0); };
        }

        // Runs on a pool thread.
        private void Ready()
        {
            if (owner.IsDisposed || !owner.IsHandleCreated || Interlocked.Exchange(ref queued, 1) == 1)
            {
                return;
            }
            // The handle can go away between the check and the call; BeginInvoke then throws, and
            // there is nothing left to repaint.
            try
            {
                owner.BeginInvoke(new Action(Run));
            }
            catch (InvalidOperationException)
            {
                Interlocked.Exchange(ref queued, 0);
            }
        }

        private void Run()
        {
            // Cleared before painting, so a draw finishing during the repaint posts another one.
            Interlocked.Exchange(ref queued, 0);
            if (!owner.IsDisposed)
            {
                repaint();
            }
        }
    }
}
