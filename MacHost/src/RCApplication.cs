using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Platforms.Common;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxLog;
using PrxConfig = Proxy.Mono.Utility.PrxConfig;
using PrxPlatformInfo = Proxy.Mono.Utility.PrxPlatformInfo;

namespace MacHost
{
    /// <summary>
    /// PROXY Pro Host application
    /// </summary>
    public class RCApplication : IHostApplication
    {
        // Public definitions
        /// <summary>
        /// State of streaming after Stop function is called
        /// </summary>
        public enum DataStreamingResult
        {
            /// <summary>
            /// No state
            /// </summary>
            NONE,

            /// <summary>
            /// Stopped normally
            /// </summary>
            STOPPED,

            /// <summary>
            /// There was an error
            /// </summary>
            ERROR,

            /// <summary>
            /// Capturing ended because the module closed
            /// </summary>
            COMPLETED
        };

        /// <summary>
        /// Exception to pass through Stop() call
        /// </summary>
        public class ScreenDataStopException : Exception
        {
            public ScreenDataStopException() : base("Stop was called") { }
        };

        /// <summary>
        /// Exception to pass an error
        /// </summary>
        public class ScreenDataErrorException : Exception
        {
            public ScreenDataErrorException() : base("There was an error in screen-data streaming") { }
        };

        // Instance definitions
        // Private Enumerations
        enum State
        {
            NONE,
            LOCALSINKATTACHED,
            STARTED,
            DATAFLOW,
            STOPPED
        }

        enum StreamingType
        {
            NONE,
            SCREEN,
            TEXT
        };

        /// <summary>
        /// PauseTimeResult stores state for pause/resume cp mode development. The null struct represents resume state.
        /// </summary>
        private struct PauseTimeResult
        {
            //five fields are for passing PAUSE message state from wire to internal representation
            // unfortunately we can't separate this to other class, because it depend on both wire format and internal representation
            public bool paused;                 //flags & 1
            public string msg;                  //#NAME#"..."
            public byte lTextAttr;              //#ATTR# 7, 0
            public byte lBackAttr;              //#ATTR# 7, 0

            public PauseTimeResult(bool _paused, string _msg = "", byte _lTextAttr = 0, byte _lBackAttr = 0)
            {
                paused = _paused;
                msg = _msg;
                lTextAttr = _lTextAttr;
                lBackAttr = _lBackAttr;
            }

            //set internal pause state from wire pause message
            public void SetFromWire(WireProtocolPauseTime wire)
            {
                paused = (wire.Flags & 0x1) != 0; //flags & 1
                msg = wire.Message;
                lTextAttr = wire.TextAttributes;
                lBackAttr = wire.WhitespaceAttributes;
            }

            public bool Paused { get { return paused; } } //flags & 1
            public bool TextScreen { get { return paused || !string.IsNullOrEmpty(msg); } } //screen type flags || empty message
        };

        // Private Constants
        private const int wait_app_req_start_task_to_finish_ms = 30000;
        private const int wait_capturing_to_stop_ms = 30000;
        private const int wait_for_data_flow_to_start_ms = 10000;
        private const int input_msg_header_size = 3;
        private const int input_buffer_size = 16 * 1024;
        private const ulong log_category = 0x200000;

        // Private data
        private object thisLock = new Object(); // Used to sync thread data
        private object stopLock = new Object(); // Used to synchronize Stop()
        private object cpLock = new Object(); // Used for sync cp params
        private IHost host;
        private State state;
        private StreamingType streamingType;
        private ClientApplication clientApp;
        private Thread screenDataThread;
        private Thread inputDataThread;
        private RCScreenData rcCapture;
        private ManualResetEvent stateChanged = new ManualResetEvent(false); // Used to stop/change the thread's state
        private ManualResetEvent dataThreadStarted = new ManualResetEvent(false);
        private ManualResetEvent dataThreadStopped = new ManualResetEvent(false);
        //state and cond variable for dataflow thread, when data thread is pausing.
        private CpState cpState = new CpState();
        private CpParams cpParams;
        private List<WireProtocolPauseTime> pauseTimeRequests = new List<WireProtocolPauseTime>(); // pending Pause/Resume requests to process in data thread
        private bool stopCalled;
        private Task requestStartTask;
        private InstanceLogger instanceLogger = null;


