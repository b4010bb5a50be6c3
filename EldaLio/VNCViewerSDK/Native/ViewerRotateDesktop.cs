/*
 * Delegate signature that applies a VNCRotation value to the desktop of a viewer handle.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerRotateDesktop(IntPtr pViewer, VNCRotation rotation);
} // namespace EldaLio.VNCViewerSDK.Native
