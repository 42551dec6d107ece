using System;
using System.Net.Sockets;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Host.Services;
using Proxy.Mono.Host;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Transport.PrxNetClient;

namespace MacHost
{
// CpState handles keeping track of where we are in the Checkpoint process.
// It handles updating the timing info, start times, etc. and tells PhSession when it is time to 
// generate a Checkpoint.
// It has the following states:
//		IDLE = Stream is not active.
//		ENABLED = Stream active
//		WAITING_FOR_SCREEN_COMPLETE = waiting for the first screen to be sent since the most
//		recent start or restart.
//		WAITING_FOR_MINBYTES = Waiting for the output bytes since the most recent start or
//		restart to be greater than the minimum byte requirement.
//		ARMED = We are armed, waiting for the maximum time or byte requirement to be exceeded 
//		or at least minimum time requirement before sending the checkpoint.
//		FIRED = The checkpoint event has fired.

	public class CpState {
		
		public struct CpEvalResults
		{
			public CpEvalResults(DateTime evalTime) {
				EvalTime = evalTime;
				GenerateTime = false;
				TimeMilliseconds = 0;
				GenerateTicks = false;
				TickHundredthsOfSecond = 0;
				GenerateTimePaused = false;
				TimePaused = 0;
				GenerateCheckpoint = false;
			}

			public uint CalculateTicksAndRoundEvalTime (DateTime tm) 
			{
				// Whole hundredths elapsed since the last tick, truncated. Example: 1234 ms
				// elapsed gives 123, and EvalTime is moved back to tm + 1230 ms so the 4 ms
				// remainder carries into the next tick rather than being lost.
				uint hundredthsOfSecond = (uint)(EvalTime - tm).TotalMilliseconds / 10;
				EvalTime = tm.AddMilliseconds (hundredthsOfSecond * 10);
				return hundredthsOfSecond;
			}

			public override string ToString() {
				return string.Format("[CpEvalResults: EvalTime={0}, GenerateTime={1}, TimeMilliseconds={2}, GenerateTicks={3}, TickHundredthsOfSecond={4}, GenerateCheckpoint={5}]", EvalTime, GenerateTime, TimeMilliseconds, GenerateTicks, TickHundredthsOfSecond, GenerateCheckpoint);

			}

			// Our "Current" Time. All the "Generate" parameters refer to actions that need to be taken at this time moment, and consequently are what we should use for "now".
			public DateTime EvalTime { get; private set; } 
			public bool GenerateTime { get; set; }
			public uint TimeMilliseconds { get; set; }
			public bool GenerateTicks { get; set; } 
			public uint TickHundredthsOfSecond { get; set; }
			public bool GenerateTimePaused { get; set; }
			public uint TimePaused { get; set; }
			public bool GenerateCheckpoint { get; set; }
		}

		private enum State {
			IDLE = 0,
			ENABLED = 1,
			WAITING_FOR_SCREEN_COMPLETE = 2,
			WAITING_FOR_MINBYTES = 3,
			ARMED = 4,
			FIRED = 5
		}

		private const ulong LOG_MASK_DEBUG = 0x10000000;

		private object thisLock = new object();
		private CpParams cpParams = null;	// On start
		private bool cpPaused = false;	// On start
		private State cpState = State.IDLE;

		// Time values.
		//
		private DateTime cpStreamTickTime = DateTime.MinValue; // Reset in start
		private DateTime cpStreamStartTime = DateTime.MinValue; // Reset in Start.
		private DateTime cpFromArmedToCpCount = DateTime.MinValue; // Reset in start
		private DateTime cpTimeLastRecorded = DateTime.MinValue; // Reset in start
		private uint cpTimePaused = 0; // Total time paused. Get's reset on reaching idle or restart, Is initialized in reset function

		// Byte counts.		
		//
		private ulong cpOutputBytes = 0; // Number of output bytes since Armed. Only accumulates if in WAITING_FOR_MINBYTES

		private Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger;

		private Proxy.Mono.Utility.PrxLog.InstanceLogger Log {
			get {
				if (instanceLogger == null)
					instanceLogger = new Proxy.Mono.Utility.PrxLog.InstanceLogger(Debug.Log, this);
				return instanceLogger;
			}
		}

		public CpState() {
			Reset();
		}

		public void Reset()
		{
			lock (thisLock)
			{
				cpParams = null;
				cpPaused = false;
				cpState = State.IDLE;
				cpStreamTickTime = DateTime.MinValue;
				cpStreamStartTime = DateTime.MinValue;
				cpFromArmedToCpCount = DateTime.MinValue;
				cpTimeLastRecorded = DateTime.MinValue;
				cpTimePaused = 0;
				cpOutputBytes = 0;
			}
		}