        // Public interfaces

        /// <summary>
        /// Create an application that is associated with the viewer.
        /// </summary>
        /// <param name="ClientApp"></param>
        /// <param name="Host"></param>
        public RCApplication(ClientApplication ClientApp, IHost Host )
        {
            Log.WriteInfo(log_category, "RCApplication Called");

            clientApp = ClientApp;
            host = Host;
            Id = Guid.NewGuid();

            clientApp.Disconnected += OnAppDisconnected;

            // Hook up the events
            clientApp.GeneralFailureError += OnAppGeneralFailureError;

            clientApp.MediumStart += OnAppMediumStart;
            clientApp.RequestStart += OnAppRequestStart;
            clientApp.BeginReading += OnAppBeginReading;

            clientApp.MediumHandlerIncomingStopped += OnMediumHandlerIncomingStopped;

            clientApp.ViewerEnteredJoint += OnViewerEnteredJoint;
            clientApp.ViewerLeftJoint += OnViewerLeftJoint;

            clientApp.RequestAutocheckpoint += OnRequestAutocheckpoint;
            clientApp.RequestPauseTime += OnRequestPauseTime;
            clientApp.RequestResumeTime += OnRequestResumeTime;
        }

        ~RCApplication()
        {
            Log.WriteInfo(log_category, "~RCApplication Called");

            // Unhook all the events
            clientApp.Disconnected -= OnAppDisconnected;

            // Unhook all the events
            clientApp.GeneralFailureError -= OnAppGeneralFailureError;

            clientApp.MediumStart -= OnAppMediumStart;
            clientApp.RequestStart -= OnAppRequestStart;
            clientApp.BeginReading -= OnAppBeginReading;
            
            clientApp.MediumHandlerIncomingStopped -= OnMediumHandlerIncomingStopped;

            clientApp.ViewerEnteredJoint -= OnViewerEnteredJoint;
            clientApp.ViewerLeftJoint -= OnViewerLeftJoint;

            clientApp.RequestAutocheckpoint -= OnRequestAutocheckpoint;
            clientApp.RequestPauseTime -= OnRequestPauseTime;
            clientApp.RequestResumeTime -= OnRequestResumeTime; 
        }

        /// <summary>
        /// PROXY Pro Gateway dispatcher sent an event with disconnect connection.
        /// </summary>
        public event EventHandler<AppIdEventArgs> ApplicationDisconnected;

        /// <summary>
        /// Indicate to the application that it is being established.
        /// </summary>
        public void Start()
        {
            Log.WriteInfo(log_category, "Start Called");
            lock (thisLock)
            {
                if (state != State.NONE)
                {
                    Log.WriteInfo(log_category, "Start Wrong state: {0}", state);
                }
                state = State.LOCALSINKATTACHED;
                dataThreadStarted.Reset();
                dataThreadStopped.Reset();
            }

            clientApp.LocalSinkAttached();

            host.UserNotification("Remote Control Session", string.Format("Session opened by: {0}.", clientApp.CurrentConnection.Peer.DisplayName));
        }

        /// <summary>
        /// Indicate to the applciation that it is being closed.
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            Log.WriteInfo(log_category, "Stop() Called");

            // Only call once
            bool callStop = true;
            lock (stopLock)
            {
                // The first call wins, so only one caller reaches the shutdown path and the return
                // value tells OnAppDisconnected whether to raise ApplicationDisconnected.
                if( stopCalled )
                {
                    Log.WriteInfo(log_category, "Stop Was already called");
                    return false;
                }
                stopCalled = true;
                // Stop does real shutdown work only while the data thread is starting or running;
                // from NONE, LOCALSINKATTACHED or STOPPED it goes straight to closing the
                // connection.
                callStop = state == State.STARTED || state == State.DATAFLOW;
            }

