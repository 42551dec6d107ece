/*
 * Event data holding one flag: whether permission to connect was granted.
 */
using System;

using Foundation;
using AppKit;
using CoreGraphics;

namespace MacHost
{
	public class PermissionGrantedEventArgs : EventArgs 
	{
		public PermissionGrantedEventArgs(bool permissionGranted)
		{
			this.PermissionGranted = permissionGranted;
		}

		public bool PermissionGranted { get; private set; }
	}
}