		private uint TotalMilliseconds(DateTime dtime) {
			// Ticks are 100 ns, so dividing by 10000 gives milliseconds; the cast keeps only the
			// low 32 bits and serves logging only.
			return (uint)(dtime.Ticks/10000);
		}

		//
		// Function to start a record. Provides the checkpoint parameters.
		// We return the evaluate results.
		//
		public CpEvalResults Start (CpParams newCpParams, bool paused)
		{
			// For eval time, we make sure to eval with forced time synchronization, but not allow generation
			// of checkpoints.
			var cpResults = Evaluate (true, false, true);
			// Evaluate runs before the lock is taken because it takes the same lock itself.
			Log.WriteInfo(LOG_MASK_DEBUG, "Start: Now: {0}ms, Params: {1}, Paused: {2}", TotalMilliseconds (cpResults.EvalTime), newCpParams != null ? newCpParams.ToString () : "null",  paused);

			lock (thisLock)
			{
				bool wasRecording = (cpParams != null && cpParams.Recording);
				bool timeWasPaused = cpPaused;
				Log.WriteInfo(LOG_MASK_DEBUG, "Start: Current Params: {0}", cpParams != null ? cpParams.ToString() : "null");
				Log.WriteInfo(LOG_MASK_DEBUG, "Start: wasRecording: {0}, timeWasPaused: {1}", wasRecording, timeWasPaused);

				// A copy is kept so later changes to the caller's object cannot alter the running
				// state.
				cpParams = CpParams.Clone(newCpParams);
				cpPaused = paused;

				if (cpParams != null && cpParams.Recording)
				{
					if (!cpPaused)
					{
						// We need to know how much time has passed for all time calculations.
						// EvalTime is "Now", for the moment at least.
					
						Log.WriteInfo(LOG_MASK_DEBUG, "Start: State: {0} -> {1}.", cpState, State.ENABLED);
						cpState = State.ENABLED;
						// If we were not recording before, then set the start tracking required items

						// A recording that began paused has no start time yet and starts here.
						if (!wasRecording || cpStreamStartTime == DateTime.MinValue)
						{
							// The start time is kept across a stop and restart while recording was
							// on; only the IDLE branch below or Reset clears it.
							if (cpStreamStartTime == DateTime.MinValue)
							{
								cpStreamStartTime = cpResults.EvalTime;  // Reset in Start
								cpTimePaused = 0;
								Log.WriteInfo(LOG_MASK_DEBUG, "Start: Start timekeeping on: {0}ms.", TotalMilliseconds(cpStreamStartTime));
							}
						} else {
							// We were recording, and now we are no longer paused. In this case, we need
							// to track how long it was since we paused, and make an adjustment to the pause time.
							if (timeWasPaused)
							{
								// Wall time from the moment of pausing to now; added to the paused
								// total so stream time excludes it.
								uint unpausedTime = (uint)(cpResults.EvalTime - cpTimeLastRecorded).TotalMilliseconds;
								cpTimePaused = cpTimePaused + unpausedTime;
								cpResults.GenerateTimePaused = true;
								cpResults.TimePaused = unpausedTime;
								Log.WriteInfo(LOG_MASK_DEBUG, "Start: Resuming timekeeping. Was paused for {0}ms. Total pause: {1}ms", unpausedTime, cpTimePaused);

							}
						}

						// Here we always generate time, and we do a calculation to be sure
						// that it accounts for a possible pause period.
						cpResults.GenerateTime = true;
						// Stream time in ms excluding pauses. Example: started 10000 ms ago with
						// 3000 ms paused gives 7000.
						cpResults.TimeMilliseconds = (uint)(cpResults.EvalTime - cpStreamStartTime).TotalMilliseconds - cpTimePaused;
						Log.WriteInfo(LOG_MASK_DEBUG, "Start: Generate Time: {0}ms.", cpResults.TimeMilliseconds);

						// Every unpaused start restarts the checkpoint cycle: wait for a full
						// screen, then for the minimum bytes.
						cpState = State.WAITING_FOR_SCREEN_COMPLETE;
						// In all cases, we tick the clock.
					
						cpOutputBytes = 0;
					
						cpStreamTickTime = cpResults.EvalTime;  // Reset in start
						// Both timers restart at the rounded now so the next tick and the armed
						// interval count from this start.
						cpFromArmedToCpCount = cpResults.EvalTime;  // Reset in start.
					} else {
						if (wasRecording && !timeWasPaused)
						{
							// In this case, we don't actually change state, but we need to save
							// the current time for the purposes of tracking paused time.
							// Note that there isn't a "pause restart" event - the remote control client
							// handles this due to the fact that the other client in a 2 client session
							// can restart the session with "start". So we must preserve the checkpoint
							// params and track the time accumulated.
							cpTimeLastRecorded = cpResults.EvalTime;
							Log.WriteInfo(LOG_MASK_DEBUG, "Start: Suspend timekeeping on: {0}ms.", TotalMilliseconds(cpTimeLastRecorded));
						}

					}
				}
				else 
				{
					Log.WriteInfo(LOG_MASK_DEBUG, "Start: State: {0} -> {1}.", cpState, State.IDLE);
					// We should be in idle state, restart
					cpPaused = false;
					// Recording off clears all timekeeping so the next recording starts a fresh
					// stream time.
					cpState = State.IDLE;
					cpStreamTickTime = DateTime.MinValue;  
					cpStreamStartTime = DateTime.MinValue;
					cpFromArmedToCpCount = DateTime.MinValue;  
					cpTimeLastRecorded = DateTime.MinValue;
					cpTimePaused = 0;
					cpOutputBytes = 0;
				
				}

			}
			return cpResults;

		}

