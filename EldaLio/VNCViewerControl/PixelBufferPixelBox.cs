using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EldaLio.VNCViewerSDK;

namespace EldaLio.VNCViewerControl {
   // This class takes a pixel buffer and allows it to be osed as a
   // PictureBox
   class PixelBufferPixelBox : PictureBox {
      #region Constructor

      public PixelBufferPixelBox(IVNCViewer viewer, PixelBuffer pixelBuffer) {
         this.viewer = viewer;
         keyboard = new KeyboardState(viewer);
         Image = pixelBuffer.Image;
         this.pixelBuffer = pixelBuffer;
         cursorShown = true;
         cursorMoveInProgress = false;
         currentRotation = VNCRotation.Rotation0;
         currentUnrotation = VNCRotation.Rotation0;
         // This is a sentinel that no real mouse position will equal, so the first move is always
         // sent.
         lastMouseLocation = new System.Drawing.Point(Int32.MinValue,
                                                      Int32.MaxValue);
      }

      #endregion // Constructor
      #region MouseHandling

      protected override void OnMouseEnter (EventArgs e) {
         base.OnMouseEnter(e);
         if (VNCViewerControl.relativePointerMode) {
            originalClip = System.Windows.Forms.Cursor.Clip;
            // The clip is computed only once per entry, and OnMouseLeave resets it to empty.
            if (newClip.IsEmpty) {
               newClip = new Rectangle(PointToScreen(new Point(0,0)),
                                       Size);
            }
            System.Windows.Forms.Cursor.Clip = newClip;
            System.Windows.Forms.Cursor.Position = PointToScreen(new Point(Width / 2, Height / 2));
            Capture = true;
         }
         // The flag keeps the Hide and Show calls paired, so the system cursor is not left hidden
         // after the pointer leaves.
         if (cursorShown) {
            System.Windows.Forms.Cursor.Hide();
            cursorShown = false;
         }
         // Focus is taken so that key presses go to the remote machine while the pointer is over
         // the picture.
         Focus();
      }

      protected override void OnMouseLeave (EventArgs e) {
         if (VNCViewerControl.relativePointerMode) {
            System.Windows.Forms.Cursor.Clip = originalClip;
            newClip = new Rectangle();
            Capture = false;
         }
         if (!cursorShown) {
            System.Windows.Forms.Cursor.Show();
            cursorShown = true;
         }
         base.OnMouseLeave(e);
      }

      protected override void OnMouseMove (MouseEventArgs e) {
         if (cursorMoveInProgress) {
            // ignoring this movement, it was caused by us moving the cursor back
            cursorMoveInProgress = false;
            return;
         }
         base.OnMouseMove(e);
         // In absolute mode a move event at the same spot is skipped. In relative mode every event
         // matters, because the pointer is always warped back to the centre.
         if (!(VNCViewerControl.relativePointerMode)
             && lastMouseLocation == e.Location) {
            return;
         }
         Point imageLocation = GetCursorLocation(e.Location);
         viewer.SendPointerEvent(MakeButtonMask(e.Button, true), imageLocation);
      }

      protected override void OnMouseDown (MouseEventArgs e) {
         if (cursorMoveInProgress) {
            // ignoring this movement, it was caused by us moving the cursor back
            cursorMoveInProgress = false;
            return;
         }
         base.OnMouseDown(e);
         Point imageLocation = GetCursorLocation(e.Location);
         viewer.SendPointerEvent(MakeButtonMask(e.Button, true), imageLocation);
      }

      protected override void OnMouseUp (MouseEventArgs e) {
         if (cursorMoveInProgress) {
            // ignoring this movement, it was caused by us moving the cursor back
            cursorMoveInProgress = false;
            return;
         }
         base.OnMouseUp(e);
         Point imageLocation = GetCursorLocation(e.Location);
         viewer.SendPointerEvent(MakeButtonMask(e.Button, false), imageLocation);
      }

