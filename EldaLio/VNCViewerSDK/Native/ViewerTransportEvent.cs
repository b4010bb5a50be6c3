/*
 * Delegate signature that reports a VNCViewerTransportStatus value to a viewer handle.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerTransportEvent(IntPtr pViewer, VNCViewerTransportStatus status);
} // namespace EldaLio.VNCViewerSDK.Native