		//
		// Evaluation of the process.
		//
		public CpEvalResults Evaluate (bool generateTicks, bool allowGenerateCheckpoint, bool forceTimeSynchronization)
		{
			// EvalTime is later rounded down to a whole tick, and that rounded value is what all
			// callers must treat as now.
			CpEvalResults cpResults = new CpEvalResults(DateTime.Now);

			lock (thisLock)
			{
				if (cpParams != null && cpParams.Recording && !cpPaused)
				{
					// Generate ticks is set if we can generate time tick messages need time ticks when there is a stream 
					// running. This may not be the case when we are waiting for a facilitator to reconnect
					// for example.
					// We want the ticks to be coordinated with the client side
					// ascending bridge. If the ticks are sent too frequently, they may be ignored
					// and, since we reset the tickstreamtime, we will lose time. This slows
					// replay timing and possibly other things. So, if we are not forcing time
					// synchronization, we only want to tick once the bridge assumes we have
					// a valid time base, which it does after it parses any packet.
				
					if (generateTicks // If host link is disconnected, the client side can stop the time ticks
						&& ((forceTimeSynchronization && cpState >= State.WAITING_FOR_SCREEN_COMPLETE)
							|| (!forceTimeSynchronization && cpState > State.WAITING_FOR_SCREEN_COMPLETE)))
					{
						// The tick base advances only by whole hundredths, so repeated calls do
						// not drift.
						uint msTickValue = cpResults.CalculateTicksAndRoundEvalTime (cpStreamTickTime); // Rounds evaltime to nearest tick
						cpStreamTickTime = cpResults.EvalTime;
					
						if (msTickValue > 0)
						{
							cpResults.GenerateTicks = true;
							cpResults.TickHundredthsOfSecond = msTickValue;
						}
					} else {
						// We have to round as well for auto-checkpointing purposes, but we don't actually
						// transmit the value.
						cpResults.CalculateTicksAndRoundEvalTime(cpStreamTickTime);
					}

					// Check to see if we should transition to Armed.
					if (cpState == State.WAITING_FOR_MINBYTES
						&& cpOutputBytes >= cpParams.CpMinBytes)
					{
						cpState = State.ARMED;
						cpFromArmedToCpCount = cpResults.EvalTime; // For better timing.
						Log.WriteInfo(LOG_MASK_DEBUG, "Evaluate: State: WAITING_FOR_MINBYTES -> ARMED.");
					}

					if (allowGenerateCheckpoint && cpState == State.ARMED)
					{
						// Nothing fires before CpMinMilliseconds since arming, however many bytes
						// were sent.
						if ((cpResults.EvalTime - cpFromArmedToCpCount).TotalMilliseconds >= cpParams.CpMinMilliseconds)
						{
							// After the minimum time, either the byte cap or the full interval
							// fires. cpOutputBytes stops growing once ARMED, so the byte test uses
							// the count reached at arming.
							if (cpOutputBytes >= cpParams.CpMaxBytes
								|| (cpResults.EvalTime - cpFromArmedToCpCount).TotalMilliseconds >= cpParams.CpMilliseconds)
							{
								// FIRED is final until the next Start; nothing here rearms it.
								cpState = State.FIRED;
								cpResults.GenerateCheckpoint = true;
								Log.WriteInfo(LOG_MASK_DEBUG, "Evaluate: State: ARMED -> FIRED.");

							}
						}
					}
				}
			}

			return cpResults;
		}

