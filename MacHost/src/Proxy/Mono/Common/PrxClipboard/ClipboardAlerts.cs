/*
 * Collects per-file clipboard errors into the informative text of one NSAlert. Each error appears
 * as the file name above a reason string, or above the error code in hex when no reason is found.
 */
using System;
using AppKit;

namespace Proxy.Mono.Common.PrxClipboard
{
	public class ClipboardAlerts: NSAlert
	{
		public int nAlerts_;

		const int MAX_ALERTS = 5;

		public ClipboardAlerts()
		{
			MessageText = "Clipboard Errors";
			InformativeText = "";
		}

		public void AddFileAlert(string Filename, int Error)
		{
			if (nAlerts_ > MAX_ALERTS) {
				return;
			}

			string reason = "";
			try {
				reason = Utility.PrxCom.HRESULT.GetProxyErrorString(Error);
			} catch (Exception) {}

			string line = $"{Filename}\r\n{((reason?.Length??0) > 0 ? reason : $"Error {Error:X8}")}";

			if (nAlerts_ > 0) {
				InformativeText += "\r\n\r\n";
			}
			// The sixth call adds this notice in place of its file line; after it, nAlerts_
			// exceeds MAX_ALERTS and later calls stop at the first check.
			if (nAlerts_ == MAX_ALERTS) {
				InformativeText += "Additional errors occurred.";
			} else {
				InformativeText += line;
			}

			++nAlerts_;
		}
	}
}
