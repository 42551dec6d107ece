// Stand-in for the macOS run loop and Objective-C runtime: the main thread's loop of posted actions,
// timers and user input lines, and selector dispatch to [Export]/[Action] methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ObjCRuntime
{
	public class Selector
	{
		public Selector (string name) { Name = name; }
		public string Name { get; }
		public override string ToString () => Name;
	}

	static class Dispatch
	{
		static MethodInfo Find (Type t, string selector)
		{
			for (; t != null; t = t.BaseType)
				foreach (var m in t.GetMethods (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.GetCustomAttributes<Foundation.ExportAttribute> ().Any (a => a.Selector == selector))
						return m;
			return null;
		}

		public static bool RespondsTo (object target, string selector) => target != null && Find (target.GetType (), selector) != null;

		// Calls the method exported as selector, passing as many of args as it takes.
		public static bool Send (object target, string selector, params object[] args)
		{
			var m = target == null ? null : Find (target.GetType (), selector);
			if (m == null)
				return false;
			var p = m.GetParameters ();
			try {
				m.Invoke (target, args.Take (p.Length).Concat (Enumerable.Repeat<object> (null, Math.Max (0, p.Length - args.Length))).ToArray ());
			} catch (TargetInvocationException e) {
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture (e.InnerException).Throw ();
			}
			return true;
		}
	}
}

namespace Foundation
{
	// The main thread's run loop. Actions posted from any thread, due timers and the user's input
	// lines (see UserInput) run here, one at a time.
	static class MainLoop
	{
		static readonly object gate = new object ();
		static readonly Queue<Action> posted = new Queue<Action> ();
		static readonly List<NSTimer> timers = new List<NSTimer> ();
		static readonly AutoResetEvent wake = new AutoResetEvent (false);
		static Thread mainThread;
		public static bool Terminated;

		public static bool IsMainThread => mainThread == null || Thread.CurrentThread == mainThread;

		public static void Reset ()
		{
			mainThread = Thread.CurrentThread;
			Terminated = false;
			lock (gate) { posted.Clear (); timers.Clear (); }
			SynchronizationContext.SetSynchronizationContext (new MainContext ());
		}

		public static void Post (Action a)
		{
			lock (gate) posted.Enqueue (a);
			wake.Set ();
		}

		public static void Invoke (Action a)
		{
			if (IsMainThread) { a (); return; }
			Exception error = null;
			using (var done = new ManualResetEventSlim ()) {
				Post (() => { try { a (); } catch (Exception e) { error = e; } finally { done.Set (); } });
				while (!done.Wait (100))
					if (Terminated) return;
			}
			if (error != null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture (error).Throw ();
		}

		public static void AddTimer (NSTimer t) { lock (gate) if (!timers.Contains (t)) timers.Add (t); wake.Set (); }
		public static void RemoveTimer (NSTimer t) { lock (gate) timers.Remove (t); }

		// Runs one pass: posted actions, due timers, then (when idle and allowed) one input line.
		// Returns false when nothing happened.
		static bool RunOnce (bool modal, bool input)
		{
			bool any = false;
			while (true) {
				Action a;
				lock (gate) { if (posted.Count == 0) break; a = posted.Dequeue (); }
				a ();
				any = true;
				if (Terminated) return true;
			}
			NSTimer[] due;
			var now = DateTime.UtcNow;
			lock (gate) due = timers.Where (t => t.FireAt <= now && (!modal || t.Modal)).ToArray ();
			foreach (var t in due) {
				if (!t.IsValid) continue;
				t.Fire ();
				any = true;
				if (Terminated) return true;
			}
			if (!any && input) {
				bool idle;
				lock (gate) idle = posted.Count == 0;
				if (idle && UserInput.Take (out var line)) {
					AppKit.NSApplication.SharedApplication.HandleInput (line);
					any = true;
				}
			}
			if (any)
				AppKit.NSApplication.SharedApplication.UpdateWindows ();
			return any;
		}

		static void Wait (int ms, bool input)
		{
			DateTime next;
			lock (gate) next = timers.Count == 0 ? DateTime.MaxValue : timers.Min (t => t.FireAt);
			var span = next == DateTime.MaxValue ? ms : Math.Max (0, Math.Min (ms, (int)(next - DateTime.UtcNow).TotalMilliseconds + 1));
			if (input) WaitHandle.WaitAny (new WaitHandle[] { wake, UserInput.Available }, span); else wake.WaitOne (span);
		}

		// Runs until done() is true or the app terminates.
		public static void Run (Func<bool> done, bool modal, bool input)
		{
			while (!Terminated && !done ()) {
				if (!RunOnce (modal, input))
					Wait (50, input);
			}
		}

		// Runs the modal loop until the user's next input line; null at the end of input.
		public static string NextLine ()
		{
			while (!Terminated) {
				if (UserInput.Take (out var line))
					return line;
				if (!RunOnce (true, false))
					Wait (50, true);
			}
			return null;
		}

		public static void RunUntil (DateTime until)
		{
			while (!Terminated && DateTime.UtcNow < until) {
				if (!RunOnce (false, false))
					Wait (Math.Max (1, (int)(until - DateTime.UtcNow).TotalMilliseconds), false);
			}
		}

		class MainContext : SynchronizationContext
		{
			public override void Post (SendOrPostCallback d, object state) => MainLoop.Post (() => d (state));
			public override void Send (SendOrPostCallback d, object state) => MainLoop.Invoke (() => d (state));
		}
	}

	// The stand-in's user: one input line per action, read from standard input (Console.In).
	static class UserInput
	{
		static readonly Queue<string> lines = new Queue<string> ();
		public static readonly ManualResetEvent Available = new ManualResetEvent (false);
		static Thread reader;
		static int generation;
		public static bool Ended { get; private set; }

		public static void Start ()
		{
			int gen;
			lock (lines) { lines.Clear (); Ended = false; Available.Reset (); gen = ++generation; }
			// A copy started by `open` reads its lines from the FIFO named here. It is opened for
			// writing too, so its input never ends and no writer's lines are lost between writers.
			var fifo = Environment.GetEnvironmentVariable ("MACHOST_INPUT");
			var input = Console.In;
			reader = new Thread (() => {
				string line;
				try {
					using (var r = fifo == null ? input : new System.IO.StreamReader (new System.IO.FileStream (fifo, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite)))
						while ((line = r.ReadLine ()) != null)
							lock (lines) { if (gen != generation) return; lines.Enqueue (line); Available.Set (); }
				} catch (Exception) { }
				lock (lines) { if (gen != generation) return; Ended = true; Available.Set (); }
			}) { IsBackground = true, Name = "stdin" };
			reader.Start ();
		}

		// The next line, or the end of input as null (once lines run out).
		public static bool Take (out string line)
		{
			lock (lines) {
				line = null;
				if (lines.Count > 0) {
					line = lines.Dequeue ();
				} else if (!Ended) {
					Available.Reset ();
					return false;
				}
				if (lines.Count == 0 && !Ended)
					Available.Reset ();
				return true;
			}
		}

		// Waits for the next line (for an alert); null at the end of input.
		public static string Next ()
		{
			while (true) {
				if (Take (out var line))
					return line;
				if (MainLoop.Terminated)
					return null;
				Available.WaitOne (100);
			}
		}
	}
}
