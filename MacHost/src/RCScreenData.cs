/*
 * Runs a background thread that reads encoded screen data from the native capturer and writes it
 * to the client application's outgoing stream, reacting to checkpoint, screen-completed and error
 * opcodes. Start moves the state from STOPPED to STARTED and spawns the thread. The thread starts
 * capture and moves to DATAFLOW, or back to STOPPED on failure, and its finally block always
 * returns to STOPPED. Stop, GenerateCheckpoint, ProcessMessage and profile refreshes wait in
 * WaitForDataflowToStart until the thread has left STARTED. thisLock guards the state, the two
 * events mark the thread's start and end, and streamingRes carries the thread's result back to
 * Stop.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.PrxNetClient;

namespace MacHost
{
  public class RCScreenData
  {
    /// <summary>
    /// This size is used both for the native capturer and for each read in the data loop, so buf
    /// and the length passed to ReadScreenData agree.
    /// </summary>
    private const int cap_buffer_size = 16384;
    /// <summary>
    /// How long Stop waits, after stopping capture, for the data thread to signal that it has ended
    /// before it returns ERROR.
    /// </summary>
    private const int wait_capturing_to_stop_ms = 10000;
    /// <summary>
    /// A capture error equal to this code counts as a normal end, so the thread reports COMPLETED
    /// instead of ERROR.
    /// </summary>
    private const int screen_completed_error = RCMacNativeCapturing.PRXCAP_ERR_CLOSED;
    private const ulong log_type = 2097152;

    // Thread-starting vars
    private ClientApplication clientApp = null;
    private IHost host = null;
    private RCApplication rcApp = null;

    // Checkpoint state
    private CpState cpState = null;

    // Data-thread control objects.
    private object thisLock = new object();
    private ManualResetEvent dataThreadStarted = new ManualResetEvent(false);
    private ManualResetEvent dataThreadStopped = new ManualResetEvent(false);

    // Data-thread state objects.
    private State state = State.STOPPED;
    /// <summary>
    /// Set when Start adds the event handlers, so Stop removes them only once and only if they were
    /// added.
    /// </summary>
    private bool needToUnsubscribe = false;

    private Thread screenDataThread = null;
    private RCMacNativeCapturing capture = null;
    /// <summary>
    /// Written by the data thread when capture fails to start, errors or ends, and returned by
    /// Stop.
    /// </summary>
    private RCApplication.DataStreamingResult streamingRes;


    //////// INSTANCE LOGGING /////////
    private Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger = null;
    /// <summary>
    /// Created on first use; log entries are tagged with this instance.
    /// </summary>
    private InstanceLogger Log { get {
      if(instanceLogger == null) {
        instanceLogger = new InstanceLogger(Debug.Log, this);
      }
      return instanceLogger;
    } }
    //////// INSTANCE LOGGING /////////

    public RCScreenData()
    {
    }

    /// <summary>
    /// Reads from the capturer, so Start must have run first.
    /// </summary>
    public int ActualProtocol { get { return capture.ActualProtocol; } }


    /// <summary>
    /// Returns false and changes nothing unless the state is STOPPED, so a second Start while
    /// running is refused. All fields are set under thisLock before the thread starts, and the
    /// thread takes the same lock before reading them.
    /// </summary>
    public bool Start(IHost _host, ClientApplication _clientApp, RCApplication _rcApp)
    {
      Log.WriteInfo(log_type, "Start Called");
      lock (this.thisLock) {
        if (this.state != State.STOPPED) {
          return false;
        }

        this.host = _host;
        this.clientApp = _clientApp;
        this.rcApp = _rcApp;
        this.cpState = rcApp.GetCpState();

        // Both handlers end in WaitForDataflowToStart, so an event that arrives before DATAFLOW
        // blocks until capture is running or has failed.
        Settings.Instance.SettingsChangedOccasionally += OnSettingsChanged;
        this.clientApp.RequestScreenParameters += OnRequestScreenParameters;
        this.needToUnsubscribe = true;

        this.capture = new RCMacNativeCapturing(cap_buffer_size);
        this.state = State.STARTED;
        // The events are reset before the thread starts, so waits cannot see signals left over
        // from an earlier run.
        this.dataThreadStarted.Reset();
        this.dataThreadStopped.Reset();
        this.screenDataThread = new Thread(ScreenDataThreadProc);
        this.screenDataThread.Start();
      }

      return true;
    }

    /// <summary>
    /// Removes the event handlers first, then deals with the data thread. If the thread never
    /// reached DATAFLOW, its stored result is returned at once. Otherwise capture is stopped and
    /// the method waits up to 10000 ms for dataThreadStopped.
    /// </summary>
    public RCApplication.DataStreamingResult Stop()
    {
      Log.WriteInfo(log_type, "Stop Called");
      lock(this.thisLock) {
        if(this.needToUnsubscribe) {
          Settings.Instance.SettingsChangedOccasionally -= OnSettingsChanged;
          this.clientApp.RequestScreenParameters -= OnRequestScreenParameters;
          this.needToUnsubscribe = false;
        }
      }

      // A data thread that already ended by itself has recorded its result.
      if(!WaitForDataflowToStart()) {
        Log.WriteError(log_type, "Stop Data-flow is not started. Exiting.");
        return this.streamingRes;
      }

      Log.WriteInfo(log_type, "Stop Calling capture.Stop()");
      this.capture.Stop();

      // On timeout ERROR is returned without waiting any longer for the thread.
      if(!this.dataThreadStopped.WaitOne(wait_capturing_to_stop_ms)) {
        Log.WriteError(log_type, "Stop Data-flow stop is failed. Exiting.");
        return RCApplication.DataStreamingResult.ERROR;
      }

      Log.WriteInfo(log_type, "Stop Exiting");
      return this.streamingRes;
    }

    public void GenerateCheckpoint()
    {
      Log.WriteInfo(log_type, "GenerateCheckpoint Called");

      // Does nothing if capture never reached DATAFLOW.
      if(!WaitForDataflowToStart()) {
        return;
      }

      this.capture.Refresh();
    }

    public bool ProcessMessage(byte[] buffer, int shift, int size, int header_size)
    {
      if(!WaitForDataflowToStart()) {
        return false;
      }

      // True only when the capturer answers PRXCAP_OP_NONE. It also returns false when the data
      // flow is not running.
      return this.capture.ProcessMessage(buffer, shift, size, header_size) 
        == RCMacNativeCapturing.prxcap_opcode_t.PRXCAP_OP_NONE;
    }

    /// <summary>
    /// Polls the state under thisLock and sleeps on dataThreadStarted for up to 100 ms between
    /// checks. It returns true for DATAFLOW and false for STOPPED, and keeps looping for STARTED.
    /// The timeout matters when the thread throws before setting dataThreadStarted: only the
    /// finally block then sets STOPPED, and the next poll sees it.
    /// </summary>
    private bool WaitForDataflowToStart()
    {
      while(true) {
        lock(this.thisLock) {
          if(this.state == State.DATAFLOW) {
            return true;
          } else if(this.state == State.STOPPED) {
            return false;
          }
        }

        this.dataThreadStarted.WaitOne(100);
      }
    }

    private void OnSettingsChanged(int ID)
    {
      SettingsID sid = (SettingsID)ID;
      // Only the active-profile and configuration settings trigger a refresh; other IDs are
      // ignored.
      if(sid == SettingsID.RCUserModeActiveProfile ||
         sid == SettingsID.HostRCConfiguration) {
        this.RefreshUserModeProfile();
      }
    }

    /// <summary>
    /// Builds the profile the same way the data thread does at start. Client overrides win when
    /// OverrideHostSettings is set; otherwise the current user-mode profile is used. The bandwidth
    /// goes to the client before the capturer gets the profile.
    /// </summary>
    private void RefreshUserModeProfile()
    {
      Log.WriteInfo(log_type, "RefreshUserModeProfile Called");

      if(!WaitForDataflowToStart()) {
        return;
      }

      CapturingProfile cp = null;
      WireProtocolScreenParameters os = this.clientApp.OverridenScreenParams;
      if (os != null && os.OverrideHostSettings) {
        cp = new CapturingProfile(os);
      } else {
        cp = new CapturingProfile(Settings.Instance.UserModeProfiles.ByKey(Settings.Instance.CurrentProfileKey));
      }

      Log.WriteInfo(log_type, "RefreshUserModeProfile Compression rate: {0}, Refresh rate: {1}",
        cp.CompressionRate, cp.RefreshRate);

      this.clientApp.SetBandwidth(cp.Bandwidth);
      this.capture.RefreshCapturingProfile(cp);
    }

    private void OnRequestScreenParameters(object sender, WireProtocolScreenParameters e)
    {
      this.RefreshUserModeProfile();
    }

    private void ScreenDataThreadProc()
    {
      Log.WriteInfo(log_type, "ScreenDataThreadProc Started");
      try {
        CapturingProfile cp = null;
        // Building the profile and starting capture happen under the lock, so other callers keep
        // seeing STARTED until the outcome is known.
        lock(this.thisLock) {
          if(this.state != State.STARTED) {
            Log.WriteError(log_type, "ScreenDataThreadProc Cannot start the thread, wrong state: {0}.", this.state);
            return;
          }

          WireProtocolScreenParameters os = this.clientApp.OverridenScreenParams;
          if (os != null && os.OverrideHostSettings) {
            cp = new CapturingProfile(os);
          } else {
            cp = new CapturingProfile(Settings.Instance.UserModeProfiles.ByKey(Settings.Instance.CurrentProfileKey));
          }
          this.clientApp.SetBandwidth(cp.Bandwidth);

          // On failure, the result and the STOPPED state are set before the signal. Waiters then
          // see STOPPED, and Stop returns ERROR without calling capture.Stop.
          if (!this.capture.Start(cp, host.ScreenIsAsleep)) {
            this.streamingRes = RCApplication.DataStreamingResult.ERROR;
            this.state = State.STOPPED;
            this.dataThreadStarted.Set();

            Log.WriteError(log_type, "ScreenDataThreadProc Failed to start screen-capture.");
            return;
          }

          this.state = State.DATAFLOW;
          this.dataThreadStarted.Set();
        }

        // The writer leaves the stream open (last argument true), so after a stream reset a new
        // writer can replace it without closing anything.
        BinaryWriter bw = new BinaryWriter(this.clientApp.OutgoingStream,
          Encoding.UTF8, true);

        byte[] buf = new byte[cap_buffer_size];
        // The first checkpoint writes to the stream as it is. Each later checkpoint resets the
        // outgoing stream, requests incoming data and opens a new writer before the start sequence
        // is sent again.
        bool firstCheckpoint = true;
        while(true) {
          int capturedSize = 0;
          RCMacNativeCapturing.prxcap_opcode_t opcode = this.capture.ReadScreenData(buf, 0, cap_buffer_size, ref capturedSize);
          if(opcode == RCMacNativeCapturing.prxcap_opcode_t.PRXCAP_OP_CHECKPOINT) {
            Log.WriteInfo(log_type, "ScreenDataThreadProc Got checkpoint.");

            CpState.CpEvalResults evalRes = this.cpState.Start(this.rcApp.GetCpParams(), false);
            this.rcApp.SendTicks(evalRes);
            this.rcApp.SendTimePaused(evalRes);

            if(!firstCheckpoint) {
              this.clientApp.ResetOutgoingStream();
              this.clientApp.RequestStartIncoming();
              bw = new BinaryWriter(this.clientApp.OutgoingStream, Encoding.UTF8, true);
            } else {
              firstCheckpoint = false;
            }

            // After a checkpoint the client gets the protocol, start sequence, time, version and
            // options, then the actual screen parameters if the capturer holds a profile with
            // settings.
            this.clientApp.SendMediumControlFyiActualProtocol((UInt16)this.capture.ActualProtocol);
            this.clientApp.SendMediumStartSequence();
            this.rcApp.SendTime(evalRes);
            this.rcApp.SendVersionDetail();
            this.rcApp.SendApplicationOptions();

            CapturingProfile ucp = this.capture.CurrentCapturingProfile;
            if(ucp != null) {
              if(ucp.Profile != null) {
                this.clientApp.SendFyiActualScreenParameters(
                  true,
                  (uint)rcApp.MapEncodingFromConfig(ucp.ImageType),
                  (uint)ucp.Profile.ImageQuality,
                  (uint)ucp.Profile.CaptureFrequency,
                  (uint)ucp.Profile.ForegroundPollingFrequency,
                  (uint)ucp.Profile.BackgroundPollingFrequency,
                  (uint)ucp.Profile.BandwidthLimit);
              }
            }
            // Skips the per-iteration Evaluate below, since cpState has just been started for this
            // checkpoint.
            continue;
          } else if(opcode == RCMacNativeCapturing.prxcap_opcode_t.PRXCAP_OP_ERROR) {
            // Example: LastError equal to PRXCAP_ERR_CLOSED gives COMPLETED; any other code gives
            // ERROR.
            this.streamingRes = this.capture.LastError == screen_completed_error ? 
              RCApplication.DataStreamingResult.COMPLETED : RCApplication.DataStreamingResult.ERROR;
            break;
          } else if(opcode == RCMacNativeCapturing.prxcap_opcode_t.PRXCAP_OP_SCREEN_COMPLETED) {
            Log.WriteInfo(log_type, "ScreenDataThreadProc Got screen-completed.");
            // Pending screen bytes are flushed to the stream before cpState and the client are
            // told the screen is complete.
            bw.Flush();

            this.cpState.GotScreenComplete();
            this.clientApp.SendFyiScreenComplete();
          } else if(opcode == RCMacNativeCapturing.prxcap_opcode_t.PRXCAP_OP_SCREEN_DATA) {
            try {
              // Bytes are counted in cpState only after the write succeeds. A failed write ends
              // the loop with ERROR.
              bw.Write(buf, 0, capturedSize);
              this.cpState.AddOutputBytes((UInt64)capturedSize);
            } catch {
              this.streamingRes = RCApplication.DataStreamingResult.ERROR;
              break;
            }
          }

          // Runs after every opcode that is not a checkpoint, including NONE and unknown ones.
          // When the evaluation asks for a checkpoint, a capture refresh is requested.
          CpState.CpEvalResults res = this.cpState.Evaluate(true, true, false);
          this.rcApp.SendTicks(res);
          if(res.GenerateCheckpoint) {
            Log.WriteInfo(log_type, "ScreenDataThreadProc 'Autochecpoint' triggers checkpoint.");
            this.capture.Refresh();
          }
        }

        // Reached only through a break, after an error opcode or a failed write.
        this.capture.Stop();
      } catch(Exception exc) {
        Log.WriteError(log_type, "ScreenDataThreadProc Exception: {0}", exc.Message);
        this.streamingRes = RCApplication.DataStreamingResult.ERROR;
        this.capture.Stop();
      } finally {
        // Runs on every exit, including the early returns above, so Stop and
        // WaitForDataflowToStart always end up seeing STOPPED. The state and dataThreadStopped
        // change together under the lock.
        lock(this.thisLock) {
          this.state = State.STOPPED;
          this.dataThreadStopped.Set();
        }

        Log.WriteInfo(log_type, "ScreenDataThreadProc Stopped. Result: {0}", this.streamingRes);
      }
    }

    /// <summary>
    /// STOPPED means idle or finished, STARTED means the thread exists but capture is not yet
    /// running, and DATAFLOW means screen data is being copied.
    /// </summary>
    enum State {
      STOPPED,
      STARTED,
      DATAFLOW,
    }
  }
}
