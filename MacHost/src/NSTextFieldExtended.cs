/*
 * Text field that handles the standard editing shortcuts itself. Command with X, C, V, Z or A
 * becomes the cut, copy, paste, undo or select-all action, and Command+Shift+Z becomes redo. Each
 * action goes to the responder chain.
 */
using System;
using AppKit;
using Foundation;

namespace MacHost
{
  [Register("NSTextFieldExtended")]
  public class NSTextFieldExtended : NSTextField
  {
    public NSTextFieldExtended(IntPtr handle) : base(handle)
    {
    }

    public override bool PerformKeyEquivalent(NSEvent e)
    {
      if(e.Type == NSEventType.KeyDown) {
        // Lowercasing makes Caps Lock or Shift give the same letter, so "Z" and "z" both match the
        // cases below.
        string charsIgnoringModifiers = e.CharactersIgnoringModifiers.ToLower();
        // Masking drops device-specific bits, so the equality tests compare only the modifier keys
        // themselves. A press such as Command+Option therefore matches no branch and falls through
        // to the base.
        NSEventModifierMask flags = e.ModifierFlags & NSEventModifierMask.DeviceIndependentModifierFlagsMask;
        // Caps Lock (AlphaShiftKeyMask) is accepted together with Command, so the shortcuts still
        // work while it is on.
        if(flags == NSEventModifierMask.CommandKeyMask ||
           flags == (NSEventModifierMask.CommandKeyMask|NSEventModifierMask.AlphaShiftKeyMask)) {
          switch(charsIgnoringModifiers) {
          case "x": 
            // A null target lets AppKit send the action along the responder chain from the first
            // responder. Returning true marks the key as handled.
            NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("cut:"), null, this);
            return true;
          case "c":
            NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("copy:"), null, this);
            return true;
          case "v" :
            NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("paste:"), null, this);
            return true;
          case "z" :
            NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("undo:"), null, this);
            return true;
          case "a" :
            NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("selectAll:"), null, this);
            return true;
          }
        } else if(flags == (NSEventModifierMask.CommandKeyMask|NSEventModifierMask.ShiftKeyMask) ||
                  flags == (NSEventModifierMask.CommandKeyMask|NSEventModifierMask.ShiftKeyMask|NSEventModifierMask.AlphaShiftKeyMask)) {
          if(charsIgnoringModifiers == "z") {
            NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("redo:"), null, this);
            return true;
          }
        }
      }

      // Non-KeyDown events and unmatched combinations get NSTextField's normal handling.
      return base.PerformKeyEquivalent(e);
    }
  }
}
