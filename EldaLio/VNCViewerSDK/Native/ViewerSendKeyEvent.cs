/*
 * Delegate signature for a key event: a viewer handle, a byte key-down flag and a 32-bit key
 * symbol.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerSendKeyEvent(IntPtr pViewer, Byte keyDown, UInt32 keySymbol);
} // namespace EldaLio.VNCViewerSDK.Native
