using System;
using System.Linq;
using System.Text;
using Xunit;

namespace MacHost.Tests
{
	/// <summary>
	/// A copy started through open (its input a FIFO) with a loopback gateway that plays viewer.
	/// </summary>
	sealed class Session : IDisposable
	{
		public readonly AppProcess App = new AppProcess ();
		public readonly LoopbackGateway Peer = new LoopbackGateway ();
		// A second gateway, when asked for, for a second session at the same time.
		public readonly LoopbackGateway Second;
		public readonly string Input, Output;

		public Session (params string[] config) : this (false, config) { }

		public Session (bool second, params string[] config)
		{
			Second = second ? new LoopbackGateway ("GW2") : null;
			App.WriteConfig (config.Concat (new[] { $"gateways=TCP,{Peer.Port},127.0.0.1" + (second ? $";TCP,{Second.Port},127.0.0.1" : "") }).ToArray ());
			(Input, Output) = App.Open ("-a", AppProcess.Bundle, "-n", "--args", "-debug");
			Peer.WaitFor ("host ");
			Second?.WaitFor ("host ");
		}

		public void Type (params string[] lines) { foreach (var l in lines) AppProcess.Send (Input, l); }
		int syncs;
		// Types the lines and waits until the copy has handled them.
		public void Do (params string[] lines)
		{
			Type (lines.Concat (new[] { "print menu" }).ToArray ());
			WaitFor ("  menu Quit", ++syncs);
		}
		public string WaitFor (string text, int count = 1) => AppProcess.WaitFor (Output, text, count);
		public string Shown => System.IO.File.ReadAllText (Output);
		public void Open (string user = "alice") => Peer.Send ($"session {user} RemoteControl");

		public void Dispose ()
		{
			Type ("quit");
			WaitFor ("app: terminated");
			Peer.Dispose ();
			Second?.Dispose ();
			App.Dispose ();
		}
	}

	public class SessionTests
	{
		[Fact]
		public void WithoutPermissionTheSessionStreamsAtOnce ()
		{
			using (var s = new Session ("permission=0", "host_notifications=1")) {
				s.Open ();
				s.Peer.Send ("autocheckpoint 1 100000 1000000 60");
				s.Peer.Send ("begin-reading");
				s.Peer.Send ("start");
				var got = s.Peer.WaitFor ("tick");
				var order = new[] { "start-incoming", "actual-protocol 98", "start-sequence", "time ", "version 1 4 6.1.0.100", "app-options", "screen-parameters", "data ", "screen-complete", "tick" };
				var at = order.Select (o => got.IndexOf (o)).ToArray ();
				Assert.True (at.All (i => i >= 0) && at.SequenceEqual (at.OrderBy (i => i)), got);
				s.WaitFor ("notification: Remote Control Session: Session opened by: GW1.");
				s.WaitFor ("status: host-connected.png");
				s.Type ("print menu");
				Assert.Contains ("  menu Active Users\n  menu Terminate Connection\n", s.WaitFor ("menu Quit"));

				s.Peer.Send ("end");
				s.Peer.WaitFor ("close");
				s.WaitFor ("notification: Remote Control Session: Session closed.");
				Assert.EndsWith ("status: host-idle.png\n", s.WaitFor ("Session closed.\nstatus: host-idle.png"));
			}
		}

		[Fact]
		public void SessionEndsWhenTheHostDropsTheLink ()
		{
			using (var s = new Session ()) {
				s.Open ();
				s.Peer.Send ("start");
				s.WaitFor ("status: host-connected.png");
				s.Do ("sleep");
				s.WaitFor ("notification: Remote Control Session: Session closed.");
				s.Do ("wake");
				s.Peer.WaitFor ("host ", 2);
				Assert.Contains ("menu Active Users [disabled]\n  menu Terminate Connection [disabled]", s.Shown.Substring (s.Shown.LastIndexOf ("menu Control Panel")));
			}
		}

		[Fact]
		public void GrantPromptRejectsWhenTheTimeRunsOut ()
		{
			using (var s = new Session ("permission=1", "grant_time=2")) {
				s.Open ();
				s.Peer.Send ("start");
				s.WaitFor ("window opened: Permission To Connect");
				s.Type ("print");
				var shown = s.WaitFor ("txtCountdown:");
				Assert.Contains ("txtUserMessage: Gateway GW1 wants to connect for remote control on behalf of alice.", shown);
				Assert.Contains ("txtCountdownMessage: Time remaining before automatic rejection:", shown);
				s.Peer.WaitFor ("waiting-permission 1");
				s.Peer.WaitFor ("error C004C020");
				s.WaitFor ("window closed: Permission To Connect");
				Assert.DoesNotContain ("start-incoming", s.Peer.Received);
			}
		}

