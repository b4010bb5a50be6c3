/*
 * Delegate signature that creates a viewer from a callbacks struct passed by reference, that
 * struct's size and an integer flag, and returns a handle.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate IntPtr ViewerCreate(ref Callbacks pCallbacks, UInt32 callbacksSize, Int32 createDesktopWindow);
}
