using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace MacHost.Tests
{
	/// <summary>
	/// A gateway on 127.0.0.1 that the host connects to: it greets each link with its name and
	/// GUID, records the lines it receives and sends lines on the newest link.
	/// </summary>
	public sealed class LoopbackGateway : IDisposable
	{
		readonly TcpListener listener;
		readonly X509Certificate2 certificate;
		readonly List<string> received = new List<string> ();
		readonly List<TcpClient> clients = new List<TcpClient> ();
		TextWriter writer;
		public readonly string Name;
		public readonly Guid Guid;

		public LoopbackGateway (string name = "GW1", Guid? guid = null, bool tls = false, int port = 0)
		{
			listener = new TcpListener (IPAddress.Loopback, port);
			// A gateway coming back on its old port may find it still in TIME_WAIT.
			listener.Server.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			Name = name;
			Guid = guid ?? Guid.NewGuid ();
			if (tls)
				certificate = SelfSigned ();
			listener.Start ();
			Task.Run (Accept);
		}

		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
		public int Connections { get; private set; }
		public string Received { get { lock (received) return string.Join ("\n", received); } }

		static X509Certificate2 SelfSigned ()
		{
			using (var rsa = RSA.Create (2048)) {
				var req = new CertificateRequest ("CN=loopback-gateway", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				using (var cert = req.CreateSelfSigned (DateTimeOffset.Now.AddDays (-1), DateTimeOffset.Now.AddDays (1)))
					return X509CertificateLoader.LoadPkcs12 (cert.Export (X509ContentType.Pfx), null);
			}
		}

		async Task Accept ()
		{
			while (true) {
				TcpClient client;
				try { client = await listener.AcceptTcpClientAsync (); } catch (Exception) { return; }
				_ = Task.Run (() => Serve (client));
			}
		}

		async Task Serve (TcpClient client)
		{
			try {
				Stream stream = client.GetStream ();
				if (certificate != null) {
					var ssl = new SslStream (stream);
					await ssl.AuthenticateAsServerAsync (certificate);
					stream = ssl;
				}
				var w = TextWriter.Synchronized (new StreamWriter (stream) { AutoFlush = true, NewLine = "\n" });
				lock (received) { clients.Add (client); writer = w; Connections++; }
				w.WriteLine ("hello {0} {1}", Name, Guid);
				var reader = new StreamReader (stream);
				string line;
				while ((line = await reader.ReadLineAsync ()) != null)
					lock (received) received.Add (line);
				lock (received) received.Add ("(closed)");
			} catch (Exception) {
				lock (received) received.Add ("(failed)");
			}
		}

		public void Send (string line)
		{
			TextWriter w;
			lock (received) w = writer;
			w.WriteLine (line);
		}

		/// <summary>
		/// Waits until the received lines hold text count times.
		/// </summary>
		public string WaitFor (string text, int count = 1, int seconds = 20)
		{
			var until = DateTime.UtcNow.AddSeconds (seconds);
			while (true) {
				var all = Received;
				int n = 0;
				for (int i = all.IndexOf (text); i >= 0; i = all.IndexOf (text, i + 1))
					n++;
				if (n >= count)
					return all;
				if (DateTime.UtcNow > until)
					throw new TimeoutException ($"'{text}' x{count} not received:\n{all}");
				Thread.Sleep (50);
			}
		}

		public void Dispose ()
		{
			listener.Stop ();
			lock (received)
				foreach (var c in clients)
					c.Dispose ();
		}
	}
}