		//
		// Function that is called when the packet flow to the Remote receiver has been completed for
		// the current screen.
		//
		public void GotScreenComplete()
		{
			Log.WriteInfo (LOG_MASK_DEBUG, "GotScreenComplete Called.");
			lock (thisLock)
			{
				if (cpState == State.WAITING_FOR_SCREEN_COMPLETE)
				{
					cpState = State.WAITING_FOR_MINBYTES;
					// Bytes sent before the screen completed are not counted toward the minimum.
					cpOutputBytes = 0;
					Log.WriteInfo(LOG_MASK_DEBUG, "GotScreenComplete: State: WAITING_FOR_SCREEN_COMPLETE -> WAITING_FOR_MINBYTES.");
				}
			}
		}

		//
		// Function to add bytes to the output stream after Armed, so as to update the internal timers.
		//
		public void AddOutputBytes (ulong outputBytes)
		{
			lock (thisLock)
			{
				// Bytes are counted only while waiting for the minimum; in every other state they
				// are dropped.
				if (cpState == State.WAITING_FOR_MINBYTES)
				{
					cpOutputBytes = cpOutputBytes + outputBytes;
				}
			}
		}
	}

	public class CpParams
	{
		private const uint CHECKPOINT_MIN_SECONDS_DEFAULT = 45;
		public const ushort ALG_IDLE = 0;
		public const ushort ALG_ENABLED = 1;

		public CpParams(WireProtocolRequestAutocheckpoint wireParams)
		{
			CpAlgorithm = wireParams.IdAlgorithm;
			CpMinBytes = wireParams.MinCheckpointBytes;
			CpMaxBytes = wireParams.MaxCheckpointBytes;
			// Seconds to ms; a value over about 4.29 million seconds overflows uint before the
			// clamp below.
			CpMilliseconds = wireParams.CheckpointSeconds * 1000;
			CpMinMilliseconds = CHECKPOINT_MIN_SECONDS_DEFAULT * 1000;

			// We always have to sanitize the parameters coming in.
			if (CpAlgorithm >= 2)
			{
				CpAlgorithm = ALG_ENABLED;
				CpMinBytes = 100 * 1000;
				CpMaxBytes = 512 * 1000;
				CpMilliseconds = 5 * 60 * 1000;
			}

			if (CpAlgorithm != ALG_IDLE)
			{
				// Ranges: minimum bytes 0 to 512 000, maximum bytes 204 800 up, interval 30 s to
				// 24 h, minimum time 15 s to 60 s, so the 45 s default stays.
				CpMinBytes = Math.Max (0, Math.Min (512 * 1000, CpMinBytes));
				CpMaxBytes = Math.Max (200 * 1024, Math.Min (int.MaxValue, CpMaxBytes));
				CpMilliseconds = Math.Max (30 * 1000, Math.Min(24 * 60 * 60 * 1000, CpMilliseconds));
				CpMinMilliseconds = Math.Max (15 * 1000, Math.Min (60 * 1000, CpMinMilliseconds));
			}
		}

		private CpParams() {
		}

		public static CpParams Clone (CpParams other)
		{
			if (other == null)
				return null;
			return new CpParams () {
				CpAlgorithm = other.CpAlgorithm,
				CpMinBytes = other.CpMinBytes,
				CpMaxBytes = other.CpMaxBytes,
				CpMilliseconds = other.CpMilliseconds,
				CpMinMilliseconds = other.CpMinMilliseconds,
			};
		}

		public ushort CpAlgorithm { get; private set; }
		public uint CpMinBytes { get; private set; }
		public uint CpMaxBytes { get; private set; }
		public uint CpMilliseconds { get; private set; }
		public uint CpMinMilliseconds { get; private set; }

		/// <summary>
		/// Only algorithm 1 records; 0 is idle and higher values were already mapped to 1.
		/// </summary>
		public bool Recording { get { return (CpAlgorithm == ALG_ENABLED); } }

		public override string ToString() {
			return string.Format("[CpParams: CpAlgorithm={0}, CpMinBytes={1}, CpMaxBytes={2}, CpMilliseconds={3}, CpMinMilliseconds={4}, Recording={5}]", CpAlgorithm, CpMinBytes, CpMaxBytes, CpMilliseconds, CpMinMilliseconds, Recording);
		}


	}
}
