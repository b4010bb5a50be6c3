/*
 * Delegate signature that queries a VNCViewerProperty on a viewer handle and returns a 32-bit
 * integer.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate Int32 ViewerGetProperty(IntPtr pViewer, VNCViewerProperty property);
} // namespace EldaLio.VNCViewerSDK.Native