            if (callStop)
            {
                // Shutdown the query thread
                if (!WaitForDataflowToStart(RCApplication.wait_for_data_flow_to_start_ms))
                {
                    Log.WriteInfo(log_category, "Stop Data thread already stopped.");
                    // If the data thread ended or never reached DATAFLOW, the wait below ends as
                    // soon as it has stopped, and the connection is still closed.
                }

                //thread can be locked in stateChanged.WaitOne, while next operations need to exit thread from this state
                stateChanged.Set();
                // A timeout here is only logged; closing continues so that Stop cannot block for
                // more than about thirty seconds at this step.
                if (dataThreadStopped.WaitOne(wait_capturing_to_stop_ms))
                {
                    Log.WriteInfo(log_category, "Stop Data thread successfuly stopped.");
                }
                else
                {
                    Log.WriteError(log_category, "Stop Data thread failed to stop.");
                }
            }

            // Closing the client comes after the data thread is stopped and before joining the
            // input thread, since the input reader returns only when the incoming stream ends.
            clientApp.Close(false);

            // Don't wait too long
            if (inputDataThread != null)
                inputDataThread.Join(wait_capturing_to_stop_ms);

            host.UserNotification("Remote Control Session", "Session closed.");

            return true;
        }

        /// <summary>
        /// Return the unique id of this application.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// The name of the application that the user wants to access
        /// </summary>
        public string Application
        {
            get { return clientApp.CurrentConnection.Application; }
        }

        /// <summary>
        /// The client application for this object.
        /// </summary>
        public ClientApplication ClientApplicationInstance
        {
            get { return clientApp; }
        }

        // Connection to host
        private void OnAppDisconnected(object sender, DisconnectedEventArgs e)
        {
            Log.WriteInfo(log_category, "OnAppDisconnected Called");
            if (this.Stop())
            {
                this.NotifyApplicationDisconnected();
            }
        }

        private void OnAppGeneralFailureError(object sender, Proxy.Mono.Transport.PrxNetClient.ErrorEventArgs e)
        {
            Log.WriteInfo(log_category, "OnAppGeneralFailureError Called");
        }

        private void OnAppRequestStart(object sender, EventArgs e)
        {
            Log.WriteInfo(log_category, "OnAppRequestStart Called");

            // The previous start task is copied to a local because the task clears the field
            // itself when it finishes.
            Task rs = requestStartTask;
            if (rs != null)
            {
                // Start requests run one after another; a new one waits up to thirty seconds for
                // the previous one and then runs anyway.
                rs.Wait(wait_app_req_start_task_to_finish_ms);
            }

            requestStartTask = new Task(() =>
            {
                AppRequestStart();
                requestStartTask = null;
            });

            requestStartTask.Start();
        }

        private void AppRequestStart()
        {
            Log.WriteInfo(log_category, "AppRequestStart Called");

            lock (thisLock)
            {
                // Only the first start request after Start() asks permission and launches the data
                // thread; later ones while streaming become checkpoints.
                if (state == State.LOCALSINKATTACHED)
                {   // Received start request before OnAppBeginReading 
                    // (is it legal? If the state == State.NONE - could not be here)
                    if (!PermissionToConnect())
                    {
                        return;
                    }

                    // STARTED is set before the thread starts because ScreenDataThreadProc exits
                    // unless it finds exactly this state.
                    state = State.STARTED;

                    // Start thread capturing screen
                    screenDataThread = new System.Threading.Thread(new System.Threading.ThreadStart(ScreenDataThreadProc));
                    screenDataThread.Start();

                    // Send fyi start
                    clientApp.RequestStartIncoming();
                }
                else if (state == State.DATAFLOW)
                {   //this is technically wrong (US9653). Real action is blinking off mouse cursor in all connecting host app. (ASF-only workaround, not CP)
                    // GenerateCheckpoint waits for DATAFLOW, which is already the state here, and
                    // then takes thisLock again on the same thread, which Monitor allows.
                    GenerateCheckpoint();
                }
            }
        }

        private void OnAppBeginReading(object sender, EventArgs e)
        {
            Log.WriteInfo(log_category, "OnAppBeginReading Called");

            //host app ready to handle keyboard/mouse input from this connection
            lock (thisLock)
            {
                // Only need to start one input/query thread
                if (inputDataThread == null)
                {
                    inputDataThread = new System.Threading.Thread(new System.Threading.ThreadStart(InputDataThreadProc));
                    inputDataThread.Start();
                }
            }
        }

