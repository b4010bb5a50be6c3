/*
 * Delegate signature with no arguments and no return value, named for SDK uninitialization.
 */
namespace EldaLio.VNCViewerSDK.Native {
  internal delegate void ViewerSDKUninitialize();
} // namespace EldaLio.VNCViewerSDK.Native
