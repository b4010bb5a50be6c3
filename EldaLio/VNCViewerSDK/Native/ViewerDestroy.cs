/*
 * Delegate signature that takes a viewer handle as IntPtr and returns nothing.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerDestroy(IntPtr pViewer);
} // namespace EldaLio.VNCViewerSDK.Native
