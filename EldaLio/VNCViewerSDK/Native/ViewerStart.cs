/*
 * Delegate signature that starts a viewer handle with a server name passed as a pointer.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerStart(IntPtr pViewer, IntPtr serverName);
} // namespace EldaLio.VNCViewerSDK.Native