		[Fact]
		public void RequestPromptAcceptsWhenTheTimeRunsOutAndAnswersAtOnce ()
		{
			using (var s = new Session ("permission=2", "request_time=2")) {
				s.Open ();
				s.Peer.Send ("start");
				s.WaitFor ("window opened: Permission To Connect");
				s.Peer.WaitFor ("start-incoming");

				// Yes and No answer before the time runs out; Details shows who is asking.
				s.Peer.Send ("end");
				s.Open ("bob");
				s.Peer.Send ("start");
				s.WaitFor ("window opened: Permission To Connect", 2);
				s.Type ("click btnDetails", "print Permission To Connect is requested by:", "click btnNo");
				s.Peer.WaitFor ("error C004C020");
				Assert.Contains ("window: Permission To Connect is requested by:\n  tblActiveUsers: 1 rows\n    bob | remote_control.png | 127.0.0.1:", s.Shown);

				s.Peer.Send ("end");
				s.Open ("carol");
				s.Peer.Send ("start");
				s.WaitFor ("window opened: Permission To Connect", 3);
				s.Type ("click btnYes");
				s.Peer.WaitFor ("start-incoming", 2);
			}
		}

		[Fact]
		public void PeerLeavingClosesThePrompt ()
		{
			using (var s = new Session (true, "permission=1", "grant_time=0")) {
				// A granted session that ends later leaves another gateway's prompt open.
				s.Second.Send ("session bob RemoteControl");
				s.Second.Send ("start");
				s.WaitFor ("window opened: Permission To Connect");
				s.Type ("click btnYes");
				s.Second.WaitFor ("start-incoming");
				s.Open ();
				s.Peer.Send ("start");
				s.WaitFor ("window opened: Permission To Connect", 2);
				s.Second.Send ("end");
				s.Second.WaitFor ("close");
				s.Do ();
				Assert.Single (s.Shown.Split ('\n'), l => l == "window closed: Permission To Connect");

				s.Peer.Send ("end");
				s.WaitFor ("window closed: Permission To Connect", 2);
				Assert.DoesNotContain ("error C004C020", s.Peer.WaitFor ("close"));
			}
		}

		[Fact]
		public void KeyboardAndMousePacketsReachTheDevice ()
		{
			using (var s = new Session ()) {
				s.Open ();
				s.Peer.Send ("begin-reading");
				s.Peer.Send ("start");
				s.Peer.WaitFor ("screen-complete");
				s.Peer.Send ("input 11040001020304");
				s.Peer.Send ("input 1208000100020003000400");
				// A keyboard packet shorter than four bytes is refused and input stops.
				s.Peer.Send ("input 11020001");
				s.Peer.Send ("input 11040005060708");
				var shown = s.WaitFor ("prxcap: mouse ax=0x0001 bx=0x0002 cx=0x0003 dx=0x0004");
				Assert.Contains ("prxcap: keyboard ax=0x0201 bx=0x0403", shown);
				System.Threading.Thread.Sleep (500);
				Assert.DoesNotContain ("bx=0x0807", s.Shown);
			}
		}

		[Fact]
		public void PauseShowsTheTextScreenAndResumeReturns ()
		{
			using (var s = new Session (true)) {
				s.Open ();
				s.Peer.Send ("start");
				s.Peer.WaitFor ("screen-complete");
				s.Peer.Send ("pause 7 1 7 0 Lunch break\\nback at two");
				var got = s.Peer.WaitFor ("stop-sequence");
				string chars = "";
				for (int i = 0; i < 100 && !chars.Contains ("Lunch"); i++, System.Threading.Thread.Sleep (100)) {
					var after = s.Peer.Received.Split ("stop-sequence").Last ();
					// Text mode: a character byte, then its attribute byte.
					chars = string.Join ("", after.Split ('\n').Where (l => l.StartsWith ("data "))
						.Select (l => Encoding.ASCII.GetString (Convert.FromBase64String (l.Substring (5)).Where ((b, k) => k % 2 == 1).ToArray ())));
				}
				Assert.Contains ("Lunch break", chars);
				Assert.Contains ("back at two", chars);
				s.Peer.Send ("resume 7");
				s.Peer.WaitFor ("screen-parameters", 2);

				// The capture device is shared: when this session ends, the other one's capture
				// is closed, and a pause there still shows its text screen.
				s.Second.Send ("session bob RemoteControl");
				s.Second.Send ("start");
				s.Second.WaitFor ("screen-complete");
				s.Peer.Send ("end");
				s.Peer.WaitFor ("close");
				s.Second.Send ("pause 8 1 7 0 Hold on");
				s.Second.WaitFor ("stop-sequence");
			}
		}

