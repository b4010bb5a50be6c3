/*
 * Delegate signature that sends a pointer button mask and 16-bit x and y coordinates to a viewer.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerSendPointerEvent(IntPtr pViewer, VNCPointerDeviceButton buttonMask, UInt16 x, UInt16 y);
} // namespace EldaLio.VNCViewerSDK.Native
