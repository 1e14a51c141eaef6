using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DaldaRia
{
	// One window is the whole app: a launch while one exists does not open a second
	// one — it asks that one to appear, through a registered window message.
	internal sealed class SingleInstance : IDisposable
	{
		public const string DefaultName = "DaldaRia.Window";

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessage")]
		private static extern int RegisterWindowMessage(string text);

		[DllImport("user32.dll", EntryPoint = "PostMessage")]
		private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

		// The number both sides must agree on without exchanging a handle.
		public static int ShowMessage(string name) { return RegisterWindowMessage("DaldaRia.Show." + name); }

		// Claims the process-wide name. A launch that loses it is a second copy.
		// An abandoned name counts as claimed.
		public bool Claim()
		{
			// "Local\\" scopes the name to the current session.
			mutex = new Mutex(false, "Local\\" + name);
			// A zero timeout tests the mutex without blocking.
			try { owned = mutex.WaitOne(0); }
			catch (AbandonedMutexException) { owned = true; }
			if (!owned)
			{
				mutex.Dispose();
				mutex = null;
			}
			return owned;
		}

		// The message a window sends once it has shown itself.
		public static int AckMessage(string name) { return RegisterWindowMessage("DaldaRia.Shown." + name); }

		// A window that revealed itself says so, for the second copy that might still be waiting.
		public static void Acknowledge(string name) { PostMessage((IntPtr)0xffff, AckMessage(name), IntPtr.Zero, IntPtr.Zero); }

		// Asks the running copy to show itself and waits until it says it has. That copy may
		// exist before its window does, so the request is repeated while waiting.
		public bool SignalOwnerAndWait(int milliseconds)
		{
			int acknowledgement = AckMessage(name);
			Listener listener = new Listener(acknowledgement);
			try
			{
				Stopwatch watch = Stopwatch.StartNew();
				long nextSignal = 0;
				while (!listener.Answered && watch.ElapsedMilliseconds < milliseconds)
				{
					// The window may exist without its clock running yet: ask again while waiting.
					if (watch.ElapsedMilliseconds >= nextSignal)
					{
						PostMessage((IntPtr)0xffff, ShowMessage(name), IntPtr.Zero, IntPtr.Zero);
						// The request is re-sent every 250ms until answered or until the time runs
						// out, which returns false.
						nextSignal = watch.ElapsedMilliseconds + 250;
					}
					// Pumps messages so the Listener's WndProc runs on this thread. Without it
					// Answered never changes.
					Application.DoEvents();
					Thread.Sleep(10);
				}
				return listener.Answered;
			}
			finally { listener.Dispose(); }
		}

		private readonly string name;
		private Mutex mutex;
		private bool owned;

		public SingleInstance(string name)
		{
			this.name = name;
		}

		public void Dispose()
		{
			if (mutex == null) return;
			// ReleaseMutex throws when the calling thread does not own the mutex, so Dispose
			// belongs on the claiming thread.
			if (owned) try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
			mutex.Dispose();
			mutex = null;
		}

		// Receives the acknowledgement message.
		private sealed class Listener : NativeWindow, IDisposable
		{
			private readonly int message;
			public bool Answered;

			public Listener(int message)
			{
				this.message = message;
				// A default CreateParams gives a hidden top-level window, which broadcasts reach.
				CreateHandle(new CreateParams());
			}

			protected override void WndProc(ref Message m)
			{
				if (m.Msg == message) Answered = true;
				base.WndProc(ref m);
			}

			public void Dispose()
			{
				DestroyHandle();
			}
		}
	}
}
