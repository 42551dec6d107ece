/*
 * Moves clipboard data between the macOS general pasteboard and Windows-style formats kept in the
 * base object's formats_ list and cache. CacheClipboard reads pasteboard items on the main thread
 * and stores text, RTF and HTML as NUL-terminated bytes. It also walks copied files into
 * FILECONTENTS entries plus one FILEGROUPDESCRIPTOR and one HDROP. BeginEnumData, EnumNextData and
 * EndEnumData then stream one such file at a time. DelayRenderDataObject writes provider-backed
 * pasteboard items, and SetDataForType turns cached entries back into strings or writes pasted
 * files under the temp folder. File failures feed the error enumeration and an alert that
 * FilePasted shows after the last file.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using MobileCoreServices;

using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Common.PrxClipboard
{
	public class ProxyDataObjectForMac : ProxyDataObject, IDisposable
	{
		/// <summary>
		/// Set once Dispose(bool) has run, so an explicit Dispose followed by the finalizer deletes
		/// files only once.
		/// </summary>
		private bool disposed = false;
		/// <summary>
		/// Temp-folder paths of top-level entries already published as file URLs; kept for the
		/// object's lifetime and created on first use through TopLevels.
		/// </summary>
		private List<string> topLevels_ = null;
		/// <summary>
		/// Pairs of pasted file name and nonzero HRESULT, filled by SetDataForType and read in
		/// order by EnumNextError; created lazily through Errors.
		/// </summary>
		private List<Tuple<string, int>> errors_;
		/// <summary>
		/// Alert for the current paste's file errors; FilePasted hands it off and resets it to
		/// null, so the next paste starts a fresh one.
		/// </summary>
		private ClipboardAlerts clipboardAlerts_ = null;
		/// <summary>
		/// Position of the next Errors entry that EnumNextError returns; reset to zero by
		/// BeginEnumErrors and EndEnumErrors.
		/// </summary>
		private int nNextError_ = 0;
		/// <summary>
		/// File opened by BeginEnumData and read by EnumNextData; while it is non-null a second
		/// BeginEnumData fails, and EndEnumData closes and clears it.
		/// </summary>
		private FileStream fileStream_;

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Deletes each file named by a non-local FILECONTENTS entry, whose data holds the path as
		/// UTF-16 bytes; entries marked local_ keep their files. The disposing flag is not
		/// consulted, so the finalizer does the same work, and a failed delete is logged without
		/// stopping the loop.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed) {
				return;
			}

			foreach (FormatEtc fmtetc in formats_) {
				if (fmtetc.format_ == CF_FILECONTENTS) {
					if (!fmtetc.local_) {
						if (fmtetc.data_ != null) {
							/* In remote, delete any files that we generated */
							string filename = System.Text.Encoding.Unicode.GetString(fmtetc.data_, 0, fmtetc.data_.Count());
							try {
								File.Delete(filename);
							} catch (Exception ex) {
								Log.WriteError(0x80000000UL, "ProxyDataObjectForMac.Dispose caught exception trying to delete file {0}: {1}", filename, ex);
							}
						}
					}
				}
			}

			disposed = true;
		}

		/// <summary>
		/// Runs the same deletion if Dispose was never called; after an explicit Dispose the
		/// disposed flag makes it do nothing.
		/// </summary>
		~ProxyDataObjectForMac()
		{
			Dispose(false);
		}

		/// <summary>
		/// Reads the pasteboard change count on the main thread; InvokeOnMainThread waits for the
		/// delegate, so ret is set before it is returned.
		/// </summary>
		public static nint GetChangeCount()
		{
			nint ret = 0;

			NSApplication.SharedApplication.InvokeOnMainThread(() => {
				ret = NSPasteboard.GeneralPasteboard.ChangeCount;
			});

			return ret;
		}

		/// <summary>
		/// Builds the cache from the general pasteboard and must run on the main thread, as
		/// CacheClipboard arranges. Each item's types are mapped to format ids, and every type that
		/// yields bytes becomes its own entry tagged with the item's index. File URLs only add
		/// descriptors and FILECONTENTS entries; the group descriptor and the HDROP are built once,
		/// after all items.
		/// </summary>
		private void CacheClipboardImpl()
		{
			NSPasteboardItem[] items = NSPasteboard.GeneralPasteboard.PasteboardItems;
			Dictionary<uint, string> formatNames = new Dictionary<uint, string>();
			List<FileDescriptor> fileDescriptors = new List<FileDescriptor>();

			/* If we're only copying one object, don't have zeroIndex */
			int nIndex = items.Count() > 1 ? 0 : -1;
			// Shared across all items and passed by reference into the file walk, so FILECONTENTS
			// indices run 0, 1, 2 over every copied file and this counts the files recorded.
			int nFileIndex = 0;

			foreach (NSPasteboardItem item in items) {
				uint types = MapFormats(item.Types, formatNames);

				// Formats already cached for this item; it is reset for each item, updated by
				// RecordFormat when a format is cached, and consulted by IsDuplicateFormat.
				uint fmtHistory = 0;

				foreach (string s in item.Types) {
					// FormatFromName returns 0 for types it does not handle, and the check below
					// skips those.
					ushort format = (ushort)FormatFromName(s);

					if (format <= 0) {
						continue;
					}

					if (IsDuplicateFormat(format, fmtHistory)) {
						continue;
					}

					if (IsRedundantFormat(format, types, formatNames)) {
						continue;
					}

					// A null result adds nothing: file URLs feed fileDescriptors instead, and
					// image formats or types without a string yield null. For text, size_ is the
					// byte length including the terminator.
					byte[] data = DataFromObject(format, s, item, fileDescriptors, ref nFileIndex);
					if (data != null) {
						/* Don't render any data immediately, do it when requested */
						FormatEtc fmtetc = new FormatEtc(format, FormatName(format), nIndex, true, Tymed.TYMED_HGLOBAL, 1) {
							size_ = (uint)data.Count()
						};

						DelayRenderData(fmtetc);

						CacheData(fmtetc, data);

						RecordFormat(ref fmtHistory, format);

						Log.WriteInfo(0x80000000UL, "CacheClipboardImpl: got data for fmt={0}, name={1}", format, s);
					}
				}

				++nIndex;
			}

			// Once any file has been found, the files from all items are merged into one group
			// descriptor and one HDROP list, both with index -1.
			if (nFileIndex > 0) {
				/* Create an FILEGROUPDESCRIPTOR */
				byte[] firstBytes = new byte[4 + fileDescriptors.Count() * FileDescriptor.SizeBytes()];

				// Layout is a 4-byte count followed by each descriptor's SizeBytes() image in
				// collection order; for example, two files take 4 + 2 * SizeBytes() bytes.
				int offset = 0;
				BitConverter.GetBytes(fileDescriptors.Count()).CopyTo(firstBytes, offset);
				offset += 4;

				int totalNameLen = 0;
				foreach (FileDescriptor fd in fileDescriptors) {
					// Adds the UTF-16 length of each relative name plus its 2-byte terminator,
					// which sizes the HDROP below; for example, "Docs\a.txt" has 10 chars, giving
					// 20 + 2 = 22.
					totalNameLen += System.Text.Encoding.Unicode.GetBytes(fd.cFileName).Length + 2;

					fd.GetBytes().CopyTo(firstBytes, offset);
					offset += (int)FileDescriptor.SizeBytes();
				}

				FormatEtc fmtetc = new FormatEtc(CF_FILEGROUPDESCRIPTOR, "FileGroupDescriptorW", -1, true, Tymed.TYMED_HGLOBAL, 1) {
					size_ = (uint)firstBytes.Count()
				};

				DelayRenderData(fmtetc);

				CacheData(fmtetc, firstBytes);

				Log.WriteInfo(0x80000000UL, "CacheClipboardImpl: cached a FILEGROUPDESCRIPTOR fmt={0}, name={1}", fmtetc.format_, fmtetc.name_);

				/* Create a HDROP */
				DropFiles df = new DropFiles {
					pFiles = DropFiles.SizeBytes(),
					pt_x = 0,
					pt_y = 0,
					fNC = 0,
					fWide = 1
				};

                // Allocates the header, then each name with its own terminator, then 2 more zero
                // bytes ending the list; for example, names "a" and "bc" need 4 + 6 + 2 = 12 bytes
                // after the header.
                byte[] hdropBytes = new byte[DropFiles.SizeBytes() + totalNameLen + 2];
				offset = 0;
				// Setting pFiles to the header size puts the name list right after the header, and
				// fWide = 1 marks the names as UTF-16.
				df.GetBytes().CopyTo(hdropBytes, offset);
				offset += (int)DropFiles.SizeBytes();

				// The names are the relative descriptor names, such as "Docs\a.txt", not full
				// local paths.
				foreach (FileDescriptor fd in fileDescriptors) {
					byte[] t = System.Text.Encoding.Unicode.GetBytes(fd.cFileName);
					t.CopyTo(hdropBytes, offset);
					offset += t.Length;
					// Add double null
					hdropBytes[offset++] = 0;
					hdropBytes[offset++] = 0;
				}

				// Extra null
				hdropBytes[offset++] = 0;
				hdropBytes[offset++] = 0;

				fmtetc = new FormatEtc(CF_HDROP, "", -1, true, Tymed.TYMED_HGLOBAL, 1) {
					size_ = (uint)hdropBytes.Count()
				};

				DelayRenderData(fmtetc);

				CacheData(fmtetc, hdropBytes);

				Log.WriteInfo(0x80000000UL, "CacheClipboardImpl: cached an HDROP fmt={0}", fmtetc.format_);
			}
		}

		/// <summary>
		/// Posts CacheClipboardImpl to the main thread without blocking it and completes when that
		/// run ends. An exception thrown there is stored in the task, so the await rethrows it to
		/// the caller; success yields 0.
		/// </summary>
		public async Task<int> CacheClipboard()
		{
			var ts = new TaskCompletionSource<int>();

			NSApplication.SharedApplication.BeginInvokeOnMainThread(() => {
				try {
					CacheClipboardImpl();

					ts.TrySetResult(0);
				}
				catch (Exception ex) {
					ts.TrySetException(ex);
				}
			});

			// ConfigureAwait(false) lets the rest continue off the main thread; Result is read
			// only after the task has completed, so it does not block.
			await ts.Task.ConfigureAwait(false);

			return ts.Task.Result;
		}

		/// <summary>
		/// Maps a pasteboard type identifier to a format id by conformance, and the first match
		/// wins; 0 means unsupported. HTML and RTF also conform to text, so they must precede the
		/// general text test; for example, public.html gives CF_TEXT_HTML rather than
		/// CF_UNICODETEXT.
		/// </summary>
		public override UInt32 FormatFromName(string format)
		{
			/************************************************************

			See https://developer.apple.com/Library/archive/documentation/Miscellaneous/Reference/UTIRef/Articles/System-DeclaredUniformTypeIdentifiers.html

			*************************************************************/

			if (UTType.ConformsTo(format, UTType.FileURL)) {
				return CF_FILEGROUPDESCRIPTOR;
			}

			if (UTType.ConformsTo(format, UTType.HTML)) {
				return CF_TEXT_HTML;
			}

			if (UTType.ConformsTo(format, UTType.RTF)) {
				return CF_RTF;
			}

			/* Order - Check this one before general text */
			if (format == "com.apple.traditional-mac-plain-text") {
				return CF_TEXT;
			}

			/* Text is checked last - other formats above derive from Text */
			if (UTType.ConformsTo(format, UTType.Text)) {
				return CF_UNICODETEXT;
			}

			return 0;
		}

		/// <summary>
		/// Maps a format id to the pasteboard type to declare; for registered ids above 0xc000, the
		/// entry's name chooses both the type and remap. Returns false for anything unknown. Some
		/// known names succeed with an empty type, which DelayRenderDataObjectImpl then leaves out.
		/// Example: an id of 0xc010 named "Csv" yields CommaSeparatedText with remap CF_TEXT_CSV.
		/// </summary>
		public bool NameFromFormat(uint format, FormatEtc fmtetc, out string name, out uint remap)
		{
			bool rc = true;
			name = "";
			// remap starts equal to the input, so the fixed cases below report their own id.
			remap = format;

			switch (format) {
			case CF_TEXT_HTML:
				name = UTType.HTML;
				break;

			case CF_RTF:
				name = UTType.RTF;
				break;

			case CF_TEXT:
				/* Only sent one of the following text formats */
				name = UTType.UTF8PlainText;
				break;

			case CF_UNICODETEXT:
				name = UTType.UTF8PlainText;
				break;

			case CF_DIB:
				name = UTType.TIFF;
				break;

			case CF_BITMAP:
				name = UTType.TIFF;
				break;

			default:
				if (format > 0xc000 && fmtetc.name_ != "") {
					// registered
					if (fmtetc.name_ == "Csv") {
						name = UTType.CommaSeparatedText;
						remap = CF_TEXT_CSV;
					} else if (fmtetc.name_ == "HTML Format") {
						name = UTType.HTML;
						remap = CF_TEXT_HTML;
					} else if (fmtetc.name_ == "Rich Text Format") {
						name = UTType.RTF;
						remap = CF_RTF;
					} else if (fmtetc.name_ == "AsyncFlag") {
						name = "";
						remap = CF_ASYNCFLAG;
					} else if (fmtetc.name_ == "FileContents") {
						name = UTType.Content;
						remap = CF_FILECONTENTS;
					} else if (fmtetc.name_ == "FileGroupDescriptorW") {
						name = "";
						remap = CF_FILEGROUPDESCRIPTOR;
					} else if (fmtetc.name_ == "FileDrop") {
						name = "";
						remap = CF_HDROP;
					} else if (fmtetc.name_ == "Preferred DropEffect") {
						name = "";
						remap = CF_PREFERREDDROPEFFECT;
					} else if (fmtetc.name_ == "Performed DropEffect") {
						name = "";
						remap = CF_PERFORMEDDROPEFFECT;
					} else {
						rc = false;
					}
				} else {
					// Ids of 0xc000 or below that match no case, and registered ids with an empty
					// name, are unsupported.
					rc = false;
				}
				break;
			}

			return rc;
		}

		/* Can't easily do this since NSItemProvider is opaque */
		public override byte[] DataFromObject(UInt32 format, object obj)
		{
			return null;
		}

		/// <summary>
		/// Converts one pasteboard type of an item into cached bytes for format. Text-like results
		/// are normalized to CRLF and end with a zero terminator, which the longer array leaves as
		/// zero: one byte for ASCII and UTF-8, two for UTF-16. Example: CF_TEXT "a\nb" becomes
		/// "a\r\nb", 4 bytes plus 1.
		/// </summary>
		public byte[] DataFromObject(UInt32 format, string name, NSPasteboardItem item, List<FileDescriptor> fileDescriptors, ref int index)
		{
			if (item == null) {
				return null;
			}

			byte[] fmtData = null;
			string formatData = null;

			switch (format) {
			case CF_TEXT:
				formatData = item.GetStringForType(name);

				if (formatData != null) {
					formatData = FormatWindowsLineEndings(formatData);

					// Encoding.ASCII replaces each non-ASCII character with '?'; the RTF case
					// below encodes the same way.
					byte[] textBytes = System.Text.Encoding.ASCII.GetBytes(formatData);
					fmtData = new byte[textBytes.Length + 1];
					textBytes.CopyTo(fmtData, 0);
				}
				return fmtData;

			case CF_RTF:
				formatData = item.GetStringForType(name);

				if (formatData != null) {
					formatData = FormatWindowsLineEndings(formatData);

					byte[] textBytes = System.Text.Encoding.ASCII.GetBytes(formatData);
					fmtData = new byte[textBytes.Length + 1];
					textBytes.CopyTo(fmtData, 0);
				}
				return fmtData;

			case CF_TEXT_HTML:
				formatData = item.GetStringForType(name);
			
				if (formatData != null) {
					formatData = FormatWindowsLineEndings(formatData);

					// HTML is encoded as UTF-8, so its characters keep their values.
					byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(formatData);
					fmtData = new byte[textBytes.Length + 1];
					textBytes.CopyTo(fmtData, 0);
				}
				return fmtData;

			case CF_UNICODETEXT:
				NSData nsData = item.GetDataForType(name);

				if (nsData != null) {
					// Only the UTF-8 plain-text type is decoded as UTF-8; any other type's raw
					// data is read as little-endian UTF-16 before being re-encoded as UTF-16.
					if (name == UTType.UTF8PlainText) {
						formatData = System.Text.Encoding.UTF8.GetString(nsData.ToArray());
					} else {
						formatData = System.Text.Encoding.Unicode.GetString(nsData.ToArray());
					}
				}

				if (formatData != null) {
					formatData = FormatWindowsLineEndings(formatData);

					byte[] textBytes = System.Text.Encoding.Unicode.GetBytes(formatData);
					fmtData = new byte[textBytes.Length + 2];
					textBytes.CopyTo(fmtData, 0);
				}
				return fmtData;

			case CF_DIB:
				return null;

			case CF_BITMAP:
				return null;

			case CF_FILEGROUPDESCRIPTOR:
				// Reads the file URL whatever name was passed and collects the file or folder
				// tree. It returns null so no per-item entry is made, and CacheClipboardImpl
				// builds the group descriptor afterwards.
				formatData = item.GetStringForType(UTType.FileURL);

				if (formatData != null) {
					CollectFiles(formatData, fileDescriptors, ref index);
				}
				return null;

			default:
				// Any other format is cached as a NUL-terminated ASCII note naming the type.
				formatData = $"{name} not supported";
				byte[] unsupBytes = System.Text.Encoding.ASCII.GetBytes(formatData);
				fmtData = new byte[unsupBytes.Length + 1];
				unsupBytes.CopyTo(fmtData, 0);
				return fmtData;
			}
		}

		private int CollectFiles(string Name, List<FileDescriptor> FileDescriptors, ref int Index)
		{
			if (Name.StartsWith("file://", StringComparison.CurrentCultureIgnoreCase)) {
				// FilePath looks like this: "file:///some/thing.txt". Remove "file://" to get a filepath that will behave with C# IO (Ex: "/some/thing.txt")
				Name = Name.Substring(7);

				// C# IO operations will fail on files with spaces and other special characters, such as:

				//      What they'll see:
				//              file:///this/is/neat/some%20thing.txt

				//      What they need to be:
				//              file:///this/is/neat/some thing.txt

				// Use System.Uri.UnescapeDataString() to unescape UIkit's filepath characters
				Name = Uri.UnescapeDataString(Name);
			}

			Log.WriteInfo(0x80000000UL, "CollectFiles: starting filename={0}", Name);

			return CollectFilesImpl(Name, "", FileDescriptors, ref Index);
		}

		/// <summary>
		/// Walks Name depth-first. A folder appends its name to PathAccumulator with backslash
		/// separators and recurses into each entry; a file adds one descriptor and one FILECONTENTS
		/// entry at Index, then advances Index. Copying /u/Docs with a.txt and sub/b.txt yields
		/// "Docs\a.txt" and "Docs\sub\b.txt"; empty folders add nothing. Each call catches its own
		/// exception and returns its HResult, and because child results are not checked, one
		/// unreadable entry skips only itself.
		/// </summary>
		private int CollectFilesImpl(string Name, string PathAccumulator, List<FileDescriptor> FileDescriptors, ref int Index)
		{
			int hr = 0;

			try {
				FileAttributes fa = System.IO.File.GetAttributes(Name);
				FileInfo fi = new FileInfo(Name);

				if (fa.HasFlag(FileAttributes.Directory)) {
					Log.WriteInfo(0x80000000UL, "CollectFilesImpl: {0} is a folder", Name);

					if (PathAccumulator.Length > 0) {
						PathAccumulator += "\\";
					}
					PathAccumulator += fi.Name;

					// The enumeration is lazy; an error while listing ends this folder's walk
					// through the catch below and keeps the entries already recorded.
					var entries = Directory.EnumerateFileSystemEntries(Name);
					foreach (string s in entries) {
						CollectFilesImpl(s, PathAccumulator, FileDescriptors, ref Index);
					}
				} else {
					Log.WriteInfo(0x80000000UL, "CollectFilesImpl: {0} is a file, {1} bytes, index={2}", Name, fi.Length, Index);

					// Size for the entry is the low 32 bits of the length, replaced by 0xffffffff
					// when those bits are zero; for example, 5 bytes gives 5 and an empty file
					// gives 0xffffffff.
					uint nSize = ((fi.Length & 0xffffffff) != 0) ? (uint)(fi.Length & 0xffffffff) : 0xffffffff;

					string NameWithPath = PathAccumulator;
					if (NameWithPath.Length > 0) {
						NameWithPath += "\\";
					}
					NameWithPath += fi.Name;

					// The 64-bit length is split into halves, so 0x100000005 bytes gives high 1
					// and low 5. Times are stored as UTC FILETIME values, and cFileName is the
					// relative path.
					FileDescriptor fd = new FileDescriptor {
						dwFlags = FD_ATTRIBUTES | FD_CREATETIME | FD_ACCESSTIME | FD_WRITESTIME | FD_FILESIZE | FD_PROGRESSUI,
						dwFileAttributes = (uint)fi.Attributes,
						nFileSizeLow = (uint)(fi.Length & 0xffffffff),
						nFileSizeHigh = (uint)(((ulong)fi.Length & 0xffffffff00000000) >> 32),
						ftCreationTime = fi.CreationTimeUtc.ToFileTimeUtc(),
						ftLastAccessTime = fi.LastAccessTimeUtc.ToFileTimeUtc(),
						ftLastWriteTime = fi.LastWriteTimeUtc.ToFileTimeUtc(),
						cFileName = NameWithPath
					};

					FileDescriptors.Add(fd);

					// The cached data is the file's full local path in UTF-16, not its contents;
					// BeginEnumData opens that path when the contents are read.
					FormatEtc fmtetc = new FormatEtc(CF_FILECONTENTS, "FileContents", Index, true, Tymed.TYMED_HGLOBAL, 1) {
						size_ = nSize
					};

					DelayRenderData(fmtetc);

					byte[] nameData = System.Text.Encoding.Unicode.GetBytes(Name);

					CacheData(fmtetc, nameData);

					++Index;
				}
			} catch (Exception ex) {
				hr = ex.HResult;
			}

			return hr;
		}

		/// <summary>
		/// Creates or truncates the file at filename; on failure it logs and returns null instead
		/// of throwing.
		/// </summary>
		protected override System.IO.Stream GetWriteStreamForFile(string filename)
		{
			System.IO.Stream ret = null;

			try {
				ret = File.Create(filename);
			} catch (Exception ex) {
				Log.WriteError(0x80000000UL, "GetWriteStreamForFile: Create({0}) threw exception {1}", filename, ex);
			}

			return ret;
		}

		/// <summary>
		/// Gives the name stored in new entries, for example by CacheClipboardImpl; ids not listed
		/// give "Invalid Format".
		/// </summary>
		public override string FormatName(uint format)
		{
			switch (format) {
			case CF_TEXT:
				return "Text";

			case CF_OEMTEXT:
				return "OEMText";

			case CF_UNICODETEXT:
				return "UnicodeText";

			case CF_BITMAP:
				return "Bitmap";

			case CF_DIB:
				return "DeviceIndependentBitmap";

			case CF_TEXT_CSV:
				return "Csv";

			case CF_RTF:
				return "Rich Text Format";

			case CF_TEXT_HTML:
				return "HTML Format";

			case CF_HDROP:
				return "FileDrop";

			case CF_FILEGROUPDESCRIPTOR:
				return "FileGroupDescriptorW";

			case CF_FILECONTENTS:
				return "FileContents";

			case CF_PREFERREDDROPEFFECT:
				return "Preferred DropEffect";

			case CF_PERFORMEDDROPEFFECT:
				return "Performed DropEffect";
			}

			return "Invalid Format";
		}

		/// <summary>
		/// Turns cached bytes into an object. Text formats become strings, HDROP becomes the name
		/// list parsed by DropFiles.GetDropFiles, and any other format becomes a MemoryStream over
		/// the bytes; images and entries without data give null.
		/// </summary>
		public override object FormatValue(FormatEtc fmtetc)
		{
			if (fmtetc.data_ == null) {
				/*
				 * Special case: local FILECONTENTS are handled by Dataset,
				 * but we don't want to render (via Dataset) until the
				 * user actually drops the file.
				 */
				return null;
			}

			switch (fmtetc.format_) {
			case CF_TEXT:
				{
					return System.Text.Encoding.ASCII.GetString(fmtetc.data_);
				}

			case CF_OEMTEXT:
				{
					return System.Text.Encoding.ASCII.GetString(fmtetc.data_);
				}

			case CF_UNICODETEXT:
				{
					return System.Text.Encoding.Unicode.GetString(fmtetc.data_);
				}

			case CF_BITMAP:
				return null;

			case CF_DIB:
				return null;

			case CF_HDROP:
				{
					DropFiles drop = DropFiles.GetDropFiles(fmtetc.data_);
					return drop.names;
				}

			default:
				return new MemoryStream(fmtetc.data_);
			}
		}

		/// <summary>
		/// Normalizes to LF and strips NULs, which drops the terminators that cached bytes carry.
		/// CRLF is replaced first so it becomes one LF, not two; for example, "a\r\nb\rc\0" becomes
		/// "a\nb\nc".
		/// </summary>
		private string FormatMacLineEndings(string str)
		{
			return str.Replace("\r\n", "\n").Replace("\n\r", "\n").Replace("\r", "\n").Replace("\0", "");
		}

		/// <summary>
		/// Normalizing first keeps existing CRLF pairs from becoming CR CR LF: "a\r\nb" goes to
		/// "a\nb" and back to "a\r\nb".
		/// </summary>
		private string FormatWindowsLineEndings(string str)
		{
			/*
			 * Windows uses \r\n but NSPasteboard, when expecting
			 * plaintext, uses \n
			 */
			return FormatMacLineEndings(str).Replace("\n", "\r\n");
		}

		/// <summary>
		/// Fills one type of a pasteboard item from a cached entry. Text formats are decoded with
		/// the encoding they were cached in (ASCII, UTF-8 for HTML, UTF-16 for Unicode text),
		/// converted to LF without NULs, and set as a string. A group descriptor entry instead
		/// writes descriptor number index under the temp folder and publishes the top-level entry's
		/// file URL. Images, HDROP and entries without data set nothing; b and s only feed the
		/// closing log line.
		/// </summary>
		public void SetDataForType(NSPasteboardItem item, FormatEtc fmtetc, int index, string typeName)
		{
			bool b = false;
			string s = "";

			if (fmtetc.data_ != null) {
				switch (fmtetc.format_) {
				case CF_DIB:
					break;

				case CF_BITMAP:
					break;

				case CF_TEXT_HTML:
					s = System.Text.Encoding.UTF8.GetString(fmtetc.data_);
					s = FormatMacLineEndings(s);
					b = item.SetStringForType(s, typeName);
					break;

				case CF_RTF:
					s = System.Text.Encoding.ASCII.GetString(fmtetc.data_);
					s = FormatMacLineEndings(s);
					b = item.SetStringForType(s, typeName);
					break;

				case CF_TEXT:
					s = System.Text.Encoding.ASCII.GetString(fmtetc.data_);
					s = FormatMacLineEndings(s);
					b = item.SetStringForType(s, typeName);
					break;

				case CF_OEMTEXT:
					s = System.Text.Encoding.ASCII.GetString(fmtetc.data_);
					s = FormatMacLineEndings(s);
					b = item.SetStringForType(s, typeName);
					break;

				case CF_UNICODETEXT:
					s = System.Text.Encoding.Unicode.GetString(fmtetc.data_);
					s = FormatMacLineEndings(s);
					b = item.SetStringForType(s, typeName);
					break;

				case CF_FILEGROUPDESCRIPTOR:
					/* Place the file onto the filesystem and return its path to the pasteboard */
					int nPos = 0;
					// The entry starts with a 4-byte descriptor count, and descriptor i sits at 4
					// + i * SizeBytes(), so index 2 is at 4 + 2 * SizeBytes(). An index at or past
					// the count writes nothing.
					uint nCountFDs = BitConverter.ToUInt32(fmtetc.data_, nPos);
					nPos += 4;

					if (index < nCountFDs) {
						byte[] b1 = new byte[FileDescriptor.SizeBytes()];
						Array.Copy(fmtetc.data_, nPos + (index * (int)FileDescriptor.SizeBytes()), b1, 0, (int)FileDescriptor.SizeBytes());
						FileDescriptor fd = FileDescriptor.FromData(b1);

						/* Create all parent directories */
						string sFilepath = fd.cFileName.Replace('\\', '/');
						string sTempPath = Path.GetTempPath();
						var parts = sFilepath.Split('/');
						int nParents = parts.Count() - 1;

						string sParents = sTempPath;
						for (int i = 0; i < nParents; i++) {
							sParents = Path.Combine(sParents, parts[i]);
						}

						/* The file and its top-level entry must stay inside the temp folder */
						if (!IsWithinFolder(sTempPath, Path.Combine(sParents, parts[nParents])) ||
							!IsWithinFolder(sTempPath, Path.Combine(sTempPath, parts[0]))) {
							// A name with ".." parts can resolve outside the temp folder; for
							// example, "..\x" lands in its parent. Such a name is recorded as
							// E_ACCESSDENIED in both Errors and the alert, and nothing is created
							// or published for this item.
							int hrPath = unchecked ((int)0x80070005);     // E_ACCESSDENIED
							Log.WriteError(0x80000000UL, "SetDataForType: file name {0} resolves outside {1}", sFilepath, sTempPath);
							Errors.Add(new Tuple<string, int>(sFilepath, hrPath));
							Alerts.AddFileAlert(sFilepath, hrPath);
							return;
						}

						/* Create what we need if it doesn't exist */
						try {
							// CreateDirectory makes every missing parent and accepts existing
							// ones; a failure here is logged but not added to Errors or the alert.
							Directory.CreateDirectory(sParents);
							Log.WriteInfo(0x80000000UL, "SetDataForType: CreateDirectory({0})", sParents);
						} catch (Exception ex) {
							Log.WriteError(0x80000000UL, "SetDataForType: CreateDirectory({0}) threw exception {1}", sParents, ex);
							return;
						}

						// From here sParents names the file itself rather than its folder.
						sParents = Path.Combine(sParents, parts[nParents]);

						/* Let render it to the file */
						FormatEtc fmtcontents = new FormatEtc(
							CF_FILECONTENTS, "FileContents",
							index, false, Tymed.TYMED_HGLOBAL, 1) {
							data_ = System.Text.Encoding.Unicode.GetBytes(sParents)
						};

						int hr;

						Log.WriteInfo(0x80000000UL, "SetDataForType: about to render to {0} via dataset", sParents);

						// Runs the asynchronous render on the thread pool and waits for its
						// HRESULT, so this call returns only after the render finishes.
						hr = Task.Run(async () => await RenderDataViaDataset(fmtcontents)).Result;

						Log.WriteInfo(0x80000000UL, "SetDataForType: resuming from rendering to {0} via dataset, result {1}", sParents, hr);

						// A nonzero result goes to Errors and the alert, and the attribute and URL
						// steps below are skipped.
						if (hr != 0) {
							/* Record the failure */
							Errors.Add(new Tuple<string, int>(sFilepath, hr));

							Alerts.AddFileAlert(sFilepath, hr);
						}

						if (hr != 0) {
							return;
						}

						/* Now set the attributes */
						try {
							// Descriptor times and attributes are copied after the contents are
							// written; a failure here is only logged, and the file is still
							// published.
							File.SetCreationTimeUtc(sParents, DateTime.FromFileTimeUtc(fd.ftCreationTime));
							File.SetLastWriteTimeUtc(sParents, DateTime.FromFileTimeUtc(fd.ftLastWriteTime));
							File.SetLastAccessTimeUtc(sParents, DateTime.FromFileTimeUtc(fd.ftLastAccessTime));
							File.SetAttributes(sParents, (FileAttributes)fd.dwFileAttributes);
						} catch (Exception ex) {
							Log.WriteError(0x80000000UL, "SetDataForType: caught exception trying to set file attributes for {0} : {1}", sParents, ex);
						}

						// Only the first file that reaches each top-level name publishes it, so a
						// pasted folder appears once as temp/Docs however many files it holds.
						// TopLevels is never cleared, so later calls for the same name set no
						// string.
						string path = Path.Combine(sTempPath, parts[0]);
						if (!TopLevels.Contains(path)) {
							s = NSUrl.CreateFileUrl(new string[] {
								path
							}).AbsoluteUrl.AbsoluteString;
							b = item.SetStringForType(s, typeName);

							TopLevels.Add(path);
						}
					}
					break;

				case CF_HDROP:
					break;

				default:
					break;
				}
			}

			Log.WriteDebug("ProxyDataObjectForMac::SetDataForType format {0} - {1} returned {2} for {3}", fmtetc.format_, typeName, b, s);
		}

		/// <summary>
		/// Compares full paths ordinally after giving the folder a trailing separator, so /tmp/ab/x
		/// is not taken as inside /tmp/a. GetFullPath resolves ".." segments before the comparison.
		/// </summary>
		private static bool IsWithinFolder(string folder, string path)
		{
			string fullFolder = Path.GetFullPath(folder);
			if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) {
				fullFolder += Path.DirectorySeparatorChar;
			}

			return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.Ordinal);
		}

		private List<string> TopLevels {
			get {
				if (topLevels_ == null) {
					topLevels_ = new List<string>();
				}

				return topLevels_;
			}
		}

		private List<Tuple<string, int>> Errors {
			get {
				if (errors_ == null) {
					errors_ = new List<Tuple<string, int>>();
				}

				return errors_;
			}
		}

		private ClipboardAlerts Alerts {
			get {
				if (clipboardAlerts_ == null) {
					clipboardAlerts_= new ClipboardAlerts();
				}

				return clipboardAlerts_;
			}
		}

		/// <summary>
		/// A paste ends with its last file: the file errors it had are shown then, once, on the
		/// main thread, and the next paste starts a new alert.
		/// </summary>
		public void FilePasted(int index)
		{
			ClipboardAlerts alerts = clipboardAlerts_;
			// Shows nothing if no file error was recorded, or while any FILECONTENTS entry has a
			// higher index; with indices 0 to 2, FilePasted(1) returns and FilePasted(2) shows the
			// alert.
			if (alerts == null || Formats.Any(f => f.format_ == CF_FILECONTENTS && f.index_ > index)) {
				return;
			}

			// Cleared before posting, so errors from a later paste build a new alert while the
			// local copy runs modally on the main thread.
			clipboardAlerts_ = null;
			NSApplication.SharedApplication.BeginInvokeOnMainThread(() => alerts.RunModal());
		}

		public override int BeginEnumErrors()
		{
			// BeginEnumErrors and EndEnumErrors only reset the cursor; Errors keeps every entry
			// for the object's lifetime.
			nNextError_ = 0;
			return 0;
		}

		public override int EnumNextError(out Record record)
		{
			record = null;

			// Returns 1 once every error has been returned; otherwise it returns 0 with a record
			// holding the file path as message and the HRESULT.
			if (nNextError_ >= Errors.Count()) {
				return 1;
			}

			var e = Errors[nNextError_++];

			record = new Record();
			record.AddField(GetFieldIndex(ClipboardErrorSchema, "message"), e.Item1);
			record.AddField(GetFieldIndex(ClipboardErrorSchema, "hresult"), e.Item2);

			return 0;
		}

		public override int EndEnumErrors()
		{
			nNextError_ = 0;
			return 0;
		}

		/// <summary>
		/// Maps the registered names this class handles to fixed ids; any other name, including
		/// "Csv" and "FileDrop", gives 0xffffffff.
		/// </summary>
		public override uint RegisterFormat(string formatName)
		{
			if (formatName == "HTML Format") {
				return CF_TEXT_HTML;
			} else if (formatName == "Rich Text Format") {
				return CF_RTF;
			} else if (formatName == "FileGroupDescriptorW") {
				return CF_FILEGROUPDESCRIPTOR;
			} else if (formatName == "FileContents") {
				return CF_FILECONTENTS;
			} else if (formatName == "Preferred DropEffect") {
				return CF_PREFERREDDROPEFFECT;
			} else if (formatName == "Performed DropEffect") {
				return CF_PERFORMEDDROPEFFECT;
			}

			return 0xffffffff;
		}

		/// <summary>
		/// Opens the file behind a cached FILECONTENTS entry for streaming; other formats return
		/// E_NOTIMPL. Only one file may be open at a time, and the cached bytes are read as a
		/// UTF-16 path. That file must still exist and be at most 0xffffffff bytes long. Exceptions
		/// return their HResult.
		/// </summary>
		public override int BeginEnumData(FormatEtc fmtetc)
		{
			if (fmtetc.format_ == CF_FILECONTENTS) {
				if (fileStream_ != null) {
					return unchecked ((int)0x80004005);     // E_FAIL
				}

				byte[] nameData = RetrieveData(fmtetc);
				if (nameData != null) {
					try {
						string name = System.Text.Encoding.Unicode.GetString(nameData);

						var fi = new System.IO.FileInfo(name);
						if (!fi.Exists) {
							return unchecked ((int)0x80070002);     // STG_E_FILENOTFOUND
						}

						if (fi.Length > 0xffffffff) {
							return unchecked ((int)0x8007000E);     // E_OUTOFMEMORY
						}

						// The current length replaces the size recorded at caching time, which may
						// differ from it or be 0xffffffff.
						fmtetc.size_ = (uint)fi.Length;

						fileStream_ = System.IO.File.OpenRead(name);

						return 0;
					} catch (Exception ex) {
						Log.WriteError(0x80000000UL, "BeginEnumData: caught exception {0}", ex);
						return ex.HResult;
					}
				} else {
					return unchecked ((int)0x80004005);     // E_FAIL
				}
			} else {
				return unchecked ((int)0x80004001);     // E_NOTIMPL
			}
		}

		/// <summary>
		/// Returns a new n-byte buffer filled by one Read from the open file, or null when no file
		/// is open; a read failure is logged and the buffer still returned.
		/// </summary>
		public override byte[] EnumNextData(int n)
		{
			if (fileStream_ == null) {
				return null;
			}

			byte[] b = null;

			try {
				b = new byte[n];
				fileStream_.Read(b, 0, n);
			} catch (Exception ex) {
				Log.WriteError(0x80000000UL, "EnumNextData: caught exception {0}", ex);
			}

			return b;
		}

		/// <summary>
		/// Must follow a successful BeginEnumData; it closes the stream and clears fileStream_ so
		/// another file can be opened.
		/// </summary>
		public override int EndEnumData()
		{
			fileStream_.Dispose();
			fileStream_ = null;

			return 0;
		}

 		/// <summary>
 		/// Replaces the general pasteboard's contents with provider-backed items and must run on
 		/// the main thread, as DelayRenderDataObject arranges. When the cache holds a group
 		/// descriptor, each FILECONTENTS entry gets its own item that declares only the file URL
 		/// type and passes its index to the provider. Otherwise one item declares every non-empty
 		/// type that NameFromFormat gives for the entries.
 		/// </summary>
 		public void DelayRenderDataObjectImpl()
		{
			Log.WriteDebug("ProxyDataObjectForMac::DelayRenderDataObjectImpl");

			List<INSPasteboardWriting> items = new List<INSPasteboardWriting>();

			// The probe entry uses index -1, the index that CacheClipboardImpl gives the group
			// descriptor.
			if (GetCacheEntry(new FormatEtc(CF_FILEGROUPDESCRIPTOR, "", -1, true, Tymed.TYMED_HGLOBAL, 1)) != null) {
				Log.WriteInfo(0x80000000UL, "DelayRenderDataObject: Found a FILEGROUPDESCRIPTOR");

				/* Give each file its own NSPasteboardItem */
				List<string> utis = new List<string>();
				utis.Add(UTType.FileURL);

				foreach (FormatEtc fmtetc in formats_) {
					if (fmtetc.format_ != CF_FILECONTENTS) {
						continue;
					}

					NSPasteboardItem item = new NSPasteboardItem();

					item.SetDataProviderForTypes(new ProxyDataProvider(this, "FileContents", fmtetc.index_), utis.ToArray());

					items.Add(item);

					Log.WriteInfo(0x80000000UL, "DelayRenderDataObject: setting a provider for FILECONTENTS index {0}", fmtetc.index_);
				}
			} else {
				List<string> utis = new List<string>();
				foreach (FormatEtc fmtetc in formats_) {
					string name;
					uint remap;
					bool success = NameFromFormat(fmtetc.format_, fmtetc, out name, out remap);
					if (success && name.Length > 0) {
						utis.Add(name);
					}
				}

				NSPasteboardItem item = new NSPasteboardItem();

				item.SetDataProviderForTypes(new ProxyDataProvider(this, "", -1), utis.ToArray());

				items.Add(item);

				Log.WriteInfo(0x80000000UL, "DelayRenderDataObject: setting a provider for {0}", utis);
			}

			NSPasteboard pasteBoard = NSPasteboard.GeneralPasteboard;

 			// Clearing first leaves only the items written below on the pasteboard.
 			pasteBoard.ClearContents();

			pasteBoard.WriteObjects(items.ToArray());
		}

		/// <summary>
		/// Runs the pasteboard write synchronously on the main thread and returns the change count
		/// read afterwards, which reflects that write.
		/// </summary>
		public nint DelayRenderDataObject()
		{
			Log.WriteDebug("ProxyDataObjectForMac::RenderToClipboardImpl about to invoke");

			NSApplication.SharedApplication.InvokeOnMainThread(() => {
				DelayRenderDataObjectImpl();
			});

			Log.WriteDebug("ProxyDataObjectForMac::RenderToClipboardImpl returned from invoke");

			return GetChangeCount();
		}

		private InstanceLogger instanceLogger;

		/// <summary>
		/// Created on first use, wrapping MacHost.Debug.Log with this instance.
		/// </summary>
		public override InstanceLogger Log {
			get {
				if (instanceLogger == null) {
					instanceLogger = new InstanceLogger(MacHost.Debug.Log, this);
				}
				return instanceLogger;
			}
		}
	}
}