        private void OnAppMediumStart(object sender, EventArgs e)
        {
            Log.WriteInfo(log_category, "OnAppMediumStart Called");
        }

        private void OnMediumHandlerIncomingStopped(IAsfMediumHandlerIncoming sender)
        {
        }

        private string GetViewerIdentityString(WireProtocolViewerEnteredJointArgs viewer)
        {
            // When the two names match, the name appears once, for example "Ann"; otherwise "Ann
            // (authenticated as ann.b)".
            string identity = viewer.AuthenticatedName == viewer.DisplayName
                ? viewer.AuthenticatedName
                : string.Format("{0} (authenticated as {1})", viewer.DisplayName, viewer.AuthenticatedName);

            // Bit 0 of TypeFlags marks a real viewer; without it the participant is treated as a
            // recording and reported without name or address.
            if ((viewer.TypeFlags & 1) != 0)
            {
                return string.Format("User \"{0}\" at \"{1}\"", identity, viewer.Address);
            }
            return "Recording";
        }

        private string GetViewerActionString(WireProtocolViewerEnteredJointArgs viewer, bool joined)
        {
            if ((viewer.TypeFlags & 1) != 0)
            {
                return joined ? "has joined the" : "has left the";
            }
            return joined ? "has started on" : "has ended on";
        }

        private void OnViewerEnteredJoint(object sender, WireProtocolViewerEnteredJointArgs viewer)
        {
            Log.WriteInfo(log_category, "OnViewerEnteredJoint Called(Display Name: {0}, Authenticated Name: {1}, Address: {2}, Recording: {3})",
                          viewer.DisplayName, viewer.AuthenticatedName, viewer.Address, (viewer.TypeFlags & 1) == 0);
            host.UserNotification("Remote Control Session", string.Format("{0} {1} Gateway-based connection.",
                                  GetViewerIdentityString(viewer), GetViewerActionString(viewer, true)));
        }

        private void OnViewerLeftJoint(object sender, WireProtocolViewerLeftJointArgs viewer)
        {
            Log.WriteInfo(log_category, "OnViewerLeftJoint Called(Display Name: {0}, Authenticated Name: {1}, Address: {2}, Recording: {3})",
                          viewer.DisplayName, viewer.AuthenticatedName, viewer.Address, (viewer.TypeFlags & 1) == 0);
            host.UserNotification("Remote Control Session", string.Format("{0} {1} Gateway-based connection.",
                                  GetViewerIdentityString(viewer), GetViewerActionString(viewer, false)));
        }

        //main interface for maitaining state map for connecting peer to dataflow->pausing->pausing with messages thread.
        //no data thread message. change state and signal state changed.
        private void OnRequestPauseTime(object sender, WireProtocolPauseTime e)
        {
            lock (thisLock)
            {
                // A pause with a PauseID already pending is ignored, so a repeated request does
                // not wake the data thread again.
                if (pauseTimeRequests.FindIndex(req => req.PauseID == e.PauseID) == -1) //consider other mode of operation
                {
                    pauseTimeRequests.Add(e);
                    stateChanged.Set();
                }
            }
        }

        private void OnRequestResumeTime(object sender, WireProtocolResumeTime e)
        {
            lock (thisLock)
            {
                // A resume with an unknown PauseID does nothing; removing the last pending pause
                // makes the data thread return to screen capture.
                var idx = pauseTimeRequests.FindIndex(req => req.PauseID == e.PauseID); //consider other mode of operation
                if (idx != -1)
                {
                    pauseTimeRequests.RemoveAt(idx);
                    stateChanged.Set();
                }
            }
        }

