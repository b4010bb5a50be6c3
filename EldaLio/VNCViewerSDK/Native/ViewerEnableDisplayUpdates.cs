/*
 * Delegate signature that passes a viewer handle and a byte flag for enabling display updates.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerEnableDisplayUpdates(IntPtr pViewer, Byte enable);
} // namespace EldaLio.VNCViewerSDK.Native
