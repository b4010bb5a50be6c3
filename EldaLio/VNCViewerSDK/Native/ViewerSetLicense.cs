/*
 * Delegate signature that passes a license key string and its 32-bit length to a viewer.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerSetLicense(IntPtr pViewer, String key, UInt32 length);
} // namespace EldaLio.VNCViewerSDK.Native
