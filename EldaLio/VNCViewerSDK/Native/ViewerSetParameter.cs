/*
 * Delegate signature that sets a parameter, given as a pointer, to a new pointer value and returns
 * a 32-bit integer.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate Int32 ViewerSetParameter(IntPtr pViewer, IntPtr parameter, IntPtr newValue);
} // namespace EldaLio.VNCViewerSDK.Native
