/*
 * Polls the local pasteboard change count every 500 ms on a background task and raises
 * ContentsChanged when the count differs from the last one seen. It also moves clipboard contents
 * between this host and the remote side through ProxyDataObjectForMac. CaptureLocalClipboard
 * caches the local contents for the message server. GetClientClipboard sets up delay rendering
 * from the remote dataset and records the new change count, so the poller does not report the
 * host's own write as a local change.
 */
using System;
using Proxy.Mono.Transport.MsgServer;

using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Common.PrxDataObject;

using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Common.PrxClipboard
{
	public class ClipboardServicesForMac : ClipboardServices
	{
		public event OnContentsChanged ContentsChanged;

		private const int checkChangeCountInterval = 500; // milliseconds

		private Mono.Utility.PrxCom.PrxCriticalSection critsec_;

		private nint changeCount_;
		private bool enableEvents_;
		/// <summary>
		/// Incremented on each StartTimer; a polling loop exits once its captured value no longer
		/// matches.
		/// </summary>
		private int timerGeneration_;

		/// <summary>
		/// While true, CheckChangeCount skips the pasteboard entirely, so the host's own write
		/// cannot raise ContentsChanged.
		/// </summary>
		private bool settingClipboardContents_;


		private InstanceLogger instanceLogger;


		public ClipboardServicesForMac()
		{
			this.critsec_ = new Mono.Utility.PrxCom.PrxCriticalSection();

			// Baseline count, so the first poll only fires on a change made after construction.
			this.changeCount_ = ProxyDataObjectForMac.GetChangeCount();
		}


		public void EnableContentsChangedEvents(bool enable)
		{
			bool startTimer = false;

			using (new Mono.Utility.PrxCom.SimpleLock(ref this.critsec_, true))
			{
				if (enable)
				{
					if (!this.enableEvents_)
					{
						this.enableEvents_ = true;

						startTimer = true;

						// Re-reads the baseline when events are turned back on, so changes made
						// while disabled are not reported.
						changeCount_ = ProxyDataObjectForMac.GetChangeCount();
					}
				}
				else
				{
					this.enableEvents_ = false;
				}
			}

			// The loop is started outside the lock; RunTimer reads enableEvents_ without taking
			// it. A loop still sleeping from before an off and on again ends, and the new one
			// takes its place.
			if (startTimer)
			{
				StartTimer();
			}
		}


		private void StartTimer()
		{
			// Example: enabling gives generation 1. Disabling and re-enabling while that loop is
			// still in its delay gives generation 2, so the old loop wakes, sees 1 != 2, and ends.
			int generation = System.Threading.Interlocked.Increment(ref this.timerGeneration_);
			System.Threading.Tasks.Task.Factory.StartNew(() => { RunTimer(generation); } );
		}


		private async System.Threading.Tasks.Task RunTimer(int generation)
		{
			while (this.enableEvents_ && generation == this.timerGeneration_)
			{
				CheckChangeCount();

				await System.Threading.Tasks.Task.Delay(checkChangeCountInterval).ConfigureAwait(false);
			}
		}


		private void CheckChangeCount()
		{
			if (!this.settingClipboardContents_)
			{
				nint newCount = ProxyDataObjectForMac.GetChangeCount();

				// Any difference counts, not only an increase.
				if (newCount != changeCount_)
				{
					changeCount_ = newCount;

					if (this.ContentsChanged != null)
					{
						Log.WriteInfo(0x80000000ul, "ClipboardServicesForMac detected local change");

						this.ContentsChanged();
					}
				}
			}
		}


		public bool GetClipboardProtocol(out Transport.PrxNetClient.TransportProtocols protocol, out int port)
		{
			protocol = Transport.PrxNetClient.TransportProtocols.none;

			port = -1;

			bool success = false;

			// Succeeds only when a TCP protocol entry exists and is enabled; otherwise it returns
			// false with none and port -1.
			var descriptor = Proxy.Mono.Host.PhSettings.Settings.Instance.Protocols.ByName("TCP");

			if (descriptor != null && descriptor.IsEnabled)
			{
				protocol = Transport.PrxNetClient.TransportProtocols.tcp;

				port = descriptor.Port;

				success = true;
			}

			return success;
		}


		public void SignalReverseConnection(string reference)
		{
			Proxy.Mono.Host.PhServer.Server.Instance.SignalReverseConnection(reference);
		}


		public async System.Threading.Tasks.Task<int> CaptureLocalClipboard(ClipboardMessageServer clsmsgserver)
		{
			Log.WriteInfo(0x80000000ul, "CaptureLocalClipboard cacheing local contents");

			var macobj = new ProxyDataObjectForMac();

			await macobj.CacheClipboard().ConfigureAwait(false);

			clsmsgserver.DataObject = macobj;
			// The local contents are already cached in the object, so the message server is not
			// used to fetch data.
			clsmsgserver.DataObjectUsesMessageServer = false;

			return 0;
		}


		public async System.Threading.Tasks.Task<int> GetClientClipboard(ClipboardMessageServer clsmsgserver)
		{
			Log.WriteInfo(0x80000000ul, "GetClientClipboard about to retrieve remote formats");

			var macobj = new ProxyDataObjectForMac();

			// setup delay rendering
			await macobj.DelayRenderDataset(clsmsgserver);

			this.settingClipboardContents_ = true;

			try
			{
				// Stores the count produced by the host's own write as the baseline, so the next
				// poll finds no difference.
				this.changeCount_ = macobj.DelayRenderDataObject();	// does NOT trigger dataset rendering
			}
			finally
			{
				this.settingClipboardContents_ = false;
			}

			// no need to send anything
			clsmsgserver.DataObject = macobj;
			clsmsgserver.DataObjectUsesMessageServer = true;

			return 0;
		}


		// required virtuals

		public int StopClipboard()
		{
			return 0;
		}


		/// <summary>
		/// Created on first use and reused afterwards.
		/// </summary>
		private InstanceLogger Log
		{
			get
			{
				if (this.instanceLogger == null)
				{
					this.instanceLogger = new InstanceLogger(MacHost.Debug.Log, this);
				}

				return this.instanceLogger;
			}
		}
	}
}
