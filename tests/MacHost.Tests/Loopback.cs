using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MacHost.Tests
{
	/// <summary>
	/// A small HTTP server on 127.0.0.1 that serves fixed files; unknown paths get 404.
	/// </summary>
	public sealed class LoopbackHttp : IDisposable
	{
		readonly TcpListener listener = new TcpListener (IPAddress.Loopback, 0);
		public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]> ();
		// Paths served slowly, a kilobyte every 100 ms.
		public readonly HashSet<string> Slow = new HashSet<string> ();

		public LoopbackHttp ()
		{
			listener.Start ();
			Task.Run (Serve);
		}

		public string Url (string path) => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{path}";

		async Task Serve ()
		{
			while (true) {
				TcpClient client;
				try { client = await listener.AcceptTcpClientAsync (); } catch (Exception) { return; }
				_ = Task.Run (() => {
					using (client)
					using (var stream = client.GetStream ()) {
						var reader = new StreamReader (stream, Encoding.ASCII);
						var path = (reader.ReadLine () ?? "").Split (' ') [1];
						while (!string.IsNullOrEmpty (reader.ReadLine ())) { }
						var found = Files.TryGetValue (path, out var body);
						body = body ?? Encoding.ASCII.GetBytes ("not found");
						var head = Encoding.ASCII.GetBytes ($"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
						stream.Write (head, 0, head.Length);
						for (int i = 0; i < body.Length; i += 1024) {
							stream.Write (body, i, Math.Min (1024, body.Length - i));
							if (Slow.Contains (path))
								Thread.Sleep (100);
						}
					}
				});
			}
		}

		public void Dispose () => listener.Stop ();
	}
}
