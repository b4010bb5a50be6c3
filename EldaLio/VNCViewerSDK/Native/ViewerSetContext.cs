/*
 * Delegate signature that attaches an opaque context pointer to a viewer handle.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerSetContext(IntPtr pViewer, IntPtr pContext);
} // namespace EldaLio.VNCViewerSDK.Native
