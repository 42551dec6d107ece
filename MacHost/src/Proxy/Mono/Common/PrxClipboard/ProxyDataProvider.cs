/*
 * Supplies pasteboard data on demand for ProxyDataObjectForMac, for one item index. When the
 * pasteboard asks for a type, it maps the type name to a format and looks up the cache entry for
 * it. If the entry has no data yet, it renders the entry from the remote dataset, then writes the
 * data into the pasteboard item and reports a paste for the index.
 */
using System;
using System.Linq;

using Proxy.Mono.Common.PrxDataObject;

using AppKit;
using Foundation;

namespace Proxy.Mono.Common.PrxClipboard
{
	public class ProxyDataProvider : NSPasteboardItemDataProvider
	{
		private ProxyDataObjectForMac proxyDataObject_;
		private string type_;

		private int lindex_ = -1;


		public ProxyDataProvider(ProxyDataObjectForMac proxyDataObject, string type = "", int Index = -1)
		{
			this.proxyDataObject_ = proxyDataObject;
			this.type_ = type;
			this.lindex_ = Index;
		}


		~ProxyDataProvider()
		{
		}


		public override void FinishedWithDataProvider(NSPasteboard pasteboard)
		{
		}


		public override void ProvideDataForType(NSPasteboard pasteboard, NSPasteboardItem item, string type)
		{
			uint fmt = this.proxyDataObject_.FormatFromName(type);

			// The item index is passed for every format except CF_FILEGROUPDESCRIPTOR, which
			// always gets -1.
			var fmtetc = new FormatEtc(
				(ushort)fmt,
				type,
				(fmt != ProxyDataObject.CF_FILEGROUPDESCRIPTOR) ? this.lindex_ : -1,
				true,
				Tymed.TYMED_HGLOBAL,
				(uint)DropEffect.Copy
				);

			// see if we've cached it
			FormatEtc cached = this.proxyDataObject_.GetCacheEntry(fmtetc);

			this.proxyDataObject_.Log.WriteInfo(0x80000000ul, "ProvideDataForType: type={0}, fmt={1}, lindex_={2}, entry has{3} been cached, data{4} present", type, fmt, this.lindex_, (cached != null) ? "" : " not", (cached != null && cached.data_ != null) ? "" : " not");

			if (cached != null)
			{
				// got the dataset?
				if (cached.data_ == null)
				{
					this.proxyDataObject_.Log.WriteDebug(0x80000000ul, "ProvideDataForType: about to render {0} via dataset", type);

					// ask the message server to render via dataset
					_ = System.Threading.Tasks.Task.Run(async () => await this.proxyDataObject_.RenderDataViaDataset(cached)).Result;

					this.proxyDataObject_.Log.WriteDebug(0x80000000ul, "ProvideDataForType: resuming from rendering {0} via dataset", type);
				}

				this.proxyDataObject_.SetDataForType(item, cached, this.lindex_, type);
			}

			// Runs even when no cache entry was found.
			this.proxyDataObject_.FilePasted(this.lindex_);
		}
	}
}