      protected override void OnMouseWheel (MouseEventArgs e) {
         if (cursorMoveInProgress) {
            // ignoring this movement, it was caused by us moving the cursor back
            cursorMoveInProgress = false;
            return;
         }
         base.OnMouseWheel(e);
         VNCPointerDeviceButton buttonMask = MakeButtonMask(e.Button, true);
         VNCPointerDeviceButton wheelMask = 0;
         int wheelDelta = e.Delta;
         if (wheelDelta > 0) {
            wheelMask = VNCPointerDeviceButton.Button4;
         } else if (wheelDelta < 0) {
            wheelMask = VNCPointerDeviceButton.Button5;
            wheelDelta = -wheelDelta;
         }
         Point imageLocation = GetCursorLocation(e.Location);
         // A wheel step is 120 per notch, and each notch becomes a press and a release of button 4
         // (up) or 5 (down). A delta of 240 sends two clicks. A partial delta such as 60 still
         // sends one click, and a delta of 0 sends none.
         while (wheelDelta > 0) {
            viewer.SendPointerEvent(buttonMask | wheelMask, imageLocation);
            viewer.SendPointerEvent(buttonMask, imageLocation);
            wheelDelta -= 120;
         }
      }

      // This method not only translates screen coordinates to image coordinates
      // (as required by the VNC Viewer SDK), but also handles moving the cursor
      // back to the middle of the screen when we're in relative pointer mode
      private Point GetCursorLocation(Point newLocation) {
         // Image coordinates are computed before any recentring, so the offset below is measured
         // from where the pointer actually was.
         Point imageLocation = PointToImage(newLocation);
         if (VNCViewerControl.relativePointerMode) {
            // In relative mode the remote side gets a movement delta, not a position: the pointer
            // is warped back to the control's centre after every event, and the distance from that
            // centre is what gets sent.
            Point centre = new Point(Width / 2, Height / 2);
            Point recentre = PointToScreen(centre);
            // The clip can be empty here if relative mode was switched on while the pointer was
            // already inside the control, so OnMouseEnter never set it up.
            if (newClip.IsEmpty) {
               originalClip = System.Windows.Forms.Cursor.Clip;
               newClip = new Rectangle(PointToScreen(new Point(0,0)),
                                       Size);
               System.Windows.Forms.Cursor.Clip = newClip;
               lastMouseLocation = centre;
               Capture = true;
            }
            // Set before moving the cursor: the warp raises its own mouse event, and the handlers
            // skip exactly one event while this flag is set.
            cursorMoveInProgress = true;
            System.Windows.Forms.Cursor.Position = recentre;
            Point imageCentre = PointToImage(centre);
            // Example: with the centre at image (400,300) and the pointer at image (410,295), the
            // server receives (10,-5).
            return new Point(imageLocation.X - imageCentre.X,
                             imageLocation.Y - imageCentre.Y);
         } else {
            // if we have just left relative pointer mode, then fix up here.
            if (!newClip.IsEmpty) {
               System.Windows.Forms.Cursor.Clip = originalClip;
               newClip = new Rectangle();
               Capture = false;
            }
            lastMouseLocation = newLocation;
            return imageLocation;
         }
      }

      private
      static VNCPointerDeviceButton MakeButtonMask(MouseButtons buttons, bool down) {
         // The mask starts at zero and only down presses set bits, so an up event sends no button
         // bits for the buttons that were reported.
         VNCPointerDeviceButton buttonMask = 0;
         if ((buttons & MouseButtons.Left) != 0) {
            if (down) {
               buttonMask |= VNCPointerDeviceButton.Button1;
            } else {
               buttonMask &= ~VNCPointerDeviceButton.Button1;
            }
         }
         if ((buttons & MouseButtons.Middle) != 0) {
            if (down) {
               buttonMask |= VNCPointerDeviceButton.Button2;
            } else {
               buttonMask &= ~VNCPointerDeviceButton.Button2;
            }
         }
         if ((buttons & MouseButtons.Right) != 0) {
            if (down) {
               buttonMask |= VNCPointerDeviceButton.Button3;
            } else {
               buttonMask &= ~VNCPointerDeviceButton.Button3;
            }
         }
         return buttonMask;
      }

      #endregion
      #region Rotation Stuff
      public static Size Rotator(Size s, VNCRotation rot) {
         switch(rot)
            {

            case VNCRotation.Rotation90:

               {return new Size(s.Height, s.Width);}

            // A half turn keeps width and height the same; only quarter turns swap them.
            case VNCRotation.Rotation180:

               {return new Size(s.Width, s.Height);}

            case VNCRotation.Rotation270:

               {return new Size(s.Height, s.Width);}

            default:
               {return s;}

            } // switch
      } //Rotator