		[Fact]
		public void RecordingTimeCountsFromItsFirstUnpausedStart ()
		{
			using (var s = new Session ()) {
				s.Open ();
				s.Peer.Send ("autocheckpoint 0 0 0 0");
				s.Peer.Send ("start");
				s.Peer.WaitFor ("screen-complete");
				// Recording turned on at a checkpoint: ticks count from that checkpoint.
				s.Peer.Send ("autocheckpoint 1 0 0 60");
				s.Peer.Send ("start");
				s.Peer.WaitFor ("start-sequence", 2);
				s.Peer.WaitFor ("tick ", 3);
				// Off again, then on while paused: the time starts when the pause ends.
				s.Peer.Send ("autocheckpoint 0 0 0 0");
				s.Peer.Send ("start");
				s.Peer.WaitFor ("start-sequence", 3);
				s.Peer.Send ("autocheckpoint 1 0 0 60");
				s.Peer.Send ("pause 7 1 7 0 Hold on");
				s.Peer.WaitFor ("stop-sequence");
				s.Peer.Send ("resume 7");
				var got = s.Peer.WaitFor ("time ", 2);
				Assert.DoesNotContain ("tick 255", got);
				Assert.DoesNotContain ("time-paused", got);
			}
		}

		[Fact]
		public void CheckpointsAndScreenParametersFollowThePeerAndTheProfile ()
		{
			using (var s = new Session ()) {
				s.Open ();
				// Armed at once (no minimum bytes), a checkpoint fires after the 45 s minimum.
				s.Peer.Send ("autocheckpoint 1 0 0 1");
				s.Peer.Send ("start");
				s.Peer.WaitFor ("start-sequence");
				System.Threading.Thread.Sleep (20000);
				Assert.Single (s.Peer.Received.Split ('\n'), l => l == "start-sequence");
				s.Peer.WaitFor ("start-sequence", 2, 40);

				s.Peer.Send ("screen 1 30 10 5 1 65536");
				s.Peer.WaitFor ("bandwidth 65536");
				s.WaitFor ("prxcap: attributes codec 3 compression 30 refresh 15");

				s.Type ("menu Preferences", "pick comboScreenProfile 3");
				// The override still wins; without it the chosen profile applies.
				s.Peer.Send ("screen 0 30 10 5 1 65536");
				s.Peer.WaitFor ("bandwidth 32768");
				s.WaitFor ("prxcap: attributes codec 3 compression 30 refresh 3");
			}
		}

		[Fact]
		public void NotificationsTellOfViewersWhenTurnedOn ()
		{
			using (var s = new Session ("host_notifications=1")) {
				s.Open ();
				s.Peer.Send ("join 1 Ann ann.b 10.0.0.7");
				s.Peer.Send ("join 0 Rec rec 10.0.0.8");
				s.Peer.Send ("leave 1 Ann Ann 10.0.0.7");
				s.WaitFor ("notification: Remote Control Session: User \"Ann (authenticated as ann.b)\" at \"10.0.0.7\" has joined the Gateway-based connection.");
				s.WaitFor ("notification: Remote Control Session: Recording has started on Gateway-based connection.");
				s.WaitFor ("notification: Remote Control Session: User \"Ann\" at \"10.0.0.7\" has left the Gateway-based connection.");
			}
			using (var s = new Session ("host_notifications=0")) {
				s.Open ();
				s.Peer.Send ("join 1 Ann ann.b 10.0.0.7");
				s.Peer.WaitFor ("session ");
				s.Type ("print menu");
				Assert.DoesNotContain ("notification:", s.WaitFor ("menu Quit"));
			}
		}

		[Fact]
		public void TerminateEndsTheSession ()
		{
			using (var s = new Session ("show_bug_panel=True")) {
				s.Open ();
				s.Peer.Send ("start");
				s.WaitFor ("status: host-connected.png");
				s.Type ("menu Active Users", "print Active Users", "click btnTerminate", "Ok");
				s.WaitFor ("alert: Do you really want to terminate current connection?");
				s.Peer.WaitFor ("terminated 8A0D0306");
				s.Peer.WaitFor ("close");
				s.WaitFor ("status: host-idle.png");
				s.Type ("print Active Users", "print Control Panel");
				var shown = s.WaitFor ("background: ~BugPanelBackground~-Connected.png");
				Assert.Contains ("tblActiveUsers: 1 rows\n    alice | remote_control.png", shown);
				Assert.Contains ("tblActiveUsers: 0 rows", shown);
			}
		}
	}
}
