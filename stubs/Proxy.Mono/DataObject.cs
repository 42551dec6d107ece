// Replacement for the vendor's clipboard data object: the formats offered between the host and a
// Windows peer, their cache, and the Windows FILEDESCRIPTORW and DROPFILES layouts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Common.PrxDataObject
{
	public enum Tymed : uint { TYMED_HGLOBAL = 1 }
	public enum DropEffect : uint { None = 0, Copy = 1, Move = 2, Link = 4 }

	public class FormatEtc
	{
		public FormatEtc (uint format, string name, int index, bool local, Tymed tymed, uint aspect)
		{
			format_ = format; name_ = name ?? ""; index_ = index; local_ = local; tymed_ = tymed; aspect_ = aspect;
		}
		public uint format_;
		public string name_;
		public int index_;
		public bool local_;
		public Tymed tymed_;
		public uint aspect_;
		public byte[] data_;
		public uint size_;
	}

	public class Record
	{
		internal readonly Dictionary<int, object> Fields = new Dictionary<int, object> ();
		public void AddField (int index, object value) => Fields [index] = value;
	}

	public class RecordSchema
	{
		internal readonly string[] Fields;
		internal RecordSchema (params string[] fields) { Fields = fields; }
	}

	public class FileDescriptor
	{
		public uint dwFlags, dwFileAttributes, nFileSizeLow, nFileSizeHigh;
		public long ftCreationTime, ftLastAccessTime, ftLastWriteTime;
		public string cFileName = "";

		public static uint SizeBytes () => 592;

		public byte[] GetBytes ()
		{
			var b = new byte[SizeBytes ()];
			BitConverter.GetBytes (dwFlags).CopyTo (b, 0);
			BitConverter.GetBytes (dwFileAttributes).CopyTo (b, 36);
			BitConverter.GetBytes (ftCreationTime).CopyTo (b, 40);
			BitConverter.GetBytes (ftLastAccessTime).CopyTo (b, 48);
			BitConverter.GetBytes (ftLastWriteTime).CopyTo (b, 56);
			BitConverter.GetBytes (nFileSizeHigh).CopyTo (b, 64);
			BitConverter.GetBytes (nFileSizeLow).CopyTo (b, 68);
			var name = Encoding.Unicode.GetBytes (cFileName ?? "");
			Array.Copy (name, 0, b, 72, Math.Min (name.Length, 518));
			return b;
		}

		public static FileDescriptor FromData (byte[] data)
		{
			var name = Encoding.Unicode.GetString (data, 72, 520);
			int end = name.IndexOf ('\0');
			return new FileDescriptor {
				dwFlags = BitConverter.ToUInt32 (data, 0), dwFileAttributes = BitConverter.ToUInt32 (data, 36),
				ftCreationTime = BitConverter.ToInt64 (data, 40), ftLastAccessTime = BitConverter.ToInt64 (data, 48),
				ftLastWriteTime = BitConverter.ToInt64 (data, 56), nFileSizeHigh = BitConverter.ToUInt32 (data, 64),
				nFileSizeLow = BitConverter.ToUInt32 (data, 68), cFileName = end < 0 ? name : name.Substring (0, end),
			};
		}
	}

	public class DropFiles
	{
		public uint pFiles;
		public int pt_x, pt_y, fNC, fWide;
		public string[] names = new string[0];

		public static uint SizeBytes () => 20;

		public byte[] GetBytes ()
		{
			var b = new byte[SizeBytes ()];
			BitConverter.GetBytes (pFiles).CopyTo (b, 0);
			BitConverter.GetBytes (pt_x).CopyTo (b, 4);
			BitConverter.GetBytes (pt_y).CopyTo (b, 8);
			BitConverter.GetBytes (fNC).CopyTo (b, 12);
			BitConverter.GetBytes (fWide).CopyTo (b, 16);
			return b;
		}

		// A whole HDROP block: the header, then the double-null-terminated list of names.
		public static DropFiles GetDropFiles (byte[] hdrop)
		{
			var d = new DropFiles {
				pFiles = BitConverter.ToUInt32 (hdrop, 0), pt_x = BitConverter.ToInt32 (hdrop, 4), pt_y = BitConverter.ToInt32 (hdrop, 8),
				fNC = BitConverter.ToInt32 (hdrop, 12), fWide = BitConverter.ToInt32 (hdrop, 16),
			};
			var enc = d.fWide != 0 ? Encoding.Unicode : Encoding.Default;
			var list = enc.GetString (hdrop, (int)d.pFiles, hdrop.Length - (int)d.pFiles);
			d.names = list.Split ('\0').TakeWhile (n => n.Length > 0).ToArray ();
			return d;
		}
	}

	public abstract class ProxyDataObject
	{
		public const uint CF_TEXT = 1, CF_BITMAP = 2, CF_OEMTEXT = 7, CF_DIB = 8, CF_UNICODETEXT = 13, CF_HDROP = 15;
		public const uint CF_TEXT_HTML = 49152, CF_RTF = 49153, CF_TEXT_CSV = 49154, CF_ASYNCFLAG = 49155,
			CF_FILEGROUPDESCRIPTOR = 49156, CF_FILECONTENTS = 49157, CF_PREFERREDDROPEFFECT = 49158, CF_PERFORMEDDROPEFFECT = 49159;
		public const uint FD_ATTRIBUTES = 0x4, FD_CREATETIME = 0x8, FD_ACCESSTIME = 0x10, FD_WRITESTIME = 0x20, FD_FILESIZE = 0x40, FD_PROGRESSUI = 0x4000;

		protected List<FormatEtc> formats_ = new List<FormatEtc> ();
		ClipboardMessageServer server;
		protected RecordSchema ClipboardErrorSchema { get; } = new RecordSchema ("message", "hresult");
		protected int GetFieldIndex (RecordSchema schema, string field) => Array.IndexOf (schema.Fields, field);

		public virtual uint FormatFromName (string uti) => 0;
		public virtual byte[] DataFromObject (uint format, object obj) => null;
		protected virtual Stream GetWriteStreamForFile (string path) => File.Create (path);
		public virtual string FormatName (uint format) => "";
		public virtual object FormatValue (FormatEtc fmtetc) => null;
		public virtual int BeginEnumErrors () => 0;
		public virtual int EnumNextError (out Record record) { record = null; return 1; }
		public virtual int EndEnumErrors () => 0;
		public virtual uint RegisterFormat (string formatName) => 0xFFFFFFFF;
		public virtual int BeginEnumData (FormatEtc fmtetc) => unchecked ((int)0x80004001);
		public virtual byte[] EnumNextData (int n) => null;
		public virtual int EndEnumData () => 0;
		public virtual Proxy.Mono.Utility.PrxLog.InstanceLogger Log => null;

		public List<FormatEtc> Formats { get { lock (formats_) return formats_.ToList (); } }

		public void DelayRenderData (FormatEtc fmtetc) { lock (formats_) formats_.Add (fmtetc); }

		// A format delayed before keeps its entry and the size given there (a file's, not its path's).
		public void CacheData (FormatEtc fmtetc, byte[] data)
		{
			var e = GetCacheEntry (fmtetc);
			if (e == null) {
				DelayRenderData (e = fmtetc);
				e.size_ = (uint)(data?.Length ?? 0);
			}
			e.data_ = data;
		}

		public FormatEtc GetCacheEntry (FormatEtc key)
		{
			lock (formats_) return formats_.FirstOrDefault (f => f.format_ == key.format_ && f.index_ == key.index_);
		}

		public byte[] RetrieveData (FormatEtc fmtetc) => GetCacheEntry (fmtetc)?.data_;

		// The formats one pasteboard item offers as a bit mask of FormatFromName's results (by
		// their order of declaration), names filled with format -> type.
		public uint MapFormats (string[] utis, Dictionary<uint, string> names)
		{
			uint mask = 0;
			foreach (var uti in utis) {
				var f = FormatFromName (uti);
				if (f == 0) continue;
				mask |= Bit (f);
				if (!names.ContainsKey (f)) names [f] = uti;
			}
			return mask;
		}

		static readonly uint[] known = { CF_TEXT, CF_BITMAP, CF_OEMTEXT, CF_DIB, CF_UNICODETEXT, CF_HDROP, CF_TEXT_HTML, CF_RTF, CF_TEXT_CSV, CF_ASYNCFLAG, CF_FILEGROUPDESCRIPTOR, CF_FILECONTENTS, CF_PREFERREDDROPEFFECT, CF_PERFORMEDDROPEFFECT };
		static uint Bit (uint format) { int i = Array.IndexOf (known, format); return i < 0 ? 0 : 1u << i; }

		public bool IsDuplicateFormat (uint format, uint history) => (history & Bit (format)) != 0;
		public void RecordFormat (ref uint history, uint format) => history |= Bit (format);

		// A bitmap is redundant next to a DIB.
		public bool IsRedundantFormat (uint format, uint types, Dictionary<uint, string> names)
			=> format == CF_BITMAP && (types & Bit (CF_DIB)) != 0;

		// Takes the peer's list of formats, with no data yet.
		public Task DelayRenderDataset (ClipboardMessageServer server)
		{
			this.server = server;
			lock (formats_) {
				formats_.Clear ();
				formats_.AddRange (server.PeerFormats ().Select (f => new FormatEtc (f.format_, f.name_, f.index_, false, Tymed.TYMED_HGLOBAL, 1)));
			}
			return Task.CompletedTask;
		}

		// Asks the peer for a format's data. A remote file's contents go to the path (UTF-16) the
		// request holds, which its cache entry then keeps.
		public async Task<int> RenderDataViaDataset (FormatEtc fmtetc)
		{
			const int E_FAIL = unchecked ((int)0x80004005);
			var entry = GetCacheEntry (fmtetc) ?? fmtetc;
			if (server == null)
				return E_FAIL;
			var data = await server.PeerData (fmtetc);
			if (data == null)
				return E_FAIL;
			if (fmtetc.format_ == CF_FILECONTENTS && !fmtetc.local_ && fmtetc.data_ != null) {
				var path = Encoding.Unicode.GetString (fmtetc.data_).TrimEnd ('\0');
				using (var s = GetWriteStreamForFile (path)) {
					if (s == null)
						return E_FAIL;
					s.Write (data, 0, data.Length);
				}
				entry.data_ = fmtetc.data_;
				return 0;
			}
			entry.data_ = data;
			entry.size_ = (uint)data.Length;
			return 0;
		}

		// A local file's contents in chunks of at most chunk bytes; the HRESULT of the attempt.
		internal int StreamFile (int index, int chunk, Action<byte[]> send)
		{
			var f = new FormatEtc (CF_FILECONTENTS, "FileContents", index, true, Tymed.TYMED_HGLOBAL, 1);
			int hr = BeginEnumData (f);
			if (hr != 0)
				return hr;
			try {
				for (long left = f.size_; left > 0; left -= chunk) {
					var n = (int)Math.Min (chunk, left);
					var b = EnumNextData (n);
					if (b == null)
						return unchecked ((int)0x80004005);
					send (b.Take (n).ToArray ());
				}
			} finally {
				EndEnumData ();
			}
			return 0;
		}

		// The per-file errors of the last paste, as (message, HRESULT).
		internal List<(string, int)> Errors ()
		{
			var list = new List<(string, int)> ();
			BeginEnumErrors ();
			while (EnumNextError (out var r) == 0 && r != null)
				list.Add (((string)r.Fields [GetFieldIndex (ClipboardErrorSchema, "message")], (int)r.Fields [GetFieldIndex (ClipboardErrorSchema, "hresult")]));
			EndEnumErrors ();
			return list;
		}
	}
}

namespace Proxy.Mono.Common.PrxClipboard
{
	public delegate void OnContentsChanged ();

	public interface ClipboardServices
	{
		event OnContentsChanged ContentsChanged;
		void EnableContentsChangedEvents (bool enable);
		bool GetClipboardProtocol (out TransportProtocols protocol, out int port);
		void SignalReverseConnection (string reference);
		Task<int> CaptureLocalClipboard (ClipboardMessageServer server);
		Task<int> GetClientClipboard (ClipboardMessageServer server);
		int StopClipboard ();
	}
}
