// Replacement for the vendor's transport library: a viewer's remote-control channel, the wire
// protocol's payloads, the Diffie-Hellman registration point and the clipboard message server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient
{
	public enum TransportProtocols { none, tcp }

	public enum ImageTypeOnWire : uint
	{
		UncompressedDOS8 = 1, CompressedDOS8, UncompressedUMSC8, CompressedUMSC8, UncompressedDOSTriple8, CompressedDOSTriple8,
	}

	public class ErrorEventArgs : EventArgs { }
	public class DisconnectedEventArgs : EventArgs { }

	public class WireProtocolScreenParameters
	{
		public bool OverrideHostSettings { get; set; }
		public UserModeImageType ImageType { get; set; } = UserModeImageType.JPG;
		public int ImageQuality { get; set; }
		public int FgFreq { get; set; }
		public int BgFreq { get; set; }
		public int CaptureFreq { get; set; }
		public int BandwidthLimit { get; set; }
	}

	public class WireProtocolViewerEnteredJointArgs
	{
		public string DisplayName { get; set; }
		public string AuthenticatedName { get; set; }
		public string Address { get; set; }
		public int TypeFlags { get; set; }
	}

	public class WireProtocolViewerLeftJointArgs : WireProtocolViewerEnteredJointArgs { }

	public class WireProtocolPauseTime
	{
		public uint Flags { get; set; }
		public string Message { get; set; } = "";
		public byte TextAttributes { get; set; }
		public byte WhitespaceAttributes { get; set; }
		public uint PauseID { get; set; }
	}

	public class WireProtocolResumeTime
	{
		public uint PauseID { get; set; }
	}

	public class WireProtocolRequestAutocheckpoint
	{
		public ushort IdAlgorithm { get; set; }
		public uint MinCheckpointBytes { get; set; }
		public uint MaxCheckpointBytes { get; set; }
		public uint CheckpointSeconds { get; set; }
	}

	public class PeerInfo
	{
		public string DisplayName { get; internal set; }
	}

	public class Connection
	{
		public PeerInfo Peer { get; } = new PeerInfo ();
		public string Application { get; internal set; }
	}

	public delegate void MediumHandlerIncomingStoppedHandler (IAsfMediumHandlerIncoming sender);

	// The peer's input bytes; a read waits for them and returns 0 once the channel is closed.
	class InputStream : Stream
	{
		readonly System.Collections.Concurrent.BlockingCollection<byte[]> chunks = new System.Collections.Concurrent.BlockingCollection<byte[]> ();
		byte[] current = new byte[0];
		int position;

		internal void Add (byte[] data) { try { chunks.Add (data); } catch (InvalidOperationException) { } }

		public override int Read (byte[] buffer, int offset, int count)
		{
			while (position == current.Length) {
				if (!chunks.TryTake (out current, System.Threading.Timeout.Infinite))
					return 0;
				position = 0;
			}
			int n = Math.Min (count, current.Length - position);
			Array.Copy (current, position, buffer, offset, n);
			position += n;
			return n;
		}

		protected override void Dispose (bool disposing) { chunks.CompleteAdding (); base.Dispose (disposing); }
		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException ();
		public override long Position { get => throw new NotSupportedException (); set => throw new NotSupportedException (); }
		public override void Flush () { }
		public override long Seek (long offset, SeekOrigin origin) => throw new NotSupportedException ();
		public override void SetLength (long value) => throw new NotSupportedException ();
		public override void Write (byte[] buffer, int offset, int count) => throw new NotSupportedException ();
	}

	// One viewer's remote-control channel; what the host sends goes to the peer as text lines.
	public class ClientApplication
	{
		readonly TextWriter peer;
		public ClientApplication (TextWriter peer) { this.peer = peer; }

		public event EventHandler<DisconnectedEventArgs> Disconnected;
		public event EventHandler<ErrorEventArgs> GeneralFailureError;
		public event EventHandler MediumStart;
		public event EventHandler RequestStart;
		public event EventHandler BeginReading;
		public event MediumHandlerIncomingStoppedHandler MediumHandlerIncomingStopped;
		public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint;
		public event EventHandler<WireProtocolViewerLeftJointArgs> ViewerLeftJoint;
		public event EventHandler<WireProtocolRequestAutocheckpoint> RequestAutocheckpoint;
		public event EventHandler<WireProtocolPauseTime> RequestPauseTime;
		public event EventHandler<WireProtocolResumeTime> RequestResumeTime;
		public event EventHandler<WireProtocolScreenParameters> RequestScreenParameters;

		public Connection CurrentConnection { get; } = new Connection ();
		public Stream OutgoingStream { get; private set; } = new MemoryStream ();
		public Stream IncomingStream => Incoming;
		internal readonly InputStream Incoming = new InputStream ();
		public WireProtocolScreenParameters OverridenScreenParams { get; internal set; }

		// What the peer sends.
		internal void RaiseRequestStart () => RequestStart?.Invoke (this, EventArgs.Empty);
		internal void RaiseBeginReading () => BeginReading?.Invoke (this, EventArgs.Empty);
		internal void RaiseDisconnected () => Disconnected?.Invoke (this, new DisconnectedEventArgs ());
		internal void RaisePause (WireProtocolPauseTime e) => RequestPauseTime?.Invoke (this, e);
		internal void RaiseResume (WireProtocolResumeTime e) => RequestResumeTime?.Invoke (this, e);
		internal void RaiseAutocheckpoint (WireProtocolRequestAutocheckpoint e) => RequestAutocheckpoint?.Invoke (this, e);
		internal void RaiseScreenParameters (WireProtocolScreenParameters e) { OverridenScreenParams = e; RequestScreenParameters?.Invoke (this, e); }
		internal void RaiseJoined (WireProtocolViewerEnteredJointArgs e) => ViewerEnteredJoint?.Invoke (this, e);
		internal void RaiseLeft (WireProtocolViewerLeftJointArgs e) => ViewerLeftJoint?.Invoke (this, e);

		bool closed;

		// Nothing reaches the peer once the channel is closed, or once its link is gone.
		void Send (string line, params object[] args)
		{
			lock (peer) {
				if (closed) return;
				try {
					peer.WriteLine (args.Length == 0 ? line : string.Format (line, args));
					peer.Flush ();
				} catch (Exception) { }
			}
		}

		public void LocalSinkAttached () => Send ("sink-attached");
		public void SetWaitingForPermissionToConnect (bool waiting) => Send ("waiting-permission {0}", waiting ? 1 : 0);
		public void SendSysFyiShowMessage (uint eventType, int arg, string text) => Send ("show-message {0:X8} {1} {2}", eventType, arg, text);
		public void SendError (int hresult) => Send ("error {0:X8}", hresult);
		public void RequestStartIncoming () => Send ("start-incoming");
		public void ResetOutgoingStream () { FlushOutgoing (); OutgoingStream = new MemoryStream (); }
		public void SendMediumStartSequence () => Send ("start-sequence");
		public void SendMediumStopSequence () => Send ("stop-sequence");
		public void SendMediumControlFyiActualProtocol (ushort protocol) => Send ("actual-protocol {0}", protocol);
		public void SendFyiScreenComplete () { FlushOutgoing (); Send ("screen-complete"); }
		public void SendSysFyiVersionDetail (int kind, ushort platformId, ushort[] version) => Send ("version {0} {1} {2}", kind, platformId, string.Join (".", version));
		public void SendApplicationOptions (ASF_FYI_APPOPTIONS options) => Send ("app-options {0}", string.Join (",", options.Options));
		public void SendTick (byte hundredths) => Send ("tick {0}", hundredths);
		public void SendSysFyiTimePaused (uint milliseconds) => Send ("time-paused {0}", milliseconds);
		public void SendTime (uint milliseconds) => Send ("time {0}", milliseconds);
		public void SetBandwidth (int limit) => Send ("bandwidth {0}", limit);
		public void SendFyiActualScreenParameters (bool flag, uint imageType, uint imageQuality, uint captureFrequency, uint foregroundPolling, uint backgroundPolling, uint bandwidthLimit)
			=> Send ("screen-parameters {0} {1} {2} {3} {4} {5}", imageType, imageQuality, captureFrequency, foregroundPolling, backgroundPolling, bandwidthLimit);
		public void Close (bool arg)
		{
			Send ("close");
			lock (peer) closed = true;
			Incoming.Dispose ();
		}

		// Screen data the host wrote reaches the peer as one base64 line.
		void FlushOutgoing ()
		{
			if (OutgoingStream is MemoryStream m && m.Length > 0) {
				Send ("data {0}", Convert.ToBase64String (m.ToArray ()));
				m.SetLength (0);
			}
		}
	}
}

