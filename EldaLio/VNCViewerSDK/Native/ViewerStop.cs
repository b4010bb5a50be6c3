/*
 * Delegate signature for stopping a viewer given by its handle; it returns nothing.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerStop(IntPtr pViewer);
} // namespace EldaLio.VNCViewerSDK.Native