      public static Size Rotate(Size s) {
         return Rotator(s, currentRotation);
      } //Rotate

      public static Size Unrotate(Size s) {
         return Rotator(s, currentUnrotation);
      } //Unrotate

      public static Point Rotator(Point p, VNCRotation rot) {
         switch(rot)
            {

            // The -1 terms treat coordinates as pixel indices rather than edges, so the last pixel
            // maps onto the first and not one place beyond it.
            case VNCRotation.Rotation90:

               {return new Point(-1 -p.Y, p.X);}

            case VNCRotation.Rotation180:

               {return new Point(-1 -p.X, -1 -p.Y);}

            case VNCRotation.Rotation270:

               {return new Point(p.Y, -1 -p.X);}

            default:
               {return p;}

            } // switch
      } //Rotator

      public static Point Rotate(Point p) {
         return Rotator(p, currentRotation);
      } //Rotate

      public static Point Unrotate(Point p) {
         return Rotator(p, currentUnrotation);
      } //Unrotate

      /// <summary>
      /// The bound is rotated in the same way, and its top-left is used to shift the result back to
      /// non-negative coordinates. Example: in a 4x3 bound under Rotation90, (0,0) rotates to
      /// (-1,0), the bound becomes left -3, so the result is (2,0).
      /// </summary>
      public static Point Rotate(Point p, Rectangle bound) {
         Point rot = Rotate(p);
         Rectangle rotbound = Rotate(bound);
         Point diff = new Point(-rotbound.Left, -rotbound.Top);
         return new Point(rot.X + diff.X, rot.Y + diff.Y);
      } //Rotate

      public static Point Unrotate(Point p, Rectangle bound) {
         Point unrot = Unrotate(p);
         Rectangle unrotbound = Unrotate(bound);
         Point diff = new Point(-unrotbound.Left, -unrotbound.Top);
         return new Point(unrot.X + diff.X, unrot.Y + diff.Y);
      } //Unrotate

      public static Rectangle Rotator(Rectangle r, VNCRotation rot) {
         switch(rot)
            {

            // Each rectangle is rebuilt from its edges with FromLTRB, so that after rotation the
            // left edge stays at or below the right edge and the top stays at or above the bottom.
            case VNCRotation.Rotation90:

               {return Rectangle.FromLTRB(-r.Bottom, r.Left,    -r.Top, r.Right);}

            case VNCRotation.Rotation180:

               {return Rectangle.FromLTRB(-r.Right, -r.Bottom, -r.Left, -r.Top);}

            case VNCRotation.Rotation270:

               {return Rectangle.FromLTRB(r.Top, -r.Right,      r.Bottom, -r.Left);}

            default:
               {return r;}

            } // switch
      } //Rotator

      public static Rectangle Rotate(Rectangle r) {
         return Rotator(r, currentRotation);
      } //Rotate

      public static Rectangle Unrotate(Rectangle r) {
         return Rotator(r, currentUnrotation);
      } //Unrotate

      public static Rectangle Rotate(Rectangle r, Rectangle bound) {
         Rectangle rot = Rotate(r);
         Rectangle rotbound = Rotate(bound);
         Point diff = new Point(-rotbound.X, -rotbound.Y);
         Point rotLT = new Point(rot.Left + diff.X,
                                 rot.Top + diff.Y);
         Point rotRB = new Point(rot.Right + diff.X,
                                 rot.Bottom + diff.Y);

         return Rectangle.FromLTRB(rotLT.X, rotLT.Y, rotRB.X, rotRB.Y);
      } //Rotate

      public static Rectangle Unrotate(Rectangle r, Rectangle bound) {
         Rectangle unrot = Unrotate(r);
         Rectangle unrotbound = Unrotate(bound);
         Point diff = new Point(-unrotbound.X, -unrotbound.Y);
         Point unrotLT = new Point(unrot.Left + diff.X,
                                   unrot.Top + diff.Y);
         Point unrotRB = new Point(unrot.Right + diff.X,
                                   unrot.Bottom + diff.Y);

         return Rectangle.FromLTRB(unrotLT.X, unrotLT.Y, unrotRB.X, unrotRB.Y);
      } //Unrotate

