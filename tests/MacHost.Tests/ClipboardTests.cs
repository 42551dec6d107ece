using System;
using System.IO;
using System.Linq;
using System.Text;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Common.PrxDataObject;
using Xunit;

namespace MacHost.Tests
{
	public class ClipboardTests
	{
		static byte[] Data (Session s, string format, string index)
		{
			s.Peer.Send ($"clip-data {format} {index}");
			var line = s.Peer.WaitFor ($"clip-data {format} {index} ").Split ('\n').Last (l => l.StartsWith ($"clip-data {format} {index} "));
			return Convert.FromBase64String (line.Split (' ') [3]);
		}

		static string[] Formats (Session s, int times)
		{
			s.Peer.Send ("clip-get");
			var all = s.Peer.WaitFor ("clip-formats-end", times);
			return all.Split ("clip-formats-end") [times - 1].Split ('\n').Where (l => l.StartsWith ("clip-format ")).ToArray ();
		}

		[Fact]
		public void TextHtmlAndRtfCopiedOnTheMacReachThePeer ()
		{
			using (var s = new Session ()) {
				s.Do ("copy Hello\\nWorld");
				var formats = Formats (s, 1);
				Assert.Contains ("clip-format 13 UnicodeText -1 26", formats);
				Assert.Contains ("clip-format 1 Text -1 13", formats);
				Assert.Equal ("Hello\r\nWorld\0", Encoding.Unicode.GetString (Data (s, "13", "-1")));
				Assert.Equal ("Hello\r\nWorld\0", Encoding.ASCII.GetString (Data (s, "1", "-1")));

				s.Do ("copy-type public.html <b>bold</b>");
				Assert.Contains ("clip-format 49152 HTML%20Format -1 12", Formats (s, 2));
				s.Do ("copy-type public.rtf {\\rtf1 x}");
				Assert.Contains ("clip-format 49153 Rich%20Text%20Format -1 10", Formats (s, 3));
				Assert.Equal ("{\\rtf1 x}\0", Encoding.ASCII.GetString (Data (s, "49153", "-1")));
			}
		}

		[Fact]
		public void FilesCopiedOnTheMacReachThePeerWithTheirContents ()
		{
			using (var s = new Session ()) {
				var docs = Path.Combine (s.App.Home, "docs");
				Directory.CreateDirectory (Path.Combine (docs, "a"));
				File.WriteAllText (Path.Combine (docs, "a/b.txt"), "0123456789");
				File.WriteAllText (Path.Combine (docs, "c.txt"), "c");
				s.Do ("copy-file " + docs);
				var formats = Formats (s, 1);
				// Each format once, a file's contents with the file's size.
				Assert.Equal (4, formats.Length);
				Assert.Contains ("clip-format 49156 FileGroupDescriptorW -1 1188", formats);
				// DROPFILES: a 20-byte header, then the UTF-16 names, each ended by a null, and one more null.
				Assert.Contains ("clip-format 15 FileDrop -1 70", formats);

				var fgd = Data (s, "49156", "-1");
				Assert.Equal (2, BitConverter.ToInt32 (fgd, 0));
				var names = Enumerable.Range (0, 2).Select (i => FileDescriptor.FromData (fgd.Skip (4 + i * 592).Take (592).ToArray ())).ToArray ();
				var b = names.Single (n => n.cFileName == "docs\\a\\b.txt");
				Assert.Equal (10u, b.nFileSizeLow);
				Assert.Equal (File.GetLastWriteTimeUtc (Path.Combine (docs, "a/b.txt")), DateTime.FromFileTimeUtc (b.ftLastWriteTime));
				Assert.Contains (names, n => n.cFileName == "docs\\c.txt");
				var drop = DropFiles.GetDropFiles (Data (s, "15", "-1"));
				Assert.Equal (1, drop.fWide);
				Assert.Equal (names.Select (n => n.cFileName), drop.names);

				int index = Array.IndexOf (names, b);
				Assert.Contains ($"clip-format 49157 FileContents {index} 10", formats);
				s.Peer.Send ($"clip-file {index} 4");
				var got = s.Peer.WaitFor ($"clip-file-end {index} 00000000");
				var chunks = got.Split ('\n').Where (l => l.StartsWith ($"clip-file-data {index} ")).Select (l => Encoding.ASCII.GetString (Convert.FromBase64String (l.Split (' ') [2]))).ToArray ();
				Assert.Equal (new[] { "0123", "4567", "89" }, chunks);
			}
		}

		[Fact]
		public void PeerTextPastesWithMacLineEndings ()
		{
			using (var s = new Session ()) {
				s.Peer.Send ("clip-put 13:UnicodeText:-1 49152:HTML%20Format:-1");
				s.Peer.WaitFor ("clip-put-done");
				s.Type ("paste");
				s.Peer.WaitFor ("clip-want 13 -1");
				s.Peer.Send ("clip-give 13 -1 " + Convert.ToBase64String (Encoding.Unicode.GetBytes ("one\r\ntwo\0")));
				Assert.Contains ("pasteboard: one\ntwo\n", s.WaitFor ("pasteboard: one"));
			}
		}

