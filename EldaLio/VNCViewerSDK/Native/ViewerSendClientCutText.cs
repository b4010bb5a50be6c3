/*
 * Delegate signature that sends clipboard text, given as a pointer, to a viewer along with an
 * explicit 32-bit length.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerSendClientCutText(IntPtr pViewer, IntPtr clipboardText, UInt32 clipboardTextLength);
} // namespace EldaLio.VNCViewerSDK.Native
