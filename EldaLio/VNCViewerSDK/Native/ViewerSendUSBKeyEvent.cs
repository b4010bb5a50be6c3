/*
 * Delegate signature for a key event that carries a USB scancode instead of a key symbol and
 * returns a byte.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate Byte ViewerSendUSBKeyEvent(IntPtr pViewer, Byte keyDown, UInt32 usbScancode);
} // namespace EldaLio.VNCViewerSDK.Native
