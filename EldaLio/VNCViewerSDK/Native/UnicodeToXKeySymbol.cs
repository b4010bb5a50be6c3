/*
 * Delegate signature that turns a 32-bit Unicode character into a 32-bit key symbol.
 */
using System;

namespace EldaLio.VNCViewerSDK.Native {
  internal delegate UInt32 UnicodeToXKeySymbol(UInt32 unicodeCharacter);
} // namespace EldaLio.VNCViewerSDK.Native
