/*
 * Delegate signature that maps a 32-bit key symbol to a 32-bit USB scancode.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate UInt32 WMKeyToUSBScancode(UInt32 keySymbol);
} // namespace EldaLio.VNCViewerSDK.Native