        private bool PermissionToConnect()
        {
            // If the host requires permission to connect, then prompt the local user
            if (host.RequiresPermissionToConnect(Application))
            {
                clientApp.SetWaitingForPermissionToConnect(true);

                // Send a FYI_SHOW_MESSAGE with small event type indicating this in progress.
                // Well behaved ASPs should display "Incoming connection. Waiting for permission from remote user...".
                clientApp.SendSysFyiShowMessage(0x40000001u, 0, "");
            }

            // Start the prompt
            if (!host.PermissionToConnectGranted(Application, this, clientApp.CurrentConnection.Peer.DisplayName))
            {
                // The waiting flag is cleared on both outcomes so the connection does not stay in
                // the waiting state after denial.
                clientApp.SetWaitingForPermissionToConnect(false);

                Log.WriteError(log_category, "AppRequestStart Permission to connect is denied");
                // The error code is cast unchecked because it exceeds int.MaxValue as an unsigned
                // literal.
                clientApp.SendError(unchecked((int)0xC004C020));
                return false;
            }

            clientApp.SetWaitingForPermissionToConnect(false);
            return true;
        }

        private void GenerateCheckpoint()
        {
            if (!WaitForDataflowToStart(RCApplication.wait_for_data_flow_to_start_ms))
            {
                Log.WriteInfo(log_category, "GenerateCheckpoint Data thread is not started.");
                return;
            }

            lock (thisLock)
            {
                if (state != RCApplication.State.DATAFLOW)
                    return;

                // Text mode has no encoder to checkpoint, so the data thread is woken to rebuild
                // and resend the whole text screen.
                if (streamingType == StreamingType.TEXT)
                {
                    // stop screen thread, make a checkpoint and return the screen thread back with new mode
                    stateChanged.Set();
                }
                else if (streamingType == StreamingType.SCREEN)
                {
                    // just make a checkpoint with this screen thread and encoder
                    if (rcCapture != null) rcCapture.GenerateCheckpoint();
                }
            }
        }

        private bool WaitForDataflowToStart(int millisecondsTimeout = -1)
        {
            // The wait result is ignored; the state decides, so a timeout while still STARTED
            // returns false.
            dataThreadStarted.WaitOne(millisecondsTimeout); //application start or Garbage collection (via destructor) may require to wait for the thread
            lock (thisLock)
            {
                if (state == RCApplication.State.DATAFLOW)
                    return true;
                else if (state == RCApplication.State.STOPPED)
                    return false;
            }
            return false;
        }

        // return the pause time recorded state, and all the information that data thread sends over the wire to mark the text screen to MLM.
        private PauseTimeResult GetPauseTimeResult() //thread :: can be called out of dataflow thread (=data thread)
        {
            //careful about changing state of screenDataThread outside the data thread
            PauseTimeResult res = new PauseTimeResult(false);

            lock (thisLock)
            {
                // With no pending requests the result stays not paused with an empty message,
                // which selects screen streaming.
                if (pauseTimeRequests.Count != 0)
                {
                    // Message and colours come from the most recent request, but the session
                    // counts as paused if any pending request has flag bit 0 set.
                    res.SetFromWire(pauseTimeRequests.Last());
                    res.paused = pauseTimeRequests.Exists(item => (item.Flags & 0x1) != 0);
                }
            }

            return res;
        }

