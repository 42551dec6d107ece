using System;
using Foundation;
using AppKit;

namespace MacHost {
    public partial class EditTagController : NSWindowController {
        #region Constructors
        // Called when created from unmanaged code
        public EditTagController (System.IntPtr handle) : base (handle)
        {
            Initialize ();
        }
        
        // Called when created directly from a XIB file
        [Export ("initWithCoder:")]
        public EditTagController (NSCoder coder) : base (coder)
        {
            Initialize ();
        }

		/// <summary>
		/// Our parameterless constructor. Basically can create tags!
		/// </summary>
		/// <remarks>
		///            NameIsReadOnly remains false here as well.
		/// </remarks>
		public EditTagController() : base ("EditTag")
		{
			// Creating a tag leaves the name editable.
			NameIsReadOnly = false;
			Initialize ();
		}

		/// <summary>
		///            The constructor we want to use to edit tags.
		/// </summary>
		/// <param name='name'>
		///            The tag name. Can be null
		/// </param>
		/// <param name='value'>
		///            The tag value. Not likely null, however.
		/// </param>
		public EditTagController(string name, string value) : base ("EditTag")
		{
			Name = name;
			Value = value;

			// When editing an existing tag the name is fixed, and only the value can change.
			NameIsReadOnly = true;
			Initialize ();
		}

		#endregion

		/// <summary>
		///   Handler.
		/// </summary>
		private void Initialize()
		{
			//See if we've chaned.
			IsChanged = false;
			//We also default as to having been cancelled.
			IsCanceled = true;
		}

		public override void AwakeFromNib() {
			//Initialization code here.
			btnOk.Activated += new EventHandler(HandleOk);
			btnCancel.Activated += new EventHandler(HandleCancel);

			//Enter our tag name and value
			txtName.StringValue = Name == null ? "" : Name;
			txtValue.StringValue = Value == null ? "" : Value;
			
			//Should tag name be editable?
			if (NameIsReadOnly) {
				txtName.Enabled = false;
				this.Window.Title = "Edit Extension Tag".tr();
			}
		}

		public new EditTag Window {
			get { return (EditTag)base.Window; }
		}

		public bool IsChanged {get; private set;}

		public bool IsCanceled {get; private set;}

		public bool NameIsReadOnly {get; private set;}
	}
}