namespace Proxy.Mono.Transport.PrxNetClient.Asf
{
	public interface IAsfMediumHandlerIncoming { }

	public class ASF_FYI_APPOPTIONS
	{
		public ASF_FYI_APPOPTIONS (string[] options) { Options = options; }
		public string[] Options { get; }
	}
}

namespace Proxy.Mono.Transport.Security
{
	public interface IDiffieHellmanPrx : IDisposable
	{
		bool Init (byte[] p, byte[] g, int l);
		byte[] CreateKeyExchange ();
		byte[] DecryptKeyExchange (byte[] peerPublicKey);
	}

	public interface IDiffieHellmanPrxFactory
	{
		IDiffieHellmanPrx Create ();
	}

	// Where the host registers its Diffie-Hellman implementation for the transport.
	public static class DiffieHellmanProvider
	{
		public static IDiffieHellmanPrxFactory Factory { get; set; }
	}
}

namespace Proxy.Mono.Transport.MsgServer
{
	// The clipboard channel to the peer: the data object it serves or fills, and the peer's side.
	public class ClipboardMessageServer
	{
		public ProxyDataObject DataObject { get; set; }
		public bool DataObjectUsesMessageServer { get; set; }
		// The peer's formats, and the data of one of them.
		internal Func<List<FormatEtc>> PeerFormats = () => new List<FormatEtc> ();
		internal Func<FormatEtc, Task<byte[]>> PeerData = f => Task.FromResult<byte[]> (null);
	}
}