        private void ScreenDataThreadProc()
        {
            Log.WriteInfo(log_category, "ScreenDataThreadProc Started");
            try
            {
                // The thread has officially started
                lock (thisLock)
                {
                    // Stop may have run between creating this thread and its start;
                    // dataThreadStarted is still set so Stop and GenerateCheckpoint do not wait
                    // the full timeout.
                    if (stopCalled || state != State.STARTED)
                    {
                        Log.WriteInfo(log_category, "ScreenDataThreadProc in a 'stopping' state or not 'started'"
                            + " (stopCalled: {0}, state: {1}). Exiting.", stopCalled, state);
                        // in case we have any waiters
                        dataThreadStarted.Set();
                        throw new ScreenDataStopException();
                    }

                    state = State.DATAFLOW;
                    dataThreadStarted.Set();
                }

                // Send data
                bool sendStartSequence = false;
                while (true)
                {
                    PauseTimeResult res;
                    lock (thisLock)
                    {
                        // reset state
                        stateChanged.Reset();
                        if (stopCalled)
                        {
                            Log.WriteInfo(log_category, "ScreenDataThreadProc in a 'stopping' state. Exiting.");
                            throw new ScreenDataStopException();
                        }

                        // Start/Restart the stream based on the streamingType
                        res = GetPauseTimeResult();
                        // historically we had state for out streaming
                        streamingType = res.TextScreen ? StreamingType.TEXT : StreamingType.SCREEN;
                    }

                    Log.WriteInfo(log_category, "ScreenDataThreadProc New state: {0}",
                                  res.TextScreen? "TextScreen": "ScreenCapturing");

                    // Configure a start sequence with the required actual protocol
                    if (sendStartSequence)
                    {
                        ResetOutgoingStream();
                        clientApp.RequestStartIncoming();
                    }

                    // Make a decision about whether we are streaming text or screen
                    DataStreamingResult streamingResult;
                    if (res.TextScreen)
                        streamingResult = SendScreenDataDOS(res); // Will wait for streamingType to change
                    else
                        streamingResult = SendScreenDataUMSC(); // Will wait for streamingType to change

                    // Error returned, do whatever
                    if (streamingResult == DataStreamingResult.ERROR)
                        throw new ScreenDataErrorException();

                    // The states should be correct
                    sendStartSequence = true;
                }
            }
            catch (ScreenDataStopException)
            {
                Log.WriteInfo(log_category, "ScreenDataThreadProc Got ScreenDataStopException. Exiting.");
            }
            catch (ScreenDataErrorException)
            {
                Log.WriteInfo(log_category, "ScreenDataThreadProc Got ScreenDataErrorException. Exiting.");
            }
            catch (Exception exc)
            {
                Log.WriteException(log_category, exc);
            }

            // The thread has officially stopped
            lock (thisLock)
            {
                state = State.STOPPED;
                dataThreadStopped.Set();
            }

            Log.WriteInfo(log_category, "ScreenDataThreadProc Stopped");
        }

        // Return error, not a stop state
        private DataStreamingResult SendScreenDataDOS(PauseTimeResult res)
        {
            Log.WriteInfo(log_category, "SendScreenDataDOS Started: Paused: {0}, Message: {1}", res.Paused, res.msg);

            DataStreamingResult rs = DataStreamingResult.NONE;

            // Not certain what happens if an exception occurs here
            BinaryWriter writer = new BinaryWriter(clientApp.OutgoingStream, Encoding.UTF8, true);

            //Checkpoint and tick evaluation
            var cpRes = GetCpState().Start(this.GetCpParams(), res.Paused);
            SendTicks(cpRes);
            SendTimePaused(cpRes);

            // Add known DOS text based attribute for the header
            RCDOSModeData rcClient = new RCDOSModeData();
            rcClient.InitializeDOSMessageBuffer(res.msg, res.lTextAttr, res.lBackAttr);
            clientApp.SendMediumControlFyiActualProtocol((ushort)rcClient.ActualProtocol);
            clientApp.SendMediumStartSequence();

            //Send Mark
            SendTime(cpRes);

            //Sent data thread hash and poll interval
            this.SendVersionDetail();

            // We should just write here
            rcClient.WriteDOSMessageBuffer(writer);
            writer.Flush();

            // The checkpoint state is told the screen is complete before the viewer is, so later
            // Evaluate calls see a finished screen.
            GetCpState().GotScreenComplete();
            clientApp.SendFyiScreenComplete();

            //process screen complete, wait for EXIT event including ENTER events in case if transition from pause.
            stateChanged.WaitOne();

            Log.WriteInfo(log_category, "SendScreenDataDOS State changed. Stopping data stream.");

            //this feature is screwed without sending PAUSE message, hence we respond to EXIT sometimes with TICK message only.
            if (!res.Paused)
            {
                var cpRes2 = GetCpState().Evaluate(true, true, false); //tick with notification of real screen ready, but ASF doesn't need it now.
                SendTicks(cpRes2);
            }

            rs = DataStreamingResult.STOPPED;
            Log.WriteInfo(log_category, "SendScreenDataDOS Stopped with status: {0}", rs);
            return rs;
        }

