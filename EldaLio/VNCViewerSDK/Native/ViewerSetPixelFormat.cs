/*
 * Delegate signature that passes a VNCPixelFormat struct by reference to a viewer handle.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerSetPixelFormat(IntPtr pViewer, ref VNCPixelFormat pPixelFormat);
} // namespace EldaLio.VNCViewerSDK.Native