		static byte[] Descriptors (params (string name, int size, DateTime written)[] files)
		{
			var bytes = BitConverter.GetBytes (files.Length).ToList ();
			foreach (var f in files)
				bytes.AddRange (new FileDescriptor { cFileName = f.name, nFileSizeLow = (uint)f.size, ftLastWriteTime = f.written.ToFileTimeUtc (), ftCreationTime = f.written.ToFileTimeUtc (), ftLastAccessTime = f.written.ToFileTimeUtc (), dwFileAttributes = 0x80 }.GetBytes ());
			return bytes.ToArray ();
		}

		[Fact]
		public void PeerFilesArriveUnderTheTempFolderAndEscapesAreRefused ()
		{
			using (var s = new Session ()) {
				var when = new DateTime (2020, 5, 17, 8, 30, 0, DateTimeKind.Utc);
				var fgd = Descriptors (("pdocs\\x.txt", 3, when), ("pdocs\\sub\\y.txt", 2, when), ("..\\..\\evil.txt", 4, when));
				s.Peer.Send ("clip-put 49156:FileGroupDescriptorW:-1 49157:FileContents:0 49157:FileContents:1 49157:FileContents:2");
				s.Peer.WaitFor ("clip-put-done");
				s.Type ("paste");
				s.Peer.WaitFor ("clip-want 49156 -1");
				s.Peer.Send ("clip-give 49156 -1 " + Convert.ToBase64String (fgd));
				s.Peer.WaitFor ("clip-want 49157 0");
				s.Peer.Send ("clip-give 49157 0 " + Convert.ToBase64String (Encoding.ASCII.GetBytes ("xxx")));
				s.Peer.WaitFor ("clip-want 49157 1");
				s.Peer.Send ("clip-give 49157 1 " + Convert.ToBase64String (Encoding.ASCII.GetBytes ("yy")));
				var shown = s.WaitFor ("alert info: ../../evil.txt\r\nAccess is denied");
				s.Type ("OK");
				// The top-level entry is pasted once, for both files.
				Assert.Single (s.Shown.Split ('\n'), l => l.StartsWith ("pasteboard file: "));
				Assert.Contains ("pasteboard file: " + new Uri (Path.Combine (s.App.Home, "pdocs")).AbsoluteUri, shown);
				Assert.Equal ("yy", File.ReadAllText (Path.Combine (s.App.Home, "pdocs/sub/y.txt")));
				Assert.Equal (when, File.GetLastWriteTimeUtc (Path.Combine (s.App.Home, "pdocs/x.txt")));
				Assert.DoesNotContain ("clip-want 49157 2", s.Peer.Received);

				s.Peer.Send ("clip-errors");
				Assert.Contains ("clip-error 80070005 ..%2F..%2Fevil.txt\nclip-errors-end", s.Peer.WaitFor ("clip-errors-end"));

				// Pasted again, a file holds just the new contents.
				s.Peer.Send ("clip-put 49156:FileGroupDescriptorW:-1 49157:FileContents:0");
				s.Peer.WaitFor ("clip-put-done", 2);
				s.Type ("paste");
				s.Peer.WaitFor ("clip-want 49156 -1", 2);
				s.Peer.Send ("clip-give 49156 -1 " + Convert.ToBase64String (Descriptors (("pdocs\\x.txt", 1, when))));
				s.Peer.WaitFor ("clip-want 49157 0", 2);
				s.Peer.Send ("clip-give 49157 0 " + Convert.ToBase64String (Encoding.ASCII.GetBytes ("z")));
				s.WaitFor ("pasteboard file: ", 2);
				Assert.Equal ("z", File.ReadAllText (Path.Combine (s.App.Home, "pdocs/x.txt")));
				Assert.Single (s.Shown.Split ('\n'), l => l == "alert: Clipboard Errors");
			}
		}

		[Fact]
		public void LocalChangesAreToldOnceAndNotEchoed ()
		{
			using (var s = new Session ()) {
				s.Peer.Send ("clip-events on");
				System.Threading.Thread.Sleep (700);
				s.Type ("copy first");
				s.Peer.WaitFor ("clip-changed");
				s.Peer.Send ("clip-put 13:UnicodeText:-1");
				s.Peer.WaitFor ("clip-put-done");
				System.Threading.Thread.Sleep (1200);
				Assert.Single (s.Peer.Received.Split ('\n'), l => l == "clip-changed");

				s.Peer.Send ("clip-events off");
				System.Threading.Thread.Sleep (700);
				s.Type ("copy second");
				System.Threading.Thread.Sleep (1200);
				Assert.Single (s.Peer.Received.Split ('\n'), l => l == "clip-changed");
			}
		}

		[Fact]
		public void AlertsListFiveFilesThenSayMoreOccurred ()
		{
			var alerts = new ClipboardAlerts ();
			alerts.AddFileAlert ("a.txt", unchecked ((int)0x80070005));
			alerts.AddFileAlert ("b.txt", 0x12345);
			for (int i = 0; i < 5; i++)
				alerts.AddFileAlert ("more" + i, 1);
			Assert.StartsWith ("a.txt\r\nAccess is denied\r\n\r\nb.txt\r\nError 00012345\r\n\r\nmore0", alerts.InformativeText);
			Assert.EndsWith ("more2\r\nError 00000001\r\n\r\nAdditional errors occurred.", alerts.InformativeText);
		}
	}
}