        // Return error, not a stop state
        private DataStreamingResult SendScreenDataUMSC()
        {
            Log.WriteInfo(log_category, "ScreenDataUMSC Started");

            // Create the RCScreenCapturing
            DataStreamingResult rs;
            // be careful with locking the thread while useful (thread state to ASF dep) method may be called from other thread. Avoid deadlock
            lock (thisLock) // Is it necessary here? - yes for exchanging capturing with output format;
            {
                rcCapture = new RCScreenData();
                if (!rcCapture.Start(host, this.clientApp, this))
                {
                    Log.WriteInfo(log_category, "ScreenDataUMSC RCScreenCapturing.Start() failed.");
                    // Returning ERROR here ends the data thread through ScreenDataErrorException.
                    return DataStreamingResult.ERROR;
                }
            }

            stateChanged.WaitOne();
            
            Log.WriteInfo(log_category, "ScreenDataUMSC State changed. Stopping data stream.");
            rs = DataStreamingResult.NONE;
            lock (thisLock)
            {
                // Shutdown the capturing and input thread. Make sure the query thread stopped soon.
                rs = rcCapture.Stop();
                rcCapture =null;
            }

            Log.WriteInfo(log_category, "ScreenDataUMSC Stopped with status: {0}", rs);
            return rs;
        }

        private void InputDataThreadProc()
        {
            Log.WriteInfo(log_category, "InputDataThreadProc Started");
            byte[] buffer = new byte[input_buffer_size];
            BinaryReader reader = new BinaryReader(clientApp.IncomingStream, Encoding.UTF8, true);
            if (reader == null)
            {
                Log.WriteError(log_category, "InputDataThreadProc Cannot attach to the input stream.");
                Log.WriteInfo(log_category, "InputDataThreadProc Stopped");
                return;
            }

            while (true)
            {
                // Each input packet has a 3-byte header whose bytes 1 and 2 give the payload
                // length read next.
                if (ReadExactCount(reader, buffer, 0, input_msg_header_size) < input_msg_header_size)
                {
                    Log.WriteInfo(log_category, "InputDataThreadProc Read less data than expected.");
                    break;
                }
                int expectedSize = ExpectingPacketDataSize(buffer, 0, input_msg_header_size);
                if (expectedSize < 0)
                {
                    Log.WriteInfo(log_category, "InputDataThreadProc Invalid packet size.");
                    break;
                }
                // The buffer grows only for larger packets and keeps the header; for example a
                // 20000-byte payload needs 20003 bytes.
                if (expectedSize + input_msg_header_size > buffer.Length)
                {
                    byte[] larger = new byte[expectedSize + input_msg_header_size];
                    Buffer.BlockCopy(buffer, 0, larger, 0, input_msg_header_size);
                    buffer = larger;
                }
                if (ReadExactCount(reader, buffer, input_msg_header_size, expectedSize) < expectedSize)
                {
                    Log.WriteInfo(log_category, "InputDataThreadProc Read less data than expected.");
                    break;
                }

                RCScreenData queryThread = null;
                lock (thisLock)
                {
                    // Only process keyboard and mouse messages after permission is granted
                    if (state == State.DATAFLOW && streamingType == StreamingType.SCREEN)
                        queryThread = rcCapture;
                }

                if (queryThread != null)
                {
                    if (!queryThread.ProcessMessage(buffer, 0, expectedSize + input_msg_header_size, input_msg_header_size))
                    {
                        Log.WriteInfo(log_category, "InputDataThreadProc Error processing input message.");
                        break;
                    }
                }
            }

            Log.WriteInfo(log_category, "InputDataThreadProc Stopped");
        }

        private int ExpectingPacketDataSize(byte[] buffer, int shift, int size)
        {
            // The header must hold at least three bytes; with fewer the payload size is taken as
            // zero.
            if (size - shift < 3) {
                return 0;
            }
            return Utilities.ReadWordData(buffer, shift + 1);
        }

        private int ReadExactCount(BinaryReader reader, byte[] buffer, int index, int count)
        {
            try
            {
                int dataread = 0;
                while(dataread < count)
                {
                    int result = reader.Read(buffer, index + dataread, count - dataread);
                    // Read returning 0 means the stream has ended; the caller sees a short count
                    // and stops.
                    if (result == 0)
                    {
                        break;
                    }
                    dataread += result;
                }
                return dataread;
            }
            catch (ObjectDisposedException)
            {
                return 0;
            }
        }