      public void RotateDesktop(VNCRotation rotation) {
         if (currentRotation == rotation) {
            return;
         }
         // The unrotation must be the inverse of the rotation. Rotation0 and Rotation180 are each
         // their own inverse, so only the 90 and 270 cases need changing.
         currentRotation = rotation;
         currentUnrotation = rotation;
         switch(rotation)
            {

            case VNCRotation.Rotation90:

               {currentUnrotation = VNCRotation.Rotation270; break;}

            case VNCRotation.Rotation270:

               {currentUnrotation = VNCRotation.Rotation90; break;}

            case VNCRotation.Rotation0:
               {break;}

            } // switch
         // Reassigning the image makes the control pick up the buffer's picture for the new
         // orientation.
         Image = pixelBuffer.Image;
      } //RotateDesktop

      #endregion // Rotation Stuff
      #region Transformation between image coordinates and server coordinates

      private Point PointToImage(Point p) {
         // A single factor taken from the widths is used for both axes. Example: an 800-wide image
         // in a 400-wide control gives a factor of 2, so (100,50) maps to (200,100).
         if (Size != Image.Size) {
            // The application has resized the picture box at runtime.
            double factor = (double)Image.Width / Width;
            p.X = (int)(p.X * factor);
            p.Y = (int)(p.Y * factor);
         }
         // Clamping keeps the point inside the image before it is unrotated, so the server never
         // receives a coordinate outside its desktop.
         if (p.X < 0)                   { p.X = 0; }
         if (p.X >= Image.Width)        { p.X = Image.Width - 1; }
         if (p.Y < 0)                   { p.Y = 0; }
         if (p.Y >= Image.Height)       { p.Y = Image.Height - 1; }
         // The unrotation undoes the desktop rotation so the coordinates are in the server's own
         // orientation.
         p = Unrotate(p, new Rectangle(0, 0, Image.Width, Image.Height));
         return p;
      }

      #endregion // Transformation between image coordinates and server coordinates
      #region KeyboardHandling

      protected override void OnLostFocus (EventArgs e) {
         // Keys still held when focus leaves would otherwise stay down on the remote machine.
         base.OnLostFocus(e);
         keyboard.ReleaseAll();
      }

      protected override void OnKeyDown (KeyEventArgs e) {
         base.OnKeyDown(e);
         uint keySym = VNCViewerSDK.VNCViewerSDK.SpecialKeyToXKeySymbol((uint)e.KeyCode);
         // UnconvertibleKey means the SDK has no key symbol for this code. Such keys are left to arrive
         // as characters through OnKeyPress, while mapped keys have their KeyPress suppressed so
         // they are not sent twice.
         if (keySym != VNCViewerSDK.VNCViewerSDK.UnconvertibleKey) {
            keyboard.Press(e.KeyCode, keySym);
            e.SuppressKeyPress = true;
         }
         // The last key down is kept so the character handler can record the key code that
         // produced a character, and the matching key up can release it.
         previousKeyEvent = e;
      }

      protected override void OnKeyPress (KeyPressEventArgs e) {
         base.OnKeyPress(e);
         ProcessCharacter(e.KeyChar);
      }

      protected override void OnKeyUp (KeyEventArgs e) {
         base.OnKeyUp(e);
         keyboard.Release(e.KeyCode);
      }

      protected override bool ProcessDialogChar (char charCode) {
         // Under Mono the form offers a character to its menu strip's mnemonics before this control,
         // even without Alt, so plain letters such as 't' would open the Tools menu. They are taken
         // here first; with Alt held the menus keep them.
         if (VNCViewerControl.runningUnderMono && (ModifierKeys & Keys.Alt) == 0 && ProcessMnemonic(charCode)) {
            return true;
         }
         return base.ProcessDialogChar(charCode);
      }

