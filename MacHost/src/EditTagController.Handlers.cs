using Foundation;
using AppKit;
using System;
using System.Text.RegularExpressions;
using Proxy.Mono.Host.PhServer;

namespace MacHost {
    public partial class EditTagController
    {
		/// <summary>
		///   This looks within a string for any illegal character.
		///   Illegal being anything that is NOT a-z, A-Z, 0-9, or
		///   '_'.
		/// </summary>
		/// <remarks>
		///   Only used by OK button.
		/// </remarks>
		/// <param name="strToCheck">String to check.</param>
		public static bool IsProperTagNameFormat( string strToCheck )
		{
			// The * quantifier also matches an empty string, so the caller has to reject empty
			// names separately.
			Regex charPattern = new Regex("^[a-zA-Z0-9_]*$");
			return ( charPattern.IsMatch( strToCheck ) );
		}

		/// <summary>
		///   Our event handler.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		void HandleCancel (object sender, EventArgs e)
		{
			IsChanged = false;
			IsCanceled = true;

			NSApplication.SharedApplication.StopModal();

			//Close the window
			this.Window.Close();
		}

		/// <summary>
		/// Handles OK button.
		/// </summary>
		void HandleOk (object sender, EventArgs e)
		{
			// Check for empty values
			if (txtName.StringValue.Length == 0 || txtName.StringValue.Length > 128) {
				HostSettingsController.Alert (this.Window, "'Tag Name' cannot be empty or longer than 128 characters." );
				return;
			}

			if (txtValue.StringValue.Length > 1024) {
				HostSettingsController.Alert (this.Window, "'Tag Value' cannot be longer than 1024 characters." );
				return;
			}

			// The prefix check is case-insensitive, so "PRX_a", "prx" and "Prx" are all rejected.
			if (txtName.StringValue == "*" || txtName.StringValue.ToLower ().StartsWith ("prx")) {
				HostSettingsController.Alert (this.Window, "'Tag Name' cannot be '*' or begin with 'Prx'.");
				return;
			}

			if (!IsProperTagNameFormat (txtName.StringValue)) {
				HostSettingsController.Alert (this.Window, "'Tag Name' can only contain alphanumerics or '_' characters only.");
				return;
			}

			// IsChanged is set only when the name or value really differs from the starting text,
			// so pressing OK without edits reports no change.
			if (txtName.StringValue != this.Name) {
				Name = txtName.StringValue;
				IsChanged = true;
			}

			if (txtValue.StringValue != this.Value) {
				Value = txtValue.StringValue;
				IsChanged = true;
			}

			IsCanceled = false;

			// StopModal ends the caller's modal loop before the window closes.
			NSApplication.SharedApplication.StopModal();

			//Close the window
			this.Window.Close();
		}

		public string Name { get; private set; }

		public string Value { get; private set; }
	} // END public partial class EditTagController

	/// <summary>
	/// The tr() helper looks the string up as a key in the main bundle's localized strings table.
	/// </summary>
	public static class Extensions {
		public static string tr(this string translate) {
			return NSBundle.MainBundle.LocalizedString(translate, null);
		}
	}
}
