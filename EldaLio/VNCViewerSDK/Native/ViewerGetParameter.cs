/*
 * Delegate signature that reads a parameter, given as a pointer, from a viewer handle and returns
 * a pointer.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate IntPtr ViewerGetParameter(IntPtr pViewer, IntPtr parameter);
} // namespace EldaLio.VNCViewerSDK.Native