      protected override bool ProcessMnemonic (char ch) {
         // Under Mono, keypad digits and operators already sent on key down would also arrive here
         // as mnemonics. Returning false stops them from being sent a second time.
         if (VNCViewerControl.runningUnderMono
             && ((keyboard.IsPressed(Keys.NumPad0) && ch == '0')
                 || (keyboard.IsPressed(Keys.NumPad1) && ch == '1')
                 || (keyboard.IsPressed(Keys.NumPad2) && ch == '2')
                 || (keyboard.IsPressed(Keys.NumPad3) && ch == '3')
                 || (keyboard.IsPressed(Keys.NumPad4) && ch == '4')
                 || (keyboard.IsPressed(Keys.NumPad5) && ch == '5')
                 || (keyboard.IsPressed(Keys.NumPad6) && ch == '6')
                 || (keyboard.IsPressed(Keys.NumPad7) && ch == '7')
                 || (keyboard.IsPressed(Keys.NumPad8) && ch == '8')
                 || (keyboard.IsPressed(Keys.NumPad9) && ch == '9')
                 || (keyboard.IsPressed(Keys.Divide) && ch == '/')
                 || (keyboard.IsPressed(Keys.Subtract) && ch == '-')
                 || (keyboard.IsPressed(Keys.Add) && ch == '+')
                 || (keyboard.IsPressed(Keys.Multiply) && ch == '*')
                 || (keyboard.IsPressed(Keys.Decimal) && ch == '.'))) {
            return false;
         }
         ProcessCharacter(ch);
         return true;
      }

      void ProcessCharacter(char ch) {
         uint keySym = VNCViewerSDK.VNCViewerSDK.UnicodeToXKeySymbol(ch);
         if (keySym != VNCViewerSDK.VNCViewerSDK.UnconvertibleKey) {
            // With both Control and Alt held, the modifiers are released around the character and
            // then pressed again in reverse order, so the server receives the bare symbol.
            if (keyboard.IsPressed(Keys.ControlKey) && keyboard.IsPressed(Keys.Menu)) {
               uint controlKeySym = keyboard[Keys.ControlKey];
               uint altKeySym = keyboard[Keys.Menu];
               // Send up events for our current modifiers, so the remote
               // server sees "pure" key symbols.
               viewer.SendKeyEvent(VNCKeyEventType.Up, controlKeySym);
               viewer.SendKeyEvent(VNCKeyEventType.Up, altKeySym);
               // We're now talking directly to the remote server in key
               // symbols, so forget about the original key code.  It's
               // just used for the representation in the keyboard state.
               keyboard.Press(previousKeyEvent.KeyCode, keySym);
               // Press the modifiers again...
               viewer.SendKeyEvent(VNCKeyEventType.Down, altKeySym);
               viewer.SendKeyEvent(VNCKeyEventType.Down, controlKeySym);
            } else if (previousKeyEvent != null) {
               // We're now talking directly to the remote server in key
               // symbols, so forget about the original key code.  It's
               // just used for the representation in the keyboard state.
               keyboard.Press(previousKeyEvent.KeyCode, keySym);
            }
         } else if (previousKeyEvent != null) {
            // If the character has no symbol, the key code is tried as a character instead. It is
            // lowercased because letter key codes are the upper-case letters.
            ch = (char)previousKeyEvent.KeyCode;
            if (char.IsUpper(ch)) {
               ch = char.ToLower(ch);
            }
            keySym = VNCViewerSDK.VNCViewerSDK.UnicodeToXKeySymbol(ch);
            if (keySym != VNCViewerSDK.VNCViewerSDK.UnconvertibleKey) {
               keyboard.Press(previousKeyEvent.KeyCode, keySym);
            }
         }
      }

      /// <summary>
      /// Returning true for every key lets Tab, the arrow keys and similar keys reach OnKeyDown
      /// instead of being used for form navigation.
      /// </summary>
      protected override bool IsInputKey (Keys keyData) {
         return true;
      }

      /// <summary>
      /// This maps each local key to the key symbol sent for it on the way down, so that the key up
      /// sends exactly the same symbol.
      /// </summary>
      private class KeyboardState {
         public KeyboardState (IVNCViewer viewer) {
            this.viewer = viewer;
            if (VNCViewerControl.runningUnderMono) {
               monoWorkarounds = new SortedList<Keys, Keys>();
               monoWorkarounds[Keys.Insert]   = Keys.NumPad0;
               monoWorkarounds[Keys.End]      = Keys.NumPad1;
               monoWorkarounds[Keys.Down]     = Keys.NumPad2;
               monoWorkarounds[Keys.Next]     = Keys.NumPad3;
               monoWorkarounds[Keys.Left]     = Keys.NumPad4;
               monoWorkarounds[Keys.None]     = Keys.NumPad5;
               monoWorkarounds[Keys.Right]    = Keys.NumPad6;
               monoWorkarounds[Keys.Home]     = Keys.NumPad7;
               monoWorkarounds[Keys.Up]       = Keys.NumPad8;
               monoWorkarounds[Keys.Prior]    = Keys.NumPad9;
               monoWorkarounds[Keys.Delete]   = Keys.Decimal;
            }
         }