        private void NotifyApplicationDisconnected()
        {
            Log.WriteInfo(log_category, "NotifyApplicationDisconnected Called");
            var handler = ApplicationDisconnected;
            if (handler != null)
            {
                handler.Invoke(this, new AppIdEventArgs(this.Id));
            }
        }

        private void ResetOutgoingStream()
        {
            clientApp.ResetOutgoingStream();
            clientApp.SendMediumStopSequence();
        }

        public void SendError(int error)
        {
            Log.WriteInfo(log_category, "SendError(error: 0x{0:x8}) Called", error);
            clientApp.SendError(error);
        }

        public void SendVersionDetail()
        {
            var v = PrxConfig.Global.Version;
            ushort[] aVersion = new ushort[4] { (ushort)v.Major, (ushort)v.Minor, (ushort)v.Build, (ushort)v.Revision };
            ushort pid = PrxPlatformInfo.Global.Handler.PlatformID;
            clientApp.SendSysFyiVersionDetail(1, pid, aVersion);
        }

        public void SendApplicationOptions()
        {
            var rawList = Proxy.Mono.Host.PhSettings.Settings.Instance.GetApplicationOptions();
            var view = new ASF_FYI_APPOPTIONS(rawList);
            clientApp.SendApplicationOptions(view);
        }

        // param cpRes - value struct returned by Evaluate or Start
        // method has no state changes and no locking
        public void SendTicks(CpState.CpEvalResults cpRes)
        {
            if (!cpRes.GenerateTicks) return;

            var res = cpRes.TickHundredthsOfSecond; //uint number expected because it may be greater than 1 byte
            // Ticks go out in chunks of at most 255; for example 600 hundredths are sent as 255,
            // 255 and 90.
            while (res != 0)
            {
                byte portion = (byte) Math.Min(res, 0xff);
                clientApp.SendTick(portion);
                res -= portion;
            }
        }

        // param cpRes - value struct returned by Evaluate or Start
        // method has no state changes and no locking
        public void SendTimePaused(CpState.CpEvalResults cpRes)
        {
            if (!cpRes.GenerateTimePaused) return;
            clientApp.SendSysFyiTimePaused(cpRes.TimePaused); //ok if value is 0.0
        }

        // param cpRes - value struct returned by Evaluate or Start
        // method has no state changes and no locking
        public void SendTime(CpState.CpEvalResults cpRes)
        {
            if (!cpRes.GenerateTime) return;
            clientApp.SendTime(cpRes.TimeMilliseconds);
        }

        // Map the encoding based on the value from the client
        public ImageTypeOnWire MapEncodingFromConfig(UserModeImageType configType)
        {
            switch (configType)
            {
                case UserModeImageType.UncompressedDOS8:
                    return ImageTypeOnWire.UncompressedDOS8;

                case UserModeImageType.CompressedDOS8:
                    return ImageTypeOnWire.CompressedDOS8;

                case UserModeImageType.UncompressedUMSC8:
                    return ImageTypeOnWire.UncompressedUMSC8;

                case UserModeImageType.CompressedUMSC8:
                    return ImageTypeOnWire.CompressedUMSC8;

                case UserModeImageType.UncompressedDOSTriple8:
                    return ImageTypeOnWire.UncompressedDOSTriple8;

                case UserModeImageType.CompressedDOSTriple8:
                    return ImageTypeOnWire.CompressedDOSTriple8;
            }
            // Unknown types fall back to uncompressed DOS8.
            return ImageTypeOnWire.UncompressedDOS8;
        }

        // public access to RCApplication state (ScreenDataThreadProc of RCApplication class)
        public CpState GetCpState()
        {
            return cpState;
        }

        // public access to RCApplication state (ScreenDataThreadProc of RCApplication class)
        public CpParams GetCpParams()
        {
            // cpParams is replaced by the autocheckpoint handler on another thread, so reads use
            // the same lock.
            lock (cpLock)
            {
                return cpParams;
            }
        }

        private void OnRequestAutocheckpoint(object sender, WireProtocolRequestAutocheckpoint e)
        {
            lock (cpLock)
            {
                cpParams = new CpParams(e);
            }
        }

        /// <summary>
        /// The logger is created on first use, including from the finalizer, and tags each entry
        /// with this instance.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }
    }
}