         /// <summary>
         /// This table is static and is only filled when running under Mono, so it is only read on
         /// that path.
         /// </summary>
         static IDictionary<Keys, Keys> monoWorkarounds;

         public void Press (Keys key, uint keySymbol) {
            pressedKeys[key] = keySymbol;
            viewer.SendKeyEvent(VNCKeyEventType.Down, keySymbol);
         }

         public void Release (Keys key) {
            if (!IsPressed(key)) {
               // When Mono is running on Window, Decimal & NumPad<Digit> keys are reported with their NumLock=ON
               // equivalent, whereas Del & keypad Insert/arrow keys are reported with their NumLock=OFF equivalent
               // (i.e. physical rather than the shift-mapped).  If it's one of these, then work it around.
               if (VNCViewerControl.runningUnderMono) {
                  // TryGetValue overwrites key with the mapped keypad key, and the release below
                  // then uses that mapped key.
                  if (monoWorkarounds.TryGetValue(key, out key)) {
                     // If this entry exist in the workaround table, then we have the mapping to use, and so
                     // can now continue to perform release as normal.
                  } else {
                     // Not pressed and not workround-able, so no need to release, so just return.
                     return;
                  }
               } else {
                  // Not pressed and not running under mono, so no need to release, so just return.
                  return;
               }
            }
            if (IsPressed(key)) {
               viewer.SendKeyEvent(VNCKeyEventType.Up, pressedKeys[key]);
               pressedKeys.Remove(key);
            }
         }

         public void ReleaseAll() {
            // Up events are sent first and the whole table is cleared afterwards, because entries
            // can't be removed while the dictionary is being enumerated.
            foreach (Keys key in pressedKeys.Keys) {
               viewer.SendKeyEvent(VNCKeyEventType.Up, pressedKeys[key]);
            }
            pressedKeys.Clear();
         }

         public bool IsPressed(Keys key) {
            return pressedKeys.ContainsKey(key);
         }

         public uint this [Keys key] {
            get { return pressedKeys[key]; }
         }

         IDictionary<Keys, uint> pressedKeys = new Dictionary<Keys, uint>();
         IVNCViewer viewer;
      }

      #endregion
      #region Properties

      public
      static VNCRotation Rotation {
         get { return currentRotation; }
      }

      #endregion
      #region Cleanup

      protected override void Dispose (bool disposing) {
         if (!cursorShown) {
            System.Windows.Forms.Cursor.Show();
            cursorShown = true;
         }
         // The clip and capture are restored on every dispose, including when the control is
         // disposed while the pointer is still inside it.
         System.Windows.Forms.Cursor.Clip = originalClip;
         newClip = new Rectangle();
         Capture = false;

         // Held keys are released before the base dispose, while the viewer can still send events.
         keyboard.ReleaseAll();
         base.Dispose(disposing);
      }

      #endregion

      // These statics hold the state of the rotation of the
      // VNC desktop
      public static VNCRotation currentRotation;
      public static VNCRotation currentUnrotation;

      // This static holds the desktop bounds of the server
      public static Rectangle serverDesktopBounds;

      // fields directly connected to state of the mouse cursor: are we showing
      // it, where should we keep it pinned, etc.  (They have to do with making
      // the cursor behave well when we're showing software-rendered mouse
      // cursors.)
      private Rectangle originalClip;
      private Rectangle newClip;
      private bool cursorShown;
      private bool cursorMoveInProgress;

      // keep track of this to fix up relative pointer movements on exiting
      private Point lastMouseLocation;

      // Back refs
      private IVNCViewer viewer;
      private PixelBuffer pixelBuffer;

      // Keys
      private KeyboardState keyboard;
      private KeyEventArgs previousKeyEvent;


   } // class

} // namespace EldaLio.VNCViewerControl
